/*
 * Wraps single Act framework calls and string operations in static methods that mostly take and
 * return object, casting each argument to its concrete type inside. Passing a value of the wrong
 * type throws InvalidCastException at that cast. NoInlining keeps every wrapper a separate call
 * rather than merged into its caller. The ID lookups fit together: IDs gathered in a List<Guid> go
 * through GuidListToArray, and the resulting Guid[] is passed with a SortCriteria array to the
 * contact, company or opportunity lookup.
 */
using Act.Framework;
using Act.Framework.Attachments;
using Act.Framework.Channels;
using Act.Framework.Companies;
using Act.Framework.Contacts;
using Act.Framework.Database;
using Act.Framework.Documents;
using Act.Framework.FileFolders;
using Act.Framework.Opportunities;
using Act.Framework.Tasks;
using Act.Framework.TeamRoles;
using Act.Framework.Teams;
using Act.Framework.Users;
using Act.Shared;
using Act.Shared.Collections;
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace IxviVex
{
	public partial class MutableEntities
	{

		#region Internal Methods

		/// <summary>
		/// Stores the attribute under the given property through the collection's indexer.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static void SetFieldDescriptorAttribute(object attributes, FieldProperty property, object attribute) => ((FieldDescriptor.FieldDescriptorAttributeCollection)attributes)[property] = (FieldDescriptorAttribute)attribute;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetTeamName(object team) => ((Act.Framework.Teams.Team)team).Name;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Act.Framework.MutableEntities.AccessorType GetAccessorType(object accessor) => ((Act.Framework.MutableEntities.Accessor)accessor).AccessorType;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetAccessorName(object accessor) => ((Act.Framework.MutableEntities.Accessor)accessor).Name;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object ConcatStrings(object first, object second, object third)
		{
			// string.Concat treats a null argument as empty, so ("a", null, "b") yields "ab".
			return string.Concat((string)first, (string)second, (string)third);
		}

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetUserDisplayName(object user) => ((Act.Framework.Users.User)user).DisplayName;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetAccessors(object manager) => ((Act.Framework.MutableEntities.MutableEntityManager)manager).GetAccessors();

		/// <summary>
		/// A null list throws NullReferenceException rather than returning zero.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static int GetStringCount(object list) => ((List<string>)list).Count;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetDataListEnumerator(object dataList) => ((DataList)dataList).GetEnumerator();

		/// <summary>
		/// Current is only valid after MoveNext on the enumerator from GetDataListEnumerator has
		/// returned true. Before that, or once enumeration has ended, it is undefined and may
		/// throw.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetEnumeratorCurrent(object enumerator) => ((System.Collections.IEnumerator)enumerator).Current;

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetContactsByID(object manager, object sortCriteria, object ids) => ((Act.Framework.Contacts.ContactManager)manager).GetContactsByID((SortCriteria[])sortCriteria, (Guid[])ids);

		/// <summary>
		/// Produces the Guid[] that GetContactsByID, GetCompaniesByID and GetOpportunitiesByID
		/// expect as their ids argument.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GuidListToArray(object list) => ((List<Guid>)list).ToArray();

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetCompaniesByID(object manager, object sortCriteria, object ids) => ((Act.Framework.Companies.CompanyManager)manager).GetCompaniesByID((SortCriteria[])sortCriteria, (Guid[])ids);

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object GetOpportunitiesByID(object manager, object sortCriteria, object ids) => ((Act.Framework.Opportunities.OpportunityManager)manager).GetOpportunitiesByID((SortCriteria[])sortCriteria, (Guid[])ids);

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static Guid getEntityId(Act.Framework.MutableEntities.MutableEntity entity) => entity.ID;

		/// <summary>
		/// Returns true for both null and "".
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool isStringEmptyString(string value) => string.IsNullOrEmpty(value);

		/// <summary>
		/// string.Contains(string) compares ordinally, so case matters. It throws if value or part
		/// is null.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static bool StringExists(string value, string part) => value.Contains(part);

		/// <summary>
		/// Uses the current culture's casing rules, so results can differ by locale. The same
		/// applies to callToLower.
		/// </summary>
		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object callToUpper(string value) => value.ToUpper();

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object callToLower(string value) => value.ToLower();

		[MethodImpl(MethodImplOptions.NoInlining)]
		internal static object callProperCase(string value) => ActLibrary.ToInitialCaps(value);

		#endregion
	}



}
