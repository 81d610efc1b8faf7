using CALLABEX;
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Globalization;
using System.Reflection;

namespace CALLABEX
{
    /// <summary>
    /// FOR Windows event logs: account activity read through System.Diagnostics.EventLog
    /// 
    /// 1.0.0 initial release
    /// 
    /// Resource is the name of the log, e.g. Security. Each entry that names an account gives
    /// one row per account, from the account's last entry in the log. Staging names are
    /// properties of the log entry (TimeGenerated, InstanceId, Source, EntryType, MachineName,
    /// Message ...). The staging name UserName is the account: the entry's UserName, or when that
    /// is blank the last "Account Name:" in its message, as the Security log writes it; any
    /// DOMAIN\ part is dropped. Times are written as yyyy-MM-dd HH:mm:ss.
    /// </summary>
    public class WindowsLog
    {

        public const string strVersion = "1.0.0";

        /// Initialize the adapter properties with their default values
        /// <returns></returns>
        public AdapterPropertyValues PropertyInit()
        {
            AdapterPropertyValues stProperties = new AdapterPropertyValues();
            stProperties = Adapters.PropertyInit(stProperties);
            stProperties.stFilterValueDelim = ":";

            return stProperties;
        }

        /// Load in externalized values, if any for this adapter
        /// <param name="sPropertyFile"></param>
        /// <param name="sAdapter"></param>
        /// <param name="stProperties"></param>
        /// <returns></returns>
        public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
        {
            return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
        }

        /// <summary>
        /// Read the event log to put the last activity of each account in staging database
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="dt"></param>
        /// <param name="htUniqueValues"></param>
        /// <param name="htUniqueAttributes"></param>
        /// <returns></returns>
        public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
        {
            int iCount = 0;
            int i;
            int iReadCount = 0;
            string strAccount, strData;
            string strLog = stProperties.stResource;
            string strLoadMode = stProperties.stLoadMode;
            string strSchema = stProperties.stSchema;
            Hashtable htAccounts = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            ArrayList alAccounts = new ArrayList();
            htMetaIndex.Clear();
            htStagingIndex.Clear();

            Logger.log(2, "WindowsLog Version: " + WindowsLog.strVersion);

            // Read the local schema
            try
            {
                i = oSchema.ReadSchema(strSchema, strLoadMode, htStagingIndex, htMetaIndex);
                htUniqueAttributes = oSchema.htUniqueAttributes;

                Logger.log(2, "WindowsLog Extract Schema length= " + i + " of " + strSchema);

                // Check that staging names are properties of a log entry
                foreach (DictionaryEntry sAttr in htStagingIndex)
                {
                    strData = sAttr.Key.ToString();
                    if (!strData.Equals("UserName", StringComparison.OrdinalIgnoreCase) && typeof(EventLogEntry).GetProperty(strData, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase) == null)
                    {
                        Logger.log(1, "Error: WindowsLog Extract. Attribute name \"" + strData + "\" is not a property of an event log entry");
                        throw new CustomException("WindowsLog Extract");
                    }
                }

                // initialize transform variables in the Meta data table
                Adapters.InitializeMeta(dt, htMetaIndex);
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: WindowsLog Extract Exception " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("WindowsLog Extract");
            }

            EventLog oEventLog = null;
            try
            {
                oEventLog = new EventLog(strLog);
                // Count throws for a log that does not exist
                Logger.log(2, "WindowsLog Extract log " + strLog + " entries " + oEventLog.Entries.Count);

                // The log lists entries oldest first, so the last accepted entry of an account
                // gives its row.
                foreach (EventLogEntry oEntry in oEventLog.Entries)
                {
                    iReadCount++;
                    strAccount = GetAccount(oEntry);
                    if (strAccount.Length == 0)
                    {
                        Logger.log(5, "WindowsLog Extract no account in entry " + oEntry.Index);
                        continue;
                    }
                    DataRow drNew = dt.NewRow();
                    if (ExtractAttribute(stProperties, oEntry, strAccount, ref drNew))
                    {
                        if (!htAccounts.ContainsKey(strAccount))
                        {
                            alAccounts.Add(strAccount);
                        }
                        htAccounts[strAccount] = drNew;
                    }
                }

                foreach (string sAccount in alAccounts)
                {
                    DataRow dr = (DataRow)htAccounts[sAccount];
                    // attributes which must be unique
                    Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);
                    dt.Rows.Add(dr);
                    Logger.log(4, "WindowsLog Extract Added " + sAccount);
                    iCount++;
                }
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: WindowsLog Extract Read of " + strLog + " entry " + iReadCount + " " + e.Message);
                Logger.log(2, e.StackTrace);
                if (oEventLog != null)
                {
                    oEventLog.Close();
                }
                throw new CustomException("WindowsLog Extract");
            }

            oEventLog.Close();
            return iCount;
        }

        /// <summary>
        /// The account an entry is about, without its domain, or "" if it names none
        /// </summary>
        private string GetAccount(EventLogEntry oEntry)
        {
            string strAccount = oEntry.UserName;
            if (String.IsNullOrEmpty(strAccount))
            {
                // A Security log message names the subject first and the account the event is
                // about last.
                string strMessage = oEntry.Message ?? "";
                int iPos = strMessage.LastIndexOf("\tAccount Name:", StringComparison.OrdinalIgnoreCase);
                if (iPos < 0)
                {
                    return "";
                }
                strAccount = strMessage.Substring(iPos + "\tAccount Name:".Length).Split('\r', '\n')[0];
            }
            return strAccount.Substring(strAccount.LastIndexOf('\\') + 1).Trim();
        }

        /// <summary>
        /// Staging table initialized with metadata.
        /// read each entry's attribute based on the metadataindex
        /// </summary>
        private bool ExtractAttribute(AdapterPropertyValues stProperties, EventLogEntry oEntry, string strAccount, ref DataRow dr)
        {
            string strAttr, strPos, strData;
            object oValue;
            bool booAccept = true;

            try
            {
                foreach (DictionaryEntry sAttr in htMetaIndex)
                {
                    strAttr = sAttr.Key.ToString();
                    strPos = sAttr.Value.ToString();
                    strData = "";

                    if (strPos == "")
                    {
                        if (strAttr.Equals("resource", StringComparison.OrdinalIgnoreCase))
                        {
                            strData = stProperties.stName;
                        }
                    }
                    else if (strPos.Equals("UserName", StringComparison.OrdinalIgnoreCase))
                    {
                        strData = strAccount;
                    }
                    else
                    {
                        oValue = typeof(EventLogEntry).GetProperty(strPos, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase).GetValue(oEntry, null);
                        if (oValue is DateTime)
                        {
                            strData = ((DateTime)oValue).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        }
                        else
                        {
                            strData = Convert.ToString(oValue, CultureInfo.InvariantCulture).Trim();
                        }
                    }

                    // apply evals too, if any
                    strData = Transforms.Transform(oSchema.htEvaluate, strAttr, strData, htLookupValues, Transaction.delimList[0]);

                    // add attribute to staging
                    dr[strAttr] = strData;
                }

                // concatenated attributes into staging
                Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);

                // conditionally take the entry
                booAccept = Adapters.ExtractFilter(stProperties, dr);
                if (!booAccept)
                {
                    Logger.log(5, "WindowsLog ExtractAttribute Skipped entry " + oEntry.Index + " of " + strAccount);
                }
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: WindowsLog ExtractAttribute entry " + oEntry.Index + " " + strAccount);
                Logger.log(1, "Error: WindowsLog ExtractAttribute " + e.Message);
                throw new CustomException("WindowsLog ExtractAttribute");
            }

            return booAccept;
        }

        public Schema oSchema = new Schema();
        private Hashtable htLookupValues = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        private Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        private Hashtable htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

        /// <summary>
        /// the extract failed
        /// </summary>
        [Serializable]
        class CustomException : Exception
        {
            public CustomException(string message) : base(message)
            {
            }

        }

    }

}
