/*
 * Reads account rows out of SQL Server, MySQL or Oracle into a DataTable, and pushes create and
 * update actions back to SQL Server or Oracle. It can push them by running SQL on a live
 * connection or by writing the statements to a script file. Extract reads the schema into the
 * shared index tables, splits the resource string into server, port and service, builds a vendor
 * connection string and hands off to a vendor reader. Each reader builds its select list and
 * column map with GetSelectColumns, then turns every result row into a DataRow through
 * ExtractAttribute. ExtractAttribute, ExtractMySQLBlob and GetImageFileName all depend on
 * htStagingIndex, htMetaIndex and the schema-derived fields, so ReadSchema must run before any row
 * is converted. Load reads the same schema, then walks the action list once, turning each Create
 * or Update action into vendor SQL.
 */
using System;
using System.Collections;
using System.Data;
using System.Data.SqlClient;
using MySql.Data.MySqlClient;
using System.IO;
using System.Linq;
using Oracle.ManagedDataAccess.Client;

namespace CALLABEX
{
    /// <summary>
    /// The public fields are filled from the schema at the start of Extract or Load and are read by
    /// the row helpers afterwards, so one instance carries the state of its last schema read.
    /// </summary>
    public class Database
    {
        /// <summary>
        /// Written to the log at level 2 at the start of every Extract.
        /// </summary>
        public string strVersion = "1.5.0";                    // Database Class Version Number

        public string strAccountName { get; set; }             // Account Name Meta Attribute
        /// <summary>
        /// ExtractActiveAttribute rewrites the value of the meta attribute whose name matches this,
        /// compared without regard to case, to Y or N.
        /// </summary>
        public string strActive { get; set; }                  // Active Meta Attribute
        /// <summary>
        /// Extract stops with an error when this is empty, unless the adapter name contains
        /// "identity".
        /// </summary>
        public string strJoin { get; set; }                    // Join Meta Attribute;

        /// <summary>
        /// Used as a key into htMetaIndex; its column value labels each row in the log, names the
        /// image files, and is passed to DedupeTable.
        /// </summary>
        public string strDisplayName { get; set; }             // Name of the human readable account name column
        public string strManagerID { get; set; }               // Manager primary key
        public string strManagerJoin { get; set; }             // Manager join key
        public string strManagerName { get; set; }             // Manager human readable name

        /// <summary>
        /// Filled by ReadSchema. Each key is a source column expression, and GetSelectColumns turns
        /// the keys, in enumeration order, into the select list and the column-position map.
        /// </summary>
        public Hashtable htStagingIndex = new Hashtable();     // Include data from the directory that will be in the Metaverse
        /// <summary>
        /// Filled by ReadSchema. It maps each meta attribute name to the staging column that feeds
        /// it, or to an empty string when no column does; every key gets a value in each extracted
        /// row.
        /// </summary>
        public Hashtable htMetaIndex = new Hashtable();        // Include attributes from the Metaverse that may not all be in the directory
        public ArrayList alDelta = new ArrayList();            // MetaVerse Attributes that are just the change
        public Hashtable htComma = new Hashtable();            // MetaVerse Attributes that are comma seperate 
        public ArrayList alNoSync = new ArrayList();           // Do not sync the object if any of these attributes are blank
        public ArrayList alDate = new ArrayList();             // MetaVerse Attributes that are dates
        public ArrayList alConcat = new ArrayList();           // MetaVerse Attributes that are concatenated
        public ArrayList alCN = new ArrayList();               // MetaVerse Attributes that are Common Names
        /// <summary>
        /// For each name listed here, the schema must also define a meta attribute called name plus
        /// "Size". The value of that size column decides whether an image file is written and
        /// named.
        /// </summary>
        public ArrayList alSyncFile = new ArrayList();         // Attributes that also create an image file for sync
        public Hashtable htLookup = new Hashtable();           // Lookup table attribute names and files E.G. "employeeType=employeeTypes.csv"
        /// <summary>
        /// Handed to Transforms.Transform for every attribute value during extraction.
        /// </summary>
        public Hashtable htLookupValues = new Hashtable();     // Lookup table attribute names and values upload at beginning of extract from htLookup
        public ArrayList alSecondary = new ArrayList();        // Attributes that need to be stripped from username if they exists
        private Hashtable htLastLogins = new Hashtable();      // Meta Version of lastLogins    
        private Hashtable htRoles = new Hashtable();           // Meta Version of roles
        /// <summary>
        /// Extract copies this object's unique-attribute table, attribute names and lists into the
        /// fields above. The concatenation and evaluation tables are read from it directly for each
        /// row.
        /// </summary>
        public Schema oSchema = new Schema();

        /// <summary>
        /// Thrown with only a short stage name after the real error has been logged, so callers
        /// learn which stage failed but must read the log for the cause.
        /// </summary>
        [Serializable]
        class CustomException : Exception
        {
            public CustomException(string message)
                : base(message)
            {
            }
        }

        // *** EXTRACT ***
        public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
        {
            // Reads the schema, connects to the source database named by stProperties and adds one
            // DataRow to dt for each source row that passes the filter. The result is the count
            // DedupeTable reports, minus the rows dt held on entry.
            int intCode, intStart;
            int intRowCount = 0;
            string _stName = stProperties.stName;
            string _stSchema = stProperties.stSchema;
            string _stExtractMode = stProperties.stExtractMode;
            string _stDelimList = stProperties.stDelimList;

            // Starts empty and is passed to the vendor reader as its column map; GetSelectColumns
            // fills it with entries from column name to position.
            Hashtable htSkippedIDs = new Hashtable();

            Logger.log(2, "Database Version:" + strVersion);

            // Taken before any rows are added, so the returned value counts only rows from this
            // call.
            intStart = dt.Rows.Count;
            // Load Schema
            intCode = oSchema.ReadSchema(_stSchema, _stExtractMode, htStagingIndex, htMetaIndex);
            // The ref parameter is pointed at the schema's own table, so the caller and oSchema
            // share one Hashtable from here on.
            htUniqueAttributes = oSchema.htUniqueAttributes;
            strAccountName = oSchema.strAccountName;
            strActive = oSchema.strActive;
            strJoin = oSchema.strJoin;
            strDisplayName = oSchema.strDisplayName;
            strManagerID = oSchema.strManagerID;
            strManagerJoin = oSchema.strManagerJoin;
            strManagerName = oSchema.strManagerName;
            // These lists are assigned by reference, so they are the same ArrayList objects that
            // oSchema holds.
            alNoSync = oSchema.alNoSync;
            alDelta = oSchema.alDelta;
            alSyncFile = oSchema.alSyncFile;

            if (dt == null)
                dt = new DataTable();
            // Reads htMetaIndex, which ReadSchema has just filled, so it has to follow the schema
            // read.
            Adapters.InitializeMeta(dt, htMetaIndex);

            // A schema without a join attribute stops the extract, unless the adapter name
            // contains "identity" in any case.
            if ((strJoin.Length == 0) && !stProperties.stAdapter.ToLower().Contains("identity"))
            {
                Logger.log(1, "Error: Database Extract Schema " + _stSchema + " has no join property");
                throw new CustomException("Database Extract");
            }

            // Set string variables
            string _strServer;
            // Defaults that stay in force when the resource string names no port or no service.
            string _strPort = "1521";
            string _strSID = "XE";

            string _stResource = stProperties.stResource;
            string _stType = stProperties.stType;
            string _strUser = stProperties.stAdminAccount;
            string _strPwd;

            try
            {
                // Holds everything after the server name, starting with its separator. For
                // example, "dbhost:1521/ORCL" leaves ":1521/ORCL" here and "dbhost" as the server.
                string _strServerSID = "";

                // extract server
                int intSlash = _stResource.IndexOf(':');
                // A colon is looked for before a slash. A separator at position 0 does not count,
                // so the first character of the resource always stays part of the server name.
                if (intSlash > 0)
                {
                    _strServer = _stResource.Substring(0, intSlash);
                    _strServerSID = _stResource.Substring(intSlash);
                }
                else
                {
                    intSlash = _stResource.IndexOf("/");
                    if (intSlash > 0)
                    {
                        _strServer = _stResource.Substring(0, intSlash);
                        _strServerSID = _stResource.Substring(intSlash);
                    }
                    else
                        _strServer = _stResource;
                }
                // extract port
                intSlash = _strServerSID.IndexOf('/');
                // Three shapes are handled. "/ORCL" keeps ORCL as the service. ":1521/ORCL" gives
                // port 1521 and service ORCL. ":3306" gives port 3306 and an empty service, so the
                // default service stays. An empty remainder changes nothing.
                if (intSlash == 0)
                    _strServerSID = _strServerSID.Substring(1);
                else if (intSlash > 0)
                {
                    _strPort = _strServerSID.Substring(1, intSlash - 1);
                    _strServerSID = _strServerSID.Substring(intSlash + 1);
                }
                else if (_strServerSID.Length > 0)
                {
                    _strPort = _strServerSID.Substring(1);
                    _strServerSID = "";
                }
                else
                {
                }

                // extract Service / SID, but only if not a colon (MSSQL machine:SA
                if (_strServerSID.Length > 1)
                    _strSID = _strServerSID;
                else
                {
                }

                // The length test above ignores a service of one character, so "dbhost/A" still
                // connects to the default service.
                Logger.log(3, "Database Extract server type " + _stType + " name " + _stName + " server = " + _strServer + " port = " + _strPort + " SID = " + _strSID);
            }
            catch (Exception eX)
            {
                Logger.log(1, "Error: Database Extract " + eX.Message);
                Logger.log(2, eX.StackTrace);
                // A parse failure here stops the extract before any connection is attempted.
                throw new CustomException("Database Extract");
            }
            _strPwd = stProperties.stPasswd;

            // Type names are compared without regard to case. Each branch runs its reader and then
            // DedupeTable over the whole table, and DedupeTable's result replaces the reader's own
            // row count.
            if (_stType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
            {
                string _strConn;
                // With an empty password the string asks for Integrated Security, so the account
                // the process runs under is used; with a password, SQL authentication is used. The
                // service part of the resource becomes the database name.
                if (_strPwd.Length == 0)
                    _strConn = "user id=" + _strUser + ";password=" + _strPwd + ";server=" + _strServer + ";Integrated Security=yes;database=" + _strSID + "; connection timeout=30";
                else
                    _strConn = "user id=" + _strUser + ";password=" + _strPwd + ";server=" + _strServer + ";Integrated Security=no;database=" + _strSID + "; connection timeout=30";
                intRowCount = ExtractMSSQL(ref stProperties, htSkippedIDs, _strConn, ref dt, ref htUniqueValues);
                intRowCount = Adapters.DedupeTable(ref dt, _stDelimList, strDisplayName);
            }
            else if (_stType.Equals("MySQL", StringComparison.OrdinalIgnoreCase))
            {
                string _strConn = "SERVER=" + _strServer + ";PORT=" + _strPort + ";DATABASE=" + _strSID + ";UID=" + _strUser + ";PASSWORD=" + _strPwd + ";";
                // This log line repeats the connection string with the password left out.
                Logger.log(3, "Database Extract SERVER=" + _strServer + ";PORT=" + _strPort + ";DATABASE=" + _strSID + ";UID=" + _strUser + ";");

                intRowCount = ExtractMySQL(ref stProperties, htSkippedIDs, _strConn, ref dt, ref htUniqueValues);
                intRowCount = Adapters.DedupeTable(ref dt, _stDelimList, strDisplayName);
            }
            else if (_stType.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
            {
                // The service part of the resource is used as SERVICE_NAME in an inline connect
                // descriptor, so no tnsnames entry is needed.
                string _strConn = "Data Source = (DESCRIPTION = (ADDRESS = (PROTOCOL = TCP)(HOST = " + _strServer + ")(PORT = " + _strPort + "))(CONNECT_DATA = (SERVICE_NAME = " + _strSID + "))); User Id = " + _strUser + "; Password = " + _strPwd;

                intRowCount = ExtractOracle(ref stProperties, htSkippedIDs, _strConn, ref dt, ref htUniqueValues);
                intRowCount = Adapters.DedupeTable(ref dt, _stDelimList, strDisplayName);
            }
            else
            {
                Logger.log(1, "Error: Database Extract unknown Database Type = " + _stType);
                throw new CustomException("Database Extract");
            }

            return (intRowCount - intStart);
        }

        // Microsoft SQL Server Extract
        private int ExtractMSSQL(ref AdapterPropertyValues stProperties, Hashtable htHeader, string strConn, ref DataTable dt, ref Hashtable htUniqueValues)
        {
            // Runs one select over the account container with SqlClient and converts each row in
            // turn. Rows that ExtractAttribute rejects still advance c but are not added, so the
            // result counts added rows only.
            string _stName = stProperties.stName;
            string _stExtractMode = stProperties.stExtractMode;
            string _stFilterAttribute = stProperties.stFilterAttribute;
            string _stFilterValue = stProperties.stFilterValue;
            string _stAccountContainer = stProperties.stAccountContainer;

            int intRows = 0;
            int c = 0;

            SqlConnection connection = new SqlConnection(strConn);
            try
            {
                connection.Open();
            }
            catch (Exception ex)
            {
                Logger.log(1, "Database ExtractMSSQL open failed " + ex.Message);
            }

            // Fills htHeader with each staging column's position. Values are read from the reader
            // by position, so the select list and htHeader must come from this same call.
            string strSelect = GetSelectColumns(ref htHeader);
            Logger.log(3, "Database ExtractMSSQL select " + strSelect + " from " + _stAccountContainer);

            SqlCommand command = new SqlCommand("select " + strSelect + " from " + _stAccountContainer, connection);
            SqlDataReader reader = command.ExecuteReader();

            int intCols = htHeader.Count;
            Logger.log(3, "Database ExtractMSSQL Number of Columns " + intCols);
            // One buffer is reused for every row; each row's values are copied into the DataRow
            // before the next Read overwrites them.
            string[] arrReader = new string[intCols];

            while (reader.Read())
            {
                for (int j = 0; j < intCols; j++)
                {
                    // Every column is taken as text, and a database null becomes an empty string
                    // through DBNull's ToString.
                    arrReader[j] = reader[j].ToString();
                }

                ++c;
                DataRow dr = dt.NewRow();
                // c is the source row number counted from 1; inside ExtractAttribute it appears
                // only in the error for a blank display name.
                if (ExtractAttribute(stProperties, htHeader, arrReader, c, ref dr, ref htUniqueValues))
                {
                    dt.Rows.Add(dr);
                    ++intRows;
                }
            }
            connection.Close();

            return intRows;
        }

        // MySQL Extract
        private int ExtractMySQL(ref AdapterPropertyValues stProperties, Hashtable htHeader, string strConn, ref DataTable dt, ref Hashtable htUniqueValues)
        {
            // Follows the same flow as the SQL Server reader, with three differences. Connection
            // failures are turned into readable log lines and stop the extract, column names are
            // not quoted, and image blobs are written to files before each row is converted.
            string _stName = stProperties.stName;
            string _stExtractMode = stProperties.stExtractMode;
            string _stFilterAttribute = stProperties.stFilterAttribute;
            string _stFilterValue = stProperties.stFilterValue;
            string _stAccountContainer = stProperties.stAccountContainer;

            int intRows = 0;
            int c = 0;

            MySqlConnection connection = new MySqlConnection(strConn);
            try
            {
                connection.Open();
            }
            catch (MySqlException ex)
            {
                // MySql.Data wraps the server's error (1045) in an exception numbered 0
                switch (ex.InnerException is MySqlException ? ((MySqlException)ex.InnerException).Number : ex.Number)
                {
                    case 0:
                        Logger.log(1, "Error: Database ExtractMySQL Cannot connect to server");
                        break;

                    case 1045:
                        Logger.log(1, "Error: Database ExtractMySQL Invalid username or password");
                        break;

                    default:
                        Logger.log(1, "Error: Database ExtractMySQL " + ex.Message);
                        break;
                }
                // Whatever the error number, the extract stops once the message is logged.
                throw new CustomException("Database Extract");
            }

            // false leaves names that contain spaces unquoted; in MySQL's default mode a
            // double-quoted name would be read as a string literal, not as a column.
            string strSelect = GetSelectColumns(ref htHeader, false);
            int intCols = htHeader.Count;
            Logger.log(3, "Database ExtractMySQL Number of Columns " + intCols);

            Logger.log(3, "Database ExtractMySQL select " + strSelect + " from " + _stAccountContainer);
            MySqlCommand command = new MySqlCommand("select " + strSelect + " from " + _stAccountContainer, connection);
            MySqlDataReader reader = command.ExecuteReader();
            string[] arrReader = new string[intCols];

            while (reader.Read())
            {
                for (int j = 0; j < intCols; j++)
                {
                    arrReader[j] = reader[j].ToString();
                }

                ++c;
                DataRow dr = dt.NewRow();
                // Runs before ExtractAttribute, so the image file already exists, and its column
                // slot in arrReader already holds the file name, when the row's attributes are
                // mapped.
                ExtractMySQLBlob(stProperties, reader, htHeader, arrReader, dr);

                if (ExtractAttribute(stProperties, htHeader, arrReader, c, ref dr, ref htUniqueValues))
                {
                    dt.Rows.Add(dr);
                    ++intRows;
                }
            }

            return intRows;
        }

        // Oracle Extract
        private int ExtractOracle(ref AdapterPropertyValues stProperties, Hashtable htHeader, string strConn, ref DataTable dt, ref Hashtable htUniqueValues)
        {
            // Every failure here is logged and rethrown as CustomException, the connection open
            // included. The finally block closes the reader and the connection whether or not the
            // read succeeded.
            string _stName = stProperties.stName;
            string _stExtractMode = stProperties.stExtractMode;
            string _stFilterAttribute = stProperties.stFilterAttribute;
            string _stFilterValue = stProperties.stFilterValue;
            string _stAccountContainer = stProperties.stAccountContainer;

            int intRows = 0;

            OracleCommand cmd = null;
            OracleDataReader reader = null;
            OracleConnection connection = new OracleConnection(strConn);
            try
            {
                connection.Open();
                string strSelect = GetSelectColumns(ref htHeader);

                Logger.log(3, "Database Extract from Container: select " + strSelect + " from " + _stAccountContainer);
                cmd = new OracleCommand("select " + strSelect + " from " + _stAccountContainer, connection);
                reader = cmd.ExecuteReader();

                // Iterate through the results
                int c = 0;
                int intCols = htHeader.Count;
                Logger.log(3, "Database ExtractOracle Number of Columns " + intCols);
                string[] arrReader = new string[intCols];

                while (reader.Read())
                {
                    for (int j = 0; j < intCols; j++)
                    {
                        arrReader[j] = reader[j].ToString();
                    }

                    ++c;
                    DataRow dr = dt.NewRow();
                    if (ExtractAttribute(stProperties, htHeader, arrReader, c, ref dr, ref htUniqueValues))
                    {
                        dt.Rows.Add(dr);
                        ++intRows;
                    }
                }

                while (reader.Read())
                {
                    ++c;

                    DataRow dr = dt.NewRow();
                    dt.Rows.Add(dr);
                    if (_stExtractMode.Equals("Merge", StringComparison.OrdinalIgnoreCase))
                    {
                        dr["MergeJoin"] = strJoin;
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log(1, "Error: Database Extract " + ex.Message);
                Logger.log(2, ex.StackTrace);
                throw new CustomException("Database Extract");
            }
            finally
            {
                if (reader != null) reader.Close();
                if (connection != null) connection.Close();
            }
            return intRows;
        }

        /// <summary>
        /// Returns the alias clause with its leading space, for example " as fn" for "first_name as
        /// fn", or an empty string when there is none. " as " is matched without regard to case and
        /// needs a space on both sides.
        /// </summary>
        public string GetAlias(string stToken)
        {
            if (stToken.ToLower().Contains(" as "))
            {
                string stTemp = stToken.Substring(stToken.ToLower().IndexOf(" as "));
                return stTemp;
            }
            return "";
        }

        // extract uses Reader from all Database routines
        public bool ExtractAttribute(AdapterPropertyValues stProperties, Hashtable htHeader, string[] rdr, int intRow, ref DataRow dr, ref Hashtable htUniqueValues)
        {
            // Fills dr from one row of positional text values: htMetaIndex gives each meta
            // attribute's staging column, and htHeader gives that column's position in rdr. Each
            // value then passes through the active-flag rewrite and the schema transforms. After
            // that, concatenation and uniqueness checks run on the whole row, and
            // Adapters.ExtractFilter decides whether the caller adds it. Any exception is logged
            // and rethrown as CustomException, which ends the extract.
            string strIndex = "";
            string strMetaAttribute, strMetaValue;
            string strStagingAttribute = "";
            string strStagingValue = "";
            string _stName = stProperties.stName;
            string _stFilterAttribute = stProperties.stFilterAttribute;
            string _stFilterValue = stProperties.stFilterValue;
            string _stExtractMode = stProperties.stExtractMode;

            bool boolAdd = true;

            try
            {
                Logger.log(2, "Database ExtractAttribute displayName = " + strDisplayName + " Staging Name = " + htMetaIndex[strDisplayName]);
                // The display name's value is read first, for the log lines only. If
                // strDisplayName is not a key of htMetaIndex, the Hashtable indexer returns null,
                // and the ToString call throws into the catch below.
                if (htMetaIndex[strDisplayName].ToString().Length > 0)
                {
                    int retVal = Int32.Parse(htHeader[htMetaIndex[strDisplayName].ToString()].ToString());
                    strStagingValue = rdr[retVal].ToString();
                }
                else
                {
                    Logger.log(1, "Error: Database Extract attribute modifier DisplayName not defined");
                }

                foreach (DictionaryEntry de in htMetaIndex)
                {
                    strMetaAttribute = de.Key.ToString();
                    strIndex = htMetaIndex[strMetaAttribute].ToString();
                    strMetaValue = "";
                    // An empty staging name means no column feeds this attribute. The value stays
                    // blank, except for "resource", which is set to the adapter's name.
                    if (strIndex == "")
                    {
                        // Skip blank indexes such as adminAccount
                        if (strMetaAttribute.Equals("resource"))
                            strMetaValue = _stName;
                    }
                    else if (alSyncFile.Contains(strMetaAttribute))
                    {
                        // Get file size - empty if zerolength or null
                        int i = Int32.Parse(htHeader[htMetaIndex[strMetaAttribute + "Size"].ToString()].ToString());
                        // Only the size column is tested here. When it is not empty, the value
                        // becomes the file name built from the display name, such as
                        // "photo\jsmith.jpg", and the blob text itself is not stored.
                        if (rdr[i].Length > 0)
                        {
                            strMetaValue = GetImageFileName(rdr, htHeader, strDisplayName, strMetaAttribute);
                        }
                        else
                        {
                            strMetaValue = "";
                        }
                    }
                    else
                    {
                        try
                        {
                            // Turns the staging column name into its position. GetSelectColumns
                            // stored the positions as ints, and they are parsed back from text
                            // below.
                            strStagingAttribute = htHeader[strIndex].ToString();
                        }
                        catch
                        {
                            Logger.log(1, "Error: Database ExtractAttribute no such column header " + strIndex);
                        }
                        int intHeader = Int32.Parse(strStagingAttribute);
                        // A position outside the row array gives a blank value instead of an
                        // exception.
                        if (intHeader >= 0 && intHeader < rdr.GetLength(0))
                        {
                            strMetaValue = rdr[intHeader].ToString();
                        }
                        else
                        {
                            strMetaValue = "";
                        }

                        Logger.log(4, "Database ExtractAttribute " + strMetaAttribute + " = " + strMetaValue);
                    }

                    // The active flag is normalised to Y or N before the schema's evaluate rules
                    // and lookups run on the value.
                    strMetaValue = ExtractActiveAttribute(strMetaAttribute, strMetaValue, stProperties.stType, stProperties.stAdapter);
                    strMetaValue = Transforms.Transform(oSchema.htEvaluate, strMetaAttribute, strMetaValue, htLookupValues, Transaction.delimList[0]);

                    dr[strMetaAttribute] = strMetaValue;
                    Logger.log(5, "Database ExtractAttribute StagingAttribute " + strIndex + " MetaAttribute " + strMetaAttribute + " Value " + strMetaValue);
                }
                // Runs once per row, after every attribute is set, so it sees the final
                // transformed values; htUniqueValues is the same table for every row of the call.
                Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);
                Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);
                // A false result marks the row deleted and is returned, so the calling reader does
                // not add it to the table.
                boolAdd = Adapters.ExtractFilter(stProperties, dr);
                if (boolAdd)
                {
                    if (strStagingValue != null)
                    {
                        Logger.log(2, "Database ExtractAttribute Added " + strStagingValue);
                        Logger.log(2, " ");
                    }
                    else
                    {
                        Logger.log(1, "Error: Database ExtractAttribute display name = " + htMetaIndex[strDisplayName] + " is blank on row " + intRow);
                        throw new CustomException("Database ExtractAttribute");
                    }
                }
                else
                {
                    dr.Delete();
                    Logger.log(2, "Database ExtractAttribute Skipped " + strStagingValue);
                    Logger.log(2, " ");
                }
            }
            catch (Exception ex)
            {
                Logger.log(1, "Error: Database ExtractAttribute " + ex.Message + " for " + strIndex);
                Logger.log(1, ex.StackTrace);
                Logger.log(1, "");
                throw new CustomException("Database ExtractAttribute");
            }
            return boolAdd;
        }

        // Active Attribute is special for Oracle
        private string ExtractActiveAttribute(string sMetaAttribute, string sMetaValue, string sType, string sAdapter)
        {
            // Identity adapters keep the raw value. Otherwise only the attribute named by
            // strActive changes. On SQL Server, "True" becomes N and anything else Y. On Oracle,
            // OPEN gives Y and EXPIRED, LOCKED or EXPIRED & LOCKED give N; these are matched with
            // case, and any other status stays at the default Y. Other database types always get
            // Y.
            string returnValue = sMetaValue;
            if (sAdapter.ToLower().Contains("identity"))
                return returnValue;

            if (sMetaAttribute.Equals(strActive, StringComparison.OrdinalIgnoreCase))
            {
                returnValue = "Y";
                if (sType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
                {
                    if (sMetaValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                        returnValue = "N";
                }
                else if (sType.Equals("Oracle", StringComparison.OrdinalIgnoreCase))
                {
                    switch (sMetaValue)
                    {
                        case "EXPIRED & LOCKED":
                            returnValue = "N";
                            break;

                        case "EXPIRED":
                            returnValue = "N";
                            break;

                        case "LOCKED":
                            returnValue = "N";
                            break;

                        case "OPEN":
                            returnValue = "Y";
                            break;
                    }
                }
                else
                {
                    // unknown support
                }
            }
            return returnValue;
        }

        // MySQL Blob Extract
        private void ExtractMySQLBlob(AdapterPropertyValues stProperties, MySqlDataReader oReader, Hashtable htHeader, string[] strReader, DataRow dr)
        {
            // For each sync-file attribute, the size column is read. When the size is positive,
            // that many bytes are copied from the blob column and written to
            // attribute\displayName.jpg, replacing any existing file; the reader slot and the
            // DataRow then both hold the file name. A missing Size attribute in the schema, or any
            // read or write error, stops the extract.
            try
            {
                foreach (string strMetaAttribute in alSyncFile)
                {
                    if (htMetaIndex.Contains(strMetaAttribute + "Size"))
                    {
                        // Get the Size
                        int i = Int32.Parse(htHeader[htMetaIndex[strMetaAttribute + "Size"].ToString()].ToString());

                        if (strReader[i].Length > 0)
                        {
                            // The size column must hold an integer; for example, "2048" reads 2048
                            // bytes from offset 0 of the blob column.
                            int intLength = Int32.Parse(strReader[i]);
                            i = Int32.Parse(htHeader[htMetaIndex[strMetaAttribute].ToString()].ToString());
                            if (intLength > 0)
                            {
                                byte[] buf = new byte[intLength];
                                // GetBytes reads from the reader's current row, so this has to run
                                // before the next call to Read.
                                oReader.GetBytes(i, 0, buf, 0, intLength);
                                Logger.log(5, "Database ExtractMySqlBlob ImageFile length " + intLength);
                                string strImageFile = GetImageFileName(strReader, htHeader, strDisplayName, strMetaAttribute);
                                Logger.log(5, "Database ExtractMySqlBlob ImageFile Name " + strImageFile);
                                // Overwriting the slot means ExtractAttribute later sees the file
                                // name at this column position instead of the blob text.
                                strReader[i] = strImageFile;
                                if (File.Exists(strImageFile))
                                {
                                    File.Delete(strImageFile);
                                }

                                FileStream fs = new FileStream(strImageFile, FileMode.Create, FileAccess.Write);

                                BinaryWriter writer = new BinaryWriter(fs);
                                writer.Write(buf);
                                writer.Flush();
                                writer.Close();
                                dr[strMetaAttribute] = strImageFile;
                            }
                        }
                    }
                    else
                    {
                        Logger.log(1, "Error: Database ExtractMysqlBlob Metaverse does not contain " + strMetaAttribute + "Size");
                        throw new CustomException("Database Extract");
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.log(1, "Error: Database ExtractMysqlBlob " + ex.Message);
                Logger.log(2, ex.StackTrace);
                throw new CustomException("Database Extract");
            }
        }

        // Generate the full image file name
        public string GetImageFileName(string[] sReader, Hashtable htHeader, string sDisplayName, string sDirectory)
        {
            // Builds a path relative to the working directory from the attribute name and the
            // row's display name value. For example, directory "photo" and display value "jsmith"
            // give "photo\jsmith.jpg". The display name must be a meta attribute with a column, or
            // this throws.
            if (htMetaIndex.Contains(sDisplayName))
            {
                string _strStagingName = htMetaIndex[strDisplayName].ToString();
                // Get the display name then the index number
                int i = Int32.Parse(htHeader[_strStagingName].ToString());

                return (sDirectory + "\\" + sReader[i] + ".jpg");
            }
            else
            {
                Logger.log(1, "Error: Database GetImageFileName " + sDisplayName + " Not in Metaverse");
                throw new CustomException("Database GetImageFileName");
            }
        }

        // Build the select attribute list including account name and join
        private string GetSelectColumns(ref Hashtable htHeader)
        {
            // Quotes column names that contain spaces by default; the MySQL reader calls the
            // overload with false.
            return GetSelectColumns(ref htHeader, true);
        }

        private string GetSelectColumns(ref Hashtable htHeader, bool boolEscape)
        {
            // Positions follow the enumeration of htStagingIndex, so the select list and htHeader
            // stay aligned within one call. Hashtable order is not the order the schema lists the
            // columns in.
            int intIndex = 0;
            string stList = "";
            foreach (DictionaryEntry de in htStagingIndex)
            {
                Logger.log(3, "Database Extract Select attributes " + de.Key.ToString());
                // Aliased expressions go in as written, since quoting "a as b" would make the
                // whole expression a single identifier.
                if (GetAlias(de.Key.ToString()).Length > 0)
                {
                    stList = stList + de.Key.ToString() + ",";
                }
                else
                {
                    if ((de.Key.ToString().Contains(" ") && boolEscape))
                    {
                        stList = stList + "\"" + de.Key.ToString() + "\",";
                    }
                    else
                    {
                        stList = stList + de.Key.ToString() + ",";
                    }
                }
                // Add throws on a key that is already present, so htHeader must start empty;
                // Extract gives each reader a fresh table.
                htHeader.Add(de.Key.ToString(), intIndex);
                intIndex++;
            }
            // Remove final comma
            stList = stList.Substring(0, stList.Length - 1);
            // With no staging columns the list is empty and the Substring above throws, so a
            // schema needs at least one column.
            return stList;
        }

        /////////////////////////////////////
        /// LOAD CODE
        /////////////////////////////////////
        public ArrayList Load(AdapterPropertyValues stProperties, ArrayList arrAction, string sAction, string sManualFile, CALLABEXMessage oMess, string sManagerMailAttribute, bool online)
        {
            // Applies each action in arrAction to a SQL Server or Oracle source and returns the
            // audit lines of SQL Server actions that ran live. When online is false nothing
            // connects, and the statements are written to sManualFile instead. An sAction of
            // "undo" reverses the work: a Create becomes a drop, and an Update takes its
            // attributes from the other field.
            int intCode;
            string strConn = "", strPasswd = "";
            string strAttributes;
            ArrayList arrAudit = new ArrayList();

            string _stResource = stProperties.stResource;
            string _stName = stProperties.stName;
            string _stAdmin = stProperties.stAdminAccount;
            string _stSchema = stProperties.stSchema;
            string _stType = stProperties.stType;

            // Each action is split on Transaction.delim1. Index 2 holds Create, Update or Delete.
            // Index 3 holds a Create's attributes and an Update's undo attributes. Index 4 holds
            // an Update's forward attributes.
            string[] strAction = new string[2];
            string[] strAccount = new string[2];
            string[] strTokens = new string[32];

            TextWriter twManualFile = null;
            OracleConnection connection = null;
            SqlConnection sqlconnection = null;

            DateTime oNowTime = DateTime.Now;

            // Only live runs parse the resource and build a connection string; script runs skip
            // all of this.
            if (online)
            {
                // Set up connecting string variables
                string _strServer;
                string _strPort = "1521";
                string _strSID = "XE";
                string _strUser;
                string _strPwd;

                // Parses the resource exactly as Extract does, but a parse error here returns the
                // empty audit list instead of throwing.
                try
                {
                    string _strServerSID = "";

                    int intSlash = _stResource.IndexOf(':');
                    if (intSlash > 0)
                    {
                        _strServer = _stResource.Substring(0, intSlash);
                        _strServerSID = _stResource.Substring(intSlash);
                    }
                    else
                    {
                        intSlash = _stResource.IndexOf("/");
                        if (intSlash > 0)
                        {
                            _strServer = _stResource.Substring(0, intSlash);
                            _strServerSID = _stResource.Substring(intSlash);
                        }
                        else
                            _strServer = _stResource;
                    }
                    // extract port
                    intSlash = _strServerSID.IndexOf('/');
                    if (intSlash == 0)
                        _strServerSID = _strServerSID.Substring(1);
                    else if (intSlash > 0)
                    {
                        _strPort = _strServerSID.Substring(1, intSlash - 1);
                        _strServerSID = _strServerSID.Substring(intSlash + 1);
                    }
                    else if (_strServerSID.Length > 0)
                    {
                        _strPort = _strServerSID.Substring(1);
                        _strServerSID = "";
                    }
                    else
                    {
                    }

                    // extract Service / SID, but only if not a colon (MSSQL machine:SA
                    if (_strServerSID.Length > 1)
                        _strSID = _strServerSID;
                    else
                    {
                    }
                    Logger.log(3, "Database Load server " + _stName + " = " + _strServer + " port " + _strPort + " SID " + _strSID);
                }
                catch (Exception ex)
                {
                    Logger.log(1, "Error: Database Load " + ex.Message + " for " + _stResource);
                    return arrAudit;
                }

                _strPwd = stProperties.stPasswd;
                _strUser = _stAdmin;
                // Create a connecting string
                if (_stType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
                {
                    if (_strPwd.Length == 0)
                        strConn = "user id=" + _strUser + ";password=" + _strPwd + ";server=" + _strServer + ";Integrated Security=yes;database=" + _strSID + "; connection timeout=30";
                    else
                        strConn = "user id=" + _strUser + ";password=" + _strPwd + ";server=" + _strServer + ";Integrated Security=no;database=" + _strSID + "; connection timeout=30";
                }
                else if (_stType.Equals("oracle", StringComparison.OrdinalIgnoreCase))
                {
                    strConn = "Data Source = (DESCRIPTION = (ADDRESS = (PROTOCOL = TCP)(HOST = " + _strServer + ")(PORT = " + _strPort + "))(CONNECT_DATA = (SERVICE_NAME = " + _strSID + "))); User Id = " + _strUser + "; Password = " + _strPwd;
                }
                else
                {
                    // Only SQL Server and Oracle can be loaded; any other type, MySQL included,
                    // stops here.
                    Logger.log(1, "Error: Database Load unknown Database Type = " + _stType);
                    throw new CustomException("Database Load");
                }
                Logger.log(3, "Database Load " + _stType + " server " + _strServer + " port " + _strPort + " SID " + _strSID + " user " + _strUser);
            }
            else
            {
                // The script starts with a comment header holding the run's short date, and the
                // writer stays open until every action is written.
                twManualFile = new StreamWriter(sManualFile);
                string strTime = string.Format("// Begin " + oNowTime.ToString("d"));
                twManualFile.WriteLine(strTime);
            }

            // A negative code from ReadSchema stops the load before any action runs.
            intCode = oSchema.ReadSchema(_stSchema, "", htStagingIndex, htMetaIndex);
            if (intCode < 0)
            {
                throw new CustomException("Database Load");
            }
            // All SQL Server actions run in arrAction order on the one connection opened here.
            if (_stType.Equals("MSSQL", StringComparison.OrdinalIgnoreCase))
            {
                if (online)
                {
                    sqlconnection = new SqlConnection(strConn);
                    sqlconnection.Open();
                    Logger.log(5, "Database Load connect " + sqlconnection.State);
                }

                for (int j = 0; j < arrAction.Count; j++)
                {
                    // Room for up to 128 statements per action. A Create puts the login statement
                    // in slot 0 and its role grants in the slots after it.
                    string[] strCommands = new string[128];
                    int i = 0;
                    strAction = arrAction[j].ToString().Split(Transaction.delim1, StringSplitOptions.None);
                    string strResourceName = Transaction.GetResourceName(arrAction[j].ToString());
                    string strAccountName = Transaction.GetObjectName(arrAction[j].ToString());
                    // Names with a backslash are Windows logins and are quoted with brackets; for
                    // example, DOM\jdoe becomes [DOM\jdoe].
                    if (strAccountName.Contains("\\"))
                        strAccountName = "[" + strAccountName + "]";

                    if (strAction[2].Equals("Create"))
                    {
                        if (sAction.Equals("undo"))
                        {
                            // Undo of a Create removes the login, using sp_revokelogin for Windows
                            // names and drop login otherwise; a live failure stops the load.
                            if (Transaction.GetObjectName(arrAction[j].ToString()).Contains("\\"))
                            {
                                strCommands[0] = "sp_revokelogin " + strAccountName;
                            }
                            else
                            {
                                strCommands[0] = "drop login " + strAccountName;
                            }
                            if (online)
                            {
                                try
                                {
                                    Logger.log(1, "Database Load " + strResourceName + " Create Undo " + strAccountName);
                                    SqlCommand dbcommand = new SqlCommand(strCommands[0], sqlconnection);
                                    int dbupdate = dbcommand.ExecuteNonQuery();
                                    Logger.log(3, "Database Load Create undo " + strResourceName + " " + strCommands[0] + " rows affected = " + dbupdate);
                                    Transaction.Audit("Database Load " + strResourceName + "  Create " + sAction + " " + strAccountName + " => " + strCommands[0]);
                                    arrAudit.Add("Database Load " + strResourceName + "  Create " + sAction + " " + strAccountName + " => " + strCommands[0]);
                                }
                                catch (Exception ex)
                                {
                                    Logger.log(1, "Error: Database Load " + strResourceName + " failed to undo " + strAccountName);
                                    Logger.log(3, ex.ToString());
                                    Logger.log(2, ex.StackTrace);
                                    throw new CustomException("Database Load");
                                }
                            }
                            else
                            {
                                try
                                {
                                    twManualFile.WriteLine(strCommands[0] + ";");
                                }
                                catch (Exception ex)
                                {
                                    Logger.log(1, "Error: Database Load " + strResourceName + " failed to undo " + strAccountName);
                                    Logger.log(3, ex.ToString());
                                    Logger.log(2, ex.StackTrace);
                                }
                            }
                        }
                        else
                        {
                            // Windows logins get no generated password; strPasswd holds a fixed
                            // label instead, and that label is what the notice message carries.
                            strAttributes = strAction[3];
                            if (Transaction.GetObjectName(arrAction[j].ToString()).Contains("\\"))
                            {
                                strPasswd = "Domain password";
                                strCommands[0] = "create login " + strAccountName + " FROM WINDOWS";
                            }
                            else
                            {
                                // Other logins get a password generated from the action's
                                // passwdTemplate attribute. The login must change it at first use,
                                // with expiration and policy checks on.
                                strPasswd = Adapters.PasswdGen(Transaction.GetValueFromAttributes(strAttributes, "passwdTemplate"));
                                strCommands[0] = "create login " + Transaction.GetObjectName(arrAction[j].ToString()) + " with password = '" + strPasswd + "' MUST_CHANGE, CHECK_EXPIRATION=ON, CHECK_POLICY = ON";
                            }

                            strTokens = strAttributes.Split(Transaction.delim2, StringSplitOptions.None);

                            Logger.log(3, "Database Load Create " + strAttributes);
                            // i counts statements: one for the login plus one per role. For
                            // example, memberAdd with sysadmin and dbcreator, split on the first
                            // list delimiter, fills slots 1 and 2 and leaves i at 3.
                            i = 1;
                            for (int x = 0; x < strTokens.Length; x++)
                            {
                                // Each token must contain '=', since a token without one makes
                                // Substring throw on a negative length.
                                string sAttribute = strTokens[x].Substring(0, strTokens[x].IndexOf('='));
                                string sValue = strTokens[x].Substring(strTokens[x].IndexOf('=') + 1);

                                if (sAttribute.Equals("memberAdd"))
                                {
                                    string[] sRoles = sValue.Split(Transaction.delimList[0].ToCharArray());
                                    for (int y = 0; y < sRoles.Length; y++)
                                    {
                                        strCommands[y + 1] = "EXEC sp_addsrvrolemember " + strAccountName + ", " + sRoles[y];
                                        i += 1;
                                    }
                                }
                            }
                            if (online)
                            {
                                try
                                {
                                    int y = 0;
                                    // Statements run in order with the login first, so the role
                                    // grants find it; the first failure stops the load.
                                    while (y < i)
                                    {
                                        try
                                        {
                                            Logger.log(3, "Database Load Create " + strResourceName + " do " + Masked(strCommands[y], strPasswd));
                                            SqlCommand dbcommand = new SqlCommand(strCommands[y], sqlconnection);
                                            int dbupdate = dbcommand.ExecuteNonQuery();
                                        }
                                        catch (Exception ex)
                                        {
                                            Logger.log(1, "Error: Database Load " + strResourceName + " failed to create " + strAccountName + " " + ex.Message);
                                            Logger.log(3, ex.ToString());
                                            Logger.log(2, ex.StackTrace);
                                            throw new CustomException("Database Load");
                                        }

                                        y++;
                                    }

                                    // The notice gets the original action text with passwd= and
                                    // the password appended, plus the manager address read from
                                    // the action under sManagerMailAttribute. It is created only
                                    // after every statement has succeeded.
                                    oMess.CreateMessage(arrAction[j].ToString() + Transaction.delim2[0] + "passwd=" + strPasswd, "", Transaction.GetValueFromAction(arrAction[j].ToString(), sManagerMailAttribute));

                                    // Audit and log lines pass through Masked, so the generated
                                    // password appears there as asterisks.
                                    Transaction.Audit("Database Load " + strResourceName + "  Create " + sAction + " " + strAccountName + " => " + Masked(strCommands[0], strPasswd));
                                    arrAudit.Add("Database Load " + strResourceName + "  Create " + sAction + " " + strAccountName + " => " + Masked(strCommands[0], strPasswd));
                                }
                                catch (Exception ex)
                                {
                                    Logger.log(1, "Error: Database Load " + strResourceName + " " + strAccount[0] + " Create " + ex.Message);
                                    Logger.log(3, ex.ToString());
                                    Logger.log(3, ex.StackTrace);
                                    throw new CustomException("Database Load");
                                }

                                Logger.log(1, "Database Load " + strResourceName + " Create " + strAccountName);
                            }
                            else
                            {
                                try
                                {
                                    // The script receives every statement exactly as built,
                                    // password included, each ending in a semicolon.
                                    for (int y = 0; y < i; y++)
                                    {
                                        twManualFile.WriteLine(strCommands[y] + ";");
                                    }
                                }
                                catch (Exception ex)
                                {
                                    Logger.log(1, "Error: Database Load " + strResourceName + " Create " + ex.Message + " for " + strAccountName);
                                    Logger.log(3, ex.ToString());
                                    Logger.log(3, ex.StackTrace);
                                }
                            }
                        }
                    }

                    if (strAction[2].Equals("Update"))
                    {
                        if (sAction.Equals("undo"))
                        {
                            // Undo of an Update applies the earlier values from field 3. If field
                            // 4 carries accountName=, the statements target that name,
                            // bracket-quoted like above.
                            strAttributes = strAction[3];

                            if (strAction[4].Contains("accountName="))
                            {
                                strAccountName = Transaction.GetValueFromAttributes(strAction[4], "accountName");
                                if (strAccountName.Contains("\\"))
                                    strAccountName = "[" + strAccountName + "]";
                            }
                        }
                        else
                        {
                            strAttributes = strAction[4];
                        }

                        // An empty attribute string produces no statements.
                        if (!strAttributes.Equals(""))
                        {
                            strTokens = strAttributes.Split(Transaction.delim2, StringSplitOptions.None);

                            // intCommand counts filled slots, and only the slots below it run. For
                            // example, active=N then memberDel=sysadmin give "alter login X
                            // disable" followed by "EXEC sp_dropsrvrolemember X, sysadmin".
                            int intCommand = 0;
                            for (int x = 0; x < strTokens.Length; x++)
                            {
                                string sAttribute = strTokens[x].Substring(0, strTokens[x].IndexOf('='));
                                string sValue = strTokens[x].Substring(strTokens[x].IndexOf('=') + 1);

                                i = 1;

                                switch (sAttribute)
                                {
                                    case "active":
                                        if (sValue.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                            strCommands[intCommand] = "alter login " + strAccountName + " enable";
                                        else
                                            strCommands[intCommand] = "alter login " + strAccountName + " disable";
                                        intCommand++;
                                        break;

                                    case "memberAdd":
                                        // Roles are split on every delimiter in delimList, giving
                                        // one statement per role.
                                        string[] strRolesAdd = sValue.Split(Transaction.delimList, StringSplitOptions.None);
                                        for (int m = 0; m < strRolesAdd.Length; m++)
                                        {
                                            Logger.log(3, "Database Load " + strResourceName + " memberAdd User " + strAccountName + " Roles " + strCommands[intCommand]);
                                            strCommands[intCommand] = "EXEC sp_addsrvrolemember " + strAccountName + ", " + strRolesAdd[m];
                                            intCommand++;
                                        }
                                        break;

                                    case "memberDel":
                                        string[] strRolesDel = sValue.Split(Transaction.delimList, StringSplitOptions.None);
                                        for (int m = 0; m < strRolesDel.Length; m++)
                                        {
                                            Logger.log(3, "Database Load " + strResourceName + " memberAdd User " + strAccountName + " Roles " + strCommands[intCommand]);
                                            strCommands[intCommand] = "EXEC sp_dropsrvrolemember " + strAccountName + ", " + strRolesDel[m];
                                            intCommand++;
                                        }
                                        Logger.log(3, "Database Load " + strResourceName + " memberDel User " + strAccountName + " Roles " + strAttributes);
                                        break;

                                    default:
                                        strCommands[intCommand] = "// " + strAttributes;
                                        break;
                                }
                            }
                            // Each statement runs, logs and audits on its own, with no enclosing
                            // transaction, so a live failure stops the load after the earlier
                            // statements are already applied.
                            for (int j1 = 0; j1 < intCommand; j1++)
                            {
                                if (online)
                                {
                                    try
                                    {
                                        Logger.log(3, "Database Load Update " + strResourceName + " " + sAction + " " + strCommands[j1]);
                                        SqlCommand dbcommand = new SqlCommand(strCommands[j1], sqlconnection);
                                        int dbupdate = dbcommand.ExecuteNonQuery();
                                        Logger.log(1, "Database Load " + strResourceName + " update " + sAction + " " + strAccountName + " => " + strCommands[j1]);
                                        Transaction.Audit("Database Load " + strResourceName + "  Update " + sAction + " " + strAccountName + " => " + strCommands[j1]);
                                        arrAudit.Add("Database Load " + strResourceName + "  Update " + sAction + " " + strAccountName + " => " + strCommands[j1]);
                                    }
                                    catch (Exception ex)
                                    {
                                        Logger.log(1, "Error: Database Load " + strResourceName + " failed to update " + strAccountName);
                                        Logger.log(3, ex.ToString());
                                        Logger.log(2, ex.StackTrace);
                                        throw new CustomException("Database Load");
                                    }
                                }
                                else
                                {
                                    // Offline, each statement goes through ManualWrite, which
                                    // skips empty ones.
                                    ManualWrite(strResourceName, strAccountName, strAttributes, twManualFile, strCommands[j1]);
                                }
                            }
                        }
                    }

                    if (strAction[2].Equals("Delete"))
                    {
                        Logger.log(3, "Database Load " + strResourceName + " delete " + strAccountName);
                        try
                        {
                            if (sAction.Equals("undo"))
                            {
                            }
                            else
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.log(1, "Error: Database Load Delete " + ex.Message + " for " + strAccountName);
                            Logger.log(2, ex.ToString());
                            Logger.log(3, ex.StackTrace);
                        }
                    }
                }
            }
            else if (_stType.Equals("oracle", StringComparison.OrdinalIgnoreCase))
            {
                // All Oracle actions share the one connection opened here.
                if (online)
                {
                    connection = new OracleConnection(strConn);
                    connection.Open();
                    Logger.log(5, "Database Load connect " + connection.State);
                }

                for (int j = 0; j < arrAction.Count; j++)
                {
                    // Eight slots: a Create uses slots 0 and 1, and an Update reuses slot 0 for
                    // each attribute.
                    string[] strCommands = new string[8];
                    strAction = arrAction[j].ToString().Split(Transaction.delim1, StringSplitOptions.None);

                    string strResourceName = Transaction.GetResourceName(arrAction[j].ToString());
                    string strAccountName = Transaction.GetObjectName(arrAction[j].ToString());

                    if (strAction[2].Equals("Create"))
                    {
                        if (sAction.Equals("undo"))
                        {
                            // Undo of a Create drops the user. The live call has no catch of its
                            // own, so a failure leaves Load as the driver's exception.
                            strCommands[0] = "drop user " + Transaction.GetObjectName(arrAction[j].ToString());
                            if (online)
                            {
                                Logger.log(1, "Database Load " + strResourceName + " Create Undo " + strAccountName);
                                OracleCommand dbcommand = new OracleCommand(strCommands[0], connection);
                                int dbupdate = dbcommand.ExecuteNonQuery();
                                Logger.log(3, "Database Load Create undo " + strCommands[0] + " rows affected = " + dbupdate);

                                Transaction.Audit("Database Load " + strResourceName + "  Create " + sAction + " " + strAccountName + " => " + strCommands[0]);
                            }
                            else
                            {
                                try
                                {
                                    twManualFile.WriteLine(strCommands[0] + ";");
                                }
                                catch (Exception ex)
                                {
                                    Logger.log(1, "Error: Database Load " + strResourceName + " failed to undo " + strAccountName);
                                    Logger.log(3, ex.ToString());
                                    Logger.log(2, ex.StackTrace);
                                }
                            }
                        }
                        else
                        {
                            strAttributes = strAction[3];
                            strPasswd = Adapters.PasswdGen(Transaction.GetValueFromAttributes(strAttributes, "passwdTemplate"));
                            strCommands[0] = "create user " + Transaction.GetObjectName(arrAction[j].ToString()) + " identified by " + strPasswd;

                            strTokens = strAttributes.Split(Transaction.delim2, StringSplitOptions.None);

                            Logger.log(3, "Database Load Create " + strAttributes);
                            string strDefaultRoles = "";
                            for (int x = 0; x < strTokens.Length; x++)
                            {
                                string sAttribute = strTokens[x].Substring(0, strTokens[x].IndexOf('='));
                                string sValue = strTokens[x].Substring(strTokens[x].IndexOf('=') + 1);
                                if (sAttribute.Equals("memberAdd"))
                                {
                                    // Only the last memberAdd token is kept. For example, roles a
                                    // and b become ",a,b", so the grant reads "grant create
                                    // session,a,b to X".
                                    strDefaultRoles = "," + sValue.Replace(Transaction.delimList[0], ",");
                                }
                            }
                            strCommands[1] = "grant create session" + strDefaultRoles + " to " + Transaction.GetObjectName(arrAction[j].ToString());
                            if (online)
                            {
                                // A failed Oracle create is logged and the loop moves on to the
                                // next action, and nothing is added to the returned audit list.
                                try
                                {
                                    // The user is created before the grant runs, because the grant
                                    // needs the user to exist.
                                    OracleCommand dbcommand = new OracleCommand(strCommands[0], connection);
                                    Logger.log(1, "Database Load " + strResourceName + " Create " + strAccountName);
                                    int dbupdate = dbcommand.ExecuteNonQuery();
                                    Logger.log(3, "Database Load Create do " + Masked(strCommands[0], strPasswd) + " rows affected = " + dbupdate);
                                    dbcommand = new OracleCommand(strCommands[1], connection);
                                    dbupdate = dbcommand.ExecuteNonQuery();

                                    oMess.CreateMessage(arrAction[j].ToString() + Transaction.delim2[0] + "passwd=" + strPasswd, "", Transaction.GetValueFromAction(arrAction[j].ToString(), sManagerMailAttribute));

                                    Transaction.Audit("Database Load " + stProperties.stName + "  Create " + sAction + " " + strAccountName + " => " + Masked(strCommands[0], strPasswd));
                                    Transaction.Audit("Database Load " + stProperties.stName + "  Create " + sAction + " " + strAccountName + " => " + strCommands[1]);
                                }
                                catch (Exception ex)
                                {
                                    Logger.log(1, "Error: Database Load " + strResourceName + " " + strAccount[0] + " Create " + ex.Message);
                                    Logger.log(3, ex.ToString());
                                    Logger.log(3, ex.StackTrace);
                                }
                            }
                            else
                            {
                                try
                                {
                                    twManualFile.WriteLine(strCommands[0] + ";");
                                    twManualFile.WriteLine(strCommands[1] + ";");
                                }
                                catch (Exception ex)
                                {
                                    Logger.log(1, "Error: Database Load " + strResourceName + " Create " + ex.Message + " for " + strAccountName);
                                    Logger.log(3, ex.ToString());
                                    Logger.log(3, ex.StackTrace);
                                }
                            }
                        }
                    }
                    if (strAction[2].Equals("Update"))
                    {
                        if (sAction.Equals("undo"))
                        {
                            strAttributes = strAction[3];

                            if (strAction[4].Contains("accountName="))
                            {
                                strAccountName = Transaction.GetValueFromAttributes(strAction[4], "accountName");
                            }
                        }
                        else
                        {
                            strAttributes = strAction[4];
                        }

                        if (!strAttributes.Equals(""))
                        {
                            strTokens = strAttributes.Split(Transaction.delim2, StringSplitOptions.None);

                            // Each attribute runs as soon as its statement is built. active locks
                            // or unlocks the account, memberAdd grants all listed roles in one
                            // statement, and memberDel revokes them in one statement.
                            for (int x = 0; x < strTokens.Length; x++)
                            {
                                string sAttribute = strTokens[x].Substring(0, strTokens[x].IndexOf('='));
                                string sValue = strTokens[x].Substring(strTokens[x].IndexOf('=') + 1);

                                switch (sAttribute)
                                {
                                    case "active":
                                        if (sValue.Equals("Y", StringComparison.OrdinalIgnoreCase))
                                            strCommands[0] = "alter user " + strAccountName + " account unlock";
                                        else
                                            strCommands[0] = "alter user " + strAccountName + " account lock";
                                        break;

                                    case "memberAdd":
                                        string memberAdd = sValue.Replace(Transaction.delimList[0], ",");
                                        Logger.log(3, "Database Load memberAdd User " + strAccountName + " Roles " + memberAdd);
                                        strCommands[0] = "grant " + memberAdd + " to " + strAccountName;
                                        break;

                                    case "memberDel":
                                        string memberDel = sValue.Replace(Transaction.delimList[0], ",");
                                        Logger.log(3, "Database Load memberAdd User " + strAccountName + " Roles " + memberDel);
                                        strCommands[0] = "revoke " + memberDel + " from " + strAccountName;
                                        break;

                                    default:
                                        // continue moves on to the next token, so unknown
                                        // attributes produce no statement.
                                        continue;
                                }
                                // Live Oracle updates have no catch here, so a failing statement
                                // leaves Load with the driver's exception.
                                if (online)
                                {
                                    OracleCommand dbcommand = new OracleCommand(strCommands[0], connection);
                                    int dbupdate = dbcommand.ExecuteNonQuery();
                                    Logger.log(1, "Database Load " + strResourceName + " update " + sAction + " " + strAccountName + " => " + sAttribute + "=" + sValue);
                                    Logger.log(3, "Database Load Update " + sAction + " " + strCommands[0] + " rows affected = " + dbupdate);
                                    Transaction.Audit("Database Load " + stProperties.stName + "  Update " + sAction + " " + strAccountName + " => " + strCommands[0]);
                                }
                                else
                                {
                                    ManualWrite(strResourceName, strAccountName, strAttributes, twManualFile, strCommands[0]);
                                }
                            }
                        }
                    }
                    if (strAction[2].Equals("Delete"))
                    {
                        Logger.log(3, "Database Load " + strResourceName + " delete " + strAccountName);
                        try
                        {
                            if (sAction.Equals("undo"))
                            {
                            }
                            else
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.log(1, "Error: Database Load Delete " + ex.Message + " for " + strAccountName);
                            Logger.log(2, ex.ToString());
                            Logger.log(3, ex.StackTrace);
                        }
                    }
                }
            }
            else
            {
                Logger.log(1, "Error: Database Load unknown Database Type = " + _stType);
                throw new CustomException("Database Extract");
            }

            // The script file is written out and closed only after every action has been handled.
            if (!online)
                twManualFile.Close();

            return arrAudit;
        }

        /// <summary>
        /// The command as the log and audit lines show it: the generated password masked.
        /// </summary>
        private static string Masked(string strCommand, string strPasswd)
        {
            // Replaces every occurrence of the password. An empty or null password returns the
            // command unchanged, since String.Replace throws on an empty search string.
            return string.IsNullOrEmpty(strPasswd) ? strCommand : strCommand.Replace(strPasswd, "********");
        }

        private static void ManualWrite(string strResourceName, string strAccount, string strAction, TextWriter twManualFile, string strCommandLine)
        {
            // Null or empty statements are skipped. Write errors are logged but not rethrown, so
            // one bad line does not stop the rest of the script.
            if (!string.IsNullOrEmpty(strCommandLine))
            {
                try
                {
                    twManualFile.WriteLine(strCommandLine + ";");
                }
                catch (Exception ex)
                {
                    Logger.log(1, "Error: Database Load " + strResourceName + " Update of " + strAccount + " Failed: " + ex.Message + " for " + strAccount);
                    Logger.log(2, ex.StackTrace);
                }
            }
        }

        public AdapterPropertyValues PropertyInit()
        {
            // Starts from the shared adapter defaults and then overrides the database-specific
            // ones; the default type is oracle.
            AdapterPropertyValues pPropertyValues = new AdapterPropertyValues();
            pPropertyValues = Adapters.PropertyInit(pPropertyValues);
            pPropertyValues.stExtractMode = "single";
            pPropertyValues.stFilterValueDelim = ":";
            pPropertyValues.stPasswordTemplate = "CvcnCvcc";
            pPropertyValues.stRandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            pPropertyValues.stRoleDelay = "7";
            pPropertyValues.stRoleMode = "loose";
            pPropertyValues.stType = "oracle";
            return pPropertyValues;
        }

        public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
        {
            // Common adapter properties are read first. For adapters whose name contains
            // "identity", the account container comes from the adapter name plus AccountContainer
            // plus iProperty, defaulting to sys.dba_users. For databaseidentity exactly, in any
            // case, it is then replaced by the SelectFrom property, which defaults to "initial".
            stProperties = Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
            if (sAdapter.ToLower().Contains("identity"))
            {
                stProperties.stAccountContainer = CALLABEXProperties.PropertyValue(sPropertyFile, sAdapter + "AccountContainer" + iProperty, "sys.dba_users");
                if (sAdapter.Equals("databaseidentity", StringComparison.OrdinalIgnoreCase))
                {
                    stProperties.stAccountContainer = CALLABEXProperties.PropertyValue(sPropertyFile, sAdapter + "SelectFrom" + iProperty, "initial");
                }
            }
            return stProperties;
        }
    }
}
