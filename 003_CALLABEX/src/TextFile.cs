using System;
using System.Data;
using System.Collections;

namespace   CALLABEX
{
	/// <summary>
	///TextFile  data source Class
	/// </summary>
	/// <remarks>
	/// Each file must maintain unique columnname.
	/// </remarks>
	public class TextFile
	{
		[Serializable]
		class CustomException : Exception
		{
			public CustomException(String message) : base(message)
			{}    
		}
		public string strVersion = "1.4.10";
		/// <summary>
		/// lookup hastable values for stString value extraction
		/// </summary>
		/// 
		public  Hashtable       htLookupValues      = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// management role metaverse data hash table
		/// </summary>
		/// 
		public  Hashtable       htMetaIndex         = new Hashtable( StringComparer.InvariantCultureIgnoreCase    );
		/// <summary>
		/// staging data hash table
		/// </summary>
		/// 
		public  Hashtable       htStagingIndex      = new Hashtable( StringComparer.InvariantCultureIgnoreCase    );
		/// <summary>
		/// Special attributes Account Name
		/// </summary>
		/// 
		public  string	        strAccountName
		{ 
			get; set;
		}
		/// <summary>
		/// Special attributes Display Name
		/// </summary>
		/// 
		public  string	        strDisplayName
		{ 
			get; set;
		}
		/// <summary>
		/// Special attributes Join Attribute
		/// </summary>
		/// 
		public  string	        strJoin
		{ 
			get; set;
		}
		/// <summary>
		/// Special attributes Manager ID
		/// </summary>
		/// 
		public  string	        strManagerID
		{ 
			get; set;
		}
		/// <summary>
		/// Special attributes Manager RoleName
		/// </summary>
		/// 
		public  string	        strManagerJoin
		{ 
			get; set;
		}
		/// <summary>
		/// Special attributes manager distinquished name
		/// </summary>
		/// 
		public  string	        strManagerName
		{ 
			get; set;
		}
		/// <summary>
		/// Special attributes Role name
		/// </summary>
		/// 
		public  string	        strRole
		{ 
			get; set;
		}
		/// <summary>
		/// attribute's delta-only sync with no extracts
		/// </summary>
		/// 
		public  ArrayList       alNoSync            = new ArrayList();
		/// <summary>
		/// attribute's value must not match any value in this list
		/// </summary>
		/// 
		public  ArrayList       alDelta             = new ArrayList();
		/// <summary>
		/// Schema reference from caller
		/// </summary>
		/// 
		public  Schema          oSchema             = new Schema();
		/// <summary>
		/// Extract from a Textfile
		/// </summary>
		/// <param name="sPathFile">file path and name</param>
		/// <param name="stProperties">property structure</param>
		/// <param name="dt">reference to extracted data</param>
		/// <param name="htUniqueValues">reference to the unique values for Staging collection</param>
		/// <param name="htUniqueAttributes">attributes which must stay unique</param>
		/// <returns>number of records extracted</returns>
		/// <remarks>
		/// 
		public int Extract(string sPathFile, AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes )
		{
			int         iCounter                        = 0;
			int			intIndex;
			int         intRecordCount                  = 0;
			int         i                               = 0;
			bool        boolSearchHeader                = false;
			bool		boolEmpty                       = false;
			string       strLine;
			string       strColumnName ;
			string       strAttributeValues;
			// Room for at most 96 distinct column names per file; a 97th new name throws and
			// aborts the extract.
			string[]    strDuplicateCheck               = new string[96];
			string[]    arrData                         = new string[4];
			// Maps each column name to its slot in strDuplicateCheck. It persists across records,
			// so a name keeps the same slot for the whole file.
			Hashtable htDresses = new Hashtable();

			//
			// Get Property Values
			//
            string sName                            = stProperties.stName;
			string strSchema                        = stProperties.stSchema;
			string strDelimiter                     = stProperties.stDelim;
			string strLinesep                       = stProperties.stRecordSeparator;
			Logger.log(2, "TextFile Version: " + strVersion);
			// Both maps are cleared before the schema read so mappings from an earlier extract on
			// this object do not leak in.
			htMetaIndex.Clear();
			htStagingIndex.Clear();
            try
			{
				int intLength                           = oSchema.ReadSchema( strSchema, "" , htStagingIndex, htMetaIndex  );
				htUniqueAttributes                      = oSchema.htUniqueAttributes;
				strAccountName                          = oSchema.strAccountName;
				strJoin                                 = oSchema.strJoin;
				strDisplayName                          = oSchema.strDisplayName;
				strManagerID                            = oSchema.strManagerID;
				strManagerJoin                          = oSchema.strManagerJoin;
				strManagerName                          = oSchema.strManagerName;
				strRole                                 = oSchema.strRoleGroup;
				alDelta                                 = oSchema.alDelta;
				alNoSync                                = oSchema.alNoSync;

				Logger.log(2 , "TextFile Extract Schema length= " + intLength + " of " + strSchema);
				//
				// Create new data columns for staging
				//
				Adapters.InitializeMeta(dt, htMetaIndex);
				//
				// Open TextFile.txt file and read as data
				//
				System.IO.Stream stReader;
				System.IO.StreamReader fileSource;
				try
				{
					stReader                            = System.IO.File.OpenRead(sPathFile);
					Logger.log(1 ,"Last updated " + System.IO.File.GetLastWriteTime(sPathFile));
					fileSource                          = new System.IO.StreamReader(stReader);
				}
				catch (Exception errMessage)
				{
					Logger.log(1, "Error: TextFile Extract check Read of " + sPathFile + " init  " + errMessage.Message);
					Logger.log(1 , errMessage.StackTrace );
					throw (new CustomException("TextFile Extract"));
				}
				//
				// IF linesep is blank, using double empty lines instead
				//
				if( strLinesep.Length == 0 )
				{
					boolEmpty = true;
				}
				while ((strLine = fileSource.ReadLine()) != null)
				{
					//
					// Sort columns out with data from the file
					//
					intRecordCount++;
					if (strLine.Length == 0)
					{
						//
						// Check for empty data because termed employees don't have a populated inital import file
						//
						if( boolEmpty && boolSearchHeader )
						{
							string strPrint     = "";
							DataRow dr          = dt.NewRow();
							for (i = 0; i < strDuplicateCheck.Length; i++)
							{
								strPrint = strPrint + "," + strDuplicateCheck[i];
							}
							Logger.log(3 , "TextFile Extract " + strPrint);
							if (ExtractAttribute(stProperties, htDresses , strDuplicateCheck, intRecordCount, ref dr, ref htUniqueValues ))
							{
								dt.Rows.Add(dr);
								iCounter++;
							}
							//
							// reset and set header flag
							//
							for (i = 0; i < strDuplicateCheck.Length; i++)
							{
								strDuplicateCheck[i] = "";
							}
							boolSearchHeader = false;
						}

					}
					else if( strLine.Equals( strLinesep ) )// An Item
					{
						string strPrint = "";
						DataRow dr = dt.NewRow();
						for (i = 0; i < strDuplicateCheck.Length; i++)
						{
							strPrint = strPrint + "," + strDuplicateCheck[i];
						}
						Logger.log(3 , "TextFile Extract " + strPrint);
						if (ExtractAttribute(stProperties, htDresses , strDuplicateCheck, intRecordCount, ref dr, ref htUniqueValues ))
						{
							dt.Rows.Add(dr);
							iCounter++;
						}
						//
						// reset and set header flag
						//
						for (i = 0; i < strDuplicateCheck.Length; i++)
						{
							strDuplicateCheck[i] = "";
						}
						boolSearchHeader = false;
					}
					else
					{
						// The line is split on every character of the delimiter string. Any line
						// that does not give exactly two parts, such as a value that contains the
						// delimiter, is logged and dropped.
						arrData = strLine.Split(strDelimiter.ToCharArray());
						if( arrData.Length == 2 )
						{
							strColumnName = arrData[0].Trim();
							strAttributeValues = arrData[1].Trim();
							if (htDresses.Contains(strColumnName))
							{
								// A repeated name inside one record overwrites its slot, so the
								// last value wins.
								intIndex = Convert.ToInt32(htDresses[strColumnName]);
								Logger.log(4, "TextFile Extract Attribute " + intIndex + " -> " + strColumnName + " " + strAttributeValues);
								strDuplicateCheck[intIndex] = strAttributeValues;
							}
							else
							{
								intIndex = htDresses.Count;
								Logger.log(4, "TextFile Extract Attribute " + intIndex + " -> " + strColumnName + " " + strAttributeValues + " new");
								htDresses.Add(strColumnName, intIndex);
								strDuplicateCheck[intIndex] = strAttributeValues;
							}
						}
						else
						{
							Logger.log(1 , "Error: TextFile Extract Attribute has multiple values "  + intRecordCount + " " + strLine );
						}
						// Marks that a record is pending, so the end-of-file block flushes it when
						// the file lacks a trailing separator.
						boolSearchHeader = true;
					}
				}// End While DataLine
				//
				// Last line
				//
				if (boolSearchHeader)
				{
					string strPrint = "";
					DataRow dr = dt.NewRow();
					for (i = 0; i < strDuplicateCheck.Length; i++)
					{
						strPrint = strPrint + "," + strDuplicateCheck[i];
					}
					Logger.log(3 , "TextFile Extract " + strPrint);
					if (ExtractAttribute(stProperties, htDresses, strDuplicateCheck, intRecordCount, ref dr, ref htUniqueValues))
					{
						dt.Rows.Add(dr);
						iCounter++;
					}
					//
					// reset
					//
					for (i = 0; i < strDuplicateCheck.Length; i++)
					{
						strDuplicateCheck[i] = "";
					}
				}
				// Only the underlying stream is closed; on an exception neither reader is closed.
				stReader.Close();
			}
			catch (Exception errMessage)
			{
				Logger.log(1 , "Error: TextFile Extract Exception " + errMessage.Message + " " +  intRecordCount );
				Logger.log(2 ,errMessage.StackTrace );
                throw (new CustomException("TextFile Extract"));
			}
			return(iCounter);
		} //  End function Extract

        /// <summary>
        /// convert textfile data to data table
        /// </summary>
        /// <param name="stProperties">Property Value structure</param>
        /// <param name="htHeader">textfile header hash table with column name to position</param>
        /// <param name="arrLine">textfile column position index</param>
        /// <param name="intRow">textfile line number</param>
        /// <param name="dr">reference to the data for this rowt</param>
        /// <param name="htUniqueValues">reference to the unique values for Staging collection </param>
        /// <returns>bool</returns>
        /// <remarks>
        /// this is the real worker in extract worker
        public  bool ExtractAttribute(AdapterPropertyValues stProperties, Hashtable htHeader, string[] arrLine, int intRow, ref DataRow dr, ref Hashtable htUniqueValues )
        {
            string      strField                = "";
			string       strDisplayNameValue           = "";
			string       strMetaSource            = "";
			bool		boolAdded				= true;
            //
            // Get Property Values
            //
            string sName                    = stProperties.stName;                  // unique resource name
            //
            // Extract the data
            //
			string strExtractMode	        = stProperties.stExtractMode;
			if (strExtractMode.Equals( "Merge", StringComparison.OrdinalIgnoreCase ) ) 
			{
				// In Merge mode each row records the join attribute's name, not its value.
				dr["MergeJoin"] = strJoin;
			}
            try
            {
				//
				// First Derive metadata values
				//
				foreach( DictionaryEntry de in htMetaIndex )
				{
					string sMeta = de.Key.ToString();
					strMetaSource	= htMetaIndex[sMeta].ToString();
					string strMetaValue = "";
					//
					// Get the attribute name
					//
					int htIndex = int.Parse( htHeader[ htMetaIndex[strDisplayName] ].ToString() );
					strDisplayNameValue = arrLine[htIndex];
					//
					// Some data is a fixed singleton, just calc value
					//
					if( strMetaSource.Equals("") )
					{
						if( sMeta.Equals("resource" ) )
						{
							strMetaValue = sName;
						}
					}
					else
					{
						// has index, if not just return an empty value
						if( htHeader.Contains(strMetaSource) )
						{
							strField = htHeader[strMetaSource].ToString();

						}
						else
						{
							// A source column absent from the file maps to -1, which falls into
							// the empty-value branch below.
							strField = "-1";
						}
						int j = int.Parse( strField);
						// Guards slot indexes beyond the array. In practice any index from the
						// header map is below 96.
						if( j >= 0 && j < arrLine.Length )
						{
							strMetaValue = arrLine[j].Trim();
							Logger.log(4,"TextFile ExtractAttribute " + strMetaSource + " ->" + sMeta + " i=" + j + " value =" + strMetaValue );
						}
						else
						{
							strMetaValue = "";
							Logger.log(4 ,"TextFile ExtractAttribute " + strMetaSource + " ->" + sMeta + " value =" );
						}
					}
					// We found it, quite looking
					strMetaValue = Transforms.Transform( oSchema.htEvaluate, sMeta, strMetaValue , htLookupValues, Transaction.delimList[0] );
					//
					// Now Build a datatable entry from each one in htMeta
					//
					dr[sMeta]   = strMetaValue;

				}
				Transforms.Concatenate( oSchema.liConcat, oSchema.htConcat, dr );
				//
				// Compare values, dump record if it fails
				//
				boolAdded               = Adapters.ExtractFilter( stProperties , dr );
				if( boolAdded )
				{
                    //
                    // Found a empty string for AD, skip
                    //
                    if( !string.IsNullOrEmpty( strDisplayNameValue ) )
                    {
                        Logger.log(2 ,"TextFile ExtractAttribute Added " + strDisplayNameValue + "\n");
                    }
                    else
                    {
                        Logger.log(1, "Error: TextFile ExtractAttribute display name = " + htMetaIndex[strDisplayName] + " is blank on row " + intRow);
						throw (new CustomException("TextFile ExtractAttribute"));
					}
				}
				else
				{
					// Filtered rows are deleted here and also not added by the caller. Delete on a
					// detached row only discards it.
					dr.Delete();
				}
            }
            catch (Exception errMessage)
            {
                Logger.log(1, "Error: TextFile ExtractAttribute " + errMessage.Message + " for " + strMetaSource);
                Logger.log(1, errMessage.StackTrace);
				Logger.log(1, "");
                throw (new CustomException("TextFile ExtractAttribute"));
            }

			return( boolAdded );
		} //  End function ExtractAttribute

		/// <summary>
		/// Initialize properties structure for web browsers
		/// </summary>
		/// <returns>properties structure</returns>
		/// <remarks>
		/// 
		public AdapterPropertyValues PropertyInit()
		{
			return new AdapterPropertyValues() { stFilterValueDelim = ":",
				stRandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789"
			};
		}
		/// <summary>
		/// Load properties from file depending on action
		/// </summary>
		/// <param name="sPropertyFile">file where property value are stored</param>
		/// <param name="stProperties">recipient structure of those property values</param>
		/// <param name="sAdapter">Adapter name to stuff in structure</param>
		/// <param name="iProperty">where in the structure to put things (user or connector)</param>
		/// <returns>properties structure and properties file written or read</returns>
		/// <remarks>
		public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
		{
			return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
		}

	} //End Class TextFile
}  // End namespace CALLABEX
