/*
 * Orders field descriptors alphabetically by display name with culture-sensitive string
 * comparison; a null x, or a null x.DisplayName, throws.
 */
using System;
using System.Collections.Generic;
using Act.Framework.MutableEntities;
using System.Runtime.CompilerServices;

namespace IxviVex
{
    class SortFieldDescriptors : IComparer<MutableEntityFieldDescriptor>
    {
        #region IComparer<MutableEntityFieldDescriptor> Members

        [MethodImpl(MethodImplOptions.NoInlining)]
        public int Compare(MutableEntityFieldDescriptor x, MutableEntityFieldDescriptor y)
        {
            return x.DisplayName.CompareTo(y.DisplayName);
        }

        #endregion
    }
}
