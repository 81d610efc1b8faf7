using System;
using System.Data;
using System.Collections;
using System.IO;

namespace CALLABEX
{
	public class LDIF
	{
		public string strVersion = "1.4.11";   // CALLABEX version number
		[Serializable]
		private class CustomException : Exception
		{
			public CustomException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// Parses one LDIF file into dt, one row per entry, and returns how many rows were added; a
		/// null dt is replaced with a new table.
		/// </summary>
		public int Extract(AdapterPropertyValues stProperties, string sPathFile, ref DataTable dt)
		{
			int intCount = 0;
			int intLength;
			int intRow = 0;
			int intAttributes;
			string sResourceName;          // Name of resource being extracted
			string sSchema;                // Meta data for resource being extracted
			string sLoadMode;              // Load mode, Staging, identity, Full or Delta, etc.

			string sDelim = ":";
			string strLine;
			string strKey;
			string strValue;
			// Holds at most 96 distinct attribute names per file; a 97th new name makes the index
			// overflow and the whole extract fail through the outer catch.
			string[] strRow = new string[96];
			string[] strAttVal = new string[4];

			Hashtable htHeader = new Hashtable();

			sResourceName = stProperties.stName;
			sSchema = stProperties.stSchema;
			sLoadMode = stProperties.stLoadMode;

			// Both indexes are cleared before ReadSchema refills them, so a second call on the
			// same instance does not keep the previous schema's mappings.
			htMetaIndex.Clear();
			htStagingIndex.Clear();

			Logger.log(2, "LDIF Version: " + strVersion);

			try
			{
				if (dt == null)
				{
					dt = new DataTable();
				}

				intLength = oSchema.ReadSchema(sSchema, sLoadMode, htStagingIndex, htMetaIndex);
				strAccountName = oSchema.strAccountName;
				strJoin = oSchema.strJoin;
				strDisplayName = oSchema.strDisplayName;
				alNoSync = oSchema.alNoSync;  // Get list of attributes not allowed to be syncronized in target
				alDelta = oSchema.alDelta;

				Logger.log(2, "LDIF Extract Schema length= " + intLength + " of " + sSchema);

				// Build a struture to manage the results table
				Adapters.InitializeMeta(dt, htMetaIndex);

				Stream stream;
				StreamReader sr;
				try
				{
					stream = File.OpenRead(sPathFile);
					Logger.log(1, "Last updated " + File.GetLastWriteTime(sPathFile));
					sr = new StreamReader(stream);
				}
				catch (Exception ex)
				{
					Logger.log(1, "Error: LDIF Extract check Read of " + sPathFile + " init  " + ex.Message);
					Logger.log(1, ex.StackTrace);
					throw new CustomException("LDIF Extract");
				}

				// -1 means no attribute line has been seen in the current entry yet, so a
				// continuation line cannot be appended.
				intAttributes = -1;
				while ((strLine = sr.ReadLine()) != null)
				{
					intRow++;
					// A blank line flushes an entry; an entry left open at end of file is flushed
					// after the loop.
					if (strLine.Length == 0)  // First blank line indicates end of header
					{
						DataRow dr = dt.NewRow();

						// Simple dump of returned values
						string strMsg = "";
						for (int i = 0; i < strRow.Length; i++)
						{
							strMsg = strMsg + "," + strRow[i];
						}

						Logger.log(3, "LDIF Extract " + strMsg);

						// htHeader is never reset between entries, so a column's position is fixed
						// by its first appearance anywhere in the file.
						if (ExtractAttribute(sResourceName, htHeader, strRow, intRow, dr))
						{   // Should add this entry into the output table
							intCount++;
							dt.Rows.Add(dr);
						}

						// Clear the array to hold the return values
						for (int i = 0; i < strRow.Length; i++)
						{
							strRow[i] = "";
						}
						intAttributes = -1;
					}
					else
					{
						// Only the first ':' separates the name from the value, so values may
						// themselves contain ':'. A base64 value ("name:: value") keeps its
						// leading ':' and is decoded in ExtractAttribute.
						strAttVal = strLine.Split(sDelim.ToCharArray(), 2);
						// A line with no ':' is read as a continuation; the first character, the
						// folding space, is dropped before appending.
						if (strAttVal.Length == 1)
						{  // Only one piece
							if (intAttributes >= 0)
							{
								//Extended attribute has no name and should be added to the previous one line allowing long attributes with embedded blank
								strRow[intAttributes] = strRow[intAttributes] + strLine.Substring(1);
							}
							else
							{
								Logger.log(1, " LDIF Extract line " + intRow + " has leading blank");
								Logger.log(1, strLine);
							}
						}
						else if (strAttVal.Length == 2)
						{  // Two pieces is normal
							strKey = strAttVal[0].Trim();
							strValue = strAttVal[1].Trim();

							// If the attribute appears more than once it will be appended to the first occurrence
							if (htHeader.Contains(strKey))
							{
								// A repeated attribute overwrites the earlier value in the same
								// slot rather than appending to it.
								intAttributes = Convert.ToInt32(htHeader[strKey]);
								Logger.log(4, "LDIF Extract attribute " + intAttributes + " -> " + strKey + " " + strValue);
								strRow[intAttributes] = strValue;
							}
							else
							{
								// New names get the next free slot, so slot numbers follow the
								// order in which names first occur in the file.
								intAttributes = htHeader.Count;
								Logger.log(4, "LDIF Extract Attribute " + intAttributes + " -> " + strKey + " " + strValue + " new");
								htHeader.Add(strKey, intAttributes);
								strRow[intAttributes] = strValue;
							}
						}
						else
						{
							Logger.log(2, "Error: LDIF Extract Attribute has multiple values in row " + intRow + " " + strLine);
						}
					}
				}
				if (intAttributes >= 0)
				{   // Last entry was not followed by a blank line
					DataRow drLast = dt.NewRow();
					if (ExtractAttribute(sResourceName, htHeader, strRow, intRow, drLast))
					{
						intCount++;
						dt.Rows.Add(drLast);
					}
				}
			}
			catch (Exception e)
			{
				Logger.log(1, "Error: LDIF Extract Exception " + e.Message + " " + intRow);
				Logger.log(2, e.StackTrace);
				throw new CustomException("LDIF Extract");
			}
			return intCount;
		}     // End of LDIF.Extract()

		/// <summary>
		/// Fills dr from one parsed entry by mapping each schema target through htMetaIndex into
		/// the header slot, transforming it, then concatenating; it throws when the display name
		/// column is absent.
		/// </summary>
		public bool ExtractAttribute(string sResourceName, Hashtable htHeader, string[] arrLine, int intRow, DataRow dr)
		{
			string strCol = "";     // Name of column being extracted
			string strTarget;
			string strMeta;
			string strIndex = "";
			string strDisplayName = "";

			bool blReturn = true;

			try
			{
				int intIndex;

				foreach (DictionaryEntry de in htMetaIndex)
				{
					strTarget = de.Key.ToString();
					strCol = htMetaIndex[strTarget].ToString();
					strMeta = "";

					// Checked on every target although it depends only on the header; any entry
					// set lacking the display name attribute aborts the row.
					if (!htHeader.Contains(htMetaIndex[this.strDisplayName].ToString()))
					{
						Logger.log(1, "LDIF ExtractAttribute DisplayName attribute " + this.strDisplayName + " missing in header");
						throw new CustomException("LDIF ExtractAttribute");
					}
					intIndex = int.Parse(htHeader[htMetaIndex[this.strDisplayName]].ToString());
					strDisplayName = arrLine[intIndex];

					if (strTarget.Equals("resource"))
					{
						strMeta = sResourceName;
					}

					if (strCol != "")
					{
						try
						{
							// A schema column that never occurred in the file makes the lookup
							// return null, so ToString throws and the index falls back to -1,
							// giving an empty value.
							strIndex = htHeader[strCol].ToString();
						}
						catch
						{
							Logger.log(4, "LDIF ExtractAttribute no such column header " + strCol + " " + strIndex + " ->" + strTarget);
							strIndex = "-1";
						}

						intIndex = int.Parse(strIndex);
						if (intIndex >= 0 && intIndex < arrLine.Length)
						{
							strMeta = arrLine[intIndex];
							if (strMeta != null && strMeta.StartsWith(":"))
							{
								strMeta = System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(strMeta.Substring(1).Trim()));
							}
						}
						else
						{
							strMeta = "";
						}
						Logger.log(4, "LDIF ExtractAttribute " + strCol + " ->" + strTarget + " value =" + strMeta + " i=" + intIndex + " " + arrLine.Length);
					}
					//  else its a fixed target value
					// Evaluate the retrieved data.
					strMeta = Transforms.Transform(oSchema.htEvaluate, strTarget, strMeta, htLookupValues, Transaction.delimList[0]);

					// The first delimiter in the delimiter list is used to split embedded multivalued attribute value pairs
					// Build the collection
					dr[strTarget] = strMeta.Trim();
				}

				if (blReturn)
				{ // Inspect results in order to concatenate results
					Transforms.Concatenate(oSchema.liConcat, oSchema.htConcat, dr);

					// arrLine slots are reset to "" between entries, so an entry without the
					// display name holds "" or, before any entry set it, null.
					if (!string.IsNullOrEmpty(strDisplayName))
					{
						Logger.log(2, "LDIF ExtractAttribute Added " + strDisplayName);
					}
					else
					{
						Logger.log(1, "Error: LDIF ExtractAttribute display name = " + htMetaIndex[this.strDisplayName] + " is blank on row " + intRow);
						throw new CustomException("LDIF ExtractAttribute");
					}
				}
				else
				{
					// Unreachable while blReturn stays true; every mapped entry is added.
					dr.Delete();
				}

			}
			catch (Exception e)
			{
				Logger.log(1, "Error: LDIF ExtractAttribute " + e.Message + " for " + strCol);
				Logger.log(1, e.StackTrace);
				Logger.log(1, "");
				throw new CustomException("LDIF ExtractAttribute");
			}

			return blReturn;
		} // End of ExtractAttribute 

		public string strAccountName
		{
			get; set;
		}
		public string strDisplayName
		{
			get; set;
		}
		public string strJoin
		{
			get; set;
		}

		public AdapterPropertyValues PropertyInit()
        {
			AdapterPropertyValues stProperties = default(AdapterPropertyValues);
			stProperties = Adapters.PropertyInit(stProperties);
			// Character pool for random strings, uppercase letters and digits only.
			stProperties.stRandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";

			return stProperties;
		}

		public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
		{
			return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
		}

		public Hashtable htLookupValues = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

		// Builds access between meta data attribute names and the column names returned from the LDIF file
		public Hashtable htMetaIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		public Hashtable htStagingIndex = new Hashtable(StringComparer.InvariantCultureIgnoreCase);

		// Attributes that are updated between Identity and Staging scans
		public ArrayList alDelta = new ArrayList();

		// Attributes not allowed to be synchronized in the target
		public ArrayList alNoSync = new ArrayList();

		// Schema helps evaluate the retrieved results into what Access sends to the target and other related tables
		public Schema oSchema = new Schema();
	}

}
