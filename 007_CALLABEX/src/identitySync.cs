/*
 * Runs one identity synchronisation job from the console, driven by a properties file whose path
 * is the first argument. For the analyze and do operations it works in three passes over the
 * configured resource names. The first pass reads identity sources into one member table, then
 * merges it and fills in manager data. The second adds role and group data, and the third reads
 * each target system's accounts, compares them with that table and records the resulting actions
 * through Transaction. For do, redo and undo it then applies recorded actions adapter by adapter
 * in a fixed order. All tables and indexes are locals of Main handed from step to step, and the
 * Debug and Info logs are mailed at the end.
 */
namespace CALLABEX
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Data;
    using System.IO;

    /// <summary>
    /// Holds only the entry point. All working state lives in locals of Main rather than in fields,
    /// so the passes share data by passing those locals along, several of them by ref so that an
    /// adapter can replace or refill the caller's table or index.
    /// </summary>
    internal class IdentitySync
    {
        /// <summary>
        /// Reads the properties path from args[0], an optional operation from args[1] (analyze when
        /// absent) and an optional action file from args[2]. Exit codes are 1 when no argument is
        /// given, -1 on fatal errors and 0 when no identities were extracted; otherwise Main simply
        /// returns. Example: "identitySync p.txt" extracts and compares but loads nothing, while
        /// "identitySync p.txt undo old.txt" skips extraction and applies the actions recorded in
        /// old.txt in undo mode.
        /// </summary>
        private static void Main(string[] args)
        {
            // nSystemCount is scratch and is overwritten by nearly every adapter and transform
            // call, so it holds only the latest result. nManagerCount sums identity rows from
            // non-merge extractions and is the value tested against zero after the identity pass.
            // nRoleCount sums the role rows read in the role pass. systemNumber is the 1-based
            // index of the current numbered system inside each adapter block.
            int systemNumber, nSystemCount = 0, nManagerCount = 0, nRoleCount = 0;
            // Relative name of the action file, resolved against the process's current directory.
            // A third command-line argument replaces it for analyze, redo and undo, but the do
            // operation refuses a third argument, so do always records into this default file.
            string actionFile = "ActionFile.txt";
            // Any non-empty Audible value makes the run beep once at the very end. The same string
            // is also passed to every Transaction.Info call in the comparison pass.
            string audible = "";
            string displayName = "";
            // These two start values are what Logger.init receives if the LoggingType and
            // LoggingLevel properties are absent, since the reads below use the same strings as
            // defaults.
            string loggingType = "1";
            string loggingLevel = "3";
            // Subjects and recipient lists for the three kinds of mail: the Debug log, the Info
            // log and the manual do/undo files. The debug subject is also the base for failure
            // subjects, which append " Failed" to it.
            string debugRecipients="";
            string debugSubject="";
            string infoSubject="";
            string infoRecipients="";
            string manualSubject="";
            string manualRecipients="";

            // Manager defaults gathered from the schemas of the identity adapters, and later also
            // from the LDAP, LDIF and Remote target blocks. They start empty, and every update
            // passes the running value back into Transforms.UpdateBlankValue together with the
            // adapter's value. They feed UpdateIsaManager, UpdateManager and, through
            // defaultManagerMailAttribute, every CheckAccounts and Load call.
            string defaultManagerID = "";
            string defaultManagerMail = "";
            string defaultManagerNameAttribute = "";
            string defaultManagerMailAttribute = "";
            string defaultIsaManager = "";
            string defaultIsaManagerEvaluate = "";

            // Central identity table. Non-merge identity extractions add rows to it, and every
            // target is later compared against it. It is handed as an object to CopyIfNull,
            // UpdateManager, AssembleGecos and, by ref, to UpdatePersonGroups, so its rows can
            // change during the comparison pass and what later targets see depends on the order of
            // resource names.
            DataTable dtMemberList = new DataTable();     
            // Scratch table for one target adapter. Before each target block starts reading, it is
            // cleared together with the two indexes, and it is cleared again after each
            // comparison, so rows from one target never reach another target's comparison.
            DataTable dtMemberListExtract = new DataTable();     
            // Receives rows from identity systems whose extract mode is "merge". It stays separate
            // from the central table until Transforms.Merge combines the two after the identity
            // pass.
            DataTable dtMemberListMerge = new DataTable();     
            // Collects role rows from the role pass. It is never cleared, so each
            // UpdatePersonGroups call sees every role row read so far, including those from
            // earlier systems and earlier role resources.
            DataTable dtIdentityMerge = new DataTable();     
            // The MergeJoin column is added before any adapter writes into the merge table, so it
            // is present no matter which merge-mode source is read first.
            dtMemberListMerge.Columns.Add("MergeJoin", typeof(string));
            // Both indexes compare keys case-insensitively with invariant culture, so "Mail" and
            // "mail" are one key. They are passed by ref into every Extract of the identity pass
            // and shared across all identity adapters. htMetaIndex is cleared and rebuilt after
            // that pass, and both are cleared around every target comparison.
            Hashtable htSequenceOrder = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            // Parallel lists of manager ID attributes and manager join attributes, filled by
            // Transforms.UpdateManagerArrays and always passed together to UpdateIsaManager and
            // UpdateManager.
            ArrayList alJoinIndex = new ArrayList();
            ArrayList alJoin = new ArrayList();
            // Resource names read from the properties by Adapters.PropertyAdapter. They drive all
            // three passes in list order. Each name runs only the blocks whose literal it matches
            // case-insensitively, and a name listed twice runs its block twice. The load phase
            // does not consult this list.
            List<string> alResources = new List<string>();
            // Counts returned by CheckAccounts. iDelete, and for Active Directory iImageUpdates,
            // are overwritten by the ghost and image checks before the struct is reported through
            // Transaction.Info.
            stUpdates updates;
            // Created before configuration so that every later error handler can call SendFile on
            // it. Its SMTP fields are only filled in the try block below, and a failure there
            // exits without attempting any mail.
            CALLABEXMessage callabexMessage = new CALLABEXMessage();

            // Without a properties path nothing can be configured. The process prints usage and
            // exits with code 1 before any logger exists, so the message goes only to the console.
            if (args.Length < 1)
            {
                Console.WriteLine("Usage: identitySync properties.file [operation [ActionFile]]");
                Environment.Exit(1);
            }
            // The returned dir is the first argument of every PropertyValue call and of every
            // adapter's PropertyLoad, so all settings below come from the file named by args[0].
            string dir = CALLABEXProperties.SetCurrentDirectory(args[0]);
            // These three reads happen before the logger exists. If one throws, the catch starts
            // the logger with fixed levels only to record the failure, then closes it and exits
            // with -1.
            try
            {
                audible = CALLABEXProperties.PropertyValue(dir, "Audible", "");
                loggingType = CALLABEXProperties.PropertyValue(dir, "LoggingType", "1");
                loggingLevel = CALLABEXProperties.PropertyValue(dir, "LoggingLevel", "3");
            }
            catch (Exception exception)
            {
                // The fixed levels "2" and "3" stand in for the configured values that could not
                // be read, so that the version lines and the error can still be written.
                Logger.init("2", "3", "Info.txt", "Debug.txt", args);
                Logger.log(2, "identitySync Version:1.5.2");
                Logger.log(2, "CLR version " + Environment.Version.ToString());
                Logger.log(1, "Error with " + dir + " LoggingType or LoggingLevel " + exception.Message);
                Logger.close();
                Environment.Exit(-1);
            }
            // From here on, the configured logging type and level apply, and all later Logger.log
            // calls are filtered by the level they pass.
            Logger.init(loggingType, loggingLevel, "Info.txt", "Debug.txt", args);
            Logger.log(2, "identitySync Version:1.5.2");
            Logger.log(2, "Adapters Version:    1.5.3");
            Logger.log(2, "Common Version:      1.3.0");
            Logger.log(2, "CLR version:         " + Environment.Version.ToString());

            // Operation names are compared case-insensitively everywhere, so "DO" and "Undo" are
            // accepted like their lowercase forms.
            string operation = "analyze";
            if (args.Length > 1)
            {
                operation = args[1];
            }
            // Lacking administrator rights only produces a warning, and the run continues.
            // Adapters that need those rights fail later inside their own try blocks.
            if (!Transaction.AdminRole())
            {
                Logger.log(1, "Warning: Not run as administrator");
            }
            // Example: "p.txt redo old.txt" sets actionFile to old.txt for the load phase. "p.txt
            // do old.txt" is rejected with -1 so that do records and applies the same default
            // file. "p.txt analyze old.txt" is let through and records into old.txt.
            if (args.Length > 2)
            {
                actionFile = args[2];
                if (operation.Equals("do", StringComparison.OrdinalIgnoreCase))
                {
                    Logger.log(1, "Error: " + actionFile + " can only be used in redo or undo, not " + operation);
                    Logger.close();
                    Environment.Exit(-1);
                }
            }
            // Loads the delimiter settings from the properties. The target blocks read
            // Transaction.delimList[0] only after this call.
            Transaction.Delims(dir);
            // These six reads pass no default value and sit outside any try block, before the mail
            // settings are read.
            debugRecipients = CALLABEXProperties.PropertyValue(dir, "DebugRecipients");
            debugSubject = CALLABEXProperties.PropertyValue(dir, "DebugSubject");
            infoSubject = CALLABEXProperties.PropertyValue(dir, "InfoSubject");
            infoRecipients = CALLABEXProperties.PropertyValue(dir, "InfoRecipients");
            manualSubject = CALLABEXProperties.PropertyValue(dir, "ManualSubject");
            manualRecipients = CALLABEXProperties.PropertyValue(dir, "ManualRecipients");
            // Mail settings, the resource list and the proxy setup share one try block. Any
            // failure exits with -1 and only logs, because the mailer may be only partly
            // configured at that point.
            try
            {
                callabexMessage.strSMTPserver = CALLABEXProperties.PropertyValue(dir, "SMTPserver");
                callabexMessage.strSMTPaccount =CALLABEXProperties.PropertyValue(dir, "SMTPaccount", "");
                // The stored SMTPpasswd property is passed through CALLABEXProperties.GetPasswd,
                // and only its result is kept on the mailer.
                callabexMessage.strSMTPpasswd =CALLABEXProperties.GetPasswd(CALLABEXProperties.PropertyValue(dir, "SMTPpasswd", ""));
                // Defaults apply when the properties are absent: SSL "true" and port "25".
                callabexMessage.strSMTPssl = CALLABEXProperties.PropertyValue(dir, "SMTPssl", "true");
                callabexMessage.strSMTPport = CALLABEXProperties.PropertyValue(dir, "SMTPport", "25");
                callabexMessage.strFromAddress = CALLABEXProperties.PropertyValue(dir, "FromAddress");
                callabexMessage.strDefaultRecipients = CALLABEXProperties.PropertyValue(dir, "DefaultRecipients");
                // MailMode must be an integer string, "2" when absent. A value such as "two" makes
                // int.Parse throw a FormatException, which is caught below and ends the run with
                // -1.
                callabexMessage.intMailMode = int.Parse(CALLABEXProperties.PropertyValue(dir, "MailMode", "2"));
                callabexMessage.strMessagePrefix = "";
                // Template and subject for account-creation messages. The mailer carries them into
                // the adapter Load calls that receive callabexMessage.
                callabexMessage.strMessageTemplate = CALLABEXProperties.PropertyValue(dir, "CreateAccountMessageTemplate");
                callabexMessage.strMessageSubject = CALLABEXProperties.PropertyValue(dir, "CreateAccountMessageSubject");
                // Fills the resource list that drives the three passes. An empty list makes all
                // three passes do nothing, and the zero-identity check then ends the run.
                alResources = Adapters.PropertyAdapter(dir);
                // Initialised in the same try block, so a proxy setup failure also exits before
                // any resource is read.
                ProxyLibrary.Init(dir);
            }
            catch (Exception exception)
            {
                Logger.log(1, "Error: " + exception.Message);
                Logger.log(2, exception.StackTrace);
                Logger.close();
                Environment.Exit(-1);
            }
            // Both analyze and do run the extraction, role and comparison passes. Only do also
            // continues into the load phase further down.
            if (operation.Equals("analyze", StringComparison.OrdinalIgnoreCase) || operation.Equals("do", StringComparison.OrdinalIgnoreCase))
            {
                // Identity pass. Every name in the list is tested against each block below in
                // turn, and a name matching none of them does nothing here. For example,
                // "CSVIdentity" runs only the CSV identity block, while "CSV" is skipped here and
                // handled in the comparison pass.
                foreach (string resourceName in alResources)
                {
                    try
                    {
                        // systemNumber is reset at the top of each block because the blocks share
                        // the variable, and every adapter numbers its systems from 1.
                        systemNumber = 1;
                        // The block runs only if "<name>Resource1" exists, for example
                        // "ActiveDirectoryIdentityResource1". The loop then reads Resource2,
                        // Resource3 and so on, stopping at the first missing number. If Resource1
                        // and Resource3 exist but Resource2 does not, only system 1 is read.
                        if (resourceName.Equals("ActiveDirectoryIdentity", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            ActiveDirectory ad = new ActiveDirectory();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            // PropertyInit runs once per block. The same apv object is then passed
                            // into and returned from PropertyLoad for each numbered system.
                            apv = ad.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = ad.PropertyLoad(dir, resourceName, apv, systemNumber);
                                // An empty resource value skips this system with a warning. The
                                // number still advances, so later systems are read.
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    // A "merge" extract mode sends rows to the merge table. Such
                                    // rows are not counted in nManagerCount and do not change the
                                    // manager defaults or the join lists; only the display name is
                                    // taken from them.
                                    if (apv.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
                                    {
                                        nSystemCount = ad.Extract(apv, ref dtMemberListMerge, ref htMetaIndex, ref htSequenceOrder);
                                        Logger.log(1, "Merge     " + nSystemCount + " Identities");
                                    }
                                    else
                                    {
                                        // Normal mode adds rows to the central identity table, and
                                        // its count adds to the total that must end up above zero.
                                        nSystemCount = ad.Extract(apv, ref dtMemberList, ref htMetaIndex, ref htSequenceOrder);
                                        Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                        nManagerCount += nSystemCount;
                                        // Each default is passed twice: as the value to update and
                                        // as the fallback. Whatever UpdateBlankValue returns
                                        // replaces the running default, which later systems and
                                        // adapters may update again.
                                        defaultManagerID              = Transforms.UpdateBlankValue(defaultManagerID,              ad.strManagerName, defaultManagerID);
                                        defaultManagerNameAttribute   = Transforms.UpdateBlankValue(defaultManagerNameAttribute,   ad.oSchema.strManagerNameAttribute, defaultManagerNameAttribute);
                                        defaultManagerMail            = Transforms.UpdateBlankValue(defaultManagerMail,            ad.oSchema.strManagerMail, defaultManagerMail);
                                        defaultManagerMailAttribute   = Transforms.UpdateBlankValue(defaultManagerMailAttribute,   ad.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                        defaultIsaManager             = Transforms.UpdateBlankValue(defaultIsaManager,             ad.oSchema.strIsaManager, defaultIsaManager);
                                        defaultIsaManagerEvaluate     = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate,     ad.oSchema.strIsaManagerEvaluate, defaultIsaManagerEvaluate);
                                        // The return value overwrites nSystemCount after the
                                        // extract count was already logged, so the logged count is
                                        // unaffected.
                                        nSystemCount = Transforms.UpdateManagerArrays(ref alJoinIndex, ad.strManagerID, ref alJoin, ad.strManagerJoin);
                                    }
                                    // displayName is overwritten by every system read, in identity
                                    // or merge mode, so the last system read in list order decides
                                    // the value the later manager and comparison steps receive.
                                    displayName = ad.oSchema.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            // Releases the adapter reference at the end of the block. A new
                            // instance is created if the name appears again.
                            ad = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Logs the message and stack, closes the logger, mails Debug.txt with "
                        // Failed" appended to the debug subject and exits with -1. The remaining
                        // resources, the load phase and the final Info mail are not reached.
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.StackTrace);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject +" Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("CSVIdentity", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            CSV csv = new CSV();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = csv.PropertyInit();
                            // Entries that earlier identity adapters put into the shared meta
                            // index are dropped before CSV identity files are read. After the
                            // pass, the index is cleared and rebuilt from the final table in any
                            // case.
                            htMetaIndex.Clear();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = csv.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    string directory = Directory.GetCurrentDirectory() + @"\";
                                    string fileInput = apv.stResource;
                                    if (fileInput.Substring(1, 1) != @":" && fileInput.Substring(0, 2) != @"\\")
                                    {
                                        fileInput = directory + fileInput;
                                    }
                                    // Logs the resolved path, not the configured one, so the log
                                    // shows which file was actually opened.
                                    Logger.log(1, resourceName + systemNumber + " " + fileInput);
                                    if (apv.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
                                    {
                                        nSystemCount = csv.Extract(fileInput, apv, ref dtMemberListMerge, ref htMetaIndex, ref htSequenceOrder);
                                        Logger.log(1, "Merge     " + nSystemCount + " Identities");
                                    }
                                    else
                                    {
                                        nSystemCount = csv.Extract(fileInput, apv, ref dtMemberList, ref htMetaIndex, ref htSequenceOrder);
                                        Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                        nManagerCount += nSystemCount;
                                        // Unlike the Active Directory block, this one does not
                                        // update defaultManagerNameAttribute. It keeps whatever
                                        // value earlier sources set.
                                        defaultManagerID = Transforms.UpdateBlankValue(defaultManagerID, csv.strManagerName, defaultManagerID);
                                        defaultManagerMail = Transforms.UpdateBlankValue(defaultManagerMail, csv.oSchema.strManagerMail, defaultManagerMail);
                                        defaultManagerMailAttribute = Transforms.UpdateBlankValue(defaultManagerMailAttribute,   csv.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                        defaultIsaManager = Transforms.UpdateBlankValue(defaultIsaManager, csv.oSchema.strIsaManager, defaultIsaManager);
                                        defaultIsaManagerEvaluate = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate, csv.oSchema.strIsaManagerEvaluate, defaultIsaManagerEvaluate);
                                        nSystemCount = Transforms.UpdateManagerArrays(ref alJoinIndex, csv.strManagerID, ref alJoin, csv.strManagerJoin);
                                    }
                                    displayName = csv.oSchema.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            csv = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.StackTrace);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt",  debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("DatabaseIdentity", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Database dBase = new Database();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = dBase.PropertyInit();
                            // Like the other identity blocks, this one reads every numbered
                            // DatabaseIdentity system into either the merge table or the central
                            // table.
                            Hashtable htDeletion = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                // The adapter name is passed as a literal here, not as
                                // resourceName, so the property prefix used to load settings keeps
                                // this exact spelling whatever casing the resource list used.
                                apv = dBase.PropertyLoad(dir, "DatabaseIdentity", apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    if (apv.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
                                    {
                                        nSystemCount = dBase.Extract(apv, ref dtMemberListMerge, ref htMetaIndex,ref htSequenceOrder);
                                        Logger.log(1, "Merge     " + nSystemCount + " Identities");
                                    }
                                    else
                                    {
                                        nSystemCount = dBase.Extract(apv, ref dtMemberList, ref htMetaIndex,ref htSequenceOrder);
                                        Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                        nManagerCount += nSystemCount;
                                        // For databases, the default manager ID comes from the
                                        // schema's strManagerName, whereas the Active Directory
                                        // block takes it from the adapter's own strManagerName.
                                        defaultManagerID = Transforms.UpdateBlankValue(defaultManagerID, dBase.oSchema.strManagerName, defaultManagerID);
                                        defaultManagerNameAttribute = Transforms.UpdateBlankValue(defaultManagerNameAttribute,  dBase.oSchema.strManagerNameAttribute, defaultManagerNameAttribute);
                                        defaultManagerMail = Transforms.UpdateBlankValue(defaultManagerMail, dBase.oSchema.strManagerMail, defaultManagerMail);
                                        defaultManagerMailAttribute = Transforms.UpdateBlankValue(defaultManagerMailAttribute, dBase.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                        defaultIsaManager = Transforms.UpdateBlankValue(defaultIsaManager, dBase.oSchema.strIsaManager, defaultIsaManager);
                                        defaultIsaManagerEvaluate = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate, dBase.oSchema.strIsaManagerEvaluate, defaultIsaManagerEvaluate);
                                        nSystemCount = Transforms.UpdateManagerArrays(ref alJoinIndex, dBase.strManagerID, ref alJoin, dBase.strManagerJoin);
                                    }
                                    displayName = dBase.oSchema.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            dBase = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Unlike most blocks, this handler logs and exits with -1 without mailing
                        // Debug.txt.
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.StackTrace);
                        Logger.close();
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // Excel, like TextFile further down, is read in the identity pass although
                        // its name lacks the Identity suffix. No block in the comparison pass
                        // matches either name.
                        if (resourceName.Equals("Excel", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Excel excel = new Excel();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = excel.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = excel.PropertyLoad(dir, "Excel", apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    string workingDirectory = Directory.GetCurrentDirectory() + @"\";
                                    string fileName = apv.stResource;
                                    // The same drive-letter and UNC test as for CSV identity
                                    // files. Relative names are prefixed with the current
                                    // directory.
                                    if (fileName.Substring(1, 1) != @":" && fileName.Substring(0, 2) != @"\\")
                                    {
                                        fileName = workingDirectory + fileName;
                                    }
                                    // The log shows the configured resource value; the resolved
                                    // fileName is what Extract opens.
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    if (apv.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
                                    {
                                        nSystemCount = excel.Extract(fileName, apv, ref dtMemberListMerge, ref htMetaIndex, ref htSequenceOrder);
                                        Logger.log(1, "Merge     " + nSystemCount + " Identities");
                                    }
                                    else
                                    {
                                        nSystemCount = excel.Extract(fileName, apv, ref dtMemberList, ref htMetaIndex, ref htSequenceOrder);
                                        Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                        nManagerCount += nSystemCount;
                                        defaultManagerID = Transforms.UpdateBlankValue(defaultManagerID, excel.oSchema.strManagerName, defaultManagerID);
                                        defaultManagerNameAttribute = Transforms.UpdateBlankValue(defaultManagerNameAttribute, excel.oSchema.strManagerNameAttribute, defaultManagerNameAttribute);
                                        defaultManagerMail = Transforms.UpdateBlankValue(defaultManagerMail, excel.oSchema.strManagerMail, defaultManagerMail);
                                        defaultManagerMailAttribute = Transforms.UpdateBlankValue(defaultManagerMailAttribute, excel.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                        defaultIsaManager = Transforms.UpdateBlankValue(defaultIsaManager, excel.oSchema.strIsaManager, defaultIsaManager);
                                        defaultIsaManagerEvaluate = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate, excel.oSchema.strIsaManagerEvaluate, defaultIsaManagerEvaluate);
                                        nSystemCount = Transforms.UpdateManagerArrays(ref alJoinIndex, excel.strManagerID, ref alJoin, excel.strManagerJoin);
                                    }
                                    // Excel takes its display name from the adapter object rather
                                    // than from its schema as the other identity blocks do.
                                    displayName = excel.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            excel = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed","Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // Image file identities have no merge mode and set no manager defaults or
                        // join lists. Their rows always go into the central table and count toward
                        // the total.
                        if (resourceName.Equals("ImageFileIdentity", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            ImageFile imageFile = new ImageFile();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = imageFile.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = imageFile.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + " " + systemNumber + " " + apv.stResource);
                                    nSystemCount = imageFile.Extract(apv, ref dtMemberList, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                    nManagerCount += nSystemCount;
                                    displayName = imageFile.oSchema.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            imageFile = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.StackTrace);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // JSON identities have no merge mode. Their manager ID and join come from
                        // the schema object, not from adapter fields.
                        if (resourceName.Equals("JSONIdentity", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            JSON json = new JSON();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = json.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = json.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    nSystemCount = json.Extract(apv, ref dtMemberList, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                    nManagerCount += nSystemCount;
                                    defaultManagerID = Transforms.UpdateBlankValue(defaultManagerID, json.oSchema.strManagerName, defaultManagerID);
                                    defaultManagerNameAttribute = Transforms.UpdateBlankValue(defaultManagerNameAttribute, json.oSchema.strManagerNameAttribute, defaultManagerNameAttribute);
                                    defaultManagerMail = Transforms.UpdateBlankValue(defaultManagerMail, json.oSchema.strManagerMail, defaultManagerMail);
                                    defaultManagerMailAttribute = Transforms.UpdateBlankValue(defaultManagerMailAttribute, json.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                    defaultIsaManager = Transforms.UpdateBlankValue(defaultIsaManager, json.oSchema.strIsaManager, defaultIsaManager);
                                    defaultIsaManagerEvaluate = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate, json.oSchema.strIsaManagerEvaluate, defaultIsaManagerEvaluate);
                                    // Passes the schema's manager ID and join attributes into the
                                    // join lists that UpdateIsaManager and UpdateManager use after
                                    // the pass.
                                    nSystemCount = Transforms.UpdateManagerArrays(ref alJoinIndex, json.oSchema.strManagerID, ref alJoin, json.oSchema.strManagerJoin);
                                    displayName = json.oSchema.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            json = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject +" Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // Remote identities go straight into the central table. The extract table
                        // is cleared here and after each system, even though Extract writes into
                        // dtMemberList.
                        if (resourceName.Equals("RemoteIdentity", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Remote remote = new Remote();
                            dtMemberListExtract.Clear();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = remote.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = remote.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    // Rows from every Remote system are added to the central table
                                    // and counted. This block does not set defaultManagerID, does
                                    // not touch the join lists and does not update displayName.
                                    nSystemCount = remote.Extract(apv, ref dtMemberList, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "");
                                    Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                    nManagerCount += nSystemCount;
                                    defaultManagerNameAttribute = Transforms.UpdateBlankValue(defaultManagerNameAttribute,  remote.oSchema.strManagerNameAttribute, defaultManagerNameAttribute);
                                    defaultManagerMail = Transforms.UpdateBlankValue(defaultManagerMail,  remote.oSchema.strManagerMail, defaultManagerMail);
                                    defaultManagerMailAttribute = Transforms.UpdateBlankValue(defaultManagerMailAttribute,   remote.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                    defaultIsaManager = Transforms.UpdateBlankValue(defaultIsaManager,  remote.oSchema.strIsaManager, defaultIsaManager);
                                    defaultIsaManagerEvaluate = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate,  remote.oSchema.strIsaManagerEvaluate, defaultIsaManagerEvaluate);
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                                // Clearing after every system keeps the extract table empty for
                                // the DebugUser dump that follows the loop.
                                dtMemberListExtract.Clear();
                            }
                            Adapters.DebugUser(dtMemberList, dir, remote.strDisplayName, "Identity");
                            Adapters.DebugUser(dtMemberListExtract, dir, remote.strDisplayName,  apv.stName);
                            Logger.timer(1, resourceName + " Finished");
                            // The socket is released once, after all numbered Remote systems have
                            // been read.
                            remote.ReleaseSocket();
                            remote = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        Hashtable htTrimEntityDN = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                        systemNumber = 1;
                        // Template identities are read into the central table only, with no merge
                        // mode and no manager defaults.
                        if (resourceName.Equals("TemplateIdentity", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Template template = new Template();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = template.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = template.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    nSystemCount = template.Extract(apv, ref dtMemberList, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                    nManagerCount += nSystemCount;
                                    displayName = template.oSchema.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            template = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.StackTrace);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt",  debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // TextFile identities support merge mode like the CSV and Active Directory
                        // identity blocks. Relative file names are resolved against the current
                        // directory in the same way.
                        if (resourceName.Equals("TextFile", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            TextFile extractFile = new TextFile();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = extractFile.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = extractFile.PropertyLoad(dir, "TextFile", apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    string workingDirectory = Directory.GetCurrentDirectory() + @"\";
                                    string fileName = apv.stResource;
                                    if (fileName.Substring(1, 1) != @":" && fileName.Substring(0, 2) != @"\\")
                                    {
                                        fileName = workingDirectory + fileName;
                                    }
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    if (apv.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
                                    {
                                        nSystemCount = extractFile.Extract(fileName, apv, ref dtMemberListMerge, ref htMetaIndex,ref htSequenceOrder);
                                        Logger.log(1, "Merge     " + nSystemCount + " Identities");
                                    }
                                    else
                                    {
                                        nSystemCount = extractFile.Extract(fileName, apv, ref dtMemberList, ref htMetaIndex,ref htSequenceOrder);
                                        nManagerCount += nSystemCount;
                                        Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                        defaultManagerID = Transforms.UpdateBlankValue(defaultManagerID, extractFile.oSchema.strManagerName, defaultManagerID);
                                        defaultManagerNameAttribute = Transforms.UpdateBlankValue(defaultManagerNameAttribute, extractFile.oSchema.strManagerNameAttribute, defaultManagerNameAttribute);
                                        defaultManagerMail = Transforms.UpdateBlankValue(defaultManagerMail, extractFile.oSchema.strManagerMail, defaultManagerMail);
                                        defaultManagerMailAttribute = Transforms.UpdateBlankValue(defaultManagerMailAttribute, extractFile.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                        defaultIsaManager = Transforms.UpdateBlankValue(defaultIsaManager, extractFile.oSchema.strIsaManager, defaultIsaManager);
                                        defaultIsaManagerEvaluate = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate, extractFile.oSchema.strIsaManagerEvaluate, defaultIsaManagerEvaluate);
                                        // The manager ID and join attributes for the join lists
                                        // come from the text file schema.
                                        nSystemCount = Transforms.UpdateManagerArrays(ref alJoinIndex, extractFile.oSchema.strManagerID, ref alJoin, extractFile.oSchema.strManagerJoin);
                                    }
                                    displayName = extractFile.oSchema.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            extractFile = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        // Unix extraction also fills a managed-group table, which is local to this
                        // block and dropped after it.
                        Hashtable htRejected = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                        systemNumber = 1;
                        if (resourceName.Equals("UnixIdentity", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Unix unix = new Unix();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = unix.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = unix.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    // The htRejected table from the comment above is the extra ref
                                    // argument this Unix Extract takes.
                                    nSystemCount = unix.Extract(apv, ref dtMemberList, ref htMetaIndex, ref htSequenceOrder, ref htRejected);
                                    Logger.log(1, "Extracted " + nSystemCount + " Identities");
                                    nManagerCount += nSystemCount;
                                    displayName = unix.oSchema.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            unix = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.StackTrace);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                }
                // The total counts only non-merge identity rows, so merge-mode sources never raise
                // it.
                Logger.log(1, "Total of " + nManagerCount + " Identities");
                Logger.log(1, "");
                // With no identities, there is nothing to compare against, so the run stops with
                // exit code 0 after closing the logger. No mail is sent and no action file is
                // prepared. This also happens when every identity source was in merge mode.
                if (nManagerCount == 0)
                {
                    Logger.log(1, "Error: Number of Identities " + nManagerCount);
                    Logger.close();
                    Environment.Exit(0);
                }
                try
                {
                    // The central table is replaced by Merge's return value, so steps after this
                    // use whatever table object Merge returns. The merge must happen before
                    // CheckUnique so that the uniqueness check covers the merged rows.
                    dtMemberList = Transforms.Merge(dtMemberList, dtMemberListMerge);
                    // The shared meta index is cleared and replaced by the one CheckUnique builds
                    // from the finished table with the collected sequence order. That index is
                    // what the role pass then receives.
                    htMetaIndex.Clear();
                    htMetaIndex = Transforms.CheckUnique(dtMemberList, htSequenceOrder, htMetaIndex);
                    // UpdateIsaManager runs before UpdateManager, and both use the join lists and
                    // defaults collected during the pass plus the last display name.
                    Transforms.UpdateIsaManager(dtMemberList, alJoinIndex, alJoin,  defaultIsaManager, defaultIsaManagerEvaluate, displayName);
                    Transforms.UpdateManager(dtMemberList, alJoinIndex, alJoin,  defaultManagerID, defaultManagerNameAttribute, defaultManagerMail, defaultManagerMailAttribute, displayName);
                    // The join lists are emptied once the identity table's managers are set. Later
                    // UpdateManager calls in the comparison pass see empty lists unless an LDAP,
                    // LDIF or Remote target block adds entries again.
                    alJoinIndex.Clear();
                    alJoin.Clear();
                    // Writes the finished identity table through DebugUser under the "Identity"
                    // label before any role data is applied.
                    Adapters.DebugUser(dtMemberList, dir, displayName, "Identity");
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(2, exception.StackTrace);
                    Logger.log(2, exception.ToString());
                    Logger.close();
                    callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                    Environment.Exit(-1);
                }
                // Role pass. It runs only after the identity table is final because CSV roles
                // write group data into that table by ref.
                foreach (string resourceName in alResources)
                {
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("ActiveDirectoryRole", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            ActiveDirectory ad = new ActiveDirectory();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = ad.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = ad.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    // Active Directory role rows go into dtIdentityMerge, using
                                    // the meta index rebuilt by CheckUnique and the sequence order
                                    // kept from the identity pass.
                                    nSystemCount = ad.Extract(apv, ref dtIdentityMerge, ref htMetaIndex,ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Roles");
                                    nRoleCount += nSystemCount;
                                    displayName = ad.oSchema.strDisplayName;
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            ad = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.StackTrace);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("CSVRole", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            // Reads numbered CSV role files and, after each file, copies group
                            // data into the identity table through UpdatePersonGroups.
                            CSV csv = new CSV();
                            Hashtable htRole = new Hashtable();
                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = csv.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = csv.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    string directory = Directory.GetCurrentDirectory() + @"\";
                                    string fileInput = apv.stResource;
                                    // The same drive-letter and UNC test as the other file-based
                                    // adapters. A one-character resource throws and ends the run
                                    // with -1.
                                    if (fileInput.Substring(1, 1) != @":" && fileInput.Substring(0, 2) != @"\\")
                                    {
                                        fileInput = directory + fileInput;
                                    }
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    nSystemCount = csv.Extract(fileInput, apv, ref  dtIdentityMerge, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Roles");
                                    nRoleCount += nSystemCount;
                                    displayName = csv.oSchema.strDisplayName;
                                    // Numbered attribute properties are read per system until the
                                    // first gap. For system 2, the loop reads
                                    // "CSVRoleAttribute2-1", "CSVRoleAttribute2-2" and so on, and
                                    // the resource's stRoleAttribute is the default value of each
                                    // read.
                                    int attributeNumber = 1;
                                    Hashtable htTable = new Hashtable();
                                    Hashtable htResource = new Hashtable();
                                    while (CALLABEXProperties.PropertyExists(resourceName + "Attribute" + systemNumber + "-" + attributeNumber))
                                    {
                                        string attribute = CALLABEXProperties.PropertyValue(dir, resourceName + "Attribute" + systemNumber + "-" + attributeNumber, apv.stRoleAttribute);
                                        // Joins on "accountName" and passes the whole role table,
                                        // which holds every role row read so far, so later systems
                                        // also reapply earlier systems' rows for each attribute.
                                        Adapters.UpdatePersonGroups(ref dtMemberList,  dtIdentityMerge, "accountName", apv.stRoleGroups, attribute);
                                        attributeNumber++;
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            csv = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        // Logs and exits with -1 without mailing Debug.txt.
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.StackTrace);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        Environment.Exit(-1);
                    }
                }
                try
                {
                    // Transaction receives the action file and ActionHistory.txt before any
                    // comparison runs, because every block below records its findings through
                    // Transaction. If this fails, the run mails Debug.txt and exits with -1.
                    Transaction.Init(actionFile, "ActionHistory.txt");
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: Transaction Actionfile Init  " + exception.Message);
                    Logger.log(2, exception.ToString());
                    Logger.close();
                    callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                    Environment.Exit(-1);
                }
                // Comparison pass. Each target block reads its systems into the scratch table and
                // compares them against the central identity table. Blocks run in the order of the
                // resource list, so changes one block makes to the central table are seen by the
                // blocks after it.
                foreach (string resourceName in alResources)
                {
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("ActiveDirectory", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            ActiveDirectory ad = new ActiveDirectory();
                            // Starting from an empty extract table and empty indexes keeps the
                            // identity pass's sequence order and meta index out of this target's
                            // comparison.
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = ad.PropertyInit();
                            // Replaced by GetManagedGroups' result before it is passed to
                            // CheckAccounts.
                            Hashtable htLdapScripts = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = ad.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    // Extract adds to the scratch table, which is cleared only
                                    // inside the branch below. Systems whose PropertyLastAdd
                                    // result is false therefore accumulate rows for a later
                                    // comparison.
                                    nSystemCount = ad.Extract(apv, ref dtMemberListExtract, ref htMetaIndex,ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    // The comparison runs only when PropertyLastAdd is true for
                                    // this system. Example: with systems 1, 2 and 3 and true only
                                    // for 3, all three systems' rows are extracted first and
                                    // compared once. With true for every system, each one is
                                    // compared on its own.
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        // CopyIfNull receives both tables and the schema before
                                        // UpdateManager runs with the current join lists and
                                        // defaults, so the manager values written for this target
                                        // reflect any defaults collected up to now.
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, ad.oSchema);
                                        nSystemCount = Transforms.UpdateManager(dtMemberList, alJoinIndex, alJoin,
                                            defaultManagerID, defaultManagerNameAttribute, defaultManagerMail, defaultManagerMailAttribute, displayName);
                                        // Both arguments come from the adapter object: its delta
                                        // list by ref and its own meta index, not the local
                                        // htMetaIndex.
                                        nSystemCount = Adapters.UpdateDelta(ref ad.alDelta, ad.htMetaIndex);
                                        htLdapScripts = Adapters.GetManagedGroups(dtMemberList, apv, Transaction.delimList[0]);
                                        // Compares the central table with this target's rows,
                                        // keyed on the schema's object name. It receives the delta
                                        // and no-sync lists from the adapter and the managed
                                        // groups found above, and returns the counts reported by
                                        // Info.
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv,  ad.oSchema,  ad.oSchema.strObjectName, 
                                            defaultManagerMailAttribute,
                                            htMetaIndex, htSequenceOrder, ad.alDelta,  ad.alNoSync, htLdapScripts);
                                        // The ghost-account and image checks overwrite two counts
                                        // in the struct before Info reports it. These are the only
                                        // places their values come from for this target.
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv,  ad.oSchema);
                                        updates.iImageUpdates = Transaction.CheckImages(dtMemberList, dtMemberListExtract, apv, ad.oSchema,  ad.oSchema.strObjectName);
                                        Transaction.Info(updates, audible);
                                        // A configured manual do file is handled in this order:
                                        // Transaction.Reread, the adapter's Manual,
                                        // Transaction.Rewrite of the action file, then mailing the
                                        // file. Unlike the Database, Exchange, LDAP, Template and
                                        // Unix blocks, this one does not delete the manual file
                                        // first.
                                        if (apv.stManualDo.Length > 0)
                                        {
                                            Transaction.Reread();
                                            ad.Manual(apv, "do", apv.stManualDo, defaultManagerMailAttribute);
                                            Transaction.Rewrite(actionFile);
                                            callabexMessage.SendFile(apv.stManualSubject +" do", apv.stManualDo, apv.stManualRecipients);
                                        }
                                        if (apv.stManualUndo.Length > 0)
                                        {
                                            Transaction.Reread();
                                            ad.Manual(apv, "undo", apv.stManualUndo, defaultManagerMailAttribute);
                                            Transaction.Rewrite(actionFile);
                                            // The undo mail goes to the global ManualRecipients
                                            // list, while the do mail above goes to the resource's
                                            // own manual recipients.
                                            callabexMessage.SendFile(apv.stManualSubject +" undo", apv.stManualUndo, manualRecipients);
                                        }
                                        // Mails this target's changes from the action file, then
                                        // dumps both the identity table and this target's extract
                                        // through DebugUser.
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, ad.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, ad.strDisplayName,  apv.stName);
                                        // Clearing after each comparison starts the next
                                        // accumulated group of systems from an empty table and
                                        // empty indexes.
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            ad = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error:  " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("CSV", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            CSV csv = new CSV();
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = csv.PropertyInit();
                            Hashtable htLdapScripts = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = csv.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    string directory = Directory.GetCurrentDirectory() + @"\";
                                    string fileInput = apv.stResource;
                                    if (fileInput.Substring(1, 1) != @":" && fileInput.Substring(0, 2) != @"\\")
                                    {
                                        fileInput = directory + fileInput;
                                    }
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    // CSV target files are read into the scratch table. Relative
                                    // paths are resolved as in the identity pass.
                                    nSystemCount = csv.Extract(fileInput, apv, ref  dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, csv.oSchema);
                                        // UpdateManager runs here with whatever the join lists
                                        // hold at this point, which is empty unless an LDAP, LDIF
                                        // or Remote target ran earlier in the list.
                                        Transforms.UpdateManager(dtMemberList, alJoinIndex, alJoin,  defaultManagerID, defaultManagerNameAttribute,  defaultManagerMail, defaultManagerMailAttribute, displayName);
                                        htLdapScripts = Adapters.GetManagedGroups(dtMemberList, apv, Transaction.delimList[0]);
                                        // CSV accounts are matched on "accountName" rather than on
                                        // a schema object name.
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv, csv.oSchema, "accountName", defaultManagerMailAttribute, htMetaIndex, htSequenceOrder,
                                            csv.alDelta, csv.alNoSync, htLdapScripts);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, csv.oSchema);
                                        Transaction.Info(updates, audible);
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, csv.strDisplayName, "Identity");
                                        Adapters.DebugUser( dtMemberListExtract, dir, csv.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    // This block logs skipped systems at level 2, while the other
                                    // blocks use level 1.
                                    Logger.log(2, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            csv = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // Database targets are compared without an UpdateManager call, so manager
                        // values come from the central table as it stands.
                        if (resourceName.Equals("Database", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Database dBase = new Database();
                            
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = dBase.PropertyInit();
                            Hashtable htLdapScripts = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = dBase.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    nSystemCount = dBase.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList,  dBase.oSchema);
                                        htLdapScripts = Adapters.GetManagedGroups(dtMemberList, apv, Transaction.delimList[0]);
                                        updates = Transaction.CheckAccounts( dtMemberList, dtMemberListExtract, apv, dBase.oSchema, "accountName",
                                             defaultManagerMailAttribute, htMetaIndex, htSequenceOrder,
                                             dBase.alDelta,          dBase.alNoSync, htLdapScripts);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, dBase.oSchema);
                                        Transaction.Info(updates, audible);
                                        // For a manual do file, the file is deleted first, the
                                        // actions are reread, and this resource's actions are
                                        // fetched with the flag false. Load and the mail happen
                                        // only when at least one action exists, but Rewrite runs
                                        // either way. Example: with zero actions, nothing is
                                        // loaded or mailed, yet the action file is still
                                        // rewritten.
                                        if (apv.stManualDo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualDo);
                                            Transaction.Reread();
                                            ArrayList alActions = Transaction.GetActions(apv.stName, apv, false);
                                            Logger.log(3, resourceName + " " + alActions.Count);
                                            if (alActions.Count > 0)
                                            {
                                                Logger.log(1, resourceName + " Manual Update do File " + apv.stManualDo);
                                                // The manual do file and false are passed to Load
                                                // here, whereas the load phase passes the same file
                                                // and true.
                                                dBase.Load(apv, alActions, "do", apv.stManualDo, callabexMessage, defaultManagerMailAttribute, false);
                                                callabexMessage.SendFile(apv.stManualSubject +" do", apv.stManualDo,  apv.stManualRecipients);
                                            }
                                            Transaction.Rewrite(actionFile);
                                        }
                                        if (apv.stManualUndo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualUndo);
                                            Transaction.Reread();
                                            ArrayList alActions = Transaction.GetActions(apv.stName, apv, false);
                                            Logger.log(3, resourceName + " " + alActions.Count);
                                            if (alActions.Count > 0)
                                            {
                                                Logger.log(1, resourceName + " Manual Update undo File " + apv.stManualUndo);
                                                dBase.Load(apv, alActions, "undo", apv.stManualUndo, callabexMessage, defaultManagerMailAttribute, false);
                                                callabexMessage.SendFile(apv.stManualSubject +" undo", apv.stManualUndo, apv.stManualRecipients);
                                            }
                                            Transaction.Rewrite(actionFile);
                                        }
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, dBase.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, dBase.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            dBase = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // Exchange targets receive no managed-group scripts (null), and systems
                        // with an empty resource are skipped without a warning.
                        if (resourceName.Equals("Exchange", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Exchange exchange = new Exchange();
                            
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = exchange.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = exchange.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    nSystemCount = exchange.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Recipients ");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList,  exchange.oSchema);
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv, exchange.oSchema, "accountName",
                                            defaultManagerMailAttribute, htMetaIndex, htSequenceOrder, exchange.alDelta,
                                            exchange.alNoSync, null);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, exchange.oSchema);
                                        Transaction.Info(updates, audible);
                                        if (apv.stManualDo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualDo);
                                            Transaction.Reread();
                                            ArrayList alActions = Transaction.GetActions(apv.stName, apv, false);
                                            Logger.log(3, resourceName + " " + alActions.Count);
                                            if (alActions.Count > 0)
                                            {
                                                Logger.log(1, resourceName + " Manual Update do   File " + apv.stManualDo);
                                                // Exchange's Load takes no mailer here. In the load
                                                // phase it receives null and true instead.
                                                exchange.Load(apv, alActions, "do", apv.stManualDo, false);
                                                callabexMessage.SendFile(apv.stManualSubject +" do", apv.stManualDo, apv.stManualRecipients);
                                            }
                                            Transaction.Rewrite(actionFile);
                                        }
                                        if (apv.stManualUndo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualUndo);
                                            Transaction.Reread();
                                            ArrayList alActions = Transaction.GetActions(apv.stName, apv, false);
                                            Logger.log(3, resourceName + " " + alActions.Count);
                                            if (alActions.Count > 0)
                                            {
                                                Logger.log(1, resourceName + " Manual Update undo File " + apv.stManualUndo);
                                                exchange.Load(apv, alActions, "undo", apv.stManualUndo, false);
                                                callabexMessage.SendFile(apv.stManualSubject +" undo", apv.stManualUndo, apv.stManualRecipients);
                                            }
                                            Transaction.Rewrite(actionFile);
                                        }
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, exchange.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, exchange.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            exchange = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // Image file targets are compared like accounts. Empty resources are
                        // skipped silently, and there are no manual files.
                        if (resourceName.Equals("ImageFile", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            ImageFile imageFile = new ImageFile();
                            
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = imageFile.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = imageFile.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    nSystemCount = imageFile.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Images ");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList,  imageFile.oSchema);
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv,  imageFile.oSchema,  "accountName", 
                                            defaultManagerMailAttribute, htMetaIndex, htSequenceOrder, imageFile.alDelta,
                                             imageFile.alNoSync, null);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, imageFile.oSchema);
                                        Transaction.Info(updates, audible);
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, imageFile.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, imageFile.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            imageFile = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // Home share targets are compared on "accountName" with no managed groups
                        // and no manual files.
                        if (resourceName.Equals("HomeShare", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            HomeShare homeShare = new HomeShare();
                            
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = homeShare.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = homeShare.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    nSystemCount = homeShare.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, homeShare.oSchema);
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv,  homeShare.oSchema,  "accountName",  defaultManagerMailAttribute, htMetaIndex, htSequenceOrder,  homeShare.alDelta,  homeShare.alNoSync, null);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, homeShare.oSchema);
                                        Transaction.Info(updates, audible);
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, homeShare.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, homeShare.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            homeShare = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // JSON targets have no PropertyLastAdd gate. Every system is compared,
                        // mailed and cleared on its own, so two JSON systems produce two
                        // comparisons and two change mails.
                        if (resourceName.Equals("JSON", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            JSON json = new JSON();
                            
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = json.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = json.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    nSystemCount = json.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, json.oSchema);
                                    updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv,  json.oSchema, "accountName", defaultManagerMailAttribute, htMetaIndex, htSequenceOrder,
                                         json.alDelta,  json.alNoSync, null);
                                    updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, json.oSchema);
                                    Transaction.Info(updates, audible);
                                    CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                    Adapters.DebugUser(dtMemberList, dir, json.strDisplayName, "Identity");
                                    Adapters.DebugUser(dtMemberListExtract, dir, json.strDisplayName, apv.stName);
                                    dtMemberListExtract.Clear();
                                    htSequenceOrder.Clear();
                                    htMetaIndex.Clear();
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            json = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        // LDAP targets update the shared manager defaults and join lists at
                        // comparison time. Values collected here therefore also reach
                        // UpdateManager in target blocks that run later in the list.
                        if (resourceName.Equals("LDAP", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            LDAP ldap = new LDAP();
                            
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = ldap.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = ldap.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    nSystemCount = ldap.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        defaultManagerID            = Transforms.UpdateBlankValue(defaultManagerID, ldap.oSchema.strManagerName, defaultManagerID);
                                        defaultManagerNameAttribute = Transforms.UpdateBlankValue(defaultManagerNameAttribute, ldap.oSchema.strManagerNameAttribute, defaultManagerNameAttribute);
                                        defaultManagerMail          = Transforms.UpdateBlankValue(defaultManagerMail, ldap.oSchema.strManagerMail, defaultManagerMail);
                                        defaultManagerMailAttribute = Transforms.UpdateBlankValue(defaultManagerMailAttribute, ldap.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                        defaultIsaManager           = Transforms.UpdateBlankValue(defaultIsaManager, ldap.oSchema.strIsaManager, defaultIsaManager);
                                        // The IsaManagerEvaluate default uses a four-argument
                                        // overload. It takes the schema's evaluation table, the
                                        // current defaultIsaManager as fallback and the key name.
                                        defaultIsaManagerEvaluate   = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate, ldap.oSchema.htEvaluate, defaultIsaManager, "IsaManagerEvaluate");
                                        nSystemCount                = Transforms.UpdateManagerArrays(ref alJoinIndex, ldap.oSchema.strManagerID, ref alJoin, ldap.oSchema.strManagerJoin);
                                        // The literal "distinguishedName" is passed where other
                                        // blocks pass defaultManagerID. UpdateManager runs before
                                        // CopyIfNull here, the reverse of the Active Directory and
                                        // CSV order.
                                        nSystemCount                = Transforms.UpdateManager(dtMemberList, alJoinIndex, alJoin, "distinguishedName", defaultManagerNameAttribute,  defaultManagerMail, defaultManagerMailAttribute, displayName);
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, ldap.oSchema);
                                        // LDAP accounts are matched on "distinguishedName".
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv,  ldap.oSchema,  "distinguishedName",
                                             defaultManagerMailAttribute, htMetaIndex, htSequenceOrder, ldap.alDelta, ldap.alNoSync, null);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, ldap.oSchema);
                                        Transaction.Info(updates, audible);
                                        // Manual LDIF files for LDAP use the global ManualSubject
                                        // and ManualRecipients rather than the resource's own
                                        // manual settings.
                                        if (apv.stManualDo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualDo);
                                            Transaction.Reread();
                                            Logger.log(1, "LDAP Manual Update LDIF do File " + apv.stManualDo);
                                            ldap.Manual(apv, "do", apv.stManualDo);
                                            Transaction.Rewrite(actionFile);
                                            callabexMessage.SendFile(manualSubject +" do", apv.stManualDo, manualRecipients);
                                        }
                                        if (apv.stManualUndo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualUndo);
                                            Transaction.Reread();
                                            Logger.log(1,"LDAP Manual Update LDIF undo File " + apv.stManualUndo);
                                            ldap.Manual(apv, "undo", apv.stManualUndo);
                                            Transaction.Rewrite(actionFile);
                                            callabexMessage.SendFile(manualSubject +" undo", apv.stManualUndo, manualRecipients);
                                        }
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, ldap.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, ldap.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            ldap = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        string name;
                        string directory = "";
                        systemNumber = 1;
                        if (resourceName.Equals("LDIF", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            LDIF ldif = new LDIF();
                            
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = ldif.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = ldif.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    // Resolves the LDIF resource path against the current
                                    // directory with the same drive-letter and UNC test.
                                    name = Directory.GetCurrentDirectory() + @"\";
                                    directory = apv.stResource;                                    
                                    if (directory.Substring(1, 1) != @":" && directory.Substring(0, 2) != @"\\")
                                    {
                                        directory = name + directory;
                                    }
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stResource);
                                    // This Extract takes neither index, so the htMetaIndex and
                                    // htSequenceOrder passed to CheckAccounts below stay as they
                                    // were cleared at the start of the block.
                                    nSystemCount = ldif.Extract(apv, directory, ref dtMemberListExtract);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");

                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        defaultManagerID = Transforms.UpdateBlankValue(defaultManagerID, ldif.oSchema.strManagerName, defaultManagerID);
                                        defaultManagerNameAttribute = Transforms.UpdateBlankValue(defaultManagerNameAttribute, ldif.oSchema.strManagerNameAttribute, defaultManagerNameAttribute);
                                        defaultManagerMail = Transforms.UpdateBlankValue(defaultManagerMail, ldif.oSchema.strManagerMail, defaultManagerMail);
                                        defaultManagerMailAttribute = Transforms.UpdateBlankValue(defaultManagerMailAttribute, ldif.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                        defaultIsaManager = Transforms.UpdateBlankValue(defaultIsaManager, ldif.oSchema.strIsaManager, defaultIsaManager);
                                        defaultIsaManagerEvaluate = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate, ldif.oSchema.htEvaluate, defaultIsaManager, "IsaManagerEvaluate");
                                        nSystemCount = Transforms.UpdateManagerArrays(ref alJoinIndex, ldif.oSchema.strManagerID, ref alJoin, ldif.oSchema.strManagerJoin);
                                        // As for LDAP, "distinguishedName" is passed as the
                                        // manager ID, but LDIF accounts are matched on
                                        // "accountName" in CheckAccounts.
                                        nSystemCount = Transforms.UpdateManager(dtMemberList, alJoinIndex, alJoin,  "distinguishedName", defaultManagerNameAttribute,  defaultManagerMail, defaultManagerMailAttribute, displayName);
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, ldif.oSchema);
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv,  ldif.oSchema, "accountName", defaultManagerMailAttribute, 
                                            htMetaIndex, htSequenceOrder, ldif.alDelta, ldif.alNoSync, null);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, ldif.oSchema);
                                        Transaction.Info(updates, audible);
                                        if (apv.stManualDo.Length > 0)
                                        {
                                            // A temporary LDAP adapter writes the manual file,
                                            // sharing the LDIF adapter's meta index. For undo it
                                            // also receives the LDIF schema, which the do branch
                                            // does not assign.
                                            LDAP ldap = new LDAP();
                                            ldap.htMetaIndex = ldif.htMetaIndex;
                                            Transaction.Reread();
                                            Logger.log(1, "LDAP Manual Update LDIF do File " + apv.stManualDo);
                                            ldap.Manual(apv, "do", apv.stManualDo);
                                            Transaction.Rewrite(actionFile);
                                            callabexMessage.SendFile(manualSubject +" do", apv.stManualDo, manualRecipients);
                                            ldap = null;
                                        }
                                        if (apv.stManualUndo.Length > 0)
                                        {
                                            LDAP ldap = new LDAP();
                                            ldap.htMetaIndex = ldif.htMetaIndex;
                                            ldap.oSchema = ldif.oSchema;
                                            Transaction.Reread();
                                            Logger.log(1, "LDAP Manual Update LDIF undo File " + apv.stManualUndo);
                                            ldap.Manual(apv, "undo", apv.stManualUndo);
                                            Transaction.Rewrite(actionFile);
                                            callabexMessage.SendFile(manualSubject +" undo", apv.stManualUndo, manualRecipients);
                                            ldap = null;
                                        }
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, ldif.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, ldif.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            ldif = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("Remote", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Remote remote = new Remote();
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = remote.PropertyInit();
                            Hashtable htLdapScripts = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = remote.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    // The log line includes stRemote next to the system name.
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName + " " + apv.stRemote);
                                    nSystemCount = remote.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        defaultManagerID = Transforms.UpdateBlankValue(defaultManagerID, remote.oSchema.strManagerName, defaultManagerID);
                                        defaultManagerNameAttribute = Transforms.UpdateBlankValue(defaultManagerNameAttribute, remote.oSchema.strManagerNameAttribute, defaultManagerNameAttribute);
                                        defaultManagerMail = Transforms.UpdateBlankValue(defaultManagerMail, remote.oSchema.strManagerMail, defaultManagerMail);
                                        defaultManagerMailAttribute = Transforms.UpdateBlankValue(defaultManagerMailAttribute, remote.oSchema.strManagerMailAttribute, defaultManagerMailAttribute);
                                        defaultIsaManager = Transforms.UpdateBlankValue(defaultIsaManager, remote.oSchema.strIsaManager, defaultIsaManager);
                                        defaultIsaManagerEvaluate = Transforms.UpdateBlankValue(defaultIsaManagerEvaluate, remote.oSchema.htEvaluate, defaultIsaManager, "IsaManagerEvaluate");
                                        nSystemCount = Transforms.UpdateManagerArrays(ref alJoinIndex, remote.oSchema.strManagerID, ref alJoin, remote.oSchema.strManagerJoin);
                                        // Managed groups are read from the central table before
                                        // UpdateManager rewrites manager values, so they reflect
                                        // the table as it stood when this block began comparing.
                                        htLdapScripts = Adapters.GetManagedGroups(dtMemberList, apv, Transaction.delimList[0]);
                                        nSystemCount = Transforms.UpdateManager(dtMemberList, alJoinIndex, alJoin, "distinguishedName", defaultManagerNameAttribute,  defaultManagerMail, defaultManagerMailAttribute, displayName);
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, remote.oSchema);
                                        // Remote accounts are matched on the schema's object name,
                                        // and the delta list comes from the schema rather than
                                        // from the adapter.
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv,  remote.oSchema,  remote.oSchema.strObjectName,
                                             defaultManagerMailAttribute, htMetaIndex, htSequenceOrder, remote.oSchema.alDelta, remote.alNoSync, htLdapScripts);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, remote.oSchema);
                                        Transaction.Info(updates, audible);
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, remote.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, remote.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                                // The scratch table is cleared after every system, whether or not
                                // it was compared. Example: with systems 1 and 2 and
                                // PropertyLastAdd true only for 2, system 1's rows are gone before
                                // system 2 is read, so only system 2's rows are compared.
                                dtMemberListExtract.Clear();
                            }
                            Logger.timer(1, resourceName + " Finished");
                            remote.ReleaseSocket();
                            remote = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("SForce", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Sforce sforce = new Sforce();
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = sforce.PropertyInit();
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = sforce.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    nSystemCount = sforce.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, sforce.oSchema);
                                        // SForce passes empty strings for the manager mail and
                                        // mail attribute, so UpdateManager gets no mail values for
                                        // this target.
                                        Transforms.UpdateManager(dtMemberList, alJoinIndex, alJoin,  defaultManagerID, defaultManagerNameAttribute, "", "", displayName);
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv,  sforce.oSchema, 
                                            "accountName", defaultManagerMailAttribute, htMetaIndex, htSequenceOrder,
                                             sforce.alDelta, sforce.alNoSync, null);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, sforce.oSchema);
                                        Transaction.Info(updates, audible);
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, sforce.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, sforce.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            sforce = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("Template", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Template template = new Template();
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = template.PropertyInit();
                            Hashtable htLdapScripts = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = template.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    nSystemCount = template.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, template.oSchema);
                                        // Template targets receive managed groups and support
                                        // manual do and undo files through the adapter's Manual
                                        // method.
                                        htLdapScripts = Adapters.GetManagedGroups(dtMemberList, apv, Transaction.delimList[0]);
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv, template.oSchema,  "accountName",
                                             defaultManagerMailAttribute, htMetaIndex, htSequenceOrder,           template.alDelta,
                                              template.alNoSync, htLdapScripts);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, template.oSchema);
                                        Transaction.Info(updates, audible);
                                        if (apv.stManualDo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualDo);
                                            Transaction.Reread();
                                            Logger.log(1, resourceName + " Manual Update do File " + apv.stManualDo);
                                            template.Manual(apv, "do", apv.stManualDo);
                                            Transaction.Rewrite(actionFile);
                                            callabexMessage.SendFile(apv.stManualSubject +" do", apv.stManualDo, apv.stManualRecipients);
                                        }
                                        if (apv.stManualUndo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualUndo);
                                            Transaction.Reread();
                                            Logger.log(1, resourceName + " Manual Update undo File " + apv.stManualUndo);
                                            template.Manual(apv, "undo", apv.stManualUndo);
                                            Transaction.Rewrite(actionFile);
                                            // As with Active Directory and Unix, undo mail goes to
                                            // the global ManualRecipients list while do mail goes
                                            // to the resource's list.
                                            callabexMessage.SendFile(apv.stManualSubject +" undo", apv.stManualUndo, manualRecipients);
                                        }
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, template.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, template.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            template = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.log(2, exception.StackTrace);
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("Unix", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            Unix unix = new Unix();
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = unix.PropertyInit();
                            Hashtable htLdapScripts = new Hashtable(StringComparer.InvariantCultureIgnoreCase);                            
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = unix.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    // Unix Extract fills htLdapScripts by ref, but
                                    // GetManagedGroups replaces it before CheckAccounts, so the
                                    // comparison uses the replacement.
                                    nSystemCount = unix.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder, ref htLdapScripts);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        // AssembleGecos is applied with the adapter's staging
                                        // index to the extract table and then to the central
                                        // table, before CopyIfNull. The two row counts are logged
                                        // at level 2.
                                        nSystemCount = unix.AssembleGecos(dtMemberListExtract, unix.htStagingIndex);
                                        Logger.log(2, (resourceName + systemNumber + " AssembleGecos Resource updated " + nSystemCount) + " rows");
                                        nSystemCount = unix.AssembleGecos(dtMemberList, unix.htStagingIndex);
                                        Logger.log(2, (resourceName + systemNumber + " AssembleGecos Identity updated " + nSystemCount) + " rows");
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, unix.oSchema);
                                        htLdapScripts = Adapters.GetManagedGroups(dtMemberList, apv, Transaction.delimList[0]);
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv, unix.oSchema, "accountName",
                                             defaultManagerMailAttribute, htMetaIndex, htSequenceOrder,         unix.alDelta,
                                             unix.alNoSync, htLdapScripts);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, unix.oSchema);
                                        Transaction.Info(updates, audible);
                                        if (apv.stManualDo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualDo);
                                            Transaction.Reread();
                                            Logger.log(1, resourceName + " Manual Update do   File " + apv.stManualDo);
                                            // Unlike the Database and Exchange blocks, these
                                            // manual branches call Load even when no actions are
                                            // returned.
                                            ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                            unix.Load(apv, alActions, "do", apv.stManualDo, callabexMessage, defaultManagerMailAttribute, false);
                                            Transaction.Rewrite(actionFile);
                                            callabexMessage.SendFile(apv.stManualSubject +" do", apv.stManualDo, apv.stManualRecipients);
                                        }
                                        if (apv.stManualUndo.Length > 0)
                                        {
                                            Transaction.DeleteFile(apv.stManualUndo);
                                            Transaction.Reread();
                                            Logger.log(1, resourceName + " Manual Update undo File " + apv.stManualUndo);
                                            ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                            unix.Load(apv, alActions, "undo", apv.stManualUndo, callabexMessage, defaultManagerMailAttribute, false);
                                            Transaction.Rewrite(actionFile);
                                            callabexMessage.SendFile(apv.stManualSubject +" undo", apv.stManualUndo, manualRecipients);
                                        }
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, unix.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, unix.strDisplayName,apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            unix = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.log(2, exception.StackTrace);
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                    try
                    {
                        systemNumber = 1;
                        if (resourceName.Equals("WindowsLocal", StringComparison.OrdinalIgnoreCase) && CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                        {
                            WinLocal winLocal = new WinLocal();
                            dtMemberListExtract.Clear();
                            htSequenceOrder.Clear();
                            htMetaIndex.Clear();

                            AdapterPropertyValues apv = new AdapterPropertyValues();
                            apv = winLocal.PropertyInit();
                            Hashtable htLdapScripts = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                            while (CALLABEXProperties.PropertyExists(resourceName + "Resource" + systemNumber))
                            {
                                apv = winLocal.PropertyLoad(dir, resourceName, apv, systemNumber);
                                if (apv.stResource.Length > 0)
                                {
                                    Logger.log(1, resourceName + systemNumber + " " + apv.stName);
                                    nSystemCount = winLocal.Extract(apv, ref dtMemberListExtract, ref htMetaIndex, ref htSequenceOrder);
                                    Logger.log(1, "Extracted " + nSystemCount + " Accounts");
                                    if (CALLABEXProperties.PropertyLastAdd(resourceName, systemNumber))
                                    {
                                        Transforms.CopyIfNull(dtMemberListExtract, dtMemberList, winLocal.oSchema);
                                        // UpdateDelta receives the Windows-local adapter's delta
                                        // list by ref and its own meta index, as in the Active
                                        // Directory block.
                                        nSystemCount = Adapters.UpdateDelta(ref winLocal.alDelta, winLocal.htMetaIndex);
                                        htLdapScripts = Adapters.GetManagedGroups(dtMemberList, apv, Transaction.delimList[0]);
                                        updates = Transaction.CheckAccounts(dtMemberList, dtMemberListExtract, apv,  winLocal.oSchema,   "accountName",
                                             defaultManagerMailAttribute, htMetaIndex, htSequenceOrder,         winLocal.alDelta,           winLocal.alNoSync, htLdapScripts);
                                        updates.iDelete = Transaction.CheckGhostAccounts(dtMemberList, dtMemberListExtract, apv, winLocal.oSchema);
                                        Transaction.Info(updates, audible);
                                        CALLABEXMessage.EmailResourceChanges(callabexMessage, resourceName, dir, actionFile);
                                        Adapters.DebugUser(dtMemberList, dir, winLocal.strDisplayName, "Identity");
                                        Adapters.DebugUser(dtMemberListExtract, dir, winLocal.strDisplayName, apv.stName);
                                        dtMemberListExtract.Clear();
                                        htSequenceOrder.Clear();
                                        htMetaIndex.Clear();
                                    }
                                }
                                else
                                {
                                    Logger.log(1, "Warning: skipped system number " + systemNumber);
                                }
                                systemNumber++;
                            }
                            Logger.timer(1, resourceName + " Finished");
                            winLocal = null;
                        }
                    }
                    catch (Exception exception)
                    {
                        Logger.log(1, "Error: " + exception.Message);
                        Logger.log(2, exception.ToString());
                        Logger.log(2, exception.StackTrace);
                        Logger.close();
                        callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                        Environment.Exit(-1);
                    }
                }
                // Analysis ends by closing the action file. The load phase below reaches the file
                // only through the names set on Transaction.
                try
                {
                    Logger.timer(2, "Analysis Finished");
                    Logger.log(2, " ");
                    Transaction.CloseActionFile();
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: Load " + exception.Message);
                    Logger.log(2, exception.ToString());
                    Logger.close();
                    callabexMessage.SendFile(debugSubject + " Failed", "Debug.txt", debugRecipients);
                    Environment.Exit(-1);
                }
            }
            else if (!operation.Equals("redo", StringComparison.OrdinalIgnoreCase) && !operation.Equals("undo", StringComparison.OrdinalIgnoreCase))
            {
                Logger.log(1, "Error: runtime parameters are: (none), do, redo, undo");
                Environment.Exit(-1);
            }
            // The test reduces to: operation is do, redo or undo. Analyze never loads, and do
            // loads what this same run just recorded.
            if (!(!operation.Equals("do", StringComparison.OrdinalIgnoreCase) && !operation.Equals("redo", StringComparison.OrdinalIgnoreCase)) || operation.Equals("undo", StringComparison.OrdinalIgnoreCase))
            {
                // For redo and undo, Transaction.Init never ran in this process, so the action and
                // history file names are set directly before any GetActions call.
                Transaction.strActionFile = actionFile;
                Transaction.strActionHistory = "ActionHistory.txt";
                string maxUpdates = CALLABEXProperties.PropertyValue(dir, "MaximumUpdates");
                string maxDisables= CALLABEXProperties.PropertyValue(dir, "MaximumDisables");
                string maxDeletes = CALLABEXProperties.PropertyValue(dir, "MaximumDeletes");
                Logger.log(1, "");
                // Load phase. Adapters run in this fixed order whatever the resource list says,
                // and an adapter runs whenever its "<name>Resource1" property exists.
                try
                {
                    string adapterName = "ActiveDirectory";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        ActiveDirectory ad = new ActiveDirectory();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = ad.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = ad.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                                Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                                // A load mode starting with M or m, such as "Manual", only logs,
                                // and no recorded actions are applied to that system.
                                if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.log(1, adapterName + "Load " + apv.stName + " Manual update");
                                }
                                else
                                {
                                    // Actions for this system are fetched with the flag true, and
                                    // Load runs only when there is at least one. The operation is
                                    // passed through unchanged, so the adapter decides how do,
                                    // redo and undo differ.
                                    ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                    if (alActions.Count > 0)
                                    {
                                        ad.Load(apv, alActions, operation, callabexMessage, defaultManagerMailAttribute);
                                    }
                                }
                            }
                            systemNumber++;
                        }
                        ad = null;
                    }
                }
                catch (Exception exception)
                {
                    // A failing adapter does not stop the run. The error is logged, " Failed" is
                    // added to the Debug mail subject, and the next adapter loads. Example: two
                    // failing adapters turn a subject "Sync" into "Sync Failed Failed".
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
                try
                {
                    string adapterName = "HomeShare";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        HomeShare homeShare = new HomeShare();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = homeShare.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = homeShare.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                                Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                                if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.log(1, adapterName + "Load " + apv.stName + " Manual update");
                                }
                                else
                                {
                                    ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                    if (alActions.Count > 0)
                                    {
                                        // Home share Load takes only the system settings, the
                                        // actions and the operation, with no mailer or manager
                                        // attribute.
                                        homeShare.Load(apv, alActions, operation);
                                    }
                                }
                            }
                            systemNumber++;
                        }
                        homeShare = null;
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
                try
                {
                    string adapterName = "Exchange";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        Exchange exchange = new Exchange();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = exchange.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = exchange.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                                Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                                if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.log(1, adapterName + "Load " + apv.stName + " Manual update");
                                }
                                else
                                {
                                    ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                    if (alActions.Count > 0)
                                    {
                                        // Exchange loads with no mailer (null) and the flag true.
                                        exchange.Load(apv, alActions, operation, null, true);
                                    }
                                }
                            }
                            systemNumber++;
                        }
                        exchange = null;
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
                try
                {
                    string adapterName = "LDAP";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        LDAP ldap = new LDAP();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = ldap.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = ldap.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                                Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                                if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.log(1,adapterName + "Load " + apv.stName + " Manual update");
                                }
                                else
                                {
                                    ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                    if (alActions.Count > 0)
                                    {
                                        ldap.Load(apv, alActions, operation, callabexMessage, defaultManagerMailAttribute);
                                    }
                                }
                            }
                            systemNumber++;
                        }
                        ldap = null;
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
                try
                {
                    string adapterName = "Database";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        Database dBase = new Database();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = dBase.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = dBase.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                                Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                                if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.log(1, adapterName + "Load " + apv.stName + " Manual update");
                                }
                                else
                                {
                                    ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                    Logger.log(3, adapterName + alActions.Count);
                                    if (alActions.Count > 0)
                                    {
                                        // The Database Load receives the manual do file name and
                                        // true. The Unix load below receives an empty file name
                                        // and true.
                                        dBase.Load(apv, alActions, operation, apv.stManualDo, callabexMessage, defaultManagerMailAttribute, true);
                                    }
                                }
                            }
                            systemNumber++;
                        }
                        dBase = null;
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
                try
                {
                    string adapterName = "JSON";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        JSON json = new JSON();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = json.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = json.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                                Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                                if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.log(1, adapterName + "Load " + apv.stName + " Manual update");
                                }
                                else
                                {
                                    ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                    Logger.log(3, adapterName + alActions.Count);
                                    if (alActions.Count > 0)
                                    {
                                        json.Load(apv, alActions, operation, callabexMessage, defaultManagerMailAttribute);
                                    }
                                }
                            }
                            systemNumber++;
                        }
                        json = null;
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
                try
                {
                    string adapterName = "Remote";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        Remote remote = new Remote();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = remote.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = remote.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                                Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                                if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.log(1, adapterName + "Load " + apv.stName + " Manual update");
                                }
                                else
                                {
                                    ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                    Logger.log(3, adapterName + alActions.Count);
                                    if (alActions.Count > 0)
                                    {
                                        // The Remote socket is released after the loop only when
                                        // all systems finish without an exception.
                                        remote.Load(apv, alActions, operation, callabexMessage, defaultManagerMailAttribute);
                                    }
                                }
                            }
                            systemNumber++;
                        }
                        remote.ReleaseSocket();
                        remote = null;
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
                try
                {
                    string adapterName = "SForce";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        Sforce sforce = new Sforce();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = sforce.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = sforce.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                                Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                                if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.log(1, adapterName + "Load " + apv.stName + " Manual update");
                                }
                                else
                                {
                                    ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                    Logger.log(3, adapterName + alActions.Count);
                                    if (alActions.Count > 0)
                                    {
                                        // SForce Load takes only the settings, the actions and the
                                        // operation.
                                        sforce.Load(apv, alActions, operation);
                                    }
                                }
                            }
                            systemNumber++;
                        }
                        sforce = null;
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
                try
                {
                    string adapterName = "Unix";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        Unix unix = new Unix();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = unix.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = unix.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                            Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                            if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.log(1, adapterName + "Load " + apv.stName + " Manual update");
                            }
                            else
                            {
                                ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                Logger.log(3, adapterName + alActions.Count);
                                if (alActions.Count > 0)
                                {
                                    // An empty manual file name is passed here, where the manual
                                    // do branch of the comparison pass passes the resource's file
                                    // and false.
                                    unix.Load(apv, alActions, operation, "", callabexMessage, defaultManagerMailAttribute, true);
                                }
                            }
                            }
                            systemNumber++;
                        }
                        unix = null;
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
                try
                {
                    string adapterName = "WindowsLocal";
                    systemNumber = 1;
                    if (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                    {
                        WinLocal winLocal = new WinLocal();
                        AdapterPropertyValues apv = new AdapterPropertyValues();
                        apv = winLocal.PropertyInit();
                        while (CALLABEXProperties.PropertyExists(adapterName + "Resource" + systemNumber))
                        {
                            apv = winLocal.PropertyLoad(dir, adapterName, apv, systemNumber);
                            if (apv.stResource.Length > 0)
                            {
                                Logger.log(1, adapterName + systemNumber + " " + apv.stName);
                                if (apv.stLoadMode.StartsWith("M", StringComparison.OrdinalIgnoreCase))
                                {
                                    Logger.log(1, adapterName + "Load " + apv.stName + " Manual update");
                                }
                                else
                                {
                                    ArrayList alActions = Transaction.GetActions(apv.stName, apv, true);
                                    Logger.log(3, adapterName + " " + alActions.Count);
                                    if (alActions.Count > 0)
                                    {
                                        // Windows-local Load takes the mailer and the default
                                        // manager mail attribute, like the Active Directory, LDAP,
                                        // JSON and Remote loads.
                                        winLocal.Load(apv, alActions, operation, callabexMessage, defaultManagerMailAttribute);
                                    }
                                }
                            }
                            systemNumber++;
                        }
                        winLocal = null;
                    }
                }
                catch (Exception exception)
                {
                    Logger.log(1, "Error: " + exception.Message);
                    Logger.log(3, exception.StackTrace);
                    debugSubject = debugSubject +" Failed";
                }
            }
            try
            {
                // Reached after every run that did not exit early. The logger is closed and the
                // history file finalised before the Debug and Info logs are mailed, so each mail
                // carries the log as it ended.
                Logger.close();
                Transaction.CloseActionFileHistory();
                // The Debug mail subject carries one " Failed" suffix for each load adapter that
                // threw.
                callabexMessage.SendFile(debugSubject,"Debug.txt", debugRecipients);
                callabexMessage.SendFile(infoSubject, "Info.txt", infoRecipients);
            }
            catch (Exception exception)
            {
                Console.WriteLine("Exception " + exception.Message);
                Console.WriteLine(exception.StackTrace);
            }
            // Any non-empty Audible value produces one 500 Hz beep lasting 500 ms at the end of
            // the run.
            if (audible.Length > 0)
            {
                Console.Beep(500, 500);
            }
        }
    }
}
