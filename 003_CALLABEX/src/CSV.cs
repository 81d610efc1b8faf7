using CALLABEX;
using System;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.IO;

namespace CALLABEX
{
    /// <summary>
    /// FOR CSV
    /// 
    /// 1.0.0 initial release
    /// 1.1.0 header optional
    /// 1.2.0 duplicate attribute names
    /// 1.3.0 specify headers based on index
    /// 1.4.0 headers specified by location in Schema for No Header
    /// 1.4.1 checksum
    /// 1.4.2 add unique attributes
    /// </summary>
    public class CSV
    {

        public const string strVersion = "1.4.2";

        /// <summary>
        /// local schema
        /// </summary>
        public string strAccountName { get; set; }
        public string strDisplayName { get; set; }
        public string strJoin { get; set; }
        public string strManagerID { get; set; }
        public string strManagerJoin { get; set; }
        public string strManagerName { get; set; }
        public string strRole { get; set; }

        /// Initialize the adapter properties with their default values
        /// <returns></returns>
        public AdapterPropertyValues PropertyInit()
        {
            // Shared defaults come first. The CSV-specific values below then override them: comma
            // fields, colon-separated filter values, and a header row expected.
            AdapterPropertyValues stProperties = new AdapterPropertyValues();
            stProperties = Adapters.PropertyInit(stProperties);
            stProperties.stDelim = ",";
            stProperties.stFilterValueDelim = ":";
            stProperties.stHeader = "True";
            stProperties.stRandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

            return stProperties;
        }

        /// Load in externalized values, if any for this adapter
        /// <param name="sPropertyFile"></param>
        /// <param name="sAdapter"></param>
        /// <param name="stProperties"></param>
        /// <returns></returns>
        public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
        {
            // Values from the property file replace the defaults set by PropertyInit.
            return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
        }

        /// <summary>
        /// Read CSV file to put specified attributes in staging database
        /// </summary>
        /// <param name="sPathFile"></param>
        /// <param name="stProperties"></param>
        /// <param name="dt"></param>
        /// <param name="htUniqueValues"></param>
        /// <param name="htUniqueAttributes"></param>
        /// <returns></returns>
        public int Extract(string sPathFile, AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
        {
            int iCount = 0;
            int i, j;
            int iReadCount = 0;
            string strLine, strData;
            string strDelim = stProperties.stDelim;
            string strMode = stProperties.stExtractMode;
            string strLoadMode = stProperties.stLoadMode;
            string strResource = stProperties.stName;
            string strSchema = stProperties.stSchema;
            string[] arrLine = new string[96];
            Hashtable htHeader = new Hashtable();
            // Both indexes are instance fields that ReadSchema fills. Clearing them first stops
            // entries from an earlier Extract call on the same object from carrying into this run.
            htMetaIndex.Clear();
            htStagingIndex.Clear();

            Logger.log(2, "CSV Version: " + CSV.strVersion);

            // Read the local schema
            try
            {
                i = oSchema.ReadSchema(strSchema, strLoadMode, htStagingIndex, htMetaIndex);

                strAccountName = oSchema.strAccountName;
                strJoin = oSchema.strJoin;
                strDisplayName = oSchema.strDisplayName;
                strManagerID = oSchema.strManagerID;
                strManagerJoin = oSchema.strManagerJoin;
                strManagerName = oSchema.strManagerName;
                strRole = oSchema.strRoleGroup;
                alDelta = oSchema.alDelta;
                alNoSync = oSchema.alNoSync;
                // This replaces the caller's table through the ref parameter, so after the call
                // the caller holds the schema's unique-attribute table, not the one it passed in.
                htUniqueAttributes = oSchema.htUniqueAttributes;

                Logger.log(2, "CSV Extract Schema length= " + i + " of " + strSchema);

                // initialize transform variables in the Meta data table
                Adapters.InitializeMeta(dt, htMetaIndex);
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: CSV Extract Exception " + e.Message + " " + iReadCount);
                Logger.log(2, e.StackTrace);
                throw new CustomException("CSV Extract");
            }

            // get input stream
            Stream oStream;
            StreamReader oStreamReader;
            try
            {
                oStream = File.OpenRead(sPathFile);
                Logger.log(2, "Last updated " + File.GetLastWriteTime(sPathFile));
                oStreamReader = new StreamReader(oStream);
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: CSV Extract Read of " + sPathFile + " init  " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("CSV Extract");
            }

            // Loop through reader to read each record
            try
            {
                // check that fieldnames in staging are also in the delimited file
                iReadCount = 1;
                // Only the text "False", in any case, means there is no header row. Then every
                // staging key must be an integer column position. Any other value, including
                // "True", makes the first line be read as the header.
                if (stProperties.stHeader.Equals("False", StringComparison.OrdinalIgnoreCase))
                {
                    // headers based on index by hand
                    int iAttr;
                    foreach (DictionaryEntry sAttr in htStagingIndex)
                    {
                        strData = sAttr.Key.ToString();
                        Logger.log(3, "CSV Exract add  " + strData);
                        if (int.TryParse(strData, out iAttr))
                        {
                            // Keys stay as strings so that lookups from the meta index, which also
                            // hold strings, find them. For example, key "3" maps to column 3.
                            htHeader.Add(strData, iAttr);
                        }
                        else
                        {
                            Logger.log(1, "Error: CSV Extract property Header = " + stProperties.stHeader + " Staging attribute is not an integer " + strData);
                            throw new CustomException("CSV Extract");
                        }
                    }
                }
                else
                {
                    // readheader to htheader
                    strLine = oStreamReader.ReadLine();
                    arrLine = Adapters.SplitLine(strLine, strDelim);
                    Logger.log(2, "CSV Extract using delim = " + strDelim + " number columns found = " + arrLine.Length);

                    for (i = 0; i < arrLine.Length; i++)
                    {
                        // Hashtable.Add throws on a repeated column name. The catch below turns
                        // that into a failed extract for the whole file.
                        htHeader.Add(arrLine[i], i);
                        Logger.log(5, "CSV Extract column name " + arrLine[i] + " = " + i);
                    }

                    // Check header for staging columns
                    foreach (DictionaryEntry sAttr in htStagingIndex)
                    {
                        strData = sAttr.Key.ToString();
                        Logger.log(3, "CSV Search attributes in header " + sAttr.Key.ToString());
                        // An empty staging name has no header column to match, so it is passed
                        // over instead of failing the check.
                        if (strData != "" && !htHeader.ContainsKey(strData))
                        {
                            Logger.log(1, "Error: CSV Extract. Attribute name \"" + strData + "\" not in header of " + sPathFile);
                            throw new CustomException("CSV Extract");
                        }
                    }
                }

                // read file, parse attributes into staging and save by filling the dataset rows
                while ((strLine = oStreamReader.ReadLine()) != null)
                {
                    // The counter also moves past blank lines, so a logged row number is the
                    // line's position in the file. With a header row, the first data line is
                    // reported as 2.
                    iReadCount++;
                    if (strLine.Length == 0)
                    {
                        continue;
                    }
                    arrLine = Adapters.SplitLine(strLine, strDelim);
                    DataRow drNew = dt.NewRow();
                    // The MergeJoin column is only written in Merge mode. In other modes it keeps
                    // the table's default.
                    if (strMode.Equals("Merge", StringComparison.OrdinalIgnoreCase))
                        drNew["MergeJoin"] = strJoin;

                    // Rows that the filter rejects are neither added nor counted, so the return
                    // value is the number of accepted rows.
                    if (ExtractAttribute(stProperties, htHeader, arrLine, iReadCount, ref drNew, ref htUniqueValues))
                    {
                        dt.Rows.Add(drNew);
                        iCount++;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: CSV Extract Read of " + sPathFile + " " + e.Message);
                Logger.log(2, e.StackTrace);
                // This path closes the reader, which also closes the underlying stream. The normal
                // path below closes the stream directly.
                oStreamReader.Close();
                throw new CustomException("CSV Extract");
            }

            oStream.Close();
            return iCount;
        }

        /// <summary>
        /// Staging table initialized with metadata.
        /// read each row's attribute based on the metadataindex
        /// </summary>
        /// <param name="stProperties"></param>
        /// <param name="htHeader"></param>
        /// <param name="arrLine"></param>
        /// <param name="intRow"></param>
        /// <param name="dr"></param>
        /// <param name="htUniqueValues"></param>
        /// <returns></returns>
        private bool ExtractAttribute(AdapterPropertyValues stProperties, Hashtable htHeader,
                                string[] arrLine, int intRow, ref DataRow dr, ref Hashtable htUniqueValues)
        {
            string strPos = "";
            string strAttr, strData;
            string strState = "";
            string strSourceAttr = "";
            string strResource = stProperties.stName;
            string strFilterAttribute = stProperties.stFilterAttribute;
            string strFilterValue1 = stProperties.stFilterValue;
            string strMode = stProperties.stExtractMode;
            bool booAccept = true;

            try
            {
                int iPos;

                // Show display name
                int iDispIndex = int.Parse(htHeader[htMetaIndex[strDisplayName]].ToString());

                strSourceAttr = arrLine[iDispIndex];
                Logger.log(5, "CSV ExtractAttribute " + strSourceAttr);

                foreach (DictionaryEntry sAttr in htMetaIndex)
                {
                    strAttr = sAttr.Key.ToString();
                    strPos = htMetaIndex[strAttr].ToString();
                    strData = "";

                    // An empty position means the attribute is not read from the file. Only
                    // "resource" gets a value, the adapter name. Every other such attribute is
                    // stored as an empty string.
                    if (strPos == "")
                    {
                        if (strAttr.Equals("resource", StringComparison.OrdinalIgnoreCase))
                        {
                            strData = strResource;
                        }
                    }
                    else
                    {
                        try
                        {
                            // The indexer returns null for an unknown header key, so ToString
                            // throws here. That is caught and reported as a missing column header.
                            strState = htHeader[strPos].ToString();
                        }
                        catch (Exception e)
                        {
                            Logger.log(1, "Error: CSV ExtractAttribute no such column header " + strPos);
                            Logger.log(5, e.StackTrace);
                            throw new CustomException("CSV ExtractAttribute");
                        }
                        iPos = int.Parse(strState);
                        // A line with fewer fields than the mapped position fails the whole
                        // extract. Such a line is not padded or skipped.
                        if (iPos >= 0 && iPos < arrLine.Length)
                        {
                            strData = arrLine[iPos].Trim();
                        }
                        else
                        {
                            Logger.log(1, "Error: CSV ExtractAttribute no such column " + iPos + " for " + strState);
                            throw new CustomException("CSV ExtractAttribute");
                        }
                    }

                    // apply evals too, if any
                    strData = Transforms.Transform(oSchema.htEvaluate, strAttr, strData, htLookupValues, Transaction.delimList[0]);

                    // add attribute to staging
                    dr[strAttr] = strData;
                }

                // concatenated attributes into staging
                Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);

                // attributes which must be unique
                Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);

                // conditionally add row later in the data table
                booAccept = Adapters.ExtractFilter(stProperties, dr);

                if (booAccept)
                {
                    // A blank display name is an error only for accepted rows. Skipped rows are
                    // just logged.
                    if (strSourceAttr.Length > 0)
                    {
                        Logger.log(4, "CSV ExtractAttribute Added " + strSourceAttr + "\n");
                    }
                    else
                    {
                        Logger.log(1, "Error: CSV ExtractAttribute display name = " + htMetaIndex[strDisplayName] + " is blank on row " + intRow);
                        throw new CustomException("CSV ExtractAttribute");
                    }
                }
                else
                {
                    Logger.log(4, "CSV ExtractAttribute Skipped ...... " + strSourceAttr + "\n");
                }
            }
            catch (Exception e)
            {
                // Every failure inside a row ends up here, including the CustomExceptions thrown
                // above. The row number and display name are logged before the extract is aborted.
                Logger.log(1, "Error: CSV ExtractAttribute line " + intRow + " " + strSourceAttr);
                Logger.log(1, "Error: CSV ExtractAttribute " + e.Message);
                throw new CustomException("CSV ExtractAttribute");
            }

            return booAccept;
        }

        /// <summary>
        /// These comparers make schema names match regardless of case. htHeader uses the default
        /// comparer, so header lookups are case-sensitive.
        /// </summary>
        public Hashtable htLookupValues = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        public Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        public Hashtable htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        public ArrayList alDelta = new ArrayList();                         /// load these attributes for any delta
        public ArrayList alNoSync = new ArrayList();                        /// do not load these attributes in delta
        public Schema oSchema = new Schema();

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
