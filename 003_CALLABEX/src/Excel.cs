using CALLABEX;
using ExcelDataReader;
using System;
using System.Collections;
using System.Data;
using System.Globalization;
using System.IO;

namespace CALLABEX
{
    /// <summary>
    /// FOR Excel workbooks (.xlsx and .xls, read through ExcelDataReader)
    /// 
    /// 1.0.0 initial release: one worksheet, first row as header
    /// </summary>
    public class Excel
    {

        public const string strVersion = "1.0.0";

        /// <summary>
        /// local schema
        /// </summary>
        public string strDisplayName { get; set; }
        public string strJoin { get; set; }
        public string strManagerID { get; set; }
        public string strManagerJoin { get; set; }

        /// Initialize the adapter properties with their default values
        /// <returns></returns>
        public AdapterPropertyValues PropertyInit()
        {
            // Shared defaults come first. The Excel-specific values below then override them:
            // colon-separated filter values and the first worksheet of a new workbook.
            AdapterPropertyValues stProperties = new AdapterPropertyValues();
            stProperties = Adapters.PropertyInit(stProperties);
            stProperties.stFilterValueDelim = ":";
            stProperties.stRandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            stProperties.stWorkSheet = "Sheet1";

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
        /// Read the worksheet stWorkSheet of an Excel file to put specified attributes in staging database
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
            int i;
            int iReadCount = 0;
            string strData;
            string strMode = stProperties.stExtractMode;
            string strLoadMode = stProperties.stLoadMode;
            string strSchema = stProperties.stSchema;
            string strWorkSheet = stProperties.stWorkSheet;
            string[] arrLine;
            Hashtable htHeader = new Hashtable();
            htMetaIndex.Clear();
            htStagingIndex.Clear();

            Logger.log(2, "Excel Version: " + Excel.strVersion);

            // Read the local schema
            try
            {
                i = oSchema.ReadSchema(strSchema, strLoadMode, htStagingIndex, htMetaIndex);

                strJoin = oSchema.strJoin;
                strDisplayName = oSchema.strDisplayName;
                strManagerID = oSchema.strManagerID;
                strManagerJoin = oSchema.strManagerJoin;
                // As in CSV, the caller's table is replaced by the schema's unique-attribute table.
                htUniqueAttributes = oSchema.htUniqueAttributes;

                Logger.log(2, "Excel Extract Schema length= " + i + " of " + strSchema);

                // initialize transform variables in the Meta data table
                Adapters.InitializeMeta(dt, htMetaIndex);
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: Excel Extract Exception " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("Excel Extract");
            }

            // get input stream; the reader tells .xlsx from .xls by the file's content
            Stream oStream;
            IExcelDataReader oReader;
            try
            {
                oStream = File.OpenRead(sPathFile);
                Logger.log(2, "Last updated " + File.GetLastWriteTime(sPathFile));
                oReader = ExcelReaderFactory.CreateReader(oStream);
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: Excel Extract Read of " + sPathFile + " init  " + e.Message);
                Logger.log(2, e.StackTrace);
                throw new CustomException("Excel Extract");
            }

            // Loop through reader to read each row of the worksheet
            try
            {
                // The reader starts on the first worksheet
                while (!strWorkSheet.Equals(oReader.Name, StringComparison.OrdinalIgnoreCase))
                {
                    if (!oReader.NextResult())
                    {
                        Logger.log(1, "Error: Excel Extract worksheet \"" + strWorkSheet + "\" not in " + sPathFile);
                        throw new CustomException("Excel Extract");
                    }
                }

                // readheader to htheader
                iReadCount = 1;
                if (!oReader.Read())
                {
                    Logger.log(1, "Error: Excel Extract worksheet \"" + strWorkSheet + "\" has no header row in " + sPathFile);
                    throw new CustomException("Excel Extract");
                }
                arrLine = ReadRow(oReader);
                Logger.log(2, "Excel Extract worksheet " + oReader.Name + " number columns found = " + arrLine.Length);

                for (i = 0; i < arrLine.Length; i++)
                {
                    // A blank header cell names no column. A repeated name throws on Add and fails
                    // the extract.
                    if (arrLine[i].Length > 0)
                    {
                        htHeader.Add(arrLine[i], i);
                        Logger.log(5, "Excel Extract column name " + arrLine[i] + " = " + i);
                    }
                }

                // Check header for staging columns
                foreach (DictionaryEntry sAttr in htStagingIndex)
                {
                    strData = sAttr.Key.ToString();
                    Logger.log(3, "Excel Search attributes in header " + strData);
                    if (strData != "" && !htHeader.ContainsKey(strData))
                    {
                        Logger.log(1, "Error: Excel Extract. Attribute name \"" + strData + "\" not in header of worksheet " + strWorkSheet + " of " + sPathFile);
                        throw new CustomException("Excel Extract");
                    }
                }

                // read rows, parse attributes into staging and save by filling the dataset rows
                while (oReader.Read())
                {
                    // The counter also moves past blank rows, so a logged row number is the row's
                    // number in the worksheet.
                    iReadCount++;
                    arrLine = ReadRow(oReader);
                    if (String.Join("", arrLine).Length == 0)
                    {
                        continue;
                    }
                    DataRow drNew = dt.NewRow();
                    // The MergeJoin column is only written in Merge mode.
                    if (strMode.Equals("Merge", StringComparison.OrdinalIgnoreCase))
                        drNew["MergeJoin"] = strJoin;

                    if (ExtractAttribute(stProperties, htHeader, arrLine, iReadCount, ref drNew, ref htUniqueValues))
                    {
                        dt.Rows.Add(drNew);
                        iCount++;
                    }
                }
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: Excel Extract Read of " + sPathFile + " " + e.Message);
                Logger.log(2, e.StackTrace);
                oReader.Close();
                oStream.Close();
                throw new CustomException("Excel Extract");
            }

            oReader.Close();
            oStream.Close();
            return iCount;
        }

        /// <summary>
        /// The cells of the current row as text. An empty cell gives "", a number its invariant
        /// form, so 1001 stays "1001".
        /// </summary>
        private string[] ReadRow(IExcelDataReader oReader)
        {
            string[] arrLine = new string[oReader.FieldCount];
            for (int i = 0; i < arrLine.Length; i++)
            {
                arrLine[i] = Convert.ToString(oReader.GetValue(i), CultureInfo.InvariantCulture);
            }
            return arrLine;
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
            string strSourceAttr = "";
            string strResource = stProperties.stName;
            bool booAccept = true;

            try
            {
                // Show display name
                int iDispIndex = (int)htHeader[htMetaIndex[strDisplayName]];

                strSourceAttr = arrLine[iDispIndex];
                Logger.log(5, "Excel ExtractAttribute " + strSourceAttr);

                foreach (DictionaryEntry sAttr in htMetaIndex)
                {
                    strAttr = sAttr.Key.ToString();
                    strPos = sAttr.Value.ToString();
                    strData = "";

                    // An empty position means the attribute is not read from the worksheet. Only
                    // "resource" gets a value, the adapter name.
                    if (strPos == "")
                    {
                        if (strAttr.Equals("resource", StringComparison.OrdinalIgnoreCase))
                        {
                            strData = strResource;
                        }
                    }
                    else
                    {
                        // Every staging name was found in the header before the rows were read
                        strData = arrLine[(int)htHeader[strPos]].Trim();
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
                    if (strSourceAttr.Length > 0)
                    {
                        Logger.log(4, "Excel ExtractAttribute Added " + strSourceAttr + "\n");
                    }
                    else
                    {
                        Logger.log(1, "Error: Excel ExtractAttribute display name = " + htMetaIndex[strDisplayName] + " is blank on row " + intRow);
                        throw new CustomException("Excel ExtractAttribute");
                    }
                }
                else
                {
                    Logger.log(4, "Excel ExtractAttribute Skipped ...... " + strSourceAttr + "\n");
                }
            }
            catch (Exception e)
            {
                Logger.log(1, "Error: Excel ExtractAttribute row " + intRow + " " + strSourceAttr);
                Logger.log(1, "Error: Excel ExtractAttribute " + e.Message);
                throw new CustomException("Excel ExtractAttribute");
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
