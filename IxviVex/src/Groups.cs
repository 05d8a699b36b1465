using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Act.Framework;
using Act.Framework.Contacts;
using Act.Framework.Groups;
using Act.Framework.Lookups;
using Act.Shared.Collections;
namespace IxviVex
{
   public class Groups : MutableEntities
   {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Groups(ActLibrary actLibrary) : base(actLibrary, RecordType.Group) { }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GroupFieldDescriptor getGroupFieldDescriptor(string fieldName) { return ((GroupFieldDescriptor)(base.getFieldDescriptor(fieldName))); }

        public GroupFieldDescriptor fdGroupName
        {
            [MethodImpl(MethodImplOptions.NoInlining)]
            get { return (getGroupFieldDescriptor("50GII9PBH3NF")); }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string nextId(GroupFieldDescriptor fd, string prefix, char padChar, int valueLength, int initialNumber)
        {
            string strResult;
            SortCriteria[] sortCriteria;
            GroupList grps;
            bool doRecords;
            int lastid;

            // Seeded with the padded starting number, so when no group has a parseable value the
            // result is prefix + initialNumber, e.g. 7 padded to 4 with '0' gives "0007".
            strResult = initialNumber.ToString().PadLeft(valueLength, padChar);

            if (fd == null) throw new Exception("nextIdError: grpFieldDescriptor for " + fd?.DisplayName + " is required!");

            // Descending on the field, so the first group whose value parses holds the highest
            // stored value and the loop can stop there.
            sortCriteria = new SortCriteria[] { new SortCriteria(fd, ListSortDirection.Descending) };
            if (prefix == string.Empty)
                grps = actfwk.Lookups.LookupGroupsReplace(ValueEnum.Value, OperatorEnum.Value, fd).GetGroups(sortCriteria);
            else
                grps = actfwk.Lookups.LookupGroupsReplace(prefix, OperatorEnum.BeginWith, fd).GetGroups(sortCriteria);

            doRecords = grps.Count > 0;
            if (doRecords)
            {
                lastid = initialNumber;
                foreach (Group group in grps)
                {
                    string stringValue = base.getField_String(group, fd, null, "");
                    // The prefix is stripped before parsing, so "INV0042" with prefix "INV" parses
                    // as 42. Values shorter than the prefix make Substring throw.
                    if (prefix != string.Empty) stringValue = stringValue.Substring(prefix.Length);
                    // Unparseable values are skipped; the next group in the descending list is
                    // tried instead.
                    if (!int.TryParse(stringValue, out lastid)) continue;
                    // The counter advances only from a value at or above initialNumber, so a
                    // stored 3 with initialNumber 10 still yields 10.
                    if (lastid >= initialNumber) strResult = (lastid + 1).ToString().PadLeft(valueLength, padChar);
                    // Stops after the first parseable value, whether or not it was used.
                    break;
                }
            }

            // The prefix is added after padding, so valueLength counts only the numeric part.
            strResult = prefix + strResult;
            return (strResult);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public string nextId(string fieldName, int defaultValue, int paddingCount, char paddingCharacter)
        {
            GroupList groups;
            int lastid;

            var sc = new SortCriteria[]
            {
                new(this.getFieldDescriptor(fieldName), ListSortDirection.Descending)
            };

            groups = actfwk.Groups.GetGroups(sc);
            // When nothing parses, lastid remains defaultValue and the result is defaultValue + 1,
            // e.g. 0 padded to 5 with '0' gives "00001".
            lastid = defaultValue;

            if (groups != null && groups.Count > 0)
            {
                foreach (Group group in groups)
                {
                    try
                    {
                        string value = base.getField_String(group, fieldName, null, "");
                        // A failed TryParse sets lastid to 0. If every value fails, the result is
                        // "1" padded rather than defaultValue + 1.
                        if (int.TryParse(value, out lastid)) break;
                    }
                    catch
                    {
                    }
                }
            }

            // This overload always adds one and applies no prefix, unlike the descriptor-based
            // nextId.
            return (lastid + 1).ToString().PadLeft(paddingCount, paddingCharacter);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public Group getGroupBy_Id(Guid groupId)
        {
            // Returns null rather than throwing when the id matches no group.
            var groups = actfwk.Groups.GetGroupsByID(null, new Guid[] { groupId });
            if (groups != null && groups.Count > 0) { return groups[0]; }

            return null;
        }

        /// <summary>
        /// new Guid throws FormatException for a string that is not in GUID form.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Group getGroupBy_Id(string idStr) { return (getGroupBy_Id(new Guid(idStr))); }

        #region Get/lookup methods
        /// <summary>
        /// Retrieves a group by calling getGroup.
        /// </summary>
        /// <param name="groupName">The name of the Group</param>
        /// <returns>A reference to an object that implements IGroup</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Group getGroup(string groupName) { return (getGroup(this.fdGroupName, groupName, OperatorEnum.Equals)); }

        /// <summary>
        /// Retrieve a Group using the Groups lookup
        /// </summary>
        /// <param name="fd">The Group field to lookup</param>
        /// <param name="fieldValue">The value of the Group field to compare</param>
        /// <returns>A reference to an object that implements IGroup</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Group getGroup(GroupFieldDescriptor fd, string fieldValue, OperatorEnum operater = OperatorEnum.Equals)
        {
            GroupList groups;
            // The search always uses Equals, so the operater argument has no effect. Only the
            // first match is returned.
            groups = actfwk.Lookups.LookupGroupsReplace(fieldValue, OperatorEnum.Equals, fd).GetGroups(null);

            return ((groups != null && groups.Count > 0) ? groups[0] : null);
        }

        /// <summary>
        /// Retrieve a Group by name
        /// </summary>
        /// <param name="groupName">The name of the Group</param>
        /// <param name="create">Create the Group if it does not exist</param>
        /// <param name="parentGroup">If the Group does not exist and Create is true, the Group will be created
        /// in the specified parent Group</param>
        /// <returns>A reference to an object that implements IGroup</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Group getGroup(string groupName, bool create = false, Group parentGroup = null)
        {
            Group group;
            group = this.getGroup(this.fdGroupName, groupName, OperatorEnum.Equals);

            // A group is created only when the lookup finds none, so an existing group with that
            // name is returned unchanged and is never moved under parentGroup.
            if (group == null && create == true)
            {
                group = actfwk.Groups.CreateGroup();
                group.Name = groupName;
                // The parent is set before Update, so the new group is saved once with its place
                // in the tree.
                if (parentGroup != null) group.SetParent(parentGroup);
                group.Update();
            }

            return group;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public GroupList lookupGroups(string fieldName, object fieldValue, OperatorEnum operater = OperatorEnum.Equals, string sortByFieldName = null)
        {
            return lookupGroups(this.getGroupFieldDescriptor(fieldName), fieldValue, operater, sortByFieldName);
        }

        /// <summary>
        /// Retrieve a Group by field in the Group using the Groups lookup.
        /// </summary>
        /// <param name="fd">The Group field to lookup</param>
        /// <param name="fieldValue">The value of the Group field to compare</param>
        /// <param name="operater">The operator</param>
        /// <returns>A reference to an object that implements IGroup</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GroupList lookupGroups(GroupFieldDescriptor fd, object fieldValue, OperatorEnum operater = OperatorEnum.Equals, string sortByFieldName = null)
        {
            // Returns null rather than an empty list when the field name resolves to no
            // descriptor.
            if (fd != null)
            {
            Criteria[] myCriteria = new Criteria[] { new(LogicalOperator.End, 0, 0, actfwk.Lookups.GetCriteriaColumn(fd), operater, fieldValue) };
            SortCriteria[] SortCriteria;
            // Sorting is ascending on the given field. Without a sort field, results are sorted by
            // name.
            if (sortByFieldName != null) SortCriteria = new SortCriteria[] { new(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) };
            else SortCriteria = SortBy_Name;
            return actfwk.Lookups.LookupGroupsReplace(myCriteria).GetGroups(SortCriteria);
            }
            return null;
        }

        /// <summary>
        /// Retrieve Groups by a date range
        /// </summary>
        /// <returns>A reference to an object that implements IGroup</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GroupList lookupGroups_DateRange(string fieldName, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null)
        {
            return lookupGroups_DateRange(this.getGroupFieldDescriptor(fieldName), fromDate, toDate, sortByFieldName);
        }

        /// <summary>
        /// Retrieve Groups by a date range
        /// </summary>
        /// <returns>A reference to an object that implements IGroup</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GroupList lookupGroups_DateRange(GroupFieldDescriptor fd, DateTime? fromDate, DateTime? toDate, string sortByFieldName = null)
        {
            if (fd != null)
            {
                CriteriaColumn column = actfwk.Lookups.GetCriteriaColumn(fd);
                Criteria[] myCriteria = null;
                
                // Dates are passed as "MM/dd/yyyy" strings, so any time of day is dropped and
                // comparisons work on whole days.
                if (fromDate.HasValue && !toDate.HasValue)
                    myCriteria = new Criteria[] { new Criteria(LogicalOperator.End, 0, 0, column, OperatorEnum.IsGreaterThanOrEqualTo, fromDate.Value.ToString("MM/dd/yyyy")) };
                else if (!fromDate.HasValue && toDate.HasValue)
                    myCriteria = new Criteria[] { new Criteria(LogicalOperator.End, 0, 0, column, OperatorEnum.IsLessThanOrEqualTo, toDate.Value.ToString("MM/dd/yyyy")) };
                else if (fromDate.HasValue && toDate.HasValue)
                {
                    // When both ends fall on the same day, a single Equals test on that day is
                    // used in place of the range.
                    if (fromDate.Value.Date == toDate.Value.Date)
                        myCriteria = new Criteria[] { new Criteria(LogicalOperator.End, 0, 0, column, OperatorEnum.Equals, fromDate.Value.ToString("MM/dd/yyyy")) };
                    else
                        myCriteria = new Criteria[] { new Criteria(LogicalOperator.And, 0, 0, column, OperatorEnum.IsGreaterThanOrEqualTo, fromDate.Value.ToString("MM/dd/yyyy")),
                                                      new Criteria(LogicalOperator.End, 0, 0, column, OperatorEnum.IsLessThanOrEqualTo, toDate.Value.ToString("MM/dd/yyyy")) };
                }
                // With neither date given, no criteria are built and the method returns null
                // instead of listing every group.
                if (myCriteria != null)
                {
                    SortCriteria[] SortCriteria;
                    if (sortByFieldName != null) SortCriteria = new SortCriteria[] { new SortCriteria(getFieldDescriptor(sortByFieldName), ListSortDirection.Ascending) };
                    else SortCriteria = SortBy_Name;
                    return actfwk.Lookups.LookupGroupsReplace(myCriteria).GetGroups(SortCriteria);
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieve Groups created after a specified date. Normally used to update records created since the last time
        /// an application last update a file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GroupList lookupGroups_CreatedAfter(DateTime createDate)
        {
            // Matches groups created on or after the given day, sorted by that same field
            // ascending, so the oldest come first.
            return lookupGroups_DateRange("37M9DO0A8CMR", createDate, null, "37M9DO0A8CMR");
        }

        /// <summary>
        /// Retrieve Groups edited after a specified date. Normally used to update records edited since the last time
        /// an application last update a file.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GroupList lookupGroups_EditedAfter(DateTime editDate)
        {
            // Matches groups edited on or after the given day, sorted by that same field
            // ascending.
            return lookupGroups_DateRange("4NFVJNK3O92N", editDate, null, "4NFVJNK3O92N");
        }

        /// <summary>
        /// Retrieve a list of Groups the specified Contact is assigned to.
        /// </summary>
        /// <param name="c">The Contact whose Groups are to be returned</param>
        /// <returns>A collection of objects that implemet IGroup</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GroupList getContactsGroups(Contact c)
        {
            // Only static membership is used; the list is sorted by name.
            return actfwk.Groups.GetGroupsByStaticContact(c, SortBy_Name);
        }
        /// <summary>
        /// Factory method to construct a new Group
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Group new_Group(string groupName)
        {
            var grp = actfwk.Groups.CreateGroup();
            grp.Name = groupName;
            grp.Update();
            
            return grp;
        }

#endregion Get/lookup methods

#region Sorting methods

        /// <summary>
        /// Sort by the internal name
        /// </summary>
        public SortCriteria[] SortBy_Name { [MethodImpl(MethodImplOptions.NoInlining)] get { return new SortCriteria[] { new SortCriteria(this.getFieldDescriptor("50GII9PBH3NF"), ListSortDirection.Ascending)}; } }

        /// <summary>
        /// Sort by the Created date
        /// </summary>
        public SortCriteria[] SortBy_CreateDate { [MethodImpl(MethodImplOptions.NoInlining)] get { return new SortCriteria[] { new SortCriteria(this.getFieldDescriptor("37M9DO0A8CMR"), ListSortDirection.Ascending)}; } }
        
        /// <summary>
        /// Returns a SortCriteria to sort Groups by the specified field name.
        /// </summary>
        /// <param name="_FieldName">The name of the Group column to sort by</param>
        /// <returns>A SortCriteria array</returns>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public SortCriteria[] SortGroups_ByField(string _FieldName)
        {
            return new SortCriteria[] {new SortCriteria(this.getFieldDescriptor(_FieldName), ListSortDirection.Ascending)};
        }

        #endregion Sorting methods

        #region Miscellaneous methods

        /// <summary>
        /// Use this method to return a list of all Groups within a specific Group
        /// </summary>
        /// <param name="Parent">The Parent Group which you wish to get the Groups for</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public List<Group> GetAllSubGroups(Group Parent)
        {
            var grps = new List<Group>();
            grps.Add(Parent);
            // Recurses depth-first, so the parent comes before its descendants, each child is
            // followed by its own subtree, and siblings are in name order. The result is never
            // empty because Parent itself is always included. A null Parent throws.
            if (Parent.HasSubGroups)
                foreach (Group child in actfwk.Groups.GetSubGroups(Parent, SortBy_Name))
                    grps.AddRange(GetAllSubGroups(child));
            return grps;
        }
        #endregion Misc methods
    }
}
