/*
 * Orders files oldest first by UTC last-write time. Nulls sort before any file and two nulls
 * compare equal: null against a file gives -1, and a file against null gives 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;

namespace IxviVex
{
    class SortFileInfo_ByModifiedDate : IComparer<FileInfo>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Compare(FileInfo x, FileInfo y)
        {
            int fiff = 0;
            if (x != null && y != null)
            {
                DateTime d = x.LastWriteTimeUtc;
                fiff = d.CompareTo(y.LastWriteTimeUtc);
            }
            else if (x == null && y != null)
            {
                fiff = -1;
            }
            else if (x != null)
            {
                fiff = 1;
            }

            return fiff;
        }
    }
}
