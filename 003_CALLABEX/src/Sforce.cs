/*
 * Copies user accounts between Salesforce and a staging DataTable in both directions, using the
 * SforceService SOAP client. Extract reads the column mapping through Schema.ReadSchema, logs in,
 * and builds a SELECT from the mapped User fields. It then pages through the results with queryAll
 * and queryMore and fills one row per user through ExtractAttribute. After the last page,
 * UpdateMetaverseIds replaces user ids with user names, using the id-to-name table that
 * ExtractAttribute filled, so it must run only after every page has been read. Load replays a list
 * of delimited Create, Update and Delete actions, and LoadAttribute parses the name=value pairs of
 * each action onto a User before it is sent.
 */
using System;
using System.Collections;
using System.Data;
using WebServices;

namespace CALLABEX
{
    /// <summary>
    /// One instance keeps the mapping tables, the schema and the id-to-name table between calls, so
    /// Extract, ExtractAttribute and UpdateMetaverseIds work on the same shared state.
    /// </summary>
    public class Sforce
    {
        /// <summary>
        /// Written to the log at the start of each Extract.
        /// </summary>
        public string strVersion = "1.4.11";
        /// <summary>
        /// Passed to Transforms.Transform for every column that has an evaluate rule; nothing in
        /// this class adds entries to it.
        /// </summary>
        public Hashtable htLookupValues = new Hashtable();

        /// <summary>
        /// In the code the keys are the DataTable column names that ExtractAttribute writes, and
        /// each value is the User field feeding that column, or empty when the column has no source
        /// field.
        /// </summary>
        public Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);   // Metaverse attribute name <-> staging table column name
        /// <summary>
        /// Its keys become the field list of Extract's SELECT, and ExtractAttribute reads a mapped
        /// field only when that field is a key here.
        /// </summary>
        public Hashtable htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);   // staging table column name <-> Metaverse attribute name
        /// <summary>
        /// Extract replaces both lists with the schema's lists; LoadAttribute skips any column
        /// named in alNoSync.
        /// </summary>
        public ArrayList alDelta = new ArrayList();
        public ArrayList alNoSync = new ArrayList();
        public ArrayList alUnique = new ArrayList();

        /// <summary>
        /// Maps each extracted user Id to that user's Name. ExtractAttribute fills it and
        /// UpdateMetaverseIds reads it; no code here clears it.
        /// </summary>
        public Hashtable htIds = new Hashtable();
        public Hashtable htNames = new Hashtable();

        /// <summary>
        /// Filled by ReadSchema in Extract and Load; it also supplies the evaluate, concatenation
        /// and unique-attribute tables used for each row.
        /// </summary>
        public Schema oSchema = new Schema();
        /// <summary>
        /// These three values are copied from oSchema in Extract.
        /// </summary>
        public string strAccountName { get; set; }
        public string strDisplayName { get; set; }
        public string strJoin { get; set; }

        /// <summary>
        /// Every failure in this class is logged first and then rethrown as this type with a short
        /// context message, so callers see a single exception type.
        /// </summary>
        class CustomException : Exception
        {
            public CustomException(string message) : base(message) { }
        }


        /// <summary>
        /// Makes a value safe to place inside a single-quoted SOQL string literal; null becomes an
        /// empty literal.
        /// </summary>
        private static string EscapeSoql(string sValue)
        {
            if (sValue == null)
            {
                return "";
            }
            // Backslashes are doubled before quotes are escaped; the other order would double the
            // backslash just added in front of each quote. A value with one apostrophe, such as
            // O'Brien, becomes O\'Brien.
            return sValue.Replace("\\", "\\\\").Replace("'", "\\'");
        }


        /// <summary>
        /// Fills dt with one row per kept Salesforce user and returns how many rows were added.
        /// htUniqueAttributes is replaced by the schema's table, and htUniqueValues is passed on to
        /// the unique check for each row. Every failure comes back as a CustomException.
        /// </summary>
        public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
        {

            // Counts only the rows that ExtractAttribute accepted, not every record the query
            // returned.
            int iProcessed = 0;
            int iReturn, iPageSize;

            string sSearchAttributes = "SELECT ";

            string sAdminAccount = stProperties.stAdminAccount;
            string sSchema = stProperties.stSchema;
            string sMode = stProperties.stExtractMode;


            Logger.log(2, "Sforce Version: " + strVersion);

            // Both indexes are emptied before ReadSchema fills them, so mappings from an earlier
            // run on this instance do not carry over.
            htMetaIndex.Clear();
            htStagingIndex.Clear();

            try
            {
                // dt is passed by ref, so a table created here reaches the caller.
                if (dt == null)
                {
                    dt = new DataTable();
                }

                // Fills both indexes, and the schema settings copied on the next lines come from
                // this same call.
                iReturn = oSchema.ReadSchema(sSchema, sMode, htStagingIndex, htMetaIndex);
                htUniqueAttributes = oSchema.htUniqueAttributes;
                strAccountName = oSchema.strAccountName;
                strJoin = oSchema.strJoin;
                strDisplayName = oSchema.strDisplayName;
                alNoSync = oSchema.alNoSync;
                alDelta = oSchema.alDelta;

                // A page size that is not a number throws a FormatException here, which the outer
                // catch turns into a CustomException.
                iPageSize = int.Parse(stProperties.stPageSize);
                // Runs before the first dt.NewRow, because ExtractAttribute writes a cell for
                // every htMetaIndex key into each new row.
                Adapters.InitializeMeta(dt, htMetaIndex);

                SforceService oSforce = new SforceService();

                try
                {

                    Logger.log(3, "SForce Extract Sforce URL = " + oSforce.Url);
                    // Login to Sforce
                    LoginResult lr = oSforce.login(sAdminAccount, stProperties.stPasswd);

                    // set the server URL that was given back from the login call and the sessionId 
                    string strEndpointURI = oSforce.Url;

                    // Later calls must go to the server URL that login returned and carry its
                    // session id; the first SOAP endpoint is used only for login.
                    oSforce.Url = lr.serverUrl;

                    oSforce.SessionHeaderValue = new SessionHeader();
                    oSforce.SessionHeaderValue.sessionId = lr.sessionId;


                }
                catch (System.Exception e)
                {
                    // A login failure is rethrown here, caught by the outer catch, logged a second
                    // time and rethrown again.
                    Logger.log(1, "Error: Sforce Extract  " + e.GetType());
                    Logger.log(1, "Error: Sforce Extract Sforce Login Exception " + e.Message);
                    Logger.log(2, e.StackTrace);
                    throw new CustomException("Sforce Extract");
                }


                // Only select sforce attributes mapped to the staging table
                foreach (DictionaryEntry entry in htStagingIndex)
                {
                    // IsFrozen is left out of the User query because ExtractAttribute reads it per
                    // user from UserLogin.
                    if (!entry.Key.ToString().Equals("IsFrozen", System.StringComparison.OrdinalIgnoreCase))
                    {
                        Logger.log(3, "Sforce Extract Search attributes " + entry.Key.ToString());
                        sSearchAttributes = sSearchAttributes + entry.Key.ToString() + ",";
                    }
                }


                // IsActive is always selected, so ExtractAttribute can drop inactive users when
                // the staging table does not map IsActive.
                if (!htStagingIndex.Contains("IsActive"))
                {
                    sSearchAttributes = sSearchAttributes + "IsActive,";
                }


                // At least one field always ends in a comma (IsActive when nothing else
                // qualifies), so this cut always removes a comma. Keys Email and Id, for example,
                // give "SELECT Email,Id,IsActive FROM User".
                sSearchAttributes = sSearchAttributes.Substring(0, sSearchAttributes.Length - 1) + " FROM User";
                Logger.log(3, "Sforce Extract Search attributes " + sSearchAttributes);

                QueryOptions query_options = new QueryOptions();
                // The page size set by PropertyInit (500 by default) becomes the number of records
                // returned per call.
                query_options.batchSize = iPageSize;
                query_options.batchSizeSpecified = true;
                oSforce.QueryOptionsValue = query_options;
                try
                {
                    // queryAll also returns deleted and archived records, not only current ones.
                    QueryResult qr = oSforce.queryAll(sSearchAttributes);

                    // An empty result counts as a failure: the throw below is caught by the catch
                    // after it and rethrown.
                    if (qr.size > 0)
                    {
                        Console.Write(".");
                        Logger.log(3, "Sforce Extract query " + iPageSize + " returned " + qr.size + " users");

                        bool bDone = false;

                        // Each pass handles one page; queryMore fetches the next page with the
                        // locator from the previous page until the server reports done.
                        while (!bDone)
                        {
                            sObject[] records = qr.records;

                            for (int i = 0; i < records.Length; ++i)
                            {
                                DataRow adRow = dt.NewRow();

                                // The query reads FROM User, so every record is cast to User. A
                                // row is added only when ExtractAttribute accepts the user.
                                if (ExtractAttribute(stProperties, (User)records[i], oSforce, ref adRow, ref htUniqueValues))
                                {
                                    dt.Rows.Add(adRow);
                                    iProcessed += 1;
                                }
                            }
                            if (qr.done)
                            {
                                bDone = true;
                            }
                            else
                            {
                                // Each further page prints another progress dot.
                                qr = oSforce.queryMore(qr.queryLocator);
                                Console.Write(".");
                            }
                        }

                        Console.WriteLine("");

                        // Runs after all pages because it can resolve an id only if that user's
                        // row has already put it into htIds.
                        UpdateMetaverseIds(dt);
                    }
                    else
                    {
                        Logger.log(1, "Sforce Extract No records found");
                        throw new CustomException("Sforce Extract");
                    }
                }
                catch (System.Exception e)
                {
                    Logger.log(1, "Error: Sforce Extract Exception " + e.Message);
                    Logger.log(2, e.StackTrace);
                    throw new CustomException("Sforce Extract");
                }

                // Reached only after the whole query block has finished, because every failure
                // above throws.
                oSforce.logout();
                oSforce.Dispose();

            }
            catch (System.Exception e)
            {
                // Also catches the CustomExceptions thrown by the inner blocks, so those failures
                // are logged once more and rethrown with the same message.
                Logger.log(1, "Sforce Extract Error: " + e.GetType());
                Logger.log(1, "Sforce Extract Error: " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("Sforce Extract");
            }


            return iProcessed;

        }


        /// <summary>
        /// Writes one cell into dr for each htMetaIndex column and returns false when the user
        /// should be skipped. A user is skipped by the filter attribute, or for being inactive when
        /// IsActive is not mapped. It also records the user's Id and Name for UpdateMetaverseIds.
        /// </summary>
        public bool ExtractAttribute(AdapterPropertyValues stProperties, User user, SforceService oSforce, ref DataRow dr, ref Hashtable htUniqueValues)
        {

            bool bReturn = true;

            string sStrAttributes = "";
            string sMetaAttr = "";
            string sAttrValue = "";
            string sSearchUserId;

            // This adapter name becomes the value of the 'resource' column.
            string sAccountName = stProperties.stName;
            string sFilterAttribute = stProperties.stFilterAttribute;
            string sFilterValue = stProperties.stFilterValue;



            sSearchUserId = user.Id;
            // A null or already-seen Id is only logged. The first Name recorded for an Id is the
            // one UpdateMetaverseIds will use.
            if ((sSearchUserId != null) && (!htIds.Contains(sSearchUserId)))
            {
                htIds.Add(sSearchUserId, user.Name);
                Logger.log(5, "Sforce ExtractAttribute add " + sSearchUserId + " " + user.Name);
            }
            else
            {
                Logger.log(4, "Warning: Sforce ExtractAttribute found duplicate or blank User ID " + sSearchUserId);
            }


            foreach (DictionaryEntry entry in htMetaIndex)
            {

                sStrAttributes = entry.Key.ToString();
                sMetaAttr = htMetaIndex[sStrAttributes].ToString();

                sAttrValue = "";
                // An empty mapping means the column has no Salesforce source. Only the exactly
                // named 'resource' column gets a value; every other such column is written as an
                // empty string.
                if (sMetaAttr == "")
                {
                    // Attribute cannot be mapped from Sforce
                    Logger.log(3, "Sforce ExtractAttribute Singleton Attribute " + sStrAttributes);
                    if (sStrAttributes.Equals("resource"))
                    {
                        sAttrValue = sAccountName;
                    }
                }
                else
                {
                    // A field that is mapped but not selected in Extract's query is not read, and
                    // the column stays empty.
                    if (!htStagingIndex.Contains(sMetaAttr))
                    {
                        Logger.log(1, "Error: Sforce ExtractAttribute Metaverse Attribute " + sStrAttributes + " maps from " + sMetaAttr + " not in Staging");
                    }
                    else
                    {
                        // The switch compares field names exactly, including case, even though the
                        // indexes ignore case.
                        switch (sMetaAttr)
                        {


                            case "Alias":
                                sAttrValue = user.Alias;
                                break;

                            case "City":
                                sAttrValue = user.City;
                                break;

                            case "CommunityNickname":
                                sAttrValue = user.CommunityNickname;
                                break;

                            case "CompanyName":
                                sAttrValue = user.CompanyName;
                                break;

                            case "Country":
                                sAttrValue = user.Country;
                                break;

                            case "CreatedById":
                                // The value is assigned only when CreatedById is set, so an
                                // empty id leaves the column empty.
                                if (!String.IsNullOrEmpty(user.CreatedById))
                                {
                                    sAttrValue = user.CreatedById;
                                }
                                break;

                            case "CreatedDate":
                                // No format is given, so the current culture's default format is
                                // used, unlike the fixed day/month/year format of the two login
                                // and password dates below.
                                sAttrValue = user.CreatedDate.ToString();
                                break;


                            case "Department":
                                sAttrValue = user.Department;
                                break;

                            case "Division":
                                sAttrValue = user.Division;
                                break;

                            case "Email":
                                sAttrValue = user.Email;
                                break;

                            case "EmailEncodingKey":
                                sAttrValue = user.EmailEncodingKey;
                                break;

                            case "EmployeeNumber":
                                sAttrValue = user.EmployeeNumber;
                                break;

                            case "Extension":
                                sAttrValue = user.Extension;
                                break;

                            case "Fax":
                                sAttrValue = user.Fax;
                                break;

                            case "FirstName":
                                sAttrValue = user.FirstName;
                                break;

                            case "Id":
                                sAttrValue = user.Id;
                                break;

                            case "IsActive":
                                // Any value whose text is not "False" counts as active and gives
                                // "Y"; an inactive user gives "N".
                                sAttrValue = "Y";
                                if (user.IsActive.ToString().Equals("False"))
                                {
                                    sAttrValue = "N";
                                }
                                break;

                            case "IsFrozen":
                                // Costs one extra query per extracted user whenever IsFrozen is
                                // mapped.
                                string sSearchUserLogin = @"Select IsFrozen from UserLogin where UserId = '" + EscapeSoql(user.Id) + "'";
                                try
                                {

                                    QueryResult querySearch = oSforce.query(sSearchUserLogin);

                                    // Exactly one UserLogin record is required. Zero or several
                                    // throw, the throw is caught just below and rethrown, and the
                                    // whole Extract stops.
                                    if (querySearch.size == 1)
                                    {
                                        UserLogin UserLogin = (UserLogin)querySearch.records[0];
                                        // The value is inverted to fit the IsActive style: a
                                        // frozen login gives "N" and an unfrozen one gives "Y".
                                        sAttrValue = UserLogin.IsFrozen.Value ? "N" : "Y";
                                    }
                                    else
                                    {
                                        Logger.log(1, "Error: Sforce ExtractAttribute UserLogin expected 1 found " + querySearch.size + " users");
                                        throw new CustomException("Sforce ExtractAttribute ");
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    Logger.log(1, "Error: Sforce ExtractAttribute UserLogin " + e.Message);
                                    Logger.log(2, e.StackTrace);
                                    throw new CustomException("Sforce ExtractAttribute ");
                                }
                                break;

                            case "LanguageLocaleKey":
                                sAttrValue = user.LanguageLocaleKey;
                                break;

                            case "LastLoginDate":
                                // A value whose text is empty is skipped, and the column stays
                                // empty.
                                if (user.LastLoginDate.ToString().Length > 0)
                                {
                                    DateTime d2 = (DateTime)user.LastLoginDate;
                                    // The format is two-digit day, two-digit month and four-digit
                                    // year, separated by slashes.
                                    sAttrValue = d2.ToString(@"dd/MM/yyyy");
                                }
                                break;


                            case "LastName":
                                sAttrValue = user.LastName;
                                break;

                            case "LastPasswordChangeDate":
                                if (user.LastPasswordChangeDate.ToString().Length > 0)
                                {
                                    DateTime d2 = (DateTime)user.LastPasswordChangeDate;
                                    sAttrValue = d2.ToString(@"dd/MM/yyyy");
                                }
                                break;

                            case "LocaleSidKey":
                                sAttrValue = user.LocaleSidKey;
                                break;

                            case "ManagerId":
                                // An empty or null ManagerId is written as an empty string. A
                                // non-empty one is replaced with the manager's Name later by
                                // UpdateMetaverseIds.
                                sAttrValue = "";
                                if (!String.IsNullOrEmpty(user.ManagerId))
                                {
                                    sAttrValue = user.ManagerId;
                                }
                                break;

                            case "MobilePhone":
                                sAttrValue = user.MobilePhone;
                                break;

                            case "Name":
                                sAttrValue = user.Name;
                                break;

                            case "Phone":
                                sAttrValue = user.Phone;
                                break;

                            case "PostalCode":
                                sAttrValue = user.PostalCode;
                                break;

                            case "ProfileId":
                                sAttrValue = user.ProfileId;
                                break;

                            case "State":
                                sAttrValue = user.State;
                                break;

                            case "Street":
                                sAttrValue = user.Street;
                                break;

                            // The case label uses a lowercase k, so only a mapping spelled exactly
                            // TimeZoneSidkey reaches this case; any other spelling falls to
                            // default.
                            case "TimeZoneSidkey":
                                sAttrValue = user.TimeZoneSidKey;
                                break;

                            case "Title":
                                sAttrValue = user.Title;
                                break;

                            case "Username":
                                sAttrValue = user.Username;
                                break;

                            case "UserType":
                                sAttrValue = user.UserType;
                                break;

                            default:
                                // An unlisted field is only logged, and the column gets an empty
                                // string.
                                Logger.log(2, "Sforce ExtractAttribute " + sMetaAttr + " not mapped");
                                break;

                        }

                        // Check if attribute requires post processing
                        if (oSchema.htEvaluate.Contains(sStrAttributes))
                        {
                            sAttrValue = Transforms.Transform(oSchema.htEvaluate, sStrAttributes, sAttrValue, htLookupValues, Transaction.delimList[0]);
                            Logger.log(4, "Sforce ExtractAttribute Evaluate " + sMetaAttr + " ->" + sStrAttributes + " value =" + sAttrValue);
                        }
                    }
                }

                Logger.log(5, "Sforce ExtractAttribute " + sStrAttributes + " Value " + sAttrValue);
                // Every htMetaIndex column is written, even when the value is empty, so no cell in
                // the row is left unset.
                dr[sStrAttributes] = sAttrValue;

                // The filter result replaces bReturn. Only the column named as the filter
                // attribute (ignoring case) is checked.
                if (sStrAttributes.Equals(sFilterAttribute, StringComparison.OrdinalIgnoreCase))
                {
                    bReturn = Adapters.ExtractAttributeFilter(stProperties, sStrAttributes, sAttrValue);
                }


                // This check runs again on every column and after the filter, so an inactive user
                // always ends up skipped when IsActive is not mapped.
                if (!htStagingIndex.Contains("IsActive"))
                {
                    if (user.IsActive.ToString().Equals("False"))
                    {
                        bReturn = false;
                    }
                }
            }

            // Runs after every cell is written, because concatenated columns are built from the
            // other cells of the row.
            Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);

            // Runs for every row, whether it is kept or skipped.
            Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);


            if (bReturn)
            {
                Logger.log(4, "Sforce ExtractAttribute " + user.Username + " Added");
            }
            else
            {
                Logger.log(4, "Sforce ExtractAttribute " + user.Username + " ........ skipped");
            }

            Logger.log(4, "");
            return bReturn;
        }

        /// <summary>
        /// Parses a line of name=value pairs and sets the matching User fields. For most fields an
        /// empty value adds the field name to fieldsToNull so the server clears it. IsFrozen and
        /// ManagerId need their own queries. It returns 0 or throws a CustomException.
        /// </summary>
        public int LoadAttribute(User user, string sUserLine, SforceService oSforce)
        {

            string sMetaAttr;
            string sStrAttributes;
            string sOneMetaValue;
            string sValue = "";
            // Collects the names of fields to clear; i counts how many have been stored.
            string[] smultivalue = new string[32];
            int i = 0;

            // A separator is added to the end so the last pair is found just like the others; the
            // loop ends once the line has been used up.
            sUserLine = sUserLine + Transaction.delim2[0];

            while (sUserLine.Length > 0)
            {

                // Takes the text up to the next separator as one pair, for example "city=Leeds". A
                // pair without '=' makes the Substring below throw, and that exception reaches the
                // caller unwrapped.
                sOneMetaValue = sUserLine.Substring(0, sUserLine.IndexOf(Transaction.delim2[0]));
                sStrAttributes = sOneMetaValue.Substring(0, sOneMetaValue.IndexOf('='));
                sMetaAttr = "";
                // Everything after the first '=' is the value, so a value may itself contain '='.
                sValue = sOneMetaValue.Substring(sOneMetaValue.IndexOf('=') + 1);

                // The pair is removed before the checks below, which keeps the loop moving when a
                // later check skips the pair. The code steps one character past the separator.
                sUserLine = sUserLine.Substring(sUserLine.IndexOf(Transaction.delim2[0]) + 1);

                if (htMetaIndex.ContainsKey(sStrAttributes))
                {
                    sMetaAttr = htMetaIndex[sStrAttributes].ToString();
                    Logger.log(3, "Sforce LoadAttribute " + sMetaAttr + " = " + sValue);
                }
                else
                {
                    // An unmapped passwdTemplate pair is ignored quietly; any other unmapped name
                    // is logged as an error.
                    if (!sStrAttributes.Equals("passwdTemplate", StringComparison.OrdinalIgnoreCase))
                    {
                        // Meta-attributes in Transformation Rules sometimes ignored
                        Logger.log(1, "Error: Sforce LoadAttribute schema does not contain " + sStrAttributes);
                    }
                }


                // Don't sync attributes w/ cross-resource refs (These will be updated from the master resource.)
                if (alNoSync.Contains(sStrAttributes))
                {
                    // The pair has already been removed above, so this goes straight on to the
                    // next pair.
                    continue;
                }

                if (sMetaAttr.Equals(""))
                {
                    continue;
                }


                try
                {
                    switch (sMetaAttr)
                    {
                        // In this case and the similar cases below, an empty value puts the field
                        // on the clear list instead of setting an empty string.
                        case "Alias":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Alias = sValue;
                            }
                            break;

                        case "City":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.City = sValue;
                            }
                            break;

                        case "CommunityNickname":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.CommunityNickname = sValue;
                            }
                            break;

                        case "CompanyName":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.CompanyName = sValue;
                            }
                            break;

                        case "Country":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Country = sValue;
                            }
                            break;

                        case "Department":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Department = sValue;
                            }
                            break;

                        case "Division":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Division = sValue;
                            }
                            break;

                        case "Email":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Email = sValue;
                            }
                            break;

                        case "EmailEncodingKey":
                            // EmailEncodingKey, LanguageLocaleKey, LocaleSidKey and TimeZoneSidkey
                            // ignore an empty value and keep whatever the User already holds, such
                            // as Load's create defaults.
                            if (sValue.Length == 0)
                            {
                            }
                            else
                            {
                                user.EmailEncodingKey = sValue;
                            }
                            break;

                        case "EmployeeNumber":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.EmployeeNumber = sValue;
                            }
                            break;

                        case "Extension":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Extension = sValue;
                            }
                            break;

                        case "Fax":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Fax = sValue;
                            }
                            break;

                        case "FirstName":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.FirstName = sValue;
                            }
                            break;

                        case "IsFrozen":

                            // Uses user.Id, which Load sets from the queried record on the update
                            // path before calling this method.
                            string sSearchUserLogin = @"Select IsFrozen, Id from UserLogin where UserId = '" + EscapeSoql(user.Id) + "'";
                            try
                            {

                                QueryResult querySearch = oSforce.query(sSearchUserLogin);

                                if (querySearch.size == 1)
                                {
                                    UserLogin[] aUpdate = new UserLogin[2];

                                    UserLogin UserLogin = (UserLogin)querySearch.records[0];
                                    // Only "Y" unfreezes the login; any other value, including
                                    // empty, freezes it. This is the reverse of what Extract
                                    // produces.
                                    if (sValue.Equals("Y"))
                                    {
                                        UserLogin.IsFrozen = false;
                                    }
                                    else
                                    {
                                        UserLogin.IsFrozen = true;
                                    }
                                    aUpdate[0] = UserLogin;
                                    // The UserLogin change is saved at once with its own update
                                    // call, separately from the User that Load saves later.
                                    SaveResult[] sr = oSforce.update(aUpdate);
                                    if (!sr[0].success)
                                    {
                                        Logger.log(1, "Error: Sforce LoadAttribute " + user.Username + " UserLogin Freeze " + sr[0].errors[0].message);
                                    }

                                }
                                else
                                {
                                    Logger.log(2, "Sforce LoadAttribute failed to find " + user.Name + "  Id " + user.Id);
                                }
                            }
                            catch (System.Exception e)
                            {
                                Logger.log(1, "Error: Sforce LoadAttribute UserLogin " + e.Message);
                                Logger.log(2, e.StackTrace);
                            }
                            break;

                        case "LanguageLocaleKey":
                            if (sValue.Length == 0)
                            {
                            }
                            else
                            {
                                user.LanguageLocaleKey = sValue;
                            }
                            break;

                        case "LastName":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.LastName = sValue;
                            }
                            break;

                        case "LocaleSidKey":
                            if (sValue.Length == 0)
                            {
                            }
                            else
                            {
                                user.LocaleSidKey = sValue;
                            }
                            break;

                        case "ManagerId":

                            // An empty value sets ManagerId to a single space rather than putting
                            // it on the clear list.
                            if (String.IsNullOrEmpty(sValue))
                            {
                                user.ManagerId = " ";
                                Console.WriteLine("Clear ManagerId");
                            }
                            else
                            {
                                // The manager is found by exact Name, the same form
                                // UpdateMetaverseIds writes on extract.
                                string strQuery = @"Select Id from User where Name = '" + EscapeSoql(sValue) + "'";


                                try
                                {

                                    QueryResult querySearch = oSforce.query(strQuery);

                                    // With zero or several matches, ManagerId is left unchanged
                                    // and nothing is logged.
                                    if (querySearch.size == 1)
                                    {
                                        User UserFound = (User)querySearch.records[0];
                                        user.ManagerId = UserFound.Id;
                                    }
                                }
                                catch (System.Exception e)
                                {
                                    Logger.log(1, "Error: Sforce LoadAttribute ManagerId " + e.Message);
                                    Logger.log(2, "Sforce LoadAttribute " + strQuery);
                                    Logger.log(2, e.StackTrace);
                                }
                            }

                            break;

                        case "MobilePhone":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.MobilePhone = sValue;
                            }
                            break;


                        case "Name":
                            // Read-Only attribute
                            break;

                        case "Phone":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Phone = sValue;
                            }
                            break;

                        case "PostalCode":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.PostalCode = sValue;
                            }
                            break;

                        case "State":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.State = sValue;
                            }
                            break;

                        case "Street":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Street = sValue;
                            }
                            break;

                        case "TimeZoneSidkey":
                            if (sValue.Length == 0)
                            {
                            }
                            else
                            {
                                user.TimeZoneSidKey = sValue;
                            }
                            break;

                        case "Title":
                            if (sValue.Length == 0)
                            {
                                smultivalue[i] = sMetaAttr;
                                i++;
                            }
                            else
                            {
                                user.Title = sValue;
                            }
                            break;

                        case "Username":
                            // Username is set even when the value is empty.
                            user.Username = sValue;
                            break;

                        default:
                            Logger.log(2, "Sforce LoadAttribute " + sMetaAttr + " not mapped");
                            break;
                    }
                }
                catch (System.Exception e)
                {
                    // Any failure not handled inside a case stops the whole line and is rethrown
                    // as a CustomException.
                    Logger.log(1, "Error: Sforce LoadAttribute Login Exception " + e.Message);
                    Logger.log(2, e.StackTrace);
                    throw new CustomException("Sforce LoadAttribute");
                }
            }

            // Unused slots stay null; only the stored names come before them.
            user.fieldsToNull = smultivalue;

            return 0;
        }


        /// <summary>
        /// Replaces user ids with user Names in the id-reference columns, using htIds. For example,
        /// a column mapped from ManagerId that holds a manager's Id ends up holding that manager's
        /// Name.
        /// </summary>
        public void UpdateMetaverseIds(DataTable dt)
        {

            string sStrAttributes, sMetaAttr, strValue;  // Column Name  Metaverse attribute name

            foreach (DataRow row in dt.Rows)
            {
                foreach (DictionaryEntry entry in htMetaIndex)
                {
                    sStrAttributes = entry.Key.ToString();

                    sMetaAttr = htMetaIndex[sStrAttributes].ToString();

                    // A column with the same name as its source field keeps the raw id; only
                    // columns renamed in the mapping are converted.
                    if (sStrAttributes.Equals(sMetaAttr, System.StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    strValue = row[sStrAttributes].ToString();

                    // Empty cells are left as they are.
                    if (strValue.Length > 0)
                    {
                        switch (sMetaAttr)
                        {

                            case "CreatedById":
                                Logger.log(5, "Sforce Extract UpdateMetaverseIds " + sStrAttributes + " " + strValue + " => " + htIds[strValue]);
                                // The id must be one that ExtractAttribute put into htIds; an
                                // unknown id makes the lookup null and ToString throws.
                                row[sStrAttributes] = htIds[strValue].ToString();
                                break;

                            case "LastModifiedById":
                                Logger.log(5, "Sforce Extract UpdateMetaverseIds " + sStrAttributes + " " + strValue + " => " + htIds[strValue]);
                                row[sStrAttributes] = htIds[strValue].ToString();
                                break;


                            case "ManagerId":
                                Logger.log(5, "Sforce Extract UpdateMetaverseIds " + sStrAttributes + " " + strValue + " => " + htIds[strValue]);
                                row[sStrAttributes] = htIds[strValue].ToString();
                                break;

                        }
                    }
                }
            }

        }


        /// <summary>
        /// Logs in and applies each delimited action in aAction to Salesforce. Failures of single
        /// actions are logged and the loop goes on. Only schema or login failures throw. It always
        /// returns 0, since LoadAttribute never returns anything else.
        /// </summary>
        public int Load(AdapterPropertyValues stProperties, ArrayList aAction, string sAction)
        {

            int iReturn = 0;
            int iResult;

            string strUser, strPasswd, sFormattedUser, sNameChunk;

            string[] sDelta = new string[2];
            string[] sObjectParts = new string[2];

            string sAdminAccount = stProperties.stAdminAccount;
            string sSchema = stProperties.stSchema;


            // A negative result from reading the schema stops the load before any login.
            iResult = oSchema.ReadSchema(sSchema, "", htStagingIndex, htMetaIndex);
            if (iResult < 0)
            {
                throw new CustomException("Sforce Load");
            }


            SforceService oSforce = new SforceService();

            try
            {

                Logger.log(3, "SForce Extract Sforce URL = " + oSforce.Url);
                // Login to Sforce
                LoginResult lr = oSforce.login(sAdminAccount, stProperties.stPasswd);

                // set the server URL that was given back from the login call and the sessionId 
                string strEndpointURI = oSforce.Url;

                // As in Extract, the calls below need the server URL and session id returned by
                // login.
                oSforce.Url = lr.serverUrl;

                oSforce.SessionHeaderValue = new SessionHeader();
                oSforce.SessionHeaderValue.sessionId = lr.sessionId;


            }
            catch (System.Exception e)
            {
                Logger.log(1, "Error: Sforce Load Login Exception " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("Sforce Load");
            }



            for (int ind = 0; ind < aAction.Count; ++ind)
            {

                // Field 2 of the split action is the action type; fields 3 and 4 are attribute
                // lines, and on update they hold the before and after values.
                sDelta = aAction[ind].ToString().Split(Transaction.delim1, StringSplitOptions.None);

                strUser = Transaction.GetResourceName(aAction[ind].ToString());
                // This value is used below as the Salesforce username, both for new users and for
                // the update lookup.
                strPasswd = Transaction.GetObjectName(aAction[ind].ToString());


                if (sDelta[2].Equals("Create"))
                {
                    if (sAction.Equals("undo"))
                    {
                        // A Create cannot be undone; it is only logged.
                        Logger.log(1, "Sforce Load " + strUser + " Create Undo not possible for " + strPasswd);

                        try
                        {
                        }
                        catch (System.Exception e)
                        {
                            Logger.log(1, "Error: Sforce Load " + strUser + " failed to undo " + strPasswd);
                            Logger.log(3, e.ToString());
                            Logger.log(2, e.StackTrace);
                        }

                    }
                    else
                    {
                        sFormattedUser = sDelta[3];

                        Logger.log(1, "Sforce Load " + strUser + " Create " + strPasswd);

                        try
                        {

                            User oCreateUser = new User();
                            // These defaults fill the fields needed to create a user.
                            // LoadAttribute may then overwrite them from the action's attributes.
                            oCreateUser.Username = strPasswd;
                            // The part of the username before '@' becomes the nickname. A username
                            // without '@' makes Substring throw, the catch below logs it, and no
                            // user is created.
                            sNameChunk = strPasswd.Substring(0, strPasswd.IndexOf('@'));
                            oCreateUser.CommunityNickname = sNameChunk;
                            oCreateUser.TimeZoneSidKey = "Europe/London";
                            oCreateUser.LocaleSidKey = "en_GB";
                            oCreateUser.EmailEncodingKey = "ISO-8859-1";
                            oCreateUser.LanguageLocaleKey = "en_US";
                            oCreateUser.ProfileId = stProperties.stProfileId;
                            // The alias is cut to 8 characters; for example, a part before '@' of
                            // "firstname.lastname" gives the alias "firstnam".
                            if (sNameChunk.Length > 8)
                            {
                                sNameChunk = sNameChunk.Substring(0, 8);
                            }
                            oCreateUser.Alias = sNameChunk;

                            // Next overwrite defaults w/ Transformation Rules
                            iReturn = LoadAttribute(oCreateUser, sFormattedUser, oSforce);


                            sNameChunk = htStagingIndex["Email"].ToString();

                            // One user is created per action; each failure is logged with the
                            // first error's status and message.
                            SaveResult[] results = oSforce.create(new sObject[] { oCreateUser });
                            foreach (SaveResult sr in results)
                            {
                                if (sr.success)
                                {
                                    Logger.log(2, "Sforce Load created Account " + strPasswd + "Account ID: " + sr.id);
                                }
                                else
                                {
                                    Error[] errors = sr.errors;

                                    if (errors.Length > 0)
                                    {
                                        Logger.log(2, "Sforce Load failed to create Account ID: " + sr.id);
                                        Logger.log(2, "Sforce Load status code " + errors[0].statusCode + " " + errors[0].message + ".");
                                    }
                                    Logger.log(1, "Sforce Load failed to create Account " + strPasswd + " " + errors[0].message + ".");
                                }
                            }
                            results = null;
                        }
                        catch (System.Exception e)
                        {
                            // A failure is only logged, and the next action still runs.
                            Logger.log(1, "Error: Sforce Load " + strUser + " failed " + strPasswd);
                            Logger.log(3, e.ToString());
                            Logger.log(2, e.StackTrace);
                        }


                    }

                }

                if (sDelta[2].Equals("Update"))
                {
                    // In undo mode flip to/from attribute values
                    if (sAction.Equals("undo"))
                    {
                        sFormattedUser = sDelta[3];
                    }
                    else
                    {
                        sFormattedUser = sDelta[4];
                    }

                    Logger.log(1, "Sforce " + strUser + " update " + strPasswd + " on " + strUser + " => " + sFormattedUser);


                    // An empty attribute line means there is nothing to send, and no query is
                    // made.
                    if (sFormattedUser.Length > 0)
                    {
                        try
                        {

                            QueryOptions query_options = new QueryOptions();
                            query_options.batchSize = 250;
                            query_options.batchSizeSpecified = true;
                            oSforce.QueryOptionsValue = query_options;


                            // The user is found by username. With no match, records[0] throws, the
                            // catch below logs it, and the next action runs.
                            string sSearchAttributes = "Select Id from User where userName = '" + EscapeSoql(strPasswd) + "'";
                            Logger.log(3, "Sforce Load " + sSearchAttributes);
                            QueryResult qr = oSforce.query(sSearchAttributes);
                            Logger.log(3, "Sforce Extract found " + qr.size + " users " + qr.records[0].Id);

                            // A new User holding only Id is sent, so only the fields LoadAttribute
                            // sets or lists in fieldsToNull are changed on the server.
                            User UserSeconds = new User();
                            UserSeconds.Id = qr.records[0].Id;

                            iReturn = LoadAttribute(UserSeconds, sFormattedUser, oSforce);

                            User[] aUser = new User[1];
                            aUser[0] = (User)UserSeconds;


                            SaveResult[] sr = oSforce.update(aUser);
                            if (!sr[0].success)
                            {
                                // A rejected update is logged with the first error message only.
                                Logger.log(1, "Error: Sforce Load Update " + UserSeconds.Username + " " + sr[0].errors[0].message);
                            }

                            UserSeconds = null;

                        }
                        catch (System.Exception e)
                        {
                            Logger.log(1, "Error: Sforce Load " + strUser + " failed to update " + strPasswd);
                            Logger.log(3, e.ToString());
                            Logger.log(2, e.StackTrace);
                        }

                    }
                }

                if (sDelta[2].Equals("Delete"))
                {
                    // Delete actions are only logged; no call is made.
                    Logger.log(1, "Sforce " + strUser + " delete " + strPasswd + " is not implemented. Use Active flag in Salesforce GUI");
                }



            }
            return iReturn;
        }

        /// <summary>
        /// Begins with the shared adapter defaults, then sets the values this adapter needs: the
        /// filter-value delimiter, a page size of 500 that Extract uses as the batch size, and the
        /// characters used for random passwords.
        /// </summary>
        public AdapterPropertyValues PropertyInit()
        {

            AdapterPropertyValues stProperties = new AdapterPropertyValues();

            stProperties = Adapters.PropertyInit(stProperties);
            stProperties.stFilterValueDelim = ":";
            stProperties.stPageSize = "500";
            // Characters for random password generation
            stProperties.stRandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

            return stProperties;
        }

        /// <summary>
        /// Passes the loading of adapter properties to the shared Adapters code unchanged.
        /// </summary>
        public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
        {

            return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
        }
    }
}
