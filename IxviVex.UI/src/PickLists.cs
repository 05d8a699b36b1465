using System;
using System.Collections.Generic;
using Act.Framework.ComponentModel;
using System.Linq;
using Act.Framework;
using Act.Framework.PickLists;
using Act.Framework.Histories;
using Act.Framework.Activities;

namespace IxviVex
{
   public class PickLists
   {
      private ActLibrary act;
      private ActFramework actfwk;

      public PickLists(ActLibrary _ActLibrary)
      {
         this.act = _ActLibrary;
         this.actfwk = this.act.actfwk;
      }

      public PickList new_PickList(string _Name)
      {
         return this.actfwk.PickLists.CreatePickList(Act.Framework.PickLists.PickListType.GenericDescriptionSingleSelect, _Name);
      }


      public PickList getPickList(HistoryType historyType)
      {
         return this.actfwk.Histories.GetPicklistForHistoryType(historyType);
      }

      public PickList getPickList(ActivityType activityType)
      {
         return this.actfwk.Activities.GetRegardingPicklist(activityType);
      }

      /// <summary>
      /// Retrieves the specified picklist.  The picklist will
      /// be created if it doesn't exist and _Create = true.
      /// </summary>
      /// <param name="_PickListName"></param>
      /// <param name="_Create"></param>
      /// <returns></returns>
      public PickList getPickList(string _PickListName, bool _Create)
      {
         return getPickList(_PickListName, _Create, string.Empty);
      }

      /// <summary>
      /// Retrieves the specified picklist.  The picklist will
      /// be craeted if it doesn't exist and _Create = true.
      /// </summary>
      /// <param name="_PickListName"></param>
      /// <param name="_Create"></param>
      /// <param name="_PickListDescription"></param>
      /// <returns></returns>
      public PickList getPickList(string _PickListName, bool _Create, string _PickListDescription, List<PickListItem> _NewPickListItems)
      {
         return getPickList(_PickListName, _Create, _PickListDescription, _NewPickListItems, Act.Framework.PickLists.PickListType.GenericDescriptionSingleSelect);
      }

      /// <summary>
      /// Retrieves the specified picklist.  The picklist will
      /// be craeted if it doesn't exist and _Create = true.
      /// </summary>
      /// <param name="_PickListName"></param>
      /// <param name="_Create"></param>
      /// <param name="_PickListDescription"></param>
      /// <returns></returns>
      public PickList getPickList(string _PickListName, bool _Create, string _PickListDescription, List<PickListItem> _NewPickListItems, Act.Framework.PickLists.PickListType _PickListType)
      {
         PickList PICKLIST = actfwk.PickLists.GetPickList(_PickListName);

         // Non-short-circuit & evaluates both operands; creation happens only when the list is
         // missing and _Create is true, so an existing list is returned untouched and its items
         // are never merged with _NewPickListItems.
         if (PICKLIST == null & _Create)
         {
            PICKLIST = actfwk.PickLists.CreatePickList(_PickListType, _PickListName, _PickListDescription);
            if (PICKLIST != null)
            {
               if (_NewPickListItems != null && _NewPickListItems.Count > 0)
               {
                  foreach (PickListItem pli in _NewPickListItems)
                     PICKLIST.Items.Add(pli);
               }
            }
            // This update runs even when CreatePickList returned null, so it receives null in that
            // case; it is needed otherwise so the created list and its added items are saved.
            actfwk.PickLists.UpdatePickList(PICKLIST);
         }

         return PICKLIST;
      }

      public PickList getPickList(string _PickListName, bool _Create, string _PickListDescription)
      {
         PickList PICKLIST = null;
         // Assigns and tests in one expression; unlike the overload taking items, a newly created
         // list here is returned without an UpdatePickList call.
         if ((PICKLIST = actfwk.PickLists.GetPickList(_PickListName)) == null & _Create)
            PICKLIST = actfwk.PickLists.CreatePickList(Act.Framework.PickLists.PickListType.GenericDescriptionSingleSelect, _PickListName, _PickListDescription);

         return PICKLIST;
      }

      /// <summary>
      /// Adds a new item to the PickList.
      /// </summary>
      /// <param name="_PickListName"></param>
      public void addItem(string _PickListName, object _Value, string _Description)
      {
         // A failure while looking up or adding is passed on to the caller; a missing list is
         // skipped silently.
         try
         {
            PickList pl = getPickList(_PickListName, false);
            if (pl != null)
               addItem(ref pl, _Value, _Description);

         }
         catch
         {
            throw;
         }
      }

      /// <summary>
      /// Adds a new item to the PickList if it does not already exist in the list.
      /// </summary>
      /// <param name="_PickList"></param>
      public void addItem(ref PickList _PickList, object _Value, string _Description)
      {
         if (_PickList != null)
         {
            PickListItem pli = new PickListItem(_Value, _Description);

            // The duplicate test depends on how the framework's item collection compares
            // PickListItem instances; when Contains reports a match, nothing is added and no
            // update is saved.
            if (!_PickList.Items.Contains(pli))
            {
               _PickList.Items.Add(pli);

               // Saving after every single addition means adding many items this way costs one
               // update per item.
               this.actfwk.PickLists.UpdatePickList(_PickList);
            }
         }
      }

      /// <summary>
      /// Returns the PickList value.
      /// </summary>
      /// <param name="_Description"></param>
      /// <returns></returns>
      public string findValue(Act.Framework.PickLists.PickList _PickList, string _Description)
      {
         string value = string.Empty;
         if (_PickList != null && (_PickList.Items.Count > 0))
         {
            foreach (Act.Framework.PickLists.PickListItem pli in _PickList.Items)
            {
               // Descriptions match case-insensitively by lowering both sides; the first match
               // wins and the empty string is returned when nothing matches or the list is null or
               // empty.
               bool goodID = Convert.ToBoolean(pli.Description.ToString().ToLower() == _Description.ToLower());

               if (goodID)
               {
                  value = pli.Value.ToString();
                  break;
               }
            }
         }
         return value;
      }

      /// <summary>
      /// Returns the PickList description.
      /// </summary>
      /// <param name="_Value"></param>
      /// <returns></returns>
      public string findDescription(Act.Framework.PickLists.PickList _PickList, string _Value)
      {
         // A null or empty value returns null, whereas a missing list or no match returns the
         // empty string, so callers can see two different "not found" results.
         if (string.IsNullOrEmpty(_Value))
            return null;

         string ID = string.Empty;
         if (_PickList != null && (_PickList.Items.Count > 0))
         {
            // The true argument is passed on to FindByStringValue for every string-value lookup in
            // this class.
            Act.Framework.PickLists.PickListItem pli = _PickList.Items.FindByStringValue(_Value, true);

            if (pli != null)
               ID = pli.Description;
         }

         return ID;
      }

      /// <summary>
      /// Given a picklist and a description, this returns the PickListItem object
      /// </summary>
      /// <param name="pickList"></param>
      /// <param name="description"></param>
      /// <returns></returns>
      public PickListItem getItem_ByDescription(PickList pickList, string description)
      {
         if (pickList != null)
         {
            if (pickList.Items.Count > 0)
            {
               foreach (PickListItem pli in pickList.Items)
               {
                  // Same case-insensitive, first-match rule as findValue, but returns the item
                  // itself and null when nothing matches.
                  if ((string)pli.Description.ToLower() == (string)description.ToLower())
                     return pli;
               }
            }
         }
         return null;
      }

      /// <summary>
      /// Given a picklist and a value, this returns the PickListItem object.
      /// </summary>
      /// <param name="pickList"></param>
      /// <param name="value"></param>
      /// <returns></returns>
      public PickListItem getItem_ByValue(PickList pickList, string value)
      {
         PickListItem pli = null;

         // Null or empty values, a null list and an empty list all give null.
         if (!string.IsNullOrEmpty(value))
         {
            if (pickList != null)
            {
               if (pickList.Items.Count > 0)
               {
                  PickListItem temp_pli = pickList.Items.FindByStringValue(value, true);
                  if (temp_pli != null)
                     pli = temp_pli;
               }
            }
         }

         return pli;
      }


      /// <summary>
      /// Returns a list of PickList names based upon the filter type.
      /// </summary>
      /// <param name="_FilterType"></param>
      /// <returns></returns>
      public List<string> getPickListNames(Act.Framework.PickLists.PickListType _FilterType)
      {
         List<string> sl = new List<string>();

         Act.Framework.PickLists.PickListCollection plc = actfwk.PickLists.GetPickLists();

         // Only lists whose type equals the filter exactly are named, in the order GetPickLists
         // returns them.
         foreach (Act.Framework.PickLists.PickList pl in plc)
            if (pl.Type == _FilterType)
               sl.Add(pl.Name);

         return sl;
      }

      /// <summary>
      /// Sorts the items of the selected picklist by their numeric description.
      /// </summary>
      /// <param name="_PickList"></param>
      /// <returns></returns>
      public List<Act.Framework.PickLists.PickListItem> sortByDescription(Act.Framework.PickLists.PickList _PickList)
      {
         // The items are copied so sorting leaves the picklist's own item order unchanged.
         List<Act.Framework.PickLists.PickListItem> plis = new List<Act.Framework.PickLists.PickListItem>();
         foreach (Act.Framework.PickLists.PickListItem pli in _PickList.Items)
         {
            plis.Add(pli);
         }

         // List.Sort is not stable, so items the comparer treats as equal may come back in any
         // order.
         plis.Sort(new PickListSort());

         return plis;
      }

      /// <summary>
      /// Orders items by their description read as a 16-bit integer, e.g. "2" before "10", where a
      /// text sort would put "10" first.
      /// </summary>
      private class PickListSort : IComparer<Act.Framework.PickLists.PickListItem>
      {
         public int Compare(Act.Framework.PickLists.PickListItem x, Act.Framework.PickLists.PickListItem y)
         {
            int compareReturn;

            // Descriptions that are not whole numbers in -32768..32767, such as "abc" or
            // "40000", do not convert.
            Int16 compareX;
            Int16 compareY;
            bool xIsNumber = tryToInt16(x.Description, out compareX);
            bool yIsNumber = tryToInt16(y.Description, out compareY);

            if (xIsNumber && yIsNumber)
               compareReturn = compareX.CompareTo(compareY);
            else if (xIsNumber != yIsNumber)
               // Numeric items come before items that do not convert.
               compareReturn = xIsNumber ? -1 : 1;
            else
               // Items that do not convert are ordered by their description text.
               compareReturn = string.CompareOrdinal(x.Description, y.Description);

            return compareReturn;

         }

         private static bool tryToInt16(string _Text, out Int16 _Number)
         {
            try
            {
               _Number = Convert.ToInt16(_Text);
               return true;
            }
            catch
            {
               _Number = 0;
               return false;
            }
         }
      }




      public PickListFieldBindingInfo getBindingInfo(DBFieldDescriptor _FieldDescriptor)
      {
         return ((IPickListControlSupport)this.actfwk.PickLists).GetPickListBindingInfo(_FieldDescriptor);
      }

      public bool IsMultiSelect(DBFieldDescriptor _FieldDescriptor)
      {
         // Assumes GetPickListBindingInfo returns an object for this field; a null result would
         // throw here.
         return getBindingInfo(_FieldDescriptor).IsMultiSelect;
      }

      public List<string> getPickListValues(string PICKLISTNAME, bool ADD_BLANK)
      {
         List<string> pl = new List<string>();
         PickList PICKLIST = this.getPickList(PICKLISTNAME, false);
         return getPickListValues(PICKLIST, ADD_BLANK);
      }

      public List<string> getPickListValues(PickList PICKLIST, bool ADD_BLANK)
      {
         List<string> pl = new List<string>();

         if ((PICKLIST != null) && (PICKLIST.Items.Count > 0))
         {
            // The blank entry is added only when the list exists and has items, so a missing or
            // empty list always yields an empty result.
            if (ADD_BLANK)
               pl.Add("");

            foreach (PickListItem pli in PICKLIST.Items)
            {
               try
               {
                  // Uses the item's ToString text; an item whose ToString throws is left out
                  // rather than stopping the loop.
                  pl.Add(pli.ToString());
               }
               catch
               {
               }
            }

         }

         return pl;

      }


   }
}
