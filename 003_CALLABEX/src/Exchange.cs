/*
 * Extracts Exchange mailboxes into a staging DataTable and applies staged transactions back to
 * Exchange as PowerShell cmdlets, either through a remote WSMan runspace or by writing them to a
 * manual script file. Extract reads the schema into the staging and meta indexes, builds a
 * Get-Mailbox | Select-Object script from the staging index keys, and hands each returned object
 * to ExtractAttribute, which fills a row, transforms values, runs concatenation, uniqueness and
 * filters, and decides whether the row is kept. Load turns each Create or Update transaction into
 * one or two cmdlet strings, quoting identities with QuoteLiteral, then runs or writes them. The
 * index hashtables and schema fields are instance state that ReadSchema fills, so ExtractAttribute
 * relies on Extract having run ReadSchema first.
 */
using System;
using System.Collections;
using System.Collections.ObjectModel;
using System.Data;
using System.DirectoryServices;
using System.DirectoryServices.Protocols;
using System.IO;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Linq;
using System.Security.Principal;

namespace CALLABEX
{
    /// <summary>
    /// Holds schema-derived state between calls, so one instance serves one extract or load run
    /// against a resource.
    /// </summary>
    public class Exchange
    {
        /// <summary>
        /// Copied from oSchema by Extract; strDisplayName picks which column's raw value labels log
        /// lines in ExtractAttribute, and strActive (also set by Load) names the attribute whose
        /// value drives mailbox hiding.
        /// </summary>
        public string strAccountName { get; set; }
        public string strActive { get; set; }
        public string strDisplayName { get; set; }
        public string strJoin { get; set; }

        public string strVersion = "1.4.10";

        /// <summary>
        /// Passed to every Transforms.Transform call; nothing in this class adds entries to it.
        /// </summary>
        public Hashtable htLookupValues = new Hashtable();
        /// <summary>
        /// Filled by ReadSchema; a "resource" key (matched in any case) decides whether each
        /// extracted row gets the resource name.
        /// </summary>
        public Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Keys are Exchange property names and values are staging column names; case-insensitive
        /// so PowerShell property names match whatever case the schema uses. Its keys also form the
        /// Select-Object list.
        /// </summary>
        public Hashtable htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        public ArrayList alDelta = new ArrayList();
        public ArrayList alNoSync = new ArrayList();
        /// <summary>
        /// Shared by Extract, ExtractAttribute and Load; ReadSchema on it populates the two index
        /// tables and the attribute-name fields read above.
        /// </summary>
        public Schema oSchema = new Schema();

        /// <summary>
        /// Thrown after the original message and stack trace have been logged, so callers receive
        /// only a short context text.
        /// </summary>
        [Serializable]
        private class CustomException : Exception
        {
            public CustomException(string message) : base(message)
            {
           }
        }

        /*
           stProperties - Endpoint configuration properties
           dt - Staging table
           htUniqueValues - attribute values
           htUniqueAttributes - unique attribute HT
           Return number of extracted entries
        */
        public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, 
                           ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
        {
            // Collects the comma-separated property list for Select-Object.
            string s = "";
            string sAc = stProperties.stAccountContainer;
            string sEm = stProperties.stExtractMode;
            string sLm = stProperties.stLoadMode;
            string sHt = stProperties.stResource;
            string sNm = stProperties.stName;
            string sSc = stProperties.stSchema;
            int iExtracted = 0;

            try
            {
                // Because dt is passed by ref, a table created here is the one the caller sees
                // afterwards.
                if (dt == null)
                {
                    dt = new DataTable();
                }

                // Must run before the property list is built, since that list is read from
                // htStagingIndex; the returned length is only logged.
                int l = oSchema.ReadSchema(sSc, sLm, htStagingIndex, htMetaIndex);
                htUniqueAttributes = oSchema.htUniqueAttributes;
                strAccountName = oSchema.strAccountName;
                strActive = oSchema.strActive;
                strJoin = oSchema.strJoin;
                strDisplayName = oSchema.strDisplayName;
                alNoSync = oSchema.alNoSync;

                Logger.log(2, "Exchange Extract Schema length= " + l + " of " + sSc);

                // Runs before any NewRow call, so every row is created after the table has been
                // set up from htMetaIndex.
                Adapters.InitializeMeta(dt, htMetaIndex);

                // Keys follow hashtable enumeration order, not schema order. Example: keys
                // Identity and DisplayName give ",Identity,DisplayName", and Substring(1) trims
                // the leading comma. An empty staging index leaves s empty, Substring(1) throws,
                // and the catch below turns that into a CustomException.
                foreach (DictionaryEntry de in htStagingIndex)
                {
                    s = s + "," + de.Key.ToString();
                }
                s = s.Substring(1);
                Logger.log(3, "Exchange Extract attributes " + s);

                /*
                 Set up runspace
                 */
                PSCredential psCred = null;
                // A credential is built only when an admin account is configured; otherwise psCred
                // stays null and the connection uses the current process identity.
                if (stProperties.stAdminAccount.Length > 0)
                {
                    psCred = new PSCredential(
                        stProperties.stAdminAccount,
                        CALLABEXProperties.GetPasswdSS(stProperties));
                }
                string sShellURI = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

                WSManConnectionInfo connectionInfo = new WSManConnectionInfo(
                    new Uri(sHt), sShellURI, psCred);
                // Explicit credentials use Negotiate; without them NegotiateWithImplicitCredential
                // is chosen so Windows supplies the caller's logon.
                connectionInfo.AuthenticationMechanism = psCred != null
                    ? AuthenticationMechanism.Negotiate
                    : AuthenticationMechanism.NegotiateWithImplicitCredential;
                Runspace runspace = RunspaceFactory.CreateRunspace(connectionInfo);
                runspace.Open();

                /*
                 * Get the mailboxes of the account container with the staging attributes.
                 */
                Pipeline pl1 = runspace.CreatePipeline();
                // An empty container adds no switch, so Get-Mailbox returns every mailbox in
                // scope. Example: "OU=Staff" gives "Get-Mailbox -OrganizationalUnit OU=Staff |
                // Select-Object Identity,DisplayName"; the container is inserted as written.
                if (sAc.Length > 0)
                {
                    sAc = "-OrganizationalUnit " + sAc;
                }

                string sPipeline = "Get-Mailbox " + sAc + " | Select-Object " + s;
                Logger.log(3, "Exchange Extract script " + sPipeline);
                pl1.Commands.AddScript(sPipeline);

                // Invoke runs synchronously and returns every mailbox before any row is built.
                Collection<PSObject> stResults = pl1.Invoke();
                Logger.log(3, "Exchange Extract returned " + stResults.Count + " records");

                DataRow dr = null;
                foreach (PSObject result in stResults)
                {
                    // A fresh row is made per mailbox but only added and counted when
                    // ExtractAttribute accepts it; rejected rows are discarded.
                    dr = dt.NewRow();

                    // Add values if found in mailbox
                    if (ExtractAttribute(stProperties, result, ref dr, ref htUniqueValues))
                    {
                        // Add row to table
                        dt.Rows.Add(dr);
                        iExtracted++;
                    }
                }
                // Reached only when every step succeeded; on an exception control jumps to the
                // catch.
                runspace.Close();
                runspace.Dispose();
            }
            catch (Exception e)
            {
                // Any failure, including one from ExtractAttribute, is logged here and replaced by
                // a CustomException, so no partial count is returned.
                Logger.log(1, "Error: Exchange Extract Exception " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("Exchange Extract");
            }

            return iExtracted;
        }

        /*
           Add the attribute value to the data row
           htUniqueValues = Hashtable of unique values as keys, attribute name as values 
                            Used for circular reference check
          Copy all attributes to the data row, transforming each value
          Process concatenate and unique attributes, then check the extract and deleted filters
        */
        private bool ExtractAttribute(AdapterPropertyValues stProperties, PSObject result, 
                                      ref DataRow dr, ref Hashtable htUniqueValues)
        {
            // Receives the display-name value, used only for the log lines at the end.
            string s = "";
            string sH = stProperties.stName;
            string sAttribute = "";
            string sStagingAttribute;
            string sMetaValue = "";
            string sDeletedContainer = stProperties.stDeletedContainer;
            bool bCommit = true; // Accept/reject entry

            // cut "{" and "}" from result PSObject
            string sResult = result.ToString();
            // Select-Object output prints like "@{Identity=x; DisplayName=y}". Substring(2) drops
            // "@{" and the next step drops "}": "@{A=1}" becomes "A=1". Anything shorter than
            // three characters skips the mailbox. The trimmed text is only logged.
            if (sResult.Length < 3)
            {
                Logger.log(1, "Error: Exchange ExtractAttribute result length = " + sResult.Length);
                Logger.log(3, "Exchange ExtractAttribute result = " + sResult);
                return false;
            }
            sResult = sResult.Substring(2);
            sResult = sResult.Substring(0, sResult.Length - 1);
            Logger.log(5, "Exchange ExtractAttribute " + sResult);

            // Keeps only properties named in the staging index, so other members PowerShell adds
            // to the object are ignored.
            var attributeList = result.Properties.Where(p => htStagingIndex.Contains(p.Name)).ToArray();

            // Add resource name
            if (htMetaIndex.Contains("resource"))
            {
                dr["resource"] = sH;
            }

            try
            {
                for (int i = 0; i < attributeList.Length; i++)
                {
                    // Copy PSObject into data row
                    sAttribute = attributeList[i].Name;
                    sStagingAttribute = htStagingIndex[sAttribute].ToString();
                    // A null property becomes an empty string; any other value uses its PowerShell
                    // string form, trimmed.
                    sMetaValue = attributeList[i].Value == null ? "" : PSObject.AsPSObject(attributeList[i].Value).ToString().Trim();

                    if (!htStagingIndex.Contains(sAttribute))
                    {
                        Logger.log(1, "Error: Exchange ExtractAttribute " + sAttribute 
                            + " not found in Staging Index");
                        throw new CustomException("Exchange ExtractAttribute");
                    }
                    else if (sStagingAttribute.Equals(strDisplayName))
                    {
                        s = sMetaValue;
                    }
                    // Runs before Transform, so the transform rules for the active column see Y/N
                    // rather than True/False.
                    sMetaValue = ExtractActiveAttribute(sAttribute, sMetaValue);
                    sMetaValue = Transforms.Transform(oSchema.htEvaluate, sStagingAttribute, 
                                    sMetaValue, htLookupValues, Transaction.delimList[0]);
                    // Writes the transformed value to the staging column that htStagingIndex maps
                    // the Exchange property to.
                    dr[sStagingAttribute] = sMetaValue;
                }
            }
            catch (Exception e)
            {
                // Logs the attribute and value reached when the failure happened, then rethrows as
                // CustomException.
                Logger.log(1, "Error: Exchange ExtractAttribute " + sAttribute 
                              + " value " + sMetaValue);
                Logger.log(2, e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("Exchange Extract");
            }


            try
            {
                // Process concatenate attributes, then unique
                Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);

                // htUniqueValues comes by ref from Extract, so it is the same table for every row
                // of one extract.
                Transforms.CheckUniqueAttributes(htUniqueValues, 
                              oSchema.htUniqueAttributes, dr);

                // Filter based on property and identity deleted account filter
                bCommit = Adapters.ExtractFilter(stProperties, dr);
                // Reads the column mapped from "Identity"; if the staging index has no such key,
                // the lookup returns null, ToString throws, and the catch rethrows as
                // CustomException.
                bCommit = ExtractFilterDeleted(stProperties.stDeletedContainer, 
                              dr[htStagingIndex["Identity"].ToString()].ToString(), bCommit);

                // Only the log text depends on the display-name value; the return value is bCommit
                // alone.
                if (bCommit)
                {
                    if (s.Length > 0)
                    {
                        Logger.log(4, "Exchange ExtractAttribute Added .... " + s + "\n");
                    }
                    else
                    {
                        Logger.log(1, "Error: Exchange ExtractAttribute .... "
                            + strDisplayName + " has no value\n");
                    }
                }
                else
                {
                    if (s.Length > 0)
                    {
                        Logger.log(4, "Exchange ExtractAttribute Skipped ...... "
                                      + s + "\n");
                    }
                    else
                    {
                        Logger.log(4, "Error: Exchange ExtractAttribute Skipped .... " 
                            + strDisplayName + " has no value\n");
                    }
                }

            }
            catch (Exception e)
            {
                Logger.log(1, "Error: Exchange ExtractAttribute " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("Exchange Extract");
            }

            return bCommit;
        } /* ==== End of ExtractAttribute ==== */

        /*
         * Convert meta active value into staging active value for active attributes
        */
        private static string ExtractActiveAttribute(string sStagingAttribute, string sMetaValue)
        {
            string sValue = sMetaValue;

            // Only HiddenFromAddressListsEnabled is converted, inverting it: "True" gives "N", and
            // "False", empty or anything else gives "Y". Other attributes pass through unchanged.
            if (sStagingAttribute.Equals("HiddenFromAddressListsEnabled", StringComparison.OrdinalIgnoreCase))
            {
                sValue = "Y"; 

                if (sMetaValue.Equals("True", StringComparison.OrdinalIgnoreCase))
                {
                    sValue = "N";
                }
            }

            return sValue;
        }

        /*
        Check sMetaValue on deleted container filter
        If sMetaValue contains the deleted container, commit = false
        sDeletedContainer = Deleted container for this resource
        bCommit = Commit flag, on entry
        return (bCommit) true - keep, (!bCommit) false - skip
        */
        private bool ExtractFilterDeleted(string sDeletedContainer, string sMetaValue, bool bCommit)
        {
            bool bResult = bCommit;

            // An empty deleted container disables the check and returns bCommit unchanged.
            if (sDeletedContainer.Length == 0)
            {
                // Do nothing, empty
            }
            else if (sMetaValue.ToLower().Contains(sDeletedContainer.ToLower()))
            {
                Logger.log(5, "Exchange ExtractFilterDeleted " 
                               + sDeletedContainer + " " + sMetaValue + " " + bResult.ToString());
                bResult = false;
            }
            return bResult;
        }

        /*
             Arguments arrAction ArrayList of transactions in Transaction.cs format
             Returns list of loaded transactions
             htStagingIndex hashtable of metaverse index
        */
        public ArrayList Load(
            AdapterPropertyValues stProperties, ArrayList arrAction,
            string sAction, string sManualFile, bool online)
        {
            // Holds the ReadSchema result; a negative value aborts Load before any connection or
            // file is opened.
            int iIndex;

            string sAdObject = stProperties.stResource;
            string sH = stProperties.stName;
            string sSchema = stProperties.stSchema;

            string[] as1 = new string[2];
            string[] as2 = new string[2];
            string[] sNamespace = new string[32];

            string sPassword = "";
            string sAttribute = "";
            string sValue = "";

            // Gets one summary line per transaction whose pipeline Invoke returned without
            // throwing; in offline mode it stays empty.
            ArrayList liResult = new ArrayList(); // return loaded Transactions

            TextWriter twManual = null;
            DateTime now = DateTime.Now;
            Runspace runspace = null;
            Pipeline pipeline = null;
  
            // Reads with an empty load mode; Load uses only strActive from the schema afterwards.
            iIndex = oSchema.ReadSchema(sSchema, "", htStagingIndex, htMetaIndex);
            if (iIndex < 0)
            {
                throw new CustomException("Exchange Load");
            }
            strActive = oSchema.strActive;

            // One runspace serves every transaction. If opening it fails, the error goes to the
            // console and an empty list returns without processing any transaction.
            if (online)
            {
                try
                {
                    PSCredential psCred = null;
                    if (stProperties.stAdminAccount.Length > 0)
                    {
                        psCred = new PSCredential(
                            stProperties.stAdminAccount,
                            CALLABEXProperties.GetPasswdSS(stProperties));
                    }
                    string sShellURI = "http://schemas.microsoft.com/powershell/Microsoft.Exchange";

                    var defaultSession = InitialSessionState.CreateDefault();
                    defaultSession.ImportPSModule(new string[] { "Microsoft.PowerShell.Utility" });


                    WSManConnectionInfo connectionInfo = new WSManConnectionInfo(
                        new Uri(sAdObject), sShellURI, psCred);
                    connectionInfo.AuthenticationMechanism = AuthenticationMechanism.Negotiate;
                    runspace = RunspaceFactory.CreateRunspace(connectionInfo);
                    runspace.Open();
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: Exchange Load " + e.Message 
                                     + " for " + sAdObject);
                    return liResult;
                }
            }
            else
            {
                // Offline mode writes commands to sManualFile instead, starting with a "# Begin"
                // comment line carrying the short date.
                twManual = new StreamWriter(sManualFile);
                string sTime = string.Format("# Begin " + now.ToString("d"));
                twManual.WriteLine(sTime);
            }

            for (int i = 0; i < arrAction.Count; i++)
            {
                // Only the first one or two slots are used; iExchange says how many are run or
                // written.
                string[] as3 = new string[8];
                int iExchange = 1;

                // Field 2 is the operation; for Update, field 3 is read when undoing and field 4
                // otherwise.
                as1 = arrAction[i].ToString().Split(Transaction.delim1, StringSplitOptions.None);
                string sResource = Transaction.GetResourceName(arrAction[i].ToString());
                string sDn = Transaction.GetObjectName(arrAction[i].ToString());

                // Create enables a mailbox on stMailboxDatabase, and undoing a Create disables it
                // again.
                if (as1[2].Equals("Create"))
                {
                    if (sAction.Equals("undo"))
                    {
                        // Example: stDomain "$env:userdomain" and sDn "ab'c" give -Identity
                        // $env:userdomain\'ab''c'.
                        as3[0] = "Disable-Mailbox "
                            + " -Confirm:$false -Identity " + stProperties.stDomain + "\\"
                            + QuoteLiteral(sDn);
                    }
                    else
                    {
                        sValue = as1[3];
                        sPassword
                            = Adapters.PasswdGen(
                              Transaction.GetValueFromAttributes(sValue, "passwdTemplate"));

                        as3[0] = "Enable-Mailbox"
                            + " -Identity " + stProperties.stDomain + "\\"
                            + QuoteLiteral(sDn)
                            + " -Database " + Adapters.MakeQuotedString(
                                stProperties.stMailboxDatabase, " ");
                    }
                }
                else if (as1[2].Equals("Update"))
                {
                    if (sAction.Equals("undo"))
                    {
                        sValue = as1[3];
                    }
                    else
                    {
                        sValue = as1[4];
                    }

                    // Each entry is split at its first '=': "Active=Y" gives attribute "Active"
                    // and value "Y". An entry without '=' makes Substring throw outside any try,
                    // ending Load.
                    sNamespace = sValue.Split(Transaction.delim2, StringSplitOptions.None);
                    for (int j = 0; j < sNamespace.Length; j++)
                    {
                        sAttribute = sNamespace[j].Substring(0, sNamespace[j].IndexOf('='));
                        sValue = sNamespace[j].Substring(sNamespace[j].IndexOf('=') + 1);

                        // Only the active attribute produces a command; other attributes in the
                        // update are ignored, and if several entries match, the last one's command
                        // wins.
                        if (sAttribute.Equals(strActive, StringComparison.OrdinalIgnoreCase))
                        {
                            // "Y" mirrors ExtractActiveAttribute: the mailbox is shown in address
                            // lists and auto-reply is turned off; any other value hides it and
                            // turns auto-reply on.
                            if (sValue.Equals("Y", StringComparison.OrdinalIgnoreCase))
                            {
                                as3[0] = "Set-Mailbox -Identity "
                                + stProperties.stDomain + "\\" + QuoteLiteral(sDn)
                                + " -HiddenFromAddressListsEnabled" + " $false";

                                // A second cmdlet is added only when an out-of-office message is
                                // configured, raising iExchange to 2.
                                if (stProperties.stOOMessage.Length > 0)
                                {
                                    iExchange = 2;
                                    as3[1] = "Set-MailboxAutoReplyConfiguration "
                                        + stProperties.stDomain + "\\" + QuoteLiteral(sDn)
                                        + " -AutoReplyState disabled ";
                                }
                            }
                            else
                            {
                                as3[0] = "Set-Mailbox" + " -Identity "
                                + stProperties.stDomain + "\\" + QuoteLiteral(sDn)
                                + " -HiddenFromAddressListsEnabled $true";

                                if (stProperties.stOOMessage.Length > 0)
                                {
                                    iExchange = 2;
                                    // Both message texts are appended as configured, without
                                    // quoting.
                                    as3[1] = "Set-MailboxAutoReplyConfiguration "
                                        + stProperties.stDomain + "\\" + QuoteLiteral(sDn)
                                        + " -AutoReplyState enabled -ExternalAudience all"
                                        + " -InternalMessage " + stProperties.stOOInternalMessage
                                        + " -ExternalMessage " + stProperties.stOOMessage;
                                }
                            }
                        }
                    }
                }
                if (online)
                {
                    try
                    {
                        // A new pipeline per transaction, so one failed transaction does not
                        // affect the next.
                        pipeline = runspace.CreatePipeline();

                        // The audit line records only the first command.
                        Transaction.Audit(
                            "Exchange Exchange " + stProperties.stName + " " + as1[2] + " "
                            + sAction + " " + sDn + " => " + as3[0]);
                        Logger.log(1, 
                            "Exchange Load " + stProperties.stName + " " + as1[2] + " "
                            + sAction + " " + sDn);
                        Logger.log(3, "Exchange Load " + as3[0]);

                        for (int x = 0; x < iExchange; x++)
                        {
                            pipeline.Commands.AddScript(as3[x]);                       
                        }

                        // The summary line is added once Invoke returns, even if the error stream
                        // then holds non-terminating errors; those are only logged.
                        Collection<PSObject> psResult = pipeline.Invoke();
                        liResult.Add("Exchange Load " + stProperties.stName + " " + as1[2] + " "
                            + sAction + " " + sDn);

                        Logger.log(3, "Exchange Load Result " + psResult.Count);
                        foreach (PSObject pso in psResult)
                        {
                            Logger.log(3, pso.ToString());
                        }

                        if (pipeline.Error.Count > 0)
                        {      
                            Collection<object> errors = pipeline.Error.ReadToEnd();
                            if (errors != null)
                            {
                                foreach (object record in errors)
                                {
                                    // Error stream entries may arrive wrapped in PSObject;
                                    // unwrapping yields the ErrorRecord so its exception message
                                    // is logged, else the entry's own text.
                                    ErrorRecord er = (record is PSObject ? ((PSObject)record).BaseObject : record) as ErrorRecord;
                                    Logger.log(1, "Error: " + (er != null ? er.Exception.Message : record.ToString()));
                                }
                            }
                        }
                        pipeline.Dispose();
                    }
                    catch (Exception e)
                    {
                        Logger.log(1, "Error: Exchange Load " + as2[0] + " Create "
                            + e.Message);
                        Logger.log(3, e.ToString() );
                        Logger.log(3, e.StackTrace);
                    }
                }
                else
                {
                    try
                    {
                        // Writes the same one or two commands that online mode would run, one per
                        // line and in the same order.
                        for (int x = 0; x < iExchange; x++)
                        {
                            twManual.WriteLine(as3[x]);
                        }
                    }
                    catch (Exception e)
                    {
                        Logger.log(1, "Error: Exchange Load " + sResource + " Create "
                            + e.Message + " for " + sDn);
                        Logger.log(3, e.ToString() );
                        Logger.log(3, e.StackTrace);
                    }
                }
            }
            // Runs once after all transactions, closing whichever of the runspace or file was
            // opened above.
            if (online)
            {
                runspace.Close();
            }
            else
            {
                twManual.Close();
            }
            return liResult;
        }

        /*
            Wrap a value as a PowerShell single-quoted literal, doubling embedded quote characters
        */
        private static string QuoteLiteral(string sValue)
        {
            string s = sValue ?? "";
            // PowerShell treats the ASCII apostrophe and the four typographic single quotes as
            // single-quote characters; doubling each keeps it literal inside the quotes. Example:
            // "ab'c" gives "'ab''c'", and null gives "''".
            foreach (char c in new[] { '\'', '\u2018', '\u2019', '\u201A', '\u201B' })
            {
                s = s.Replace(c.ToString(), new string(c, 2));
            }
            return "'" + s + "'";
        }

        /// <summary>
        /// Splits on runs of four or more spaces. Example: "a    b" gives ["a","b"]. A line
        /// beginning with four spaces, or with none at all, gives an empty array; more than 64
        /// fields overflow u and throw.
        /// </summary>
        private static string[] splitLine(string strLine)
        {
            int n = 0;
            int j = 0;
            string s;
            string[] u = new string[64];
            n = strLine.IndexOf("    ");
            s = strLine + "    ";
            while (n > 0)
            {
                u[j] = s.Substring(0, n).Trim();
                // TrimStart drops the whole separator run, so the next IndexOf finds the gap after
                // the next field; the four spaces appended above let the last field be cut too.
                s = s.Substring(n).TrimStart();
                j++;
                n = s.IndexOf("    ");
            }
            Array.Resize<string>(ref u, j);
            return u;
        }

        /*
            Add adapter type dependent message, file and port resource properties keys
        */
        public AdapterPropertyValues PropertyInit()
        {
            AdapterPropertyValues stProperties = new AdapterPropertyValues();

            // Generic defaults come first, then the Exchange-specific overrides below replace
            // them.
            stProperties = Adapters.PropertyInit(stProperties);
            // A PowerShell expression, not a name: Load pastes it into each -Identity, so it
            // resolves in whichever shell runs the command, remote or manual.
            stProperties.stDomain = "$env:userdomain";
            stProperties.stExtractMode = "add";
            stProperties.stFilterValueDelim = ":";
            // Uppercase letters and digits.
            stProperties.stRandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return stProperties;
            
        }

        /*
         Loads value of each property into stProperties
        */
        public AdapterPropertyValues PropertyLoad(string sPropertyFile, 
            string sAdapter, AdapterPropertyValues stProperties, int iProperty)
        {
           // No Exchange-specific handling; loading is left entirely to Adapters.PropertyLoad.
           return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
       } /* ==== End of PropertyLoad ==== */
       
        
        
    } /* ==== End of class Exchange ==== */
}
