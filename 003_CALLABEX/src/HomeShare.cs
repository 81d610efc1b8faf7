/*
 * Reads the Windows file shares of one remote host over WMI into DataTable rows, and carries out
 * Create, Update and Delete actions on per-user shares and home directories. Extract connects
 * through WMIConnect, enumerates Win32_Share, and hands each share to ExtractAttribute, which
 * fills a row through htMetaIndex and then runs a chain of filters. Load splits each sorted action
 * string and, for forward runs or "undo" runs, calls CreateDir, SetDirPerms, CreateShare,
 * DeleteShare, MoveDirectory and DeleteDir. Most of these calls sit in loops of up to four tries
 * with a one-second pause before each try. Both entry points first run oSchema.ReadSchema, which
 * fills htMetaIndex and htStagingIndex and supplies the account, active, join and display property
 * names that the helpers read from the fields. Directories are created and moved by starting
 * cmd.exe on the remote host through Win32_Process.Create.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Management;


namespace CALLABEX
{
    public class HomeShare
    {
        #region _GlobalVariables_
        /// <summary>
        /// Written to the log at the start of every Extract call, together with the WMI build
        /// number of the local machine.
        /// </summary>
        public string      strVersion           = "1.4.10";
        public string      strAccountName       { get; set;}    // Schema saved userid, nxNAME
        /// <summary>
        /// Extraction matches this name against meta attribute names case-insensitively, but the
        /// Update branch of Load uses a case-sensitive Equals, so the schema spelling must match
        /// the spelling in the action strings.
        /// </summary>
        public string      strActive            { get; set; }    // Schema property that identifies if the account is active
        public string      strDisplayName       { get; set; }   // Schema property that holds the Caption Name
        public string      strJoin              { get; set; }    // Schema join property

        public string      strRoleOnly          { get; set; }    // Schema property that indentifies all users as globally assigned aka role

        /// <summary>
        /// Passed unchanged to Transforms.Transform for every extracted value; nothing in this
        /// class adds entries to it.
        /// </summary>
        public Hashtable   htLookupValues       = new Hashtable();
        /// <summary>
        /// Maps each meta attribute (the DataRow column name) to a Win32_Share property name, and
        /// Load maps attribute names from action strings through it in the same way. An empty value
        /// marks a computed column such as resource or Trustee. Extract clears it before
        /// ReadSchema, but Load does not.
        /// </summary>
        public Hashtable   htMetaIndex          = new Hashtable(StringComparer.InvariantCultureIgnoreCase);        // indexed by 'AMP attributes, content is Adapter Attributes
        /// <summary>
        /// Set of source property names the schema declares. ExtractAttribute logs a mapping whose
        /// target is not in this set and leaves that column empty for the share.
        /// </summary>
        public Hashtable   htStagingIndex       = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        public ArrayList   alDelta              = new ArrayList();  // an array of attributes that require delta provisioning
        public ArrayList   alNoSync             = new ArrayList();   // List of attributes not to be sync'ed
        public ArrayList   alDate               = new ArrayList();
        public ArrayList   alConcat             = new ArrayList();

        /// <summary>
        /// Holds the schema after ReadSchema. Extraction later reads its htEvaluate, liConcat,
        /// htConcat and htUniqueAttributes, so ReadSchema must run before any row is built.
        /// </summary>
        public Schema      oSchema              = new Schema();
        #endregion
        /// <summary>
        /// Process homeshare users. Every share of the resource is read through Win32_Share.
        /// It extracts the share attributes, including the trustees of the share directory.
        /// NOTE: You need administrative permissions on all your shares, to execute this code correctly. You need add to current account a 
        /// administrative role, on each machine. Since we want to provision a big number of users, that could be a very hard task. 
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="dt"></param>
        /// <param name="htUniqueValues"></param>
        /// <param name="htUniqueAttributes"></param>
        /// <returns></returns>
        #region _ExtractFunctions_
        public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
        {
            // Counts only the rows actually added to dt. Filtered shares are not counted, and the
            // count is the return value.
            int iCount = 0;
            int iSchemaCount;
            string strResource;
            string strVariable = "";
            string[] aValue = new string[4];
            string[,] aMultivalue = new string[128, 2];     // Array to hold multivalue attribute pairs
            string strLoadMode = stProperties.stLoadMode;
            string strSchema = stProperties.stSchema;

            Logger.log(2, "HomeShare Version: " + strVersion);
            // No scope is given, so this reads the WMI setting of the machine running the code,
            // not of stResource. The object is disposed right after its build number is logged.
            ManagementObject mBuild = new ManagementObject(@"Win32_WMISetting=@");
            Logger.log(2, "HomeShare WMI version " + mBuild["BuildVersion"]);
            mBuild.Dispose();

            // dt is passed by ref, so a caller that passes null gets back the table created here.
            if (dt == null)
            {
                dt = new DataTable();
            }

            // Clearing both indexes lets repeated Extract calls on the same instance start from a
            // fresh mapping instead of mixing in entries from an earlier schema.
            htMetaIndex.Clear();
            htStagingIndex.Clear();
            // Fills htStagingIndex and htMetaIndex and returns a count that Extract does not check
            // further. Load, by contrast, rejects a negative count.
            iSchemaCount = oSchema.ReadSchema(strSchema, strLoadMode, htStagingIndex, htMetaIndex);
            // Replaces the caller's reference with the schema's table, so the caller and
            // CheckUniqueAttributes work on the same object.
            htUniqueAttributes  = oSchema.htUniqueAttributes;
            strAccountName      = oSchema.strAccountName;
            strActive           = oSchema.strActive;
            strJoin             = oSchema.strJoin;
            strDisplayName      = oSchema.strDisplayName;
            alNoSync            = oSchema.alNoSync;
            alDelta             = oSchema.alDelta;
            // Receives the filled htMetaIndex, so it has to follow ReadSchema and precede the
            // first NewRow.
            Adapters.InitializeMeta(dt, htMetaIndex);

            // Validations

            if (strJoin.Equals(""))
            {
                // A schema without a join property stops the run before any connection is made.
                Logger.log(1, "Error: HomeShare Extract Schema " + strSchema + " has no join property");
                throw new CustomException("HomeShare Schema");
            }

            // Connect with WMI and read Win32_Share

            try
            {
                strResource = stProperties.stResource;
                // Throws CustomException when the connection fails, and the catch below logs it
                // and throws a new one in its place.
                ManagementScope msCache = WMIConnect(stProperties);

                strVariable = stProperties.stAccountContainer;
                // The account container must be set even though extraction only checks it. Load
                // uses the same property as the root folder for home directories.
                if (strVariable.Length == 0)
                {
                    Logger.log(1, "Error: HomeShare Extract blank AcoountContainer Property");
                    throw new CustomException("HomeShare Extract");
                }

                // Extracting

                ObjectQuery oQuery = new ObjectQuery("SELECT * FROM Win32_Share");
                // Each enumerated share gets its own row from NewRow. Such a row is not part of
                // the table until Rows.Add, so a share that is filtered out leaves nothing behind.
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(msCache, oQuery);
                foreach (ManagementObject oShare in searcher.Get())
                {
                    DataRow drRow = dt.NewRow();
                    // The row and htUniqueValues are passed by ref. ExtractAttribute returns true
                    // only when every filter keeps the share.
                    if (ExtractAttribute(stProperties, msCache, oShare, ref drRow, ref htUniqueValues))
                    {
                        dt.Rows.Add(drRow);
                        iCount++;
                    }
                }

                searcher.Dispose();
                msCache.Connect();
            }
            catch (Exception ex)
            {
                // Any failure inside the try, including the account container check and errors
                // from ExtractAttribute, ends up as this one generic exception after the message
                // and stack trace are logged.
                Logger.log(1, "Error: HomeShare Extract " + ex.Message);
                Logger.log(2, ex.StackTrace);
                throw new CustomException("HomeShare Extract");
            }

            return iCount;
        }

        /// <summary>
        /// Fills one DataRow from one Win32_Share object and decides whether to keep it. For each
        /// htMetaIndex entry the value comes from a computed source, the InstallDate cast, an empty
        /// string for null, or the property's text. The value then passes through
        /// ExtractActiveAttribute and Transforms.Transform before it is stored in the column named
        /// by the meta key. After every column is set, concatenation and unique checks run,
        /// followed by three chained filters that can only turn the decision off. Any exception is
        /// logged with the attribute being processed and thrown again as CustomException.
        /// </summary>
        public bool ExtractAttribute(AdapterPropertyValues stProperties, ManagementScope ms, ManagementBaseObject oShare, ref DataRow dr, ref Hashtable htUniqueValues)
        {
            string strSchemaAttribute       = "";
            string strMetaAttribute, strMetavalue;

            // The resource column gets the adapter's stName, not the host name in stResource.
            string strResource              = stProperties.stName;
            string strInactiveContainer     = stProperties.stInactiveContainer;
            string sFilterAttribute         = stProperties.stFilterAttribute;
            string sFilterValue             = stProperties.stFilterValue;

            int    iCount                   = 0;
            bool   bCommit                  = false;
            try {
                PropertyDataCollection pdcProperties = oShare.Properties;

                // Hashtable order is arbitrary, so columns are filled in no set order. Each step
                // depends only on its own attribute, so the order does not change the result.
                foreach (DictionaryEntry de in htMetaIndex) {
                    strMetaAttribute    = de.Key.ToString();
                    // Reads the same entry again through the indexer. The result equals de.Value.
                    strSchemaAttribute  = htMetaIndex[strMetaAttribute].ToString();
                    strMetavalue        = "";
                    // An empty mapping means the column has no Win32_Share property behind it.
                    // Only "resource" and "Trustee" get a value here, and any other unmapped
                    // column stays empty but still goes through the active check and the
                    // transform.
                    if (strSchemaAttribute == "") {
                        if (strMetaAttribute.Equals("resource", StringComparison.OrdinalIgnoreCase)) {
                            strMetavalue = strResource;
                        }
                        else if (strMetaAttribute.Equals("Trustee", StringComparison.OrdinalIgnoreCase)) {
                            // Makes one security query per share on the lowercased share path and
                            // yields a sorted, delimiter-joined list of "Domain\Name" trustees.
                            strMetavalue = GetDirPerms(stProperties, ms, oShare["Path"].ToString().ToLower());
                        }
                    }
                    else if (!htStagingIndex.Contains(strSchemaAttribute)) {
                        Logger.log(1, "Error: HomeShare ExtractAttribute Metaverse Attribute " + strMetaAttribute + " not in staging " + strSchemaAttribute);
                    }
                    else if (strSchemaAttribute.Equals("InstallDate", StringComparison.OrdinalIgnoreCase)) {
                        try {
                            DateTime idate = (DateTime) oShare[strSchemaAttribute];
                            Logger.log(5, "HomeShare ExtractAttribute InstallDate " + idate);
                            strMetavalue = idate.ToString();
                        }
                        catch (Exception) {
                            strMetavalue = "";
                        }
                    }
                    else if (oShare.Properties[strSchemaAttribute].Value == null) {
                        strMetavalue = "";
                    }
                    else {
                        strMetavalue = oShare[strSchemaAttribute].ToString();
                    }

                    // Only the column named by strActive is replaced, with Y or N derived from the
                    // share path. Every other value passes through unchanged.
                    strMetavalue = ExtractActiveAttribute(stProperties, strMetaAttribute, oShare, strMetavalue);
                    // Applies the schema's evaluate rules. The first list delimiter is the same
                    // one GetDirPerms uses to join trustees.
                    strMetavalue = Transforms.Transform(oSchema.htEvaluate, strMetaAttribute, strMetavalue, htLookupValues, Transaction.delimList[0]);
                    // The column name is the meta key, so dt needs a column for every htMetaIndex
                    // key or this assignment throws.
                    dr[strMetaAttribute] = strMetavalue;
                }
                // Runs once after every column is set, so concatenations and unique checks see the
                // final transformed values.
                Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);
                Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);
                // Adapters.ExtractFilter sets the first decision. The two filters that follow can
                // only turn true into false, never the reverse.
                bCommit = Adapters.ExtractFilter(stProperties, dr);
                bCommit = ExtractFilterDeleted(stProperties, oShare, bCommit);
                // Type is compared as text against "0", so any other share type is skipped.
                bCommit = ExtractFilterUserShare(oShare["Type"].ToString(), bCommit);

                if (bCommit) {
                    // strDisplayName must be a key of htMetaIndex. Otherwise the lookup yields
                    // null, ToString throws, and the catch turns that into a failure of the whole
                    // extraction.
                    Logger.log(4, "Homeshare ExtractAttribute Added " + oShare[htMetaIndex[strDisplayName].ToString()] + "\n");
                    iCount++;
                }
                else {
                    Logger.log(4, "Homeshare ExtractAttribute Skipped Filtered " + sFilterAttribute + " " + sFilterValue + " for " + oShare[htMetaIndex[strDisplayName].ToString()] + "\n");
                }
            }
            catch (Exception ex) {
                // strSchemaAttribute still holds the last mapped property, so the log names the
                // attribute being processed when the failure happened.
                Logger.log(1, "Error: HomeShare ExtractAttribute " + strSchemaAttribute + " " + ex.Message);
                Logger.log(2, ex.StackTrace);
                Logger.log(2, "");
                throw new CustomException("HomeShare ExtractAttribute");
            }
            return bCommit;
        }

        private string ExtractActiveAttribute(AdapterPropertyValues stProperties, string sMetaAttribute, ManagementBaseObject oShare, string strMetaValue)
        {
            string strReturn = strMetaValue;
            if (sMetaAttribute.Equals(strActive, StringComparison.OrdinalIgnoreCase))
            { 
                string strInactiveContainer = stProperties.stInactiveContainer;
                string strPath              = oShare["Path"].ToString().ToLower();
                Logger.log(5, "HomeShare ExtractActiveAttribute Path " + strPath + " contains " + strInactiveContainer);
                // With no inactive container configured, every share is reported active.
                strReturn = "Y";
                if (!string.IsNullOrEmpty(strInactiveContainer) && strPath.Contains(strInactiveContainer.ToLower()))
                {
                    strReturn = "N";
                }
            }
            return strReturn;
        }

        /// <summary>
        /// Filter if the cs object is in the Deleted container.
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="oShare"></param>
        /// <param name="bCommit"></param>
        /// <returns></returns>
        private bool ExtractFilterDeleted(AdapterPropertyValues stProperties, ManagementBaseObject oShare, bool bCommit)
        {
            string strDeletedContainer = stProperties.stDeletedContainer;
            string strPath             = oShare["Path"].ToString();
            // Starts from the incoming decision, so a share already rejected stays rejected.
            bool   bReturn             = bCommit;
            // With no deleted container configured, nothing is filtered here.
            if     (string.IsNullOrEmpty(strDeletedContainer))
            {
                // Do nothing
            }
            else if (strPath.ToLower().Contains(strDeletedContainer.ToLower()))
            {
                bReturn = false;
                Logger.log(5, "ActiveDirectory ExtractFilterDeleted " +  strDeletedContainer + " " + strPath + " " + bReturn.ToString());
            }
            return bReturn;
        }
        /// <summary>
        /// Only disk drive shares (Type 0) are user shares
        /// </summary>
        /// <param name="sMetaValue"></param>
        /// <param name="bCommit"></param>
        /// <returns></returns>
        public bool ExtractFilterUserShare(string sMetaValue, bool bCommit)
        {
            // Compares the exact text, so only a Type of "0" keeps the incoming decision.
            bool bReturn = bCommit;
            if (sMetaValue != "0")
            {
                bReturn = false;
                Logger.log(4, "Homeshare ExtractFilterUser Skipped " + sMetaValue + " Type not a User Share");
            }
            return bReturn;
        }
        #endregion

        #region _LoadFunctions_
        public int LoadAttribute(string sUser, string sMetaName, string sAttributeValue)
        {
            int iReturn = 0;
            return iReturn;
        }
        /// <summary>
        /// WMI connect function
        /// </summary>
        /// <param name="stProperties"></param>
        /// <returns></returns>
        private static ManagementScope WMIConnect(AdapterPropertyValues stProperties)
        {
            // Builds the remote namespace path \\resource\root\CIMv2. For example, resource
            // "srv01" gives \\srv01\root\CIMv2.
            string strResource = stProperties.stResource;
            ConnectionOptions op = new ConnectionOptions();
            // Credentials are set only when an admin account is configured. Otherwise
            // ConnectionOptions keeps its defaults, and WMI connects as the identity of the
            // running process.
            if (stProperties.stAdminAccount.Length > 0)
            {
                op.Username = stProperties.stAdminAccount;
                op.Password = stProperties.stPasswd;
            }
            ManagementScope scope;
            string strConnect = @"\\" + strResource + @"\root\CIMv2";
            try
            {
                Logger.log(3, "HomeShare connect " + strConnect);
                scope = new ManagementScope(strConnect, op);
                // Connecting at once makes an unreachable host or a rejected login fail here, as a
                // CustomException, rather than on the first query.
                scope.Connect();
            }
            catch (Exception ex)
            {
                Logger.log(1, "Error: HomeShare WMIConnect to " + strResource + " failed " + ex.Message);
                Logger.log(2, ex.StackTrace);
                throw new CustomException("HomeShare WMIConnect");
            }
            return scope;
        }
        /// <summary>
        /// Load data from AMP Tools to the shares. Possible actions are Create, Update, and Delete
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="aAction"></param>
        /// <param name="sAction"></param>
        /// <returns></returns>
        public ArrayList Load(AdapterPropertyValues stProperties, ArrayList aAction, string sAction)
        {
            int             iSchemaCount;
            string          sEntry, sDelta, sLDAPAttribute;
            string          sDirValue               = "";
            string          sMetaAttribute, sMetaValue;
            string          sShareContainer         = "";
            string          sAccountName            = "";
            string          sOperation              = "";
            // Collects one text line per outcome, for the caller. Failures start with "Error:",
            // and successes are also written to the audit trail.
            ArrayList       aOutput                 = new ArrayList();

            string[] keys = new string[2];      // Message Table Key
            string[] msg = new string[2];      // Message Table Value
            string[] sEntryArray                    = new string[16];

            string sAdminAccount   = stProperties.stAdminAccount;       // Authorized to add users to groups
            string sSchema         = stProperties.stSchema;
            // Holds the inactive container name. Load joins it under the account container as a
            // subfolder, for example "D:\Home" and "Disabled" give D:\Home\Disabled.
            string sEntryContainer = stProperties.stInactiveContainer;
            string sDeleteContainer= stProperties.stDeletedContainer;
            string sPasswd         = stProperties.stPasswd;
            string sContainer      = stProperties.stAccountContainer;

            // Read the schema extensions and create the saved attribute to delta type Hashtable
            iSchemaCount = oSchema.ReadSchema(sSchema, "", htStagingIndex, htMetaIndex);
            // Unlike Extract, Load keeps any earlier entries in the indexes and only rejects a
            // negative schema count.
            if (iSchemaCount < 0)
            {
                throw new CustomException("HomeShare Load");
            }
            strAccountName = oSchema.strAccountName;
            strActive = oSchema.strActive;
            strJoin = oSchema.strJoin;
            strDisplayName = oSchema.strDisplayName;
            alNoSync = oSchema.alNoSync;
            alDelta = oSchema.alDelta;

            // sort the provisioning commands
            aAction.Sort();

            // Share Value Assignment
            string sResource = stProperties.stResource;

            // Connect with WMI
            ManagementScope ms = WMIConnect(stProperties);
            // One searcher serves every action. Each call to its Get runs the query again, so
            // later lookups see shares created or deleted earlier in the same run.
            ObjectQuery ocQuery = new ObjectQuery("Select * from Win32_Share");
            ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, ocQuery);



            // The actions run in the order produced by aAction.Sort, which compares the entries as
            // strings, not in the order they were submitted.
            for (int i = 0; i < aAction.Count; i++)
            {
                // Establish the provisoning action
                sEntryArray = aAction[i].ToString().Split(Transaction.delim1, StringSplitOptions.None);
                // Establish the UID value from the delta entry
                sAccountName = Transaction.GetResourceName(aAction[i].ToString());                  // entry path
                // The object name serves as the share name, the directory name and the trustee
                // account name. Field 2 of the split entry is the operation. Create reads its
                // attribute list from field 3, and Update reads field 3 on undo and field 4
                // otherwise.
                sDelta = Transaction.GetObjectName(aAction[i].ToString());         // ObjectName - containing Attribute,value pairs
                
                // Call Provisioning actions
                if (sEntryArray[2].Equals("Create"))
                {
                    // On undo, a Create is reversed by removing the share and then the directory.
                    // Otherwise the directory, its permissions and the share are created in that
                    // order.
                    Logger.log(1, "Homeshare Load Create " + sAction + " " + sDelta);

                    // On an create undo then delete the created object. Run only on undo
                    if (sAction.Equals("undo"))
                    {
                        // Delete share and directory created on the expected side
                        if (!DeleteShare(searcher, sDelta))
                        {
                            Logger.log(1, "Error: Homeshare Load " + keys[0] + " Create undo delete share " + sDelta);
                            aOutput.Add("Error: Homeshare Load " + keys[0] + " Create undo delete share " + sDelta);
                        }

                        // DeleteDir removes the directory only when it was created today, so
                        // undoing an older Create leaves the directory and reports an error.
                        // Success is reported only when the directory delete succeeded, even if
                        // the share delete failed.
                        if (DeleteDir(ms, sContainer + @"\" + sDelta))
                        {
                            Transaction.Audit("Homeshare Load " + sResource + " Create undo " + sDelta);
                            aOutput.Add("Homeshare Load " + sResource + " Create undo " + sDelta);
                        }
                        else
                        {
                            Logger.log(1, "Error: Homeshare Load " + keys[0] + " Create undo delete directory " + sDelta);
                            aOutput.Add("Error: Homeshare Load " + keys[0] + " Create undo delete directory " + sDelta);
                        }
                    }
                    // Create share and appropriate directorie on the expected side. Run on Expected action.
                    else
                    {
                        // Validation: The Root Dir needs to be filled.
                        if (sContainer.Equals(""))
                        {
                            // A blank root folder aborts the whole Load, including actions not yet
                            // processed.
                            throw new CustomException("HomeShare Load");
                        }

                        // Build attribute list properties with values, excluding object class
                        // Run through the rest of the sEntryArray and parse from @ to \u25A1 and convert to Attribute
                        sOperation = sEntryArray[3];
                        // Appending the delimiter terminates the last pair, so the loop consumes
                        // the list pair by pair until it is empty. For example,
                        // "Name=user1<d>Caption=Home" takes "Name=user1", then "Caption=Home",
                        // then stops.
                        sOperation += Transaction.delim2[0];
                        while (sOperation.Length > 0)
                        {
                            // Extract the next LDAP Attribute to be set
                            sEntry = sOperation.Substring(0, sOperation.IndexOf(Transaction.delim2[0]));
                            // Only the first '=' splits a pair, so a value may itself contain '='.
                            sMetaAttribute = sEntry.Substring(0, sEntry.IndexOf('='));
                            sMetaValue = sEntry.Substring(sEntry.IndexOf('=') + 1);
                            // Every attribute in the list must be a key of htMetaIndex. A missing
                            // key makes ToString throw out of Load, because nothing in Load
                            // catches it.
                            sLDAPAttribute = htMetaIndex[sMetaAttribute].ToString();
                            sOperation = sOperation.Substring(sOperation.IndexOf(Transaction.delim2[0]) + Transaction.delim2[0].Length);
                            Logger.log(3, "Homeshare Load Create " + sDelta + " " + sMetaAttribute + " " + sMetaValue);
                            // For a Create, only the attribute mapped to Caption matters, and its
                            // value becomes the share description. Other pairs are only logged.
                            if (sLDAPAttribute.Equals("Caption", StringComparison.InvariantCultureIgnoreCase))
                            {
                                Logger.log(3, "Homeshare Load Caption " + sMetaAttribute + " = " + sMetaValue);
                                sDirValue = sMetaValue;
                            }
                        }

                        // CreateDir builds the same path sContainer\sDelta from
                        // stAccountContainer. A failure is only logged, and the permission and
                        // share steps still run.
                        if (!CreateDir(stProperties, ms, sDelta))
                        {
                            Logger.log(1, "Error: Homeshare Load " + keys[0] + " Create directory failed " + sDelta);
                        }

                        // Set the permissions for the user on their own directory
                        int iSleep = 1000; // Milliseconds
                        bool bCommit = false;
                        // Up to four tries, each preceded by a one-second pause, so this waits at
                        // least one second. Win32_Process.Create returns once cmd.exe has started,
                        // and the pause gives md time to finish before the ACL is read.
                        for (int j = 0; j < 4; j++)
                        {
                            System.Threading.Thread.Sleep(iSleep);
                            // Grants the account named by the object, in stDomain, the configured
                            // mask on its own directory. A false result leads to another try.
                            if (SetDirPerms(stProperties, ms, sContainer + @"\" + sDelta, sDelta))
                            {
                                bCommit = true;
                                break;
                            }
                        }
                        if (!bCommit)
                        {
                            Logger.log(1, "Error: Homeshare Load " + keys[0] + " Set Permisssions failed " + sDelta + " on " + sContainer + @"\" + sDelta);
                            aOutput.Add("Error: Homeshare Load " + keys[0] + " Set Permisssions failed " + sDelta+ " on " + sContainer + @"\" + sDelta);
                        }

                        // For the expected side the account container is the share location base path.
                        bCommit = false;
                        // The share is created only after the permission step, on
                        // sContainer\sDelta with the object name as share name.
                        for (int j = 0; j < 4; j++)
                        {
                            System.Threading.Thread.Sleep(iSleep);
                            if (CreateShare(stProperties, ms, sContainer, sDelta, sDirValue))
                            {
                                bCommit = true;
                                break;
                            }
                        }

                        // The audit line and the success output depend only on the share step. A
                        // permission failure has already been reported separately.
                        if (!bCommit)
                        {
                            Logger.log(1, "Error: Homeshare Load " + keys[0] + " Create share failed " + sDelta);
                            aOutput.Add("Error: Homeshare Load " + keys[0] + " Create share failed " + sDelta);
                        }
                        else            // added 12/23/2013 to handle request of successful homeshare setup.
                        {
                            Transaction.Audit("Homeshare Load " + sResource + " Create " + sAction + " " + sDelta);
                            aOutput.Add("Homeshare Load " + sResource + " Create " + sAction + " " + sDelta);
                        }

                    }
                }
                if (sEntryArray[2].Equals("Update"))
                {
                    // Build attribute list of properties with values, excluding object class and UID
                    if (sAction.Equals("undo"))
                    {
                        // Undo applies the attribute list stored before the change, and the
                        // forward run applies the list after it.
                        sOperation = sEntryArray[3];
                    }
                    else
                    {
                        sOperation = sEntryArray[4];
                    }

                    // Run through the rest of the sEntryArray and parse from @ to \u25A1 and convert to Attribute
                    Logger.log(1, "Homeshare Load Update " + sAction + " " + sDelta + " => " + sOperation);
                    // Same pair-by-pair parsing as in Create, but each pair is handled on its own,
                    // so one Update may delete and recreate the share more than once.
                    sOperation += Transaction.delim2[0];
                    while (sOperation.Length > 0)
                    {
                        // Extract the next LDAP Attribute to be set
                        sEntry = sOperation.Substring(0, sOperation.IndexOf(Transaction.delim2[0]));
                        sMetaAttribute = sEntry.Substring(0, sEntry.IndexOf('='));
                        sMetaValue = sEntry.Substring(sEntry.IndexOf('=') + 1);
                        sLDAPAttribute = htMetaIndex[sMetaAttribute].ToString();
                        // Looks up the current share path for every pair. A missing share throws
                        // CustomException, which Load does not catch.
                        string strPath = GetShareDirectory(searcher, sDelta);
                        sShareContainer = strPath.Substring(0, strPath.LastIndexOf(@"\"));
                        // A Caption change is done by deleting the share and creating it again in
                        // the same folder with the new description. The directory and its ACL are
                        // left untouched.
                        if (sLDAPAttribute.Equals("Caption", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Share updates are accomplished with a delete share and create share
                            sDirValue = sMetaValue;
                            Logger.log(3, "HomeShare Load Update " + sAction + " " + sDelta + " " + sMetaAttribute + " => " + sDirValue);

                            // Delete the share
                            if (!DeleteShare(searcher, sDelta))
                            {
                                // A failed delete is reported, but the create is still tried.
                                Logger.log(1, "Error: HomeShare Load " + keys[0] + " Update of " + sDelta + " Failed to delete Share");
                                aOutput.Add("Error: HomeShare Load " + keys[0] + " Update of " + sDelta + " Failed to Delete Share");
                            }

                            // Create share
                            int iSleep = 1000; // Milliseconds
                            bool bCommit = false;
                            for (int j = 0; j < 4; j++)
                            {
                                System.Threading.Thread.Sleep(iSleep);
                                // If the old share still exists, Create fails and every try fails,
                                // so the error below is reported.
                                if (CreateShare(stProperties, ms, sShareContainer, sDelta, sDirValue))
                                {
                                    bCommit = true;
                                    break;
                                }
                            }

                            if (!bCommit)
                            {
                                Logger.log(1, "Error: Homeshare Load " + keys[0] + " Create share failed " + sDelta);
                                aOutput.Add("Error: Homeshare Load " + keys[0] + " Create share failed " + sDelta);
                            }
                            else
                            {
                                Transaction.Audit("Homeshare Load " + sResource + " Update " + sAction + " " + sDelta + " " + sMetaAttribute + " => " + sMetaValue);
                                aOutput.Add("Homeshare Load " + sResource + " Update " + sAction + " " + sDelta + " " + sMetaAttribute + " => " + sMetaValue);
                            }

                        }
                        else if (sMetaAttribute.Equals(strActive))
                        {
                            string sParent;
                            string sDestination;  
                            if (sMetaValue.Equals("N"))
                            {
                                sParent = sContainer;
                                sDestination = sContainer + @"\" + sEntryContainer;
                            }
                            else
                            {
                                sParent = sContainer + @"\" + sEntryContainer;
                                sDestination = sContainer;
                            }
                            Logger.log(3, "HomeShare Load Update " + sAction + " Active " + sDelta + " " + sMetaValue + " move from " + sParent + " to " + sDestination);

                            // Delete Share
                            sDirValue = GetDescription(searcher, sDelta);
                            // The delete result is ignored here, and the move and re-creation go
                            // ahead either way.
                            DeleteShare(searcher, sDelta);
                            // Move directory to enabled or disabled directory
                            int iSleep = 1000;  // Miliseconds
                            bool bCommit = false;
                            for (int j = 0; j < 4; j++)
                            {
                                System.Threading.Thread.Sleep(iSleep);
                                // MoveDirectory reports only whether cmd.exe was started, so a
                                // true result does not prove that the move happened.
                                if (MoveDirectory(stProperties, ms, sParent + @"\" + sDelta, sDestination + @"\" + sDelta))
                                {
                                    bCommit = true;
                                    break;
                                }
                            }
                            if (!bCommit)
                            {
                                Logger.log(1, "Error: Homeshare Load " + keys[0] + " MoveDirectory failed " + sDelta);
                                aOutput.Add("Error: Homeshare Load " + keys[0] + " MoveDirectory failed " + sDelta);
                            }

                            // Create Share
                            bCommit = false;
                            for (int j = 0; j < 4; j++)
                            {
                                System.Threading.Thread.Sleep(iSleep);
                                // The share is recreated at the destination even when every move
                                // try failed.
                                if (CreateShare(stProperties, ms, sDestination, sDelta, sDirValue))
                                {
                                    bCommit = true;
                                    break;
                                }
                            }
                            if (!bCommit)
                            {
                                Logger.log(1, "Error: Homeshare Load " + keys[0] + " Create share failed " + sDelta);
                                aOutput.Add("Error: Homeshare Load " + keys[0] + " Create share failed " + sDelta);
                            }
                            else
                            {
                                Transaction.Audit("Homeshare Load " + sResource + " Update " + sAction + " " + sDelta + " " + sMetaAttribute + " => " + sMetaValue);
                                aOutput.Add("Homeshare Load " + sResource + " Update " + sAction + " " + sDelta + " " + sMetaAttribute + " => " + sMetaValue);
                            }
                            // Cleared so that a later Caption or active pair in the same entry
                            // does not reuse this description.
                            sDirValue = "";
                        }
                        else
                        {
                            // Any attribute other than Caption or the active flag cannot be
                            // changed. It is reported as an error, although the log level used is
                            // 3.
                            Logger.log(3, "Error: Homeshare Load " + sResource + " Update " + sAction + " " + sDelta + " " + sLDAPAttribute + " Not updateable");
                            aOutput.Add("Error: Homeshare Load " + sResource + " Update " + sAction + " " + sDelta + " " + sLDAPAttribute + " Not updateable");
                        }
                        // Drops the pair just handled, together with its delimiter, so the loop
                        // moves on.
                        sOperation = sOperation.Substring(sOperation.IndexOf(Transaction.delim2[0]) + Transaction.delim2[0].Length);
                    }
                }
                if (sEntryArray[2].Equals("Delete"))
                {
                    // A forward Delete removes the share, moves the directory into the deleted
                    // container and shares it again from there. Undo reverses this, moving it back
                    // into the inactive subfolder.
                    Logger.log(1, "Homeshare Load Delete " + sAction + " " + sDelta);
                    if (sAction.Equals("undo"))
                    {
                        // Undelete Directory
                        Logger.log(2, "Homeshare Load Delete " + sAction + " " + sDelta + " " + sContainer + @"\" + sEntryContainer);
                        // The result is ignored, and the move goes ahead even if no share was
                        // found.
                        DeleteShare(searcher, sDelta);
                        // Delete Share my get rid if the directory, so we will only move the directory from delete to users.
                        string sParent = sContainer + @"\" + sDeleteContainer;
                        string sDestination = sContainer + @"\" + sEntryContainer;
                        // Both source and target name the directory explicitly here, unlike the
                        // forward Delete, which moves into the container itself.
                        if (!MoveDirectory(stProperties, ms, sParent + @"\" +sDelta, sDestination + @"\" + sDelta))
                        {
                            Logger.log(1, "Error: HomeShare Load MoveDirectory " + keys[0] + " Disable of " + sDelta + " Failed to move from " + sParent + " to " + sDestination);
                            aOutput.Add("Error: HomeShare Load MoveDirectory " + keys[0] + " Disable of " + sDelta + " Failed to move from " + sParent + " to " + sDestination);
                        }
                        // Create Share
                        string sDescription = sEntryArray[3].Substring(sEntryArray[3].IndexOf(@"=") + 1);
                        int iSleep = 1000;  // Milliseconds
                        bool bCommit = false;
                        for (int j = 0; j < 4; j++)
                        {
                            System.Threading.Thread.Sleep(iSleep);
                            // Here the share is created before the permissions, the reverse of the
                            // Create order.
                            if (CreateShare(stProperties, ms, sDestination, sDelta, sDescription))
                            {
                                bCommit = true;
                                break;
                            }
                        }
                        if (!bCommit)
                        {
                            Logger.log(1, "Error: Homeshare Load Create Share failed " + keys[0] + " disable of " + strAccountName);
                            aOutput.Add("Error: Homeshare Load Create Share failed " + keys[0] + " disable of " + strAccountName);
                        }
                        // Set Permissions
                        bCommit = false;
                        for (int j = 0; j < 4; j++)
                        {
                            System.Threading.Thread.Sleep(iSleep);
                            // The trustee's entry is appended to the restored directory's ACL
                            // again. The final audit line depends only on this permission step.
                            if (SetDirPerms(stProperties, ms, sDestination + @"\" + sDelta, sDelta))
                            {
                                bCommit = true;
                                break;
                            }
                        }
                        if (!bCommit)
                        {
                            Logger.log(1, "Error: Homeshare Load " + keys[0] + " Set Permissions failed " + sDelta + " on " + sContainer + @"\" + sDelta);
                            aOutput.Add("Error: Homeshare Load " + keys[0] + " Set Permissions failed " + sDelta + " on " + sContainer + @"\" + sDelta);
                        }
                        else
                        {
                            Transaction.Audit("Homeshare Load " + sResource + " Delete " + sAction + " " + sDelta);
                            aOutput.Add("Homeshare Load " + sResource + " Delete " + sAction + " " + sDelta);
                        }
                    }
                    else
                    {
                        // Remove share and move directory

                        sDirValue = GetDescription(searcher, sDelta);
                        Logger.log(2, "Homeshare Load delete " + sDelta + " description " + sDirValue);
                        // The description is captured on the line above, before the share is
                        // removed, so the share recreated in the deleted container keeps it.
                        DeleteShare(searcher, sDelta);                      // Call for Share removal
                        string sParent = sContainer + @"\" + sEntryContainer;       // hShareEnableDir
                        string sDestination = sContainer + @"\" + sDeleteContainer; // hShareDeleteDir
                        if (!MoveDirectory(stProperties, ms, sParent + @"\" + sDelta, sDestination))
                        {
                            Logger.log(1, "Error: HomeShare Load MoveDirectory " + keys[0] + " Delete of " + sDelta + " Failed to move from " + sParent + " to " + sDestination);
                            aOutput.Add("Error: HomeShare Load MoveDirectory " + keys[0] + " Delete of " + sDelta + " Failed to move from " + sParent + " to " + sDestination);
                        }

                        // Create Share in the deleted container
                        int iSleep = 1000;
                        bool bCommit = false;
                        for (int j = 0; j < 4; j++)
                        {
                            System.Threading.Thread.Sleep(iSleep);
                            // Sharing the moved directory again under the same name keeps it
                            // reachable from its new location.
                            if (CreateShare(stProperties, ms, sDestination, sDelta, sDirValue))
                            {
                                bCommit = true;
                                break;
                            }
                        }

                        if (!bCommit)
                        {
                            Logger.log(1, "Error: Homeshare Load Create Share failed " + keys[0] + " disable of " + strAccountName);
                            aOutput.Add("Error: Homeshare Load Create Share failed " + keys[0] + " disable of " + strAccountName);
                        }
                        else
                        {
                            Transaction.Audit("Homeshare Load " + sResource + " Delete " + sAction + " " + sDelta);
                            aOutput.Add("Homeshare Load " + sResource + " Delete " + sAction + " " + sDelta);
                        }
                    }
                }

            }
            return aOutput;
        }

        /// Create directory function. This can not be recovered if deleted user
        public bool CreateDir(AdapterPropertyValues stProperties, ManagementScope ms, string sUserAccount)
        {
            // Stays true unless the process launch reports a nonzero code or a SystemException is
            // caught. Other exception types are not caught here.
            bool bReturn = true;
            int ReturnValue;
            // The base folder comes from stAccountContainer, the same property Load uses as
            // sContainer, so both sides agree on the path.
            string sContainer = stProperties.stAccountContainer;

            // Create Directory
            try
            {
                // Creating a Win32_Process on the remote scope makes the server itself run md
                // against its own disk.
                ObjectGetOptions objectGetOptions = new ObjectGetOptions();
                ManagementPath managementPath = new ManagementPath("Win32_Process");
                ManagementClass processClass = new ManagementClass(ms, managementPath, objectGetOptions);
                ManagementBaseObject inParams = processClass.GetMethodParameters("Create");

                inParams["CommandLine"] = "cmd.exe /c md \"" + (sContainer + @"\" + sUserAccount).Replace("\"", "") + "\"";       // Command to create User Dir
                Logger.log(2, "HomeShare CreateDir " + inParams["CommandLine"]);
                ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);
                // The code reports whether the process was created, not whether md succeeded, so
                // an existing directory still gives 0.
                ReturnValue = Convert.ToInt32(outParams["returnValue"].ToString());
                if (ReturnValue != 0)
                {
                    Logger.log(1, "Warning: HomeShare Create Directory Return " + ReturnValue);
                    bReturn = false;
                }
                ms.Connect();
            }
            catch (SystemException e)
            {
                Logger.log(1, "Error: attempting to Create directory " + sUserAccount + " " + e.Message);
                Logger.log(3, e.StackTrace);
                bReturn = false;
            }
            return bReturn;
        }       // end CreateDir function

        /// <summary>
        /// Create a share function
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="ms"></param>
        /// <param name="sRootDir"></param>
        /// <param name="sUserAccount"></param>
        /// <param name="sDescription"></param>
        /// <returns></returns>
        public bool CreateShare(AdapterPropertyValues stProperties, ManagementScope ms, string sRootDir, string sUserAccount, string sDescription)
        {
            bool s = true;
            int returnval = 0;
            try
            {
                // The class is created without a scope and then pointed at ms, so Create runs on
                // the remote host.
                ManagementClass sManagementService = new ManagementClass("Win32_Share");
                sManagementService.Scope = ms;
                ManagementBaseObject ManageMethodParams = sManagementService.GetMethodParameters("Create");
                sRootDir = sRootDir + @"\" + sUserAccount;
                ManageMethodParams["Path"] = sRootDir;
                ManageMethodParams["Name"] = sUserAccount;
                ManageMethodParams["Type"] = 0x00000000;
                ManageMethodParams["MaximumAllowed"] = 10;
                ManageMethodParams["Description"] = sDescription;
                // Every share gets the same fixed security descriptor from SetSharePerms.
                ManageMethodParams["Access"] = SetSharePerms();
                Logger.log(2, "Homeshare CreateShare " + sUserAccount + " " + sRootDir);
                ManagementBaseObject InvokeMethodResult = sManagementService.InvokeMethod("Create", ManageMethodParams, null);
                // Code 22, logged as an existing name, leaves the result true, so the retry loops
                // in Load stop and count it as success. Codes 24, 8 and any other nonzero value
                // return false and are tried again by the caller. Any SystemException also returns
                // false.
                returnval = Convert.ToInt32(InvokeMethodResult.Properties["ReturnValue"].Value);
                if (returnval == 22)
                {
                    Logger.log(1, @"Error: HomeShare CreateShare failed, share name: " + sUserAccount + " already exists. Share path " + sRootDir);
                }
                else if (returnval == 24)
                {
                    // Try again every second for 4 seconds
                    Logger.log(2, @"Error: HomeShare CreateShare retry, 24 share name: " + sUserAccount + " share path does not exist " + sRootDir);
                    s = false;
                }
                else if (returnval == 8)
                {
                    // Try again every second for 4 seconds
                    Logger.log(1, @"Error: HomeShare CreateShare failed, 8 share name: " + sUserAccount + " share path does not exist " + sRootDir);
                    s = false;
                }
                else if (returnval != 0)
                {
                    Logger.log(1, @"Error: HomeShare CreateShare failed, share path: " + sRootDir + " name " + sUserAccount + " return = " + returnval);
                    s = false;
                }
                else
                {
                }
            }
            catch (SystemException e)
            {
                Logger.log(1, "Error: HomeShare CreateShare create share " + sUserAccount + " failed " + e.Message);
                Logger.log(2, e.StackTrace);
                s = false;
            }
            return s;
        }

        /// <summary>
        /// Delete folder function
        /// </summary>
        /// <param name="ms"></param>
        /// <param name="sUserAccount"></param>
        /// <returns></returns>
        public bool DeleteDir(ManagementScope ms, string sUserAccount)
        {
            bool s = true;
            string sDate, sDate2;
            // Delete Directory
            DateTime now = DateTime.Now;
            try
            {
                Logger.log(2, "Homeshare DeleteDir " + sUserAccount);
                SelectQuery osQuery = new SelectQuery("Select * from Win32_Directory where Name = '" + sUserAccount.Replace(@"\", @"\\").Replace("'", @"\'") + "'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, osQuery);
                ManagementObject deleteDir = null;
                bool found = false;
                string foundname;
                string[] matches = new string[32];

                // Today's local date as eight digits. Only a directory whose CreationDate starts
                // with the same digits may be deleted.
                sDate = string.Format("{0:yyyyMMdd}", now);

                foreach (ManagementObject share in searcher.Get())
                {
                    foundname = share["Name"].ToString();
                    Logger.log(2, "Homeshare DeleteDir found " + foundname);
                    // Names are compared case-insensitively. A match is remembered even when its
                    // date differs, but then found stays false and nothing is deleted.
                    if (foundname.Equals(sUserAccount, StringComparison.OrdinalIgnoreCase))
                    {
                        deleteDir = share;
                        // CreationDate is a CIM datetime string that begins with the year, month
                        // and day, so its first eight characters line up with sDate.
                        sDate2 = share["CreationDate"].ToString().Substring(0, 8);
                        Logger.log(3, "Homeshare DeleteDir Creation Date " + sDate2 + " today " + sDate);
                        if (!sDate2.Equals(sDate))
                        {
                            Logger.log(1, "Error: Homeshare DeleteDir cannot delete directory " + foundname + " Created " + sDate2 + " Dates mismatch " + sDate);
                        }
                        else
                        {
                            // A second match created today clears found, so the delete is refused
                            // instead of picking one of them.
                            if (found)
                            {
                                Logger.log(1, "Error: Homeshare DeleteDir cannot delete directory." + foundname + " Found multiple candidates");
                                found = false;
                            }
                            else
                            {
                                found = true;
                            }
                        }
                    }
                }
                if (!found)
                {
                    Logger.log(1, "Error: HomeShare DeleteDir " + sUserAccount + " not found");
                    s = false;
                }
                else
                {
                    ManagementBaseObject inParams = null;
                    // Invokes the directory's delete method and returns true only when it reports
                    // 0.
                    s = (Convert.ToInt32(deleteDir.InvokeMethod("delete", inParams, null)["ReturnValue"]) == 0);
                }
            }
            catch (SystemException e)
            {
                Logger.log(1, "Error: HomeShare DeleteDir failed to delete directory " + sUserAccount + " " + e.Message);
                Logger.log(2, e.StackTrace);
                s = false;
            }
            return s;
        }
        /// <summary>
        /// Share delete function
        /// </summary>
        /// <param name="searcher"></param>
        /// <param name="sUserAccount"></param>
        /// <returns></returns>
        public bool DeleteShare(ManagementObjectSearcher searcher, string sUserAccount)
        {
            bool bReturn = true;

            try
            {
                ManagementObject mShare = null;
                bool             bFound = false;
                // Each Get runs the query again over every share on the host, so the result
                // reflects any creates or deletes made earlier.
                foreach ( ManagementObject oShare in searcher.Get())
                {
                    Logger.log(3, "Homeshare DeleteShare search for " + sUserAccount + " " + oShare["Name"].ToString() + " Caption " + oShare["Caption"] + " Type " + oShare["Type"] + " Path " + oShare["Path"]);
                    // Matches the name case-insensitively. Only the first match is kept, and later
                    // ones are logged.
                    if (oShare["Name"].ToString().Equals(sUserAccount, StringComparison.OrdinalIgnoreCase))
                    {
                        if (bFound)
                        {
                            Logger.log(1, "Error: Homeshare DeleteShare found multiple shares named " + sUserAccount);
                        }
                        else
                        {
                            bFound = true;
                            Logger.log(3, "Homeshare DeleteShare found      " + sUserAccount + " " + oShare["Name"].ToString() + " Caption " + oShare["Caption"] + " Type " + oShare["Type"] + " Path " + oShare["Path"]);
                            mShare = oShare;
                        }
                    }
                }
                if (bFound)
                {
                    // do the delete
                    ManagementBaseObject inParams = null;
                    // True only when the share's delete reports 0. Not finding the share, or any
                    // SystemException, gives false.
                    bReturn = (Convert.ToInt32(mShare.InvokeMethod("delete", inParams, null)["ReturnValue"]) == 0);
                }
                else
                {
                    Logger.log(1, "Error: HomeShare DeleteShare cannot find " + sUserAccount);
                    bReturn = false;
                }
            }
            catch (SystemException e)
            {
                Logger.log(1, "Error: HomeShare DeleteShare attempting to delete share " + sUserAccount + " " + e.Message);
                Logger.log(2, e.StackTrace);
                bReturn = false;
            }
            return bReturn;
        }

        /// <summary>
        /// Returns the Caption of the share whose Name equals the account exactly,
        /// case-sensitively. When several match, the last one wins. With no match it logs and
        /// returns "", and any exception is logged and thrown again as CustomException.
        /// </summary>
        public string GetDescription(ManagementObjectSearcher searcher, string sUserAccount)
        {
            bool s = false;
            string sDescription = "";
            try
            {
                foreach (ManagementBaseObject share in searcher.Get())
                {
                    if (share["Name"].ToString() == sUserAccount)
                    {
                        s = true;
                        sDescription = share["Caption"].ToString();
                    }
                }
                if (!s)
                {
                    Logger.log(1, "Error: HomeShare GetDescription cannot find share " + sUserAccount);
                }
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: HomeShare GetDescription " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("HomeShare GetDescription");
            }
            return sDescription;
        }

        /// <summary>
        /// Returns the Path of the share matched case-insensitively, with the last match winning.
        /// No match throws, and that exception is caught by the outer catch, logged again and
        /// replaced.
        /// </summary>
        public string GetShareDirectory(ManagementObjectSearcher searcher, string sUserAccount)
        {
            bool s = false;
            string sReturn = "";
            try
            {
                foreach (ManagementBaseObject share in searcher.Get())
                {
                    Logger.log(5, "HomeShare GetShareDirectory " + share["Name"].ToString() + " Caption " + share["Caption"] + " Type " + share["Type"] + " Path " + share["Path"]);
                    if (share["Name"].ToString().Equals(sUserAccount, StringComparison.OrdinalIgnoreCase))
                    {
                        s = true;
                        sReturn = share["Path"].ToString();
                    }
                }
                if (!s)
                {
                    Logger.log(1, "Error: HomeShare GetShareDirectory share " + sUserAccount + " not found");
                    throw new CustomException("HomeShare GetShareDirectory");
                }
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: HomeShare GetShareDirectory " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("HomeShare GetShareDirectory");
            }
            Logger.log(3, "HomeShare GetShareDirectory for " + sUserAccount + " = " + sReturn);
            return sReturn;
        }

        public string GetSharePrefix(string sSharePath)
        {
            string sReturn;
            sReturn = sSharePath.Substring(0, sSharePath.LastIndexOf(@"\") + 1);
            return sReturn;
        }

        /// <summary>
        /// Returns the free space, in megabytes of 1,000,000 bytes, on the drive that holds the
        /// named share. Pieces 2 and 3 of the UNC path are the server and the share name, but the
        /// query runs against ms, not against that server.
        /// </summary>
        public int GetShareSize(string sSharePath, ManagementScope ms)
        {
            bool s = false;
            long lFreeSpace = 0;
            int iFreeMB = 0;

            string sResource;
            string sMatcher;
            string sDrive;
            string sPath = "";
            string[] sArray = new string[4];
            char[] cDelimiter = { '\\' };
            sArray = sSharePath.Split(cDelimiter);
            if (sArray.Length < 4)
            {
                Logger.log(1, "Error: HomeShare getSizeShare sSharepath format error = " + sSharePath);
                throw new CustomException("HomeShare getSizeShare");
            }
            sResource = sArray[2];
            sMatcher = sArray[3];
            try
            {
                // The share name is escaped for WQL. The loop below also demands an exact,
                // case-sensitive match of the name.
                ObjectQuery osQuery = new ObjectQuery("SELECT * FROM Win32_Share where Name = '" + sMatcher.Replace(@"\", @"\\").Replace("'", @"\'") + @"'");
                ManagementObjectSearcher searcher = new ManagementObjectSearcher(ms, osQuery);
                foreach (ManagementBaseObject share in searcher.Get())
                {
                    if (share["Name"].ToString() == sMatcher)
                    {
                        s = true;
                        sPath = share["Path"].ToString();
                    }
                }
                if (!s)
                {
                    Logger.log(1, "Error: HomeShare getSizeShare cannot find disk path for share " + sMatcher);
                    throw new CustomException("HomeShare getSizeShare");
                }
                sDrive = sPath.Substring(0, 2);
                osQuery = new ObjectQuery(@"Select * from Win32_LogicalDisk");
                searcher = new ManagementObjectSearcher(ms, osQuery);
                s = false;
                foreach (ManagementBaseObject share in searcher.Get())
                {
                    if(share["DeviceID"].ToString() == sDrive)
                    {
                        // FreeSpace is in bytes. For a drive with several matches the last one
                        // wins, though DeviceID normally names a single disk.
                        lFreeSpace = Convert.ToInt64(share["FreeSpace"].ToString());
                        s = true;
                    }
                }
            }
            catch ( Exception ex)
            {
                Logger.log(1, "Error: HomeShare getSizeShare " + ex.Message + @" Cannot connect to " + sResource);
                throw new CustomException("HomeShare getSizeShare");
            }
            if (!s)
            {
                Logger.log(1, "Error: HomeShare getSizeShare cannot find Drive " + sDrive);
                throw new CustomException("HomeShare  getSizeShare");
            }
            // Integer division in decimal megabytes, for example 2,500,000,000 bytes gives 2500. A
            // value of 1,000,000 bytes or less returns 0.
            if (lFreeSpace > 1000000)
            {
                iFreeMB = (int)(lFreeSpace / 1000000);
            }
            return iFreeMB;
        }   // End get share size

        /// <summary>
        /// Moves a directory on the remote host by starting "cmd.exe /c move" through
        /// Win32_Process.Create. Quotes are stripped from both paths first. It returns true when
        /// the process launch reports 0, which does not show that the move itself succeeded, and
        /// returns false on any SystemException.
        /// </summary>
        public bool MoveDirectory(AdapterPropertyValues stProperties, ManagementScope ms, string sFrom, string sTo)
        {
            int ReturnValue = 0;
            bool rt = true;

            try
            {
                ObjectGetOptions objectGetOptions = new ObjectGetOptions();
                ManagementPath managementPath = new ManagementPath("Win32_Process");
                ManagementClass processClass = new ManagementClass(ms, managementPath, objectGetOptions);
                ManagementBaseObject inParams = processClass.GetMethodParameters("Create");

                inParams["CommandLine"] = "cmd.exe /c move \"" + sFrom.Replace("\"", "") + "\" \"" + sTo.Replace("\"", "") + "\"";
            Logger.log(2, "HomeShare MoveDirectory " + inParams["CommandLine"]);
                ManagementBaseObject outParams = processClass.InvokeMethod("Create", inParams, null);
                ReturnValue = Convert.ToInt32(outParams["returnValue"].ToString());
            Logger.log(2, "HomeShare MoveDirectory Return " + ReturnValue);
                rt = (ReturnValue == 0);
            }
            catch (SystemException e)
            {
                Logger.log(1, "Error: attempting to Move directory " + sFrom + " to " + sTo + " " + e.Message);
                Logger.log(3, e.StackTrace);
                rt = false;
            }
            return rt;
        }       // end MoveDirectory function


        /// <summary>
        /// Get list of directory permissions
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="ms"></param>
        /// <param name="sDirPath"></param>
        /// <returns></returns>
        public string GetDirPerms(AdapterPropertyValues stProperties, ManagementScope ms, string sDirPath)
        {
            string strReturn = "";
            string strPath = "";
            string strValue;
            // A case-insensitive set of trustee names, so a trustee that appears in several ACEs
            // is listed once.
            Hashtable htplist = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            // Backslashes and quotes are escaped so the path can be placed inside the quoted key
            // of the WMI object path.
            strPath = sDirPath.Replace(@"\", @"\\");
            strPath = strPath.Replace(@"'", @"\'");
            ManagementPath oPath = new ManagementPath();
            ManagementObject oDir = null;
            ManagementBaseObject oSec;

            try
            {
                // Binds the file security setting object for the directory. Failing to build the
                // object path returns an empty trustee list.
                oPath.Path = @"Win32_LogicalFileSecuritySetting.Path='" + strPath + @"'";
                Logger.log(5, "HomeShare GetDirPerms Directory " + sDirPath);
                oDir = new ManagementObject(ms, oPath, null);
            }
            catch (Exception ex)
            {
                Logger.log(3, "HomeShare GetDirPerms WMI enumerate failed. " + ex.Message + " for " + strPath);
                return "";
            }

            oSec = null;
            // Invec getSecurityDescriptor
            try
            {
                // If this call throws, oSec stays null, and reading it below throws inside the
                // next try, whose catch leaves the list empty.
                oSec = oDir.InvokeMethod("GetSecurityDescriptor", null, null);
            }
            catch
            {
                Logger.log(3, "HomeShare GetDirPerms GetSecurityDescriptor WMI enumerate failed " + strPath);
            }

            try
            {
                // Only a zero return makes the code read the descriptor. Any other code is logged,
                // and the result is "".
                if ((uint)oSec.Properties["ReturnValue"].Value == 0)
                {
                    ManagementBaseObject oDescriptor = (ManagementBaseObject)oSec.Properties["Descriptor"].Value;
                    ManagementBaseObject[] oDacls = (ManagementBaseObject[])oDescriptor.Properties["Dacl"].Value;
                    foreach (ManagementBaseObject oDacl in oDacls)
                    {
                        try
                        {
                            ManagementBaseObject oTrustee = (ManagementBaseObject)oDacl["Trustee"];
                            // Builds each entry as "Domain\Name". An ACE whose trustee cannot be
                            // read is skipped on its own, without losing the others.
                            strValue = oTrustee.Properties["Domain"].Value + @"\" + oTrustee.Properties["Name"].Value;
                            Logger.log(5, "HomeShare GetDirPerms Trustee " + strValue);
                            if (!htplist.Contains(strValue))
                            {
                                htplist.Add(strValue, "");
                            }
                        }
                        catch (Exception)
                        {
                            Logger.log(5, "HomeShare GetDirPerms null Trustee");
                        }
                    }
                }
                else
                {
                    Logger.log(3, "HomeShare GetDirPerms WMI SecurityDescriptor error return " + oSec.Properties["ReturnValue"] + " for " + strPath);
                }
            }
            catch (Exception)
            {
                Logger.log(3, "HomeShare GetDirPerms WMI null SecurityDescriptor object " + strPath);
                // If the object is denied access to view permissions just don't include in the output
            }

            // Joins the names with the first list delimiter and then drops the trailing one, for
            // example A and B with ";" give "A;B;" and then "A;B".
            foreach (DictionaryEntry dePerm in htplist)
            {
                strReturn += dePerm.Key + Transaction.delimList[0];
            }

            if (strReturn.Length > 0)
            {
                strReturn = strReturn.Substring(0, strReturn.Length - Transaction.delimList[0].Length);
            }

            // Sorting makes the result independent of Hashtable order, so the same ACL always
            // yields the same text.
            strReturn = Transforms.SortList(strReturn, Transaction.delimList[0]);
            Logger.log(5, "HomeShare GetDirPerms " + strReturn);
            return strReturn;
        }

        /// <summary>
        /// Builds the descriptor passed as Access to Win32_Share.Create: one ACE with a fixed mask,
        /// flag and type value, for a trustee given only by the name "Authenticated Users". No
        /// scope is given, so the classes come from the local namespace, and every call returns an
        /// identical descriptor.
        /// </summary>
        public ManagementBaseObject SetSharePerms()
        {
            // Setup Trustee
            ManagementObject oTrustee = new ManagementClass(new ManagementPath("Win32_Trustee"), null);
            oTrustee["Name"] = "Authenticated Users";
            // Setup ACE
            ManagementObject oACE = new ManagementClass(new ManagementPath("Win32_Ace"), null);
            oACE["AccessMask"] = 1245631;
            oACE["AceFlags"] = 3;
            oACE["AceType"] = 0;
            oACE["Trustee"] = oTrustee;
            // Create security descriptor
            ManagementObject sdClass = new ManagementClass(new ManagementPath("Win32_SecurityDescriptor"), null);
            sdClass["ControlFlags"] = 4;
            sdClass["DACL"] = new object[] { oACE };
            return sdClass;
        }

        /// <summary>
        /// Set specific permissions in the folder
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="ms"></param>
        /// <param name="sDirPath"></param>
        /// <param name="sUserAccount"></param>
        /// <returns></returns>
        public bool SetDirPerms(AdapterPropertyValues stProperties, ManagementScope ms, string sDirPath, string sUserAccount)
        {
            string strResource  = stProperties.stResource;
            string adminAccount = stProperties.stAdminAccount;       // Authorized to add users to groups
            string passwd       = stProperties.stPasswd;
            string strPerms     = stProperties.stPermission;
            string strDomain    = stProperties.stDomain;

            bool   bReturn      = true;
            // Convert hex string to integer permissions
            // http://msdn.microsoft.com/en-us/library/aa364399%28VS.85%29.aspx
            strPerms = strPerms.Replace("0x", "");
            Int32 oPerms = 0;
            try
            {
                // "0x" is removed first, because hex parsing does not accept the prefix. The
                // default "0x1301bf" parses to 1245631, the same mask SetSharePerms uses. A bad
                // value throws CustomException, which the retry loops in Load do not catch.
                oPerms = Int32.Parse(strPerms, System.Globalization.NumberStyles.HexNumber);
            }
            catch (Exception ex)
            {
                Logger.log(1, "Error: HomeShare SetDirPerms bad permission property " + ex.Message);
                throw new CustomException("HomeShare SetDirPerms");
            }
            try
            {
                // The trustee is named by domain and account, so the account must resolve in
                // stDomain.
                ManagementObject oTrustee = new ManagementClass(ms, new ManagementPath("Win32_Trustee"), null);
                oTrustee.Properties["Domain"].Value = strDomain;
                oTrustee.Properties["Name"].Value = sUserAccount;
                // Setup ACE
                ManagementObject oACE = new ManagementClass(ms, new ManagementPath("Win32_ACE"), null);
                oACE.Properties["Trustee"].Value = oTrustee;
                oACE.Properties["AccessMask"].Value = oPerms;
                oACE.Properties["AceFlags"].Value = 3;
                oACE.Properties["AceType"].Value = 0;

                // Get existing ACEs
                ManagementPath oPath = new ManagementPath();
                // Reads the directory's current DACL and appends the new ACE at the end, so
                // existing entries are kept.
                oPath.RelativePath = @"Win32_LogicalFileSecuritySetting.Path='" + sDirPath + @"'";
                ManagementObject oDir = new ManagementObject(ms, oPath, null);
                ManagementBaseObject oSec = oDir.InvokeMethod("GetSecurityDescriptor", null, null);
                ManagementBaseObject oDescriptor = (ManagementBaseObject)oSec.Properties["Descriptor"].Value;
                ManagementBaseObject[] oDacls = (ManagementBaseObject[])oDescriptor.Properties["Dacl"].Value;
                ArrayList arDacls = new ArrayList(oDacls);
                arDacls.Add(oACE);
                // The whole descriptor, with the extended DACL, is written back in one call.
                oDescriptor.Properties["Dacl"].Value = arDacls.ToArray();
                ManagementBaseObject oSecSet = oDir.GetMethodParameters("SetSecurityDescriptor");
                oSecSet["Descriptor"] = oDescriptor;
                ManagementBaseObject oResults = oDir.InvokeMethod("SetSecurityDescriptor", oSecSet, null);
                Logger.log(3, "HomeShare SetDirPerms on " + sDirPath + " for " + sUserAccount + " " + oResults["ReturnValue"]);
                // True only when SetSecurityDescriptor reports 0. Any exception gives false, so
                // Load tries again after its pause.
                bReturn = (Convert.ToInt32(oResults["ReturnValue"]) == 0);
                oACE.Dispose();
                oSec.Dispose();
                oDir.Dispose();
                oDescriptor.Dispose();
                ms.Connect();
            }
            catch (Exception ex)
            {
                Logger.log(2, "Error: HomeShare SetDirPerms for " + sUserAccount + " " + sDirPath + " " + ex.Message);
                Logger.log(2, ex.StackTrace);
                bReturn = false;
            }
            return bReturn;
        }
        #endregion

        #region _InitLoadMethods_
        /// <summary>
        /// Initialize the extended properties within the Property data structure
        /// </summary>
        /// <returns></returns>
        public AdapterPropertyValues PropertyInit()
        {
            AdapterPropertyValues stProperties;
            stProperties = new AdapterPropertyValues();
            // These defaults are set after Adapters.PropertyInit, so they replace whatever it set
            // for these fields. With an empty inactive container, extraction reports every share
            // active.
            stProperties = Adapters.PropertyInit(stProperties);
            stProperties.stExtractMode = "add";
            stProperties.stFilterValueDelim = ":";
            stProperties.stInactiveContainer = "";
            stProperties.stPermission = "0x1301bf";
            return stProperties;
        }

        /// <summary>
        /// Load in the extensions from the property file
        /// </summary>
        /// <param name="sPropertyFile"></param>
        /// <param name="sAdapter"></param>
        /// <param name="stProperties"></param>
        /// <param name="iProperty"></param>
        /// <returns></returns>
        public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
        {
            // Delegates entirely to Adapters.PropertyLoad and returns its result, with no settings
            // of its own for this adapter.
            stProperties = Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
            return stProperties;
        }
        #endregion

        /// <summary>
        /// Private to the class, so callers can catch it only as Exception. Its message is a short
        /// context tag, and the details are written to the log before it is thrown.
        /// </summary>
        [Serializable]
        private class CustomException : Exception
        {
            public CustomException(string message) : base(message) { }
        }
    }
}
