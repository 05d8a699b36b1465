/*
 * Wraps a SQL Server database in one class. The constructors build a connection string, and each
 * query method opens a new connection, runs one command and closes it again, so callers never
 * handle the connection themselves. The lookup methods build a query, pass it to
 * RetrieveSingleValue and turn the first cell into a Guid, a braced Guid string or a column name,
 * returning Guid.Empty or null when nothing matches. Static helpers read typed values from the
 * DataRow objects that RetrieveData returns, accepting either the native column type or parsable
 * text and falling back to a default. A login password can be saved encrypted in a text file for
 * each database and read back into the instance.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Text;

namespace IxviVex
{
    class ActSQL
    {
        /// <summary>
        /// Passed to Encryption both when the password file is saved and when it is loaded. Both
        /// sides must use the same value so that a file written by SaveActReaderPassword can be
        /// read back by LoadActReaderPassword.
        /// </summary>
        string encKey = "8lXi+VJxTEi7+7oBds71xw==";

        public bool useTrustedConnection { get; set; } = true;
        public string ActReaderUsername = "ActReader";
        /// <summary>
        /// Filled by LoadActReaderPassword with the decrypted text. The constructors take their
        /// password as a parameter instead of reading this property.
        /// </summary>
        private string ActReaderPassword { get; set; } = null;



        /// <summary>
        /// Replaced with a new SqlConnection on every Connect call, so it refers only to the
        /// connection of the most recent command.
        /// </summary>
        public SqlConnection connection { get; set; }

        public string DSN;

        /// <summary>
        /// Get-only, so only the constructors can assign it. Connect reads it each time it creates
        /// a connection.
        /// </summary>
        private string ConnectionString { get; } = null;
        /// <summary>
        /// When true, the statement text passed to each query method is sent to Logging.WriteLine
        /// before it runs, and RetrieveData also logs its row count.
        /// </summary>
        public bool enableLogging { get; set; } = false;
        /// <summary>
        /// Returns a fixed local folder path. getAttachmentsFolderUNC below returns the same
        /// string.
        /// </summary>
        public static string getAttachmentsFolder
        {
            get
            {
                return @"C:\ProgramData\Zenbedex\Contacts365\Attachments";
            }
        }

        public static string getAttachmentsFolderUNC
        {
            get
            {
                return @"C:\ProgramData\Zenbedex\Contacts365\Attachments";
            }
        }

        /// <summary>
        /// installPath is joined directly to the file name, so it must end with a path separator:
        /// installPath "C:\App\" and databaseName "Sales" give
        /// "C:\App\ActReader_DB_Sales_passwd.txt".
        /// </summary>
        public string passwordFileName(string databaseName, string installPath)
        {
            return string.Format(installPath + @"ActReader_DB_" + databaseName + @"_passwd.txt");
        }

        /// <summary>
        /// Writes one file per database name. A null or empty password is written without
        /// encryption, which leaves an empty file that LoadActReaderPassword reads back as an empty
        /// string.
        /// </summary>
        public void SaveActReaderPassword(string password, string databaseName, string installPath)
        {
            string tmpFile;
            bool hasPasswd = !string.IsNullOrEmpty(password);

            tmpFile = passwordFileName(databaseName, installPath);

            // Only a non-empty password goes through Encryption.Encrypt. The load side makes the
            // same emptiness check before it decrypts.
            if (hasPasswd)
                password = Encryption.Encrypt(password, encKey);

            try
            {
                // The append argument is false, so an existing file for the same database is
                // replaced rather than extended.
                TextWriter tw = new StreamWriter(tmpFile, false);
                tw.Write(password);
                tw.Close();
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Reads the whole file for the database, decrypts it unless it is empty, caches the clear
        /// text in ActReaderPassword and returns it. When the file is missing or unreadable, the
        /// exception from File.ReadAllText reaches the caller and nothing is cached.
        /// </summary>
        public string LoadActReaderPassword(string databaseName, string installPath)
        {
            string tmpFile;
            bool hasPasswd;
            string clearPasswd;

            tmpFile = passwordFileName(databaseName, installPath);

            try
            {
                string encPasswd = System.IO.File.ReadAllText(tmpFile);

                hasPasswd = !string.IsNullOrEmpty(encPasswd);

                // Empty content skips Decrypt, matching SaveActReaderPassword, which writes an
                // empty password unencrypted.
                clearPasswd = hasPasswd ? Encryption.Decrypt(encPasswd, encKey) : encPasswd;

                ActReaderPassword = clearPasswd;

                return clearPasswd;
            }
            catch (Exception e)
            {
                throw e;
            }
        }

        /// <summary>
        /// Uses the given connection string exactly as passed; no host, database or credential
        /// handling is applied.
        /// </summary>
        public ActSQL(string connectionStr)
        {
            this.DSN = null;
            ConnectionString = connectionStr;
        }//----

        /// <summary>
        /// Builds the connection string from parts. With trustedConnection true, host "srv" and
        /// database "Sales" give "Server=srv;Database=Sales;Trusted_Connection=True" and nothing
        /// more. With false, the fixed login, the supplied password and the timeout, pooling and
        /// retry settings are appended, so those settings apply only to SQL logins.
        /// </summary>
        public ActSQL(string sqlHost, string sqlDatabaseName, bool trustedConnection = true, string actReaderPassword = null)
        {
            ConnectionString = "Server=" + sqlHost
                 + ";Database=" + sqlDatabaseName
                 + (trustedConnection ? ";Trusted_Connection=True"
                 : ";Trusted_Connection=False;User Id=ActReader;Password=" + actReaderPassword +
                 ";connection timeout=240;Connection Lifetime=120;Connection Reset=true;Enlist=false;Max Pool Size=80;Min Pool Size=10;ConnectRetryCount=3");
        }//----


        /// <summary>
        /// Creates and opens a new connection from ConnectionString on each call. Every query
        /// method calls this first because its SqlCommand is bound to the connection created here.
        /// </summary>
        public void Connect()
        {
            connection = new SqlConnection(ConnectionString);
            connection.Open();
        }
        /// <summary>
        /// Does nothing when no connection exists yet or the connection is not open, so a second
        /// call or a call before Connect has no effect.
        /// </summary>
        public void Disconnect()
        {
            if (connection == null || connection.State != System.Data.ConnectionState.Open)
                return;

            connection.Close();
        }//----

        /// <summary>
        /// Runs a statement that returns no rows, such as an INSERT or UPDATE, on its own
        /// short-lived connection and returns the affected-row count from ExecuteNonQuery.
        /// </summary>
        public int ExecuteCommand(string updateStatement, string sqlConnectionStr = null)
        {
            SqlCommand insert;

            int retVal;

            Connect();

            insert = new SqlCommand(updateStatement, connection);
            // Sets 180 seconds instead of SqlCommand's default of 30. ExecuteScalar and
            // RetrieveSingleValue keep the default.
            insert.CommandTimeout = 180;

            if (enableLogging)
                Logging.WriteLine(updateStatement, null, true, false, true, null);

            // For statement types other than INSERT, UPDATE and DELETE, ExecuteNonQuery returns -1
            // rather than a row count.
            retVal = insert.ExecuteNonQuery();

            // Closing after each command returns the connection to the SqlClient pool, and the
            // next call starts with a new SqlConnection object.
            Disconnect();

            return retVal;
        }//--ExecuteCommand()


        /// <summary>
        /// Returns the first column of the first row the statement produces, or null when it
        /// produces no rows. It runs the same steps as RetrieveSingleValue.
        /// </summary>
        public object ExecuteScalar(string updateStatement, string sqlConnectionStr = null)
        {
            SqlCommand insert;

            object retVal;

            Connect();

            insert = new SqlCommand(updateStatement, connection);
            if (enableLogging)
                Logging.WriteLine(updateStatement, null, true, false, true, null);
            retVal = insert.ExecuteScalar();

            Disconnect();

            return retVal;
        }//--ExecuteScalar()


        /// <summary>
        /// Loads the whole result into a DataSet table named "Records" and returns that table,
        /// whose rows the static ReadData_ helpers below can read. An empty result still returns a
        /// table, with zero rows.
        /// </summary>
        public DataTable RetrieveData(string selectStatement, string sqlConnectionStr = null)
        {
            SqlCommand select;
            SqlDataAdapter selectAdapter;
            DataSet selectDS;
            int rows;
            DataTable retVal;

            Connect();

            select = new System.Data.SqlClient.SqlCommand(selectStatement, connection);
            select.CommandTimeout = 180;

            if (enableLogging)
                Logging.WriteLine(selectStatement, null, true, false, true, null);

            selectAdapter = new SqlDataAdapter(select);
            selectDS = new DataSet();
            // Fill returns the number of rows it added; that number is used only for the log line.
            rows = selectAdapter.Fill(selectDS, "Records");

            retVal = selectDS.Tables["Records"];

            if (enableLogging)
                Logging.WriteLine(string.Format(@"RowCount: {0}", rows), null, true, false, false, null);

            Disconnect();

            return retVal;
        }//---RetrieveData()


        /// <summary>
        /// All the lookup methods below call this. ExecuteScalar gives null for no rows and
        /// DBNull.Value for a NULL cell, and the callers' "as" casts turn both into null.
        /// </summary>
        public object RetrieveSingleValue(string selectStatement, string sqlConnectionStr = null)
        {
            SqlCommand select;
            object retVal;

            Connect();

            select = new System.Data.SqlClient.SqlCommand(selectStatement, connection);
            if (enableLogging)
                Logging.WriteLine(selectStatement, null, true, false, true, null);
            retVal = select.ExecuteScalar();

            Disconnect();

            return retVal;
        }//--RetrieveSingleValue()


        /// <summary>
        /// Retreive a DateTime valud from a DataRow
        /// </summary>
        /// <param name="r"></param>
        /// <param name="column"></param>
        /// <param name="format">for example "yMMddhhmmss"</param>
        /// <returns></returns>
        public DateTime getDateTime(DataRow r, string column, string format)
        {
            // A DataRow returns DBNull.Value rather than null for an empty cell. Its string form
            // is empty, so TryParseExact fails and the method returns DateTime.MinValue.
            object columnValue;
            DateTime retVal;

            columnValue = r[column];

            if (columnValue != null && columnValue.GetType() == typeof(DateTime))
                retVal = (DateTime)columnValue;
            else
            {
                // With AssumeUniversal and no AdjustToUniversal, parsed text is taken as UTC and
                // returned converted to local time with Kind Local. A native DateTime cell is
                // returned unchanged.
                if (columnValue != null && DateTime.TryParseExact(columnValue.ToString(), format, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeUniversal, out DateTime temp))
                    return temp;
                retVal = DateTime.MinValue;
            }

            return retVal;
        }//---getDateTime()


        /// <summary>
        /// Retreive a GUID valud from a DataRow
        /// </summary>
        /// <param name="r"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public Guid getGuid(DataRow r, string column)
        {
            // A Guid cell is returned as is. Any other value goes through its string form into the
            // Guid constructor, which throws FormatException when the text is not a GUID.
            object columnValue;
            bool isGuid;
            Guid retVal = Guid.Empty, g;

            columnValue = r[column];

            if (columnValue != null)
            {
                isGuid = columnValue.GetType()
                            == typeof(Guid);
                if (isGuid)
                {
                    retVal = (Guid)columnValue;
                }
                else
                {
                    g = new Guid(columnValue.ToString());
                    retVal = g;
                }
            }

            return retVal;
        }//---getGuid()


        /// <summary>
        /// Retreive a int valud from a DataRow
        /// </summary>
        /// <param name="r"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public int getInt(DataRow r, string column)
        {
            // A native int is returned directly; anything else is parsed from its text, and every
            // failure yields 0.
            object columnValue;
            bool isInt, isNumber;
            int retVal, i;

            columnValue = r[column];

            if (columnValue != null)
            {
                isInt = columnValue.GetType()
                            == typeof(int);
                if (isInt)
                {
                    retVal = (int)columnValue;
                }
                else
                {
                    // Text that does not parse gives 0. This includes the empty text of a NULL
                    // cell, a decimal such as "12.5", and a value such as 5000000000, which
                    // overflows int so that int.TryParse fails.
                    isNumber = int.TryParse(columnValue.ToString(), out i);

                    if (isNumber)
                        retVal = i;
                    else
                        retVal = 0;
                }
            }
            else
                retVal = 0;

            return retVal;
        }//---getInt()


        /// <summary>
        /// Retreive a string valud from a DataRow
        /// </summary>
        /// <param name="r"></param>
        /// <param name="column"></param>
        /// <returns></returns>
        public string getString(DataRow r, string column)
        {
            // A NULL cell yields the empty string through DBNull's ToString. Unlike
            // ReadData_String, the text is not trimmed.
            object columnValue;
            string retVal;

            columnValue = r[column];

            retVal = (columnValue != null) ? retVal = columnValue.ToString() : string.Empty;

            return retVal;
        }//---getString()



        /// <summary>
        /// Builds an EXEC statement without running it; the caller passes the result to a query
        /// method. Both dates are converted to UTC before they are formatted.
        /// </summary>
        public string getSelectCommand_ContactHistory(DateTime _Start, DateTime _End, string _UserLogin)
        {
            return string.Format(@"Exec dbo.ET_wsp_SelectFolder1 @FromDate={1}, @ToDate={2}, @ActivityFilter={0}",
                _UserLogin,
                _Start.ToUniversalTime().ToString("'''yyyy/MM/dd HH:mm:ss'''"),
                _End.ToUniversalTime().ToString("'''yyyy/MM/dd HH:mm:ss'''"));
        }//---getSelectCommand_ContactHistory()


        /// <summary>
        /// Uses the same date handling as the other builders. _ActivityFilter is inserted
        /// unchanged, with no quoting added here; formatActivityFilter produces a comma-separated
        /// list of quoted values.
        /// </summary>
        public string getSelectCommand_ContactHistory_ByCreateDate(DateTime _Start, DateTime _End, string _UserLogin, string _ActivityFilter)
        {
            return string.Format(@"Exec dbo.ET_SelectHistory_ByCreateDate @Login={0}, @FromDate={1}, @ToDate={2}, @FilterGuids={3}",
                _UserLogin,
                _Start.ToUniversalTime().ToString("'''yyyy/MM/dd HH:mm:ss'''"),
                _End.ToUniversalTime().ToString("'''yyyy/MM/dd HH:mm:ss'''"),
                _ActivityFilter
                );
        }//---getSelectCommand_ContactHistory_ByCreateDate()

        public string getSelectCommand_ContactHistory(DateTime _Start, DateTime _End, string _UserLogin, string _ActivityFilter)
        {
            return string.Format(@"Exec dbo.ET_ContactHistory_SelectActivities @Login={0}, @FromDate={1}, @ToDate={2}, @ActivityFilter={3}",
                _UserLogin,
                _Start.ToUniversalTime().ToString("'''yyyy/MM/dd HH:mm:ss'''"),
                _End.ToUniversalTime().ToString("'''yyyy/MM/dd HH:mm:ss'''"),
                _ActivityFilter
                );
        }//---getSelectCommand_ContactHistory()


        /// <summary>
        /// Uses the same arguments and formatting as the four-argument
        /// getSelectCommand_ContactHistory but calls the record-count procedure.
        /// </summary>
        public string getSelectCommand_ContactHistory_RecordCounts(DateTime _Start, DateTime _End, string _UserLogin, string _ActivityFilter)
        {
            return string.Format(@"Exec dbo.ET_ContactHistory_SelectRecordCounts @Login={0}, @FromDate={1}, @ToDate={2}, @ActivityFilter={3}",
                _UserLogin,
                _Start.ToUniversalTime().ToString("'''yyyy/MM/dd HH:mm:ss'''"),
                _End.ToUniversalTime().ToString("'''yyyy/MM/dd HH:mm:ss'''"),
                _ActivityFilter
                );
        }//---getSelectCommand_ContactHistory_RecordCounts()




        /// <summary>
        /// Finds the name of a column in tableName whose COLUMN_DEFAULT text equals displayName,
        /// and returns null when no column matches. Names matching LIKE 'dp_%' are skipped, where
        /// the underscore itself matches any single character. Single quotes in both arguments are
        /// doubled before they go inside the N'...' literals.
        /// </summary>
        public string getColumnName(string tableName, string displayName)
        {
            string cmd;
            object columnName;
            string retVal;

            cmd = @"SELECT COLUMN_NAME
                    FROM INFORMATION_SCHEMA.COLUMNS
                    WHERE table_name = N'" + tableName?.Replace("'", "''") + @"' AND COLUMN_NAME NOT LIKE N'dp_%' AND COLUMN_DEFAULT = N'" + displayName?.Replace("'", "''") + @"';";

            columnName = RetrieveSingleValue(cmd);

            retVal = columnName as string;

            return retVal;
        }//----

        /// <summary>
        /// Returns the matching code as a string, or null when no row matches or the cell is not a
        /// uniqueidentifier.
        /// </summary>
        public string getAddressTypeID(string addressName)
        {
            string cmd;
            Guid? addressId;
            Guid gAddressId;
            bool hasValue;
            string retVal;

            cmd = "select addresstypecode from AddressTypeCode where Name = N'" + addressName?.Replace("'", "''") + @"'";

            addressId = RetrieveSingleValue(cmd) as Guid?;

            hasValue = addressId.HasValue;
            if (hasValue)
            {
                gAddressId = addressId.Value;

                // Format "B" gives the hyphenated hex digits enclosed in braces. This differs from
                // the plain format that Guid values take when string.Format inserts them.
                retVal = gAddressId.ToString("B");
            }
            else
            {
                retVal = null;
            }


            return retVal;
        }//---getAddressTypeID()

        /// <summary>
        /// Joins the dependent phone types to PhoneTypeCode and looks up by name. The result uses
        /// the same braced format and null fallback as getAddressTypeID.
        /// </summary>
        public string getPhoneTypeID(string phoneName)
        {
            string cmd;
            bool hasValue;
            Guid? phoneId;
            Guid gPhoneId;
            string retVal;

            cmd = @"select phoneTypeCode from DependentPhoneType d inner join PhoneTypeCode p on p.PhoneTypeCodeId = d.DependentPhoneTypeCodeId where name = N'" + phoneName?.Replace("'", "''") + @"'";

            phoneId = RetrieveSingleValue(cmd) as Guid?;

            hasValue = phoneId.HasValue;
            if (hasValue)
            {
                gPhoneId = phoneId.Value;

                retVal = gPhoneId.ToString("B");
            }
            else
            {
                retVal = null;
            }

            return retVal;
        }//---getPhoneTypeID()


        /// <summary>
        /// Matches on DisplayName rather than Name, and returns null when nothing matches.
        /// </summary>
        public string getEmailTypeID(string emailName)
        {
            string cmd;
            Guid? emailId;
            Guid gEmailId;
            string retVal;

            cmd = @"select EmailTypeCode from EmailTypeCode where DisplayName = N'" + emailName?.Replace("'", "''") + @"'";

            emailId = RetrieveSingleValue(cmd) as Guid?;

            if (emailId.HasValue)
            {
                gEmailId = emailId.Value;

                retVal = gEmailId.ToString("B");
            }
            else
            {
                retVal = null;
            }

            return retVal;
        }//---getEmailTypeID()


        /// <summary>
        /// Returns Guid.Empty rather than null when no accessor matches, so callers test against
        /// Guid.Empty.
        /// </summary>
        public Guid getAccessorID(string accessorName)
        {
            string cmd;
            Guid? accessorId;
            Guid retVal;
            bool hasValue;

            cmd = @"select AccessorCode from accessormetadata where name = N'" + accessorName?.Replace("'", "''") + @"' and functiontype = ""AUTHORIZATION""";

            accessorId = RetrieveSingleValue(cmd) as Guid?;

            hasValue = accessorId.HasValue;
            if (hasValue)
            {
                retVal = accessorId.Value;
            }
            else
            {
                retVal = Guid.Empty;
            }//---

            return retVal;
        }//---getAccessorID()


        /// <summary>
        /// Looks up by login, which is wrapped in double quotes with any embedded double quotes
        /// doubled, unlike the single-quoted lookups above. Returns Guid.Empty when no row matches.
        /// </summary>
        public Guid getUserID(string userLogin)
        {
            string cmd;
            Guid? userId;
            Guid retVal;
            bool hasValue;

            cmd = @"SELECT UserId FROM WebUser WHERE UserLogin = """ + userLogin?.Replace("\"", "\"\"") + @"""";

            userId = RetrieveSingleValue(cmd) as Guid?;

            hasValue = userId.HasValue;
            if (hasValue)
            {
                retVal = userId.Value;
            }
            else
            {
                retVal = Guid.Empty;
            }//---

            return retVal;
        }//---getUserId()


        /// <summary>
        /// First resolves the country through getCountryID, which is a separate round trip on its
        /// own connection, and then looks up the mask. The default maskText consists only of %
        /// characters, so under LIKE it matches any MaskRegex.
        /// </summary>
        public Guid getPhoneMaskId(string countryName, string maskText = "%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%%")
        {
            string cmd;
            Guid? gId;
            Guid retVal;
            bool hasValue;

            // The country Guid is inserted by string.Format in its default hyphenated form without
            // braces.
            cmd = string.Format(@"select PhoneNumberMaskId from PhoneNumberMask where MaskRegex like N'{0}' and CountryCode = ""{1}""",
                maskText?.Replace("'", "''"), getCountryID(countryName));

            gId = RetrieveSingleValue(cmd) as Guid?;

            hasValue = gId.HasValue;
            if (hasValue)
            {
                retVal = gId.Value;
            }
            else
            {
                retVal = Guid.Empty;
            }//---

            return retVal;
        }//---getPhoneMaskId()


        /// <summary>
        /// Returns Guid.Empty when the name is not found, and that value is then placed into
        /// getPhoneMaskId's query unchanged.
        /// </summary>
        public Guid getCountryID(string countryName)
        {
            string cmd;
            Guid? gId;
            Guid retVal;
            bool hasValue;

            cmd = @"select PhoneNumberCountryCodeId from PhoneNumberCountryCode where PhoneNumberCountryCode.Name = """ + countryName?.Replace("\"", "\"\"") + @"""";

            gId = RetrieveSingleValue(cmd) as Guid?;

            hasValue = gId.HasValue;
            if (hasValue)
            {
                retVal = gId.Value;
            }
            else
            {
                retVal = Guid.Empty;
            }

            return retVal;
        }//---getCountryID()

        /// <summary>
        /// For example, {"a", "b'c"} gives "'a','b''c'". An empty array gives "", and a null
        /// element becomes ''. The trailing comma after the last item is removed by TrimEnd.
        /// </summary>
        public string formatActivityFilter(string[] _FilterTypes)
        {
            StringBuilder sb;
            string retVal;

            sb = new StringBuilder();

            for (var i = 0; i < _FilterTypes.Length; i++)
            {
                string guid = _FilterTypes[i];
                sb.Append(string.Format(@"'{0}',", guid?.Replace("'", "''")));
            }

            retVal = sb.ToString().TrimEnd(',');

            return retVal;
        }

        #region static methods

        /// <summary>
        /// Read DateTime value in Contacts365 local timezone
        /// </summary>
        /// <param name="row">The row that contains the date value.</param>
        /// <param name="columnName">The label for the column that contains the date value.</param>
        public static DateTime? ReadData_Date(DataRow row, string columnName) => ReadData_Date(row, columnName, null);

        /// <summary>
        /// Read DateTime value in Contacts365 local timezone
        /// </summary>
        /// <param name="row">The row that contains the date value.</param>
        /// <param name="columnName">The label for the column that contains the date value.</param>
        /// <param name="defaultvalue"></param>
        public static DateTime? ReadData_Date(DataRow row, string columnName, DateTime? defaultvalue = null)
        {
            // Checks that the column exists, so an unknown name returns defaultvalue instead of
            // throwing. A DateTime cell is returned as is. A double is read as an OLE Automation
            // date, so 1.5 becomes noon on 31 December 1899. Other values are parsed as text in
            // the current culture, and the empty text of a NULL cell fails and gives defaultvalue.
            if (row.Table.Columns.Contains(columnName))
            {
                var value = row[columnName];
                if (value.GetType() == typeof(DateTime)) return (DateTime)value;
                else if (value is double) return DateTime.FromOADate((double)value);
                else if (DateTime.TryParse(value.ToString(), out DateTime temp)) return temp;
            }
            return defaultvalue;
        }//---ReadData_Date()

        /// <summary>
        /// Converts with TimeZone.CurrentTimeZone.ToLocalTime, which leaves a value of Kind Local
        /// unchanged and treats any other value as UTC. A missing or unparsable column gives null.
        /// </summary>
        public static DateTime? ReadData_Date_MyTimezone(DataRow row, string columnName)
        {
            DateTime? val = ReadData_Date(row, columnName);
            if (val.HasValue) return TimeZone.CurrentTimeZone.ToLocalTime(val.Value);
            return null;
        }

        /// <summary>
        /// Read DateTime value in Contacts365 local timezone
        /// </summary>
        /// <param name="row">The row that contains the date value.</param>
        /// <param name="columnIndex">The label for the column that contains the date value.</param>
        public static DateTime? ReadData_Date(DataRow row, int columnIndex)
        {
            // An index at or beyond the column count returns null instead of throwing. The value
            // conversion matches the name-based overload.
            if (columnIndex < row.Table.Columns.Count)
            {
                var row1 = row[columnIndex];
                if (row1.GetType() == typeof(DateTime)) return (DateTime)row1;
                else if (row1 is double) return DateTime.FromOADate((double)row1);
                else if (DateTime.TryParse(row1.ToString(), out DateTime temp)) return temp;
            }
            return null;
        }


        /// <summary>
        /// Read int value
        /// </summary>
        /// <param name="row">The row that contains the int value.</param>
        /// <param name="columnIndex">The label for the column that contains the int value.</param>
        public static int? ReadData_Int(DataRow row, int columnIndex)
        {
            // Uses the same bound check. A non-int cell is parsed from its text, so a long or
            // decimal column gives null unless its text is a whole number that fits in an int.
            if (columnIndex < row.Table.Columns.Count)
            {
                var row1 = row[columnIndex];
                if (row1.GetType() == typeof(int)) return (int)row1;
                else if (int.TryParse(row1.ToString(), out int temp)) return temp;
            }

            return null;
        }//---ReadData_Int()

        /// <summary>
        /// Read int value
        /// </summary>
        /// <param name="row">The row that contains the int value.</param>
        /// <param name="columnName">The label for the column that contains the int value.</param>
        public static int ReadData_Int(DataRow row, string columnName, int defaultValue)
        {
            // Wraps the nullable name-based overload. For example, with defaultValue 7, a missing
            // column or a NULL cell returns 7.
            int? temp = ReadData_Int(row, columnName);
            bool isNull = !temp.HasValue;

            if (isNull)
                return defaultValue;
            else
                return temp.Value;
        }//---ReadData_Int()


        /// <summary>
        /// Read int value
        /// </summary>
        /// <param name="row">The row that contains the int value.</param>
        /// <param name="columnName">The label for the column that contains the int value.</param>
        public static int? ReadData_Int(DataRow row, string columnName)
        {
            // Also maps a bool cell to 1 or 0, which the index-based overload does not do. Without
            // that branch, a bool would be parsed from the text "True" and give null.
            if (row.Table.Columns.Contains(columnName))
            {
                var value = row[columnName];
                if (value.GetType() == typeof(int)) return (int)value;
                else if (value.GetType() == typeof(bool)) // fix for sql error
                {
                    return (bool)value ? 1 : 0;
                }
                else if (int.TryParse(value.ToString(), out int temp)) return temp;
            }
            return null;
        }//---ReadData_Int()

        /// <summary>
        /// Read uint value
        /// </summary>
        /// <param name="row">The row that contains the uint value.</param>
        /// <param name="columnName">The label for the column that contains the uint value.</param>
        public static uint? ReadData_UInt(DataRow row, string columnName)
        {
            // uint.TryParse rejects negative text, so a cell holding -1 gives null.
            if (row.Table.Columns.Contains(columnName))
            {
                var value = row[columnName];
                if (value.GetType() == typeof(uint)) return (uint)value;
                else if (uint.TryParse(value.ToString(), out uint temp)) return temp;
            }
            return null;
        }//---ReadData_UInt()

        /// <summary>
        /// Read decimal value
        /// </summary>
        /// <param name="row">The row that contains the decimal value.</param>
        /// <param name="columnName">The label for the column that contains the decimal value.</param>
        public static decimal ReadData_Decimal(DataRow row, string columnName) => ReadData_Decimal(row, columnName, decimal.Zero);
       /// <summary>
       /// Convert currency string value to decimal 
       /// </summary>
        public static decimal currencytodecimal(string currencyvalue)
        {
            // Every "." is removed before the text is parsed with the current culture's currency
            // rules. With a culture that uses "," as its decimal separator, "(1.234,56)" becomes
            // "(1234,56)" and parses to -1234.56, because the Currency style accepts parentheses
            // as a negative sign. Any failure, including null or empty input, gives 0.
            decimal number;
            try
            {
                currencyvalue = currencyvalue.Replace(".", "");
                number = decimal.Parse(currencyvalue, System.Globalization.NumberStyles.Currency, System.Globalization.NumberFormatInfo.CurrentInfo);
            }
            catch
            {
                number = 0.00M;
            }
            return number;
        }

        /// <summary>
        /// Read decimal value
        /// </summary>
        /// <param name="row">The row that contains the decimal value.</param>
        /// <param name="columnName">The label for the column that contains the decimal value.</param>
        /// <param name="defaultvalue"></param>
        public static decimal ReadData_Decimal(DataRow row, string columnName, decimal defaultvalue)
        {
            // Parenthesised text goes through currencytodecimal. Other text has "$" removed and is
            // parsed in the current culture, so "$12.50" gives 12.50 where "." is the decimal
            // separator. A missing column or unparsable text, including the empty text of a NULL
            // cell, gives defaultvalue.
            decimal result;
            if (row.Table.Columns.Contains(columnName))
            {
                var value = row[columnName];
                if (value.GetType() == typeof(decimal)) result = (decimal)value;
                else
                {
                    string currencyvalue = value.ToString();

                    if (currencyvalue.StartsWith("("))
                        result = currencytodecimal(currencyvalue.Trim());
                    else if (decimal.TryParse(currencyvalue.Replace("$", ""), out decimal temp)) result = temp;
                    else result = defaultvalue;
                }
            }
            else result = defaultvalue;

            return result;
        }
        /// <summary>
        /// Read Guid value
        /// </summary>
        /// <param name="row">The row that contains the Guid value.</param>
        /// <param name="columnName">The label for the column that contains the Guid value.</param>
        public static Guid? ReadData_Guid(DataRow row, string columnName)
        {
            // A Guid cell is returned as is, and other non-NULL values are parsed from their
            // trimmed text. A missing column, a NULL cell or text that is not a GUID all give
            // null; the last case is null because the constructor's exception is caught.
            object value;
            try
            {
                if (row.Table.Columns.Contains(columnName))
                {
                    value = row[columnName];
                    if (value != null && value != DBNull.Value)
                    {
                        if (value is Guid) return (Guid)value;
                        else return new Guid(value.ToString().Trim());
                    }
                }
            }
            catch
            {

            }
            return null;
        }//---ReadData_Guid()



        /// <summary>
        /// Read Guid value
        /// </summary>
        /// <param name="row">The row that contains the Guid value.</param>
        /// <param name="columnIndex">The column index for the column that contains the Guid value.</param>
        public static Guid? ReadData_Guid(DataRow row, int columnIndex)
        {
            // Uses the same conversion as the name-based overload. Any exception raised while
            // reading the indexed cell is also caught and gives null.
            object value;
            try
            {
                if (row.Table.Columns.Count >= columnIndex)
                {
                    value = row[columnIndex];
                    if (value != null && value != DBNull.Value)
                    {
                        if (value is Guid) return (Guid)value;
                        else return new Guid(value.ToString().Trim());
                    }
                }
            }
            catch
            {

            }
            return null;
        }//---ReadData_Guid()


        /// <summary>
        /// Format a column value as a quoted value for an INSERT statement
        /// </summary>
        /// <param name="row">The row that contains the value.</param>
        /// <param name="columnName">The label for the column that contains the value.</param>
        /// <param name="fieldLength">The maximum length of the value.</param>
        public static string getInsertValue(DataRow row, string columnName, int? fieldLength = null)
        {
            // Starts as the SQL keyword NULL, which is returned when the column is missing or any
            // step throws. The value is trimmed and cut to fieldLength before single quotes are
            // doubled, so "O'Brien " with fieldLength 5 gives 'O''Bri'. A NULL cell yields ''
            // rather than NULL, because DataRow returns DBNull.Value, not null.
            string result = "NULL";
            try
            {
                if (row.Table.Columns.Contains(columnName))
                {
                    var value = row[columnName];
                    if (value != null)
                    {
                        string val = value.ToString().Trim();
                        if (fieldLength != null && val.Length > fieldLength.Value)
                            val = val.Substring(0, fieldLength.Value);
                        result = "'" + val.Replace("'", "''") + "'";
                    }
                }
            }
            catch
            {

            }
            return result;
        }//---getInsertValue()


        /// <summary>
        /// Puts a backslash before every "(", so "a(b(c" becomes "a\(b\(c". Other characters,
        /// including ")", are left alone, and null, empty or whitespace-only input is returned
        /// unchanged.
        /// </summary>
        public static string escapeValue(string value)
        {
            string escapedValue;

            if (!string.IsNullOrWhiteSpace(value))
            {
                escapedValue = value.Replace("(", "\\(");
            }//------------
            else
            {
                escapedValue = value;
            }

            return escapedValue;
        }//------------


        /// <summary>
        /// Escape a string value as a quoted value
        /// </summary>
        /// <param name="value">The value to be escaped</param>
        public static string quoteValue(string value)
        {
            // Checks only the first character: abc becomes "abc", while text that already starts
            // with a double quote is returned unchanged. Null, empty or whitespace-only input is
            // also returned as is.
            string quotedValue;

            if (!string.IsNullOrWhiteSpace(value))
            {
                if (!value.StartsWith("\""))
                {
                    quotedValue = "\"" + value + "\"";
                }//----
                else
                {
                    quotedValue = value;
                }//----
            }//-----
            else
            {
                quotedValue = value;
            }

            return quotedValue;
        }//------------


        /// <summary>
        /// Read string value
        /// </summary>
        /// <param name="row">The row that contains the string value.</param>
        /// <param name="columnName">The label for the column that contains the string value.</param>
        public static string ReadData_String(DataRow row, string columnName)
        {
            // Trims the value. A missing column, a NULL cell (whose text is empty) or an exception
            // while reading all give the empty string.
            object value;
            string retval;

            try
            {
                if (row.Table.Columns.Contains(columnName))
                {
                    value = row[columnName];
                    if (value != null)
                        retval = value.ToString().Trim();
                    else
                        retval = string.Empty;
                }
                else
                    retval = string.Empty;
            }
            catch
            {
                retval = string.Empty;
            }
            return retval;
        }//---ReadData_String


        public static string ReadData_String(DataRow row, int columnIndex)
        {
            object value;
            string retval;

            // Unlike the name-based overload, this one has no exception handler, so only an index
            // at or past the column count is turned into the empty string.
            if (columnIndex < row.Table.Columns.Count)
            {
                value = row[columnIndex];
                retval = value.ToString().Trim();
            }//------
            else
            {
                retval = string.Empty;
            }

            return retval;
        }//--ReadData_String()




        /// <summary>
        /// Read currency value
        /// </summary>
        /// <param name="row">The row that contains the currency value.</param>
        /// <param name="columnName">The label for the column that contains the currency value.</param>
        public static decimal ReadData_Currency(DataRow row, string columnName)
        {
            object value;
            decimal money;

            // All text goes through currencytodecimal, so a NULL cell or unparsable text gives 0,
            // just as a missing column does.
            if (!row.Table.Columns.Contains(columnName))
            {
                money = decimal.Zero;
            }
            else
            {
                value = row[columnName];

                var str = value.ToString().Trim();
                money = currencytodecimal(str);
            }

            return money;
        }//---ReadData_Currency


        public static bool ReadData_Bool(DataRow row, int columnIndex)
        {
            List<string> trueStrings;
            bool hasIndex;
            string valueAsString;
            bool retVal, parsed, canParse;

            // bool.TryParse is tried first and ignores case, so "true", "TRUE" and "False" are
            // settled there. Only when it fails is the text compared with this list, and that
            // comparison is case-sensitive, so "Yes" and "1" give true while "yes" or "0" give
            // false.
            trueStrings = new List<string> { "Enabled", "True", "1", "Yes", "Y", "On" };

            hasIndex = columnIndex < row.Table.Columns.Count;
            if (hasIndex)
            {
                valueAsString = ReadData_String(row, columnIndex);

                canParse = bool.TryParse(valueAsString, out parsed);
                if (canParse)
                    retVal = parsed;
                else
                    retVal = trueStrings.Contains(valueAsString);
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }//---ReadData_Bool()

        /// <summary>
        /// Follows the same rules as the index-based overload. The text arrives trimmed from
        /// ReadData_String, so " Y " counts as true, and a missing column or a NULL cell gives
        /// false.
        /// </summary>
        public static bool ReadData_Bool(DataRow row, string columnName)
        {
            List<string> trueStrings;
            bool containsColumn = false;
            string valueAsString;
            bool retVal, parsed, canParse;

            trueStrings = new List<string> { "Enabled", "True", "1", "Yes", "Y", "On" };

            containsColumn = row.Table.Columns.Contains(columnName);
            if (containsColumn)
            {
                valueAsString = ReadData_String(row, columnName);

                canParse = bool.TryParse(valueAsString, out parsed);
                if (canParse)
                    retVal = parsed;
                else
                    retVal = trueStrings.Contains(valueAsString);
            }
            else
            {
                retVal = false;
            }

            return retVal;
        }//---ReadData_Bool()

        #endregion static methods

    }
}
