/*
 * Turns an entity's address fields into one separated line and writes field values onto entities.
 * GetSingleLineAddress reads each address component with getField_String under a field-name
 * prefix, and it also returns the country name through an out parameter. setField sends
 * opportunity Stage and Status to their own handling. A non-empty RecordManager value goes to
 * setRecordManager, which looks the user up by logon. Every other field is resolved with
 * getFieldDescriptor and passed to the descriptor-based setField overload.
 */
using System;
using System.Linq;
using System.Text;
using Act.Framework;
using Act.Framework.Users;
using Act.Framework.MutableEntities;
using Act.Framework.Opportunities;
using System.Runtime.CompilerServices;

namespace IxviVex
{
	public partial class MutableEntities
	{
        [MethodImpl(MethodImplOptions.NoInlining)]
        public string GetSingleLineAddress(MutableEntity entity, string addressFieldPrefix, out string countryName, bool includeCountry = false, char lineSeparator = ',', bool includeBlankValues = false)
        {
            // Each component is read in its own try block, so an exception on one field drops only
            // that component. Each kept value is followed by the separator. Example: Business
            // prefix, AddressLine1 "1 High St", City "Leeds", rest blank, blanks excluded, gives
            // "1 High St,Leeds".
            StringBuilder stringBuilder = new StringBuilder();
            // A blank prefix adds no dot, so bare names such as "AddressLine1" are read.
            if (!string.IsNullOrWhiteSpace(addressFieldPrefix))
            {
                addressFieldPrefix = addressFieldPrefix + ".";
            }
            try
            {
                string text = getField_String(entity, addressFieldPrefix + "AddressLine1", null, "");
                bool flag = !string.IsNullOrWhiteSpace(text) || includeBlankValues;
                if (flag)
                {
                    stringBuilder.Append(text);
                    stringBuilder.Append(lineSeparator);
                }
            }
            catch
            {
            }
            try
            {
                string text2 = getField_String(entity, addressFieldPrefix + "AddressLine2", null, "");
                bool flag2 = !string.IsNullOrWhiteSpace(text2) || includeBlankValues;
                if (flag2)
                {
                    stringBuilder.Append(text2);
                    stringBuilder.Append(lineSeparator);
                }
            }
            catch
            {
            }
            try
            {
                string text3 = getField_String(entity, addressFieldPrefix + "AddressLine3", null, "");
                bool flag3 = !string.IsNullOrWhiteSpace(text3) || includeBlankValues;
                if (flag3)
                {
                    stringBuilder.Append(text3);
                    stringBuilder.Append(lineSeparator);
                }
            }
            catch
            {
            }
            try
            {
                // Locality is tried first. City is read instead when Locality is null or empty, or
                // when reading Locality throws. If the City read in the catch also throws, the
                // outer catch drops the component.
                string text4;
                try
                {
                    text4 = getField_String(entity, addressFieldPrefix + "Locality", null, "");
                    if (string.IsNullOrEmpty(text4))
                    {
                        try
                        {
                            text4 = getField_String(entity, addressFieldPrefix + "City", null, "");
                        }
                        catch
                        {
                        }
                    }
                }
                catch
                {
                    text4 = getField_String(entity, addressFieldPrefix + "City", null, "");
                }
                bool flag4 = !string.IsNullOrWhiteSpace(text4) || includeBlankValues;
                if (flag4)
                {
                    stringBuilder.Append(text4);
                    stringBuilder.Append(lineSeparator);
                }
            }
            catch
            {
            }
            try
            {
                string text5 = getField_String(entity, addressFieldPrefix + "State", null, "");
                bool flag5 = !string.IsNullOrWhiteSpace(text5) || includeBlankValues;
                if (flag5)
                {
                    stringBuilder.Append(text5);
                    stringBuilder.Append(lineSeparator);
                }
            }
            catch
            {
            }
            try
            {
                string text6 = getField_String(entity, addressFieldPrefix + "Postcode", null, "");
                bool flag6 = !string.IsNullOrWhiteSpace(text6) || includeBlankValues;
                if (flag6)
                {
                    stringBuilder.Append(text6);
                    stringBuilder.Append(lineSeparator);
                }
            }
            catch
            {
            }
            // Assigned before the try so the out value is set even if the read throws. It is
            // filled even when includeCountry is false.
            countryName = "";
            try
            {
                countryName = getField_String(entity, addressFieldPrefix + "CountryName", null, "");
                if (includeCountry)
                {
                    bool flag7 = !string.IsNullOrWhiteSpace(countryName) || includeBlankValues;
                    if (flag7)
                    {
                        stringBuilder.Append(countryName);
                        stringBuilder.Append(lineSeparator);
                    }
                }
            }
            catch
            {
            }
            // With blanks included, the trailing separator is kept. For example, six blank
            // components without the country give ",,,,,,".
            if (includeBlankValues)
            {
                return stringBuilder.ToString();
            }
            // Blank values were skipped, so trimming only removes the separator left after the
            // last kept value.
            return stringBuilder.ToString().TrimEnd(new char[1] { lineSeparator });
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setRecordManager(MutableEntity entity, string userLogon)
		{
			// An unknown logon returns null, and the record manager is then left unchanged.
			Act.Framework.Users.User recordManager = (User)actfwk.Users.GetUser(userLogon);
			bool hasUser = recordManager != null;
			if (!hasUser)
			{
				return;
			}
			entity.SetRecordManager(recordManager);
		}

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void setField(MutableEntity entity, string fieldName, object value, string formatString = null)
		{
			// On opportunities, Stage and Status always return after their branch. A value of the
			// wrong type sets nothing and does not fall through to the generic path.
			bool isOpp = entity is Opportunity;

			if (isOpp)
			{
				if (fieldName.EqualsIgnoreCase("Stage"))
				{
					if (value is Stage)
					{
						// Stage is changed through Actions.MoveToStage rather than by direct
						// assignment.
						Actions.MoveToStage((Opportunity)entity, (Stage)value);
					}
					return;
				}
				if (fieldName.EqualsIgnoreCase("Status"))
				{
					if (value is OpportunityStatus)
					{
						((Opportunity)entity).Status = (OpportunityStatus)value;
					}
					return;
				}
			}
			// The value's string form is used as the logon. A null value, or one whose string is
			// empty, falls through to the generic descriptor path.
			if (fieldName.EqualsIgnoreCase("RecordManager") && value != null && !string.IsNullOrEmpty(value.ToString()))
			{
				setRecordManager(entity, value.ToString());
				return;
			}

			// The name is resolved to a descriptor here, and formatString is passed on unchanged.
			setField(entity, getFieldDescriptor(entity, fieldName), value, formatString);
        }
	}
}
