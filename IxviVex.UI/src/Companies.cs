using System;
using System.Collections.Generic;
using Act.Shared.Collections;
using Act.Framework;
using Act.Framework.Entities;
using Act.Framework.Companies;
using Act.Framework.MutableEntities;
using Act.Framework.Contacts;
using Act.Framework.Lookups;
using System.ComponentModel;
namespace IxviVex
{

	public class Companies:MutableEntities
	{
		public new static string MenuURN;
		/// <summary>
		/// Constructor.
		/// </summary>
		/// <param name="actLibrary"></param>
		public Companies(ActLibrary actLibrary)
			:base(actLibrary, Act.Framework.RecordType.Entity)
		{
		}
		
		/// <summary>
		/// Helper method to return a CompanyFieldDescriptor based on the passed in field name.
		/// </summary>
		/// <param name="fieldName">Name of one of the Company fields.</param>
		/// <returns>The CompanyFieldDescriptor object.</returns>
		public Act.Framework.Companies.CompanyFieldDescriptor getCompanyFieldDescriptor(string fieldName)
        {
			return (Act.Framework.Companies.CompanyFieldDescriptor)this.getFieldDescriptor(fieldName);
        }

		public Act.Framework.Companies.CompanyFieldDescriptor fdCompanyName { get { return (Act.Framework.Companies.CompanyFieldDescriptor)this.getFieldDescriptor("CompanyName"); } }
		
		
		/// <summary>
		/// Determine the next available id from the values stored in the specified field name.
		/// The companies are sorted descending by that field, and the first value that parses as an integer
		/// is incremented by one and returned.
		/// If no companies exist, defaultValue + 1 is returned.
		/// </summary>
		/// <param name="defaultValue">Value used as the base if no companies exist.</param>
		/// <param name="paddingCount">use 0 to ignore, if >0 then the return value will have the specified left padding added.</param>
		/// <param name="paddingCharacter"></param>
		public string nextID(string fieldName, int defaultValue, int paddingCount, char paddingCharacter)
		{
			CompanyList list = null;  // make a reference for our objects
			// first sort by the passed in field name...
			int num = 0;
			// Sorting descending puts the largest stored value first, so the first value that
			// parses is taken as the current highest id. The sort runs on the field's stored
			// values, so ordering follows that field's own type rather than numeric order.
			list = actfwk.Companies.GetCompanies(new SortCriteria[] { new Act.Shared.Collections.SortCriteria(ac.Companies.getCompanyFieldDescriptor(fieldName),System.ComponentModel.ListSortDirection.Descending) } );
			num = defaultValue;
			if (list != null && list.Count > 0)
			{
				// Companies whose value does not parse are skipped, so blank or non-numeric
				// entries at the top of the sort do not stop the search.
				foreach (Company c in list)
				{
					try
					{
						string val = ac.Companies.getField_String(c, fieldName, null, "");
						// num keeps defaultValue until a value parses.
						bool success = int.TryParse(val, out int parsed);
						if (success)
						{
							num = parsed;
							break;  // stop at the first value that is a number
						}
					}
					catch
					{
					}
				}
			}
			num = num + 1;
			// Example: a stored 41 becomes 42, and with paddingCount 5 and '0' the result is
			// "00042". PadLeft never truncates, so a paddingCount of 0 or one shorter than the
			// number leaves the digits unchanged.
			string res = num.ToString().PadLeft(paddingCount, paddingCharacter);
			return res;
		}


		/// <param name="idStr">typically get this guid string from Outlook UserProperty.</param>
		public Company getCompanyBy_Id(string idStr)
        {
			// new Guid throws on a malformed string, and that call sits outside the try in the
			// Guid overload, so callers get the exception rather than null.
			return this.getCompanyBy_Id(new Guid(idStr));
        }

		public Company getCompanyBy_Id(Guid id)
        {
			// GetCompaniesByID returns no entry for an unknown id, so indexing the first item
			// throws, and the catch turns that into null.
			try
            {
				// error if not exists
				CompanyList companies = actfwk.Companies.GetCompaniesByID(null, new Guid[] { id });
				return companies[0];  // error if not exists
			}
			catch { return null; }
        }
		
		
		/// <summary>
		/// Retrieves the first Company with a name matching the passed in 
		/// parameter, or if not found returns null.
		/// </summary>
		/// <param name="companyName">Find a Company that matches this name.</param>
		/// <returns>the entire matched Company record, or null.</returns>
		public Company getCompany(string companyName)
        {
			// The lookup matches the name exactly with IsEqualTo, and only the first match is
			// returned when several companies share a name.
			CompanyList list = actfwk.Lookups.LookupCompaniesReplace(companyName, Act.Framework.Lookups.OperatorEnum.IsEqualTo, 
				this.fdCompanyName).GetCompanies(null);
			Company company = null;
			if (list != null && list.Count > 0)
			{
				company = list[0];
			}
			return company;
		}

		
		

		/// <summary>
		/// Retrieves the first Company with a field value matching the passed in 
		/// parameter, or if not found returns null.
		/// </summary>
		/// <param name="fd">The Company field to search.</param>
		/// <param name="fieldValue">Find a Company that matches this value.</param>
		/// <returns>the entire matched Company record, or null.</returns>
		public Company getCompany(CompanyFieldDescriptor fd, string fieldValue)
		{
			CompanyList list = null;
			list = actfwk.Lookups.LookupCompaniesReplace(fieldValue, Act.Framework.Lookups.OperatorEnum.IsEqualTo, fd).GetCompanies(null);
			Company company = null;
			if (list != null && list.Count > 0)
			{
				company = list[0];
			}
			return company;
		}

		/// <summary>
		/// Find the company record for this contact.
		/// </summary>
		/// <param name="c"></param>
		/// <returns></returns>
		public Company getLinkedCompany(Contact c)
        {
			Company company = null;
			// A contact with no company carries Guid.Empty, so the database is only queried when a
			// real id is set.
			bool has = c.CompanyID != System.Guid.Empty;
			if (has)
            {
				CompanyList companies = actfwk.Companies.GetCompaniesByID(this.SortBy_CompanyName, new Guid[] { c.CompanyID });
				if (companies != null && companies.Count > 0) return companies[0];
			}
			return company;
        }


		/// <summary>
		/// Given a list of Companies, find the contacts that are tied to those companies.
		/// </summary>
		/// <param name="companies"></param>
		/// <returns></returns>
		public ContactList getLinkedContacts(CompanyList companies)
        {
			// A contact can be linked to several of the given companies, so ids are collected once
			// each before the single bulk fetch.
			List<Guid> ids1 = new List<Guid>();
			if (companies != null && companies.Count > 0)
            {
				foreach (Company com in companies)
                {
					ContactList contacts = com.GetContacts(null);
					if (contacts != null && contacts.Count > 0)
                    {
						foreach (Contact c1 in contacts)
                        {
							bool hasInList = ids1.Contains(c1.ID);
							if (!hasInList)
                            {
								ids1.Add(c1.ID);
                            }
                        }
                    }
                }
            }
			ContactList listToReturn = null;
			// Null is returned, not an empty list, when the companies are null, empty, or have no
			// contacts.
			if (ids1.Count > 0)
            {
				Guid[] ids = ids1.ToArray();
				Guid[] ids2 = ids;
				listToReturn = actfwk.Contacts.GetContactsByID(null, ids2);
			}
			return listToReturn;
		}



		/// <summary>
		/// Lookup companies based on the passed in field name.
		/// </summary>
		/// <param name="fieldName">Name of one of the Company fields.</param>
		/// <param name="operater">Operator, example: Act.Libarry.Lookup.OperatorEnum.IsEqualTo </param>
		/// <param name="fieldValue">Value to look for in the specisifed field. An exact match will occur with the specisifed operator.</param>
		/// <returns>A CompanyList object with all the companies matching the specified lookup criteria.</returns>
		public CompanyList lookupCompanies(string fieldName, string fieldValue, Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.IsEqualTo,
			string sortByFieldName = null)
		{
			return this.lookupCompanies(this.getCompanyFieldDescriptor(fieldName), fieldValue, operater, sortByFieldName);
		}

		public CompanyList lookupCompanies(CompanyFieldDescriptor fd, string fieldValue, Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.IsEqualTo,
			string sortByFieldName = null)
		{
			// An explicit sort field is always ascending. Without one, results fall back to
			// company-name order.
			Act.Shared.Collections.SortCriteria[] sortByFields = (sortByFieldName != null) 
				? new Act.Shared.Collections.SortCriteria[]{ new SortCriteria(this.getFieldDescriptor(sortByFieldName), System.ComponentModel.ListSortDirection.Ascending) }
				: SortBy_CompanyName;
			return actfwk.Lookups.LookupCompaniesReplace(fieldValue,
				operater, fd).GetCompanies(sortByFields);
		}


		public CompanyList getCompanies(string fieldName, string[] fieldValues, Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.IsEqualTo,
			string sortByFieldName = null)
		{
			return this.getCompanies(this.getCompanyFieldDescriptor(fieldName), fieldValues, operater, sortByFieldName);
		}

		public CompanyList getCompanies(CompanyFieldDescriptor fd, string[] fieldValues, Act.Framework.Lookups.OperatorEnum operater = Act.Framework.Lookups.OperatorEnum.IsEqualTo,
			string sortByFieldName = null)
		{
			// Null is returned when the descriptor is null, when no criteria column exists for it,
			// or when fieldValues is empty. A null fieldValues array throws at Length.
			if (fd != null)
            {
				CriteriaColumn cc = null;
				if (fd != null)
				{
					cc = actfwk.Lookups.GetCriteriaColumn(fd);
				}
				if (cc != null)
                {
					List<Criteria> criteria = new List<Criteria>();
					// build up an "OR" set of queries
					for (int i = 0; i < fieldValues.Length; i++)
                    {
						string item = fieldValues[i];
						// Each value becomes its own IsEqualTo criterion joined by Or, so a
						// company matches if its field equals any one of the values.
						criteria.Add(new Criteria(Act.Framework.Lookups.LogicalOperator.Or, 0, 0, cc,
							Act.Framework.Lookups.OperatorEnum.IsEqualTo, item));
                    }
					bool len = criteria.Count > 0;
					if (len)
					{
						// Only the final criterion's joining operator is changed to End, which
						// closes the chain; all earlier ones stay Or.
						criteria[criteria.Count - 1].LogicalOperator = Act.Framework.Lookups.LogicalOperator.End;
						CompanyList list = actfwk.Lookups.LookupCompaniesReplace(
							criteria.ToArray()).GetCompanies(SortBy_CompanyName);
						return list;
					}
				}
            }
			return null;
		}

		/// <summary>
		/// Lookup companies based on the specified DATE RANGE.
		/// If only "FromDate" is specified, Compnaies will be retrieved that are >= that
		/// FromDate.  If only "ToDate" is specified, the Companies will be returned that are <=
		/// the ToDate. If both FromDate and ToDate are specified, the Companies will be
		/// returned that are between the dates, INCLUDING the FromDate and ToDate dates.
		/// </summary>
		/// <param name="fieldName">Name of DateTime type field.</param>
		/// <param name="fromDate">Nullable DateTime.</param>
		/// <param name="toDate">Nullable DateTime.</param>
		public CompanyList lookupCompanies_DateRange(string fieldName, DateTime? fromDate, DateTime? toDate,
			string sortByFieldName = null)
		{
			return this.lookupCompanies_DateRange(this.getCompanyFieldDescriptor(fieldName), fromDate, toDate, sortByFieldName);
		}

		public CompanyList lookupCompanies_DateRange(CompanyFieldDescriptor fd, DateTime? fromDate, DateTime? toDate,
			string sortByFieldName = null)
		{
			if (fd != null)
			{
				Act.Framework.Lookups.CriteriaColumn dateCriteriaColumn = actfwk.Lookups.GetCriteriaColumn(fd);
				Act.Framework.Lookups.Criteria[] criteria = null;
				// Only one of the dates being set selects a one-sided bound. Passing both as null
				// builds no criteria and returns null.
				if (fromDate != null && toDate == null)
                {
					// Dates are passed as text through DateTime.ToString, so the string format
					// follows the current culture.
					criteria = new Act.Framework.Lookups.Criteria[]{ new Criteria(Act.Framework.Lookups.LogicalOperator.Nul, 0, 0, dateCriteriaColumn, 
						Act.Framework.Lookups.OperatorEnum.IsGreaterThanOrEqualTo, fromDate.Value.ToString())
					};

				} else if (fromDate == null && toDate != null)
                {
					criteria = new Act.Framework.Lookups.Criteria[]{ new Criteria(Act.Framework.Lookups.LogicalOperator.And, 0, 0, dateCriteriaColumn,
						Act.Framework.Lookups.OperatorEnum.IsLessThanOrEqualTo, toDate.Value.ToString())
					};
				}
				else if (fromDate != null && toDate != null)
                {
					// Only the date parts are compared here. When both fall on the same day, a
					// single IsEqualTo on fromDate's date alone replaces the range, so the whole
					// day matches.
					if (fromDate.Value.Date == toDate.Value.Date)
                    {
						criteria = new Act.Framework.Lookups.Criteria[] {new Criteria(Act.Framework.Lookups.LogicalOperator.And, 0, 0, dateCriteriaColumn,
							Act.Framework.Lookups.OperatorEnum.IsEqualTo, fromDate.Value.ToShortDateString()) 
						};
					} else {
						// Both bounds are inclusive: Nul starts the list and the second criterion
						// joins it with And.
						criteria = new Act.Framework.Lookups.Criteria[]{ new Criteria(Act.Framework.Lookups.LogicalOperator.Nul, 0, 0, dateCriteriaColumn,
						Act.Framework.Lookups.OperatorEnum.IsGreaterThanOrEqualTo, fromDate.Value.ToString()),
						 new Criteria(Act.Framework.Lookups.LogicalOperator.And, 0, 0, dateCriteriaColumn,
						Act.Framework.Lookups.OperatorEnum.IsLessThanOrEqualTo, toDate.Value.ToString()) 
					};
					}
				}
				if (criteria != null)
                {
					Act.Shared.Collections.SortCriteria[] sortByFields = (sortByFieldName != null)
						? new Act.Shared.Collections.SortCriteria[] { new SortCriteria(this.getFieldDescriptor(sortByFieldName), System.ComponentModel.ListSortDirection.Ascending) }
						: SortBy_CompanyName;
					return actfwk.Lookups.LookupCompaniesReplace(criteria).GetCompanies(sortByFields);
				}
			}
			return null;
		}

		/// <summary>
		/// Get a list of all companies edited after the passed in date.
		/// </summary>
		/// <param name="editDate"></param>
		/// <returns></returns>
		public CompanyList getCompanies_EditedAfter(DateTime editDate)
        {
			// Sorting by EditDate returns the results oldest edit first. The from date is
			// inclusive, so records edited exactly at editDate are included.
			return this.lookupCompanies_DateRange(this.getCompanyFieldDescriptor("EditDate"),editDate,null,"EditDate");
        }

		/// <summary>
		/// This creates a new instance of a Company.
		/// </summary>
		/// <param name="_CompanyName">Desired company name of the Company you are creating.</param>
		/// <returns>A new instance of a Company.</returns>
		public Company new_Company(string _CompanyName)
		{
			Company company = null;
			// The company is written to the database by Update before it is returned, so each call
			// adds a record even if the name already exists.
			company = actfwk.Companies.CreateCompany();
			company.Name = _CompanyName;
			company.Update();
			return company;
		}

		/// <summary>
		/// This sort definition will sort by CompanyName in Ascending order.
		/// </summary>
		public SortCriteria[] SortBy_CompanyName
		{
			get
			{
				// A new array is built on every read, so callers may modify the returned criteria
				// without affecting other lookups.
				CompanyFieldDescriptor fdCompanyName = this.fdCompanyName;
				SortCriteria[] result = new SortCriteria[1];
				int num = 0;
				Act.Shared.Collections.SortCriteria sortCriteria = new Act.Shared.Collections.SortCriteria(fdCompanyName, System.ComponentModel.ListSortDirection.Ascending);
				result[num] = sortCriteria;
				return result;
			}
		}
		
		/// <summary>
		/// This sort definition will sort by CreateDate in Ascending order.
		/// </summary>
		public SortCriteria[] SortBy_CreateDate
		{
			get
			{
				SortCriteria[] result = new SortCriteria[1];
				int num = 0;
				Act.Shared.Collections.SortCriteria sortCriteria = new Act.Shared.Collections.SortCriteria(this.getFieldDescriptor("CreateDate"), System.ComponentModel.ListSortDirection.Ascending);
				result[num] = sortCriteria;
				return result;
			}
		}
	}

}
