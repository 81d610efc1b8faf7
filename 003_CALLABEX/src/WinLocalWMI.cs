/*
 * Reads the user accounts of a Windows machine over WMI into a DataTable whose columns come from a
 * schema. Extract loads the schema into the shared htMetaIndex and htStagingIndex tables and
 * connects to root\CIMv2 on the resource. It then queries Win32_UserAccount and fills one row per
 * account through ExtractAttribute. ExtractAttribute reads htMetaIndex, so Extract must fill that
 * table before rows are built. PropertyInit and PropertyLoad produce the property values that
 * Extract consumes.
 */
using System;
using System.Data;
using System.Collections;
using System.DirectoryServices;
using ActiveDs;
using System.Management;
using System.Security.Principal;
using System.Xml.Serialization;
using System.Security.Cryptography;

namespace CALLABEX
{
    public class WinLocalWMI
    {
        public string strVersion = "1.4.10";
        public Hashtable htLookupValues = new Hashtable();
        public Hashtable htStagingIndex = new Hashtable();
        /// <summary>
        /// Maps each DataTable column name to the WMI property that supplies its value, and is
        /// filled by ReadSchema inside Extract.
        /// </summary>
        public Hashtable htMetaIndex = new Hashtable();
        public ArrayList alDelta = new ArrayList();
        public ArrayList alNoSync = new ArrayList();
        private Hashtable htGroups = new Hashtable();
        public Schema oSchema = new Schema();
        public string strAccountName { get; set; }
        public string strJoin { get; set; }
        public string strDisplayName { get; set; }

        // extractData - for each name return the metaview set

        [Serializable()]
        private class CustomException : System.Exception
        {
            public CustomException(string message)
                : base(message)
            {
            }
        }

        // -------------------------------------------------------------

        public bool ExtractAttribute(string sResourceName, ManagementBaseObject oWMI, DataRow dr)
        {
            // Declared outside the try block so the catch can report which WMI property was being
            // read when the failure happened.
            string strPlatformKey = "";
            try
            {
                foreach (DictionaryEntry de in htMetaIndex)
                {
                    string sAttribute = de.Key.ToString();
                    strPlatformKey = htMetaIndex[sAttribute].ToString();

                    String strValue = "";
                    // The "resource" column takes the name passed in by the caller rather than a
                    // WMI value, so every row of one extraction carries the same value there.
                    if (sAttribute.Equals("resource"))
                    {
                        strValue = sResourceName;
                    }
                    else
                    {
                        // A column mapped to an empty property name stays an empty string; a
                        // property whose value is null also becomes an empty string through
                        // Convert.ToString.
                        if (!strPlatformKey.Equals(""))
                            strValue = Convert.ToString(oWMI[strPlatformKey]);
                    }
                    dr[sAttribute] = strValue;
                }
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: ActiveDirectory MapAttribute " + e.Message + " for " + strPlatformKey);
                Logger.log(2, e.StackTrace);
                Logger.log(2, "");
                // Any failure is rethrown as CustomException with only the message kept, and the
                // row being filled is left partly set.
                throw new CustomException("ActiveDirectory ExtractAttribute " + e.Message + " for " + strPlatformKey);
            }
            return true;
        }

        /// <summary>
        /// Returns the number of accounts added; a null table is replaced by a new one, and rows
        /// are appended to an existing one.
        /// </summary>
        public int Extract(AdapterPropertyValues stProperties, ref DataTable dt)
        {
            string sName = stProperties.stName;
            string sResource = stProperties.stResource;
            string sAdminAccount = stProperties.stAdminAccount;
            string sSchema = stProperties.stSchema;
            string sExtractMode = stProperties.stExtractMode;

            int iEntryCount = 0;
            string[] fields = new string[4];
            string[,] replaceValues = new string[128, 2];

            if (dt == null)
            {
                dt = new DataTable();
            }

            // The whole process exits with -1 here, not just this call, when
            // Transaction.AdminRole() returns false.
            if (!Transaction.AdminRole())
            {
                Console.WriteLine("Error: WinlocalWMI must be run as an admin");
                System.Environment.Exit(-1);
            }

            // Both indexes are cleared so that mappings from an earlier call cannot add to the
            // columns of this schema.
            htMetaIndex.Clear();
            htStagingIndex.Clear();
            int iAttributeCount = oSchema.ReadSchema(sSchema, sExtractMode, htStagingIndex, htMetaIndex);
            strJoin = oSchema.strJoin;
            strDisplayName = oSchema.strDisplayName;
            alNoSync = oSchema.alNoSync;
            Adapters.InitializeMeta(dt, htMetaIndex);
            // This check comes after the columns are set up but before any connection, so a schema
            // without a join property fails without contacting the machine.
            if (strJoin.Equals(""))
            {
                Logger.log(1, "Error: HomeShare Schema " + sSchema + " has no join property");
                throw new CustomException("HomeShare Schema");
            }

            try
            {
                ConnectionOptions connection = new ConnectionOptions();
                // With no admin account the options are set to null, so the connection uses the
                // credentials of the running process.
                if (sAdminAccount.Length > 0)
                {
                    connection.Username = sAdminAccount;
                    connection.Password = stProperties.stPasswd;
                }
                else
                {
                    connection = null;
                }
                Logger.log(2, "Windows loadWMI \\\\" + sResource + "\\root\\CIMv2");
                // For a resource "host1" the scope path becomes \\host1\root\CIMv2.
                ManagementScope scope = new System.Management.ManagementScope("\\\\" + sResource + "\\root\\CIMv2", connection);
                scope.Connect();


                // Select all management classes using Managemnet Query 
                ObjectQuery objQuery = new ObjectQuery("SELECT * FROM Win32_UserAccount");

                // Use ManagementObjectSearcher to execute Queries 
                ManagementObjectSearcher objSearcher = new ManagementObjectSearcher(scope, objQuery);

                // no filter, add all objects to new meta
                foreach (ManagementObject oWMI in objSearcher.Get())
                {
                    DataRow dr = dt.NewRow();
                    ExtractAttribute(sName, oWMI, dr);
                    dt.Rows.Add(dr);
                    // A failure at this point comes after the row has already been added, so that
                    // row stays in the table when the exception is thrown.
                    Logger.log(2, "Added " + oWMI["Name"].ToString());
                    iEntryCount++;
                }

            }
            catch (Exception e)
            {
                // Errors from ExtractAttribute end up here too and are reported as a connection
                // failure.
                Logger.log(1, "Error: Windows WMI load: " + e.Message + " Cannot connect to " + sResource);
                Logger.log(1, e.StackTrace);
                throw new CustomException("WMI load load");
            }
            return iEntryCount;
        }

        public AdapterPropertyValues PropertyInit()
        {
            // Fields not set here, such as the admin account and password, keep their defaults
            // until PropertyLoad fills them.
            AdapterPropertyValues stProperties = new AdapterPropertyValues()
            {
                stName = "",
                stResource = "initial",
                stSchema = "initial",
                stExtractMode = "",
                stFilterAttribute = "",
                stFilterValue = ""
            };

            return stProperties;
        }

        public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
        {
            // Delegates fully to the shared Adapters loader, so this class adds no handling of its
            // own.
            return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
        }
    }
}
