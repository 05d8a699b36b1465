/*
 * Compares characters ignoring case by lowering both with the current culture. The hash is the
 * comparer's own, the same for every character, so case variants always share a bucket.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace IxviVex
{
    class CaseInsensitiveComparer : IEqualityComparer<char>
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public bool Equals(char x, char y)
        {
            bool flag;
            try
            {
                flag = char.ToLower(x) == char.ToLower(y);
            }
            catch
            {
                flag = false;
            }
            return flag;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int GetHashCode(char obj)
        {
            return this.GetHashCode();
        }
    }
}
