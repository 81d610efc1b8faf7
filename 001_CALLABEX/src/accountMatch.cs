/*
 * Reconciles an identity CSV against an account CSV, both named in a properties file, and writes
 * three reports plus a match log. Main reads the settings and opens the identity, account and
 * match report writers and the log. It then extracts both files into DataTables through the CSV
 * adapter and pairs identity columns with account columns from the MatchJoin setting. Identity
 * rows with exactly one identity and one account match become template lines, while unmatched,
 * duplicate or blank-key rows of either side go to their own report. Setup and extraction failures
 * exit with -1, but a failure in the matching passes is logged, the writers are closed and Main
 * returns.
 */
using System;
using System.Collections;
using System.IO;
using System.Data;

using CALLABEX;
namespace CALLABEX {
/// <summary>
/// All working state lives in Main's locals except the static property table below.
/// </summary>
class AccountMatch { 

  /// <summary>
  /// The setter replaces the whole shared table for every caller rather than merging entries.
  /// </summary>
  public static Hashtable HtProperties {
    get { return htProperties; }
    set { htProperties = value; }
  }
  static Hashtable htProperties = new Hashtable();
 /// <summary>
 /// Runs in a fixed order of phases: report setup, identity extract, account extract, join parsing,
 /// then the two matching passes. Each later phase reads tables and writers that the earlier phases
 /// filled.
 /// </summary>
 static void Main(String[] args) {
    int      rc;
    int      i;
    int      ilSelect;
    // Counts identities that produced a match line; it is the numerator of the final percentage.
    int      ilMatches = 0;
    // Set only when the identity resource is non-empty, so it stays 0 when identity extraction is
    // skipped.
    int      ilCount = 0;
    // Reused for the extract counts and then for the per-row account and identity select counts.
    int      htcTotal = 0;
    string   strIdentityDelimiter = ",";
    string   strAccountDelimiter = ",";
    string   strAccountReport = "";
    string   strIdentityReport = "";
    String   strMatchReport = "";
    String   strMatches;
    string   strTemp = "";
    string   strHeader = "";
    string   strHeader2 = "";
    string   strLine = "";
    string   strMatchJoin;
    string   strMatchL = "";
    string   strPropertyFile;
    string   strIdentityUnique ;
    String   strMatchTemplate;
    string   strUserQueryI;
    string   strUserQueryA;
    string   strJoinTest;
    int      ilSystem = 1;

    DataTable  dtblIdentity = new DataTable();
    DataTable  dtblAccount = new DataTable();
    // Keys compare case-insensitively. Both tables are passed by ref to both Extract calls, so the
    // account extract receives whatever the identity extract left in them.
    Hashtable  htUniqueI = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
    Hashtable  htNonUniqueI = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
    FileStream fsReport;
    StreamWriter swIReport = null;
    StreamWriter swAReport = null;
    StreamWriter swMReport = null;
    StreamWriter swMLog = null;
    // The sizes of these arrays limit nothing, because each is replaced by the result of a Split
    // below.
    string[]   strAJAttrs = new String[32];
    string[]   strIJAttrs = new String[32];
    string[]   strJoins = new String[16];
    string[]   strJoin =  new String[2];
    // Maps an identity column name to the account column name it must equal; filled from
    // MatchJoin.
    Hashtable  hJoins =  new Hashtable();


    // A missing argument exits with code 1, while the later failures exit with -1.
    if (args.Length < 1) {
      Console.WriteLine ("Usage: accountAnalyze  properties.file");
      System.Environment.Exit(1);
    }
    strPropertyFile = args[0];
// Init the logger
    string strLoggingType = CALLABEXProperties.PropertyValue (strPropertyFile, "LoggingType");
    string strLoggingLevel = CALLABEXProperties.PropertyValue (strPropertyFile, "LoggingLevel");
    rc = Logger.init (strLoggingType, strLoggingLevel, "info.txt", "debug.txt", args);
    Transaction.delimList[0] = ":";
    Logger.log(2, "accountMatch Version:1.4.3");
    Logger.log (2, "Adapters Version:    1.5.3");
    Logger.log (2, "Common Version:      1.3.0");
    Logger.log (2, "CLR version          " + Environment.Version);
    try {
   // setup the output reports
      strIdentityReport = CALLABEXProperties.PropertyValue (strPropertyFile, "identityReport");
      // The report is deleted and then created, so each run starts it with only the header line.
      if (System.IO.File.Exists(strIdentityReport)){
        System.IO.File.Delete(strIdentityReport);
      }
      FileStream fsIReport = new FileStream(strIdentityReport, FileMode.Create, FileAccess.Write);
      swIReport = new StreamWriter(fsIReport);
      strTemp = CALLABEXProperties.PropertyValue(strPropertyFile ,  "identityAttributes", "");
      // The comma list names the columns for both the header and the rows that CSVLineOut writes.
      // It is later passed by ref to CheckColumn together with the identity resource.
      strIJAttrs = strTemp.Split(',');
      strIdentityDelimiter = CALLABEXProperties.PropertyValue(strPropertyFile ,  "identityDelimiter", strIdentityDelimiter);
      Adapters.CSVHeader (strIJAttrs, strIdentityDelimiter, swIReport);

      strAccountReport = CALLABEXProperties.PropertyValue (strPropertyFile, "accountReport");
      if (System.IO.File.Exists(strAccountReport)){
        System.IO.File.Delete(strAccountReport);
      }
      FileStream fsAReport = new FileStream(strAccountReport, FileMode.Create, FileAccess.Write);
      swAReport = new StreamWriter(fsAReport);
      strTemp = CALLABEXProperties.PropertyValue(strPropertyFile , "accountAttributes","");
      strAJAttrs = strTemp.Split(',');
      strAccountDelimiter = CALLABEXProperties.PropertyValue(strPropertyFile , "accountDelimiter", strAccountDelimiter);
      Adapters.CSVHeader (strAJAttrs, strAccountDelimiter, swAReport);

      strMatchReport = CALLABEXProperties.PropertyValue(strPropertyFile , "matchReport");
      strMatchL = CALLABEXProperties.PropertyValue(strPropertyFile , "matchAppend");
      // Only the exact lowercase value "true" appends; any other value deletes the file and starts
      // it again.
      if (strMatchL.Equals("true")) {
        fsReport = new FileStream (strMatchReport, FileMode.Append, FileAccess.Write);
      } else { 
        if (System.IO.File.Exists(strMatchReport)){
          System.IO.File.Delete(strMatchReport);
        }
        fsReport = new FileStream (strMatchReport, FileMode.OpenOrCreate, FileAccess.Write);
      }
      swMReport = new StreamWriter(fsReport);
      // The variable is reused here for the log path, so later error messages that print it show
      // the log path.
      strMatchReport = CALLABEXProperties.PropertyValue(strPropertyFile, "matchLogFile");
      if (System.IO.File.Exists(strMatchReport)){
        System.IO.File.Delete(strMatchReport);
      }
      FileStream fsMLog = new FileStream (strMatchReport, FileMode.OpenOrCreate, FileAccess.Write);
      swMLog = new StreamWriter(fsMLog);
    } catch (Exception e) {  
      Console.WriteLine("Error: failed initialization " + strMatchReport + " " + e.Message);
      Logger.log(1, e.StackTrace);
      Logger.close();
      System.Environment.Exit(-1);
    }

    try {
    // extract Identities 
      ilSystem = 1;        
      CSV csv1=  new CALLABEX.CSV();
      AdapterPropertyValues objPV ;
      objPV = new CALLABEX.AdapterPropertyValues();
      objPV = csv1.PropertyInit();
      objPV = csv1.PropertyLoad(strPropertyFile , "CSVidentity", objPV, ilSystem);
      // An empty resource skips extraction, leaving the identity table empty and ilCount at 0.
      if (objPV.stResource.Length > 0) {
        // Runs before the input is read, so the process stops if the identity report path equals
        // the input path.
        FileCheck (strIdentityReport, objPV.stResource);
        Adapters.CheckColumn (objPV, ref strIJAttrs, true);
        string stCurrentDirectory = Directory.GetCurrentDirectory() + @"\";        
        strMatchJoin = objPV.stResource;       
        // A second character ':' (as in C:\ids.csv) or a leading \\ counts as absolute. Anything
        // else is prefixed with the current directory, so "in\ids.csv" run from C:\work becomes
        // C:\work\in\ids.csv.
        if (strMatchJoin.Substring(1,1) != ":" && strMatchJoin.Substring(0,2) != @"\\") {
          strMatchJoin = stCurrentDirectory + strMatchJoin; 
        }
        Logger.log(1, "CSVidentity " + ilSystem + " " + objPV.stResource);
        htcTotal = csv1.Extract(strMatchJoin, objPV, ref dtblIdentity, ref htUniqueI, ref htNonUniqueI);
        Logger.log(1, "Extracted " + htcTotal + " Identities");
        ilCount = htcTotal;
        // Names the identity column that log lines use to show which identity a message is about.
        strHeader = csv1.strDisplayName;
      }
      csv1 = null;
      Logger.timer(2, "Identity Extract Finished");
    } catch (Exception e) {  
      Logger.log(1, "Error: CSVidentity "  + e.Message);
      Logger.log(2, e.StackTrace);
      Logger.log(2, e.ToString());
      Logger.close();
      System.Environment.Exit(-1);
    }

    try {
      // extract Accounts
      ilSystem = 1;        
      CSV csv2=  new CALLABEX.CSV();
      AdapterPropertyValues objPV ;
      objPV = new CALLABEX.AdapterPropertyValues();
      objPV = csv2.PropertyInit();
      objPV.stLoadMode = "";
      objPV = csv2.PropertyLoad(strPropertyFile , "CSV", objPV, ilSystem);
      if (objPV.stResource.Length > 0) {
        FileCheck(strAccountReport, objPV.stResource);
        Adapters.CheckColumn (objPV, ref strAJAttrs, true);
        string stCurrentDirectory = Directory.GetCurrentDirectory() + @"\";        
        strMatchJoin = objPV.stResource;       
        if (strMatchJoin.Substring(1,1) != ":" && strMatchJoin.Substring(0,2) != @"\\") {
          strMatchJoin = stCurrentDirectory + strMatchJoin; 
        }
        Logger.log(1, "CSV" + ilSystem + " " + strMatchJoin);
        htcTotal = csv2.Extract(strMatchJoin, objPV, ref dtblAccount, ref htUniqueI, ref htNonUniqueI);
        Logger.log(1, "Extracted " + htcTotal + " Accounts");
        // Names the account column that the matching log lines print for accounts.
        strHeader2 = csv2.strDisplayName;
      } else {
        Logger.log(2, "Warning: skipped system number "  + ilSystem );
      }      
      csv2 = null;
      Logger.timer(2, "Account Extract Finished");
    } catch (Exception e) {      
      Logger.log(1, "Error: CSV " + e.Message);
      Logger.log(2, e.ToString());
      Logger.close();
      System.Environment.Exit(-1);
    }

// setup the join hashtable
    try {
      strMatchJoin = CALLABEXProperties.PropertyValue(args[0], "MatchJoin");
      Logger.log(3, "Join: " + strMatchJoin);
      swMLog.WriteLine("Join: " + strMatchJoin);
      // The expected form is comma-separated identityColumn:accountColumn pairs with spaces
      // stripped. For example, "EmpID : EmployeeNumber, Mail:mail" yields EmpID->EmployeeNumber
      // and Mail->mail. A pair without exactly one colon exits, and a repeated identity column
      // makes Add throw into the catch below, which also exits.
      strJoins = strMatchJoin.Split(',');
      for (int j = 0; j < strJoins.GetLength(0); j++) {
       strJoin = strJoins[j].Split(':');
       if (strJoin.GetLength(0) == 2) {
         Logger.log(3, "Join " + j + " " + strJoin[0].Replace(" ","") + "->" + strJoin[1].Replace(" ",""));
         swMLog.WriteLine("Join " + j + " " + strJoin[0].Replace(" ","") + "->" + strJoin[1].Replace(" ",""));
         hJoins.Add (strJoin[0].Replace(" ",""), strJoin[1].Replace(" ",""));
       } else {
         Console.WriteLine("Error: Join property has no : " + strMatchJoin);
         Logger.close();
         System.Environment.Exit(-1);
       }
      }        
    } catch (Exception e) {  
      Console.WriteLine("Error: failed initialization " + strMatchReport + " " + e.Message);
      Logger.log(1, e.StackTrace);
      Logger.close();
      System.Environment.Exit(-1);
    }
    try {
      strMatchTemplate = CALLABEXProperties.PropertyValue(strPropertyFile , "matchTemplate");
      // Names the identity column whose value replaces %IdentityUnique% in the template; it
      // defaults to empty.
      strIdentityUnique = CALLABEXProperties.PropertyValue(strPropertyFile , "identityUnique", "");
// Read each Identity row in table
      foreach(DataRow drow in dtblIdentity.Rows) {       
// Build a join  query for Identity using the join columns
        strUserQueryI="";
        strUserQueryA="";
        strJoinTest="";
        // Hashtable enumeration order is not insertion order, but the clauses are ANDed, so the
        // order does not change what Select returns.
        foreach (DictionaryEntry de in hJoins) {   
          // Both queries use this identity row's values: the first against identity column names,
          // the second against the paired account column names. Single quotes are doubled so a
          // value like O'Brien stays a valid Select literal.
          strUserQueryI += de.Key + "='" + drow[de.Key.ToString()].ToString().Replace("'","''") + "' AND ";        
          strUserQueryA += de.Value + "='" + drow[de.Key.ToString()].ToString().Replace("'","''") + "' AND ";
          // The concatenated values are empty only when every join value is empty, which triggers
          // the blank-join branch below.
          strJoinTest +=  drow[de.Key.ToString()];
        }
        if (strJoinTest.Equals("")) {
          Logger.log(3, "Blank join for Identity " + drow[strHeader]);
          swMLog.WriteLine("Blank join for Identity " + drow[strHeader]);
          strLine = "";
          // Writes every column of the identity table in table order and wraps any value
          // containing the delimiter in double quotes.
          for (i = 0; i < dtblIdentity.Columns.Count; i++) {
            if (drow[i].ToString().Contains(strIdentityDelimiter)) {
              strLine = strLine + "\"" + drow[i] + "\"" + strIdentityDelimiter;    
            } else {
              strLine = strLine + drow[i] + strIdentityDelimiter;
            }
          }
          // Removes one character, which is the trailing delimiter when it is a single character
          // such as the default comma.
          strLine = strLine.Substring (0, strLine.Length - 1);
          swIReport.WriteLine(strLine);
          continue;
        } 
        // Strips the trailing " AND " (5 characters), so "EmpID='42' AND " becomes "EmpID='42'".
        strUserQueryI = strUserQueryI.Substring (0, strUserQueryI.Length - 5);              
        strUserQueryA = strUserQueryA.Substring (0, strUserQueryA.Length - 5);              
        Logger.log(5, "Identity Query " + strUserQueryI);
        Logger.log(5, "Account Query " + strUserQueryA);
// Look for Identity entry in the Identity table
        DataRow[] rSelect = dtblIdentity.Select(strUserQueryI);                  
        ilSelect = rSelect.GetLength(0);
        Logger.log(5, "Number of Identities =" + ilSelect);
        if (ilSelect == 0) {
          Logger.log(3, "Error: Cannot find Identity entry " + strUserQueryI);
          swMLog.WriteLine("Error: Cannot find Identity entry " + strUserQueryI);
        } else if (ilSelect == 1) { 
// Look for a matching Account entry in the account table
            Logger.log(3, "Found " + strUserQueryA);
            DataRow[] rMatch = dtblAccount.Select(strUserQueryA);
            htcTotal = rMatch.GetLength(0);
            if (htcTotal == 0) { 
              swMLog.WriteLine("Cannot find Account entry " + strUserQueryA + " for Identity " + drow[strHeader]);
              Adapters.CSVLineOut (strIJAttrs, swIReport, strIdentityDelimiter, drow);
            } else if (htcTotal == 1){
              swMLog.WriteLine("Join. Exactly one match for Account entry " + strUserQueryA + " for Identity " + strUserQueryI + " " + Convert.ToString(drow[strHeader])  + "->" + Convert.ToString(rMatch[0][strHeader2]));
              strMatches = "";
              strTemp = "";
              // The identity placeholder is filled first from the identityUnique column. The
              // template copy kept in strMatches is then scanned for the account placeholders that
              // remain.
              if (strMatchTemplate.Contains("%IdentityUnique%")) {
                if (dtblIdentity.Columns.Contains(strIdentityUnique)) {
                  strMatches =  strMatchTemplate.Replace("%IdentityUnique%", Convert.ToString(drow[strIdentityUnique]));
                  strTemp =  strMatchTemplate.Replace("%IdentityUnique%", Convert.ToString(drow[strIdentityUnique]));
                } else {
                  Logger.log(1, "Error MatchTemplate attribute " + strIdentityUnique + " not in Identity Metaverse");
                  CloseReports(swIReport, swAReport, swMReport, swMLog);
                  Logger.close();
                  System.Environment.Exit(-1);
                }
              }
              // Each pass cuts past an opening %, reads the name up to the closing %, replaces it
              // in strTemp from the account row, and cuts past the closing %. For example,
              // "42,%sAMAccountName%" with account value jdoe turns strTemp into "42,jdoe" and
              // leaves strMatches empty, which ends the loop.
              while (strMatches.Contains("%")) {
                strMatches = strMatches.Substring(strMatches.IndexOf("%")+1);
                String strMatchToken = strMatches.Substring(0, strMatches.IndexOf("%"));
                 // A placeholder naming a column the account table lacks stops the whole run after
                 // closing the writers.
                 if (dtblAccount.Columns.Contains(strMatchToken)) {
                    strTemp =  strTemp.Replace("%" + strMatchToken + "%", Convert.ToString(rMatch[0][strMatchToken]));                
                    strMatches = strMatches.Substring(strMatches.IndexOf("%")+1);
                  } else {
                    Logger.log(1, "Error MatchTemplate attribute " + strMatchToken + " not in account Metaverse");
                    CloseReports(swIReport, swAReport, swMReport, swMLog);
                    Logger.close();
                    System.Environment.Exit(-1);
                  }               
              }
              swMReport.WriteLine(strTemp);
              ilMatches ++;
            } else {
              // Several accounts share the identity's key, so the identity is reported instead of
              // matched.
              swMLog.WriteLine("Duplicate Account " + strUserQueryA + " for Identity " + Convert.ToString(drow[strHeader]));
              Adapters.CSVLineOut (strIJAttrs, swIReport, strIdentityDelimiter, drow);
            }
        } else {
          // Several identities share the key; each of them lands here in turn and is written to
          // the identity report.
          swMLog.WriteLine("Duplicate Identity " + strUserQueryI + " for Identity " + Convert.ToString(drow[strHeader]));
          Adapters.CSVLineOut (strIJAttrs, swIReport, strIdentityDelimiter, drow);
        }
      }
      
      // The second pass works from the account side and reports accounts that lack exactly one
      // partner identity. An account paired with one identity is skipped, so it is not reported
      // again.
      foreach(DataRow drow in dtblAccount.Rows) {       
        // Build a join  query for Identity using the join columns
        strUserQueryI="";
        strUserQueryA="";
        strJoinTest="";
        foreach (DictionaryEntry de in hJoins) {   
          // Both queries here take their values from the account row's account columns, the
          // reverse of the first pass.
          strUserQueryI = strUserQueryI + de.Key + @"='" +  drow[((string)de.Value).ToString()].ToString().Replace("'","''") + "' AND ";        
          strUserQueryA = strUserQueryA + de.Value + @"='" +  drow[((string)de.Value).ToString()].ToString().Replace("'","''") + "' AND ";
          strJoinTest +=  drow[((string)de.Value).ToString()];
        }

        if (strJoinTest.Equals("")) {
          swMLog.WriteLine("Blank join for Account " + Convert.ToString(drow[strHeader2]));
          // Accounts whose join values are all empty go straight to the account report.
          Adapters.CSVLineOut (strAJAttrs, swAReport, strAccountDelimiter, drow);

        } else {
          strUserQueryI = strUserQueryI.Substring (0, strUserQueryI.Length - 5);              
          strUserQueryA = strUserQueryA.Substring (0, strUserQueryA.Length - 5);              
          Logger.log(5, "Select Identity " + strUserQueryI);
          Logger.log(5, "Select Account " + strUserQueryA);
          DataRow[] rMatch = dtblAccount.Select(strUserQueryA);
          ilSelect = rMatch.GetLength(0);
          if (ilSelect == 0) {
            swAReport.WriteLine("Error: Cannot find Account entry" + rMatch[0] + " in Account");
            CloseReports(swIReport, swAReport, swMReport, swMLog);
            Environment.Exit(-1);
          } else if (ilSelect == 1) {  
            // Looks for identities carrying this account's key under the identity column names.
            DataRow[] rSelect = dtblIdentity.Select(strUserQueryI);                  
            htcTotal = rSelect.GetLength(0);
            if (htcTotal == 0)  {
              swMLog.WriteLine("Cannot find Identity entry " + strUserQueryA + " for Account " + Convert.ToString(drow[strHeader2]));
              Adapters.CSVLineOut (strAJAttrs, swAReport, strAccountDelimiter, drow);
            } else {
              // Exactly one identity means the pair already produced a match line in the first
              // pass, so nothing is written.
              if (htcTotal == 1) {
               continue;
              } else {
                // Several identities share this account's key, so the account is reported as
                // unresolved.
                Adapters.CSVLineOut (strAJAttrs, swAReport, strAccountDelimiter, drow);
              }
            }
          } else {
            // Every account in a duplicated key group reaches this branch, so a key held by two
            // accounts writes both rows.
            swMLog.WriteLine("Duplicate Account " + strUserQueryA + " for Account " + Convert.ToString(drow[strHeader2]));
            Adapters.CSVLineOut (strAJAttrs, swAReport, strAccountDelimiter, drow);
          }
        }
      }
      
      // An empty account table writes the error line into the account report instead of the
      // percentage.
      if( dtblAccount.Rows.Count == 0) {
         swAReport.WriteLine("Error: zero rows in account table");
      } else {
          // The percentage uses integer division of matches by the extracted identity count, so 7
          // matches of 30 identities prints 23%. This runs only when the account table has rows,
          // but ilCount stays zero when the identity resource is empty, and the percentage then
          // shows as 0.
          Console.WriteLine(Convert.ToString(ilMatches) + " matches. = " + Convert.ToString(ilCount == 0 ? 0 : ilMatches*100 / ilCount) + "% of Identities");
          swMLog.WriteLine(Convert.ToString(ilMatches) + " matches. = " + Convert.ToString(ilCount == 0 ? 0 : ilMatches*100 / ilCount) + "% of Identities");
      }     
      // The writers are closed here, and also on the error and early-exit paths of this block.
      CloseReports(swIReport, swAReport, swMReport, swMLog);
    } catch (Exception e) {  
      // No Exit call follows, so after logging and closing, Main returns normally.
      Logger.log(1, "Error: failed reading table "  + e.Message);
      CloseReports(swIReport, swAReport, swMReport, swMLog);
      Logger.log(2, e.StackTrace);
      Logger.close();
    }
  }

  /// <summary>
  /// Null entries are skipped, so this can run on paths where only some writers were opened.
  /// Closing each StreamWriter also flushes its buffered lines to disk.
  /// </summary>
  private static void CloseReports(params StreamWriter[] writers) {
    foreach (StreamWriter sw in writers) {
      if (sw != null) {
        sw.Close();
      }
    }
  }

  /// <summary>
  /// Compares the two path strings ordinally, ignoring case, before any current-directory prefix is
  /// added. So "Out.csv" against "out.csv" exits, but a relative and an absolute name for the same
  /// file are not treated as equal.
  /// </summary>
  private static void FileCheck(string strFile1, string strFile2) {
    if (strFile1.Equals(strFile2, StringComparison.OrdinalIgnoreCase)) {
      Console.WriteLine("Error: Output file " + strFile1 + " overwrites input file " + strFile2);
      Environment.Exit(-1);
    }
  }
}
}
