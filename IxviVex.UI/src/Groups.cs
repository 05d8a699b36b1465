/*
 * Wraps group access in the Act framework for one record type: finding groups by field value,
 * name, ID or date range, creating them, generating sequential IDs held in a group field, building
 * sort criteria and flattening a group tree. Most queries go through the framework's lookup
 * service with a single criteria array and a sort array, and return the framework's GroupList. The
 * sort properties and field-name constants feed those queries, so the name sort is the default for
 * lookups without an explicit sort field. No state is kept beyond what the base class holds.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;

using Act.Framework;
using Act.Framework.Groups;
using Act.Framework.Lookups;
using Act.Framework.MutableEntities;
using Act.Framework.Companies;
using Group = Act.Framework.Groups.Group;

namespace IxviVex
{
    /// <summary>
    /// Relies on the inherited members actfwk, getFieldDescriptor and getField_String for the
    /// framework handle and field access, and passes RecordType.Group so the base class works on
    /// groups.
    /// </summary>
    public class Groups : MutableEntities
    {
        public Groups(ActLibrary actLibrary) : base(actLibrary, RecordType.Group) { }

        /// <summary>
        /// The first constant only prefixes exception text; the others are the field names passed
        /// to getFieldDescriptor for the name lookup, the date helpers and the sorts.
        /// </summary>
        private const string _Dialog_Group = "Groups";
        private const string _Entity_Group_f_GroupName = "GroupName";
        private const string _Entity_Group_f_CreateDate = "CreateDate";
        private const string _Entity_Group_f_EditDate = "EditDate";

        public Act.Framework.Groups.GroupFieldDescriptor getGroupFieldDescriptor(string fieldName)
        {
            // The cast throws InvalidCastException if the descriptor found is not a
            // GroupFieldDescriptor, while a null descriptor comes back as null.
            return (Act.Framework.Groups.GroupFieldDescriptor)this.getFieldDescriptor(fieldName);
        }
        public Act.Framework.Groups.GroupFieldDescriptor fdGroupName
        {
            get
            {
                return this.getGroupFieldDescriptor(_Entity_Group_f_GroupName);
            }
        }

        /// <summary>
        /// Returns prefix plus a padded number one above the highest integer found after the
        /// prefix, or the padded initialNumber itself when no group matches or none parses. For
        /// example, prefix "G", valueLength 3, pad '0', initialNumber 1 and values G012, G010, G009
        /// give G013.
        /// </summary>
        public string nextId(Act.Framework.Groups.GroupFieldDescriptor fd, string prefix,
            char padChar, int valueLength, int initialNumber)
        {
            string nextId = null;

            Act.Shared.Collections.SortCriteria[] sortDesc = null;

            // Default result, kept when nothing larger is found; PadLeft leaves a number with more
            // digits than valueLength unchanged.
            nextId = initialNumber.ToString().PadLeft(valueLength, padChar);

            if (fd == null)
            {
                throw new Exception(_Dialog_Group + ".nextId: Please specify field descriptor"
                    + " for " + fd.DisplayName + " field.");
            }

            // Descending order is by the field's text, so a number longer than valueLength may
            // come after smaller ones; every usable value is examined.
            sortDesc = new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(fd, ListSortDirection.Descending) };

            GroupList groups;
            // An empty prefix searches every group that has any value in the field; otherwise only
            // values beginning with the prefix are fetched.
            if (prefix == string.Empty)
            {
                groups = actfwk.Lookups.LookupGroupsReplace(Act.Framework.Lookups.ValueEnum.I_NotNull,
                    Act.Framework.Lookups.OperatorEnum.HasValue, fd).GetGroups(sortDesc);
            }
            else
            {
                groups = actfwk.Lookups.LookupGroupsReplace(prefix,
                    Act.Framework.Lookups.OperatorEnum.BeginsWith, fd).GetGroups(sortDesc);
            }

            bool found = groups.Count > 0;

            if (found)
            {
                int num = initialNumber;

                foreach (Group gp in groups)
                {
                    string str = this.getField_String(gp, fd, null, string.Empty);

                    bool tryParseOK = false;

                    if (prefix != string.Empty)
                    {
                        // The prefix is cut off so only the numeric remainder is parsed; a
                        // remainder that is not an integer is skipped.
                        str = str.Substring(prefix.Length);
                    }

                    tryParseOK = Int32.TryParse(str, out num);

                    if (tryParseOK)
                    {
                        // Values below the running floor are ignored, so smaller numbers after the
                        // highest one cannot lower the result.
                        if (num >= initialNumber)
                        {
                            int num2 = num + 1;

                            nextId = num2.ToString().PadLeft(valueLength, padChar);
                            // Raising the floor to the new candidate means a later value must
                            // exceed the highest seen so far to change the result; in the example
                            // G010 and G009 fall under 13 and are skipped.
                            initialNumber = num2;
                        }
                    }
                }
            }

            // Padding applies only to the numeric part; the prefix is added in front afterwards.
            nextId = prefix + nextId;

            return nextId;
        }
        /// <summary>
        /// Reads groups in descending text order of the named field and takes the first value that
        /// parses as an integer, then returns it plus one, padded. Values "0012" and "0009" with
        /// padding 4 and '0' give "0013"; if no value parses, the result is defaultValue + 1.
        /// </summary>
        public string nextId(string fieldName, int defaultValue,
                    int paddingCount, char paddingCharacter)
        {
            GroupList lstGroups = null;

            int sNo = defaultValue, hNo = 0;
            string newStr = string.Empty;

            lstGroups = actfwk.Groups.GetGroups(new Act.Shared.Collections.SortCriteria[] {
                new Act.Shared.Collections.SortCriteria(getFieldDescriptor(fieldName), ListSortDirection.Descending) });

            if (lstGroups != null && lstGroups.Count > 0)
            {
                foreach (Group g in lstGroups)
                {
                    // A group whose field cannot be read is passed over silently, and the search
                    // goes on with the next group.
                    try
                    {
                        string fVal = this.getField_String(g, fieldName, null, string.Empty);

                        if (int.TryParse(fVal, out hNo))
                        {
                            sNo = hNo;
                            // Stops at the first parseable value, since it is the first in the
                            // sort order.
                            break;
                        }
                    }
                    catch
                    {
                    }
                }
            }

            hNo = sNo + 1;//if no ID Exist get next id to use
            newStr = hNo.ToString().PadLeft(paddingCount, paddingCharacter);

            return newStr;
        }

        /// <summary>
        /// Returns null when no group has the ID.
        /// </summary>
        public Act.Framework.Groups.Group getGroupBy_Id(Guid groupId)
        {
            GroupList glist = actfwk.Groups.GetGroupsByID(null, new Guid[] { groupId });
            if (glist != null && glist.Count > 0) return glist[0];
            return null;
        }
        /// <summary>
        /// new Guid throws on a null or malformed string, so a bad ID fails here rather than
        /// returning null.
        /// </summary>
        public Act.Framework.Groups.Group getGroupBy_Id(string idStr)
        {
            return this.getGroupBy_Id(new Guid(idStr));
        }
        public Act.Framework.Groups.Group getGroup(string groupName)
        {
            return this.getGroup(fdGroupName, groupName);
        }
        /// <summary>
        /// Returns the first group matching the operator, by default exact equality, or null. No
        /// sort is passed, so with several matches the lookup alone decides which comes first.
        /// </summary>
        public Act.Framework.Groups.Group getGroup(Act.Framework.Groups.GroupFieldDescriptor fd,
            string fieldValue, Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.EqualTo)
        {
            GroupList groups = null;
            groups = this.actfwk.Lookups.LookupGroupsReplace(fieldValue, operater, fd).GetGroups(null);

            bool found = groups != null && groups.Count > 0;

            if (found)
                return groups[0];
            else
                return null;
        }

        /// <summary>
        /// A call with only a name binds to the one-parameter overload, so this one is reached only
        /// when create or parentGroup is given. Without create it behaves like the exact-name
        /// lookup.
        /// </summary>
        public Group getGroup(string groupName, bool create = false, Group parentGroup = null)
        {
            Group group = this.getGroup(this.fdGroupName, groupName);

            if (group == null & create)
            {
                group = actfwk.Groups.CreateGroup();
                group.Name = groupName;

                bool hasParent = parentGroup != null;
                // The parent is set before Update, so the new group is saved together with its
                // place in the tree.
                if (hasParent) group.SetParent(parentGroup);

                group.Update();
            }

            return group;
        }
        public GroupList lookupGroups(string fieldName, object fieldValue,
            Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.EqualTo,
            string sortByFieldName = null)
        {
            return this.lookupGroups(this.getGroupFieldDescriptor(fieldName), fieldValue, operater, sortByFieldName);
        }
        /// <summary>
        /// Builds one criteria entry with LogicalOperator.None on the descriptor's column and sorts
        /// by the named field ascending, else by name. A null descriptor returns null without
        /// querying.
        /// </summary>
        public GroupList lookupGroups(Act.Framework.Groups.GroupFieldDescriptor fd,
            object fieldValue, Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.EqualTo,
            string sortByFieldName = null)
        {
            GroupList lookupGroups = null;

            if (fd != null)
            {
                Act.Framework.Lookups.Criteria[] criteria = new Act.Framework.Lookups.Criteria[]{
                    new Act.Framework.Lookups.Criteria(
                        Act.Framework.Lookups.LogicalOperator.None,
                        0, 0, this.actfwk.Lookups.GetCriteriaColumn(fd),
                        operater, fieldValue)};

                Act.Shared.Collections.SortCriteria[] sortBy = sortByFieldName == null ? this.SortBy_Name
                    : new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(
                            getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) };

                lookupGroups = actfwk.Lookups.LookupGroupsReplace(criteria).GetGroups(sortBy);
            }
            return lookupGroups;
        }
        public GroupList lookupGroups_DateRange(string fieldName, DateTime? fromDate, DateTime? toDate,
            string sortByFieldName = null)
        {
            return this.lookupGroups_DateRange(this.getGroupFieldDescriptor(fieldName), fromDate, toDate, sortByFieldName);
        }
        /// <summary>
        /// Picks criteria from which dates are present: from alone gives a value at or after that
        /// day's midnight, to alone a value at or before that day's midnight, both on one day an
        /// equality on the date text, and two days a range. With no dates or a null descriptor it
        /// returns null.
        /// </summary>
        public GroupList lookupGroups_DateRange(Act.Framework.Groups.GroupFieldDescriptor fd, DateTime? fromDate, DateTime? toDate,
            string sortByFieldName = null)
        {
            if (fd != null)
            {
                CriteriaColumn column = this.actfwk.Lookups.GetCriteriaColumn(fd);
                Act.Framework.Lookups.Criteria[] criteria = null;

                if (fromDate.HasValue && (!toDate.HasValue))
                    criteria = new Act.Framework.Lookups.Criteria[]{
                        new Act.Framework.Lookups.Criteria(
                            Act.Framework.Lookups.LogicalOperator.None,
                            0, 0, column,
                            Act.Framework.Lookups.OperatorEnum.GreaterThan_OrEqualTo,
                            fromDate.Value.ToString("yyyy-MM-dd 00:00:00"))};
                else if ((!fromDate.HasValue) && toDate.HasValue)
                    criteria = new Act.Framework.Lookups.Criteria[]{
                        new Act.Framework.Lookups.Criteria(
                            Act.Framework.Lookups.LogicalOperator.None,
                            0, 0, column,
                            Act.Framework.Lookups.OperatorEnum.LessThan_OrEqualTo,
                            toDate.Value.ToString("yyyy-MM-dd 00:00:00"))};
                else if (fromDate.HasValue && toDate.HasValue)
                {
                    // Dates are compared without their time, so two times on one day give a single
                    // equality on the "yyyy-MM-dd" text.
                    if (fromDate.Value.Date == toDate.Value.Date)
                        criteria = new Act.Framework.Lookups.Criteria[]{
                        new Act.Framework.Lookups.Criteria(
                            Act.Framework.Lookups.LogicalOperator.None,
                            0, 0, column,
                            Act.Framework.Lookups.OperatorEnum.EqualTo,
                            fromDate.Value.ToString("yyyy-MM-dd"))};
                    else
                    {
                        // The And on the first criterion joins it to the second, which ends the
                        // chain with None.
                        criteria = new Act.Framework.Lookups.Criteria[]{
                        new Act.Framework.Lookups.Criteria(
                            Act.Framework.Lookups.LogicalOperator.And,
                            0, 0, column,
                            Act.Framework.Lookups.OperatorEnum.GreaterThan_OrEqualTo,
                            fromDate.Value.ToString("yyyy-MM-dd 00:00:00")),
                        new Act.Framework.Lookups.Criteria(
                            Act.Framework.Lookups.LogicalOperator.None,
                            0, 0, column,
                            Act.Framework.Lookups.OperatorEnum.LessThan_OrEqualTo,
                            toDate.Value.ToString("yyyy-MM-dd 00:00:00"))};
                    }
                }

                if (criteria != null)
                {
                    Act.Shared.Collections.SortCriteria[] sortCriteria = sortByFieldName != null ?
                        new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) }
                        : SortBy_Name;

                    GroupList groups = this.actfwk.Lookups.LookupGroupsReplace(criteria).GetGroups(sortCriteria);

                    return groups;
                }
            }
            return null;
        }
        public GroupList lookupGroups_CreatedAfter(DateTime createDate)
        {
            // Inclusive of the whole given day, because the date is sent as that day's midnight
            // with greater-or-equal, and results are sorted by creation date.
            return this.lookupGroups_DateRange(_Entity_Group_f_CreateDate, createDate, null,
                _Entity_Group_f_CreateDate);
        }
        public GroupList lookupGroups_EditedAfter(DateTime editDate)
        {
            // Same inclusive midnight bound as the creation helper, applied to the edit date and
            // sorted by it.
            return this.lookupGroups_DateRange(_Entity_Group_f_EditDate, editDate, null,
                _Entity_Group_f_EditDate);
        }
        public GroupList getContactsGroups(Act.Framework.Contacts.Contact c)
        {
            // Uses the contact's static group memberships, sorted by group name.
            return this.actfwk.Groups.GetGroupsByStaticContact(c, this.SortBy_Name);
        }
        /// <summary>
        /// Creates and saves a group without checking for an existing one with that name, unlike
        /// getGroup with create set.
        /// </summary>
        public Group new_Group(string groupName)
        {
            Group group = actfwk.Groups.CreateGroup();
            group.Name = groupName;
            group.Update();

            return group;
        }

        #region Sort Criterium
        /// <summary>
        /// Builds a new array on each access, so callers can hold or change the result without
        /// affecting others.
        /// </summary>
        public Act.Shared.Collections.SortCriteria[] SortBy_Name
        {
            get
            {
                return new Act.Shared.Collections.SortCriteria[] {
                        new Act.Shared.Collections.SortCriteria(
                            getFieldDescriptor(_Entity_Group_f_GroupName),
                            ListSortDirection.Ascending)};
            }
        }
        public Act.Shared.Collections.SortCriteria[] SortBy_CreateDate
        {
            get
            {
                return new Act.Shared.Collections.SortCriteria[] {
                    new Act.Shared.Collections.SortCriteria(
                        getFieldDescriptor(_Entity_Group_f_CreateDate),
                        ListSortDirection.Ascending)};
            }
        }
        /// <summary>
        /// Ascending sort on any named field; an unknown name yields whatever getFieldDescriptor
        /// returns for it.
        /// </summary>
        public Act.Shared.Collections.SortCriteria[] SortGroups_ByField(string _FieldName)
        {
            return new Act.Shared.Collections.SortCriteria[] {
                new Act.Shared.Collections.SortCriteria(
                    getFieldDescriptor(_FieldName),
                    ListSortDirection.Ascending)};
        }
        #endregion

        #region Utils
        /// <summary>
        /// Flattens a tree depth first: the parent comes first, then each subgroup's own flattened
        /// tree in name order. Parent must not be null, and recursion depth equals the nesting
        /// depth of the tree.
        /// </summary>
        public List<Group> GetAllSubGroups(Act.Framework.Groups.Group Parent)
        {
            var ret = new List<Act.Framework.Groups.Group>();
            ret.Add(Parent);
            if (Parent.HasSubGroups)
            {
                var subs = actfwk.Groups.GetSubGroups(Parent, SortBy_Name);
                foreach (Act.Framework.Groups.Group g in subs)
                    ret.AddRange(GetAllSubGroups(g));
            }

            return ret;
        }
        #endregion
    }
}
