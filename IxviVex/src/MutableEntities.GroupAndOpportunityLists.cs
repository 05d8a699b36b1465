using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Act.Framework;
using Act.Framework.Groups;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;

namespace IxviVex
{
    public partial class MutableEntities
    {
        #region Miscellaneous

        /// <summary>
        /// Convert a list of entities into a list of group entities with the same IDs.
        /// </summary>
        /// <param name="meList">List of entities.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Act.Framework.Groups.GroupList ConvertToGroupList(Act.Framework.MutableEntities.MutableEntityList meList)
        {
            List<Guid> groupIdList = new List<Guid>();
            // An empty meList still makes the lookup, with an empty ID array.
            foreach (MutableEntity me in meList)
            {
                // Only the ID is carried over, with no check of the entity's type, and the order
                // and duplicates of meList are kept.
                groupIdList.Add(me.ID);
            }
            Act.Framework.Groups.GroupList groupList = actfwk.Groups.GetGroupsByID(null, groupIdList.ToArray());

            return groupList;
        }

        /// <summary>
        /// Convert a list of entities into a list of opportunity entities with the same IDs.
        /// </summary>
        /// <param name="meList">List of entities.</param>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Act.Framework.Opportunities.OpportunityList ConvertToOpportunityList(Act.Framework.MutableEntities.MutableEntityList meList)
        {
            List<Guid> opportunityIdList = new List<Guid>();
            foreach (MutableEntity me in meList)
            {
                opportunityIdList.Add(me.ID);
            }
            Act.Framework.Opportunities.OpportunityList opportunityList = actfwk.Opportunities.GetOpportunitiesByID(null, opportunityIdList.ToArray());

            return opportunityList;
        }


        #endregion
    }

}
