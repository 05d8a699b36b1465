/*
 * Wraps company record access on top of the framework held in the base class: finding companies by
 * field value, by a list of values, by a date range or by ID, resolving links between contacts and
 * companies, creating a company and producing the next numeric ID. Field names are turned into
 * descriptors through the base class's getFieldDescriptor, and most queries go through
 * actfwk.Lookups.LookupCompaniesReplace followed by GetCompanies with a sort array. When a caller
 * gives no sort field, the lookup and range methods fall back to SortBy_CompanyName, which is
 * ascending by company name.
 */
using System;
using System.Collections.Generic;

namespace IxviVex {
	public class Companies : MutableEntities
	{
		/// <summary>
		/// Passes the companies record type to the base class, which resolves field descriptors by
		/// name for the rest of this class.
		/// </summary>
		public Companies(ActLibrary actLibrary) : base(actLibrary, Act.Framework.RecordType.clsCompanies) { }
		public static string MenuURN = "urn:x-act:companies";
		public Act.Framework.Companies.CompanyFieldDescriptor getCompanyFieldDescriptor(string fieldName) => (Act.Framework.Companies.CompanyFieldDescriptor) base.getFieldDescriptor(fieldName);
		public Act.Framework.Companies.CompanyFieldDescriptor fdCompanyName { get => (Act.Framework.Companies.CompanyFieldDescriptor) base.getFieldDescriptor("CompanyFields.Name"); }

		/// <summary>
		/// Returns one more than the largest integer found in the named field across all companies,
		/// left-padded. For example, with values "7", "12" and "abc", paddingCount 5 and '0', the
		/// result is "00013". PadLeft never shortens a longer number.
		/// </summary>
		public string nextID(string fieldName, int defaultValue, int paddingCount, char paddingCharacter) {
			int i = defaultValue;
			int newID;
			bool success;
			bool found = false;
			Act.Framework.Companies.CompanyList companies = null;

			// The loop body runs once, since both branches end in break.
			while(true) {

				if(companies == null) {
					// The sort is on the field's own type; for a text field the descending order
					// is by characters, so the first parsable value is not always the numerically
					// largest, and every value is examined.
					companies = actfwk.Companies.GetCompanies(new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(ac.Companies.getCompanyFieldDescriptor(fieldName), System.ComponentModel.ListSortDirection.Descending) });
					if(companies != null && companies.Count > 0) {
						foreach(Act.Framework.Companies.Company c in companies) {
							try {
								string idStr = ac.Companies.getField_String(c, fieldName, null, "");
								// The largest parsed value wins; if none parses, defaultValue stays.
								success = int.TryParse(idStr, out newID);
								// The !found test lets the first parsed value replace defaultValue
								// even when it is smaller. With defaultValue 100 and a single
								// value "5", the result is "6", not "101".
								if(success && (!found || newID > i)) {
									i = newID;
									found = true;
								}
							} catch { }	// this shuold not fail, but if it does, we skip it
						}	//foreach
					}
					break;
				} else
					break;
			}   // while true
			newID = i + 1;
			return newID.ToString().PadLeft(paddingCount, paddingCharacter);
		}

		/// <summary>
		/// new Guid throws on a null or malformed string, and this call sits outside the try in the
		/// overload below, so the exception reaches the caller.
		/// </summary>
		public Act.Framework.Companies.Company getCompanyBy_Id(string idStr) => getCompanyBy_Id(new Guid(idStr));
		public Act.Framework.Companies.Company getCompanyBy_Id(System.Guid id) {
			try {
				// Any exception, whether from the fetch or from reading the first element, makes
				// this return null.
				Act.Framework.Companies.CompanyList companies = actfwk.Companies.GetCompaniesByID(null, new Guid[] { id });
				return companies[0]; 
			} catch {
				return null;
			}
		}
		/// <summary>
		/// Looks up companies whose name equals companyName exactly. No sort is given, so with
		/// several matches the first one in the order GetCompanies returns is used. Returns null
		/// when nothing matches.
		/// </summary>
		public Act.Framework.Companies.Company getCompany(string companyName) {
			Act.Framework.Companies.CompanyList companies = null;
			Act.Framework.Companies.Company o = null;

			while(true) {

				if(companies == null) {
					companies = (Act.Framework.Companies.CompanyList) actfwk.Lookups.LookupCompaniesReplace(companyName, Act.Framework.Lookups.OperatorEnum.Equal, fdCompanyName).GetCompanies(null);
					if(companies != null && companies.Count > 0) {
						o = companies[0];
						break;
					} else
						return null;
				} else
					break;

			}
			return o;
		}

		/// <summary>
		/// Same single-match rule as the name lookup, but on any field given by its descriptor.
		/// </summary>
		public Act.Framework.Companies.Company getCompany(Act.Framework.Companies.CompanyFieldDescriptor fd, string fieldValue) {
			Act.Framework.Companies.CompanyList cs = null;
			Act.Framework.Companies.Company o = null;

			while(true) {
				if(cs == null) {
					cs = (Act.Framework.Companies.CompanyList) actfwk.Lookups.LookupCompaniesReplace(fieldValue, Act.Framework.Lookups.OperatorEnum.Equal, fd).GetCompanies(null);
					if(cs != null && cs.Count > 0) {
						o = cs[0];
						break;
					} else
						return null;
				} else
					break;
			}
			return o;
		}

		public Act.Framework.Companies.Company getLinkedCompany(Act.Framework.Contacts.Contact c) {
			Act.Framework.Companies.Company co = null;
			bool isSet;

			while(true) {
				// A Guid.Empty CompanyID means the contact has no linked company, so null is
				// returned without querying.
				isSet = c.CompanyID != Guid.Empty;
				if(isSet)
					break;
				else
					return null;
			}	//while true

			// A linked ID that no longer resolves to a company gives an empty or null list, and
			// then co, still null, is returned.
			Act.Framework.Companies.CompanyList companies = actfwk.Companies.GetCompaniesByID(SortBy_CompanyName, new Guid[] { c.CompanyID });
			if(companies != null && companies.Count > 0)
				return companies[0];

			return co;
		}

		/// <summary>
		/// Gathers every distinct contact ID across the given companies, then fetches all of them
		/// in one call. Returns null for null or empty input, or when no company has contacts.
		/// </summary>
		public Act.Framework.Contacts.ContactList getLinkedContacts(Act.Framework.Companies.CompanyList companies) {
			List<Guid> contactIDs = null;
			Act.Framework.Contacts.ContactList cs = null;
			if (companies == null || companies.Count == 0)
				return null;
			contactIDs = new List<Guid>();
			foreach(Act.Framework.Companies.Company c in companies) {
				Act.Framework.Contacts.ContactList tmp = (Act.Framework.Contacts.ContactList) c.GetContacts(null);
				if(tmp != null && tmp.Count > 0) {
					foreach(Act.Framework.Contacts.Contact con in tmp) {
						// A contact linked to more than one of the companies is added once;
						// List.Contains makes this check linear in the IDs collected so far.
						if(!contactIDs.Contains(con.ID)) 
							contactIDs.Add(con.ID);
					}	//foreach
				}	//if
			}	//foreach
			if(contactIDs.Count > 0 )
				cs = actfwk.Contacts.GetContactsByID(null, contactIDs.ToArray());
			
			return cs;
		}

		public Act.Framework.Companies.CompanyList lookupCompanies(string fieldName, string fieldValue,
			 Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.Equal,
			 string sortByFieldName = null) => lookupCompanies(getCompanyFieldDescriptor(fieldName), fieldValue, operater, sortByFieldName);

		public Act.Framework.Companies.CompanyList lookupCompanies(Act.Framework.Companies.CompanyFieldDescriptor fd, string fieldValue,
			 Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.Equal,
			 string sortByFieldName = null) {

			// An explicit sort field is always sorted ascending.
			Act.Shared.Collections.SortCriteria[] sortByFields = sortByFieldName == null ? SortBy_CompanyName : new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName), System.ComponentModel.ListSortDirection.Ascending) };
			return (Act.Framework.Companies.CompanyList) actfwk.Lookups.LookupCompaniesReplace(fieldValue, operater, fd).GetCompanies(sortByFields);
		}

		public Act.Framework.Companies.CompanyList getCompanies(string fieldName, string[] fieldValues,
			 Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.Equal,
			 string sortByFieldName = null) {
			return getCompanies(getCompanyFieldDescriptor(fieldName), fieldValues, operater, sortByFieldName);
		}

		/// <summary>
		/// Matches companies whose field meets operater against any one of fieldValues. Returns
		/// null when fd is null, when no criteria column exists for fd, or when fieldValues is
		/// empty. A null fieldValues throws at Length.
		/// </summary>
		public Act.Framework.Companies.CompanyList getCompanies(Act.Framework.Companies.CompanyFieldDescriptor fd, string[] fieldValues,
			Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.Equal,
			 string sortByFieldName = null) {

			Act.Framework.Companies.CompanyList companies = null;
			bool byPassFd = fd != null;
			List<Act.Framework.Lookups.Criteria> critarray;
			Act.Framework.Lookups.CriteriaColumn criteriaColumn;
			Act.Shared.Collections.SortCriteria[] sortFields;
			bool hasCriteria;

			while(true) {

				if(companies == null) {

					if(byPassFd) {        // first build criteria array
						criteriaColumn = actfwk.Lookups.GetCriteriaColumn(fd);
						hasCriteria = criteriaColumn != null;

						if(hasCriteria) {
							int i;
							critarray = new List<Act.Framework.Lookups.Criteria>();
							for (i = 0; i < fieldValues.Length; i++) { 
								string s = fieldValues[i];
								// Each criterion is chained to the next with Or, so values "A" and
								// "B" give the condition field = A Or field = B.
								critarray.Add(new Act.Framework.Lookups.Criteria(Act.Framework.Lookups.LogicalOperator.Or, 0, 0, criteriaColumn, operater,  s));
							}

							if(critarray.Count > 0) {
								sortFields = sortByFieldName == null ? SortBy_CompanyName : new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName), System.ComponentModel.ListSortDirection.Ascending) };
								// The last criterion must carry End to close the chain, so its Or
								// is replaced here.
								critarray[critarray.Count - 1].LogicalOperator = Act.Framework.Lookups.LogicalOperator.End;

								companies = actfwk.Lookups.LookupCompaniesReplace(critarray.ToArray()).GetCompanies(sortFields);
							}
						}
					}
					break;
				} else
					break;
			}

			return companies;
		}

		public Act.Framework.Companies.CompanyList lookupCompanies_DateRange(string fieldName,
			 DateTime? fromDate, DateTime? toDate,
			 string sortByFieldName = null) => lookupCompanies_DateRange(getCompanyFieldDescriptor(fieldName), fromDate, toDate, sortByFieldName);

		/// <summary>
		/// Builds date criteria from whichever bounds are present. A lone from bound gives &gt;=, a
		/// lone to bound gives &lt;=, and two bounds give both, joined by And. Both bounds are
		/// inclusive. Returns null when fd is null or neither bound is set.
		/// </summary>
		public Act.Framework.Companies.CompanyList lookupCompanies_DateRange(Act.Framework.Companies.CompanyFieldDescriptor fd,
			 DateTime? fromDate, DateTime? toDate,
			 string sortByFieldName = null) {

			bool byPassFd = fd != null;
			Act.Framework.Lookups.CriteriaColumn criteriaColumn;
			List<Act.Framework.Lookups.Criteria> critarray = null;

			if(byPassFd) {        // first build criteria array
				criteriaColumn = actfwk.Lookups.GetCriteriaColumn(fd);
				if(fromDate.HasValue && !toDate.HasValue)
					critarray = new List<Act.Framework.Lookups.Criteria> { new Act.Framework.Lookups.Criteria(
							Act.Framework.Lookups.LogicalOperator.End, 0, 0, criteriaColumn, Act.Framework.Lookups.OperatorEnum.Date_GreaterOrEqual, fromDate.Value.ToString("yyyy-MM-dd HH:mm:ss")) };
				else if(!fromDate.HasValue && toDate.HasValue)
					critarray = new List<Act.Framework.Lookups.Criteria> { new Act.Framework.Lookups.Criteria(
							Act.Framework.Lookups.LogicalOperator.End, 0, 0, criteriaColumn, Act.Framework.Lookups.OperatorEnum.Date_LessOrEqual, toDate.Value.ToString("yyyy-MM-dd HH:mm:ss" )) };

				else if(fromDate.HasValue && toDate.HasValue) {
					// When both bounds fall on the same calendar day, a single Equal test on the
					// date text without time is used, so any time parts of the bounds are ignored.
					if(fromDate.Value.Date == toDate.Value.Date)
						critarray = new List<Act.Framework.Lookups.Criteria> { new Act.Framework.Lookups.Criteria(
							Act.Framework.Lookups.LogicalOperator.End, 0, 0, criteriaColumn, Act.Framework.Lookups.OperatorEnum.Equal, fromDate.Value.ToString("yyyy-MM-dd")) };

					else
						critarray = new List<Act.Framework.Lookups.Criteria> { new Act.Framework.Lookups.Criteria(
							Act.Framework.Lookups.LogicalOperator.And, 0, 0, criteriaColumn, Act.Framework.Lookups.OperatorEnum.Date_GreaterOrEqual, fromDate.Value.ToString("yyyy-MM-dd HH:mm:ss")),

							new Act.Framework.Lookups.Criteria(
							Act.Framework.Lookups.LogicalOperator.End, 0, 0, criteriaColumn, Act.Framework.Lookups.OperatorEnum.Date_LessOrEqual, toDate.Value.ToString("yyyy-MM-dd HH:mm:ss")) };
				}

			}
			if(critarray != null) {

				Act.Shared.Collections.SortCriteria[] sortFields = sortByFieldName == null ? SortBy_CompanyName : new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(getFieldDescriptor(sortByFieldName), System.ComponentModel.ListSortDirection.Ascending) };
				return actfwk.Lookups.LookupCompaniesReplace(critarray.ToArray()).GetCompanies(sortFields);
			}
			return null;
		}

		/// <summary>
		/// Companies whose edit date is at or after editDate, since the bound is inclusive, sorted
		/// by edit date ascending.
		/// </summary>
		public Act.Framework.Companies.CompanyList getCompanies_EditedAfter(System.DateTime editDate) => lookupCompanies_DateRange(
			getCompanyFieldDescriptor("CompanyFields.EDITDATE"), new Nullable< DateTime >(editDate), new Nullable<DateTime>(), "CompanyFields.EDITDATE");

		public Act.Framework.Companies.Company new_Company( string _CompanyName) {
			Act.Framework.Companies.Company _return = null;
			while(true) {
				// The loop body runs once. Update is called before returning, so the company is
				// saved with its name already set.
				Act.Framework.Companies.Company newCompany = (Act.Framework.Companies.Company) actfwk.Companies.CreateCompany();
				newCompany.Name = _CompanyName;
				_return = newCompany;
				newCompany.Update();
				break;

			}
			return _return;

		}

		/// <summary>
		/// Builds a new one-element array on each access, so callers may change it without
		/// affecting others.
		/// </summary>
		public Act.Shared.Collections.SortCriteria[] SortBy_CompanyName {
			get {
				Act.Framework.Companies.CompanyFieldDescriptor fd = fdCompanyName;
				return new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(fd, System.ComponentModel.ListSortDirection.Ascending) };
			}
		}

		/// <summary>
		/// Sorts by creation date, ascending.
		/// </summary>
		public Act.Shared.Collections.SortCriteria[] SortBy_CreateDate {
			get {
				return new Act.Shared.Collections.SortCriteria[] { new Act.Shared.Collections.SortCriteria(getFieldDescriptor("CompanyFields.CREATEDATE"), System.ComponentModel.ListSortDirection.Ascending) };
			}
		}
	}
}
