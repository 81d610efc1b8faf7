/*
 * Keeps a dated, delimited action file of account Create, Update and Delete lines that result from
 * comparing an identity table with a resource table, and reads those actions back per resource.
 * Init must run after Delims: it first collects future-dated lines from the previous action file
 * into htDeferred, then truncates that file and opens a timestamped archive copy. The Check
 * methods compare rows by the schema join attribute and pass each action to Write, which prefixes
 * a date, writes the line to both files and extends a chained MD5 value kept in strHash.
 * CloseActionFile appends an Ends line carrying that value, and GetActions recomputes the chain
 * while reading, rejecting the file on mismatch and returning an empty list when a per-type
 * maximum is exceeded. All state is static and shared, so calls are expected in that order within
 * one run.
 */
using System;
using System.Collections;
using System.Data;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;

namespace CALLABEX
{
    public class Transaction
    {
        /// <summary>
        /// Every failure the methods below report is raised as this type, carrying a short method
        /// label, after the details have gone to Logger.
        /// </summary>
        class CustomException : Exception
        {
            public CustomException(string message) : base(message)
            {}
        }
        // attributes
        public static string strVersion = "1.5.4";
        /// <summary>
        /// Writer for the current action file; Init opens it truncating, Reread closes it and
        /// Rewrite reopens it in append mode, and Write throws while it is null.
        /// </summary>
        public static TextWriter twActionFile;     // write
        /// <summary>
        /// Writer for the timestamped copy in the Archive directory, which receives every line
        /// Write and CloseActionFile send to the action file.
        /// </summary>
        public static TextWriter twWriteArchive;   // write
        /// <summary>
        /// Opened in append mode by Audit on first use and closed by CloseActionFileHistory.
        /// </summary>
        public static TextWriter twActionHistory;  // Write
        /// <summary>
        /// Reader shared by Deferred and GetActions; each call replaces it with a reader over the
        /// action file.
        /// </summary>
        public static StreamReader sr;             // read
        /// <summary>
        /// Path used by GetActions and Rewrite; Init sets it, so GetActions cannot run before Init.
        /// </summary>
        public static string strActionFile = null;
        public static string strActionHistory = null;
        /// <summary>
        /// Short date string of the current culture (format "d"), prefixed to lines Write sends
        /// without an explicit date; DateTime.Parse reads it back in GetActions and Deferred.
        /// </summary>
        public static string strToday;
        /// <summary>
        /// Running chain value: each Write sets it to GetHash(line, previous value), and
        /// CloseActionFile writes it on the Ends line.
        /// </summary>
        public static string strHash = "";
        /// <summary>
        /// Each delimiter sits in a one-element array because string.Split takes an array of
        /// separators; Delims fills element 0 before any line is split or built.
        /// </summary>
        public static string[] delim1 = new string[1];
        public static string[] delim2 = new string[1];
        /// <summary>
        /// Separator inside multi-valued attributes such as group lists, as used by DeltaValue,
        /// SortList and FilterListFromTable callers.
        /// </summary>
        public static string[] delimList = new string[1];
        /// <summary>
        /// Maps an action without its leading date to the date it carried in the previous action
        /// file, so a re-issued deferred action keeps that date instead of a new one.
        /// </summary>
        public static Hashtable htDeferred = new Hashtable();

        /// <summary>
        /// True when the current Windows identity belongs to the built-in Administrators role.
        /// </summary>
        public static bool AdminRole()
        {
            WindowsIdentity oWindowsIdentity = WindowsIdentity.GetCurrent();
            WindowsPrincipal oWindowsPrincipal = new WindowsPrincipal(oWindowsIdentity);
            return oWindowsPrincipal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        /// <summary>
        /// Each line of a multi-line message gets its own entry with the same timestamp; an empty
        /// history path turns auditing off.
        /// </summary>
        public static void Audit(string sMessage)
        {
            DateTime dtNow = DateTime.Now;
            String[] sMessages = sMessage.Split('\n');

            if (strActionHistory.Length == 0) { return; }

            // Opened lazily and in append mode so the history accumulates across runs.
            if (twActionHistory is null) { twActionHistory = new System.IO.StreamWriter(strActionHistory, true); }
            for (int i = 0; i < sMessages.Length; i++)
            {
                twActionHistory.WriteLine(dtNow + " " + sMessages[i]);
            }
        }

        /// <summary>
        /// Reads the three delimiters from the property file, falling back to "|", ";" and ":";
        /// always returns 0.
        /// </summary>
        public static int Delims(string strPropertyFile)
        {
            // caller deals with errors and return code

            string sReturn = CALLABEXProperties.PropertyValue(strPropertyFile, "ActionFileDelim1", "|");
            delim1[0] = sReturn;
            sReturn = CALLABEXProperties.PropertyValue(strPropertyFile, "ActionFileDelim2", ";");
            delim2[0] = sReturn;
            sReturn = CALLABEXProperties.PropertyValue(strPropertyFile, "ActionFileDelimList", ":");
            delimList[0] = sReturn;
            return 0;
        }

        /// <summary>
        /// Scans the previous action file before Init truncates it and records every action dated
        /// after today in htDeferred; a missing or unreadable file is only a warning and yields 0.
        /// </summary>
        public static int Deferred(string strActionFile)
        {
            int iReturn = 0;
            string sDate, strLine;
            string sToday;

            DateTime curDate = DateTime.Now;
            // Round-tripping through the short date string drops the time of day, so comparisons
            // are date against date.
            sToday = curDate.ToString("d");
            curDate = DateTime.Parse(sToday);
            Stream s;
            try
            {
                s = File.OpenRead(strActionFile);
                sr = new StreamReader(s);
            }
            catch (Exception)
            {
                Logger.log(1, "Warning: Transction Deferred. Cannot read " + strActionFile);
                return 0;
            }
            try
            {
                while ((strLine = sr.ReadLine()) != null)
                {
                    string[] sParts = strLine.Split(delim1, StringSplitOptions.None);
                    // Here a short line is logged and skipped, whereas GetActions treats the same
                    // case as fatal.
                    if (sParts.Length < 3)
                    {
                        Logger.log(1, "Error: Transaction Deferred " + strActionFile + " has bad line");
                        Logger.log(1, strLine);
                        continue;
                    }
                    // The Ends line carries the chain value, not an action, and has no date.
                    if (sParts[1].Equals("Ends")) { continue; }
                    if (!strLine.Contains(delim1[0]))
                    {
                        Logger.log(1, "Error: Transaction Deferred corrupt ActionFile does not contain " + delim1[0]);
                        throw new CustomException("Transaction Deferred");
                    }
                    // Example with default delimiters:
                    // "05/01/2030|AD;jdoe|Update|memberAdd=g1|memberDel=g1" yields the date
                    // "05/01/2030", and the key stored is everything after the first "|".
                    sDate = GetDate(strLine);
                    DateTime sLineDate = DateTime.Parse(sDate);


                    // if date is beyond today, save it for writing later
                    if (sLineDate > curDate)
                    {
                        string sAction = strLine.Substring(strLine.IndexOf(delim1[0]) + 1);
                        // Hashtable.Add throws on a repeated key, so two identical future-dated
                        // actions in the file end in the catch below and a CustomException.
                        htDeferred.Add(sAction, sDate);
                    }
                }
                sr.Close();
                s.Close();
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: Transaction Deferred. Read of " + strActionFile + " " + e.Message);
                Logger.log(1, e.StackTrace);
                throw new CustomException("Transaction Deferred");
            }
            return iReturn;

        }
        /// <summary>
        /// Returns the tokens of sList1 missing from sList2, in sList1 order, joined by delimList.
        /// Example with ":": sList1 "a:b:c" and sList2 "b" give "a:c".
        /// </summary>
        public static string DeltaValue(string sList1, string sList2, string delimList)
        {
            // return a list of values from Sytax1 that did not occur in Syntax2
            string strDelta = "";
            string token;
            string sList1Copy;

            // Appending one delimiter lets every token, including the last, be cut off at the next
            // delimiter occurrence.
            sList1Copy = sList1 + delimList;
            while (sList1Copy.Length > 0)
            {
                token = sList1Copy.Substring(0, sList1Copy.IndexOf(delimList));
                sList1Copy = sList1Copy.Substring(sList1Copy.IndexOf(delimList) + delimList.Length);
                // Wrapping both the token and sList2 in delimiters makes this a whole-token test,
                // so "b" does not match inside "ab".
                if (!(delimList + sList2 + delimList).Contains(delimList + token + delimList))
                {
                    // This value was not in the last sychronisation. It must be new 
                    strDelta = strDelta + token + delimList;
                }

            }
            if (strDelta.Length > 0)
            {
                // Drops the delimiter left after the last kept token.
                strDelta = strDelta.Substring(0, strDelta.Length - delimList.Length);
                Logger.log(5, "Transaction DeltaValue List1=" + sList1 + " List2= " + sList2 + " Delta= " + strDelta);
            }
            return strDelta;
        }
        /// <summary>
        /// Builds a readable summary of the pending actions for one resource; an empty
        /// stEmailChanges returns "" without touching any file.
        /// </summary>
        public static string GetChangeMessage(string sActionFile, string stResourceName, string stSchemaFile, string stEmailChanges)
        {
            string retMessage = "";
            Hashtable htMsgAttributes = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            Hashtable htDefaultAttributes = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            string delimList = Transaction.delimList[0];

            if (stEmailChanges.Length == 0) { return ""; }

            Schema s1 = new Schema();
            // A negative return from ReadSchema means the schema could not be read and stops the
            // summary.
            int iRet = s1.ReadSchema(stSchemaFile, "", htMsgAttributes, htDefaultAttributes);
            if (iRet < 0) { throw new CustomException("Transaction GetChangeMessage"); }


            Logger.log(2, "Transaction GetChangeMessage " + stResourceName + " to " + stEmailChanges);
            // Closing the writer puts every line written so far on disk before GetActions opens
            // the same file for reading.
            Reread();
            retMessage = GetChangeMessageDetail(stResourceName);
            // Reopens the action file in append mode, so later Write calls continue after the
            // lines already written.
            Rewrite(sActionFile);

            // Presents multi-valued lists with ":" whatever list delimiter is configured.
            retMessage = retMessage.Replace(Transaction.delimList[0], ":");
            return retMessage;
        }

        /// <summary>
        /// Formats each action returned for the resource as a heading line, followed for Create and
        /// Update by one "object =&gt; attribute=value" line per attribute and a blank line.
        /// </summary>
        private static String GetChangeMessageDetail(string stResourceName)
        {
            // The maxima are placeholders: GetActions is called with bTripWire false, so they are
            // parsed but never compared.
            AdapterPropertyValues stProperties = default(AdapterPropertyValues);
            stProperties.stMaxCreate = "1";
            stProperties.stMaxDelete = "1";
            stProperties.stMaxDisable = "1";
            stProperties.stMaxUpdate = "1";
            string message = "";

            ArrayList arrAction = GetActions(stResourceName, stProperties, false);
            Logger.log(3, "Transaction GetChangeDetail actions number " + arrAction.Count);
            for (int i = 0; i < arrAction.Count; i++)
            {
                string sObjectName = GetObjectName(arrAction[i].ToString());
                String[] stParts = arrAction[i].ToString().Split(delim1, StringSplitOptions.None);
                string sType = stParts[2].ToString();
                Logger.log(3, "Transaction GetChangeDetail Action " + arrAction[i] + " " + sType);
                if (sType.Equals("Delete"))
                {
                    Logger.log(3, "Transaction GetChangeDetail " + stResourceName + " Delete " + sObjectName);
                    message = message + stResourceName + " Delete " + sObjectName + "\n";
                }
                else
                {
                    string sAttributes = "";
                    if (sType.Equals("Create"))
                    {
                        // A Create line holds its attributes in the fourth field; an Update line
                        // holds old values in the fourth and new values in the fifth, and only the
                        // new ones are listed.
                        sAttributes = stParts[3];
                    }
                    else
                    {
                        sAttributes = stParts[4];
                    }
                    Logger.log(3, "Transaction GetChangeDetail " + stResourceName + " " + sType + " " + sObjectName);
                    message = message + stResourceName + " " + sType + " " + sObjectName + "\n";
                    if (!sAttributes.Equals(""))
                    {
                        String[] stAttribute = sAttributes.Split(delim2, StringSplitOptions.None);
                        for (int j = 0; j < stAttribute.Length; j++)
                        {
                            // Splits at the first "=", so a value may itself contain "=". Example:
                            // "mail=a=b" gives attribute "mail" and value "a=b".
                            string att = stAttribute[j].Substring(0, stAttribute[j].IndexOf('='));
                            string val = stAttribute[j].Substring(stAttribute[j].IndexOf('=') + 1);
                            Logger.log(3, "Transaction GetChangeDetail " + sObjectName + " => " + att + "=" + val);
                            message = message + sObjectName + " => " + att + "=" + val + "\n";
                        }
                        message += "\n";
                    }
                }
            }
            return message;
        }
        /// <summary>
        /// Reads strActionFile and returns the lines for sResourceName dated today or earlier.
        /// Reaching the Ends line verifies the chain value and, when bTripWire is set, returns an
        /// empty list if any per-type count exceeds its maximum.
        /// </summary>
        public static System.Collections.ArrayList GetActions(string sResourceName, AdapterPropertyValues stProperties, bool bTripWire)
        {
            string sLine = "";
            string sDate;
            string sCheckHash = "";
            string sMaxCreate = stProperties.stMaxCreate;
            string sMaxDelete = stProperties.stMaxDelete;
            string sMaxDisable = stProperties.stMaxDisable;
            string sMaxUpdate = stProperties.stMaxUpdate;
            int iMaxCreate; int iMaxDelete; int iMaxDisable; int iMaxUpdate;
            int iCreate = 0, iDisable = 0, iDelete = 0, iUpdate = 0;

            ArrayList arrReturn = new ArrayList();

            // Sets the shared strToday as a side effect, using the same short format that Write
            // prefixes, so DateTime.Parse can read the dates back.
            strToday = DateTime.Now.ToString("d");

            DateTime curDate = DateTime.Parse(strToday);
            Stream s;

            try
            {
                Logger.log(3, "Transaction GetActions " + strActionFile + " for " + sResourceName);
                s = File.OpenRead(strActionFile);
                sr = new StreamReader(s);
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction GetActions Read of " + strActionFile + " init  " + e1.Message);
                Logger.log(1, e1.StackTrace);
                throw new CustomException("Transaction GetActions");
            }
            try
            {
                // The maxima arrive as strings from properties; a non-numeric one stops the read.
                iMaxCreate = System.Convert.ToInt32(sMaxCreate);
                iMaxDisable = System.Convert.ToInt32(sMaxDisable);
                iMaxDelete = System.Convert.ToInt32(sMaxDelete);
                iMaxUpdate = System.Convert.ToInt32(sMaxUpdate);
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction GetActions Non numeric tripwire property. " + e1.Message);
                throw new CustomException("Transaction GetActions");
            }
            try
            {
                // The chain is rebuilt from the file's own lines, starting empty just as Write's
                // chain does after Init; the shared strHash is overwritten with the result.
                strHash = "";
                while ((sLine = sr.ReadLine()) != null)
                {
                    string[] sParts = sLine.Split(delim1, StringSplitOptions.None);
                    if (sParts.Length < 3)
                    {
                        Logger.log(1, "Error: Transaction GetActions check " + strActionFile + " has blank line or bad delim");
                        Logger.log(1, sLine);
                        Logger.log(1, "Error: Transaction GetActions delim1 = " + delim1[0]);
                        throw new CustomException("Transaction GetActions");
                    }
                    if (sParts[1].Equals("Ends"))
                    {
                        // The Ends line is "|Ends|value", so the value is the third field and the
                        // first is empty.
                        sCheckHash = sParts[2];
                        if (sCheckHash.Equals(strHash)) { } else
                        {
                            Logger.log(1, "Error: Transaction GetActions " + strActionFile + " has been tampered with " + sCheckHash);
                            throw new CustomException("Transaction GetActions");
                        }
                        // The counts compared here cover only lines read before the Ends line,
                        // which CloseActionFile writes last.
                        if ((iCreate > iMaxCreate) & (bTripWire))
                        {
                            Logger.log(1, "Error: Transaction GetActions " + strActionFile + " has " + iCreate + " Account Creates. Greater than property maximumcreates " + iMaxCreate);
                            return new ArrayList();
                        }
                        if ((iDisable > iMaxDisable) & (bTripWire))
                        {
                            Logger.log(1, "Error: Transaction GetActions " + strActionFile + " has " + iDisable + " Account Disables. Greater than property maximumdisables " + iMaxDisable);
                            return new ArrayList();
                        }
                        if ((iDelete > iMaxDelete) & (bTripWire))
                        {
                            Logger.log(1, "Error: Transaction GetActions " + strActionFile + " has " + iDelete + " Account Deletes. Greater than property maximumdeletes " + iMaxDelete);
                            return new ArrayList();
                        }
                        if ((iUpdate > iMaxUpdate) & (bTripWire))
                        {
                            Logger.log(1, "Error: Transaction GetActions " + strActionFile + " has " + iUpdate + " Account Updates. Greater than property maximumupdates " + iMaxUpdate);
                            return new ArrayList();
                        }
                        continue;
                    }
                    // Every action line enters the chain, including lines for other resources and
                    // future dates, because Write hashed every line it wrote.
                    strHash = GetHash(sLine, strHash);
                    sDate = sLine.Substring(0, sLine.IndexOf(delim1[0]));
                    DateTime actDate = DateTime.Parse(sDate);
                    // Future-dated lines stay in the file for a later run and are not returned.
                    if (actDate <= curDate)
                    {
                        // identify the resource name in this line. This is tricky because of multiple authoratative sources per resource, e.g. AD, and Exchange
                        String[] stParts = sLine.Split(delim1, StringSplitOptions.None);
                        // The second field is "resource;object"; only the part before the first
                        // delim2 is compared with sResourceName.
                        String[] stResource = stParts[1].Split(delim2, StringSplitOptions.None);
                        if (stResource[0].Equals(sResourceName))
                        {
                            Logger.log(3, "Transaction GetActions Resource name " + sResourceName + " line " +
                                stParts[1] + " " + stParts[2] + " " + stResource[0]);
                            arrReturn.Add(sLine);
                            if (stParts[2].Equals("Update"))
                            {
                                // An Update whose old values contain "active=y" and new values
                                // "active=n", or the reverse, counts as a disable rather than an
                                // update; the test is on lowercased text.
                                if ((stParts[3].ToLower().Contains("active=y") && (stParts[4].ToLower().Contains("active=n"))))
                                {
                                    iDisable++;
                                }
                                else
                                if ((stParts[3].ToLower().Contains("active=n") && (stParts[4].ToLower().Contains("active=y"))))
                                {
                                    iDisable++;
                                }
                                else{
                                    iUpdate++;
                                }
                            }
                            else
                                if (stParts[2].Equals("Delete"))
                            {
                                iDelete++;
                            }
                            else
                                if (stParts[2].Equals("Create"))
                            {
                                iCreate++;
                            }
                        }
                    }
                }
            }
            catch (Exception e2)
            {
                Logger.log(1, "Error: Transaction GetActions error  " + e2.Message);
                Logger.log(2, "Error: " + sLine);
                Logger.log(2, e2.StackTrace);
                throw new CustomException("Transaction GetActions");
            }

            s.Close();
            sr.Close();
            Logger.log(2, "Transaction GetActions tripwire. Numb creates " + iCreate + " Max creates " + iMaxCreate);
            Logger.log(2, "Transaction GetActions tripwire. Numb updates " + iUpdate + " Max updates " + iMaxUpdate);
            Logger.log(2, "Transaction GetActions tripwire. Numb disables " + iDisable + " Max disables " + iMaxDisable);
            Logger.log(2, "Transaction GetActions tripwire. Numb deletes " + iDelete + " Max deletes " + iMaxDelete);
            Logger.log(2, "Transaction GetActions number of Actions " + arrReturn.Count);
            return arrReturn;
        }

        /// <summary>
        /// Returns the first field of an action line, the date.
        /// </summary>
        public static string GetDate(string sAction)
        {
            string[] sParts = new string[6];
            string sReturn;
            try
            {
                sParts = sAction.ToString().Split(delim1, StringSplitOptions.None);
                sReturn = sParts[0];
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction getDate Action Line malformed " + sAction);
                Logger.log(2, e1.Message);
                Logger.log(3, e1.ToString());
                Logger.log(3, e1.StackTrace);
                throw new CustomException("Transaction ExtractAttribute ");
            }
            return sReturn;
        }

        /// <summary>
        /// Returns the value of sAttributeName in a "name=value" list separated by delim2, matching
        /// the name case-insensitively, or "" when absent.
        /// </summary>
        public static string GetValueFromAttributes(string sAttributes, string sAttributeName)
        {
            string sReturn = "";
            string sValue;
            // Prefixing a delimiter to both sides finds the name only at the start of an entry.
            // Example: in "a=1;b=2", searching for ";b=" inside ";a=1;b=2" gives 4, and the value
            // is read from offset 6 of the original, giving "2".
            int iPos = (delim2[0] + sAttributes).ToLower().IndexOf((delim2[0] + sAttributeName + "=").ToLower());
            // Position 0 means the match lies on the added prefix, so the attribute is the first
            // entry.
            if (iPos == 0)
            {
                // At start
                sValue = sAttributes.Substring(sAttributeName.Length + 1) + delim2[0];
                sReturn = sValue.Substring(0, sValue.IndexOf(delim2[0]));
            }
            else
                if (iPos > 0)
            {
                // check if it follows a delimiter
                if (iPos - delim2[0].Length >= 0)
                {
                    // In the original string the entry begins at iPos, one delimiter after the
                    // separator found at iPos minus its length.
                    if (sAttributes.Substring(iPos - delim2[0].Length, delim2[0].Length).Equals(delim2[0]))
                    {
                        sValue = sAttributes.Substring(iPos + sAttributeName.Length + 1) + delim2[0];
                        sReturn = sValue.Substring(0, sValue.IndexOf(delim2[0]));
                    }
                    else
                    {
                        sReturn = "";
                    }
                }
                else
                {
                    sReturn = "";
                }
            }
            else { sReturn = ""; }
            return sReturn;
        }
        /// <summary>
        /// Looks up an attribute in an action line: new values for an Update, the fourth field for
        /// any other type.
        /// </summary>
        public static string GetValueFromAction(string sLine, string sAttributeName)
        {
            string sReturn = "";
            if (string.IsNullOrEmpty(sAttributeName)) { return ""; }
            // A quick exit on a case-sensitive text search; the lookup that follows is
            // case-insensitive.
            if (!sLine.Contains(sAttributeName)) { return ""; }
            string[] sParts = sLine.Split(delim1, System.StringSplitOptions.None);
            if (sParts.Length < 3)
            {
                Logger.log(1, "Error: Transaction GetValueFromAction corrupt Action Line " + sLine);
                Logger.log(1, sLine);
                return "";
            }
            if (sParts[2].Equals("Update"))
            {
                sReturn = GetValueFromAttributes(sParts[4], sAttributeName);
            }
            else
            {
                sReturn = GetValueFromAttributes(sParts[3], sAttributeName);
            }
            return sReturn;
        }

        /// <summary>
        /// Returns the part of the second field after the first delim2, the object name; a line
        /// without that part throws a CustomException.
        /// </summary>
        public static string GetObjectName(string sAction)
        {
            string[] sParts = new string[6];
            string[] sAccountReturn = new string[2];
            try
            {
                sParts = sAction.ToString().Split(delim1, StringSplitOptions.None);
                sAccountReturn = sParts[1].Split(delim2, StringSplitOptions.None);
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction getAccountName Action Line malformed " + sAction);
                Logger.log(2, e1.Message);
                Logger.log(3, e1.ToString());
                Logger.log(3, e1.StackTrace);
                throw new CustomException("Transaction ExtractAttribute ");
            }
            return sAccountReturn[1];
        }

        /// <summary>
        /// Returns the part of the second field before the first delim2, the resource name; unlike
        /// GetObjectName this does not catch its own errors.
        /// </summary>
        public static string GetResourceName(string sAction)
        {
            string[] sParts = new string[6];
            string[] sAccountReturn = new string[2];

            sParts = sAction.ToString().Split(delim1, StringSplitOptions.None);
            sAccountReturn = sParts[1].Split(delim2, StringSplitOptions.None);

            return sAccountReturn[0];
        }
        /// <summary>
        /// Rebuilds the action with its resource replaced. Example with default delimiters:
        /// "d|AD;jdoe|Delete|" with "EX" gives "d|EX;jdoe|Delete|".
        /// </summary>
        public static string SetResource(string sAction, string sResource)
        {
            string sReturn = "";
            string[] sParts = new string[6];
            string[] sAccountReturn = new string[2];

            // make sure the resource name to be executed is set correctly in the action.
            // To be honest this does not seem a good idea
            sParts = sAction.ToString().Split(delim1, StringSplitOptions.None);
            sAccountReturn = sParts[1].Split(delim2, StringSplitOptions.None);
            sAccountReturn[0] = sResource;
            // Only the first two pieces of the second field are kept; anything after a second
            // delim2 there is dropped.
            sParts[1] = sAccountReturn[0] + delim2[0] + sAccountReturn[1];
            for (int i = 0; i < sParts.Length; i++)
            {
                sReturn = sReturn + sParts[i] + delim1[0];
            }
            return sReturn.Substring(0, sReturn.Length - delim1[0].Length);
        }

        /// <summary>
        /// Keeps the lines whose resource part equals sResourceName or is empty, so an action with
        /// no resource applies to every resource.
        /// </summary>
        public static ArrayList GetResourceActions(String sResourceName, ArrayList arrAction)
        {
            // return an array list of action lines relevant to this resource

            ArrayList arrReturn = new ArrayList();

            for (int i = 0; i < arrAction.Count; i++)
            {
                String arrLines = arrAction[i].ToString();
                String[] sParts = arrLines.Split(delim1, StringSplitOptions.None);
                String[] sResource = sParts[1].Split(delim2, StringSplitOptions.None);
                Logger.log(5, "GetResourceActions " + sResourceName + " = " + sResource[0]);
                if (sResource[0].Length == 0 || sResource[0].Equals(sResourceName))
                {
                    Logger.log(3, "Transaction GetActions Resource name " + sResourceName + " line " + arrLines);
                    arrReturn.Add(arrLines);
                }
            }
            return arrReturn;
        }
        /// <summary>
        /// Returns the column names present in both tables except those listed in arNoSync; these
        /// are the attributes compared and copied between identity and resource.
        /// </summary>
        public static ArrayList GetSynchronisedAttributes(System.Data.DataTable dt1, System.Data.DataTable dt2, ArrayList arNoSync)
        {
            // returns an array of common username attributes

            ArrayList arrReturn = new ArrayList(1);
            bool bReconcileError = false;

            try
            {
                foreach (DataColumn col in dt1.Columns)
                {
                    if (dt2.Columns.Contains(col.ColumnName))
                    {
                        // A column found under this name in dt2 whose name is not spelled
                        // identically is reported and fails the whole call after the loop.
                        if (col.ColumnName.Equals(dt2.Columns[col.ColumnName].ToString()))
                        {
                            // arNoSync is compared with the lowercased name, so it must hold
                            // lowercase entries.
                            if (arNoSync.Contains(col.ColumnName.ToLower())) { continue; } // property update NoSync
                            arrReturn.Add(col.ColumnName.ToString());
                            Logger.log(2, "Transaction GetSynchronisedAttributes Common Updatable Attribute " + col.ColumnName);
                        }
                        else
                        {
                            Logger.log(1, "Error: Transaction GetSynchronisedAttributes. Missmatched Metaverse attribute names " + col.ColumnName + " <> " + dt2.Columns[col.ColumnName]);
                            bReconcileError = true;
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction GetSynchronisedAttributes " + e1.Message);
                Logger.log(2, e1.StackTrace);
                throw new CustomException("Transaction GetSynchronisedAttributes");
            }
            if (bReconcileError)
            {
                throw new CustomException("Transaction GetSynchronisedAttributes");
            }
            return arrReturn;
        }
        /// <summary>
        /// Returns the object name that an undo of this action should address: the name in the
        /// line, or for an Update the new value the action assigns to the naming attribute.
        /// </summary>
        public static string GetUndoObjectName(string sAction, string sObjectName)
        {
            String sReturn;
            String sContainer = Adapters.GetDNContainer(GetObjectName(sAction));
            try
            {
                String[] sParts = sAction.ToString().Split(delim1, StringSplitOptions.None);
                String[] sAccountName = sParts[1].Split(delim2, StringSplitOptions.None);
                string sPrevious = sAccountName[1];
                sReturn = sPrevious;
                if (sParts[2].Equals("Update", StringComparison.InvariantCultureIgnoreCase))
                {
                    // First looks for sObjectName among the new values of the Update.
                    string sTryAttribute = GetValueFromAttributes(sParts[4], sObjectName);
                    if (sTryAttribute.Equals(""))
                    {
                        if (sPrevious.Contains("="))
                        {
                            // Otherwise uses the key of the previous name. Example:
                            // "cn=Ann,ou=Staff" with new values containing "cn=Anne" gives
                            // "cn=Anne," followed by Adapters.GetDNContainer of the previous name.
                            string sPreviousKey = sPrevious.Substring(0, sPrevious.IndexOf("="));
                            sTryAttribute = GetValueFromAttributes(sParts[4], sPreviousKey);
                            if (!sTryAttribute.Equals(""))
                            {
                                sReturn = sPreviousKey + "=" + sTryAttribute + "," + Adapters.GetDNContainer(sPrevious);
                            }
                        }
                    }
                    else
                    {
                        sReturn = sTryAttribute;
                    }
                }
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction GetUndoDN Action Line malformed " + sAction);
                Logger.log(2, e1.Message);
                Logger.log(3, e1.ToString());
                Logger.log(3, e1.StackTrace);
                throw new CustomException("Transaction GetUndoDN ");
            }
            return sReturn;
        }


        /// <summary>
        /// Replaces sAttribute with sValue wherever it occurs in the text of any column of the row;
        /// dt supplies only the column count.
        /// </summary>
        public static void UpdateRowSource(System.Data.DataTable dt, System.Data.DataRow dr, string sAttribute, string sValue)
        {
            for (int i =0; i < dt.Columns.Count; i++)
            {
                string val = dr[i].ToString();
                if (val.Contains(sAttribute))
                {
                    dr[i] = val.Replace(sAttribute, sValue);
                }
            }
        }
        /// <summary>
        /// Must follow Delims. Reads deferred actions from the previous action file, then truncates
        /// that file and opens a new archive file, so the order of these steps matters.
        /// </summary>
        public static void Init(string sActionFile, string sActionHistoryFile)
        {
            Logger.log(2, "Transaction Version: " + strVersion);
            strActionHistory = sActionHistoryFile;
            string sArchive = "Archive"; // Directory name
            int iRead = 0;

                // Runs before the StreamWriter below, which opens without append and would empty
                // the file before its future-dated lines were read.
                iRead = Deferred(sActionFile);
            
            try
            {
                Transaction.strActionFile = sActionFile;
                twActionFile = new System.IO.StreamWriter(Transaction.strActionFile);
                
                strToday = DateTime.Now.ToString("d");
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: Transaction Write init  " + e.Message);
                throw new CustomException("Transaction init");
            }
            try
            {
                //  create a subdirectory if it does not exist
                bool isExists = System.IO.Directory.Exists(sArchive);

                if (!isExists)
                    System.IO.Directory.CreateDirectory(sArchive);
            }

            catch (Exception e)
            {
                Logger.log(1, "Error: Transaction Write init archive  " + e.Message);
                throw new CustomException("Transaction init");
            }
            try
            {
                // The name carries a yyMMddHHmmss stamp, so each run within a different second
                // gets its own archive file.
                twWriteArchive = new System.IO.StreamWriter(sArchive + "\\Archive" + DateTime.Now.ToString("yyMMddHHmmss") + ".txt");
               
                DateTime yourDate = DateTime.Now;
                strToday = yourDate.ToString("d"); }
            catch (Exception e)
            {
                Logger.log(1, "Error: Transaction Write init  " + e.Message);
                throw new CustomException("Transaction init");
            }
        }


        /// <summary>
        /// Writes a Delete action for every resource row whose join value has no identity row, but
        /// only in load mode "DD" and only when the row's active flag is not "Y". Returns the
        /// number written, 0 when the mode lacks "D", and -1 when the join attribute is missing.
        /// </summary>
        public static int CheckGhostAccounts(System.Data.DataTable dtID, System.Data.DataTable dtResource,
            AdapterPropertyValues stProperties, Schema oSchema)
        {
            string sID;
            string sAccountName;
            string sResourceName;
            int iReturn = 0;
            int iJoins = 0;
            DataRow[] drResource;
            string strDeleteActive = oSchema.strActive;
            string strJoin = oSchema.strJoin;
            string sAccountNameAttribute = oSchema.strObjectName;

            if (string.IsNullOrEmpty(strJoin))
            {
                Logger.log(1, "Error: Transaction CheckGhostAccounts missing join attribute modifier ");
                return -1;
            }
            if (string.IsNullOrEmpty(sAccountNameAttribute)) { 
                // A schema.xml with a poorly constructed accountName attribute would cause lots of errors
                Logger.log(1, "Error: Transaction CheckGhostAccounts missing accountName attribute modifier ");
                throw new CustomException("Transaction CheckGhostAccounts");
            }
            if (!dtID.Columns.Contains(strJoin))
            {
                Logger.log(1, "Error: Transaction CheckGhostAccounts ID table does not contain join attribute " + strJoin);
                return -1;
            }
            if (!dtResource.Columns.Contains(strJoin))
            {
                Logger.log(1, "Error: Transaction CheckGhostAccounts resource table does not contain  join attribute " + strJoin);
                return -1;
            }
            if (sAccountNameAttribute.Length == 0)
            {
                Logger.log(1, "Error: Transaction CheckGhostAccounts accountName missing. Add it to schema");
                throw new CustomException("Transaction CheckGhostAccounts");
            }
            if (!dtResource.Columns.Contains(sAccountNameAttribute))
            {
                Logger.log(1, "Error: Transaction CheckGhostAccounts resource table does not contain " + sAccountNameAttribute + " attribute. Add it to schema");
                throw new CustomException("Transaction CheckGhostAccounts");
            }
            Logger.log(3, "Transaction CheckGhostAccount objectName " + sAccountNameAttribute);
            if (stProperties.stLoadMode.Length == 0) { Logger.log(1, "Warning: Transaction CheckGhostAccounts LoadMode not defined"); }
            if (!stProperties.stLoadMode.Contains("D"))
            {
                Logger.log(3, "Ghost Account Load Mode " + stProperties.stLoadMode + " Check Skipped");
                return 0;
            }
            try
            {
                foreach (DataRow drRow in dtResource.Rows)
                {
                    sID = drRow[strJoin].ToString();
                    // Single quotes are doubled so the value stays one literal in the DataTable
                    // filter expression. Example: O'Neil becomes 'O''Neil'.
                    drResource = dtID.Select(strJoin + " = '" + sID.Replace("'", "''") + "'");
                    if (drResource.Length == 0)
                    {
                        // Cannot find ghost in HR table
                        if (CheckAdminAccount(stProperties, drRow["accountName"].ToString()) |
                            CheckAdminAccount(stProperties, drRow[sAccountNameAttribute].ToString()))
                        {
                            Logger.log(1, "Delete of account " + drRow[sAccountNameAttribute] + " suppressed. It is the administrator account");
                            continue;
                        }
                        try
                        {
                            sAccountName = drRow[sAccountNameAttribute].ToString();
                            sResourceName = drRow["resource"].ToString();
                        }
                        catch (Exception e1)
                        {
                            Logger.log(1, "Error: Transaction CheckGhostAccounts " + e1.Message);
                            Logger.log(2, e1.StackTrace);
                            throw new CustomException("Transaction CheckGhostAccounts");
                        }
                        Logger.log(3, "Transaction CheckGhostAccounts No match of " + sResourceName + " attribute " + strJoin + " value =" + sID + " in identities");
                        // "D" alone only enables the scan; deletes need "DD".
                        if (stProperties.stLoadMode.Contains("DD"))
                        {
                            // delete if active = n
                            if (strDeleteActive.Length == 0)
                            {
                                Logger.log(1, "Error Transaction CheckGhostAccounts Delete and active flag not defined");
                                throw new CustomException("Transaction CheckGhostAccounts");
                            }
                            // Only an explicit "Y", in any case, protects the account; empty or
                            // other values allow the delete.
                            if (drRow[strDeleteActive].ToString().Equals("Y", StringComparison.OrdinalIgnoreCase))
                            {
                                Logger.log(1, "Transaction CheckGhostAccounts  Delete of account " + sAccountName + " suppressed. It is still active ");
                                continue;
                            }
                            Logger.log(3, "Transaction CheckGhostAccounts Delete " + sResourceName + " " + sAccountName);
                            // The line ends in delim1 so a Delete has an empty field after its
                            // type, keeping at least three fields once dated.
                            Write(sResourceName + delim2[0] + sAccountName + delim1[0] + "Delete" + delim1[0]);
                            iReturn++;
                        }
                    }
                    else
                    {
                        iJoins++;
                    }
                }
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction CheckGhostAccounts " + e1.Message);
                Logger.log(2, e1.StackTrace);
                throw new CustomException("Transaction CheckGhostAccounts");
            }

            Logger.log(2, "CheckGhostAccounts. Number of identities " + dtResource.Rows.Count + " number of joins " + iJoins);
            return iReturn;
        }
        /// <summary>
        /// Builds "resource;object|Create|attributes" without the date for an identity row, or ""
        /// when load mode lacks "C", the row is not active "Y", or the account names are blank.
        /// </summary>
        public static string CreateAccountAction(DataRow drID,
            AdapterPropertyValues stProperties, Schema oSchema,
            ArrayList alSynchronisedAttributes, ArrayList alDelta)
        {
            string sReturnAction = "";
            string sAccountName = oSchema.strObjectName;
            string sDisplayName = drID[oSchema.strDisplayName].ToString();

            if (stProperties.stLoadMode.Contains("C"))
            {
                if (oSchema.strActive.Length == 0)
                {
                    Logger.log(1, "Error: Transaction CreateAccount. No active attribute flag, create account suppressed for " + sDisplayName);
                    return "";
                }
                // The comparison is exact, so "y" does not count as active here.
                if (!drID[oSchema.strActive].Equals("Y"))
                {
                    Logger.log(1, "Warning: Transaction CreateAccount. Person " + sDisplayName + " has no account but is not Active. Account create suppressed");
                    return "";
                }
                // Rows without an "accountName" column produce no Create and no log entry.
                if (!drID.Table.Columns.Contains("accountName"))
                {
                    return "";
                }
                if (drID["accountName"].ToString().Length == 0)
                {
                    Logger.log(1, "Transaction CreateAccounts accountName for " + sDisplayName + " is blank. Account Create suppressed");
                    return "";
                }
                if (drID[sAccountName].ToString().Length == 0)
                {
                    Logger.log(1, "Transaction CreateAccounts objectName " + sAccountName + " for " + sDisplayName + " is blank. Account Create suppressed");
                    return "";
                }
                sAccountName = drID[sAccountName].ToString();

                sReturnAction = CreateSynchronisedAttibuteActions(drID, alSynchronisedAttributes, alDelta, sReturnAction);

                if (drID.Table.Columns.Contains(oSchema.strManagerMailAttribute))
                {
                    // The manager's mail is added to the created account's attributes when the
                    // identity table has that column.
                    sReturnAction = sReturnAction + oSchema.strManagerMailAttribute + "=" + drID[oSchema.strManagerMailAttribute] + delim2[0];
                }
                if (stProperties.stPasswordTemplate.Length > 0)
                {
                    sReturnAction = sReturnAction + "passwdTemplate=" + stProperties.stPasswordTemplate + delim2[0];
                }
                // Drops the delim2 left after the last attribute.
                sReturnAction = sReturnAction.Substring(0, sReturnAction.Length - delim2[0].Length);
                Logger.log(2, "Transaction CreateAccounts " + oSchema.strResourceAttribute + " Create " + sAccountName + " " + sReturnAction);
                // stName supplies the resource part; Write adds the date in front.
                sReturnAction = stProperties.stName + delim2[0] + sAccountName + delim1[0] + "Create" + delim1[0] + sReturnAction;
            }

            return sReturnAction;
        }

        /// <summary>
        /// Appends "name=value" plus delim2 for each non-empty synchronised attribute; attributes
        /// listed in alDelta are emitted as "memberAdd=value" instead.
        /// </summary>
        private static string CreateSynchronisedAttibuteActions(DataRow drID,
            ArrayList alSynchronisedAttributes, ArrayList alDelta, string strReturn)
        {
            foreach (Object strAttributeName in alSynchronisedAttributes)
            {
                if (drID[strAttributeName.ToString()].ToString().Length == 0) { continue; }
                if (alDelta.Contains(strAttributeName.ToString()))
                {
                    strReturn = strReturn + "memberAdd=" + drID[strAttributeName.ToString()].ToString() + delim2[0];
                }
                else
                {
                    strReturn = strReturn + strAttributeName + "=" + drID[strAttributeName.ToString()].ToString() + delim2[0];
                }
            }
            return strReturn;
        }


        /// <summary>
        /// Compares each identity row with its resource rows by join value: rows without a match
        /// get a Create in mode "C", and matched rows get an Update line listing changed attributes
        /// in mode "U", or active-flag changes in mode "D". Returns the counts of creates, joins,
        /// disables and updates.
        /// </summary>
        public static stUpdates CheckAccounts(System.Data.DataTable dtID, System.Data.DataTable dtResource,
            AdapterPropertyValues stProperties, Schema oSchema, string sObjectNameAttribute,
            string sManagerMailAttribute,
            Hashtable htUniqueValues, Hashtable htUniqueAttributes
            , ArrayList arDelta, ArrayList arNoSync,
            Hashtable htManagedGroups)
        {
            string sID; 
            string sNew;
            string sOld;
            string sAttChange = "";
            string sStarChange = "";
            string sAccountName = "";
            string sResourceName;
            string sRoleDeleteDate;
            int iCreate = 0, iJoin = 0, iDisable = 0, iUpdate = 0;
            int iRoleDelayDays = -1;
            stUpdates stReturn;
            stReturn = new stUpdates();
            DataRow[] drResource;
            ArrayList alSynchronisedAttribute;

            DateTime dtNow = DateTime.Now;
            string sJoin = oSchema.strJoin;
            string sDisplayName = oSchema.strDisplayName;
            string strRoleGroup = oSchema.strRoleGroup;
            string strResourceAttribute = oSchema.strResourceAttribute;
            string sLoadMode = stProperties.stLoadMode;
            string sPasswordTemplate = stProperties.stPasswordTemplate;
            string stName = stProperties.stName;
            string strRoleDelay = stProperties.stRoleDelay;
            if (string.IsNullOrEmpty(sJoin))
            {
                Logger.log(1, "Error: Transaction CheckAccounts Null or Empty join attribute modifier = " + sJoin);
                throw new CustomException("Transaction CheckAccounts");
            }
            if (stName.Length == 0)
            {
                Logger.log(1, "Error: Transaction CheckAccounts Null or Empty resource name property ");
                throw new CustomException("Transaction CheckAccounts");
            }
            // Role deletion can become active after a select interval
            
            if (string.IsNullOrEmpty(strRoleDelay))
            {
                iRoleDelayDays = 0;
            } else if (strRoleDelay.Length == 0)
            {
                iRoleDelayDays = 0;
            }
            else
            {
                try
                {
                    iRoleDelayDays = System.Convert.ToInt32(strRoleDelay);
                }
                catch (Exception)
                {
                    Logger.log(1, "Error: Transaction bad character in RoleDeleteDelay  " + strRoleDelay);
                }

            }
            // Calculate the role delete date
            if (iRoleDelayDays >= 0)
            {
                dtNow = dtNow.AddDays(iRoleDelayDays);
                sRoleDeleteDate = dtNow.ToString("d");
                Logger.log(3, "Transaction CheckAccounts RoleDeleteDelay = " + sRoleDeleteDate);
            }
            else
            {
                sRoleDeleteDate = "Loose";
                Logger.log(3, "Transaction CheckAccounts RoleDeleteDelay Loose " + iRoleDelayDays);
            }

            if (!dtID.Columns.Contains(sJoin))
            {
                Logger.log(1, "Error: Transaction CheckAccounts ID table does not contain join attribute " + sJoin);
                throw new CustomException("Transaction CheckAccounts");
            }
            if (!dtResource.Columns.Contains(sJoin))
            {
                Logger.log(1, "Error: Transaction CheckAccounts resource table does not contain join attribute " + sJoin);
                throw new CustomException("Transaction CheckAccounts");
            }
            if (!dtResource.Columns.Contains("resource"))
            {
                Logger.log(1, "Error: Transaction CheckAccounts resource table does not contain the \"resource\" attribute. Add it to schema");
                throw new CustomException("Transaction CheckAccounts");
            }
            // Throws rather than returning null on a mismatch, so the null test is a second guard.
            alSynchronisedAttribute = GetSynchronisedAttributes(dtID, dtResource, arNoSync);
            if (alSynchronisedAttribute == null)
            {
                Logger.log(1, "Error: Transaction CheckAccounts GetSynchronisedAttributes returned Error");
                throw new CustomException("Transaction CheckAccounts");
            }
            Logger.log(2, "Transaction CheckAccounts getSynchronisedAttributes returned " + alSynchronisedAttribute.Count);
            if (sLoadMode.Length == 0)
            {
                Logger.log(1, "Error: Transaction CheckAccounts LoadMode not defined");
                throw new CustomException("Transaction CheckAccounts");
            }
            if (string.IsNullOrEmpty(strResourceAttribute))
            {
                Logger.log(1, "Error: Transaction CheckAccounts Metaverse attribute \"resource\" not defined in account resource schema");
                throw new CustomException("Transaction CheckAccounts");
            }
            try
            {
                // A non-numeric maximum is raised inside the try and becomes a CustomException.
                int iMaxMatch = Int32.Parse(stProperties.stMaxMatch);
                // manage joins
                foreach (DataRow drRow in dtID.Rows)
                {
                    sID = drRow[sJoin].ToString();
                    drResource = dtResource.Select(sJoin + " = '" + sID.Replace("'", "''") + "'");
                    if (drResource.Length == 0)
                    {
                        // Create new account 
                        if (sLoadMode.Contains("C"))
                        {
                            // Fills blank columns named in the create template with a value from
                            // Transforms.CreateTemplateUniqueName before the Create line is built,
                            // so the generated names appear in it.
                            foreach (DictionaryEntry entry in oSchema.htCreateTemplate)
                            {
                                if(drRow[entry.Key.ToString()].ToString().Length == 0)
                                {
                                    string strTemplate = entry.Value.ToString();
                                    string sUniqueValue = Transforms.CreateTemplateUniqueName(entry.Key.ToString(), drRow, strTemplate, stProperties.stRandomString, htUniqueValues);
                                    drRow[entry.Key.ToString()] = sUniqueValue;
                                }
                            }
                            Logger.log(2, "Transaction CheckAccounts " + stName + " Create New account for " + drRow[sDisplayName] +
                                " " + drRow[sObjectNameAttribute]);
                            sAccountName = CreateAccountAction(drRow, stProperties, oSchema, alSynchronisedAttribute, arDelta);
                            // Write returns 0 for an empty action, so suppressed creates are not
                            // counted.
                            iCreate += Write(sAccountName);

                        } // no create
                        continue;
                    }
                    //  update existing accounts
                    if (sLoadMode.Contains("U") || (sLoadMode.Contains("D")))
                    {
                        for (int idx = 0; idx < drResource.Length; idx++)
                        {
                            bool bCount = false;
                            // update an existing account.  
                            // Each person may have multiple accounts in this resource connector.
                            // Prior this excercise assumed that a person could have only one account. which is wrong
                            sAttChange = ""; sStarChange = "";
                            sAccountName = drResource[idx][sObjectNameAttribute].ToString();
                            sResourceName = drResource[idx][strResourceAttribute].ToString();
                            // When one identity matches more resource rows than stMaxMatch, every
                            // one of those rows is skipped and none counts as a join.
                            if (drResource.Length > iMaxMatch)
                            {
                                Logger.log(1, "Warning: Transaction CheckAccounts on " + sResourceName + " Update suppressed found " +
                                    drResource.Length + " matches for account " + sAccountName);
                                continue;
                            }

                            iJoin++;

                            foreach (string strAttributeName in alSynchronisedAttribute)
                            {
                                // Both values pass through Transforms.SortList with the list
                                // delimiter before comparison, so the comparison is made on those
                                // results.
                                sNew = Transforms.SortList(drRow[strAttributeName.ToString()].ToString(), Transaction.delimList[0]);
                                sOld = Transforms.SortList(drResource[idx][strAttributeName.ToString()].ToString(), Transaction.delimList[0]);
                                Logger.log(5, "Transaction CheckAccounts for " + sAccountName + " attribute=" + strAttributeName + " current=" + sOld + " after=" + sNew);
                                bool bChange;
                                if (oSchema.alIgnoreCase.Contains(strAttributeName.ToLower()))
                                {
                                    if (sNew.Equals(sOld, StringComparison.OrdinalIgnoreCase))
                                    {
                                        Logger.log(5, "Transaction CheckAccounts ignoreCase match " + strAttributeName);
                                        bChange = false;
                                    }
                                    else
                                    {
                                        bChange = true;
                                    }
                                }
                                else
                                if (sNew.Equals(sOld))
                                {
                                    bChange = false;
                                }
                                else
                                {
                                    bChange = true;
                                }
                                // if attribute has changed
                                if (bChange)
                                {
                                    // A change that would blank the account name is never issued.
                                    if (strAttributeName.Equals("accountName",StringComparison.OrdinalIgnoreCase) && sNew.Length == 0)
                                    {
                                        Logger.log(2, "Transaction CheckAccounts Warning: blank accountName update suppressed");
                                        continue;
                                    }
                                    if (strAttributeName.Equals(oSchema.strActive, StringComparison.OrdinalIgnoreCase))
                                    {
                                        // In exactly mode "CRDD" a change of the active flag is
                                        // ignored; in other modes containing "D" it is written as
                                        // old and new values and counted as a disable.
                                        if (sLoadMode.Equals("CRDD", StringComparison.OrdinalIgnoreCase))
                                        {
                                            // This suppresses disable of a returning person.
                                        }
                                        else
                                        {
                                            if (sLoadMode.Contains("D"))
                                            {
                                                // suspend user in active directory and disable
                                                sAttChange = sAttChange + strAttributeName + "=" + sOld + delim2[0];
                                                sStarChange = sStarChange + strAttributeName + "=" + sNew + delim2[0];
                                                iDisable++;
                                            }
                                        }
                                        // The active attribute never reaches the update handling
                                        // below.
                                        continue; // already processed
                                    } // end if ( active flag)
                                    if (sLoadMode.Contains("U"))
                                    {
                                        if (arDelta.Contains(strAttributeName))
                                        {
                                            // For delta attributes the line carries only
                                            // differences: sOld becomes the items removed and sNew
                                            // the items added. Example: old "g1:g2" and new
                                            // "g2:g3" give removed "g1" and added "g3".
                                            string sDeltaDel = DeltaValue(sOld, sNew, Transaction.delimList[0]);
                                            sNew = DeltaValue(sNew, sOld, Transaction.delimList[0]);
                                            sOld = sDeltaDel;
                                            if (strAttributeName.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
                                            {
                                                string sNew3 = sNew;
                                                // For group membership only groups present in
                                                // htManagedGroups are handled.
                                                sOld = Transaction.FilterListFromTable(sOld, htManagedGroups, Transaction.delimList[0]);
                                                sNew = Transaction.FilterListFromTable(sNew, htManagedGroups, Transaction.delimList[0]);
                                                Logger.log(5, "Transaction CheckAccounts DeltaAdd " + sNew + " DeltaDel " +
                                                    sOld + " " + htManagedGroups.Count);
                                                // Filtering removed an added group, so the identity
                                                // would add an unmanaged group; when managed groups
                                                // are configured the whole run stops.
                                                if (!sNew.Equals(sNew3))
                                                {
                                                    if (htManagedGroups.Count > 0)
                                                    {
                                                        string sMinusManaged = DeleteListFromList(sNew3, sNew, Transaction.delimList[0]);
                                                        Logger.log(1, "Error: Transaction CheckAccounts Identity " + drRow["DisplayName"] + " attribute " + 
                                                            strAttributeName + " with delta modifier adds one or more group " +
                                                            sMinusManaged + " that is not managed ");
                                                        Logger.log(2, "Transaction CheckAccounts Managed Group Count " + htManagedGroups.Count);
                                                        throw new CustomException("Transaction CheckAccounts");
                                                    }
                                                }
                                                if (sNew.Length > 0)
                                                {
                                                    // Added groups appear as memberDel on the old side
                                                    // and memberAdd on the new side of the Update line.
                                                    sAttChange = sAttChange + "memberDel=" + sNew + delim2[0];
                                                    sStarChange = sStarChange + "memberAdd=" + sNew + delim2[0];
                                                }
                                                if (sOld.Length > 0)
                                                {
                                                    // Deffered deletion from managed group when group is strict
                                                    // If appraoch is loose deletion from group can be re-assigned via the ID Connector        
                                                    sOld = sOld + delimList[0];
                                                    while (sOld.Length > 1)
                                                    {
                                                        string sOld5 = sOld.Substring(0, sOld.IndexOf(delimList[0]));
                                                        string strStrict = "loose";
                                                        Logger.log(5, "Transaction CheckAccounts Managed Group " + sOld5);
                                                        if (htManagedGroups.ContainsKey(sOld5))
                                                        {
                                                            strStrict = htManagedGroups[sOld5].ToString();
                                                            Logger.log(5, "Transaction CheckAccounts Managed Group " + sOld5 + " " + strStrict);
                                                            if (strStrict.Equals("strict", StringComparison.OrdinalIgnoreCase))
                                                            {
                                                                // A removal from a "strict" group becomes its own
                                                                // Update line, dated with the role delete date, with
                                                                // memberAdd on the old side and memberDel on the
                                                                // new; Write reuses the date from htDeferred when
                                                                // this exact action was deferred before. "loose"
                                                                // groups get no line.
                                                                Write(sResourceName + delim2[0] + sAccountName + delim1[0] + "Update" + delim1[0] + "memberAdd=" + sOld5 +
                                                                    delim1[0] + "memberDel=" + sOld5, sRoleDeleteDate);
                                                                iUpdate++;
                                                                Logger.log(5, "Transaction CheckAccounts Group deferred delete strict = " + sOld5);
                                                            }
                                                            else
                                                            {
                                                                Logger.log(5, "Transaction CheckAccounts Group deferred delete loose = " + sOld5);
                                                            }
                                                            sOld = sOld.Substring(sOld.IndexOf(delimList[0]) + delimList[0].Length);
                                                        }
                                                        else
                                                        {
                                                            Logger.log(4, "Transaction CheckAccounts memberDel does not contain " + sOld5 + " it will not be removed");
                                                        }
                                                    }
                                                }

                                            }
                                        }
                                        else
                                        {
                                            sAttChange = sAttChange + strAttributeName + "=" + sOld + delim2[0];
                                            sStarChange = sStarChange + strAttributeName + "=" + sNew + delim2[0];
                                        }
                                        // Only changes handled in update mode increase iUpdate;
                                        // lines carrying only active-flag changes are counted as
                                        // disables.
                                        bCount = true;
                                        continue;
                                    }
                                    if (sLoadMode.Contains("D")) { continue; }
                                    Logger.log(1, "Error: Transaction CheckAccounts logic error " + strAttributeName);
                                } // end if

                            } // end for alSynchronisedAttribute
                            // Every branch above appends to both strings together, so both are
                            // non-empty here and each loses its trailing delimiter.
                            if ((sAttChange.Length > 0) || (sStarChange.Length > 0))
                            {
                                sAttChange = sAttChange.Substring(0, sAttChange.Length - delim2[0].Length);
                                sStarChange = sStarChange.Substring(0, sStarChange.Length - delim2[0].Length);
                                // As in CheckGhostAccounts, either name column matching the admin
                                // account suppresses the change.
                                if (CheckAdminAccount(stProperties, drResource[idx]["accountName"].ToString()) |
                                    CheckAdminAccount(stProperties, drResource[idx][sObjectNameAttribute].ToString()))
                                {
                                    Logger.log(1, "Update of administrative account " + sAccountName + " suppressed. Change " + sStarChange);
                                    continue;
                                }
                                Logger.log(2, "Transaction CheckAccounts " + sResourceName + " Update " + sAccountName + " " + sStarChange);
                                // Update lines carry five fields once dated: date,
                                // resource;account, "Update", old values, new values.
                                Write(sResourceName + delim2[0] + sAccountName + delim1[0] + "Update" + delim1[0] + sAttChange + delim1[0] + sStarChange);

                                if (bCount) { iUpdate++; }
                            }
                        } // end for drResource
                    }
                } // end for dtID 
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction CheckAccounts " + e1.Message);
                Logger.log(2, e1.StackTrace);
                throw new CustomException("Transaction Transaction CheckAccounts");
            }
            Logger.log(2, "Transaction CheckAccounts Number of identities " + dtResource.Rows.Count + " number of joins " + iJoin);
            stReturn.iCreates = iCreate;
            stReturn.iJoins = iJoin;
            stReturn.iDisables = iDisable;
            stReturn.iUpdates = iUpdate;
            return stReturn;
        }
        /// <summary>
        /// Writes an Update for each image column whose scaled identity image differs from the file
        /// the resource row points to; needs mode "U" and returns the number written.
        /// </summary>
        public static int CheckImages(System.Data.DataTable dtID, System.Data.DataTable dtResource,
            AdapterPropertyValues stProperties, Schema oSchema, string strAccountNameAttribute)
        {
            string sID, sImageID, sImageResource;
            int iReturn = 0;
            DataRow[] drResource;
            string strJoin = oSchema.strJoin;
            string sLoadMode = stProperties.stLoadMode;
            string strResourceAttribute = oSchema.strResourceAttribute;
            if (sLoadMode.Length == 0)
            {
                Logger.log(1, "Error: Transaction CheckImages LoadMode not defined");
                throw new CustomException("Transaction CheckImages");
            }
            if (oSchema.alSyncFile.Count == 0){
                Logger.log(3, "Transaction CheckImages No ImageFile attribute modifier in Resource Schema");
                return 0;
            }
            if (!sLoadMode.Contains("U"))
            {
                Logger.log(3, "Transaction CheckImages LoadMode = " + sLoadMode + " No Updates" );
                return 0;
            }

            // Every image column must exist in both tables, otherwise no image is checked at all.
            for (int i = 0; i < oSchema.alSyncFile.Count; i++)
            {
                sImageID = oSchema.alSyncFile[i].ToString();
                if (!dtID.Columns.Contains(sImageID)){
                    Logger.log(3, "Transaction CheckImages Identity schema does not contain " + sImageID);
                    return 0;
                }
                if (!dtResource.Columns.Contains(sImageID)){
                    Logger.log(3, "Transaction CheckImages Resource schema does not contain " + sImageID);
                    return 0;
                }
            }
            try
            {
                foreach (DataRow drRow in dtID.Rows)
                {
                    sID = drRow[strJoin].ToString();
                    drResource = dtResource.Select(strJoin + " = '" + sID.Replace("'", "''") + "'");
                    if (drResource.Length == 0) { continue; }

                    // assume one resource row per join. This is correct for Active Directory but open ldap can have room resources
                    for (int i = 0; i < oSchema.alSyncFile.Count; i++)
                    {
                        sImageID = oSchema.alSyncFile[i].ToString();
                        sID = drRow[sImageID].ToString();
                        sImageResource = drResource[0][oSchema.alSyncFile[i].ToString()].ToString();
                        Logger.log(5, "Transaction Check Images " + sID + " with " + sImageResource);
                        if (ImageDiff(sID, sImageResource, stProperties.stImageSize))
                        {
                            // image has changed
                            string sAccountName = drResource[0][strAccountNameAttribute].ToString();
                            string sResourceName = drResource[0][strResourceAttribute].ToString();
                            // The old side holds the resource's image path and the new side the
                            // identity's.
                            Write(sResourceName + delim2[0] + sAccountName + delim1[0] + "Update" + delim1[0] + sImageID + "=" + sImageResource +
                                delim1[0] + sImageID + "=" + sID);
                            iReturn++;
                        }
                    }
                }
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction CheckImages " + e1.Message);
                Logger.log(3, e1.StackTrace);
            }
            return iReturn;
        }
        /// <summary>
        /// True only when both the account and the configured admin account are non-empty and equal
        /// ignoring case.
        /// </summary>
        public static bool CheckAdminAccount(AdapterPropertyValues stProperties, string strAccount) {
            string sAdminAccount = stProperties.stAdminAccount;
            bool bPass = false;
            if (strAccount.Length == 0) { return bPass; }
            if (string.IsNullOrEmpty(sAdminAccount)) { return bPass; } // skip
            if (sAdminAccount.Equals(strAccount, StringComparison.OrdinalIgnoreCase)){
                bPass = true;
            }
            return bPass;
        }
        /// <summary>
        /// Appends "|Ends|value" (with default delimiters) to both files and closes them; it must
        /// follow the last Write, since GetActions checks the chain value only at this line.
        /// </summary>
        public static void CloseActionFile()
        {
            DateTime dtNow = System.DateTime.Now;
            twActionFile.WriteLine(delim1[0] + "Ends" + delim1[0] + strHash);
            twActionFile.Close();

            // The archive holds the same lines, so the same value is written there.
            twWriteArchive.WriteLine(delim1[0] + "Ends" + delim1[0] + strHash);
            twWriteArchive.Close();
        }
        public static void CloseActionFileHistory() { 
            if (twActionHistory != null)
            {
                twActionHistory.Close();
            }        
        }
        public static void DeleteFile(string sFileName)
        {
            if (System.IO.File.Exists(sFileName))
            {
                System.IO.File.Delete(sFileName);
            }
        }
        /// <summary>
        /// Returns the tokens of sList not found in sDelList. Example with ":": "a:b:c" minus "b"
        /// gives "a:c"; an empty sList gives "".
        /// </summary>
        public static string DeleteListFromList(string sList, string sDelList, string sDelim)
        {
            // 19/11/2020 input:list outputlist is what remains when elements in sDelList are removed from sList
            string strReturn = "";
            string token; string sCopy; string sDelCopy;
            int iOffset = 0;
            sCopy = sList + sDelim;
            sDelCopy = sDelim + sDelList + sDelim;

            while (sCopy.Length > sDelim.Length)
            {
                iOffset = sCopy.IndexOf(sDelim);
                token = sCopy.Substring(0, iOffset);
                // Whole-token test, as in DeltaValue.
                if (sDelCopy.Contains(sDelim + token + sDelim)) { }
                else
                {
                    // include it
                    strReturn = strReturn + token + sDelim;
                }
                sCopy = sCopy.Substring(iOffset + sDelim.Length);
            }
            iOffset = strReturn.LastIndexOf(sDelim);
            // Removes the trailing delimiter; when nothing was kept, no delimiter is found and ""
            // is returned.
            if (iOffset >= 0) { strReturn = strReturn.Substring(0, iOffset); }
            return strReturn;
         }
        /// <summary>
        /// Keeps only the tokens that are keys of htTable, in list order. Example: "g1:x:g2" with
        /// keys g1 and g2 gives "g1:g2"; a null table returns the list unchanged.
        /// </summary>
        public static string FilterListFromTable(string sList, Hashtable htTable, string sDelimList)
        {
            // Remove from the original list, any that don't occur in hash
            string sReturn = "";
            string token, sCopy;
            int iOffset = 0;
            if (object.Equals(htTable, null)) { sReturn = sList; }
            else
            {
                sCopy = sList + sDelimList;

                while (sCopy.Length > sDelimList.Length)
                {

                    iOffset = sCopy.IndexOf(sDelimList);
                    token = sCopy.Substring(0, iOffset);
                    if (htTable.Contains(token))
                    {
                        // include it
                        sReturn = sReturn + token + sDelimList;
                    }
                    else
                    {
                        // strip it out
                    }
                    sCopy = sCopy.Substring(iOffset + sDelimList.Length);
                }
                iOffset = sReturn.LastIndexOf(sDelimList);
                if (iOffset >= 0) { sReturn = sReturn.Substring(0, iOffset); }
            }
            return sReturn;
        }
        /// <summary>
        /// Returns the Base64 MD5 digest of the UTF-8 bytes of sMessage followed by sHash. Passing
        /// the previous result as sHash chains lines: the first line hashes with "", and each later
        /// one with its predecessor's value.
        /// </summary>
        public static string GetHash(string sMessage, string sHash)
        {
            string sReturn = "";
            
            try
            {
                MD5 md5 = new MD5CryptoServiceProvider();
                //compute hash from the bytes of text
                UTF8Encoding UTF8 = new UTF8Encoding();
                Byte[] hashed = md5.ComputeHash(UTF8.GetBytes(sMessage + sHash));
                sReturn = Convert.ToBase64String(hashed);
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: ActionFile Hash error  " + e.Message);
                throw new CustomException("ActionFile Hash");
            }
            return sReturn;
        }

        /// <summary>
        /// Returns true when the resource image should be replaced: the target path is blank, or
        /// the source scaled to sImageSize differs in length or in any byte from the target file.
        /// </summary>
        public static bool ImageDiff(string sImageFile, string sImageResourceFile, string sImageSize)
        {
            int iImageLength = 0;
            int iResourceLength;
            byte[] imagedata;
            byte[] sResourceImageSave = null;

            // A blank source never causes an update, and a blank size property is logged and
            // treated as no change.
            if (sImageFile.Length == 0)
            {
                // if blank no change
                Logger.log(5, "Transaction ImageDiff blank source image");
                return false;
            }

            if (sImageResourceFile.Length == 0)
            {
                // This is a change. Write it to Active Directory
                Logger.log(5, "Transaction ImageDiff blank target image");
                return true;
            }
            if (sImageSize.Length == 0)
            {
                Logger.log(1, "Transaction ImageDiff blank ImageSize property");
                return false;
            }
            imagedata = ImageScale(sImageFile, sImageSize);
            iResourceLength = imagedata.Length;

            try
            {
                FileStream fs = new FileStream(sImageResourceFile, FileMode.Open);
                BinaryReader br = new BinaryReader(fs);
                br.BaseStream.Seek(0, SeekOrigin.Begin);
                sResourceImageSave = new Byte[br.BaseStream.Length];
                sResourceImageSave = br.ReadBytes((int)br.BaseStream.Length);
                iImageLength = sResourceImageSave.Length;
                br.Close();
                fs.Close();
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction ImageDiff Read File " + sImageResourceFile + " " + e1.Message);
                Logger.log(3, e1.StackTrace);
            }
            Logger.log(5, "Transaction ImageDiff Image Length " + iResourceLength + " Image Resource Length " + iImageLength);
            if (!(iResourceLength == iImageLength)) { return true; }
            for (int i = 0; i < iResourceLength; i++)
            {
                if (!imagedata[i].Equals(sResourceImageSave[i])) { return true; }
            }
            return false;
        }

        /// <summary>
        /// Scales the image to sImageSize pixels wide, keeps the aspect ratio and returns it as
        /// JPEG bytes. Example: size 96 on a 400x500 image gives factor 0.24 and a 96x120 result.
        /// </summary>
        public static byte[] ImageScale(string sImageFile, string sImageSize)
        {
            int iSize = 0;

            try {
                iSize = Convert.ToInt32(sImageSize);
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction ImageScale ImageSize " + sImageSize + " to integer Error " + e1.Message);
                Logger.log(3, e1.StackTrace);
            }
            // Text that is not a number leaves the size at 0 and ends here with a CustomException.
            if (iSize == 0)
            {
                Logger.log(1, "Error: Transaction ImageScale ImageSize property " + iSize);
                throw new CustomException("Transaction ImageScale");
            }
            try
            {
                Image orginalFile = Image.FromFile(sImageFile);
                // Compute resize factor
                Double resizeFactor = ((Double)iSize / (Double)orginalFile.Width);
                int newWidth = (int)(orginalFile.Width * resizeFactor);
                int newHeight = (int)(orginalFile.Height * resizeFactor);
                
                Logger.log(5, "Transaction ImageScale ImageSize " + iSize + " " + orginalFile.Height + " " + orginalFile.Height +
                    " " + newHeight + " " + newWidth);
                Image finalFile = new Bitmap(newWidth, newHeight);
                Graphics graphic = Graphics.FromImage(finalFile);
                graphic.DrawImage(orginalFile, new Rectangle(0, 0, newWidth, newHeight));
                MemoryStream MS = new MemoryStream();
                finalFile.Save(MS, ImageFormat.Jpeg);
                byte[] stream = MS.ToArray();
                orginalFile.Dispose();
                return stream;
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction ImageScale " + sImageFile + " " + e1.Message);
                Logger.log(3, e1.StackTrace);
                throw new CustomException("Transaction ImageScale");
            }
        }
        /// <summary>
        /// Closes the action file writer so the file can be read; Rewrite must follow before any
        /// further Write.
        /// </summary>
        public static void Reread()
        {
            twActionFile.Close();
        }
        /// <summary>
        /// Reopens the file named by strActionFile in append mode and returns 0.
        /// </summary>
        public static int Rewrite(string sActionFile)
        {
            try
            {
                twActionFile = new System.IO.StreamWriter(strActionFile, true);
            }
            catch (Exception e1)
            {
                Logger.log(1, "Error: Transaction rewrite init  " + e1.Message);
                throw new CustomException("Transaction rewrite");
            }
            return 0;
        }

        /// <summary>
        /// Logs the counts and beeps (550 Hz for 500 ms) when sBeep is non-empty and creates,
        /// updates and deletes total more than zero; disables and image updates do not count toward
        /// the beep.
        /// </summary>
        public static void Info(stUpdates stInfo, string sBeep)
        {
            int iChange = 0;
            Logger.log(1, "Account joins    " + stInfo.iJoins);
            Logger.log(1, "Account creates  " + stInfo.iCreates);
            iChange = stInfo.iCreates;
            Logger.log(1, "Account updates  " + stInfo.iUpdates);
            iChange += stInfo.iUpdates;
            Logger.log(1, "Account disables " + stInfo.iDisables);
            Logger.log(1, "Account deletes  " + stInfo.iDelete);
            if (stInfo.iImageUpdates > 0) { Logger.log(1, "Image updates    " + stInfo.iImageUpdates); }
            iChange += stInfo.iDelete;
            if (iChange > 0 )
            {
                if (sBeep.Length > 0)
                {
                    Console.Beep(550, 500);
                }
            }
        }
        /// <summary>
        /// Writes the action dated today.
        /// </summary>
        public static int Write(string strMessage)
        {
            int iReturn = Write(strMessage, "");
            return iReturn;
        }


        /// <summary>
        /// Prefixes a date to one action, writes it to the action and archive files, extends the
        /// chain value and returns 1; an empty message returns 0.
        /// </summary>
        public static int Write(string strMessage, string strDate)
        {
            int iReturn = 0;
            if (twActionFile is null) {
                Logger.log(1, "Error: Transaction write file has not been initialized");
                throw new CustomException("Error: Transaction write");
            }
            if (strMessage.Length == 0){ return 0; }
            try {
                // "Loose" is the marker CheckAccounts passes when no role delay applies, and such
                // actions are not written.
                if (strDate.Equals("Loose")) { return 0; }
                if (strDate.Equals(""))
                {
                    strMessage = strToday + delim1[0] + strMessage;
                }
                else
                {
                    // An action already deferred in the previous file keeps its old date rather
                    // than the one passed in.
                    if (htDeferred.Contains(strMessage)){
                        strMessage = htDeferred[strMessage].ToString() + delim1[0] + strMessage;
                        Logger.log(2, "Transaction Write found deferred record " + strMessage);
                    } else { 
                        strMessage = strDate + delim1[0] + strMessage;
                    }
                }
                twActionFile.WriteLine(strMessage);
                // Flushing after each line puts actions on disk as they are produced.
                twActionFile.Flush();
                twWriteArchive.WriteLine(strMessage);
                twWriteArchive.Flush();
                // The hash covers the full line including its date, which is exactly what
                // GetActions reads back.
                strHash = GetHash(strMessage, strHash);
                Logger.log(4, "Transaction Write " + strMessage);
                iReturn++;
                
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: Transaction Write  " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("Transaction Write");
            }

            return iReturn;
        }
    }
}
