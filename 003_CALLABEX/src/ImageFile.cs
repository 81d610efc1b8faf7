/*
 * Builds a DataTable with one row per file in a directory, using a schema that maps each output
 * column to a source: the directory, the file name, the creation date, the image width, height or
 * size, or a numeric image property id. Extract first runs ReadSchema to fill the meta index and
 * the schema's evaluate, concatenation and uniqueness settings, then reads those for every file.
 * ExtractEXIF reads all properties of an image once into a per-file hashtable and answers later
 * lookups for that file from it. Rows that fail any attribute filter are deleted and not counted;
 * PropertyInit and PropertyLoad build the settings Extract reads.
 */
using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Web;
using System.Text;
using System.Data.SqlClient;
using System.Security.Cryptography;
using System.Drawing;
using System.Drawing.Imaging;

namespace CALLABEX
{
    public class ImageFile
    {
        //properties

        public string strVersion = "1.4.10";

        /// <summary>
        /// Passed to every Transform call so lookups can use it; keys are matched without regard to
        /// case.
        /// </summary>
        public Hashtable htLookupValues = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        /// <summary>
        /// Maps each output column name to its source specifier; ReadSchema fills it and
        /// Adapters.InitializeMeta turns its keys into table columns.
        /// </summary>
        public Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        public Hashtable htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
        public ArrayList alDelta = new ArrayList();
        /// <summary>
        /// Replaced by the schema's list on each Extract call, so values set before the call are
        /// lost.
        /// </summary>
        public ArrayList alNoSync = new ArrayList();

        //support
        public Schema oSchema = new Schema();


        // Properties
        public string strAccountName{get;set;}
        /// <summary>
        /// Like strAccountName and strJoin, this is copied from the schema during Extract and is
        /// only meaningful after that call.
        /// </summary>
        public string strDisplayName{get;set;}
        public string strJoin { get; set; }

        //method extract from ImageFile
        public int Extract(AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
        {
            // load values from system adapter property file
            string stLoadMode = stProperties.stLoadMode;
            string stResource = stProperties.stResource;
            string stName = stProperties.stName;
            string stSchema = stProperties.stSchema;

            // local variables
            string strMetadata, strImageValue, strMetaValue;
            int recordCount = 0;
            int counter;
            bool result = true;
            Hashtable htImage;
            try
            {
                // The table is passed by ref, so a caller may pass null and get back the table
                // created here.
                if (dt == null) dt = new DataTable();

                // Must run before InitializeMeta, because it fills htMetaIndex, which defines the
                // columns each row will have.
                counter = oSchema.ReadSchema(stSchema, stLoadMode, htStagingIndex, htMetaIndex);
                htUniqueAttributes = oSchema.htUniqueAttributes;
                strAccountName = oSchema.strAccountName;
                strJoin = oSchema.strJoin;
                strDisplayName = oSchema.strDisplayName;
                alNoSync = oSchema.alNoSync;
                
                Logger.log(2, "ImageFile Extract Schema length= " + counter + " of " + stSchema);

                // create data table to hold extracted results
                Adapters.InitializeMeta(dt, htMetaIndex);

                // Only files directly in the resource directory are listed, with no subfolders; a
                // missing directory throws and ends up in the catch below.
                string[] fileList = Directory.GetFiles(stResource);

                foreach (string fileName in fileList)
                {
                    result = true;
                    // A fresh cache per file makes ExtractEXIF read each image at most once,
                    // however many image columns the schema asks for.
                    htImage = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
                    // The row is added before its values are known; a rejected row is removed
                    // later with Delete, which drops a newly added row from the table outright.
                    DataRow row = dt.NewRow();
                    dt.Rows.Add(row);

                    Logger.log(5, "ImageFile Extract " + fileName);
                    foreach (DictionaryEntry metaKey in htMetaIndex)
                    {
                        strMetadata = metaKey.Key.ToString();
                        strImageValue = fileName;

                        strMetaValue = htMetaIndex[strMetadata].ToString();
                        // This test uses the column name, not its source, so a column named
                        // resource always gets the directory path.
                        if (strMetadata.Equals("resource", StringComparison.OrdinalIgnoreCase))
                            strImageValue = stResource;
                        else if (strMetaValue.Equals("FileName", StringComparison.OrdinalIgnoreCase))
                        {
                            strImageValue = fileName;
                        }
                        else if (strMetaValue.Equals(""))
                        {
                            strImageValue = "";
                        }
                        else if (strMetaValue.Equals("FileCreateDate", StringComparison.OrdinalIgnoreCase))
                        {
                            // Formatted as a short date in the current culture, so the text
                            // depends on the machine's settings.
                            strImageValue = File.GetCreationTime(fileName).ToShortDateString();
                        }
                        else if (strMetaValue.Equals("height", StringComparison.OrdinalIgnoreCase))
                        {
                            strImageValue = ExtractEXIF(fileName, htImage, strMetaValue);
                        }
                        else if (strMetaValue.Equals("width", StringComparison.OrdinalIgnoreCase))
                        {
                            strImageValue = ExtractEXIF(fileName, htImage, strMetaValue);
                        }
                        else if (strMetaValue.Equals("size", StringComparison.OrdinalIgnoreCase))
                        {
                            strImageValue = ExtractEXIF(fileName, htImage, strMetaValue);
                        }
                        else if (Adapters.IsNumeric(strMetaValue))
                        {
                            // A numeric source is taken as an image property id in decimal, looked
                            // up among the cached properties; an id the image lacks gives an empty
                            // string.
                            strImageValue = ExtractEXIF(fileName, htImage, strMetaValue);
                            // The value is logged only when the image actually has that property.
                            if (htImage.Contains(strMetaValue))
                                Logger.log(5, "ImageFile Extract " + fileName + " EXIF " + strMetaValue + "=" + strImageValue);
                        }
                        else
                        {
                            strImageValue = "";
                        }

                        if (oSchema.htEvaluate.Contains(strMetadata))
                        {
                            // Transform gets the first entry of Transaction.delimList as its
                            // delimiter.
                            strImageValue = Transforms.Transform(oSchema.htEvaluate, strMetadata, strImageValue, htLookupValues, Transaction.delimList[0]);
                            Logger.log(5, "ImageFile ExtractAttribute Transform " + strMetaValue + " ->" + strMetadata + " value =" + strImageValue);
                        }

                        if (oSchema.htEvaluate.Contains(strMetadata))
                        {
                            // When the evaluate expression contains "date" in any case, a value in
                            // the image property form yyyy:MM:dd HH:mm:ss becomes a short date;
                            // any other text is left as it is.
                            if (oSchema.htEvaluate[strMetadata].ToString().ToLower().Contains("date"))
                            {
                                DateTime imageDate;
                                if (DateTime.TryParseExact(strImageValue, "yyyy:MM:dd HH:mm:ss", System.Globalization.CultureInfo.CurrentCulture, System.Globalization.DateTimeStyles.None, out imageDate))
                                {
                                    strImageValue = imageDate.ToShortDateString();
                                }
                            }
                        }

                        // Every attribute's filter must accept its value for the row to be kept.
                        result &= Adapters.ExtractAttributeFilter(stProperties, strMetadata, strImageValue);

                        row[strMetadata] = strImageValue.Trim();

                        // Both calls run once per attribute inside the loop, so each call sees the
                        // row with only the columns set so far.
                        Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, row);
                        Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, row);
                    }

                    if (result)
                    {
                        recordCount += 1;
                    }
                    else
                    {
                        row.Delete();
                    }

                    // Frees the cached properties before the next file.
                    htImage.Clear();
                }
            }
            catch (Exception exc) {
                Logger.log(1, "Error: ImageFile Extract Exception " + exc.Message);
                Logger.log(2, exc.StackTrace);
                // The original message and stack trace are only logged; the caller gets a
                // CustomException with a fixed message.
                throw new CustomException("ImageFile Extract");
            }

            return recordCount;

        }//Extract

        //support image EXIF
        public static string ExtractEXIF(string strImageFile, Hashtable htProps, string strTag)
        {
            string strValue = "";
            string strTemp = "";
            try
            {
                // Only the first call for a file reads the image; later calls only look up strTag
                // in the filled cache.
                if (htProps.Count == 0)
                {
                    long imageSize = new FileInfo(strImageFile).Length;
                    // A zero-length file is skipped and the cache stays empty, so every later call
                    // for it repeats this size check and returns an empty string.
                    if (imageSize > 0)
                    {
                        // Throws for a file that is not a readable image; the catch logs it and
                        // the call returns an empty string.
                        Image img = Image.FromFile(strImageFile);
                        string strType, strPropValue;

                        PropertyItem[] pList = img.PropertyItems;
                        foreach (PropertyItem p in pList)
                        {
                            strType = p.Type.ToString();
                            strTemp = strTemp + p.Id.ToString() + "/" + strType + " ";
                            // Type 1 holds bytes, decoded here as UTF-16 with the last character
                            // dropped; type 2 is ASCII text ending in a terminator byte, which is
                            // cut off, so the five bytes "ABCD" plus a zero byte give "ABCD".
                            if (strType.Equals("1"))
                            {
                                byte[] number = p.Value;
                                strPropValue = System.Text.Encoding.Unicode.GetString(number);
                                if (strPropValue.Length > 0)
                                    strPropValue = strPropValue.Substring(0, strPropValue.Length - 1);
                            }
                            else if (strType.Equals("2"))
                            {
                                byte[] number = p.Value;
                                strPropValue = System.Text.Encoding.ASCII.GetString(number);
                                if (number.Length > 0)
                                    strPropValue = strPropValue.Substring(0, number.Length - 1);
                            }
                            else
                            {
                                // Properties of any other type are cached with an empty value, so
                                // their ids exist but give nothing.
                                strPropValue = "";
                            }
                            // Hashtable.Add throws on a repeated id, which would end the read
                            // through the catch and return an empty string.
                            htProps.Add(p.Id.ToString(), strPropValue);
                        }
                        Logger.log(4, "ImageFile ExtractEXIF number of properties " + pList.Length + " " + strTemp);
                        htProps.Add("width", img.Width.ToString());
                        htProps.Add("height", img.Height.ToString());
                        // Size.ToString gives text of the form {Width=640, Height=480}, not a byte
                        // count.
                        htProps.Add("size", img.Size.ToString());
                        img.Dispose();
                    }
                    else
                    {
                        Logger.log(4, "ImageFile ExtractEXIF zero length file " + strImageFile);
                    }
                }
                if (htProps.Contains(strTag))
                {
                    strValue = htProps[strTag].ToString();
                }

            }
            catch (Exception exc)
            {
                Logger.log(1,"Error: ImageFile ExtractEXIF " + strImageFile + " " + exc.Message);
                Logger.log(2, exc.StackTrace);
            }
            return strValue;

        }//ExtractEXIF

        //method propertyInit from ImageFile
        public AdapterPropertyValues PropertyInit()
        {
            // Common defaults come from Adapters.PropertyInit, and the assignments after it
            // override them for this adapter.
            AdapterPropertyValues stProperties = new AdapterPropertyValues();
            stProperties = Adapters.PropertyInit(stProperties);
            stProperties.stExtractMode = "add";
            stProperties.stFilterValueDelim = ":";
            stProperties.stLoadMode = "U";
            stProperties.stRandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
            return stProperties;
        }     

        //method propertyLoad from extract ImageFile
        public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter,AdapterPropertyValues stProperties,int iProperty)
        {
            // All reading is delegated to the shared loader; the returned object, not the
            // argument, holds the loaded values.
            stProperties = Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
            return stProperties;
        }

        /// <summary>
        /// Thrown when the ImageFile adapter encounters an exception
        /// </summary>
        [Serializable()]
        class CustomException : System.Exception
        {
            /// <summary>
            /// Extract throws this with only the adapter name as its message.
            /// </summary>
            public CustomException(string message) : base(message) { }
        }//CustomException
    }//ImageFile


}//CALLABEX
