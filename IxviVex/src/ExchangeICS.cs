/*
 * Three comparers for sorting Act framework lists: opportunity products and activities by creation
 * date ascending, and contact field descriptors by display name. Each checks for null arguments
 * before reading properties; products put nulls first, while the other two put them last.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using Act.Framework;
using Act.Framework.Activities;
using Act.Framework.Contacts;
using Act.Framework.Opportunities;

namespace IxviVex
{
    public class ProductSort_CreateDate : IComparer<OpportunityProduct>
    {
        public int Compare(OpportunityProduct x, OpportunityProduct y)
        {
            int r = 1;

            // A null product returns -1, so it sorts before every non-null product, the reverse of
            // the two comparers below.
            if (x == y)
                r = 0;
            else
                if (x == null)
                r = -1;
            else
                if (y == null)
                r = 1;
            else
            {
                DateTime ox = (x as OpportunityProduct).CreateDate;
                r = ox.CompareTo((y as OpportunityProduct).CreateDate);
            }
            return r;
        }
    }

    public class ContactFieldDescriptor_Sort : IComparer<ContactFieldDescriptor>
    {
        public int Compare(ContactFieldDescriptor x, ContactFieldDescriptor y)
        {
            int r = 1;

            if (x == y)
                r = 0;
            else
            if (x == null)
                r = 1;
            else
            if (y == null)
                r = -1;
            else
            {
                object ox = (x as MemberDescriptor).DisplayName;
                // String CompareTo is culture-sensitive, so the order follows the current
                // culture's rules rather than ordinal character codes.
                r = ((string)ox).CompareTo((y as MemberDescriptor).DisplayName);
            }

            return r;
        }
    }

    public class ActivityCreateDate_Sort : IComparer<Activity>
    {
        public int Compare(Activity x, Activity y)
        {
            int r = 0;

            if (x == y)
                r = 0;
            else if (x == null)
                r = 1;
            else if (y == null)
                r = -1;
            else
            {
                DateTime ox = (x as Activity).CreateDate;
                r = ox.CompareTo((y as Activity).CreateDate);
            }

            return r;
        }
    }
}
