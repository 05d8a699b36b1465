/*
 * Supplies comparers used for sorting and for comparing characters. Field descriptors sort by
 * display name, files sort by last write time in UTC, and characters compare equal when their
 * lowercase forms are the same. Each comparer is stateless and can be handed to List.Sort, LINQ
 * ordering or other generic methods that accept a comparer.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using Act.Framework.MutableEntities;

namespace IxviVex
{
    //========================================================================
    // SORT CLASSES
    //========================================================================
    // Sort columns by header name
    internal class SortFieldDescriptors : IComparer<MutableEntityFieldDescriptor>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Compare(MutableEntityFieldDescriptor x, MutableEntityFieldDescriptor y)
        {
            // Uses culture-sensitive string CompareTo, ascending; a null DisplayName on x throws.
            return x.DisplayName.CompareTo(y.DisplayName);
        }
    }

    internal class SortFileInfo_ByModifiedDate : IComparer<FileInfo>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Compare(FileInfo x, FileInfo y)
        {
            // A null file sorts before a non-null one, and a non-null x against a null y returns
            // 1.
            if (x == null)
            {
                if (y != null)
                {
                    return -1;
                }
            }
            else
            {
                if (y == null)
                {
                    return 1;
                }
            }
            DateTime date1 = x.LastWriteTimeUtc;
            // Ascending order, so the oldest file comes first; reversing the result gives newest
            // first.
            return date1.CompareTo(y.LastWriteTimeUtc);
        }
    }
    //========================================================================
    // END SORT CLASSES


    //========================================================================
    // Helper classes
    //========================================================================
    // this is used where you want characters to be compared case-insensitively
    internal class CaseInsensitiveComparer : IEqualityComparer<char>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Equals(char x, char y)
        {
            try
            {
                // Char.ToLower uses the current culture, so which characters count as equal can
                // depend on the culture setting.
                return Char.ToLower(x) == Char.ToLower(y);
            }
            catch
            {
                return false;
            }
        }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetHashCode(char obj)
        {
            // Returns the comparer's own hash rather than one derived from obj, so every character
            // gets the same code; that agrees with Equals, but hashed collections then fall back
            // to Equals on every lookup.
            return this.GetHashCode();
        }
    }

    //END helper classes
    //========================================================================
}
