using System;
using System.Collections.Generic;
using System.Linq;

namespace IxviVex
{
    /// <summary>
    /// Helper class to work with the act picklists
    /// </summary>
    public class PickLists
    {
        ActLibrary act = new ActLibrary();

        Act.Framework.ActFramework actfwk;

        /// <summary>
        /// Creates a new Picklist, but does NOT update ACT's database. Call UpdatePickList() to after adding whatever items you want to it. By Default, it uses the Regular type.
        /// </summary>
        /// <param name="_Name"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickList new_PickList(string _Name)
        {
            // The list is created in memory only; the caller must add items and save it through
            // UpdatePickList.
            Act.Framework.PickLists.PickList pk = actfwk.PickLists.CreatePickList(Act.Framework.PickLists.PickListType.Standard, _Name);
            return pk;
        }
        /// <summary>
        /// Finds the PickList for a History type - uses actfwk
        /// </summary>
        /// <param name="historyType"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickList getPickList(Act.Framework.Histories.HistoryType historyType)
        {
            return actfwk.Histories.GetPicklistForHistoryType(historyType);
        }
        /// <summary>
        /// Finds a PickList for an Activity  - uses actfwk
        /// </summary>
        /// <param name="activityType"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickList getPickList(Act.Framework.Activities.ActivityType activityType)
        {
            return actfwk.Activities.GetRegardingPicklist(activityType);
        }

        /// <summary>
        /// Finds a PickList by its Name - uses actfwk
        /// </summary>
        /// <param name="_PickListName"></param>
        /// <param name="_Create"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickList getPickList(string _PickListName, bool _Create)
        {
            // Passes an empty description, so lists created through this overload have no
            // description.
            return getPickList(_PickListName, _Create, "");
        }

        /// <summary>
        /// Finds a PickList by its Name - uses actfwk
        /// </summary>
        /// <param name="_PickListName"></param>
        /// <param name="_Create"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickList getPickList(string _PickListName, bool _Create, string _PickListDescription, List<Act.Framework.PickLists.PickListItem> _NewPickListItems)
        {
            return getPickList(_PickListName, _Create, _PickListDescription, _NewPickListItems, Act.Framework.PickLists.PickListType.Standard);
        }
        /// <summary>
        /// Finds a PickList by its Name - uses actfwk
        /// </summary>
        /// <param name="_PickListName"></param>
        /// <param name="_Create"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickList getPickList(string _PickListName, bool _Create, string _PickListDescription, List<Act.Framework.PickLists.PickListItem> _NewPickListItems, Act.Framework.PickLists.PickListType _PickListType)
        {
            //---------------------------------
            Act.Framework.PickLists.PickList pickList = actfwk.PickLists.GetPickList(_PickListName);
            //---------------------------------
            if (pickList == null && _Create)
            {
                // The description passed here is the picklist's own description, not an item
                // description; items are only added to a list this call has just created.
                pickList = actfwk.PickLists.CreatePickList(_PickListType, _PickListName, _PickListDescription);
                //---------------------------------
                if (pickList != null && _NewPickListItems != null && _NewPickListItems.Count > 0)
                {
                    //---------------------------------

                    foreach (Act.Framework.PickLists.PickListItem item in _NewPickListItems)
                    {
                        pickList.Items.Add(item);
                    }
                }
                //---------------------------------
                actfwk.PickLists.UpdatePickList(pickList);
            }
            //---------------------------------
            return pickList;
        }

        /// <summary>
        /// Finds a PickList by its Name - uses actfwk
        /// </summary>
        /// <param name="_PickListName"></param>
        /// <param name="_Create"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickList getPickList(string _PickListName, bool _Create, string _PickListDescription)
        {
            //---------------------------------
            Act.Framework.PickLists.PickList pickList = actfwk.PickLists.GetPickList(_PickListName);
            //---------------------------------
            if (pickList == null && _Create)
            {
                // This overload creates the list but does not call UpdatePickList, so a newly
                // created list is not saved to the database until the caller saves it.
                pickList = actfwk.PickLists.CreatePickList(Act.Framework.PickLists.PickListType.Standard, _PickListName, _PickListDescription);
            }
            return pickList;
        }

        /// <summary>
        /// Adds an item to a PickList
        /// </summary>
        /// <param name="_PickListName"></param>
        /// <param name="_Value"></param>
        /// <param name="_Description"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void addItem(string _PickListName, object _Value, string _Description)
        {
            try
            {

                Act.Framework.PickLists.PickList pl = getPickList(_PickListName, false);
                //---------------------------------

                if (pl != null)
                {
                    // Passed by ref so the same picklist instance found by name is the one changed
                    // and saved.
                    addItem(ref pl, _Value, _Description);
                }
            }
            catch { throw; }
        }

        /// <summary>
        /// Adds an item to a PickList
        /// </summary>
        /// <param name="_PickList"></param>
        /// <param name="_Value"></param>
        /// <param name="_Description"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public void addItem(ref Act.Framework.PickLists.PickList _PickList, object _Value, string _Description)
        {
            //---------------------------------
            if (_PickList != null)
            {
                Act.Framework.PickLists.PickListItem pi = new Act.Framework.PickLists.PickListItem(_Value, _Description);
                // Contains relies on the item type's equality; a duplicate is skipped without
                // saving, so the database is written only when an item is actually added.
                if (!_PickList.Items.Contains(pi))
                {
                    _PickList.Items.Add(pi);
                    // Saves the whole picklist after each single add, so adding many items this
                    // way costs one update per item.
                    actfwk.PickLists.UpdatePickList(_PickList);
                }
            }
        }
        /// <summary>
        /// Finds a pick list value by its description - case insensitive
        /// </summary>
        /// <param name="_PickList"></param>
        /// <param name="_Description"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string findValue(Act.Framework.PickLists.PickList _PickList, string _Description)
        {
            // An empty string means no match or an empty or null list, which cannot be told apart
            // from an item whose value is empty.
            string result = string.Empty;
            //---------------------------------
            if (_PickList != null && _PickList.Items.Count > 0)
            {
                foreach (Act.Framework.PickLists.PickListItem pi in _PickList.Items)
                {
                    // Compares with ToLower, so a null item description or a null _Description
                    // throws; only the first match is used.
                    if (pi.Description.ToLower() == _Description.ToLower())
                    {
                        result = pi.Value.ToString();
                        break;
                    }
                }
            }
            return result;
        }
        /// <summary>
        /// Return a Description given a value
        /// </summary>
        /// <param name="_PickList"></param>
        /// <param name="_Value"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public string findDescription(Act.Framework.PickLists.PickList _PickList, string _Value)
        {
            // A null or empty value returns null, while a value with no match returns an empty
            // string, so callers can tell the two cases apart.
            if (string.IsNullOrEmpty(_Value))
            {
                return null;
            }
            string result = string.Empty;
            //---------------------------------
            if (_PickList != null && _PickList.Items.Count > 0)
            {
                // Looks the item up through the framework's string-value search with its flag set
                // to true.
                Act.Framework.PickLists.PickListItem picklistitem = _PickList.Items.FindByStringValue(_Value, true);
                if (picklistitem != null)
                {
                    result = picklistitem.Description;
                }
            }
            return result;
        }
        /// <summary>
        /// Given a picklist and a value, it attempts to find the corresponding matching item.
        /// It does a case insensitive string compare on the description, which is more forgiving
        /// </summary>
        /// <param name="pickList"></param>
        /// <param name="description"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickListItem getItem_ByDescription(Act.Framework.PickLists.PickList pickList, string description)
        {
            //---------------------------------
            if (pickList != null && pickList.Items.Count > 0)
            {
                foreach (Act.Framework.PickLists.PickListItem item in pickList.Items)
                {
                    // Returns the first item whose description matches ignoring case; a null
                    // description on either side throws.
                    if (item.Description.ToLower() == description.ToLower())
                    {
                        return item;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Given a picklist and a value, it attempts to find the corresponding matching item.
        /// It does a stringvalue find. No other options available.
        /// </summary>
        /// <param name="pickList"></param>
        /// <param name="value"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickListItem getItem_ByValue(Act.Framework.PickLists.PickList pickList, string value)
        {
            Act.Framework.PickLists.PickListItem result = null;
            //---------------------------------
            if (string.IsNullOrEmpty(value))
            {
                // A null or empty value never matches and returns null without touching the
                // picklist.
                return null;
            }
            if (pickList != null && pickList.Items.Count > 0)
            {
                Act.Framework.PickLists.PickListItem item = pickList.Items.FindByStringValue(value, true);
                if (item != null)
                {
                    result = item;
                }
            }
            return result;
        }
        /// <summary>
        /// Returns the names of all the picklists of the given type
        /// </summary>
        /// <param name="_FilterType"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<string> getPickListNames(Act.Framework.PickLists.PickListType _FilterType)
        {
            List<string> _PickLists = new List<string>();
            //---------------------------------

            Act.Framework.PickLists.PickListCollection pls = actfwk.PickLists.GetPickLists();
            //---------------------------------

            foreach (Act.Framework.PickLists.PickList pl in pls)
            {
                // Only lists whose type equals the filter exactly are named; the result is empty,
                // never null, if none match.
                if (pl.Type == _FilterType)
                    _PickLists.Add(pl.Name);
            }
            return _PickLists;
        }

        /// <summary>
        /// Sorts the PickList items by their Description read as a number; items that are not numbers sort after the numbers and compare as equal to each other
        /// </summary>
        /// <param name="_PickList"></param>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<Act.Framework.PickLists.PickListItem> sortByDescription(Act.Framework.PickLists.PickList _PickList)
        {
            List<Act.Framework.PickLists.PickListItem> list = new List<Act.Framework.PickLists.PickListItem>();
            // Copies the items into a new list so sorting never reorders the picklist's own
            // collection; a null picklist throws here.
            foreach (Act.Framework.PickLists.PickListItem item in _PickList.Items)
            {
                list.Add(item);
            }
            // List.Sort is not stable, so items that compare as equal may come back in any order
            // relative to each other.
            list.Sort(new PickListSort());
            return list;
        }
        private class PickListSort : IComparer<Act.Framework.PickLists.PickListItem>
        {
            [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
            public int Compare(Act.Framework.PickLists.PickListItem x, Act.Framework.PickLists.PickListItem y)
            {
                int result;
                try
                {
                    // Descriptions that parse as whole numbers compare numerically; "12" vs "7"
                    // gives 12 > 7, so numeric order rather than string order where "12" sorts
                    // before "7". Numbers sort before descriptions that are not numbers.
                    decimal dx, dy;
                    bool nx = decimal.TryParse(x.Description, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out dx);
                    bool ny = decimal.TryParse(y.Description, System.Globalization.NumberStyles.Integer, System.Globalization.CultureInfo.CurrentCulture, out dy);
                    if (nx && ny)
                        result = dx.CompareTo(dy);
                    else if (nx != ny)
                        result = nx ? -1 : 1;
                    else
                        result = 0;
                }
                catch
                {
                    // A pair involving a null item counts as equal.
                    result = 0;
                }
                return result;
            }
        }

        /// <summary>
        /// Rteurns the info on an specific field based on its database fiel descriptor
        /// </summary>
        /// <param name="_FieldDescriptor"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public Act.Framework.PickLists.PickListFieldBindingInfo getBindingInfo(Act.Framework.ComponentModel.DBFieldDescriptor _FieldDescriptor)
        {
            // The cast requires the framework's picklist manager to implement
            // IPickListControlSupport; otherwise it throws InvalidCastException.
            return ((Act.Framework.PickLists.IPickListControlSupport)actfwk.PickLists).GetPickListBindingInfo(_FieldDescriptor);
        }
        /// <summary>
        /// Determines if the specified dbField is bound to a multi-select picklist
        /// </summary>
        /// <param name="_FieldDescriptor"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public bool IsMultiSelect(Act.Framework.ComponentModel.DBFieldDescriptor _FieldDescriptor)
        {
            // Throws if no binding info is returned for the field.
            return this.getBindingInfo(_FieldDescriptor).IsMultiSelect;
        }

        /// <summary>
        /// Returns a list of strings representing a collection. The list
        /// can have a blank line or can be null. Items are trimmed.
        /// If a description is provided, the value will only be added if the description
        /// matches
        /// </summary>
        /// <param name="PICKLISTNAME"></param>
        /// <param name="ADD_BLANK"></param>
        /// <param name="matchingDescription"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<string> getPickListValues(string PICKLISTNAME, bool ADD_BLANK, string matchingDescription = null)
        {
            // Never creates the list; an unknown name gives a null picklist and so an empty
            // result.
            Act.Framework.PickLists.PickList plist = this.getPickList(PICKLISTNAME, false);
            //---------------------------------
            return this.getPickListValues(plist, ADD_BLANK, matchingDescription);
        }
        /// <summary>
        /// Returns a list of strings representing a collection. The list
        /// can have a blank line or can be null. Items are trimmed.
        /// If a description is provided, the value will only be added if the description
        /// matches
        /// </summary>
        /// <param name="PICKLISTNAME"></param>
        /// <param name="ADD_BLANK"></param>
        /// <param name="matchingDescription"></param>
        /// <returns></returns>
        [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
        public List<string> getPickListValues(Act.Framework.PickLists.PickList PICKLIST, bool ADD_BLANK, string matchingDescription = null)
        {
            List<string> values = new List<string>();
            //---------------------------------
            if (PICKLIST != null && PICKLIST.Items.Count > 0)
            {
                // The blank entry is added only when the list has items, so a missing or empty
                // picklist always yields an empty list even if ADD_BLANK is set.
                if (ADD_BLANK)
                    values.Add("");

                foreach (Act.Framework.PickLists.PickListItem item in PICKLIST.Items)
                {
                    try
                    {
                        if (matchingDescription != null)
                        {
                            // The description match is exact and case sensitive, unlike the
                            // description lookups above.
                            if (matchingDescription.Equals(item.Description))
                            {
                                // The text comes from the item's ToString, not directly from its
                                // value.
                                values.Add(item.ToString());
                            }
                        }
                        else
                            values.Add(item.ToString());
                    }
                    catch
                    {
                    }
                }
            }
            return values;
        }
    }
}
