/*
 * Picks one group of files from a list of (name, size in bytes) pairs whose total fits within
 * maxPartSize kilobytes, returns that group, and leaves the unchosen files in the caller's list,
 * so the same list can be passed again for the next part. Files over 1 KB are rounded up to whole
 * kilobytes and solved as a subset-sum in SortBitMask, which finds the largest reachable total and
 * walks back to the files that make it. Files of 1 KB or less then fill the remaining byte room in
 * list order, and files with a negative size are dropped.
 */
using System.Collections.Generic;
using Lanlara.Xml;

namespace Lanlara.PublishLibrary
{
    class FileSplitter
    {
        public static List<Pair<string, long>> Split(List<Pair<string, long>> files, int maxPartSize)
        {
            List<Pair<string, long>> res = new List<Pair<string, long>>();

            // The byte limit is used for the final fill, while the table works in whole kilobytes
            // with one cell per total from 0 to maxPartSize.
            long pieceSize = maxPartSize * 1024;
            SortBitMask bitmask = new SortBitMask(pieceSize / 1024);
            
            List<Pair<string, long>> largeFiles = new List<Pair<string, long>>();
            List<Pair<string, long>> kb = new List<Pair<string, long>>();
            List<Pair<string, long>> other = new List<Pair<string, long>>();
            
            while (files.Count > 0)
            {
                // Files over 1 KB go through the subset-sum table. Smaller ones, empty files
                // included, later fill leftover room.
                if (files[0].Second > 1024)
                {
                    largeFiles.Add(files[0]);
                    // Rounds up, so 1500 bytes gives 1 + 1 = 2 KB and 2048 bytes gives exactly 2
                    // KB; this keeps every chosen group's real byte total at or under the limit.
                    long sizeKb = files[0].Second / 1024 + (files[0].Second % 1024 > 0 ? 1 : 0);
                    kb.Add(new Pair<string, long>(files[0].First, sizeKb));
                }
                else if (files[0].Second >= 0)
                {
                    other.Add(files[0]);
                }
                files.RemoveAt(0);
            }

            // The position i is shared by kb and largeFiles and is what table cells store.
            for (int i = 0; i < kb.Count; i++)
                bitmask.Include(kb[i].Second, i);
            
            List<int> listResult = new List<int>();         
            // listResult receives indices into largeFiles and is empty if no file fits.
            bitmask.GetFileList(kb, listResult);
             
            long currentSize = 0;
            for (int i = 0; i < listResult.Count; i++)
            {
                currentSize += largeFiles[listResult[i]].Second;
                res.Add(largeFiles[listResult[i]]);
                // Marks a chosen entry with size -1 so that the remainder pass skips it. Indices
                // into largeFiles must stay stable, which is why entries are marked instead of removed.
                largeFiles[listResult[i]] = new Pair<string, long>(null, -1);
            }
            
            for (int i = 0; i < other.Count; i++)
			{
			    // This compares real bytes, since small files were never rounded.
			    if (currentSize + other[i].Second <= pieceSize)
                {
                    res.Add(other[i]);
                    currentSize += other[i].Second;
                    other[i] = new Pair<string, long>(null, -1);
                }
            }

            List<Pair<string, long>> otherPart = new List<Pair<string, long>>();

            for (int i = 0; i < largeFiles.Count; i++)
                if (largeFiles[i].Second >= 0)
                    otherPart.Add(largeFiles[i]);

            for (int i = 0; i < other.Count; i++)
                if (other[i].Second >= 0)
                    otherPart.Add(other[i]);

            // The loop above emptied files, so it now holds exactly the unchosen files, large ones
            // first.
            files.AddRange(otherPart);

            return res;
        }

        /// <summary>
        /// body[s] is -1 while a total of s kilobytes is unreachable, otherwise the index of the
        /// first file that reached it; myMax is the largest reachable total.
        /// </summary>
        class SortBitMask
        {
            long myMax;

            readonly int[] body;

            readonly long limit;

            public SortBitMask(long lim)
            {
                myMax = 0;
                limit = lim;
                body = new int[limit + 1];
                for (int i = 0; i <= limit; i++)
                    body[i] = -1;
                body[0] = 0;
            }

            public void Include(long size, int idx)
            {
                // Scanning i downward means each file extends only totals reached before it, so no
                // file is used twice. When the grown top still fits, the scan starts at the old
                // myMax, since no higher cell is reachable yet. For example, with limit 10 and
                // sizes 4 then 7, the first call marks cell 4, and the second starts at 3 and
                // marks cell 7, raising myMax to 7.
                long i = limit - size;
                if (myMax <= limit - size)
                {
                    i = myMax;
                    myMax += size;
                }
                for (; i >= 0; i--)
                {
                    if (body[i] >= 0 && body[i + size] < 0)
                    {
                        body[i + size] = idx;
                        if (myMax < i + size) myMax = i + size;
                    }
                }
            }

            /// <summary>
            /// Each cell keeps its first writer, whose starting cell was reached by lower-index
            /// files only, so subtracting sizes from myMax down to 0 visits distinct files. The 0
            /// in body[0] is never read as a file.
            /// </summary>
            public void GetFileList(List<Pair<string, long>> sizes, List<int> list)
            {
                list.Clear();
                long n = myMax;
                while (n > 0)
                {
                    list.Add(body[n]);
                    n -= sizes[body[n]].Second;
                }
            }
        }
    }
}
