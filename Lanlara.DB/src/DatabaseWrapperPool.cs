/*
 * Keeps a fixed set of DatabaseWrapper objects, all created in the constructor, and hands them out
 * in turn. GetConnection advances a shared index with a compare-and-swap loop, so concurrent
 * callers rotate through the pool without a lock. Close shuts every wrapper and empties the list.
 */
using System.Collections.Generic;
using System.Threading;

namespace Lanlara.DB
{
    public class DatabaseWrapperPool
    {

        /// <summary>
        /// Runs once on each new wrapper before it joins the pool; passing null skips it.
        /// </summary>
        public delegate void InitConnectionInPoolHanlder(DatabaseWrapper db);

        #region Fields

        private readonly int poolSize;

        private readonly List<DatabaseWrapper> connectionsPool;

        /// <summary>
        /// Slot handed out most recently; after construction it is written only through
        /// Interlocked.CompareExchange.
        /// </summary>
        private int index;

        #endregion

        #region Properties

        public int PoolSize
        {
            get
            {
                return poolSize;
            }
        }

        #endregion

        #region Construcror
        public DatabaseWrapperPool(int poolSize ,InitConnectionInPoolHanlder dbInitFunc)
        {
            this.poolSize = poolSize;
            connectionsPool = new List<DatabaseWrapper>(poolSize);
            for (int i = 0; i < poolSize;i++)
            {
                var newDB = new DatabaseWrapper();
                if (dbInitFunc != null)
                {
                    dbInitFunc(newDB);
                }
                connectionsPool.Add(newDB);
            }
        }

        #endregion

        #region Methods
        public void Close()
        {
            foreach (DatabaseWrapper dbw in connectionsPool)
            {
                dbw.Close();
            }
            connectionsPool.Clear();
        }


        public DatabaseWrapper GetConnection()
        {
            DatabaseWrapper db;
            // With a single wrapper, slot 0 is the only choice, so the atomic loop is skipped.
            if (poolSize > 1)
            {
                db = connectionsPool[InterlockedIncrementWithWrap()];
            }
            else
            {
                db = connectionsPool[0];
            }
            return db;
        }

        /// <summary>
        /// Computes the next slot, wrapping to 0 at poolSize, and retries if another thread moved
        /// index between the read and the swap. With poolSize 3 and index starting at 0, calls
        /// return 1, 2, 0, 1.
        /// </summary>
        private int InterlockedIncrementWithWrap()
        {
            int prevIndx, nextIndx;
            do
            {
                prevIndx = index;
                nextIndx = prevIndx + 1;
                if (nextIndx >= poolSize)
                {
                    nextIndx = 0;
                }
            } while (prevIndx != Interlocked.CompareExchange(ref index, nextIndx, prevIndx));
            return nextIndx;
        }    
        #endregion
    }
}
