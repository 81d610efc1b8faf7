/*
 * Synchronises directory user or contact objects with a table of metaverse columns, in both
 * directions. Extract reads the schema into htStagingIndex and htMetaIndex. It can first walk
 * nested security groups into htNestedGroups, then searches the directory and fills one DataRow
 * per entry through ExtractAttribute and its value helpers. Load applies Create, Update and Delete
 * action lines to the directory through LoadAttribute, the group helpers and MoveToNewParent;
 * Manual writes the same kinds of change as command lines to a text file. The role methods build a
 * role-to-group map and a managed-group map from role objects kept in a container.
 */
using System;
using System.Data;
using System.DirectoryServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using System.Collections;

namespace CALLABEX {

    /// <summary>
    /// One instance carries the schema maps, the nested-group table and the special attribute names
    /// copied from the schema, and every method reads them from the instance. Extract always
    /// rereads the schema into the same tables. Load reads it only when oSchema.bReady is false, so
    /// a Load after an Extract on the same instance reuses the maps that Extract built.
    /// </summary>
    public class ActiveDirectory {

        /// <summary>
        /// Written to the log at the start of Extract and Load so a run's log shows which adapter
        /// version produced it.
        /// </summary>
        public const string strVersion = "1.4.11";
        
       // Private Data Area     ---------------------------------
        public Hashtable htLookupValues = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Maps each metaverse column name to the staging (directory) attribute it comes from,
        /// case-insensitively; ReadSchema fills it. Its keys are the DataTable columns
        /// ExtractAttribute writes and the attribute names LoadAttribute accepts. An empty value
        /// means the column has no directory source.
        /// </summary>
        public Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Keyed by group distinguished name. During Extract each value is an ArrayList of the DNs
        /// of the groups above that group, built by the static ExtractMembers and then deduped.
        /// ExtractAttributeValue appends that list after any memberOf value found here. The
        /// instance ExtractMembers overload stores delimited strings under the same keys.
        /// </summary>
        public Hashtable htNestedGroups = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Keyed by staging attribute name, case-insensitively. Every key becomes a search property
        /// in Extract. Extract insists on a "distinguishedName" key, and a "memberNested" key
        /// switches on the nested-group pass.
        /// </summary>
        public Hashtable htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

        public ArrayList alDelta = new ArrayList();
        public ArrayList alNoSync = new ArrayList();
        /// <summary>
        /// Holds the parsed schema: the special column names, the evaluate, concatenate and
        /// unique-attribute tables that ExtractAttribute hands to Transforms, and the bReady flag
        /// that Load checks.
        /// </summary>
        public Schema oSchema = new Schema();


        #region Properties



        /// <summary>
        /// Set by Extract. LoadAttribute compares action attribute names against it with a
        /// case-sensitive Equals and skips a match, so the account name is never rewritten by an
        /// update. When Extract has not run on this instance the value is null and nothing matches.
        /// </summary>
        public string strAccountName { get; set; }
        /// <summary>
        /// Name of the metaverse column that carries a Y/N account-active flag.
        /// ExtractActiveAttribute turns the directory's userAccountControl value into Y or N for
        /// this column, and LoadAttribute turns Y/N back into that bit mask.
        /// </summary>
        public string strActive { get; set; }
        /// <summary>
        /// Extract refuses a schema whose join name is empty. In Merge extract mode the name is
        /// written into each row's MergeJoin column.
        /// </summary>
        public string strJoin { get; set; }
        public string strDisplayName { get; set; }
        public string strManagerID { get; set; }
        public string strManagerJoin { get; set; }
        public string strManagerName { get; set; }
        public string strRole { get; set; }
        public string strRoleOnly { get; set; }


        /// <summary>
        /// Exception class for this adapter
        /// </summary>
        [Serializable()]
        class CustomException : Exception
        {
            /// <summary>
            /// Every failure path in this class ends by throwing this type with only a short
            /// context text. The detail (exception message, stack trace and attribute or path) is
            /// written to the log just before the throw.
            /// </summary>
            public CustomException(string message) : base(message)
            {
            }
        }

        /// <summary>
        /// ActiveDirectory Group Type this enumeration list the types of groups limited to global, universal, local and security
        /// </summary>
        public enum GroupType : uint
        {
            /// <summary>
            /// ActiveDirectory BUILTIN_LOCAL_GROUP
            /// </summary>
            BUILTIN_LOCAL_GROUP = 0x00000001,
            /// <summary>
            /// ActiveDirectory ACCOUNT_GROUP
            /// </summary>
            ACCOUNT_GROUP = 0x00000002,
            /// <summary>
            /// ActiveDirectory RESOURCE_GROUP
            /// </summary>
            RESOURCE_GROUP = 0x00000004,
            /// <summary>
            /// ActiveDirectory UNIVERSAL_GROUP
            /// </summary>
            UNIVERSAL_GROUP = 0x00000008,
            /// <summary>
            /// ActiveDirectory APP_BASIC_GROUP
            /// </summary>
            APP_BASIC_GROUP = 0x00000010,
            /// <summary>
            /// ActiveDirectory APP_QUERY_GROUP
            /// </summary>
            APP_QUERY_GROUP = 0x00000020,
            /// <summary>
            /// ActiveDirectory SECURITY_ENABLED
            /// </summary>
            SECURITY_ENABLED = 0x80000000
        }
        #endregion

        /// <summary>
        /// General Active Directory Adapter extract routine
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="dt"></param>
        /// <param name="htUniqueValues"></param>
        /// <param name="htUniqueAttributes"></param>
        /// <returns>The number of rows extracted</returns>
        public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
        {
            // Counts only the rows ExtractAttribute accepted and added to dt. Rows that any of its
            // filters rejected are never added and do not count.
            int iExtractedRows = 0;

            string strExtractMode = stProperties.stExtractMode;
            string strFilterAttribute = stProperties.stFilterAttribute;
            string strFilterValue = stProperties.stFilterValue;
            string strLoadMode = stProperties.stLoadMode;
            string strResource = stProperties.stResource;
            string strName = stProperties.stName;
            string strSchema = stProperties.stSchema;
            string strSearchFilter = stProperties.stSearchFilter;


            string strPath;
            // True only when the schema lists the pseudo-attribute memberNested. It turns on the
            // group pre-pass that must finish before any user row is built.
            bool bMemberNested = false;

            Logger.log(2, "ActiveDirectory Version:" + strVersion);

            // Any exception in the block below, including the CustomExceptions raised on purpose,
            // reaches the catch at the end. There it is logged with the resource name and replaced
            // by a new CustomException carrying only "ActiveDirectory Extract".
            try
            {

                // Read Schema

                int iReturn = oSchema.ReadSchema(strSchema, strLoadMode, htStagingIndex, htMetaIndex);
                // ReadSchema fills htStagingIndex and htMetaIndex in place. The unique-attribute
                // table goes back to the caller through the ref parameter, and
                // CheckUniqueAttributes later uses it with htUniqueValues for every row.
                htUniqueAttributes = oSchema.htUniqueAttributes;

                // Copies the special column names out of the schema so ExtractAttribute and
                // LoadAttribute can compare against them without going through oSchema.
                strAccountName = oSchema.strAccountName;
                strActive = oSchema.strActive;
                strDisplayName = oSchema.strDisplayName;
                strJoin = oSchema.strJoin;
                strManagerID = oSchema.strManagerID;
                strManagerJoin = oSchema.strManagerJoin;
                strManagerName = oSchema.strManagerName;
                strRole = oSchema.strRoleGroup;
                alNoSync = oSchema.alNoSync;
                alDelta = oSchema.alDelta;

                // ExtractAttribute's deleted-container and built-in-account filters read
                // dr["distinguishedName"] for every row, so extraction stops before any search
                // when the schema has no such staging attribute.
                if (!htStagingIndex.Contains("distinguishedName"))
                {
                    Logger.log(1, "Error: ActiveDirectory Schema must contain staging attribute \"distinguishedName\"");
                    throw new CustomException("ActiveDirectory Extract");
                }
                else
                {
                    // Marks distinguishedName as the identifying attribute on the shared schema
                    // object.
                    oSchema.strObjectName = "distinguishedName";
                }

                // memberNested is not a real directory attribute. Its presence only triggers the
                // group pre-pass, and its value is built from memberOf later.
                if (htStagingIndex.Contains("memberNested"))
                {
                    bMemberNested = true;
                }
                Logger.log(3, "ActiveDirectory Extract MemberNested =  " + bMemberNested.ToString());

                // The columns must exist before any row is made, because ExtractAttribute assigns
                // dr[name] for every htMetaIndex key and a DataRow indexer throws on an unknown
                // column.
                Adapters.InitializeMeta(dt, htMetaIndex);

                // The filter attribute is checked against the metaverse map because the filter is
                // applied to the finished row, which only has metaverse columns.
                if (strFilterAttribute.Length > 0)
                {
                    if (!htMetaIndex.Contains(strFilterAttribute))
                    {
                        Logger.log(1, "Error: ActiveDirectory Extract Filter Attribute " + strFilterAttribute + " not in Metaverse");
                        throw new CustomException("ActiveDirectory Extract");
                    }
                }

                // An empty join name fails the run here, before any directory connection is
                // opened.
                if (strJoin.Equals(""))
                {
                    Logger.log(1, "Error: Active Directory Extract Schema " + strSchema + " has no join property");
                    throw new CustomException("ActiveDirectory Extract");
                }

                strPath = string.Format("LDAP://{0}", strResource);
                if (stProperties.stAccountContainer.Length > 0)
                {
                    strPath = strPath + "/" + stProperties.stAccountContainer;
                }
                DirectoryEntry deRoot = new DirectoryEntry();
                deRoot.Path = strPath;
                Logger.log(2, "ActiveDirectory Extract root " + strPath);
                if (String.IsNullOrEmpty(strPath))
                {
                    Logger.log(1, "Error: ActiveDirectory Extract with null Path parameter");
                    return -1;
                }

                // The connection always asks for secure binding. Explicit credentials are set only
                // when an admin account is configured; otherwise DirectoryEntry binds as the
                // running process.
                deRoot.AuthenticationType = AuthenticationTypes.Secure;
                if (stProperties.stAdminAccount.Length > 0)
                {
                    Logger.log(3, "ActiveDirectory Extract authenticate with user " + stProperties.stAdminAccount);
                    deRoot.Username = stProperties.stAdminAccount;
                    deRoot.Password = stProperties.stPasswd;
                }

                // The group pass must finish before the user search, because ExtractAttributeValue
                // reads htNestedGroups while it builds each user's memberOf values.
                if (bMemberNested)
                {
                    Logger.log(2, "ActiveDirectory Extract Nested Groups");
                    // PageSize 1000 makes the searcher page through the results, so groups beyond
                    // a single server response limit are still returned.
                    DirectorySearcher srchGroup = new DirectorySearcher(deRoot)
                    {
                        SearchRoot = deRoot,
                        SearchScope = SearchScope.Subtree,
                        Filter = "(objectCategory=group)",
                        PageSize = 1000
                    };
                    srchGroup.PropertiesToLoad.Add("distinguishedName");
                    srchGroup.PropertiesToLoad.Add("groupType");
                    srchGroup.PropertiesToLoad.Add("member");
                    SearchResultCollection resultsGroup = srchGroup.FindAll();
                    foreach (SearchResult resultGroup in resultsGroup)
                    {
                        // Each group found becomes a top-level group in turn. Its DN alone seeds
                        // the hierarchy list, and ExtractMembers records this chain of ancestors
                        // against every security group nested below it.
                        DirectoryEntry deGroup = resultGroup.GetDirectoryEntry();
                        strAccountName = deGroup.Properties["distinguishedName"].Value.ToString();
                        ArrayList alParentGroups = new ArrayList() { strAccountName };
                        ExtractMembers(ref htNestedGroups, deRoot, strAccountName, alParentGroups);
                    }
                    // The loop runs over a copy because assigning htNestedGroups[key] while
                    // enumerating the same Hashtable would make the enumerator throw
                    // InvalidOperationException.
                    foreach (DictionaryEntry deG in new Hashtable(htNestedGroups))
                    {
                        // A group reached through several paths, or as a descendant of several
                        // top-level groups, collects the same ancestor more than once. Dedupe
                        // sorts each list and drops the repeats.
                        ArrayList alG = Dedupe((ArrayList)deG.Value);
                        htNestedGroups[deG.Key] = alG;
                    }
                }

                // Uses the configured search filter; PropertyInit's default selects person user
                // objects. The search is paged like the group search.
                DirectorySearcher srchUser = new DirectorySearcher(deRoot)
                {
                    SearchRoot = deRoot,
                    SearchScope = SearchScope.Subtree,
                    Filter = strSearchFilter,
                    PageSize = 1000
                };

                // Load the specified attributes to search

                foreach (DictionaryEntry deHash in htStagingIndex)
                {
                    // Every staging attribute is requested. memberNested is swapped for memberOf
                    // because the directory has no attribute by that name and its values come from
                    // memberOf.
                    string sAttrName = deHash.Key.ToString();
                    if (sAttrName.Equals("memberNested", System.StringComparison.OrdinalIgnoreCase))
                    {
                        sAttrName = "memberOf";
                    }
                    Logger.log(3, "ActiveDirectory Extract Search attributes " + sAttrName);
                    srchUser.PropertiesToLoad.Add(sAttrName);
                }

                // Each result is turned into a candidate row. The collection is disposed only
                // after the loop.
                SearchResultCollection results = srchUser.FindAll();

                foreach (SearchResult result in results)
                {
                    // Binding the full entry lets ExtractAttribute read any property through
                    // deUser.Properties, not just the loaded subset of the search result.
                    DirectoryEntry user = result.GetDirectoryEntry();
                    DataRow dr = dt.NewRow();
                    // In Merge mode each row is tagged with the join column name so the later
                    // merge knows how to match rows.
                    if (strExtractMode.Equals("Merge", System.StringComparison.OrdinalIgnoreCase))
                    {
                        dr["MergeJoin"] = strJoin;
                    }
                    // ExtractAttribute fills every column and then runs the filters. A row is
                    // added to the table only when the combined decision is true; rejected rows
                    // are dropped unadded.
                    if (ExtractAttribute(stProperties, user, ref dr, ref htUniqueValues))
                    {
                        dt.Rows.Add(dr);
                        iExtractedRows ++;
                    }
                    
                }
                srchUser.Dispose();
                deRoot.Close();
                results.Dispose();
                return iExtractedRows;
            }

            catch (Exception ex)
            {
                // The failing resource goes into the log because the exception thrown next carries
                // no detail.
                Logger.log(1, "Error: ActiveDirectory Extract " + ex.Message + " for " + stProperties.stResource);
                Logger.log(2, ex.StackTrace);
                throw new CustomException("ActiveDirectory Extract");
            }
        }

        /// <summary>
        /// Extract ActiveDirectory attributes as defined in the schema
        /// Inner level called for each Staging user record selected from Metaverse
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="deUser"></param>
        /// <param name="dr"></param>
        /// <param name="htUniqueValues"></param>
        /// <returns></returns>
        private bool ExtractAttribute(AdapterPropertyValues stProperties, DirectoryEntry deUser, ref DataRow dr, ref Hashtable htUniqueValues)
        {
            // Declared outside the loop so the catch can name the staging attribute that was being
            // processed when the failure happened.
            string strStagingAttribute = "";
            string strMetaAttribute = "";
            string strMetaValue = "";
            string strMetaActive;

            string strName = stProperties.stName;
            string strFilterAttribute = stProperties.stFilterAttribute;
            string strFilterValue = stProperties.stFilterValue;
            string strExtractMode = stProperties.stExtractMode;
            bool bCommit;

            const int SCAN_LIMIT = 32;
            string[] saMetaValues = new string[SCAN_LIMIT];
            ArrayList alCount = new ArrayList();

            // Holds the display-name column name. Through htMetaIndex it gives the directory
            // attribute used to name photo files and to label the Added or Skipped log lines.
            strMetaActive = oSchema.strDisplayName;
            try
            {

                // Every metaverse column is written exactly once per row. Columns with no source
                // get an empty string, so this loop leaves no DBNull in the row.
                foreach (DictionaryEntry deAttribute in htMetaIndex)
                {
                    strMetaAttribute = deAttribute.Key.ToString();
                    strStagingAttribute = htMetaIndex[strMetaAttribute].ToString();
                    strMetaValue = "";
                    // A column mapped to no staging attribute is empty, except "resource", which
                    // gets the adapter name (stName) so each row records where it came from.
                    if (strStagingAttribute == "")
                    {
                        if (strMetaAttribute.Equals("resource", System.StringComparison.OrdinalIgnoreCase))
                        {
                            strMetaValue = strName;
                        }
                    }
                    else if (!htStagingIndex.Contains(strStagingAttribute))
                    {
                        // A mapping that points at an attribute missing from the staging list is
                        // logged. Processing continues and the column stays empty.
                        Logger.log(1, "Error: ActiveDirectory ExtractAttribute Metaverse Attribute " + strMetaAttribute + " maps from " + strStagingAttribute + " not in Staging");
                    }
                    else  // Attribute exists so extract it from AD
                    {
                        // An attribute absent from the entry gives an empty value. memberNested is
                        // exempt because the entry never has a property by that name, and its
                        // value comes from memberOf below.
                        if (!deUser.Properties.Contains(strStagingAttribute) && !strStagingAttribute.Equals("memberNested", System.StringComparison.OrdinalIgnoreCase))
                        {
                            strMetaValue = "";
                        }
                        else
                        {
                            // The generic value first: a multi-valued attribute becomes a sorted
                            // list joined by the first list delimiter, with nested groups
                            // expanded. The special cases below replace this value for dates,
                            // memberNested and photos.
                            strMetaValue = ExtractAttributeValue(deUser, strStagingAttribute, Transaction.delimList[0]);

                            // These attributes hold large-integer file times, which are converted
                            // to short date strings. The non-short-circuit | gives the same result
                            // as || here.
                            if (strStagingAttribute.Equals("accountexpires", System.StringComparison.OrdinalIgnoreCase)
                                | strStagingAttribute.Equals("lastlogoff", System.StringComparison.OrdinalIgnoreCase)
                                | strStagingAttribute.Equals("lastlogon", System.StringComparison.OrdinalIgnoreCase)
                                | strStagingAttribute.Equals("lastlogontimestamp", System.StringComparison.OrdinalIgnoreCase)
                                | strStagingAttribute.Equals("pwdlastset", System.StringComparison.OrdinalIgnoreCase))
                            {
                                strMetaValue = ExtractAttributeActiveDirectoryDate(deUser, strStagingAttribute, strMetaAttribute, strMetaValue);
                            }
                            else if (strStagingAttribute.Equals("whenchanged", System.StringComparison.OrdinalIgnoreCase)
                                | strStagingAttribute.Equals("whencreated", System.StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.log(5, "ActiveDirectory ExtractAttribute Date " + strMetaValue);
                                // whenChanged and whenCreated arrive as DateTime values whose text
                                // has the date, a space and then the time; only the part before
                                // the first space is kept. A value with no space makes IndexOf
                                // return -1, and Substring then throws.
                                strMetaValue = strMetaValue.Substring(0, strMetaValue.IndexOf(' '));
                            }

                            else if (strStagingAttribute.Equals("memberNested", System.StringComparison.OrdinalIgnoreCase))
                            {
                                // memberNested is rebuilt from memberOf, so each direct group is
                                // followed by the ancestor groups recorded for it in
                                // htNestedGroups.
                                strMetaValue = ExtractAttributeValue(deUser, "memberOf", Transaction.delimList[0]);
                            }
                            else if (strStagingAttribute.Equals("thumbnailPhoto", System.StringComparison.OrdinalIgnoreCase)
                                    | strStagingAttribute.Equals("jpegPhoto", System.StringComparison.OrdinalIgnoreCase))
                            {

                                // The photo bytes are written to "<attribute name>\<display
                                // value>.jpg" relative to the current directory, and the column
                                // receives that path instead of the bytes. A zero-length photo
                                // leaves the column empty.
                                byte[] tPhoto = (byte[])deUser.Properties[strStagingAttribute][0];
                                if (tPhoto.Length > 0)
                                {
                                    Logger.log(5, "ActiveDirectory ExtractAttribute ImageFile " + tPhoto.Length);
                                    // The file name uses the directory attribute mapped from the
                                    // display-name column. If the entry lacks it, Value is null,
                                    // the ToString call throws, and the outer catch turns that
                                    // into a CustomException.
                                    string sAccountName = htMetaIndex[strMetaActive].ToString();
                                    var sName = strStagingAttribute + "\\" + deUser.Properties[sAccountName].Value.ToString() + ".jpg";
                                    Logger.log(5, "ActiveDirectory ExtractAttribute ImageFile Name " + sName);

                                    // A display value containing "..\" segments could resolve
                                    // outside the photo folder. Such a name is logged and the
                                    // column is left empty instead of writing the file.
                                    if (!IsPathInsideFolder(strStagingAttribute, sName))
                                    {
                                        Logger.log(1, "Error: ActiveDirectory ExtractAttribute ImageFile Name " + sName + " is outside folder " + strStagingAttribute);
                                        strMetaValue = "";
                                    }
                                    else
                                    {
                                        // Any old file of the same name is removed first, so each
                                        // run leaves exactly the current photo on disk.
                                        if (File.Exists(sName))
                                        {
                                            Logger.log(5, "ActiveDirectory ExtractAttribute Delete old file " + sName);
                                            File.Delete(sName);
                                        }
                                        // Closing the BinaryWriter also closes the FileStream
                                        // under it, which releases the file before the path is
                                        // stored in the row.
                                        FileStream fs = new FileStream(sName, FileMode.Create, FileAccess.Write);
                                        BinaryWriter bw = new BinaryWriter(fs);
                                        bw.Write(tPhoto);
                                        bw.Flush();
                                        bw.Close();
                                        strMetaValue = sName;
                                    }
                                }
                            }
                            else
                            {
                            }
                        }
                    // These two steps run only for attributes present in the staging list, so
                    // "resource" and unmapped columns skip the Active translation and the schema
                    // transforms. Active translation comes first, so any Transform rule for that
                    // column sees Y or N.
                    strMetaValue = ExtractActiveAttribute(strMetaAttribute, strMetaValue);
                    // Applies the schema's evaluate rule for this column, if any, with the lookup
                    // table and the first list delimiter.
                    strMetaValue = Transforms.Transform(oSchema.htEvaluate, strMetaAttribute, strMetaValue, htLookupValues, Transaction.delimList[0]);
                    }

                    // Written even when the value is empty, which keeps every column filled.
                    dr[strMetaAttribute] = strMetaValue;
                }
                // Concatenation runs before the uniqueness check, so columns built by
                // concatenation are checked too.
                Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);
                Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);

                // The three filters are chained. ExtractFilter gives the first decision from the
                // configured filter attribute and value. The deleted-container and
                // built-in-account filters can only turn it false, never back to true.
                bCommit = Adapters.ExtractFilter(stProperties, dr);
                bCommit = ExtractFilterDeleted(stProperties.stDeletedContainer, dr["distinguishedName"].ToString(), bCommit);
                bCommit = ExtractFilterBuiltinAccounts(dr["distinguishedName"].ToString(), bCommit);

                // The decision is only logged here; ExtractAttribute's caller adds the row when
                // this returns true.
                if (bCommit)
                {
                    if (deUser.Properties.Contains(htMetaIndex[strMetaActive].ToString()))
                    {
                        Logger.log(4, "ActiveDirectory ExtractAttribute Added .... " + deUser.Properties[htMetaIndex[strMetaActive].ToString()][0] + "\n");
                    }
                    else
                    {
                        Logger.log(4, "ActiveDirectory ExtractAttribute Added .... " + strMetaActive + " has no value\n");
                    }
                }
                else
                {
                    if (deUser.Properties.Contains(htMetaIndex[strMetaActive].ToString()))
                    {
                        Logger.log(4, "ActiveDirectory ExtractAttribute Skipped ..... " + deUser.Properties[htMetaIndex[strMetaActive].ToString()][0] + "\n");
                    }
                    else
                    {
                        Logger.log(4, "ActiveDirectory ExtractAttribute Skipped .... " + strMetaActive + " has no value\n");
                    }
                }
            }

            catch (Exception ex)
            {
                // The staging attribute is named because the exception thrown next carries only
                // the method label.
                Logger.log(1, "Error: ActiveDirectory ExtractAttribute for " + strStagingAttribute + " " + ex.Message);
                Logger.log(2, ex.StackTrace);
                Logger.log(2, "");
                throw new CustomException("ActiveDirectory ExtractAttribute ");
            }

            // True means the row passed every filter and should be added to the table.
            return bCommit;
        }


        /// <summary>
        /// Determines whether a file path resolves to a location inside the given folder
        /// </summary>
        /// <param name="sFolder"></param>
        /// <param name="sPath"></param>
        /// <returns>true when the path lies within the folder</returns>
        private static bool IsPathInsideFolder(string sFolder, string sPath)
        {
            // The folder is made absolute and given exactly one trailing separator, so a folder
            // "photo" does not match a path under "photo2". An empty folder stands for the current
            // directory. For example, with the current directory C:\run, folder "thumbnailPhoto"
            // gives "C:\run\thumbnailPhoto\".
            string sBase = Path.GetFullPath(string.IsNullOrEmpty(sFolder) ? "." : sFolder)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
            string sFull = Path.GetFullPath(sPath);
            // Both sides are full paths with ".." already resolved, so "thumbnailPhoto\..\x.jpg"
            // becomes C:\run\x.jpg and fails this ordinal, case-insensitive prefix test.
            return sFull.StartsWith(sBase, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Invert the ActiveDirectory Active Flag for the MetaVerse Attribute when named "Active" 
        /// </summary>
        /// <param name="sMetaAttribute"></param>
        /// <param name="sMetaValue"></param>
        /// <returns>string ActiveDirectory Account State</returns>
        private string ExtractActiveAttribute(string sMetaAttribute, string sMetaValue)
        {
            // Columns other than the Active column pass through unchanged.
            string sMv = sMetaValue;
            // The column-name comparison ignores case, matching the case-insensitive schema
            // tables.
            if (sMetaAttribute.Equals(strActive, StringComparison.OrdinalIgnoreCase))
            {
                // Bit 0x02 of the userAccountControl value marks the account disabled, so 512
                // gives 0 and "Y", and 514 gives 2 and "N". An empty value (attribute missing)
                // makes Convert.ToInt32 throw, and ExtractAttribute turns that into a
                // CustomException.
                int iUAC = Convert.ToInt32(sMetaValue) & 2;
                if (iUAC == 0)
                {
                    sMv = "Y";
                }
                else
                {
                    sMv = "N";
                }
            }

            return sMv;
        }

        // Static functions -----------------------------

        /// <summary>
        /// Calculate a date value from a DirectoryEntry Long Integer date value
        /// </summary>
        /// <param name="deUser"></param>
        /// <param name="strStagingAttribute"></param>
        /// <param name="strMetaAttribute"></param>
        /// <param name="strMetaValue"></param>
        /// <returns>string date</returns>
        public static string ExtractAttributeActiveDirectoryDate(DirectoryEntry deUser, string strStagingAttribute, string strMetaAttribute, string strMetaValue)
        {
            // Special handling for AD large integer date types
            try
            {
                // The directory returns these attributes as a COM large-integer object with
                // separate 32-bit high and low halves, which are combined into one 64-bit count.
                ActiveDs.IADsLargeInteger lidate = (ActiveDs.IADsLargeInteger)deUser.Properties[strStagingAttribute].Value;
                long lnDate = 0;
                // The high half is shifted into the upper 32 bits and the low half is added to it.
                lnDate = ((long)lidate.HighPart << 32) + lidate.LowPart;
                
                Logger.log(5, "ActiveDirectory ExtractAttributeActiveDirectoryDate " + strMetaAttribute + " " + lnDate);
                // This fixed sentinel is reported as an empty date instead of being converted.
                if (lnDate == 9223372032559808511)
                {
                    strMetaValue = "";
                }
                else
                {
                    // FromFileTime reads the count as 100-nanosecond ticks from the Windows
                    // file-time epoch, converts it to local time, and formats it as a short date
                    // in the current culture.
                    strMetaValue = DateTime.FromFileTime(lnDate).ToShortDateString();
                }
                Logger.log(5, "ActiveDirectory ExtractAttributeDate date " + strMetaAttribute + " " + lnDate + "=" + strMetaValue);
            }

            catch (Exception ex)
            {
                Logger.log(1, "Error: ActiveDirectory ExtractAttributeDate type date " + ex.Message + " for " + strStagingAttribute);
                Logger.log(2, ex.StackTrace);
                Logger.log(2, "");
                // Unlike most failures in this class, the thrown message itself names the cause
                // and the attribute.
                throw new CustomException("ActiveDirectory ExtractAttributeDate " + ex.Message + " for " + strStagingAttribute);
            }

            return strMetaValue;
        }


        /// <summary>
        /// Determines if the current User Object is marked deleted and if so, marks it.
        /// </summary>
        /// <param name="MetaValue"> The current DistinguishedName to test</param>
        /// <returns>bool Commit True means commit the CALLABEX register</returns>
        private bool ExtractFilterDeleted(string sDeletedContainer, string sMetaValue, bool bCommit)
        {
            // The incoming decision is kept unless the DN lies in the deleted container. For
            // example, container "OU=Deleted,DC=example,DC=com" and DN "CN=Demo
            // User,OU=Deleted,DC=example,DC=com" give false. The match is a case-insensitive
            // substring test, and an empty container name leaves the decision unchanged.
            bool b = bCommit;
            if (string.IsNullOrEmpty(sDeletedContainer)) { }
            else if (sMetaValue.ToLower().Contains(sDeletedContainer.ToLower()))
            {
                b = false;
                Logger.log(5, "ActiveDirectory ExtractFilterDeleted " + sDeletedContainer + " " + sMetaValue + " " + b.ToString());
            }

            return b;
        }



        /// <summary>
        /// Filters out the builtin accounts
        /// </summary>
        /// <param name="sMetaValue">The current DistinguishedName to test</param>
        /// <returns>bool Commit True means commit the CALLABEX register</returns>
        private bool ExtractFilterBuiltinAccounts(string sMetaValue, bool bCommit)
        {
            // Only ever turns the decision false. The tests are case-insensitive prefix matches on
            // the DN.
            bool b = bCommit;
            // The mailbox-style prefixes have no trailing comma, so any CN beginning with them is
            // excluded. "CN=Administrator," and "CN=krbtgt," include the comma and match only
            // those exact names.
            if (sMetaValue.StartsWith("CN=SystemMailbox", System.StringComparison.OrdinalIgnoreCase))
            {
                b = false;
            }
            else if (sMetaValue.StartsWith("CN=FederatedEmail", System.StringComparison.OrdinalIgnoreCase))
            {
                b = false;
            }
            else if (sMetaValue.StartsWith("CN=DiscoverySearchMailbox", System.StringComparison.OrdinalIgnoreCase))
            {
                b = false;
            }
            else if (sMetaValue.StartsWith("CN=Administrator,", System.StringComparison.OrdinalIgnoreCase))
            {
                b = false;
            }
            else if (sMetaValue.StartsWith("CN=krbtgt,", System.StringComparison.OrdinalIgnoreCase))
            {
                b = false;
            }

            Logger.log(5, "ActiveDirectory ExtractFilterBuiltin " + sMetaValue + " " + b.ToString());
            return b;
        }

        /// <summary>
        /// Internal routine to convert the AD multivalue into a delimited list, add nested match to other groups
        /// </summary>
        /// <param name="deUser"></param>
        /// <param name="sStagingAttribute"></param>
        /// <param name="sDelimList"></param>
        /// <returns></returns>
        private string ExtractAttributeValue(DirectoryEntry deUser, string sStagingAttribute, string sDelimList)
        {
            // Returns an empty string when the entry lacks the attribute, so callers never see
            // null from here.
            string sMetaValue = "";
            if (deUser.Properties.Contains(sStagingAttribute))
            {
                // Values are only joined and sorted when there are two or more. A single
                // value is returned as-is, apart from nested-group expansion.
                if (deUser.Properties[sStagingAttribute].Count > 1)
                {
                    Logger.log(5, "ActiveDirectory ExtractAttributeValue Multivalue " + sStagingAttribute);
                    // Builds "v1<d>v2<d>…<d>" and then trims the trailing delimiter <d>. For
                    // example, memberOf values CN=B and CN=A, with CN=A recorded under CN=Top,
                    // give "CN=B<d>CN=A<d>CN=Top" before sorting.
                    string sMv = "";
                    for (int i = 0; i < deUser.Properties[sStagingAttribute].Count; i++)
                    {
                        string sNextValue = deUser.Properties[sStagingAttribute][i].ToString();
                        Logger.log(5, "ActiveDirectory ExtractAttributeValue " + sNextValue);
                        // A value that is a known nested group is followed by its ancestor list,
                        // joined with the same delimiter, so memberships inherited through nesting
                        // appear in the flat list.
                        if (htNestedGroups.Contains(sNextValue))
                        {
                            sNextValue = sNextValue + sDelimList + String.Join(sDelimList, ((ArrayList)htNestedGroups[sNextValue]).ToArray());
                        }
                        sMv = sMv + sNextValue + sDelimList;
                    }
                    sMetaValue = sMv;
                    // The guard avoids a negative Substring length when nothing was appended.
                    if (sMetaValue.Length > 0)
                    {
                        sMetaValue = sMetaValue.Substring(0, sMetaValue.Length - sDelimList.Length);
                    }
                    // Sorting makes the list order independent of the order the directory returns
                    // the values in, so equal memberships compare equal between runs.
                    sMetaValue = Transforms.SortList(sMetaValue, sDelimList);
                }
                else
                {
                    // A single value is not sorted. Binary values give the type name as text, and
                    // photo attributes replace that text later in ExtractAttribute.
                    sMetaValue = deUser.Properties[sStagingAttribute].Value.ToString();
                    if (htNestedGroups.Contains(sMetaValue))
                    {
                        sMetaValue = sMetaValue + sDelimList + String.Join(sDelimList, ((ArrayList)htNestedGroups[sMetaValue]).ToArray());
                    }
                }
            }
            else
            {
                sMetaValue = "";
            }

            Logger.log(5, "ActiveDirectory ExtractAttributeValue for " + sStagingAttribute + " = " + sMetaValue);
            return sMetaValue;

        }


        // Load Routines -------------------------

        /// <summary>
        /// Low level routine that process metavalue into staging adapter data via the schema attribute mapping
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="deUser"></param>
        /// <param name="sUserLine"></param>
        /// <param name="sManagerMailAttribute"></param>
        /// <returns></returns>
        private int LoadAttribute(AdapterPropertyValues stProperties, ref DirectoryEntry deUser, string sUserLine, string sManagerMailAttribute)
        {
            // Applies one action line of "name=value" pairs to a bound entry, returning 0 when all
            // pairs were handled or -1 at the first unknown name. Changes stay in the entry's
            // cache for the caller to commit, except renames, moves and the blank-photo clear,
            // which commit at once.
            int iNewState, iRet;
            string sStagingAttribute;
            string sAttributeValue;
            // A trailing separator is appended so every pair, including the last, is ended by a
            // separator the loop can find.
            string sAttributeList = sUserLine + Transaction.delim2[0];
            string path;
            string sCurrentAttribute, sNewAttribute;
            int iUF_ActiveState = Convert.ToInt32(ActiveDs.ADS_USER_FLAG.ADS_UF_PASSWORD_EXPIRED);

            // Each pass cuts one pair off the front of the list, until nothing is left.
            while (sAttributeList.Length > 0)
            {
                bool bProcess = true;
                // The value is taken after the first "=" only, so values that themselves contain
                // "=", such as DNs, stay whole. A pair with no "=" makes IndexOf return -1 and
                // Substring throw.
                sAttributeValue = sAttributeList.Substring(0, sAttributeList.IndexOf(Transaction.delim2[0]));
                sAttributeList = sAttributeList.Substring(sAttributeList.IndexOf(Transaction.delim2[0]) + Transaction.delim2[0].Length);
                sCurrentAttribute = sAttributeValue.Substring(0, sAttributeValue.IndexOf('='));
                sNewAttribute = sAttributeValue.Substring(sAttributeValue.IndexOf('=') + 1);
                // The account-name attribute is never written by an action line.
                if (sCurrentAttribute.Equals(strAccountName))
                {
                    Logger.log(5, "ActiveDirectory LoadAttribute suppress sAMAccountName");
                    bProcess = false;
                }
                else if (sCurrentAttribute.Equals("ManagerMail", System.StringComparison.OrdinalIgnoreCase))
                {
                    Logger.log(5, "ActiveDirectory LoadAttribute ManagerMail supressed");
                    bProcess = false;
                }
                else if (sCurrentAttribute.Equals("memberOf", System.StringComparison.OrdinalIgnoreCase) || sCurrentAttribute.Equals("memberAdd", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Group changes need the entry's DN. On Create the entry has already been
                    // committed and its cache refreshed, so distinguishedName is readable here. A
                    // failure inside AddUserToGroup throws out of this method.
                    path = deUser.Properties["distinguishedName"].Value.ToString();
                    iRet = AddUserToGroup(stProperties, path, sNewAttribute);
                    bProcess = false;
                }
                else if (sCurrentAttribute.Equals("memberDel", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Removal works like addition: the value is a delimited list of group DNs or
                    // group names, and the entry's DN is removed from each group.
                    path = deUser.Properties["distinguishedName"].Value.ToString();
                    iRet = DelUserFromGroup(stProperties, path, sNewAttribute);
                    bProcess = false;
                }
                else if (sCurrentAttribute.Equals("passwdTemplate", System.StringComparison.OrdinalIgnoreCase))
                {
                    // passwdTemplate only drives password generation in Load and is not a
                    // directory attribute.
                    bProcess = false;
                }
                else if (htMetaIndex.ContainsKey(sCurrentAttribute))
                {
                    // Every remaining name must be a metaverse column. The mapped staging name
                    // decides which branch applies.
                    sStagingAttribute = htMetaIndex[sCurrentAttribute].ToString();
                    Logger.log(3, "ActiveDirectory LoadAttribute stagingName " + sStagingAttribute + " MetaName " + sCurrentAttribute + " = " + sNewAttribute);
                    // The warning does not stop the pair; the generic write below skips an empty
                    // staging name.
                    if (sStagingAttribute.Length ==0 )
                    {
                        Logger.log(1, "Warning: ActiveDirectory Load " + sCurrentAttribute + " has blank Staging Name");
                    }
                    else if (sCurrentAttribute.Equals(strActive, StringComparison.OrdinalIgnoreCase))
                    {
                        //transform Y/N into ADSI bit set for ACCOUNTDISABLE
                        int iCurrentState = Convert.ToInt32(deUser.Properties["userAccountControl"].Value.ToString());
                        // The Y/N flag becomes a userAccountControl bit mask built from the
                        // current value, so other flags are kept. "N" sets 0x02, so 512 becomes
                        // 514. Any other value, including blank, clears it, so 514 & 0x1fffffd
                        // gives 512. The result is written by the generic step below.
                        if (sNewAttribute.ToUpper().Equals("N"))
                        {
                                iNewState = iCurrentState | 0x02; //Account disabled x'0000 0002'
                        }
                        else
                        {
                                iNewState = iCurrentState & 0x1fffffd; //Clear the account disabled bit
                        }
                        Logger.log(2, "ActiveDirectory LoadAttribute active " + sNewAttribute + " " + iNewState);
                        sNewAttribute = iNewState.ToString();
                    }
                    else if (sStagingAttribute.Equals("accountExpires"))
                    {
                        // accountExpires is read and written as the COM large-integer object that
                        // the directory stores.
                        long iDate = 0;
                        // The current object is reused so that the modified halves can be assigned
                        // back to the property.
                        ActiveDs.IADsLargeInteger liDate =
                                      (ActiveDs.IADsLargeInteger)deUser.Properties["accountExpires"].Value;
                        Logger.log(4, "ActiveDirectory LoadAttribute Current high " + liDate.HighPart + " low " + liDate.LowPart);

                        // Old value rebuilt only for logging, as in
                        // ExtractAttributeActiveDirectoryDate.
                        iDate = ((long)liDate.HighPart << 32) + liDate.LowPart;
                        Logger.log(4, "ActiveDirectory LoadAttribute Current date " + iDate);

                        string strCurrentDate;

                        // The same sentinel that Extract reports as empty is logged as an empty
                        // current date.
                        if (iDate == 9223372032559808511 )
                        {
                            strCurrentDate = "";
                        }
                        else
                        {
                            strCurrentDate = DateTime.FromFileTime(iDate).ToShortDateString();
                        }
                        Logger.log(3, "ActiveDirectory LoadAttribute Current date " + strCurrentDate + "=" + iDate);

                        // An empty new value writes a fixed sentinel instead of a date.
                        if (sNewAttribute.Equals(""))
                        {
                            iDate = 9223372032559808510;
                        }
                        else
                        {
                            // The date text is parsed with the current culture and stored as UTC
                            // file-time ticks.
                            iDate = DateTime.Parse(sNewAttribute).ToFileTimeUtc();
                        }

                        Logger.log(4, "ActiveDirectory LoadAttribute New date " + sNewAttribute + "=" + iDate);

                        // The 64-bit value is split into two 32-bit halves. For example,
                        // 0x1_80000005 gives HighPart 1 and low 0x80000005. Because the low half
                        // is above 0x7fffffff, it becomes 5 and HighPart becomes 2, so the
                        // Convert.ToInt32 below does not overflow.
                        liDate.HighPart = Convert.ToInt32(iDate >> 32);
                        iDate = 0x00000000ffffffff & iDate;
                        if (iDate > 0x7fffffff)
                        {
                            Logger.log(4, "ActiveDirectory LoadAttribute New Low sign bit set ");
                            iDate = 0x7fffffff & iDate;
                            liDate.HighPart = liDate.HighPart + 1;
                        }

                        Logger.log(4, "ActiveDirectory LoadAttribute New high " + liDate.HighPart + " low " + 0x8FFFFFFF + " " + iDate);

                        int iDateLow;
                        iDateLow = Convert.ToInt32(iDate);
                        liDate.LowPart = iDateLow;
                        // Assigning the modified object back is what stages the change. bProcess
                        // is false so the generic write does not also run.
                        deUser.Properties["accountExpires"].Value = liDate;
                        bProcess = false;
                    }
                    else if (sStagingAttribute.Equals("distinguishedName"))
                    {
                        // The generic write never runs for the DN; a DN change is carried out as a
                        // move plus an optional rename.
                        bProcess = false;
                        // On Create the action's DN equals the DN just created, so no move is
                        // attempted.
                        if (deUser.Properties["distinguishedName"].Value.ToString().Equals(sNewAttribute, StringComparison.OrdinalIgnoreCase))
                        {
                            Logger.log(5, "ActiveDirectory LoadAttribute distinguishedName MoveToNewParent supressed for create");
                        }
                        else
                        {
                            try
                            {
                                // A failed move is only logged, and the rename step still runs
                                // against the entry's current DN.
                                MoveToNewParent(stProperties, deUser, sNewAttribute);
                            }
                            catch(Exception ex)
                            {
                                Logger.log(2, "Error: ActiveDirectory LoadAttribute distinguishedName MoveToNewParent failed  DN " + sNewAttribute);
                                Logger.log(2, "Error: ActiveDirectory LoadAttribute distinguishedName MoveToNewParent failed " + ex.Message);
                            }

                            // Compares the leading components, for example "CN=Demo User" in both
                            // DNs, to decide whether the object also needs a new name.
                            string sNewCN = Adapters.GetRDN(sNewAttribute);
                            string sCurrentCN = Adapters.GetRDN(deUser.Properties["distinguishedName"].Value.ToString());
                            Logger.log(2, "ActiveDirectory LoadAttribute distinguishedName CNs " + sNewCN + " & " + sCurrentCN);

                            if (!sNewCN.Equals(sCurrentCN,System.StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.log(2, "ActiveDirectory LoadAttribute distinguishedName change new CN " + sNewCN);
                                try
                                {
                                    // Pending property changes are committed before the rename and
                                    // again after it, so staged values are saved around the
                                    // immediate rename.
                                    deUser.CommitChanges();
                                    deUser.Rename(sNewCN);
                                    deUser.CommitChanges();
                                    bProcess = false;
                                }
                                catch (Exception ex)
                                {
                                    Logger.log(1, "Error: ActiveDirectory LoadAttribute Rename distinguishedName failed " + ex.Message);
                                }
                            }
                        }

                    }
                    else if (sStagingAttribute.Equals(sManagerMailAttribute))
                    {
                        Logger.log(5, "ActiveDirectory LoadAttribute " + sManagerMailAttribute + " ignored");
                    }
                    else if (sStagingAttribute.Equals("name") || sStagingAttribute.Equals("CN"))
                    {
                        // When the same line also changes the DN, the distinguishedName branch
                        // handles any rename, so a second rename from name or CN is suppressed.
                        if(Transaction.GetValueFromAttributes(sUserLine,"distinguishedName").Length > 0)
                        {
                            Logger.log(2, "Error: ActiveDirectory LoadAttribute " + sStagingAttribute + " and distinguishedName changed, " + sStagingAttribute + " rename supressed");
                            bProcess = false;
                        }
                        else if (deUser.Properties["CN"].Value.ToString().Equals(sNewAttribute))
                        {
                            Logger.log(5, "ActiveDirectory LoadAttribute no change to CN, rename supressed");
                            bProcess = false;
                        }
                        else if (deUser.Properties["name"].Value.ToString().Equals(sNewAttribute))
                        {
                            Logger.log(5, "ActiveDirectory LoadAttribute no change to CN, rename supressed");
                            bProcess = false;
                        }
                        else
                        {
                            try
                            {
                                // Commits pending changes, then renames to "CN=<new value>". If
                                // the rename throws, bProcess stays true and the generic write
                                // below runs for this attribute.
                                deUser.CommitChanges();
                                deUser.Rename("CN=" + sNewAttribute);
                                deUser.CommitChanges();
                                bProcess = false;
                            }
                            catch (Exception ex)
                            {
                                Logger.log(1, "Error: ActiveDirectory LoadAttribute Rename of " + sStagingAttribute + " failed " + ex.Message);
                            }
                        }
                    }

                    else if (sStagingAttribute.Equals("thumbnailPhoto") || sStagingAttribute.Equals("jpegPhoto"))
                    {
                        // A non-empty value is an image file path. Transaction.ImageScale turns it
                        // into bytes using the configured image size, which PropertyInit defaults
                        // to "104".
                        if (sNewAttribute.Length > 0)
                        {
                            byte[] bPhoto = Transaction.ImageScale(sNewAttribute, stProperties.stImageSize);
                            // The property is cleared before the new bytes are inserted, so it
                            // ends with a single image value.
                            deUser.Properties[sStagingAttribute].Value = null;
                            deUser.Properties[sStagingAttribute].Insert(0, bPhoto);
                            Logger.log(2, "ActiveDirectory LoadAttribute Update Image " + sStagingAttribute + "=" + sNewAttribute);
                        }
                        else
                        {
                            // A blank value removes the photo and commits at once.
                            Logger.log(2, "ActiveDirectory LoadAttribute Update with blank image");
                            deUser.Properties[sStagingAttribute].Value = null;
                            deUser.CommitChanges();
                        }
                        bProcess = false;
                    }

                    // The generic write, reached by mapped attributes that no branch above fully
                    // handled.
                    if (bProcess)
                    {
                        if (sStagingAttribute.Length ==0 )
                        { }
                        else if (deUser.Properties.Contains(sStagingAttribute))
                        {
                            // A property the entry already has is replaced by the single new
                            // string, or cleared when the new value is empty.
                            if (sNewAttribute.Length > 0)
                            {
                                deUser.Properties[sStagingAttribute].Value = sNewAttribute.ToString();
                                Logger.log(2, "ActiveDirectory LoadAttribute Update Staging " + sStagingAttribute + "=" + sNewAttribute);
                            }
                            else 
                            {
                                Logger.log(2, "ActiveDirectory LoadAttribute Clear Staging " + sStagingAttribute);
                                deUser.Properties[sStagingAttribute].Value = null;
                            }
                        }
                        else
                        {
                            // A property the entry does not have yet is added only when the new
                            // value is non-empty; clearing an absent property only logs.
                            if (sNewAttribute.Length > 0)
                            {
                                Logger.log(2, "ActiveDirectory LoadAttribute Add Staging " + sStagingAttribute + "=" + sNewAttribute);
                                deUser.Properties[sStagingAttribute].Add(sNewAttribute.ToString());
                            }
                            else
                            {
                                Logger.log(2, "ActiveDirectory LoadAttribute Clear Staging " + sStagingAttribute);
                            }
                        }
                    }
                }
                else
                {
                    // An unknown name stops the line. Pairs before it are already staged on the
                    // entry, and pairs after it are not applied.
                    Logger.log(1, "Error: ActiveDirectory LoadAttribute Metaverse schema does not contain " + sCurrentAttribute);
                    return -1;
                }
            }
            // Zero means every pair was consumed without reaching an unknown attribute.
            return 0;
        }



        /// <summary>
        /// Move an ActiveDirectory object to a new parent container
        /// </summary>
        /// <param name="deUser"></param>
        /// <param name="sNewParent"></param>
        public void MoveToNewParent(AdapterPropertyValues stProperties, DirectoryEntry deUser, string sNewParent)
        {
            string sParentDN, sContainerDN;
            string strResource = stProperties.stResource;

            DirectoryEntry deNewParent = null;

            // Pending property changes are committed first because MoveTo acts on the server
            // immediately.
            deUser.CommitChanges();

            // The new parent is everything after the first comma, with "dc=" raised to "DC=". For
            // example, "CN=Demo User,OU=Sales,dc=example,dc=com" gives
            // "OU=Sales,DC=example,DC=com".
            sParentDN = sNewParent.Substring(sNewParent.IndexOf(',') + 1).Replace("dc=", "DC=");
            sContainerDN = string.Format("LDAP://{0}/{1}", strResource, sParentDN);
            Logger.log(4, "ActiveDirectory MoveToNewParent, new parent " + sContainerDN);
            // The parent is bound with the same secure, optionally credentialed settings as the
            // other connections.
            deNewParent = new DirectoryEntry(sContainerDN);
            deNewParent.AuthenticationType = AuthenticationTypes.Secure;
            string sLogin = stProperties.stAdminAccount;
            if (sLogin.Length > 0)
            {
                Logger.log(3, "ActiveDirectory MoveToNewParent authenticate with user " + sLogin);
                deNewParent.Username = sLogin;
                deNewParent.Password = stProperties.stPasswd;
            }

            // MoveTo keeps the object's current RDN; LoadAttribute handles a name change
            // separately with Rename.
            deUser.MoveTo(deNewParent);

        }


        /// <summary>
        /// General routine to process CALLABEX action file into ActiveDirectory
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="aAction"></param>
        /// <param name="sAction"></param>
        /// <param name="oMess"></param>
        /// <param name="sManagerMailAttribute"></param>
        /// <returns></returns>
        public ArrayList Load(AdapterPropertyValues stProperties, ArrayList aAction, string sAction, CALLABEXMessage oMess, string sManagerMailAttribute )
        {
            // Holds LoadAttribute's return code and, before that, ReadSchema's, which is checked.
            // LoadAttribute's code is not used to stop the action.
            int r = 0;
            ArrayList msgList = new System.Collections.ArrayList();
            string sDN = "distinguishedName";
            string[] newline = new string[4];
            string[] rawline = new string[2];
            bool bContacts = false;
            string sResource = stProperties.stResource;
            string sSchema = stProperties.stSchema;
            string sDeletedContainer = stProperties.stDeletedContainer;
            string sRDN="",sResourceName,sUserLine,sUserAccountName,sUserContainerDN,sUserContainerPath, strPath,sPasswd,sAccountName,sParentPath,sPath;
            string sErrorMessage;
            Logger.log(2, "ActiveDirectory Version:" + strVersion);

            // Reads the schema only when Extract has not already prepared it on this instance.
            // Besides the maps, only the Active column name is copied on this path.
            if (!oSchema.bReady)
            {
                Logger.log(3,"ActiveDirectory Load read Schema");
                r = oSchema.ReadSchema(sSchema, "", htStagingIndex, htMetaIndex);
                if (r < 0)
                {
                    throw new CustomException("ActiveDirectory Load");
                }
                strActive = oSchema.strActive;
            }


            // Used only in log messages naming the attribute that carries the object's DN.
            string sAccountNameAttribute = "distinguishedName";
            // Any "contact" text in the search filter, in any case, switches creation to contact
            // objects, which get no account name, password or account control.
            if (stProperties.stSearchFilter.ToLower().Contains("contact"))
            {
                Logger.log(2, "ActiveDirectory Load ObjectType = Contact " + stProperties.stSearchFilter);
                bContacts = true;
            }

            // Each action is handled on its own. Most failures are logged into msgList and the
            // loop goes on; only a non-DN object name, or a failure outside the per-action try
            // blocks, ends the whole Load.
            for (int a = 0; a < aAction.Count; a++)
            {
                // Fields of an action line, as used below: [1] carries the label used in messages,
                // [2] the operation, [3] the attribute list (old values for Update) and [4] the
                // new attribute list for Update.
                newline = aAction[a].ToString().Split(Transaction.delim1, StringSplitOptions.None);
                sResourceName = Transaction.GetResourceName(aAction[a].ToString());
                sUserLine = newline[3];
                // The account name comes from the line's "accountName" pair and is used for the
                // new user's samAccountName and in messages.
                sAccountName = Transaction.GetValueFromAttributes(sUserLine, "accountName");
                rawline = newline[1].Split(Transaction.delim2, StringSplitOptions.None);    
           
                // Create User

                if (!Transaction.GetObjectName(aAction[a].ToString()).Contains("="))
                {
                    // Every action must name its object by DN, since binding, moving and deleting
                    // all use the DN as a path.
                    Logger.log(1, "Error: ActiveDirectory Load ObjectName is not a distinguishedName " + Transaction.GetObjectName(aAction[a].ToString()));
                    throw new CustomException("ActiveDirectory Load");
                }

                // Create user section **********************************************************
                if (newline[2].Equals("Create"))
                {
                    // The action's object name is the full DN of the object to create.
                    sUserAccountName = Transaction.GetObjectName(aAction[a].ToString());
                    sRDN = "";
                    if(oSchema.strCN.Length > 0)
                    {
                        sRDN = Transaction.GetValueFromAttributes(sUserLine, oSchema.strCN);
                    }

                    if (sUserAccountName.Length > 0)
                    {
                        Logger.log(3, "ActiveDirectory Load Create DN " + sAccountNameAttribute + " = " + sUserAccountName);
                    }
                    else
                    {
                        Logger.log(1, "Error: ActiveDirectory Load Create attribute ActiveDirectory DN " + sAccountNameAttribute + " not in Action File for Create");
                        throw new CustomException("ActiveDirectory Load");
                    }
                    // Create undo section
                    if (sAction.Equals("undo"))
                    {
                        // Undo of a Create binds the created object by its DN and deletes it.
                        sUserContainerPath = string.Format("LDAP://{0}/{1}", sResource,  sUserAccountName);
                                
                        try
                        {
                            Logger.log(3, "ActiveDirectory Load Create Undo UserContainer = " + sUserContainerPath);
                            Logger.log(1, "ActiveDirectory Load " + sResourceName + " Create undo " + sUserAccountName);
                            DirectoryEntry deUserContainer = new DirectoryEntry(sUserContainerPath);
                            deUserContainer.AuthenticationType = AuthenticationTypes.Secure;
                            if (stProperties.stAdminAccount.Length > 0)
                            {
                                deUserContainer.Username = stProperties.stAdminAccount;
                                deUserContainer.Password = stProperties.stPasswd;
                            }

                            // DeleteTree removes the object together with any child objects under
                            // it.
                            deUserContainer.DeleteTree();
                            deUserContainer.Close();

                            Transaction.Audit("ActiveDirectory Load " + sResourceName + " Create undo " + sUserAccountName);
                            msgList.Add("ActiveDirectory Load " + sResourceName + " Create undo " + sUserAccountName);
                        }
                        catch (Exception ex)
                        {
                            // The failure is recorded in msgList and the loop continues with the
                            // next action.
                            Logger.log(1, "Error: ActiveDirectory Load " + sResourceName + " failed to undo " + sAccountName);
                            msgList.Add("Error: ActiveDirectory Load " + sResourceName + " failed to undo " + sAccountName);
                            Logger.log(3, ex.ToString());
                            Logger.log(2, ex.StackTrace);
                        }

                    }
                    else
                    {
                        // Create Section
                        // Standard create
                        sPasswd = Adapters.PasswdGen(Transaction.GetValueFromAttributes(sUserLine, "passwdTemplate"));
                        // The password generated just above came from this line's passwdTemplate
                        // pair. It is kept for SetPassword and for the notification message.
                        sUserLine = newline[3];

                        try
                        {
                            Logger.log(1, "ActiveDirectory Load " + sResourceName + " Create do " + sUserAccountName);


                            // Strip of DN into common name _cn and container
                            sRDN = Transforms.SubstringLeft(sUserAccountName, 0, ",");
                            // Splits the DN at its first comma. For example, "CN=Demo
                            // User,OU=People,DC=example,DC=com" gives RDN "CN=Demo User" and
                            // parent "OU=People,DC=example,DC=com".
                            sParentPath = sUserAccountName.Substring(sRDN.Length + 1);

                            // The parent container is bound with the same resource and
                            // credentials, and the new child is added under it.
                            strPath = string.Format("LDAP://{0}/{1}", sResource,  sParentPath);

                            Logger.log(3, "ActiveDirectory Load Create do " + sRDN + " in UserContainer = " + strPath);
                            DirectoryEntry deUserContainer = new DirectoryEntry(strPath);
                            deUserContainer.AuthenticationType = AuthenticationTypes.Secure;
                            if (stProperties.stAdminAccount.Length > 0)
                            {
                                deUserContainer.Username = stProperties.stAdminAccount;
                                deUserContainer.Password = stProperties.stPasswd;
                            }

                            DirectoryEntry deNewUser = null;
                            // A contact is committed and refreshed right away, so LoadAttribute
                            // can read its distinguishedName.
                            if (bContacts)
                            {
                                deNewUser = deUserContainer.Children.Add(sRDN, "contact");
                                deNewUser.Properties["objectClass"].Value = "contact";
                                deNewUser.CommitChanges();
                                deNewUser.RefreshCache();
                            }
                            else
                            {
                                // The user must be committed before SetPassword can be invoked on
                                // it. RefreshCache loads server-set values such as
                                // distinguishedName, which LoadAttribute reads for group changes.
                                deNewUser = deUserContainer.Children.Add(sRDN, "user");
                                deNewUser.Properties["objectClass"].Value = "user";
                                deNewUser.Properties["samAccountName"].Value = sAccountName;
                                deNewUser.CommitChanges();
                                deNewUser.RefreshCache();

                                Logger.log(2, "ActiveDirectory Load " + sRDN + " Created Commited User " + sAccountName + " Set Password");
                                try
                                {
                                    // The password is set after the first commit. A failure is not
                                    // fatal: the object stays and the text sent in place of the
                                    // password changes.
                                    deNewUser.Invoke("SetPassword", new object[] { sPasswd });
                                    deNewUser.CommitChanges();
                                }
                                catch(Exception ex)
                                {
                                    // This text replaces the generated password in the
                                    // notification, so the recipient gets no unusable password.
                                    sPasswd = "Not Set. Call Helpdesk";
                                    Logger.log(1, "Error: ActiveDirectory Load Set Password failed " + ex.Message);
                                    msgList.Add("Error: ActiveDirectory Load Set Password failed " + ex.Message);
                                }

                                Logger.log(2, "ActiveDirectory Load " + sRDN + " Commited User passwd. Update attributes");
                                try
                                {
                                    // The account-control template (default 512) is ORed with 0x2,
                                    // so 512 becomes 514 and the new account starts disabled. A
                                    // non-numeric template makes Int32.Parse throw, which is
                                    // logged without stopping the create.
                                    int usercontrol = Int32.Parse(stProperties.stAccountControlTemplate);
                                    usercontrol |= 0x2;
                                    deNewUser.Properties["userAccountControl"].Value = usercontrol.ToString();
                                    // A pwdLastSet of 0 makes the directory require a password
                                    // change at next logon.
                                    deNewUser.Properties["pwdLastSet"].Value = "0";
                                }
                                catch (Exception ex)
                                {
                                    Logger.log(1, "Error: ActiveDirectory Load Set AccountControl " + stProperties.stAccountControlTemplate + " failed. " + ex.Message);
                                    msgList.Add("Error: ActiveDirectory Load Set AccountControl " + stProperties.stAccountControlTemplate + " failed. " + ex.Message);
                                }
                            }
                            // Applies the remaining mapped attributes. An Active column in the
                            // line can overwrite the disabled bit set above. The return code is
                            // not checked.
                            r = LoadAttribute(stProperties, ref deNewUser, sUserLine, sManagerMailAttribute);        // based on meta schema mapping
                            deNewUser.CommitChanges();
                            deNewUser.Close();
                            deUserContainer.Close();

                            Transaction.Audit("ActiveDirectory Load " + sResourceName + " Create " + sAction + " " + sUserAccountName);
                            msgList.Add("ActiveDirectory Load " + sResourceName + " Create " + sAction + " " + sUserAccountName);

                            try
                            {
                                // The notification receives the action line with an extra
                                // "passwd=<password>" pair and the manager mail value from the
                                // action. A mail failure is logged but leaves the create counted
                                // as done.
                                ArrayList alMail = oMess.CreateMessage(aAction[a].ToString() + Transaction.delim2[0] + "passwd=" + sPasswd, "",Transaction.GetValueFromAction(aAction[a].ToString(), sManagerMailAttribute));
                                msgList.AddRange(alMail);
                            }
                            catch(Exception ex)
                            {
                                Logger.log(1, "Error: ActiveDirectory Load " + rawline[0] + " Create " + ex.Message);
                                msgList.Add( "Error: ActiveDirectory Load " + rawline[0] + " Create " + ex.Message);
                                Logger.log(3, "ActiveDirectory Load Error for " + sRDN + " Created Commited User " + sAccountName);
                                Logger.log(3,ex.ToString());
                                Logger.log(3,ex.StackTrace);
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.log(1, "Error: ActiveDirectory Load " + rawline[0] + " Create Exception " + ex.Message);
                            msgList.Add("Error: ActiveDirectory Load " + rawline[0] + " Create Exception " + ex.Message);
                            Logger.log(3, "ActiveDirectory Load Error for " + sRDN + " Created Commited User " + sAccountName);
                            Logger.log(5, ex.StackTrace);
                        }
                    }

                }       // End of create block

                // Update section  ***************************************************
                if (newline[2].Equals("Update"))
                {
                    string sPreviousParentPath="";
                    // Undo applies the old values (field 3) to the object, addressed by the DN
                    // that GetUndoObjectName gives for it. A normal update applies the new values
                    // (field 4) to the action's DN.
                    if (sAction.Equals("undo"))
                    {
                        sUserLine = newline[3];        // undo new to undo old
                        sPreviousParentPath = Adapters.GetDNContainer(Transaction.GetObjectName(aAction[a].ToString()));
                        sUserAccountName = Transaction.GetUndoObjectName(aAction[a].ToString(),sDN);
                    }
                    else
                    {
                        sUserLine = newline[4];
                        sUserAccountName = Transaction.GetObjectName(aAction[a].ToString());
                    }

                    // An empty attribute list means there is nothing to change, and no connection
                    // is made.
                    if (sUserLine.Length > 0)
                    {
                        // Binds the object itself by its DN.
                        strPath = string.Format("LDAP://{0}", sResource + "/" + sUserAccountName);
                        
                        try
                        {
                            Logger.log(3, "ActiveDirectory Load Update AccountContainer = " + strPath);
                            DirectoryEntry deUserContainer = new DirectoryEntry(strPath);
                            deUserContainer.AuthenticationType = AuthenticationTypes.Secure;
                            if (stProperties.stAdminAccount.Length > 0)
                            {
                                deUserContainer.Username = stProperties.stAdminAccount;
                                deUserContainer.Password = stProperties.stPasswd;
                            }

                            sRDN = Adapters.GetRDN(sUserAccountName);
                            // The searcher is rooted at the object with its default filter and
                            // subtree scope, so it also returns any objects below it.
                            DirectorySearcher ds = new DirectorySearcher(deUserContainer);
                            Logger.log(3, "ActiveDirectory Load Update User " + sRDN + " DN " + sUserAccountName);
                            SearchResult sr = ds.FindOne();
                            SearchResultCollection src = ds.FindAll();
                            // More than one hit means the DN names an object with children. The
                            // update is refused and logged instead of guessing which entry to
                            // change.
                            if (src.Count > 1)
                            {
                                Logger.log(1, "Error: ActiveDirectory Load " + rawline[0] + " Update " + sAction + " suppressed ambiguous user " + Adapters.GetRDN(sUserAccountName) + " update suppressed " + sUserLine);
                                Logger.log(2, "ActiveDirectory failed Load searched in " + strPath + " for " + sRDN + " found " + src.Count + " objects");
                                msgList.Add("ActiveDirectory failed Load searched in " + strPath + " for " + sRDN + " found " + src.Count + " objects");
                            }
                            else
                            {
                                // The single hit is the object itself; LoadAttribute stages the
                                // changes and the commit below saves them.
                                DirectoryEntry user = src[0].GetDirectoryEntry();
                                Logger.log(3, "ActiveDirectory Load Update User path " + user.Path);
                                r = LoadAttribute(stProperties, ref user, sUserLine, sManagerMailAttribute);

                                Logger.log(3, "ActiveDirectory Load Update User " + sRDN + " commit");
                                user.CommitChanges();
                                // Delimiters in the message are replaced by "," and ":" so the
                                // audit line is readable.
                                string sMessage = "ActiveDirectory Load " + rawline[0] + " Update " + sAction + " " + Adapters.GetRDN(sUserAccountName) + " => " + sUserLine.Replace(Transaction.delim2[0], ",").Replace(Transaction.delimList[0], ":");
                                Logger.log(1, sMessage);
                                Transaction.Audit(sMessage);
                                msgList.Add(sMessage);
                                user.Close();
                            }
                            deUserContainer.Close();
                        }
                        catch (Exception ex)
                        {
                            Logger.log(1, "Error: ActiveDirectory Load " + rawline[0] + " Update of " + sAccountName + " Failed: " + ex.Message + " for " + strPath);
                            msgList.Add("Error: ActiveDirectory Load " + rawline[0] + " Update of " + sAccountName + " Failed: " + ex.Message + " for " + strPath);

                            Logger.log(2, ex.StackTrace);
                        }
                    }
                }         // End of Update block

                // Delete section ***************************************************
                
                if (newline[2].Equals("Delete"))
                {
                    // Delete never removes the object: "do" moves it into the deleted container
                    // and "undo" moves it back.
                    sUserAccountName = Transaction.GetObjectName(aAction[a].ToString());

                    Logger.log(3, "ActiveDirectory Load DN " + sDN + " = " + sUserAccountName);

                    Logger.log(3, "ActiveDirectory Load " + rawline[0] + " Delete " + sAccountName);

                    strPath = string.Format("LDAP://{0}/{1}", sResource, sUserAccountName.Substring(sUserAccountName.IndexOf("DC=", StringComparison.OrdinalIgnoreCase)));
                    DirectoryEntry deParent = new DirectoryEntry(strPath);
                    deParent.AuthenticationType = AuthenticationTypes.Secure;
                    if (stProperties.stAdminAccount.Length > 0)
                    {
                        deParent.Username = stProperties.stAdminAccount;
                        deParent.Password = stProperties.stPasswd;
                    }

                    sUserAccountName = Transaction.GetObjectName(aAction[a].ToString());

                    // Splits the DN into its parent container and its leading RDN; the RDN becomes
                    // the search filter.
                    sUserContainerDN = Adapters.GetDNContainer(sUserAccountName);
                    sRDN = Adapters.GetRDN(sUserAccountName);
                    Logger.log(3, "ActiveDirectory Load DN " + sUserAccountName + " CN " + sRDN + " " + sUserContainerDN);


                    DirectorySearcher searcher = new DirectorySearcher(deParent);
                    // Only the value after "=" is escaped, and the attribute type is kept. For
                    // example, "CN=Smith (Sales)" becomes the filter "(CN=Smith \28Sales\29)".
                    int iEquals = sRDN.IndexOf('=');
                    if (iEquals > 0)
                    {
                        searcher.Filter = "(" + sRDN.Substring(0, iEquals + 1) + EscapeFilterValue(sRDN.Substring(iEquals + 1)) + ")";
                    }
                    else
                    {
                        // An RDN without "=" is used as the whole filter expression.
                        searcher.Filter = "(" + sRDN + ")";
                    }

                    // The search runs from the domain root by RDN alone. If nothing matches,
                    // FindOne returns null, and the action is logged and skipped.
                    SearchResult sResult = searcher.FindOne();
                    if (sResult == null)
                    {
                        Logger.log(1, "Error: ActiveDirectory Load Delete cannot find " + sRDN);
                        msgList.Add("Error: ActiveDirectory Load Delete cannot find " + sRDN);
                        continue;
                    }
                    DirectoryEntry deUser = sResult.GetDirectoryEntry();
                    // The original container is everything after the first comma of the DN; undo
                    // moves the object back there.
                    sUserContainerDN = sUserAccountName.Substring(sUserAccountName.IndexOf(",") + 1);
                    Logger.log(3, "ActiveDirectory Load DN " + sUserAccountName + " " + sUserContainerDN);

                    // For undo, the object sits in the deleted container under its own name. It is
                    // addressed as "<Name>,<deleted container>" and moved back to its original
                    // parent.
                    if (sAction.Equals("undo"))
                    {
                        Logger.log(3, "ActiveDirectory Load " + rawline[0] + " Delete Undo User cn " + deUser.Name);
                        Logger.log(1, "ActiveDirectory Load " + rawline[0] + " Delete undo " + sRDN);

                        sPath = string.Format("LDAP://{0}/{1},{2}", sResource, deUser.Name, sDeletedContainer);
                        sParentPath = string.Format("LDAP://{0}/{1}", sResource, sUserContainerDN );
                        sErrorMessage = "ActiveDirectory Load " + rawline[0] + " Delete " + sAction + " " + sRDN;
                    }
                    else
                    {
                        Logger.log(3, "ActiveDirectory Load " + rawline[0] + " Delete User cn " + deUser.Name);
                        Logger.log(1, "ActiveDirectory Load " + rawline[0] + " Delete do " + sRDN);

                        // For a normal delete the object is addressed by its action DN and moved
                        // under the deleted container.
                        sPath = string.Format("LDAP://{0}/{1}", sResource, sUserAccountName);

                        sParentPath = string.Format("LDAP://{0}/{1}", sResource, sDeletedContainer);
                        sErrorMessage = "ActiveDirectory Load " + rawline[0] + " Delete " + sAction + " " + sRDN;
                    }

                    try
                    {
                        Logger.log(3, "ActiveDirectory Load " + rawline[0] + " Delete " + sAction + " UserContainer = " + sPath);
                        Logger.log(3, "ActiveDirectory Load " + rawline[0] + " Delete " + sAction + " Moveto UserContainer = " + sParentPath);

                        DirectoryEntry deUserContainer = new DirectoryEntry(sPath);
                        deUserContainer.AuthenticationType = AuthenticationTypes.Secure;
                        if (stProperties.stAdminAccount.Length > 0)
                        {
                            deUserContainer.Username = stProperties.stAdminAccount;
                            deUserContainer.Password =      stProperties.stPasswd;
                        }

                        DirectoryEntry newDEContainer = new DirectoryEntry(sParentPath);
                        newDEContainer.AuthenticationType = AuthenticationTypes.Secure;
                        if (stProperties.stAdminAccount.Length > 0)
                        {
                            newDEContainer.Username = stProperties.stAdminAccount;
                            newDEContainer.Password = stProperties.stPasswd;
                        }

                        // MoveTo keeps the object's RDN. A move failure is caught below and
                        // recorded without stopping the other actions.
                        deUserContainer.MoveTo(newDEContainer);
                        deUserContainer.Close();
                        newDEContainer.Close();

                        Transaction.Audit(sErrorMessage);
                        msgList.Add(sErrorMessage);
                    }
                    catch (Exception ex)
                    {
                        // The failing path is recorded both in the log and in the returned
                        // messages.
                        Logger.log(1, "Error: ActiveDirectory Load Delete " + ex.Message + " for " + sPath);
                        msgList.Add("Error: ActiveDirectory Load Delete " + ex.Message + " for " + sPath);
                        Logger.log(2, ex.ToString());
                        Logger.log(3, ex.StackTrace);
                    }
                }         // End of Delete Block
            
            }     // end loop through actions
            // The returned list holds every success, undo and error message from this run, in
            // order, including the notification entries from CreateMessage.
            return msgList;
        }

        /// <summary>
        /// Generate msos file for manual load
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="sAction">action requested</param>
        /// <param name="sManualFile">mso filename</param>
        /// <param name="sManagerMailAttribute"></param>
        /// <returns></returns>
        public int Manual(AdapterPropertyValues stProperties, string sAction, string sManualFile, string sManagerMailAttribute)
        {
            // Actions are fetched by adapter name (stName), not by server name.
            string strResource = stProperties.stName;
            string sDelimList = stProperties.stDelimList;

            string sUserLine, sUserAccountName, sUserContainerDN, sMetaAttribute, strParams="", newParent="";
            string[] rawline = new string[2];
            string[] sMetaValues = new string[32];
            string[] sAttributeList = new string[2];
            DateTime dStart = DateTime.Now;
            Hashtable htAction = new Hashtable();
            int iActionCount = 0;

            // The output file is created or overwritten and starts with a "//Begin" header line
            // carrying the start date.
            TextWriter tw = new StreamWriter(sManualFile);
            string header = string.Format("//Begin " + dStart.ToString("d"));
            tw.WriteLine(header);
            Logger.log(2, "ActiveDirectory Manual Update " + sAction + " written to file " + Directory.GetCurrentDirectory() + "\\" + sManualFile);
            
            if (iActionCount < 0)
            {
                Logger.log(1, "Error: ActiveDirectory manual ActionFile process. Exiting");
                throw new CustomException("ActiveDirectory manual");
            }
            // The last argument is passed as false. The count returned below counts update
            // attributes, not actions.
            ArrayList aAction = Transaction.GetActions(strResource, stProperties, false);
            Logger.log(3,"ActiveDirectory Manual number of actions  " + aAction.Count); 

            try
            {
                for (int i = 0; i < aAction.Count; i++)
                {
                    sUserAccountName = Transaction.GetObjectName(aAction[i].ToString());
                    sUserLine = ""; 
                    // The action's resource name is passed as the -domain argument of every
                    // command written for this action.
                    sUserContainerDN = Transaction.GetResourceName(aAction[i].ToString());

					sAttributeList = aAction[i].ToString().Split(Transaction.delim1, StringSplitOptions.None);

                    // A non-DN object name throws. The outer catch closes the file and rethrows,
                    // so the script may stop part way.
                    if (!sUserAccountName.Contains("="))
                    {
                        Logger.log(1, "Error: ActiveDirectory Manual ObjectName is not a distinguishedName " + sUserAccountName);
                        throw new CustomException("ActiveDirectory Load");
                    }

                    Logger.log(2, "ActiveDirectory Manual Action " + aAction[i].ToString() + " " + sAttributeList[2].ToString());
                    // Update writes up to two commands: a dsquery-dsmove pipeline for a DN change
                    // and a dsquery-dsmod pipeline for the other attributes.
                    if (sAttributeList[2].Equals("Update"))
                    {
                        if (sAction.Equals("undo"))
                        {
                            sUserLine = sAttributeList[3];
                        }
                        else
                        {
                            sUserLine = sAttributeList[4];
                        }

                        if (!sUserLine.Equals(""))
                        {
                            // The attribute list is split into "name=value" pairs. The value keeps
                            // any further "=" signs, and a pair with no "=" makes Substring throw.
                            rawline = sUserLine.Split(Transaction.delim2, StringSplitOptions.None);
                            strParams = "";
                            newParent = "";
                            for (int j = 0; j < rawline.Length; j++)
                            {    // Metaverse Attribute
                                string strCurrentAttribute = rawline[j].Substring(0, rawline[j].IndexOf('='));
                                string strNewValue = rawline[j].Substring(rawline[j].IndexOf('=') + 1);
                                Logger.log(4, "ActiveDirectory Manual " + strResource + " update " + sAction + " " + sUserAccountName + " => " + rawline[j]);
                                if ( sUserLine.Length == 0) { }
                                else if (htMetaIndex.Contains(strCurrentAttribute))
                                {      // Mapped schema attribute
                                    // A changed DN only supplies the new parent, which is
                                    // everything after its first comma. The object keeps its name.
                                    if (strCurrentAttribute.Equals("distinguishedName"))
                                    {
                                        newParent = strNewValue.Substring(strNewValue.IndexOf(',') + 1);
                                        Logger.log(4,"ActiveDirectory Manual update DN, newparent " + newParent);
                                    }
                                    else
                                    {
                                        if (htMetaIndex.Contains(strCurrentAttribute))
                                        {
                                            sMetaAttribute = htMetaIndex[strCurrentAttribute].ToString();
                                        }
                                        else
                                        {
                                            Logger.log(1, "Error: ActiveDirectory Manual create MetaVerse has no column " + strCurrentAttribute);
                                            throw new CustomException("ActiveDirectory Manual");
                                        }
                                        // The staging attribute name chooses the dsmod switch.
                                        // Each value is quoted as given, and unknown names are
                                        // logged and left out.
                                        switch (sMetaAttribute)
                                        { 
                                            case "givenName" :
                                                strParams = strParams + " -fn \"" + strNewValue + "\"";
                                                break;
                                            case "sn":
                                                strParams = strParams + " -ln \"" + strNewValue + "\"";
                                                break;
                                            case "displayName":
                                                strParams = strParams + " -display \"" + strNewValue + "\"";
                                                break;
                                            case "employeeID":
                                                strParams = strParams + " -empid \"" + strNewValue + "\"";
                                                break;
                                            case "description":
                                                strParams = strParams + " -desc \"" + strNewValue + "\"";
                                                break;
                                            case "physicalDeliveryOfficeName":
                                                strParams = strParams + " -office \"" + strNewValue + "\"";
                                                break;
                                            case "telephoneNumber":
                                                strParams = strParams + " -tel \"" + strNewValue + "\"";
                                                break;
                                            case "mail":
                                                strParams = strParams + " -email \"" + strNewValue + "\"";
                                                break;
                                            case "mobile":
                                                strParams = strParams + " -mobile \"" + strNewValue + "\"";
                                                break;
                                            case "facsimileTelephoneNumber":
                                                strParams = strParams + " -fax \"" + strNewValue + "\"";
                                                break;
                                            case "title":
                                                strParams = strParams + " -title \"" + strNewValue + "\"";
                                                break;
                                            case "manager":
                                                strParams = strParams + " -mgr \"" + strNewValue + "\"";
                                                break;
                                            case "department":
                                                strParams = strParams + " -dept \"" + strNewValue + "\"";
                                                break;
                                            case "company":
                                                strParams = strParams + " -company \"" + strNewValue + "\"";
                                                break;
                                            case "homeDirectory":
                                                strParams = strParams + " -hmdir \"" + strNewValue + "\"";
                                                break;
                                            case "homeDrive":
                                                strParams = strParams + " -hmdrv \"" + strNewValue + "\"";
                                                break;
                                            // The value here is the Y/N active flag. "Y" becomes
                                            // -disabled NO and anything else becomes -disabled
                                            // YES.
                                            case "userAccountControl":
                                                if (strNewValue.ToUpper().Equals("Y"))
                                                {
                                                    strNewValue = "NO";
                                                    strParams = strParams + " -disabled \"" + strNewValue + "\"";
                                                }
                                                else
                                                {
                                                    strNewValue = "YES";
                                                    strParams = strParams + " -disabled \"" + strNewValue + "\"";
                                                }
                                               break;
                                            default:
                                                Logger.log(2, "ActiveDirectory Manual " + strResource + " update cannot map " + sMetaAttribute);
                                                break;
                                        }
                                        // Counts every non-DN metaverse pair of an update,
                                        // including pairs with no matching switch. Manual returns
                                        // this count, and creates add nothing to it.
                                        iActionCount++;
                                    }
                                }
                                else
                                {
                                    Logger.log(2, "ActiveDirectory Manual " + strCurrentAttribute + " not in Metaverse");
                                }
                            }
                            // The move is written before the modify line, so the script applies
                            // the move first.
                            if (newParent.Length >0)
                            {
                                // Substring(3) drops the "CN=" prefix of the RDN, so "CN=Demo
                                // User" is queried as "Demo User".
                                tw.WriteLine("dsquery user -name \"" + Adapters.GetRDN(sUserAccountName).Substring(3) + "\" -domain " + sUserContainerDN + " | dsmove -newparent " + newParent);
                            }
                            if (strParams.Length > 0)
                            {
                                tw.WriteLine("dsquery user -name \"" + Adapters.GetRDN(sUserAccountName).Substring(3) + "\" -domain " + sUserContainerDN + " | dsmod user" + strParams);
                            }
                        }
                    }
                    else if (sAttributeList[2].Equals("Create"))
                    {
                        string sAccountName = "";
                        string sContainerDN;
                        // Create uses field 3, the attribute list of the new object, for both do
                        // and undo.
                        sUserLine = sAttributeList[3];
                        if (!sUserLine.Equals(""))
                        {
                            rawline = sUserLine.Split(Transaction.delim2, StringSplitOptions.None);
                            // An account create needs a distinguishedName staging attribute. Its
                            // absence throws and stops the script.
                            if (!htStagingIndex.Contains("distinguishedName"))
                            {
                                Logger.log(1, "Error: ActiveDirectory Manual Schema must contain distinguishedName for an account create");
                                throw new CustomException("ActiveDirectory Manual");
                            }
                            sContainerDN = htStagingIndex["distinguishedName"].ToString();
                            strParams = "";
                            // The account name is read from the whole action line and becomes the
                            // -samid argument.
                            sAccountName = Transaction.GetValueFromAttributes(aAction[i].ToString(), "accountName");
                            Logger.log(3, "ActiveDirectory Manual Create DN " + sContainerDN + " = " + sUserAccountName);
                            if (sAction.Equals("undo"))
                            {
                                Logger.log(2, "ActiveDirectory Manual Create undo " + strResource + sContainerDN);
                                // Undo of a create removes the object by its DN.
                                tw.WriteLine("dsrm \"" + sUserAccountName + "\"");
                            }
                            else
                            {
                                for (int j = 0; j < rawline.Length; j++)
                                {    // Metaverse Attribute
                                    string strCurrentAttribute = rawline[j].Substring(0, rawline[j].IndexOf('='));
                                    string strNewValue = rawline[j].Substring(rawline[j].IndexOf('=') + 1);
                                    Logger.log(3, "ActiveDirectory Manual create " + strResource + " update " + sAction + " " + sUserAccountName + " => " + strCurrentAttribute + "=" + strNewValue);
                                    // Manager mail and the password template are not account
                                    // attributes, and memberAdd is treated as memberOf. Any other
                                    // name that is not a metaverse column stops the whole script.
                                    if (strCurrentAttribute == sManagerMailAttribute) { }
                                    else if ( strCurrentAttribute == "passwdTemplate") { }
                                    else
                                    {
                                        if (strCurrentAttribute.Equals("memberAdd", System.StringComparison.OrdinalIgnoreCase))
                                        {
                                            sMetaAttribute = "memberOf";
                                        }
                                        else if (htMetaIndex.Contains(strCurrentAttribute))
                                        {
                                            sMetaAttribute = htMetaIndex[strCurrentAttribute].ToString();
                                        }
                                        else
                                        {
                                            Logger.log(1, "Error: ActiveDirectory Manual create MetaVerse has no column " + strCurrentAttribute);
                                            throw new CustomException("ActiveDirectory Manual");
                                        }
                                        // Empty values add no switch, so dsadd leaves those
                                        // attributes unset.
                                        if (strNewValue.Length >0)
                                        {
                                            switch (sMetaAttribute)
                                            {
                                                case "distinguishedName":
                                                    sContainerDN = strNewValue;
                                                    break;
                                                case "givenName":
                                                    strParams = strParams + " -fn \"" + strNewValue + "\"";
                                                    break;
                                                case "sn":
                                                    strParams = strParams + " -ln \"" + strNewValue + "\"";
                                                    break;
                                                case "displayName":
                                                    strParams = strParams + " -display \"" + strNewValue + "\"";
                                                    break;
                                                case "employeeID":
                                                    strParams = strParams + " -empid \"" + strNewValue + "\"";
                                                    break;
                                                case "description":
                                                    strParams = strParams + " -desc \"" + strNewValue + "\"";
                                                    break;
                                                case "physicalDeliveryOfficeName":
                                                    strParams = strParams + " -office \"" + strNewValue + "\"";
                                                    break;
                                                case "telephoneNumber":
                                                    strParams = strParams + " -tel \"" + strNewValue + "\"";
                                                    break;
                                                case "manager":
                                                    strParams = strParams + " -mgr \"" + strNewValue + "\"";
                                                    break;
                                                case "department":
                                                    strParams = strParams + " -dept \"" + strNewValue + "\"";
                                                    break;
                                                case "memberOf":
                                                    // The delimiter is used as a regular-expression
                                                    // pattern, and each match becomes a closing and
                                                    // opening quote. For example, "G1;G2" with ";" gives
                                                    // -memberOf "G1" "G2".
                                                    strParams = strParams + " -memberOf \"" + Regex.Replace(strNewValue, sDelimList, "\" \"") + "\"";
                                                    break;
                                            }
                                        }
                                    }
                                }
                                // A fresh password is generated from this line's passwdTemplate
                                // and written into the command as plain text.
                                tw.WriteLine("dsadd user \"" + sUserAccountName + "\" -samid " + sAccountName + " -domain " + sUserContainerDN + " -pwd " + Adapters.PasswdGen(Transaction.GetValueFromAttributes(sUserLine, "passwdTemplate")) + strParams);
                            }
                        }
                    }
                    else if (sAttributeList[2].Equals("Delete"))
                    {
                        // Delete actions write no command in either direction.
                        if (sAction.Equals("undo"))
                        {
                        }
                        else
                        {
                        }
                    }
                }
            }

            catch (Exception ex)
            {
                Logger.log(1, "Error: ActiveDirectory Manual " + ex.Message);
                Logger.log(3,ex.ToString());
                Logger.log(3,ex.StackTrace);
                // The writer is closed before the rethrow so the lines written so far reach the
                // file.
                tw.Close();
                throw new CustomException("ActiveDirectory ExtractAttribute ");
            }

            tw.Close();
            // Returns the number of update attribute pairs handled, not the number of commands
            // written.
            return iActionCount;
        }


        //****************************************************************************
        /// Groups loader

        /// <summary>
        /// Cursive routine to find group members. Circular membership is detected and terminated
        /// </summary>
        /// <param name="htNestedGroups">returned hashtable with users DN and lil of Top Level Groups</param>
        /// <param name="de">certifier and DE to AD</param>
        /// <param name="sGroup">object that inherits membership</param>
        /// <param name="sParentHierarchy">lets the lower records know what is above it</param>
        public static void ExtractMembers(ref Hashtable htNestedGroups, DirectoryEntry de, string sGroup, ArrayList sParentHierarchy)
        {
            // The first entry of the hierarchy is always the top-level group that started this
            // walk; it is used only in circularity messages.
            string sTopLevelGroup = sParentHierarchy[0].ToString();
            // Finds the objects that list sGroup in their memberOf, that is, its direct members,
            // anywhere under the root. The group DN is escaped for the filter.
            DirectorySearcher searcher = new DirectorySearcher(de)
            {
                SearchRoot = de,
                SearchScope = SearchScope.Subtree,
                Filter = "(memberOf=" + EscapeFilterValue(sGroup) + ")"
            };
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("groupType");
            searcher.PageSize = 1000;
            SearchResultCollection mresults = searcher.FindAll();
            foreach (SearchResult mresult in mresults)
            {
                // Writes one progress dot per member found, since a large directory can make this
                // walk slow.
                Console.Write(".");
                DirectoryEntry member = mresult.GetDirectoryEntry();

                // Member DNs are matched exactly against the hierarchy and the table keys, in the
                // hierarchy's case-sensitive ArrayList.Contains and the table's case-insensitive
                // lookup.
                string sMberDN = member.Properties["distinguishedName"].Value.ToString();

                // The recursion stops when a member is already in its own hierarchy, which
                // includes the top-level group itself.
                if (sParentHierarchy.Contains(sMberDN))
                {
                    Logger.log(1, "Error: Active Directory ExtractMembers found circular recursion of " + GetNameFromDNs(sTopLevelGroup)
                                        + " in " + GetNameFromDNs(sGroup));
                }

                else
                {
                    // Users have no groupType, so the null value converts to 0 and they are
                    // skipped. Only security-enabled global, universal and domain-local groups
                    // match; for example, a global security group has 0x80000002, which as an int
                    // is -2147483646.
                    int i = Convert.ToInt32(member.Properties["groupType"].Value);
                    if (i == unchecked((int)(GroupType.SECURITY_ENABLED | GroupType.ACCOUNT_GROUP))
                        || i == unchecked((int)(GroupType.SECURITY_ENABLED | GroupType.UNIVERSAL_GROUP))
                        || i == unchecked((int)(GroupType.SECURITY_ENABLED | GroupType.RESOURCE_GROUP)))
                    {
                        // The member group's entry collects every ancestor on the current path.
                        // For example, along Top, A, B, group B gets [Top, A]. If B is also
                        // reached straight from Top, Top is added again, and Extract's Dedupe pass
                        // removes the repeat.
                        ArrayList alList = new ArrayList();  // copy ParentHeirarchy down a level by stacking new item
                        // An existing list is extended in place, so paths found earlier from other
                        // top-level groups are kept.
                        if(htNestedGroups.Contains(sMberDN))
                        {
                            alList = (ArrayList) htNestedGroups[sMberDN];
                            foreach (string i2 in sParentHierarchy)
                            {
                                 alList.Add(i2);
                             }
                             htNestedGroups[sMberDN] = alList;
                        }
                        else
                        {
                            foreach (string i2 in sParentHierarchy)
                            {
                                alList.Add(i2);
                            }
                            htNestedGroups.Add(sMberDN, alList);
                        }
                        // Each member recurses with its own copy of the hierarchy, so
                        // siblings do not see groups added by each other.
                        ArrayList alChildHierarchy = new ArrayList(sParentHierarchy);
                        // The member group is pushed onto its own copy of the path and searched in
                        // turn, until a member already on the path stops the walk.
                        alChildHierarchy.Add(sMberDN);
                        ExtractMembers(ref htNestedGroups, de, sMberDN, alChildHierarchy);
                    }

                }

            }

        }

        /// <summary>
        /// Psuedo function to convert distinguisedName eg. "CN=Demo User,OU=People,DC=example,DC=com" to CN=Demo User;
        /// </summary>
        /// <param name="sDNs">a Distinguished name</param>
        /// <returns></returns>
        private static string GetNameFromDNs(string sDNs)
        {
            // Each ";"-separated DN is cut from its first "CN=" to the next comma, and the pieces
            // are returned joined by ";" with a trailing ";".
            string sReply = "";
            string[] sNames = sDNs.Split(new Char[] { ';' });
            string sName;
            foreach (var item in sNames)
            {
                // A DN with no "CN=", or with no comma after it, makes IndexOf return -1 and
                // Substring throw.
                sName = item.Substring(item.IndexOf("CN="));
                sName = sName.Substring(0, sName.IndexOf(','));
                sReply = sReply + sName + ";";
            }
            return sReply;
        }

        /// <summary>
        /// String to remove duplicates of an object from an arraylist of objects
        /// ExtractMembers may detect an object more than once, The inner object adds itself in its membership tree
        /// </summary>
        /// <param name="arr"></param>
        /// <returns></returns>

        private static ArrayList Dedupe(ArrayList arr)
        {
            // Compares each entry only with the entry just before it, which works because the list
            // is sorted first.
            string sLastString = "";
            // Sorts the list passed in; Extract replaces the table value with the returned list
            // anyway.
            arr.Sort();
            ArrayList alOut = new ArrayList();
            foreach (string i in arr)
            {
                // An entry is dropped when its text contains the previous entry's text. For
                // example, [CN=B, CN=A, CN=A] sorts to [CN=A, CN=A, CN=B] and gives [CN=A, CN=B].
                // The previous entry is updated even for dropped items.
                if (sLastString.Length > 0 && i.Contains(sLastString)) { }
                else { alOut.Add(i); }
                sLastString = i;
            }
            return alOut;
        }

        /// <summary>
        /// Escape a value for use inside an LDAP search filter
        /// </summary>
        /// <param name="sValue"></param>
        /// <returns></returns>
        private static string EscapeFilterValue(string sValue)
        {
            // Null or empty is returned unchanged, so callers build filters such as "(name=)" from
            // an empty value.
            if (string.IsNullOrEmpty(sValue))
            {
                return sValue;
            }
            // Backslash, asterisk, parentheses and NUL are each replaced by a backslash and two
            // hex digits, so they match literally instead of acting as filter syntax. For example,
            // "a*(b)" becomes "a\2a\28b\29".
            StringBuilder sb = new StringBuilder();
            foreach (char c in sValue)
            {
                switch (c)
                {
                    case '\\':
                        sb.Append("\\5c");
                        break;
                    case '*':
                        sb.Append("\\2a");
                        break;
                    case '(':
                        sb.Append("\\28");
                        break;
                    case ')':
                        sb.Append("\\29");
                        break;
                    case '\0':
                        sb.Append("\\00");
                        break;
                    default:
                        sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// Extract Role Groups
        /// </summary>
        /// <param name="de"></param>
        /// <param name="sGroup"></param>
        /// <param name="sTopLevelGroup"></param>
        public void ExtractMembers(DirectoryEntry de, string sGroup, string sTopLevelGroup)
        {
            int iGroupType;
            string sMberDN;
            // Looks only at direct members of sGroup, with no recursion. Each matching security
            // group gets sTopLevelGroup added to its entry.
            DirectorySearcher searcher = new DirectorySearcher(de)
            {
                SearchRoot = de,
                SearchScope = SearchScope.Subtree,
                Filter = "(memberOf=" + EscapeFilterValue(sGroup) + ")",
                PageSize = 1000
            };
            searcher.PropertiesToLoad.Add("distinguishedName");
            searcher.PropertiesToLoad.Add("groupType");
            searcher.PropertiesToLoad.Add("sAMaccountType");
            searcher.PropertiesToLoad.Add("member");
            SearchResultCollection mresults = searcher.FindAll();
            foreach (SearchResult mresult in mresults)
            {
                DirectoryEntry member = mresult.GetDirectoryEntry();
                sMberDN = member.Properties["distinguishedName"].Value.ToString();

                // Only a member equal to the top-level group counts as circular here; any other
                // cycle stays out of this walk because it does not recurse.
                if (sTopLevelGroup.Equals(sMberDN, System.StringComparison.OrdinalIgnoreCase))
                {
                    Logger.log(1, "Error: ActiveDirectory ExtractMembers circular recursion of " + sTopLevelGroup
                        + " in " + sGroup);
                }

                else
                {
                    // The same three security group types as the static overload; users and
                    // distribution groups are skipped.
                    iGroupType = Convert.ToInt32(member.Properties["groupType"].Value);
                    if (iGroupType == unchecked((int)(GroupType.SECURITY_ENABLED | GroupType.ACCOUNT_GROUP))
                           || iGroupType == unchecked((int)(GroupType.SECURITY_ENABLED | GroupType.UNIVERSAL_GROUP))
                           || iGroupType == unchecked((int)(GroupType.SECURITY_ENABLED | GroupType.RESOURCE_GROUP)))
                    {
                        Logger.log(5, "ExtractMembers Group " + sTopLevelGroup + " member " + sMberDN);
                        if (htNestedGroups.Contains(sMberDN))
                        {
                            // The table value is a delimited string here. For example, a group
                            // found under TopA and then TopB holds "TopA<d>TopB".
                            htNestedGroups[sMberDN] = htNestedGroups[sMberDN] + Transaction.delimList[0] + sTopLevelGroup;
                        }
                        else
                        {
                            htNestedGroups.Add(sMberDN, sTopLevelGroup);
                        }
                    }

                }
            }

        }         // End of ExtractMembers routine

        // Role routines ------------------------------------------------------------------

        /// <summary>
        /// read meta for roles
        /// </summary>
        /// <param name="strPropertyFile"></param>
        /// <param name="intProperty"></param>
        /// <param name="dtID"></param>
        /// <param name="stProperties"></param>
        /// <param name="htRoles"></param>
        /// <param name="htManagedGroups"></param>
        public void Roles(string strPropertyFile, int intProperty, ref DataTable dtID, ref AdapterPropertyValues stProperties,
            ref Hashtable htRoles, ref Hashtable htManagedGroups)
        {
            // Property instances are numbered from 1 and read until the first missing number. Each
            // instance names a role column whose roles are merged into htRoles.
            int intPropertyInstance = 1;

            // Each pass reloads the properties for one instance; GetRoleTemplates then adds that
            // column's roles, and a later instance replaces the value for a role it repeats.
            while (CALLABEXProperties.PropertyExists("ActiveDirectoryRoleAttribute" + intProperty + "-" + intPropertyInstance))
            {
                stProperties = PropertyLoad(strPropertyFile, "ActiveDirectory", stProperties, intProperty, intPropertyInstance);
                htRoles = GetRoleTemplates(stProperties, dtID, ref htRoles);
                intPropertyInstance++;
            }

            // Managed groups are derived once, after every instance has been merged, so a group's
            // mode reflects all roles.
            htManagedGroups = GetManagedGroups(htRoles);
        }
        /// <summary>
        /// Get managed groups from Domain Controller
        /// </summary>
        /// <param name="htRoles"></param>
        /// <returns></returns>
        public Hashtable GetManagedGroups(Hashtable htRoles)
        {
            // Counts group entries across all roles, duplicates included; it is used only in the
            // final log line.
            int i = 0;
            string sNextGroup, sMode = "loose";
            string sGroups;
            Hashtable htManagedGroups = new Hashtable();

            foreach (DictionaryEntry p in htRoles)
            {
              // Each role value looks like "mode<d>g1<d>g2", as GetRoleGroups builds it. A
              // delimiter is appended so the last group is also ended by one.
              sGroups = p.Value.ToString() + Transaction.delimList[0];
                // The first field is the mode, "strict" or "loose", and the rest is the group
                // list.
                sMode = sGroups.Substring(0, sGroups.IndexOf(Transaction.delimList[0]));
                sGroups = sGroups.Substring(sGroups.IndexOf(Transaction.delimList[0]) + Transaction.delimList[0].Length);
                Logger.log(5, "Active Directory GetManagedGroups Role=" + p.Key + " mode=" + sMode + " Groups=" + sGroups);

                while (sGroups.Length > 0)
                {
                    sNextGroup = sGroups.Substring(0, sGroups.IndexOf(Transaction.delimList[0]));
                    sGroups = sGroups.Substring(sGroups.IndexOf(Transaction.delimList[0]) + Transaction.delimList[0].Length);
                    // A group shared by several roles becomes loose as soon as any role lists it
                    // as loose, and never goes back to strict. For example, strict from one role
                    // and then loose from another gives loose.
                    if (htManagedGroups.ContainsKey(sNextGroup))
                    {
                        string oldmode = htManagedGroups[sNextGroup].ToString();
                        if (!oldmode.Equals(sMode) && sMode.Equals("loose"))
                        {
                            htManagedGroups.Remove(sNextGroup);
                            Logger.log(4,"Active Directory GetManagedGroups updated group mode " + sMode + " for " + sNextGroup);
                            htManagedGroups.Add(sNextGroup,sMode);
                        }
                    }
                    else
                    {
                        htManagedGroups.Add(sNextGroup,sMode);
                    }
                    i++;
                }
            }

            foreach (DictionaryEntry p in htManagedGroups)
            {
                Logger.log(3,"Active Directory GetManagedGroups " + p.Key);            }
            // The count is of group occurrences over all roles, not of distinct groups.
            Logger.log(2,"Active Directory GetManagedGroups found " + i + " Groups");

            return htManagedGroups;
        }

        /// <summary>
        /// Process Meta Name into Role Templates
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="dt"></param>
        /// <param name="htRoles"></param>
        /// <returns></returns>
        public Hashtable GetRoleTemplates(AdapterPropertyValues stProperties, DataTable dt, ref Hashtable htRoles)
        {

            string sKey, sValue;
            int iRoles = 0;
            DataRow[] drRoles;
            Hashtable htRoleArray = new Hashtable();

            try
            {
                // The role column must exist in the identity table; otherwise the method throws,
                // and the catch below rethrows after logging.
                if (dt.Columns.Contains(stProperties.stRoleAttribute))
                {
                    drRoles = dt.Select();
                    for (int r = 0; r < drRoles.Length; r++)
                    {
                        // Role names are lower-cased, so "Sales" and "sales" in different rows
                        // give one role.
                        sKey = drRoles[r][stProperties.stRoleAttribute].ToString().ToLower();
                        // htRoleArray remembers every role already looked up in this call,
                        // including roles with no groups, so each distinct role reaches the
                        // directory at most once per call.
                        if (!htRoleArray.ContainsKey(sKey) && !sKey.Equals(""))
                        {
                            htRoleArray.Add(sKey, null);
                            // An empty result (role object missing or without groups) leaves
                            // htRoles unchanged for that role.
                            sValue = GetRoleGroups(stProperties, sKey);
                            if (!sValue.Equals(""))
                            {
                                // A role from an earlier attribute instance that is already
                                // present is replaced.
                                htRoles[sKey] = sValue;
                                Logger.log(2, "ActiveDirectory GetRoleTemplates " + sKey + " " + sValue);
                                iRoles++;
                            }
                         }
                    }
                }
                else
                {
                    Logger.log(1, "Error: ActiveDirectory GetRoleTemplates no attribute " + stProperties.stRoleAttribute + " in Person Metadirectory");
                    throw new CustomException("ActiveDirectory GetRoleTemplates");
                }
            }
            catch (Exception ex)
            {
                Logger.log(1, "Error: ActiveDirectory GetRoleTemplates role=" + stProperties.stRoleAttribute + " failed with " + ex.Message);
                Logger.log(2, ex.StackTrace);
                throw new CustomException("ActiveDirectory GetRoleTemplates");
            }
            Logger.log(2, "ActiveDirectory GetRoleTemplates found " + iRoles + " roles");
            return htRoles;
        }

        /// <summary>
        /// Process meta into single role group, search filter or ";" separated list
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="sRole"></param>
        /// <returns></returns>
        public string GetRoleGroups(AdapterPropertyValues stProperties, string sRole)
        {
            string sMode = "loose";
            string sContainerPath;
            string sRoleGroups = "";
            string sRoleGroup, sDescription;
            ArrayList aRoles = new ArrayList();

            sContainerPath = string.Format("LDAP://{0}/CN={1},{2}", stProperties.stResource, sRole, stProperties.stRoleContainer);
            DirectoryEntry deContainer = new DirectoryEntry(sContainerPath);
            deContainer.AuthenticationType = AuthenticationTypes.Secure;
            if (stProperties.stAdminAccount.Length > 0)
            {
                deContainer.Username = stProperties.stAdminAccount;
                deContainer.Password = stProperties.stPasswd;
            }

            // find a mode parameter on the role
            try
            {
                // A description containing "strict" in any case makes the role strict. A missing
                // description gives a null Value, whose ToString throws, and that falls back to
                // loose.
                sDescription = deContainer.Properties["description"].Value.ToString().ToLower();
                if (sDescription.ToLower().Contains("strict"))
                {
                    sMode = "strict";
                }
            }
            catch (Exception)
            {
                sMode = "loose";
            }


            PropertyValueCollection pc;
            try
            {
                // The role's groups are the groups the role object is a member of. DirectoryEntry
                // binds on first property access, so a missing role object surfaces here and
                // yields an empty result.
                pc = deContainer.Properties["memberOf"];
            }
            catch (Exception)
            {
                Logger.log(1, "Warning: Active Directory GetRoleGroups. Cannot find Role " + sRole + " in " + stProperties.stRoleContainer);
                return "";
            }

            // Null values are skipped; the rest are collected for sorting.
            IEnumerator role = pc.GetEnumerator();
            while (role.MoveNext())
            {
                if (role.Current != null)
                {
                    sRoleGroup = role.Current.ToString();
                    aRoles.Add(sRoleGroup);
                }
            }

            // Sort them into a string
            aRoles.Sort();
            role = aRoles.GetEnumerator();
            while (role.MoveNext())
            {
                sRoleGroups = sRoleGroups + role.Current.ToString() + Transaction.delimList[0];
            }
            if (sRoleGroups.Length > 0)
            {
                // The mode goes in front of the sorted, delimited group DNs. For example,
                // "strict<d>CN=G1,…<d>CN=G2,…" with the trailing delimiter removed.
                sRoleGroups = sMode + Transaction.delimList[0] + sRoleGroups.Substring(0, sRoleGroups.Length - Transaction.delimList[0].Length);
            }
            else
            {
                Logger.log(1, "Warning: Active Directory GetRoleGroups. Role " + sRole + " has no groups assigned to it");
            }

            // Empty when the role has no groups; GetRoleTemplates then leaves the role out.
            return sRoleGroups;
        }

        /// <summary>
        /// Add User To Active Directory Groups
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="sUserName"></param>
        /// <param name="sListOfGroups"></param>
        /// <returns></returns>
        public int AddUserToGroup(AdapterPropertyValues stProperties, string sUserName, string sListOfGroups)
        {
            string sNextGroup;
            string sContainerPath;
            string sResource = stProperties.stResource;

            try
            {
                // A delimiter is appended so every group is followed by one. The loop stops when
                // only a delimiter's length remains, and empty entries from doubled delimiters are
                // skipped.
                sListOfGroups = sListOfGroups + Transaction.delimList[0];
                while (sListOfGroups.Length > Transaction.delimList[0].Length)
                {
                    Logger.log(3, "Active Directory AddUserToGroup User " + sUserName + " GroupList " + sListOfGroups);
                    sNextGroup = sListOfGroups.Substring(0, sListOfGroups.IndexOf(Transaction.delimList[0]));
                    sListOfGroups = sListOfGroups.Substring(sListOfGroups.IndexOf(Transaction.delimList[0]) + Transaction.delimList[0].Length);
                    if (sNextGroup.Length > 0)
                    {
                        Logger.log(2, "Active Directory AddUserToGroup   User " + sUserName + " to " + sNextGroup);

                        // A value starting "CN=" is treated as a group DN and bound directly. Any
                        // other value is a group name, looked up under the domain root.
                        if (sNextGroup.StartsWith("CN=", System.StringComparison.OrdinalIgnoreCase))
                        {
                            sContainerPath = string.Format("LDAP://{0}/{1}", sResource, sNextGroup);
                            Logger.log(3, "Active Directory DelUserfromGroup Group " + sNextGroup + " path " + sContainerPath);
                        }
                        else
                        {
                            sContainerPath = string.Format("LDAP://{0}", sResource);
                            Logger.log(3, "Active Directory DelUserfromGroup Group " + sNextGroup + " search path " + sContainerPath);
                        }
                        DirectoryEntry deContainer = new DirectoryEntry(sContainerPath);
                        deContainer.AuthenticationType = AuthenticationTypes.Secure;
                        if (stProperties.stAdminAccount.Length > 0)
                        {
                            deContainer.Username = stProperties.stAdminAccount;
                            deContainer.Password = stProperties.stPasswd;
                        }
                        if (sNextGroup.StartsWith("CN=", System.StringComparison.OrdinalIgnoreCase))
                        {
                            // sUserName is the member's DN, as Load passes it; adding it to member
                            // and committing changes the group at once.
                            deContainer.Properties["member"].Add(sUserName);
                            deContainer.CommitChanges();
                        }
                        else
                        {
                            // The group name is escaped for the filter, and the search covers the
                            // whole subtree under the resource root.
                            DirectorySearcher searchGroup = new DirectorySearcher(deContainer)
                            {
                                SearchScope = SearchScope.Subtree,
                                Filter = "(&(objectClass=group)(name=" + EscapeFilterValue(sNextGroup) + "))"
                            };
                            searchGroup.PropertiesToLoad.Add("member");
                            SearchResultCollection resultGroup = searchGroup.FindAll();

                            // Exactly one match is required. None or several are logged and that
                            // group is skipped, while the remaining groups are still processed.
                            if (resultGroup.Count == 0)
                            {
                                Logger.log(1, "Error: ActiveDirectory AddUserToGroup cannot find " + sNextGroup + " in " + sContainerPath);
                            }
                            else if (resultGroup.Count > 1)
                            {
                                Logger.log(1, "Error: ActiveDirectory AddUserToGroup found multiple entries for " + sNextGroup + " in " + sContainerPath);
                            }
                            else
                            {
                                Logger.log(3, "ActiveDirectory AddUserToGroup found " + sNextGroup);
                                DirectoryEntry sGroup = resultGroup[0].GetDirectoryEntry();
                                sGroup.Properties["member"].Add(sUserName);
                                sGroup.CommitChanges();
                            }
                        }
                        deContainer.Close();
                    }
                }
            }

            catch (Exception ex)
            {
                // Any exception ends the loop; groups later in the list are not processed, and the
                // caller receives a CustomException.
                Logger.log(1, "Error: ActiveDirectory AddUserToGroup failed: " + ex.Message);
                throw new CustomException("ActiveDirectory AddUserToGroup");
            }
            return 0;
        }

        /// <summary>
        /// Remove User From Active Directory Groups
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="sUserName"></param>
        /// <param name="sListOfGroups"></param>
        /// <returns></returns>
        public int DelUserFromGroup(AdapterPropertyValues stProperties, string sUserName, string sListOfGroups)
        {
            string sNextGroup;
            string sContainerPath="";
            string sResource = stProperties.stResource;

            try
            {
                Logger.log(3, "Active Directory DelUserFromGroup User " + sUserName + " GroupList " + sListOfGroups);
                // Mirrors AddUserToGroup: each delimited entry is a group DN or a group name, and
                // the member DN is removed from it.
                sListOfGroups = sListOfGroups + Transaction.delimList[0];
                while (sListOfGroups.Length > 1)
                {
                    sNextGroup = sListOfGroups.Substring(0, sListOfGroups.IndexOf(Transaction.delimList[0]));
                    sListOfGroups = sListOfGroups.Substring(sListOfGroups.IndexOf(Transaction.delimList[0]) + Transaction.delimList[0].Length);
                    Logger.log(2, "Active Directory DelUserfromGroup User " + sUserName + " from " + sNextGroup);

                    // DN entries are bound directly; plain names are searched for under the
                    // resource root.
                    if (sNextGroup.StartsWith("CN=", System.StringComparison.OrdinalIgnoreCase))
                    {
                        sContainerPath = string.Format("LDAP://{0}/{1}", sResource, sNextGroup);
                        Logger.log(3, "Active Directory DelUserfromGroup Group " + sNextGroup + " path " + sContainerPath);
                    }
                    else
                    {
                        sContainerPath = string.Format("LDAP://{0}", sResource);
                        Logger.log(3, "Active Directory DelUserfromGroup Group " + sNextGroup + " search path " + sContainerPath); 
                    }
                    DirectoryEntry deContainer = new DirectoryEntry(sContainerPath);
                    deContainer.AuthenticationType = AuthenticationTypes.Secure;
                    if (stProperties.stAdminAccount.Length > 0)
                    {
                        deContainer.Username = stProperties.stAdminAccount;
                        deContainer.Password = stProperties.stPasswd;
                    }

                    if (sNextGroup.StartsWith("CN=", System.StringComparison.OrdinalIgnoreCase))
                    {
                        // Removing the DN from member and committing takes effect at once for this
                        // group.
                        deContainer.Properties["member"].Remove(sUserName);
                        deContainer.CommitChanges();
                    }
                    else
                    {
                        // Name lookup with an escaped filter, requiring a single match as in
                        // AddUserToGroup.
                        DirectorySearcher searchGroup = new DirectorySearcher(deContainer)
                        {
                            SearchScope = SearchScope.Subtree,
                            Filter = "(&(objectClass=group)(name=" + EscapeFilterValue(sNextGroup) + "))"
                        };
                        searchGroup.PropertiesToLoad.Add("member");
                        SearchResultCollection resultGroup = searchGroup.FindAll();

                        if (resultGroup.Count == 0)
                        {
                            Logger.log(1, "Error: ActiveDirectory DelUserFromGroup cannot find " + sNextGroup + " in " + sContainerPath);
                        }
                        else if (resultGroup.Count > 1)
                        {
                            Logger.log(1, "Error: ActiveDirectory DelUserFromGroup found multiple entries for " + sNextGroup + " in " + sContainerPath);
                        }
                        else
                        {
                            Logger.log(3,"ActiveDirectory DelUserFromGroup found " + sNextGroup);
                            DirectoryEntry sGroup = resultGroup[0].GetDirectoryEntry();
                            sGroup.Properties["member"].Remove(sUserName);
                            sGroup.CommitChanges();
                        }
                    }
                        deContainer.Close();
                }
            }
            
            catch (Exception ex)
            {
                // Any failure stops the remaining removals and surfaces to the caller as a
                // CustomException.
                Logger.log(1, "Error: ActiveDirectory DelUserFromGroup failed: " + ex.Message);
                throw new CustomException("ActiveDirectory DelUserToGroup");
            }
            return 0;
        }

        // Properties subroutines
        public AdapterPropertyValues PropertyInit()
        {
            // The adapter starts from the shared defaults and then sets its own.
            AdapterPropertyValues stProperties = new AdapterPropertyValues();
            stProperties = Adapters.PropertyInit(stProperties);
            // 512 is the template that Load ORs with 0x2, so new accounts are created disabled; an
            // Active column in the action can enable them.
            stProperties.stAccountControlTemplate = "512";        // Normal account
            stProperties.stExtractMode = "single";
            stProperties.stFilterValueDelim = ":";
            stProperties.stImageSize = "104";
            stProperties.stPasswordTemplate = "CvcnCvcc";
            // The default extract and update-mode contact detection both work from this filter;
            // without "contact" in it, Load creates user objects.
            stProperties.stSearchFilter = "(&(objectCategory=Person)(objectClass=user))";
            return stProperties;
        }

        public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty1, int iProperty2)
        {
            // Reads the role column for one numbered instance from the property
            // "<adapter>Attribute<p1>-<p2>", passing the current role attribute as the third
            // argument.
            stProperties.stRoleAttribute = CALLABEXProperties.PropertyValue(sPropertyFile, sAdapter + "Attribute" + iProperty1 + "-" + iProperty2, stProperties.stRoleAttribute);
            // Echoes the property key to the console as each instance is loaded.
            Console.WriteLine(sAdapter + "Attribute" + iProperty1 + "-" + iProperty2);
            return stProperties;
        }
        public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
        {
            // The identity variant of the adapter switches extract mode to "add" before the shared
            // property loader runs.
            if (sAdapter.Equals("ActiveDirectoryIdentity", System.StringComparison.OrdinalIgnoreCase))
            {
                stProperties.stExtractMode = "add";
            }
            return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
        }
        
    }

}
