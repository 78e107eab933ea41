/*
 * Wraps a List<T> in a MarshalByRefObject so that remote callers share one list by reference.
 * Returning null from InitializeLifetimeService gives the object a lease that never expires.
 * Because of that, the explicit Dispose is the step that clears the list and disconnects it from
 * remoting. The finalizer path only marks the object as disposed.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;

namespace Lanlara.DB

{
    public class ListMarshalAsRef<T> : MarshalByRefObject, IDisposable
    {

        private bool _disposed;

        /// <summary>
        /// Public field, so callers may read or change the contents directly.
        /// </summary>
        public List<T> list = new List<T>();
        public ListMarshalAsRef()
        {
        }

        public ListMarshalAsRef(IEnumerable<T> t)
        {
            list.AddRange(t);
        }

        ~ListMarshalAsRef()
        {
            Dispose(false);
        }


        public void Add(T t)
        {
            list.Add(t);
        }

        public void AddRange(IEnumerable<T> t)
        {
            list.AddRange(t);
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }

        private void Close()
        {
            list.Clear();
            RemotingServices.Disconnect(this);
        }

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Close runs only on an explicit Dispose; when called from the finalizer this just sets
        /// the flag. Repeated calls do nothing.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
            if (!_disposed)
            {
                if (disposing)
                {
                    Close();
                }
                _disposed = true;
            }
        }
    }
}
