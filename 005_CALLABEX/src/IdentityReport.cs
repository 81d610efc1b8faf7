/*
 * Builds one delimited report from a properties file by pulling rows from a fixed sequence of
 * adapters into DataTables. Each adapter block reads numbered systems, starting at its prefix plus
 * Resource1, until the first number with no Resource property. All blocks share identityHt,
 * uniqueHt, the column list stAttributeList, bDBMap and the join column strJoin. Identity adapters
 * run first, then manager values are computed, then role adapters attach group attributes. Account
 * adapters then fill accountMergeTable, which is finally merged into identityMergeTable, sorted on
 * strJoin and written as a header plus one line per row.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;

namespace CALLABEX
{
  /// <summary>
  /// Has only the static entry point; every piece of state, from the DataTables to the manager
  /// settings, lives in Main's locals and passes from block to block in the order the blocks
  /// appear.
  /// </summary>
  class IdentityReport
  {
    /// <summary>
    /// Runs the whole report in one pass. Exit code 1 means no argument was given. Code -1 follows
    /// logger, proxy, report-file, identity, role, Template and report-writing failures, while the
    /// RemoteIdentity block and most account blocks only log an exception and carry on, so a report
    /// can still be written without those sources. Block order matters: manager computation needs
    /// every identity loaded, role and account steps need identityMergeTable built, and the sort
    /// uses whatever strJoin the last extracting adapter left.
    /// </summary>
    static void Main(string[] args)
    {
      /* * * * * * * * * * * * * * * * * * * *
       * Variable Declaration
       * * * * * * * * * * * * * * * * * * * */

      /* * * * * * * * * * * * * * * * * * * * 
       * Identity Management
       * * * * * * * * * * * * * * * * * * * */

      // Name of the Attribute containing the name for the Identity
      string strDisplayName = "";

      // Name of the Attribute containing the ManagerName for the Identity
      string strManagerName = "";
      
      // Name of the Attribute containing the IsaManager for the Identity
      string strIsaManager = "";

      // Evaluation setting for the IsaManager of the Identity
      string strIsaManagerEvaluate = "";

      // The newly defined manager Name Attribute
      string strManagerNameAttribute = "";

      // Name of the Attribute containing the Manager Mail for the Identity
      string strManagerMail = "";

      // The newly defined manager Mail Attribute
      string strManagerMailAttribute = "";


      /* 
       * To handle multiple adapters with mixed case, use a Case insensitive Hashtable
       * for unique values of the identity
       */
      StringComparer htstringComparer = StringComparer.InvariantCultureIgnoreCase;

      // Unique values for the Identity
      Hashtable identityHt = new Hashtable(htstringComparer);

      /*
       * Miscellaneous variable declarations
       */ 

      // unique values for identity
      Hashtable uniqueHt = new Hashtable(htstringComparer);

      // Current system number of an adapter
      int status;

      // Count of identity
      int identityCount = 0;
      // Count of roles
      int roleCount = 0;

      // count of extracted rows
      int count;

      // require Map files for windows Adapters
      bool bDBMap = true;

      // ManagerOf attribute properties
      ArrayList identityManagers = new ArrayList();
      // Paired with identityManagers: UpdateManagerArrays feeds both lists by ref from each
      // identity system's manager ID and manager join settings, and UpdateIsaManager and
      // UpdateManager read them together. Both are cleared after the first manager pass, and no
      // later block calls UpdateManagerArrays again.
      ArrayList identityManagersOf = new ArrayList();

      /*
       * Merge variables
       */

      // strings for formulating final join attribute
      string strJoin = "";

      // Main identity rows: non-merge identity extracts land here, merge attributes and role
      // groups are folded in, and at the end the account rows are merged in before the table is
      // sorted and written.
      DataTable identityMergeTable = new DataTable();
      // Account rows from the account adapters, and also from the ImageFile, RemoteIdentity,
      // TemplateIdentity and UnixIdentity identity blocks. CopyIfNull reads it after several
      // account extracts, and it is merged into identityMergeTable just before output.
      DataTable accountMergeTable = new DataTable();
      // Role rows from the ActiveDirectoryRole and CSVRole blocks. It is never cleared, so each
      // UpdatePersonGroups call sees every role row extracted so far, not just the current
      // system's.
      DataTable roleMergeTable = new DataTable();

      // Attributes merged into the identities by their join column
      DataTable mergeAttributeTable = new DataTable();
      // The MergeJoin column exists before any merge-mode extract writes here. Transforms.Merge
      // later takes this table and folds its attributes into identityMergeTable.
      mergeAttributeTable.Columns.Add("MergeJoin", typeof(string));

      /*
       * Report file variables
       */
      FileStream outStreamData;
      // Starts as null so the compiler accepts its use at the end. If opening the report fails,
      // the process exits before any write reaches it.
      StreamWriter outDataData = null;

      /* ***************************************
       * Initialization
       * ***************************************/

      // must have 1 argument
      if (args.Length < 1)
      {
        // The single argument is the properties file; every later setting is read from the path
        // returned for it.
        Console.WriteLine("Usage: identityReport properties.file");
        // Exit code 1 is used only here; every other fatal path exits with -1.
        Environment.Exit(1);
      }

      // set the current directory.
      string stPFile = CALLABEXProperties.SetCurrentDirectory(args[0]);

      /* first initialize Logger for the context */
      string strLoggingType = ""; // Set Logger type 0=no logging, 1=std out, 2=file out 3=both
      string strLoggingLevel = ""; // Logger output level 0=fatal error 1=error msg 2=Info 3=debug 4=detail
      // Reading the two logging settings is guarded on its own so that a bad properties file still
      // leaves a trace, which the catch writes through a fallback logger.
      try
      {
        // Defaults are type 1 (standard output) and level 2 (info), per the code comments above;
        // they apply when the properties omit these keys.
        strLoggingType = CALLABEXProperties.PropertyValue(stPFile, "LoggingType", "1");
        strLoggingLevel = CALLABEXProperties.PropertyValue(stPFile, "LoggingLevel", "2");


      }
      catch (Exception e)
      {
        // Fallback logger with type 2 and level 3, which by the code comments above means file
        // output at debug level, so the failure is written to info.txt and debug.txt.
        Logger.init("2", "3", "info.txt", "debug.txt", args);
        /* Initialize logging to a file */
        Logger.log(2, "identityReport Version:1.5.2");

        Logger.log(2, "CLR version " + Environment.Version);
        // Level 1 is the error level in these logs. The message names the properties file, so the
        // unreadable setting can be found.
        Logger.log(1, "Error with " + stPFile + " LoggingType or LoggingLevel " + e.Message);
        // Closing before exit lets the logger finish its output.
        Logger.close();
        Environment.Exit(-1);
      }

      // From here on, the configured type and level apply to every Logger call.
      Logger.init(strLoggingType, strLoggingLevel, "info.txt", "debug.txt", args);

      /* Initialize logging based on arguments */
      Logger.log(2, "identityReport Version:1.5.2");
      Logger.log(2, "Adapters Version:    1.5.3");
      Logger.log(2, "Common Version:      1.3.0");
      Logger.log(2, "CLR version:         " + Environment.Version);

      // property-specific delimiters
      Transaction.Delims(stPFile);

      // Comma-separated list of report columns. It is split below into stAttributeList, which
      // fixes both the header and the column order of every output line; adapters may adjust it
      // through CheckColumn.
      string stReportAttributes = CALLABEXProperties.PropertyValue(stPFile, "ReportAttributes", "");
      // Output path. An empty value stops the run below, and the CSV blocks compare their input
      // paths to it.
      string stReport = CALLABEXProperties.PropertyValue(stPFile, "Report", "");
      // Logged before the empty check, so an empty Report shows as Writing followed by nothing.
      Logger.log(1, "Writing " + stReport);
      // Only the text true, in any letter case, switches to append mode; any other value
      // overwrites the file.
      string stReportAppend = CALLABEXProperties.PropertyValue(stPFile, "ReportAppend", "false");

      // Separator between output fields, comma by default. It is used only when the header and
      // rows are written at the end.
      string stReportDelimiter = CALLABEXProperties.PropertyValue(stPFile, "ReportDelimiter", ",");
      // Overrides the first entry of Transaction.delimList, keeping its current value as the
      // default. Transaction.Delims above must run first, or that default would not reflect the
      // properties file.
      Transaction.delimList[0] = CALLABEXProperties.PropertyValue(stPFile, "ReportDelimList", Transaction.delimList[0]);

      // Report is required
      if (stReport.Length == 0)
      {
        // Without a Report path nothing can be written, so the run ends before any adapter is
        // contacted.
        Logger.log(1, "Error: Report not defined in properties file " + stPFile);
        Logger.close();
        Environment.Exit(-1);
      }


      /* ***************************************
       * Initialize external libraries
       * ***************************************/

      try
      {
        // Runs before any adapter block, so a failure here stops the run before any source is
        // read; the stack trace is logged at level 2.
        ProxyLibrary.Init(stPFile);
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.close();
        Environment.Exit(-1);

      }

      /* ***************************************
       * Initialize Adapters
       * ***************************************/

      // Report file
      try
      {
        // ReportAppend Default to overwrite file
        if (stReportAppend.Equals("true", StringComparison.OrdinalIgnoreCase))
        {
          // Append mode adds the new header and rows after whatever the file already holds.
          outStreamData = new FileStream(stReport, FileMode.Append, FileAccess.Write);
        }
        else
        {
          // Overwrite mode removes an existing report before a fresh file is created.
          if (File.Exists(stReport)) File.Delete(stReport);
          outStreamData = new FileStream(stReport, FileMode.Create, FileAccess.Write);
        }
        // This writer is the only handle used for output; it is closed at the very end of Main.
        outDataData = new StreamWriter(outStreamData);
      }
      catch (Exception e)
      {
        // A path that cannot be opened ends the run before any adapter is queried.
        Logger.log(1, "Error: failed initialization " + stReport + " " + e.Message);
        Logger.log(1, e.StackTrace);
        Logger.close();
        Environment.Exit(-1);
      }

      
      // split the columns into String[]
      string[] stAttributeList = stReportAttributes.Split(new char[] { ',' });
    

      /* 
       * process identity first because of Manager processing
       */


      /* * *****************************************
       * Active Directory Identity
       * * ***************************************** */
      try
      {
        // The string and the const hold the same text. The const builds property keys such as the
        // Resource key checked below, and the string is passed to PropertyLoad and used in log
        // lines. The same pairing repeats in every block.
        string ADIdentity = "ActiveDirectoryIdentity";
        const string ADIDS = "ActiveDirectoryIdentity";
        ActiveDirectory oADIdentity;
        // System numbers start at 1 and count up. The loop stops at the first number whose
        // Resource key does not exist, so with systems 1, 2 and 4 configured, system 4 is never
        // read.
        status = 1;
        // If system 1 is not configured, the adapter is never constructed and the whole block is
        // skipped.
        if (CALLABEXProperties.PropertyExists(ADIDS + "Resource" + status))
        {
          oADIdentity = new ActiveDirectory();
          AdapterPropertyValues strADProperties;
          strADProperties = new AdapterPropertyValues();
          // PropertyInit's result replaces the freshly constructed object. That result is handed
          // into each PropertyLoad call, which returns the settings for the current system number.
          strADProperties = oADIdentity.PropertyInit();
           while (CALLABEXProperties.PropertyExists(ADIDS + "Resource" + status))
          {
            // Cleared per system so that the uniqueness entries Extract fills start empty for each
            // source.
            uniqueHt.Clear();
            strADProperties = oADIdentity.PropertyLoad(stPFile, ADIdentity, strADProperties, status);
            // A Resource key that exists but holds an empty value skips the system with a warning.
            // Status still advances, so later systems are still read.
            if (strADProperties.stResource.Length > 0)
            {
              // The log line joins the block name and system number with no space, for example the
              // prefix followed by 2, then the system's configured name.
              Logger.log(1, ADIdentity + status + " " + strADProperties.stName + "");
              // Merge mode sends this system's rows into mergeAttributeTable instead of the
              // identity table. These rows are not added to identityCount, do not change strJoin
              // and skip CheckColumn; in this block they also skip the manager settings.
              if (strADProperties.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
              {
                // Extract fills the table passed by ref and returns the number of rows it read,
                // which is only logged here.
                count = oADIdentity.Extract(strADProperties, ref mergeAttributeTable, ref uniqueHt, ref identityHt);
                Logger.log(1, "Merge     " + count + " Identities");
              }
              else
              {
                // CheckColumn may change stAttributeList by ref and returns the new bDBMap, so
                // each non-merge system can adjust the report columns before its rows arrive.
                bDBMap = Adapters.CheckColumn(strADProperties, ref stAttributeList, bDBMap);

                /* return rowset */
                count = oADIdentity.Extract(strADProperties, ref identityMergeTable, ref uniqueHt, ref identityHt);
                Logger.log(1, "Extracted " + count + " Identities");
                // The join attribute of the last non-merge system wins. Later blocks overwrite the
                // same variable, and its final value decides the report's sort column.
                strJoin = oADIdentity.strJoin;
                // Running total across the identity blocks, logged once after the identity blocks
                // finish.
                identityCount = identityCount + count;

                /* 
                 * Transfer this adapter Manager properties to the working variables
                 * only once, otherwise, last one will always win.
                 */
                strManagerName = Transforms.UpdateBlankValue(strManagerName, oADIdentity.oSchema.strManagerName, strManagerName);
                strManagerNameAttribute = Transforms.UpdateBlankValue(strManagerNameAttribute, oADIdentity.oSchema.strManagerNameAttribute, strManagerNameAttribute);
                strManagerMail = Transforms.UpdateBlankValue(strManagerMail, oADIdentity.oSchema.strManagerMail, strManagerMail);
                strManagerMailAttribute = Transforms.UpdateBlankValue(strManagerMailAttribute, oADIdentity.oSchema.strManagerMailAttribute, strManagerMailAttribute);

                strIsaManager = Transforms.UpdateBlankValue(strIsaManager, oADIdentity.oSchema.strIsaManager, strIsaManager);
                strIsaManagerEvaluate = Transforms.UpdateBlankValue(strIsaManagerEvaluate, oADIdentity.oSchema.strIsaManagerEvaluate, strIsaManagerEvaluate);

                // Feeds this system's manager ID and manager join, both taken from oSchema, into
                // the two lists passed by ref. The returned value lands in count and is not read
                // before the next Extract overwrites it.
                count = Transforms.UpdateManagerArrays(ref identityManagers, oADIdentity.oSchema.strManagerID, ref identityManagersOf, oADIdentity.oSchema.strManagerJoin);
              }
              // Get displayName for ManagerName processing		
              strDisplayName = oADIdentity.oSchema.strDisplayName;
              // Folds this adapter's unique attributes into identityHt and keeps the returned
              // table. identityHt is passed to every later Extract and to CheckUnique, so the
              // order of systems decides what those calls see. This runs in both merge and
              // non-merge modes.
              identityHt = Adapters.UpdateHashtable(identityHt, oADIdentity.oSchema.htUniqueAttributes);
            }
            else
            {
              // Logged at level 1 here; the CSVIdentity and CSV account blocks log the same
              // warning at level 2.
              Logger.log(1, "Warning: skipped system number " + status);
            }
            // Advances on both branches, so an empty Resource never stalls the loop.
            status++;
          }
          Logger.timer(1, ADIdentity + " Finished");
          // Only values already copied out of the adapter, such as strJoin, strDisplayName and the
          // manager settings, outlive this point.
          oADIdentity = null;
        }
      }
      catch (Exception e)
      {
        // Any exception from loading, extracting or updating ends the run with -1. The message,
        // stack trace and full exception text are logged, and the logger is closed first.
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* * *****************************************
       * CSV Identity
       * * ***************************************** */
      try
      {
        string CSVIdentity = "CSVIdentity";
        const string CSVIDS = "CSVIdentity";
        CSV oCSVIdentity;
        // status is shared across all blocks and reset to 1 at the start of each one.
        status = 1;
        if (CALLABEXProperties.PropertyExists(CSVIDS + "Resource" + status))
        {
          string strCSVFile;
          string strWorkingDirectory;
          oCSVIdentity = new CSV();
          AdapterPropertyValues strCSVProperties;
          strCSVProperties = new AdapterPropertyValues();
          strCSVProperties = oCSVIdentity.PropertyInit();
          while (CALLABEXProperties.PropertyExists(CSVIDS + "Resource" + status))
          {
            strCSVProperties = oCSVIdentity.PropertyLoad(stPFile, CSVIdentity, strCSVProperties, status);
            if (strCSVProperties.stResource.Length > 0)
            {
              // Cleared only for systems with a Resource value, just before path handling and
              // extraction.
              uniqueHt.Clear();
              // Relative resource paths are resolved against the process's current working
              // directory; the trailing backslash lets the file name be appended directly.
              strWorkingDirectory = Directory.GetCurrentDirectory() + "\\";
              strCSVFile = strCSVProperties.stResource;

              // Report and CSV cannot be the same
              if (stReport.Equals(strCSVFile, StringComparison.OrdinalIgnoreCase))
              {
                // The report was opened for writing at startup, so a CSV input with the same name,
                // compared ignoring case and before path resolution, would be the output itself.
                // The run stops with -1.
                Logger.log(1, "Error: CSV CSVidentityResource same as Report file " + stReport);
                Environment.Exit(-1);

              }

              // if absolute use that, if relative us the current directory
              if ((strCSVFile.Substring(1, 1) != ":") && (strCSVFile.Substring(0, 2) != @"\\"))
              {
                strCSVFile = strWorkingDirectory + strCSVFile;
              }

              // Logs the resolved path, not the raw property value.
              Logger.log(1, CSVIdentity + status + " " + strCSVFile);
              if (strCSVProperties.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
              {
                // Merge mode sends these rows to mergeAttributeTable, but the manager settings and
                // unique attributes below are still taken from this system's schema.
                count = oCSVIdentity.Extract(strCSVFile, strCSVProperties, ref mergeAttributeTable, ref uniqueHt, ref identityHt);
                Logger.log(1, "Merge     " + count + " Identities");
              }
              else
              {
                // Only non-merge systems may reshape the report columns, since only their rows go
                // straight into the identity table.
                bDBMap = Adapters.CheckColumn(strCSVProperties, ref stAttributeList, bDBMap);
                count = oCSVIdentity.Extract(strCSVFile, strCSVProperties, ref identityMergeTable, ref uniqueHt, ref identityHt);
                Logger.log(1, "Extracted " + count + " Identities");
                strJoin = oCSVIdentity.strJoin;
                identityCount = identityCount + count;
              }
              // Get displayName for ManagerName processing		
              strDisplayName = oCSVIdentity.oSchema.strDisplayName;
              // Unlike in the ActiveDirectory identity block, this and the following updates run
              // for merge-mode systems too.
              identityHt = Adapters.UpdateHashtable(identityHt, oCSVIdentity.oSchema.htUniqueAttributes);
              strManagerName = Transforms.UpdateBlankValue(strManagerName, oCSVIdentity.oSchema.strManagerName, strManagerName);
              strManagerNameAttribute = Transforms.UpdateBlankValue(strManagerNameAttribute, oCSVIdentity.oSchema.strManagerNameAttribute, strManagerNameAttribute);
              strManagerMail = Transforms.UpdateBlankValue(strManagerMail, oCSVIdentity.oSchema.strManagerMail, strManagerMail);
              strManagerMailAttribute = Transforms.UpdateBlankValue(strManagerMailAttribute, oCSVIdentity.oSchema.strManagerMailAttribute, strManagerMailAttribute);

              strIsaManager = Transforms.UpdateBlankValue(strIsaManager, oCSVIdentity.oSchema.strIsaManager, strIsaManager);
              strIsaManagerEvaluate = Transforms.UpdateBlankValue(strIsaManagerEvaluate, oCSVIdentity.oSchema.strIsaManagerEvaluate, strIsaManagerEvaluate);

              // The manager ID and join come from the adapter object itself here, not from oSchema
              // as in the ActiveDirectory and JSON identity blocks.
              count = Transforms.UpdateManagerArrays(ref identityManagers, oCSVIdentity.strManagerID, ref identityManagersOf, oCSVIdentity.strManagerJoin);
            }
            else
            {
              Logger.log(2, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, CSVIdentity + " Finished");
          oCSVIdentity = null;
        }

      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }


      /* ***************************************
       * Database Identity
       * ***************************************/

      try
      {
        string JDBCIdentity = "DatabaseIdentity";
        const string JDBCIDS = "DatabaseIdentity";
        Database oJDBCIdentity;
        status = 1;
        if (CALLABEXProperties.PropertyExists(JDBCIDS + "Resource" + status))
        {
          oJDBCIdentity = new Database();
          AdapterPropertyValues strJDBCProperties;
          strJDBCProperties = new AdapterPropertyValues();
          strJDBCProperties = oJDBCIdentity.PropertyInit();
          while (CALLABEXProperties.PropertyExists(JDBCIDS + "Resource" + status))
          {
            // The const is passed to PropertyLoad here. It holds the same text as the string, so
            // the properties read are the same as in the other blocks.
            strJDBCProperties = oJDBCIdentity.PropertyLoad(stPFile, JDBCIDS, strJDBCProperties, status);
            if (strJDBCProperties.stResource.Length > 0)
            {
              Logger.log(1, JDBCIdentity + status + " " + strJDBCProperties.stName + "");
              // Same split as the other identity blocks: merge-mode systems feed
              // mergeAttributeTable and are left out of identityCount and strJoin.
              if (strJDBCProperties.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
              {
                count = oJDBCIdentity.Extract(strJDBCProperties, ref mergeAttributeTable, ref uniqueHt, ref identityHt);
                Logger.log(1, "Merge     " + count + " Identities");
              }
              else
              {
                bDBMap = Adapters.CheckColumn(strJDBCProperties, ref stAttributeList, bDBMap);

                /* return rowset */
                count = oJDBCIdentity.Extract(strJDBCProperties, ref identityMergeTable, ref uniqueHt, ref identityHt);
                Logger.log(1, "Extracted " + count + " Identities");
                strJoin = oJDBCIdentity.strJoin;
                identityCount = identityCount + count;
              }
              /*
               * Save the strDisplayName for future UpdateManager usage
               */
              strDisplayName = oJDBCIdentity.oSchema.strDisplayName;
              // As in the CSV block, unique attributes and manager settings are collected whether
              // or not the system ran in merge mode.
              identityHt = Adapters.UpdateHashtable(identityHt, oJDBCIdentity.oSchema.htUniqueAttributes);
              strManagerName = Transforms.UpdateBlankValue(strManagerName, oJDBCIdentity.oSchema.strManagerName, strManagerName);
              strManagerNameAttribute = Transforms.UpdateBlankValue(strManagerNameAttribute, oJDBCIdentity.oSchema.strManagerNameAttribute, strManagerNameAttribute);
              strManagerMail = Transforms.UpdateBlankValue(strManagerMail, oJDBCIdentity.oSchema.strManagerMail, strManagerMail);
              strManagerMailAttribute = Transforms.UpdateBlankValue(strManagerMailAttribute, oJDBCIdentity.oSchema.strManagerMailAttribute, strManagerMailAttribute);

              strIsaManager = Transforms.UpdateBlankValue(strIsaManager, oJDBCIdentity.oSchema.strIsaManager, strIsaManager);
              strIsaManagerEvaluate = Transforms.UpdateBlankValue(strIsaManagerEvaluate, oJDBCIdentity.oSchema.strIsaManagerEvaluate, strIsaManagerEvaluate);

              // Manager ID and join are read from the adapter object, not its schema.
              count = Transforms.UpdateManagerArrays(ref identityManagers, oJDBCIdentity.strManagerID, ref identityManagersOf, oJDBCIdentity.strManagerJoin);
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, JDBCIdentity + " Finished");
          oJDBCIdentity = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* * *****************************************
      * Excel Identity
      * * ***************************************** */
      try
      {
        string ExcelIdentity = "Excel";
        const string ExcelIDS = "Excel";
        Excel oExcelIdentity;
        status = 1;
        // Keys for this block start with Excel alone, with no Identity suffix, unlike the other
        // identity blocks.
        if (CALLABEXProperties.PropertyExists(ExcelIDS + "Resource" + status))
        {
          string strExcelFile;
          string strWorkingDirectory;
          oExcelIdentity = new Excel();
          AdapterPropertyValues strExcelProperties;
          strExcelProperties = new AdapterPropertyValues();
          strExcelProperties = oExcelIdentity.PropertyInit();
          while (CALLABEXProperties.PropertyExists(ExcelIDS + "Resource" + status))
          {
            strExcelProperties = oExcelIdentity.PropertyLoad(stPFile, ExcelIdentity, strExcelProperties, status);
            if (strExcelProperties.stResource.Length > 0)
            {
              // Recomputed for each system. This block has no comparison against the report path,
              // unlike the CSV blocks.
              strWorkingDirectory = Directory.GetCurrentDirectory() + "\\";
              strExcelFile = strExcelProperties.stResource;

              // if absolute use that, if relative us the current directory
              if ((strExcelFile.Substring(1, 1) != ":") && (strExcelFile.Substring(0, 2) != @"\\"))
              {
                // Same resolution rule as the CSV block: the working directory is prefixed only
                // when the second character is not a colon and the path does not start with a
                // double backslash.
                strExcelFile = strWorkingDirectory + strExcelFile;
              }

              Logger.log(1, ExcelIdentity + status + " " + strExcelFile);
              if (strExcelProperties.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
              {
                // uniqueHt is not cleared anywhere in this block, so Extract receives whatever
                // entries the earlier identity blocks left in it.
                count = oExcelIdentity.Extract(strExcelFile, strExcelProperties, ref mergeAttributeTable, ref uniqueHt, ref identityHt);
                Logger.log(1, "Merge     " + count + " Identities");
              }
              else
              {
                bDBMap = Adapters.CheckColumn(strExcelProperties, ref stAttributeList, bDBMap);
                count = oExcelIdentity.Extract(strExcelFile, strExcelProperties, ref identityMergeTable, ref uniqueHt, ref identityHt);
                Logger.log(1, "Extracted " + count + " Identities");
                strJoin = oExcelIdentity.strJoin;
                identityCount = identityCount + count;
              }
              // Get displayName for ManagerName processing		
              strDisplayName = oExcelIdentity.oSchema.strDisplayName;
              identityHt = Adapters.UpdateHashtable(identityHt, oExcelIdentity.oSchema.htUniqueAttributes);
              strManagerName = Transforms.UpdateBlankValue(strManagerName, oExcelIdentity.oSchema.strManagerName, strManagerName);
              strManagerNameAttribute = Transforms.UpdateBlankValue(strManagerNameAttribute, oExcelIdentity.oSchema.strManagerNameAttribute, strManagerNameAttribute);
              strManagerMail = Transforms.UpdateBlankValue(strManagerMail, oExcelIdentity.oSchema.strManagerMail, strManagerMail);
              strManagerMailAttribute = Transforms.UpdateBlankValue(strManagerMailAttribute, oExcelIdentity.oSchema.strManagerMailAttribute, strManagerMailAttribute);

              strIsaManager = Transforms.UpdateBlankValue(strIsaManager, oExcelIdentity.oSchema.strIsaManager, strIsaManager);
              strIsaManagerEvaluate = Transforms.UpdateBlankValue(strIsaManagerEvaluate, oExcelIdentity.oSchema.strIsaManagerEvaluate, strIsaManagerEvaluate);

              count = Transforms.UpdateManagerArrays(ref identityManagers, oExcelIdentity.strManagerID, ref identityManagersOf, oExcelIdentity.strManagerJoin);
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, ExcelIdentity + " Finished");
          oExcelIdentity = null;
        }

      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* ***************************************
       * ImageFileReader Identity-only Adapter
       * No Manager information nor Accounts
       * ***************************************/
      try
      {
        string imagefileIdentity = "ImageFileIdentity";
        const string IMGFLIDS = "ImageFileIdentity";
        ImageFile oImageFileIdentity;
        status = 1;

        // Just test for the first system (1) to start
        if (CALLABEXProperties.PropertyExists(IMGFLIDS + "Resource" + status))
        {
          // The adapter object is created once and reused for every numbered system in the loop.
          oImageFileIdentity = new ImageFile();
          AdapterPropertyValues strImageFileProperties;
          strImageFileProperties = new AdapterPropertyValues();
          strImageFileProperties = oImageFileIdentity.PropertyInit();
          while (CALLABEXProperties.PropertyExists(IMGFLIDS + "Resource" + status))
          {
            strImageFileProperties = oImageFileIdentity.PropertyLoad(stPFile, imagefileIdentity, strImageFileProperties, status);
            if (strImageFileProperties.stResource.Length > 0)
            {
              // This log line puts a space between the name and the system number, unlike most
              // blocks.
              Logger.log(1, imagefileIdentity + " " + status + " " + strImageFileProperties.stResource);
              bDBMap = Adapters.CheckColumn(strImageFileProperties, ref stAttributeList, bDBMap);
              // Rows go to accountMergeTable even though they are counted as identities. They
              // reach identityMergeTable only through the DataTable merge near the end, after the
              // manager and role steps have run.
              count = oImageFileIdentity.Extract(strImageFileProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Identities");
              // strJoin still updates, so an ImageFile system can decide the sort column if no
              // later block sets it.
              strJoin = oImageFileIdentity.strJoin;
              identityCount = identityCount + count;
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, imagefileIdentity + " Finished");
          oImageFileIdentity = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* ***************************************
       * JSON Identity
       * ***************************************/

      try
      {
        string JSONIdentity = "JSONIdentity";
        const string JSONIDS = "JSONIdentity";
        JSON oJSONIdentity;
        status = 1;
        if (CALLABEXProperties.PropertyExists(JSONIDS + "Resource" + status))
        {
          oJSONIdentity = new JSON();
          AdapterPropertyValues strJSONProperties;
          strJSONProperties = new AdapterPropertyValues();
          strJSONProperties = oJSONIdentity.PropertyInit();
          while (CALLABEXProperties.PropertyExists(JSONIDS + "Resource" + status))
          {
            strJSONProperties = oJSONIdentity.PropertyLoad(stPFile, JSONIdentity, strJSONProperties, status);
            if (strJSONProperties.stResource.Length > 0)
            {
              // No merge-mode check here: every JSONIdentity system is extracted straight into
              // identityMergeTable and counted.
              Logger.log(1, JSONIdentity + status + " " + strJSONProperties.stName + "");
              bDBMap = Adapters.CheckColumn(strJSONProperties, ref stAttributeList, bDBMap);

              count = oJSONIdentity.Extract(strJSONProperties, ref identityMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Identities");
              strJoin = oJSONIdentity.strJoin;
              identityCount = identityCount + count;

              strDisplayName = oJSONIdentity.oSchema.strDisplayName;
              identityHt = Adapters.UpdateHashtable(identityHt, oJSONIdentity.oSchema.htUniqueAttributes);
              strManagerName = Transforms.UpdateBlankValue(strManagerName, oJSONIdentity.oSchema.strManagerName, strManagerName);
              strManagerNameAttribute = Transforms.UpdateBlankValue(strManagerNameAttribute, oJSONIdentity.oSchema.strManagerNameAttribute, strManagerNameAttribute);
              strManagerMail = Transforms.UpdateBlankValue(strManagerMail, oJSONIdentity.oSchema.strManagerMail, strManagerMail);
              strManagerMailAttribute = Transforms.UpdateBlankValue(strManagerMailAttribute, oJSONIdentity.oSchema.strManagerMailAttribute, strManagerMailAttribute);

              strIsaManager = Transforms.UpdateBlankValue(strIsaManager, oJSONIdentity.oSchema.strIsaManager, strIsaManager);
              strIsaManagerEvaluate = Transforms.UpdateBlankValue(strIsaManagerEvaluate, oJSONIdentity.oSchema.strIsaManagerEvaluate, strIsaManagerEvaluate);

              // Manager ID and join come from oSchema, as in the ActiveDirectory identity block.
              count = Transforms.UpdateManagerArrays(ref identityManagers, oJSONIdentity.oSchema.strManagerID, ref identityManagersOf, oJSONIdentity.oSchema.strManagerJoin);
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, JSONIdentity + " Finished");
          oJSONIdentity = null;
        }

      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* ***************************************
      * Remote Adapter
      * ***************************************/
      try
      {
        string remoteIdentity = "RemoteIdentity";
        const string RMTIDS = "RemoteIdentity";
        Remote oRemoteIdentity;
        status = 1;
        if (CALLABEXProperties.PropertyExists(RMTIDS + "Resource" + status))
        {
          oRemoteIdentity = new Remote();
          AdapterPropertyValues strRemoteProperties;
          strRemoteProperties = new AdapterPropertyValues();
          // Cleared once before the loop and again for each non-empty system below.
          uniqueHt.Clear();
          strRemoteProperties = oRemoteIdentity.PropertyInit();
          while (CALLABEXProperties.PropertyExists(RMTIDS + "Resource" + status))
          {
            strRemoteProperties = oRemoteIdentity.PropertyLoad(stPFile, remoteIdentity, strRemoteProperties, status);
            if (strRemoteProperties.stResource.Length > 0)
            {
              uniqueHt.Clear();
              Logger.log(1, remoteIdentity + status + " " + strRemoteProperties.stName + "");
              // Rows land in accountMergeTable, and this block collects no manager settings or
              // unique attributes.
              bDBMap = Adapters.CheckColumn(strRemoteProperties, ref stAttributeList, bDBMap);
              /* return rowset */
              count = oRemoteIdentity.Extract(strRemoteProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Identities");
              strJoin = oRemoteIdentity.strJoin;
              identityCount = identityCount + count;
            }
            else
            {
              // This warning goes straight to the console and bypasses the logger and its
              // configured type.
              Console.WriteLine("Warning skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, remoteIdentity + " Finished");
          // Releases the adapter's socket once every numbered system has been read, before the
          // reference is dropped.
          oRemoteIdentity.ReleaseSocket();
          oRemoteIdentity = null;
        }
      }
      catch (Exception e)
      {
        // Unlike the other identity blocks, a failure here is only logged, and the run continues
        // with whatever rows were already extracted.
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
      }

      /* ***************************************
       * Template Identity
       * ***************************************/
      try
      {
        string ldapIdentity = "TemplateIdentity";
        const string TMPLIDS = "TemplateIdentity";
        Template oLDAPIdentity;
        status = 1;
        if (CALLABEXProperties.PropertyExists(TMPLIDS + "Resource" + status))
        {
          oLDAPIdentity = new Template();
          AdapterPropertyValues strLDAPProperties;
          strLDAPProperties = new AdapterPropertyValues();
          strLDAPProperties = oLDAPIdentity.PropertyInit();
          while (CALLABEXProperties.PropertyExists(TMPLIDS + "Resource" + status))
          {
            strLDAPProperties = oLDAPIdentity.PropertyLoad(stPFile, ldapIdentity, strLDAPProperties, status);
            if (strLDAPProperties.stResource.Length > 0)
            {
              Logger.log(1, ldapIdentity + status + " " + strLDAPProperties.stResource);
              bDBMap = Adapters.CheckColumn(strLDAPProperties, ref stAttributeList, bDBMap);
              // Extracts into accountMergeTable while the rows are still added to the identity
              // total.
              count = oLDAPIdentity.Extract(strLDAPProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              
              // add up all the extracted to get a total feed to be processed
              
              Logger.log(1, "Extracted " + count + " Identities");
              strJoin = oLDAPIdentity.strJoin;
              identityCount = identityCount + count;
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, ldapIdentity + " Finished");
          oLDAPIdentity = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* ***************************************
       * TextFileReader Identity-Only Adapter
       * No Manager Information and No Accounts
       * ***************************************/
      try
      {
        string textfileIdentity = "TextFile";
        const string TXTFLIDS = "TextFile";
        TextFile oTextFileIdentity;
        status = 1;

        // Just test for the first system (1) to start
        if (CALLABEXProperties.PropertyExists(TXTFLIDS + "Resource" + status))
        {
          string strTextFile;
          string strWorkingDirectory;
          oTextFileIdentity = new TextFile();
          AdapterPropertyValues strTextFileProperties;
          strTextFileProperties = new AdapterPropertyValues();
          
          strTextFileProperties = oTextFileIdentity.PropertyInit();
          while (CALLABEXProperties.PropertyExists(TXTFLIDS + "Resource" + status))
          {
            strTextFileProperties = oTextFileIdentity.PropertyLoad(stPFile, textfileIdentity, strTextFileProperties, status);
            if (strTextFileProperties.stResource.Length > 0)
            {
              strWorkingDirectory = Directory.GetCurrentDirectory() + "\\";
              strTextFile = strTextFileProperties.stResource;

              // if absolute use that, if relative us the current directory
              if ((strTextFile.Substring(1, 1) != ":") && (strTextFile.Substring(0, 2) != @"\\"))
              {
                // Builds the path from stResource again, which at this point equals strTextFile,
                // so the result matches the rule in the other blocks.
                strTextFile = strWorkingDirectory + strTextFileProperties.stResource;
              }

              Logger.log(1, textfileIdentity + status + " " + strTextFile);
              if (strTextFileProperties.stExtractMode.Equals("merge", StringComparison.OrdinalIgnoreCase))
              {
                /*
                 * Special handling to merge additional tables into the main identityMergeTable
                 */
                count = oTextFileIdentity.Extract(strTextFile, strTextFileProperties, ref mergeAttributeTable, ref uniqueHt, ref identityHt);
                Logger.log(1, "Merge     " + count + " Identities");
              }
              else
              {
                bDBMap = Adapters.CheckColumn(strTextFileProperties, ref stAttributeList, bDBMap);
                count = oTextFileIdentity.Extract(strTextFile, strTextFileProperties, ref identityMergeTable, ref uniqueHt, ref identityHt);
                identityCount = identityCount + count;
                Logger.log(1, "Extracted " + count + " Identities");
                strJoin = oTextFileIdentity.strJoin;
              }
              /*
               * Save the strDisplayName for future UpdateManager usage
               */
              strDisplayName = oTextFileIdentity.oSchema.strDisplayName;
              // Runs for both merge and non-merge systems, like the CSV, Database and Excel
              // identity blocks.
              identityHt = Adapters.UpdateHashtable(identityHt, oTextFileIdentity.oSchema.htUniqueAttributes);
              strManagerName = Transforms.UpdateBlankValue(strManagerName, oTextFileIdentity.oSchema.strManagerName, strManagerName);
              strManagerNameAttribute = Transforms.UpdateBlankValue(strManagerNameAttribute, oTextFileIdentity.oSchema.strManagerNameAttribute, strManagerNameAttribute);
              strManagerMail = Transforms.UpdateBlankValue(strManagerMail, oTextFileIdentity.oSchema.strManagerMail, strManagerMail);
              strManagerMailAttribute = Transforms.UpdateBlankValue(strManagerMailAttribute, oTextFileIdentity.oSchema.strManagerMailAttribute, strManagerMailAttribute);

              strIsaManager = Transforms.UpdateBlankValue(strIsaManager, oTextFileIdentity.oSchema.strIsaManager, strIsaManager);
              strIsaManagerEvaluate = Transforms.UpdateBlankValue(strIsaManagerEvaluate, oTextFileIdentity.oSchema.strIsaManagerEvaluate, strIsaManagerEvaluate);

              count = Transforms.UpdateManagerArrays(ref identityManagers, oTextFileIdentity.strManagerID, ref identityManagersOf, oTextFileIdentity.strManagerJoin);
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, textfileIdentity + " Finished");
          oTextFileIdentity = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* ***************************************
       * Unix-Identity Adapter
       * ***************************************/
      try
      {
        string unixIdentity = "UnixIdentity";
        const string UNXIIDS = "UnixIdentity";
        Unix oUnixIdentity;
        // A case-insensitive table handed by ref to every Extract call in this block, so it
        // carries state from one UnixIdentity system to the next. The Unix account block builds
        // its own, so nothing is shared with it.
        Hashtable htMerge = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        status = 1;
        if (CALLABEXProperties.PropertyExists(UNXIIDS + "Resource" + status))
        {
          oUnixIdentity = new Unix();
          AdapterPropertyValues strUnixProperties;
          strUnixProperties = new AdapterPropertyValues();
          strUnixProperties = oUnixIdentity.PropertyInit();
          while (CALLABEXProperties.PropertyExists(UNXIIDS + "Resource" + status))
          {
            strUnixProperties = oUnixIdentity.PropertyLoad(stPFile, unixIdentity, strUnixProperties, status);

            if (strUnixProperties.stResource.Length > 0)
            {
              Logger.log(1, unixIdentity + status + " " + strUnixProperties.stResource);
              // Rows go to accountMergeTable, and no manager settings or unique attributes are
              // collected here.
              bDBMap = Adapters.CheckColumn(strUnixProperties, ref stAttributeList, bDBMap);
              /* return data */
              count = oUnixIdentity.Extract(strUnixProperties, ref accountMergeTable, ref uniqueHt, ref identityHt, ref htMerge);
              Logger.log(1, "Extracted " + count + " Identities");
              strJoin = oUnixIdentity.strJoin;
              identityCount = identityCount + count;

            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, unixIdentity + " Finished");
          oUnixIdentity = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* Finished with population */
      Logger.log(1, "Total of " + identityCount + " Identities");
      // The blank line separates the identity totals from the merge and manager steps in the log.
      Logger.log(1, "");


      /* ***********************************************
       * Implement Merge Attributes into main identityMergeTable
       * ***********************************************/
      try
      {
        // Transforms.Merge folds the merge-mode attribute rows into the identity table. Its
        // returned table replaces identityMergeTable, so every later reference sees the merged
        // result.
        identityMergeTable = Transforms.Merge(identityMergeTable, mergeAttributeTable);

        /*
         * At the time of creation of the Identity Merge dataset, 
         * uniqueness as defined by the adapters may not have been 
         * defined. Create the uniqueness and lowercase the attributes 
         * for processing now that all the datasets are bound into 
         * the identityMergeTable.
         */
        uniqueHt.Clear();
        // CheckUnique takes the emptied uniqueHt together with identityHt, and its result becomes
        // uniqueHt, which the role extracts then receive until an account block clears it.
        uniqueHt = Transforms.CheckUnique(identityMergeTable, identityHt, uniqueHt);

        /*
         * Compute IsaManager and ManagerName
         * Compute after we have the entire Identity set
         * and the updated identityMergeTable
         */
        Transforms.UpdateIsaManager(identityMergeTable, identityManagers, identityManagersOf, strIsaManager, strIsaManagerEvaluate, strDisplayName);
        // UpdateIsaManager runs first, then UpdateManager, both over the full merged table with
        // the settings the identity blocks gathered. strDisplayName is whatever the last identity
        // block that sets it left.
        Transforms.UpdateManager(identityMergeTable, identityManagers, identityManagersOf,
            strManagerName, strManagerNameAttribute,
            strManagerMail, strManagerMailAttribute, strDisplayName);
        // Emptying the lists here means the final UpdateManager call after the account blocks
        // receives no manager pairs, since no later block calls UpdateManagerArrays.
        identityManagers.Clear();
        identityManagersOf.Clear();

      }
      catch (Exception e)
      {
        // Any failure in the merge, uniqueness or manager steps ends the run with -1.
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* ***************************************
      * Active Directory Adapter
      * ***************************************/
      try
      {
        string ldapRole = "ActiveDirectoryRole";
        const string ADRDS = "ActiveDirectoryRole";
        ActiveDirectory oLDAPRole;
        status = 1;
        if (CALLABEXProperties.PropertyExists(ADRDS + "Resource" + status))
        {
          oLDAPRole = new ActiveDirectory();
          AdapterPropertyValues strLDAPProperties;
          strLDAPProperties = new AdapterPropertyValues();
          strLDAPProperties = oLDAPRole.PropertyInit();
          while (CALLABEXProperties.PropertyExists(ADRDS + "Resource" + status))
          {
            strLDAPProperties = oLDAPRole.PropertyLoad(stPFile, ldapRole, strLDAPProperties, status);

            if (strLDAPProperties.stResource.Length > 0)
            {
              Logger.log(1, ldapRole + status + " " + strLDAPProperties.stResource);
              // Role rows accumulate in roleMergeTable across systems. Role blocks never call
              // CheckColumn, so they cannot change the report's column list.
              count = oLDAPRole.Extract(strLDAPProperties, ref roleMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Roles");
              roleCount = roleCount + count;
              // Overwrites strDisplayName with the role schema's value; the final UpdateManager
              // call after the account blocks uses whatever value is left.
              strDisplayName = oLDAPRole.oSchema.strDisplayName;
              {
                // Attribute keys are numbered per system, for example prefix plus Attribute1-1,
                // then Attribute1-2 for system 1. The inner loop stops at the first index with no
                // key, so with none configured no group attribute is written.
                int attributeIndex = 1;
                while (CALLABEXProperties.PropertyExists(ADRDS + "Attribute" + status + "-" + attributeIndex))
                {
                  // The property's value names the column to fill; stRoleAttribute is the default
                  // if the value cannot be read.
                  string strRoleAttribute = CALLABEXProperties.PropertyValue(stPFile, ADRDS + "Attribute" + status + "-" + attributeIndex, strLDAPProperties.stRoleAttribute);
                  // Joins on the fixed accountName column and writes into identityMergeTable by
                  // ref. Because roleMergeTable is cumulative, system 2's pass also sees system
                  // 1's roles.
                  Adapters.UpdatePersonGroups(ref identityMergeTable, roleMergeTable, "accountName", strLDAPProperties.stRoleGroups, strRoleAttribute);
                  attributeIndex++;
                }
              }

            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, ldapRole + " Finished");
          oLDAPRole = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }


      /* ***************************************
      * CSV Roles
      * ***************************************/
      try
      {
        string CSVRole = "CSVRole";
        const string CSVRDS = "CSVRole";
        CSV oCSVRole;
        status = 1;
        if (CALLABEXProperties.PropertyExists(CSVRDS + "Resource" + status))
        {
          string strCSVFile;
          string strWorkingDirectory;
          oCSVRole = new CSV();
          AdapterPropertyValues strCSVProperties;
          strCSVProperties = new AdapterPropertyValues();
          strCSVProperties = oCSVRole.PropertyInit();
          while (CALLABEXProperties.PropertyExists(CSVRDS + "Resource" + status))
          {
            strCSVProperties = oCSVRole.PropertyLoad(stPFile, CSVRole, strCSVProperties, status);
            if (strCSVProperties.stResource.Length > 0)
            {
              strWorkingDirectory = Directory.GetCurrentDirectory() + "\\";
              strCSVFile = strCSVProperties.stResource;

              // Report and CSV cannot be the same
              if (stReport.Equals(strCSVFile, StringComparison.OrdinalIgnoreCase))
              {
                // Same guard as the CSVIdentity block: the input must not be the report file being
                // written.
                Logger.log(1, "Error: CSV CSVidentityResource same as Report file " + stReport);
                Environment.Exit(-1);

              }

              if ((strCSVFile.Substring(1, 1) != ":") && (strCSVFile.Substring(0, 2) != @"\\"))
              {
                strCSVFile = strWorkingDirectory + strCSVFile;
              }

              // Logs the raw Resource value rather than the resolved path.
              Logger.log(1, CSVRole + status + " " + strCSVProperties.stResource);
              // uniqueHt is not cleared in this block, so it carries over from CheckUnique and the
              // ActiveDirectoryRole block.
              count = oCSVRole.Extract(strCSVFile, strCSVProperties, ref roleMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Roles");
              roleCount = roleCount + count;

              strDisplayName = oCSVRole.oSchema.strDisplayName;

              {
                int attributeIndex = 1;

                // Uses the CSVRole prefix, so these keys are separate from the ActiveDirectoryRole
                // attribute keys even when the system numbers match.
                while (CALLABEXProperties.PropertyExists(CSVRDS + "Attribute" + status + "-" + attributeIndex))
                {
                  string strRoleAttribute = CALLABEXProperties.PropertyValue(stPFile, CSVRDS + "Attribute" + status + "-" + attributeIndex, strCSVProperties.stRoleAttribute);
                  Adapters.UpdatePersonGroups(ref identityMergeTable, roleMergeTable, "accountName", strCSVProperties.stRoleGroups, strRoleAttribute);
                  attributeIndex++;
                }
              }
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, CSVRole + " Finished");
          oCSVRole = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }


      /* ***************************************
        * Active Directory- No Accounts
        * ***************************************/
      try
      {
        string ldap = "ActiveDirectory";
        const string ADS = "ActiveDirectory";
        ActiveDirectory oLDAP;
        status = 1;
        if (CALLABEXProperties.PropertyExists(ADS + "Resource" + status))
        {
          oLDAP = new ActiveDirectory();
          // Cleared before the loop and again for each system, so account extraction does not
          // receive the entries CheckUnique produced.
          uniqueHt.Clear();
          AdapterPropertyValues strLDAPProperties;
          strLDAPProperties = new AdapterPropertyValues();
          strLDAPProperties = oLDAP.PropertyInit();
          while (CALLABEXProperties.PropertyExists(ADS + "Resource" + status))
          {
            strLDAPProperties = oLDAP.PropertyLoad(stPFile, ldap, strLDAPProperties, status);
            if (strLDAPProperties.stResource.Length > 0)
            {
              uniqueHt.Clear();
              Logger.log(1, ldap + status + " " + strLDAPProperties.stName + "");
              bDBMap = Adapters.CheckColumn(strLDAPProperties, ref stAttributeList, bDBMap);
              // Account rows are added to the shared accountMergeTable, which is never cleared, so
              // each later CopyIfNull call runs over every account row collected so far.
              count = oLDAP.Extract(strLDAPProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Accounts");
              // Every account block overwrites strJoin, so the join attribute of the last system
              // extracted becomes the sort column.
              strJoin = oLDAP.strJoin;
              /* 
               * Save a copy of identity entries 
               * matching rows between accountMergeTable and identityMergeTable
               */
              Transforms.CopyIfNull(accountMergeTable, identityMergeTable, oLDAP.oSchema);

            }
            else
            {
              // Printed to the console, not through the logger.
              System.Console.WriteLine("Warning skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, ldap + " Finished");
          oLDAP = null;
        }
      }
      catch (Exception e)
      {
        // Account failures are logged without exiting; the run continues with the rows already
        // collected.
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());

      }

      /* ***************************************
       * CSV Role-Account Adapter
       * ***************************************/
      try
      {
        string csv = "CSV";
        const string CSVS = "CSV";
        CSV oCSV;
        status = 1;
        if (CALLABEXProperties.PropertyExists(CSVS + "Resource" + status))
        {
          string strCSVFile;
          string strWorkingDirectory;
          oCSV = new CSV();
          AdapterPropertyValues strCSVProperties;
          strCSVProperties = new AdapterPropertyValues();
          strCSVProperties = oCSV.PropertyInit();
          while (CALLABEXProperties.PropertyExists(CSVS + "Resource" + status))
          {
            strCSVProperties = oCSV.PropertyLoad(stPFile, csv, strCSVProperties, status);
            if (strCSVProperties.stResource.Length > 0)
            {
              strWorkingDirectory = Directory.GetCurrentDirectory() + "\\";
              strCSVFile = strCSVProperties.stResource;

              // Report and CSV cannot be the same
              if (stReport.Equals(strCSVFile, StringComparison.OrdinalIgnoreCase))
              {
                // Same report-path guard as the other CSV blocks, checked before the path is
                // resolved.
                Logger.log(1, "Error: CSV CSVResource same as Report file " + stReport);
                Environment.Exit(-1);

              }

              if ((strCSVFile.Substring(1, 1) != ":") && (strCSVFile.Substring(0, 2) != @"\\"))
              {
                strCSVFile = strWorkingDirectory + strCSVFile;
              }
              Logger.log(1, csv + status + " " + strCSVFile);
              bDBMap = Adapters.CheckColumn(strCSVProperties, ref stAttributeList, bDBMap);
              // Cleared just before Extract, after CheckColumn has run.
              uniqueHt.Clear();
              count = oCSV.Extract(strCSVFile, strCSVProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oCSV.strJoin;

              /* 
               * Save a copy of identity entries 
               * matching rows between accountMergeTable and identityMergeTable
               */
              Transforms.CopyIfNull(accountMergeTable, identityMergeTable, oCSV.oSchema);

            }
            else
            {
              Logger.log(2, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, csv + " Finished");
          oCSV = null;

        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());

      }


      /* ***************************************
       * HomeShare Account Adapter
       * ***************************************/
      try
      {
        string homeShare = "HomeShare";
        const string HMSHRS = "HomeShare";
        HomeShare oHomeShare;
        status = 1;
        if (CALLABEXProperties.PropertyExists(HMSHRS + "Resource" + status))
        {
          oHomeShare = new HomeShare();
          AdapterPropertyValues strHomeShareProperties;
          strHomeShareProperties = new AdapterPropertyValues();

          strHomeShareProperties = oHomeShare.PropertyInit();
          while (CALLABEXProperties.PropertyExists(HMSHRS + "Resource" + status))
          {
            strHomeShareProperties = oHomeShare.PropertyLoad(stPFile, homeShare, strHomeShareProperties, status);

            if (strHomeShareProperties.stResource.Length > 0)
            {
              Logger.log(1, homeShare + status + " " + strHomeShareProperties.stName);
              bDBMap = Adapters.CheckColumn(strHomeShareProperties, ref stAttributeList, bDBMap);
              count = oHomeShare.Extract(strHomeShareProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oHomeShare.strJoin;
              // CopyIfNull takes the cumulative account table, the identity table and this
              // adapter's schema; it runs after every HomeShare system, not once per block.
              Transforms.CopyIfNull(accountMergeTable, identityMergeTable, oHomeShare.oSchema);

            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            // Cleared at the end of every iteration, including skipped ones, so later systems
            // start empty; the first system receives whatever the previous block left.
            uniqueHt.Clear();
            status++;
          }
          Logger.timer(1, homeShare + " Finished");
          oHomeShare = null;
        }

      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
      }

      /* ***************************************
       * JSON Account Adapter
       * ***************************************/
      try
      {
        string json = "JSON";
        const string JSONS = "JSON";
        JSON oJSON;
        status = 1;
        if (CALLABEXProperties.PropertyExists(JSONS + "Resource" + status))
        {

          oJSON = new JSON();
          AdapterPropertyValues strJSONProperties;
          strJSONProperties = new AdapterPropertyValues();
          strJSONProperties = oJSON.PropertyInit();
          while (CALLABEXProperties.PropertyExists(JSONS + "Resource" + status))
          {
            strJSONProperties = oJSON.PropertyLoad(stPFile, json, strJSONProperties, status);
            if (strJSONProperties.stResource.Length > 0)
            {
              Logger.log(1, json + status + " " + strJSONProperties.stResource);
              bDBMap = Adapters.CheckColumn(strJSONProperties, ref stAttributeList, bDBMap);
              // uniqueHt is not cleared in this block, so all JSON systems share it with the end
              // state of the HomeShare block.
              count = oJSON.Extract(strJSONProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oJSON.strJoin;

              /* 
               * Save a copy of identity entries 
               * matching rows between accountMergeTable and identityMergeTable
               */
              Transforms.CopyIfNull(accountMergeTable, identityMergeTable, oJSON.oSchema);
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, json + " Finished");
          oJSON = null;

        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
      }

      /* ***************************************
      * LDAP Account Adapter
      * ***************************************/
      try
      {
        string ldap = "LDAP";
        const string LDAPS = "LDAP";
        LDAP oLDAP;
        status = 1;
        if (CALLABEXProperties.PropertyExists(LDAPS + "Resource" + status))
        {
          // A separate LDAP adapter class, distinct from the ActiveDirectory class used earlier,
          // although both blocks name their variable oLDAP.
          oLDAP = new LDAP();
          AdapterPropertyValues strLDAPProperties;
          strLDAPProperties = new AdapterPropertyValues();
          strLDAPProperties = oLDAP.PropertyInit();
          while (CALLABEXProperties.PropertyExists(LDAPS + "Resource" + status))
          {
            strLDAPProperties = oLDAP.PropertyLoad(stPFile, ldap, strLDAPProperties, status);
            if (strLDAPProperties.stResource.Length > 0)
            {
              Logger.log(1, ldap + status + " " + strLDAPProperties.stName + "");
              bDBMap = Adapters.CheckColumn(strLDAPProperties, ref stAttributeList, bDBMap);
              count = oLDAP.Extract(strLDAPProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oLDAP.strJoin;

              /* 
               * Save a copy of identity entries 
               * matching rows between accountMergeTable and identityMergeTable
               */
              Transforms.CopyIfNull(accountMergeTable, identityMergeTable, oLDAP.oSchema);

            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }

            status++;
          }
          Logger.timer(1, ldap + " Finished");
          oLDAP = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());

      }

      /* ***************************************
      * LDIF Account Adapter
      * ***************************************/
      try
      {
        string ldiffile = "LDIF";
        const string LDIFS = "LDIF";
        LDIF oLDIF;
        status = 1;
        if (CALLABEXProperties.PropertyExists(LDIFS + "Resource" + status))
        {
          string strLDIFFile = "";
          string strWorkingDirectory;
          oLDIF = new LDIF();
          AdapterPropertyValues strLDIFProperties;
          strLDIFProperties = new AdapterPropertyValues();
          strLDIFProperties = oLDIF.PropertyInit();
          while (CALLABEXProperties.PropertyExists(LDIFS + "Resource" + status))
          {
            // Reset and recomputed at the top of every pass, before the properties for this number
            // are loaded.
            strLDIFFile = "";
            strWorkingDirectory = Directory.GetCurrentDirectory() + "\\";

            strLDIFProperties = oLDIF.PropertyLoad(stPFile, ldiffile, strLDIFProperties, status);

            if (strLDIFProperties.stResource.Length > 0)
            {
              strLDIFFile = strLDIFProperties.stResource;

              // if absolute use that, if relative us the current directory
              if ((strLDIFFile.Substring(1, 1) != ":") && (strLDIFFile.Substring(0, 2) != @"\\"))
              {
                strLDIFFile = strWorkingDirectory + strLDIFProperties.stResource;
              }

              Logger.log(1, ldiffile + status + " " + strLDIFProperties.stResource);

              bDBMap = Adapters.CheckColumn(strLDIFProperties, ref stAttributeList, bDBMap);
              // This Extract takes only the properties, the resolved file path and the account
              // table; uniqueHt and identityHt are not passed.
              count = oLDIF.Extract(strLDIFProperties, strLDIFFile, ref accountMergeTable);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oLDIF.strJoin;
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }

            status++;
          }
          Logger.timer(1, ldiffile + " Finished");
          oLDIF = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());

      }

      /* ***************************************
       * Database Account Adapter
       * ***************************************/
      try
      {
        string jdbc = "Database";
        const string JDBCS = "Database";
        Database oJDBC;
        status = 1;
        if (CALLABEXProperties.PropertyExists(JDBCS + "Resource" + status))
        {
          oJDBC = new Database();
          // Cleared once before the loop only, so all Database systems share one uniqueness table.
          uniqueHt.Clear();
          AdapterPropertyValues strJDBCProperties;
          strJDBCProperties = new AdapterPropertyValues();
          strJDBCProperties = oJDBC.PropertyInit();
          while (CALLABEXProperties.PropertyExists(JDBCS + "Resource" + status))
          {
            strJDBCProperties = oJDBC.PropertyLoad(stPFile, jdbc, strJDBCProperties, status);
            if (strJDBCProperties.stResource.Length > 0)
            {
              Logger.log(1, jdbc + status + " " + strJDBCProperties.stName + "");
              bDBMap = Adapters.CheckColumn(strJDBCProperties, ref stAttributeList, bDBMap);
              // Database systems do not call CopyIfNull, so their values reach identities only
              // through the final table merge.
              count = oJDBC.Extract(strJDBCProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oJDBC.strJoin;
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, jdbc + " Finished");
          oJDBC = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());

      }

      /* ***************************************
       * Exchange Adapter
       * ***************************************/
      try
      {
        string exchange = "Exchange";
        const string EXCHS = "Exchange";
        Exchange oEXCH;
        status = 1;
        if (CALLABEXProperties.PropertyExists(EXCHS + "Resource" + status))
        {
          oEXCH = new Exchange();

          AdapterPropertyValues strExchangeProperties;
          strExchangeProperties = new AdapterPropertyValues();

          strExchangeProperties = oEXCH.PropertyInit();
          while (CALLABEXProperties.PropertyExists(EXCHS + "Resource" + status))
          {
            strExchangeProperties = oEXCH.PropertyLoad(stPFile, exchange, strExchangeProperties, status);
            if (strExchangeProperties.stResource.Length > 0)
            {
              Logger.log(1, exchange + status + " " + strExchangeProperties.stName + "");
              bDBMap = Adapters.CheckColumn(strExchangeProperties, ref stAttributeList, bDBMap);
              // Like the Database block, no CopyIfNull runs here; Exchange rows meet the
              // identities only in the final merge.
              count = oEXCH.Extract(strExchangeProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oEXCH.strJoin;
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, exchange + " Finished");
          oEXCH = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
      }


      /* ***************************************
       * Remote Account Adapter
       * ***************************************/
      try
      {
        string remote = "Remote";
        const string RMTACCT = "Remote";
        Remote oRemote;
        status = 1;
        if (CALLABEXProperties.PropertyExists(RMTACCT + "Resource" + status))
        {
          oRemote = new Remote();
          // Cleared before the loop and again for each non-empty system, as in the RemoteIdentity
          // block.
          uniqueHt.Clear();
          AdapterPropertyValues strRemoteProperties;
          strRemoteProperties = new AdapterPropertyValues();
          strRemoteProperties = oRemote.PropertyInit();
          while (CALLABEXProperties.PropertyExists(RMTACCT + "Resource" + status))
          {
            strRemoteProperties = oRemote.PropertyLoad(stPFile, remote, strRemoteProperties, status);
            if (strRemoteProperties.stResource.Length > 0)
            {
              uniqueHt.Clear();
              Logger.log(1, remote + status + " " + strRemoteProperties.stName + "");
              bDBMap = Adapters.CheckColumn(strRemoteProperties, ref stAttributeList, bDBMap);
              count = oRemote.Extract(strRemoteProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              /* return rowset */
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oRemote.strJoin;
            }
            else
            {
              // Printed to the console, not through the logger.
              Console.WriteLine("Warning skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, remote + " Finished");
          // The socket is released only after the loop has finished every numbered system.
          oRemote.ReleaseSocket();
          oRemote = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
      }

      /* ***************************************
       * Salesforce Account Adapter
       * ***************************************/
      try
      {
        string sforce = "Sforce";
        const string SFORCE = "Sforce";
        Sforce oSforce;
        status = 1;
        if (CALLABEXProperties.PropertyExists(SFORCE + "Resource" + status))
        {
          oSforce = new Sforce();

          AdapterPropertyValues strSforceProperties;
          strSforceProperties = new AdapterPropertyValues();

          strSforceProperties = oSforce.PropertyInit();
          while (CALLABEXProperties.PropertyExists(SFORCE + "Resource" + status))
          {
            strSforceProperties = oSforce.PropertyLoad(stPFile, sforce, strSforceProperties, status);
            if (strSforceProperties.stResource.Length > 0)
            {
              Logger.log(1, sforce + status + " " + strSforceProperties.stName + "");
              bDBMap = Adapters.CheckColumn(strSforceProperties, ref stAttributeList, bDBMap);
              // Sforce rows stay in accountMergeTable until the final merge; no CopyIfNull runs
              // here.
              count = oSforce.Extract(strSforceProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oSforce.strJoin;
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, sforce + " Finished");
          oSforce = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
      }

      /* ***************************************
      * Template Adapter
      * ***************************************/
      try
      {
        string ldapAccount = "Template";
        const string TMPLACCT = "Template";
        Template oLDAPAccount;
        status = 1;
        if (CALLABEXProperties.PropertyExists(TMPLACCT + "Resource" + status))
        {
          oLDAPAccount = new Template();
          AdapterPropertyValues strLDAPProperties;
          strLDAPProperties = new AdapterPropertyValues();
          strLDAPProperties = oLDAPAccount.PropertyInit();
          while (CALLABEXProperties.PropertyExists(TMPLACCT + "Resource" + status))
          {
            strLDAPProperties = oLDAPAccount.PropertyLoad(stPFile, ldapAccount, strLDAPProperties, status);
            if (strLDAPProperties.stResource.Length > 0)
            {
              Logger.log(1, ldapAccount + status + " " + strLDAPProperties.stResource);
              bDBMap = Adapters.CheckColumn(strLDAPProperties, ref stAttributeList, bDBMap);
              count = oLDAPAccount.Extract(strLDAPProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              // Counted into identityCount, but the total was already logged after the identity
              // blocks, so these rows appear only in this per-system log line.
              Logger.log(1, "Extracted " + count + " Identities");
              strJoin = oLDAPAccount.strJoin;
              identityCount = identityCount + count;
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, ldapAccount + " Finished");
          oLDAPAccount = null;
        }
      }
      catch (Exception e)
      {
        // Unlike the neighbouring account blocks, a Template failure ends the run with -1.
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      /* ***************************************
       * Unix Adapter- No Identity
       * ***************************************/
      try
      {
        string unix = "Unix";
        const string UNXS = "Unix";
        Unix oUnix;
        // Its own case-insensitive table, shared only among the Unix systems of this block.
        Hashtable htMerge = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        status = 1;
        if (CALLABEXProperties.PropertyExists(UNXS + "Resource" + status))
        {
          oUnix = new Unix();
          AdapterPropertyValues strUnixProperties;
          strUnixProperties = new AdapterPropertyValues();
          strUnixProperties = oUnix.PropertyInit();
          while (CALLABEXProperties.PropertyExists(UNXS + "Resource" + status))
          {
            strUnixProperties = oUnix.PropertyLoad(stPFile, unix, strUnixProperties, status);
            if (strUnixProperties.stResource.Length > 0)
            {
              uniqueHt.Clear();
              Logger.log(1, unix + status + " " + strUnixProperties.stName);
              bDBMap = Adapters.CheckColumn(strUnixProperties, ref stAttributeList, bDBMap);
              count = oUnix.Extract(strUnixProperties, ref accountMergeTable, ref uniqueHt, ref identityHt, ref htMerge);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oUnix.strJoin;
              // AssembleGecos runs on accountMergeTable and then on identityMergeTable, each time
              // with the adapter's htStagingIndex after this system's extract. Each call returns
              // the number of rows it updated, which is logged at level 2.
              count = oUnix.AssembleGecos(accountMergeTable, oUnix.htStagingIndex);
              Logger.log(2, unix + status + " AssembleGecos Resource updated " + count + " rows");
              count = oUnix.AssembleGecos(identityMergeTable, oUnix.htStagingIndex);
              Logger.log(2, unix + status + " AssembleGecos Identity updated " + count + " rows");
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, unix + " Finished");
          oUnix = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
      }

      /* ***************************************
      * WindowsLocal Adapter- No Chains
      * ***************************************/
      try
      {
        string winLocal = "WindowsLocal";
        const string WINLCL = "WindowsLocal";
        WinLocal oWindowsLocal;
        status = 1;
        if (CALLABEXProperties.PropertyExists(WINLCL + "Resource" + status))
        {
          oWindowsLocal = new WinLocal();
          AdapterPropertyValues strWindowsLocalProperties;
          strWindowsLocalProperties = new AdapterPropertyValues();
          strWindowsLocalProperties = oWindowsLocal.PropertyInit();
          while (CALLABEXProperties.PropertyExists(WINLCL + "Resource" + status))
          {
            strWindowsLocalProperties = oWindowsLocal.PropertyLoad(stPFile, winLocal, strWindowsLocalProperties, status);
            if (strWindowsLocalProperties.stResource.Length > 0)
            {
              Logger.log(1, winLocal + status + " " + strWindowsLocalProperties.stName + "");
              bDBMap = Adapters.CheckColumn(strWindowsLocalProperties, ref stAttributeList, bDBMap);
              // uniqueHt is not cleared here, so every WindowsLocal system receives the entries
              // the Unix block left.
              count = oWindowsLocal.Extract(strWindowsLocalProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oWindowsLocal.strJoin;
            }
            else
            {
              Logger.log(1, "Warning: skipped system number " + status);
            }
            status++;
          }

          Logger.timer(1, winLocal + " Finished");
          oWindowsLocal = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
      }

      /* ***************************************
      * WindowsLocalWMI Adapter- No Chains
      * ***************************************/
      try
      {
        string WindowsLocalWMI = "WindowsLocalWMI";
        const string WINLCLWMI = "WindowsLocalWMI";
        WinLocalWMI oWindowsLocalWMI;
        status = 1;
        if (CALLABEXProperties.PropertyExists(WINLCLWMI + "Resource" + status))
        {
          oWindowsLocalWMI = new WinLocalWMI();
          AdapterPropertyValues strWindowsLocalWMIProperties;
          strWindowsLocalWMIProperties = new AdapterPropertyValues();
          strWindowsLocalWMIProperties = oWindowsLocalWMI.PropertyInit();
          while (CALLABEXProperties.PropertyExists(WINLCLWMI + "Resource" + status))
          {
            strWindowsLocalWMIProperties = oWindowsLocalWMI.PropertyLoad(stPFile, WindowsLocalWMI, strWindowsLocalWMIProperties, status);
            // A blank Resource is skipped silently here, since this block has no warning branch.
            if (strWindowsLocalWMIProperties.stResource.Length > 0)
            {
              uniqueHt.Clear();
              Logger.log(1, WindowsLocalWMI + status + " " + strWindowsLocalWMIProperties.stName + "");
              bDBMap = Adapters.CheckColumn(strWindowsLocalWMIProperties, ref stAttributeList, bDBMap);
              // This Extract takes only the properties and the account table.
              count = oWindowsLocalWMI.Extract(strWindowsLocalWMIProperties, ref accountMergeTable);
              Logger.log(1, "Extracted " + count + " Accounts");
              strJoin = oWindowsLocalWMI.strJoin;
            }
            status++;
          }
          Logger.timer(1, WindowsLocalWMI + " Finished");
          oWindowsLocalWMI = null;
        }
      }
      catch (Exception e)
      {
        // Logs the message and stack trace only, then continues.
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
      }

 
      /* ***************************************
      * WindowsLog Adapter Activity
      * ***************************************/
      try
      {
        string windowslog = "WindowsLog";
        const string WINLOG = "WindowsLog";
        WindowsLog oWindowsLog;
        status = 1;
        if (CALLABEXProperties.PropertyExists(WINLOG + "Resource" + status))
        {
          oWindowsLog = new WindowsLog();
          AdapterPropertyValues strWindowsLogProperties;
          strWindowsLogProperties = new AdapterPropertyValues();
          strWindowsLogProperties = oWindowsLog.PropertyInit();
          while (CALLABEXProperties.PropertyExists(WINLOG + "Resource" + status))
          {
            strWindowsLogProperties = oWindowsLog.PropertyLoad(stPFile, windowslog, strWindowsLogProperties, status);
            if (strWindowsLogProperties.stResource.Length > 0)
            {
              Logger.log(1, windowslog + status + " " + strWindowsLogProperties.stResource);
              uniqueHt.Clear();
              // Cleared before CheckColumn and Extract for each system that has a Resource value.
              bDBMap = Adapters.CheckColumn(strWindowsLogProperties, ref stAttributeList, bDBMap);
              // Rows are counted as events, not accounts; CopyIfNull below then carries them into
              // identityMergeTable.
              count = oWindowsLog.Extract(strWindowsLogProperties, ref accountMergeTable, ref uniqueHt, ref identityHt);
              Logger.log(1, "Extracted " + count + " Events");
              // Transfer events to Identity table
              Transforms.CopyIfNull(accountMergeTable, identityMergeTable, oWindowsLog.oSchema);

            }
            else
            {
              Logger.log(2, "Warning: skipped system number " + status);
            }
            status++;
          }
          Logger.timer(1, windowslog + " Finished");
          oWindowsLog = null;
        }
      }
      catch (Exception e)
      {
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
      }

      /* Final update of Managers to catch Accounts that need to be updated */
      Transforms.UpdateManager(identityMergeTable, identityManagers, identityManagersOf,
       strManagerName, strManagerNameAttribute,
       strManagerMail, strManagerMailAttribute, strDisplayName);

      /* ***************************************
      * Merge the account dataset into the
      * identity dataset
      * ***************************************/
      try
      {
        // DataTable.Merge matches incoming rows to existing ones by primary key when the table
        // defines one and otherwise adds them as new rows. By default it also adds any columns the
        // account table has that identityMergeTable lacks.
        identityMergeTable.Merge(accountMergeTable);
      }
      catch (Exception e)
      {
        // A failed merge is only logged; the report is then written from identityMergeTable as it
        // stood.
        Logger.log(1, "Error: DataTable merge failed: " + e.Message);       
      }


      /* ***************************************
        * Sort the main table and write the report
        * ***************************************/

      try
      {
        /*
         * Create the dataview and sort for file output
         */
        DataView dvAll = new DataView(identityMergeTable);

        // There's always an identity record
        if (dvAll.Count > 0)
        {
          // Sort is set only when some adapter left a join attribute. For example, strJoin
          // accountName gives the sort expression accountName ASC; with no join, the view keeps
          // table order.
          if (strJoin.Length > 0)
          {
            Logger.log(3, "ReportSort " + strJoin);
            dvAll.Sort = strJoin + " ASC";
          }
          else
          {
            Logger.log(3, "ReportSort join attribute modifier blank");
          }
          // The header comes from stAttributeList as the CheckColumn calls left it, joined by
          // stReportDelimiter. When the view is empty, neither header nor rows are written, so the
          // file gains nothing.
          Adapters.CSVHeader(stAttributeList, stReportDelimiter, outDataData);
          // Rows are written in the view's sorted order using the same column list and delimiter,
          // so each line lines up with the header.
          Adapters.CSVoutView(dvAll, stAttributeList, outDataData, stReportDelimiter);
        }
      }
      catch (Exception e)
      {
        // A failure while sorting or writing ends the run with -1 after logging.
        Logger.log(1, "Error: " + e.Message);
        Logger.log(2, e.StackTrace);
        Logger.log(2, e.ToString());
        Logger.close();
        Environment.Exit(-1);

      }

      // The logger closes first. Close then flushes the writer's buffered text and closes the
      // underlying file stream; until this call the report may not be fully written to disk.
      Logger.close();
      outDataData.Close();


    }
  }
}
