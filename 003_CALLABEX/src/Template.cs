using System;
using System.Data;
using System.Collections;
using System.Security.Cryptography;
using System.Linq;
using System.IO;
using System.Security;

namespace   CALLABEX
{
	/// <summary>
	/// Template schema Template adapter class
	/// </summary>
	/// 
	public class Template
	{
		[Serializable]
		class CustomException : Exception
		{
			public CustomException(String message) : base(message)
			{}    
		}
		public string			strVersion = "1.4.2";
		/// <summary>
		/// lookup hastable values for stString value extraction
		/// </summary>
		/// 
		public  Hashtable       htLookupValues       = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// meta data hash table
		/// </summary>
		/// 
		public  Hashtable       htMetaIndex          = new Hashtable(  StringComparer.InvariantCultureIgnoreCase );
		/// <summary>
		/// staging data hash table
		/// </summary>
		/// 
		public  Hashtable       htStagingIndex       = new Hashtable(   StringComparer.InvariantCultureIgnoreCase );
		/// <summary>
		/// Special attributes Active Status
		/// </summary>
		/// 
		public  string	        strActive
		{ 
			get; set;
		}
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
		/// Special attributes Role only Template boolean(Y/N)
		/// </summary>
		/// 
		public  string	        strRoleOnly
		{ 
			get; set;
		}
		/// <summary>
		/// attribute's value must not match any value in this list
		/// </summary>
		/// 
		public  ArrayList       alDelta              = new ArrayList();
		/// <summary>
		/// attribute's delta-only sync with no extracts
		/// </summary>
		/// 
		public ArrayList        alNoSync             = new ArrayList();
		/// <summary>
		/// Schema reference from caller
		/// </summary>
		/// 
		public  Schema          oSchema              = new Schema();
		/// <summary>
		/// row counter for multi-line records
		/// </summary>
		/// 
		public  int             iRow                 = 0;
		/// <summary>
		/// Connect to external system and bind data to the staging data source.
		/// <param name="stProperties">AdapterPropertyValues structure</param>
		/// <param name="dt">reference to extracted data</param>
		/// <param name="htUniqueValues">Hashtable of values which must stay unique</param> 
		/// <param name="htUniqueAttributes">Hashtable of attributes which must stay unique</param> 
		/// <returns>number of rows</returns>
		/// <remarks>
		/// Template File Extract call this adapter's functions to connect and bind data.
		/// </remarks>
		/// 
		public int Extract( AdapterPropertyValues stProperties, ref DataTable dt, ref Hashtable htUniqueValues, ref Hashtable htUniqueAttributes)
		{
			int         intCount=0;
			Logger.log(2 , "Template Version: " + strVersion);
			try
			{
				if (dt == null)
				{
					dt = new DataTable();
				}
				// Fills htStagingIndex and htMetaIndex, which every later step reads, so it has to
				// come before InitializeMeta and the record loop.
				int intLength = oSchema.ReadSchema( stProperties.stSchema, stProperties.stLoadMode, htStagingIndex , htMetaIndex );
				htUniqueAttributes  = oSchema.htUniqueAttributes;
				strAccountName      = oSchema.strAccountName;
				strActive           = oSchema.strActive;
				strDisplayName      = oSchema.strDisplayName;
				strJoin             = oSchema.strJoin;
				alNoSync            = oSchema.alNoSync;
				alDelta             = oSchema.alDelta;
				Logger.log(2 , "Template Extract Schema length= " + intLength + " of " + stProperties.stSchema);
				//
				// Create new data columns for staging
				//
				Adapters.InitializeMeta(dt, htMetaIndex);
			}
			catch (Exception errMessage)
			{
				Logger.log(1 ,"Error: Template Extract Exception " + errMessage.Message  );
				Logger.log(2 , errMessage.StackTrace );
				throw new CustomException("Template Extract");
			}
			// Runs after the schema read so strJoin holds the schema's join attribute; a schema
			// without one stops the extract before any rows are built.
			if( strJoin.Equals("") )
			{
				Logger.log(1 ,"Error: Template Schema " + stProperties.stSchema + " has no join property" );
				throw new CustomException("Template Extract");
			}
			try
			{
				Logger.log(2, "Template Extract " + stProperties.stResource);
			}
			catch (Exception errMessage)
			{
				Logger.log(1 ,"Error: Template Extract Create Connection " + errMessage.Message + " For " + stProperties.stResource );
				Logger.log(2 , errMessage.StackTrace );
				throw new CustomException("Template Extract");
			}
			//
			// Read Template, add mapped attributes to the data table
			//
			try
			{
				int         intAttributeCount       = 0;
				// Room for at most 128 staging attributes; a schema with more makes the loop below
				// throw IndexOutOfRange, which becomes a CustomException.
				string[]    arrAttributes           = new string[128];
				//
				// Set the attributes to search for
				//
				foreach( DictionaryEntry de in htStagingIndex )
				{
					arrAttributes[intAttributeCount] = de.Key.ToString();
					Logger.log(4, "Template Extract Search Attributes " + arrAttributes[intAttributeCount])          ;
					intAttributeCount++;     
				}
				//
				// Build a page of records, then map to data table
				//
				int intPageSize = int.Parse( stProperties.stPageSize );
				// Holds one value per staging attribute in the same order as arrAttributes, so
				// position i of a record always pairs with header name i.
				string[] sRecord = new string[intAttributeCount];
				for (int i = 0; i < intPageSize; i++)
				{
					DataRow dr = dt.NewRow();
					// Records here are generated, not read: each value is the attribute name with
					// the running row number appended, e.g. "mail" on row 7 becomes "mail7".
					sRecord = ExtractRecord(arrAttributes , intAttributeCount);
					if (ExtractAttribute(stProperties, sRecord, arrAttributes, oSchema, ref dr, ref htUniqueValues))
					{
						dt.Rows.Add( dr );
						intCount++;
					}
				}
			}
			catch (Exception errMessage)
			{
				Logger.log(1 ,"Error: Template Extract. " + errMessage.Message + " For " + stProperties.stResource );
				Logger.log(2 , errMessage.StackTrace );
				throw new CustomException("Template Extract");
			}
			return(intCount);
		} //  End function Extract
		/// <summary>
		/// Extract a record of attributes
		/// </summary>
		/// <param name="sAttributes">list of attributes</param>
		/// <param name="iNumberOfAttributes">number of attributes</param>
		/// <returns>new row</returns>
		/// <remarks>
		/// work variables
		/// </remarks>
		/// 
		public string[] ExtractRecord( string[] sAttributes, int iNumberOfAttributes )
		{
			string[] arrOut = new string[iNumberOfAttributes];
			// extract row
			for (int i = 0; i < (iNumberOfAttributes); i++)
			{
				// iRow is an instance field and is never reset here, so row numbers keep counting
				// up across repeated Extract calls on the same object.
				arrOut[i] = sAttributes[i] + iRow ;
			}
			iRow++;
			return( arrOut );
		} //  End function ExtractRecord
		/// <summary>
		/// convert a record to data table row
		/// </summary>
		/// <param name="stProperties">Property Value structure</param>
		/// <param name="sRecord">record data</param>
		/// <param name="sHeader">attribute names by position</param>
		/// <param name="dr">reference to the data for this rowt</param>
		/// <param name="htUniqueValues">reference to the unique values for Staging collection </param>
		/// <returns>bool</returns>
		/// <remarks>
		/// 
		public  bool ExtractAttribute(AdapterPropertyValues stProperties, string[] sRecord, string[] sHeader,Schema Schema, ref DataRow dr, ref Hashtable htUniqueValues)
		{
			bool boolAdded;
			//
			// values form Extract (reading from resource
			//
			string strFileName                  = "";							// columnname
			string strMetaValue                 = "";                           // attribute value
			string strMeta                      = "";                           // meta data in values
			//
			// Get Property Values
			//
			string  strName                     = stProperties.stName;                  // unique resource name
			string  strFilterAttribute          = stProperties.stFilterAttribute;
			string  strFilterValue              = stProperties.stFilterValue;

			//
			// Extract the data
			//
			int intLength = sRecord.Length;

			// strMeta carries over from the previous column. An empty header name therefore reuses
			// the last mapped attribute, or "" if it is the first column.
			for (int i = 0;i < intLength; i++)
			{
				strFileName = sHeader[i];
				strMetaValue       = "";
				// clear current record

				if( strFileName == "" )
				{
					Logger.log(5, "Template ExtractAttribute Singleton Attribute " + strMeta )     ;
					if( strMeta.Equals("resource") )
					{
						strMetaValue                = strName;
					}// This should only happen for resource
				}
				else
				{
					//
					// Get the attribute name
					//
					if (!htStagingIndex.Contains(strFileName))
					{
						Logger.log(1, "Error: Template ExtractAttribute Metaverse Attribute " + strMeta + " maps from " + strFileName + " not in Staging");
					}
					else
					{
						strMeta         = htStagingIndex[strFileName].ToString();
						strMetaValue = sRecord[i];
						// The active-status attribute is always forced to "Y" whatever value was
						// extracted.
						strMetaValue = ExtractActiveAttribute(strMeta, strMetaValue);
					}
				}
				// We found it, quite looking
				Logger.log(5, "Template ExtractAttribute " + strFileName + " : "  + strMeta + " = " + strMetaValue );
				strMetaValue = Transforms.Transform(oSchema.htEvaluate, strMeta, strMetaValue , htLookupValues, Transaction.delimList[0]);

				// Each column writes to the DataRow column named by its mapped attribute, so that
				// column has to exist after InitializeMeta.
				dr[strMeta] = strMetaValue;

			}
			//
			// Calculate resource scope attributes
			//
			if( htMetaIndex.Contains("resource") )
			{
				dr["resource"]          = stProperties.stName;
			}
			// Concatenation and the unique-value check run after every mapped column is set,
			// because they read the finished row.
			Transforms.Concatenate( oSchema.liConcat, oSchema.htConcat, dr );
			//
			// Check unique values for snycs EXTRACTS only
			//
			Transforms.CheckUniqueAttributes( htUniqueValues, oSchema.htUniqueAttributes, dr );
			//
			// Compare values, dump record if it fails
			//
			boolAdded                               = Adapters.ExtractFilter( stProperties , dr );
			// Only the last column's value is tested against the deleted container, so the result
			// depends on htStagingIndex enumeration order.
			boolAdded                               = ExtractFilterDeleted(stProperties.stDeletedContainer,strMetaValue, boolAdded );

			if( boolAdded )
			{
				Logger.log(4, "Template ExtractAttribute Added " + dr[strDisplayName] + "\n" );
			}
			else
			{
				Logger.log(4 ,"Template ExtractAttribute Skipped ..... " + dr[strDisplayName] + "\n" );
			}
			return( boolAdded );
		} //  End function ExtractAttribute

		/// <summary>
		/// Active status attribute value
		/// </summary>
		/// <param name="strMetaAttribute">attribute name</param>
		/// <param name="strMetaValue">attribute value</param>
		/// <returns>"Y" for the active attribute, otherwise the value</returns>
		private string ExtractActiveAttribute( string strMetaAttribute , string strMetaValue )
		{
			string strOut = strMetaValue;
			if( strMetaAttribute.Equals(strActive, StringComparison.OrdinalIgnoreCase) )
			{
				strOut = "Y";
			}
			return( strOut );
		}//   End Function ExtractActiveAttribute

		private bool ExtractFilterDeleted(string sDeletedContainer, string sMetaValue, bool bCommit)
		{
			// The filter can only turn a kept record into a skipped one, never the other way
			// round. An empty container name leaves bCommit unchanged.
			bool bOut = bCommit;
			if (string.IsNullOrEmpty(sDeletedContainer))
			{
			}
			else if (sMetaValue.ToLower().Contains(sDeletedContainer.ToLower()))
			{
				bOut = false;
				Logger.log(5, "Template ExtractFilterDeleted " + sDeletedContainer + " " + sMetaValue + " " + bOut.ToString());
			}
			return (bOut);
		}//   End Function ExtractFilterDeleted

		/// <summary>
		/// add attribute value to template resource
		/// </summary>
		/// <param name="connection">variable list</param>
		/// <param name="sNewAttributes">variable list</param>
		/// <param name="sExistingAttributes">pipe seperated attribute=value attributes</param>
		/// <param name="sManagerMailAttribute">manager mail column</param>
		/// <param name="strUserAccount">csv seperated attribute=value attributes</param>
		/// <returns>Number of attributes extracted</returns>
		/// <remarks>
		/// Template File and process functions
		/// </remarks>
		/// 
		public int LoadAttribute( string connection  ,  string sNewAttributes, string sExistingAttributes  , string sManagerMailAttribute, string strUserAccount)
		{
            int iOut = 0;
			string strLine;
			string strAttribute;
			string strAttributeAudit;
			string strExternal;
			//
			// This creates a csv based on new and existing attribute lists for compare and load
			//
			sNewAttributes          += Transaction.delim2[0];
			while (sNewAttributes.Length > 0)
			{
				strLine = sNewAttributes.Substring(0, sNewAttributes.IndexOf(Transaction.delim2[0]));
				sNewAttributes = sNewAttributes.Substring(sNewAttributes.IndexOf(Transaction.delim2[0]) + Transaction.delim2[0].Length);
				if (strLine.Length == 0)
				{
					continue;
				}

				// Every entry must contain '='. Without one, IndexOf returns -1 and Substring
				// throws ArgumentOutOfRangeException.
				strAttribute            = strLine.Substring(0, strLine.IndexOf('='));
				strAttributeAudit       = strAttribute;
				strExternal             = strLine.Substring(strLine.IndexOf('=') + 1);

				if( strAttribute.Equals("ManagerMail") )
				{
					Logger.log(5 , "Template LoadAttribute ManagerMail supressed" );
				}
				else if(strAttribute.Equals("passwdTemplate")  )
				{
					// Password templates are consumed by Load to generate a password and are never
					// passed on as attributes.
					continue;
				}
				else
				{
					if(htMetaIndex.ContainsKey( strAttribute ) )
					{
						try
						{
							string doNothing = htMetaIndex[strAttribute].ToString();
						}
						catch (Exception errMessage)
						{
							Logger.log(1, "Error: Template LoadAttribute " + errMessage.Message);
							Logger.log(2, errMessage.StackTrace);
							throw new CustomException("Template LoadAttribute");
						}
					}
				}
			}// End while records
			// iOut is never incremented, so this always returns 0.
			return (iOut);
		} //  End function LoadAttribute

		/// <summary>
		/// Natively call the adpater
		/// </summary>
		/// <param name="stProperties">run structure</param>
		/// <param name="aAction">Actions (enabled/disabled)  strings</param>
		/// <param name="sAction">do or undo</param>
		/// <param name="oMess">C# message object for messaging user</param>
		/// <param name="sManagerMailAttribute">Column name for manager mail</param>
		/// <returns>Starus code</returns>
		/// <remarks>
		/// </remarks>
		/// 
		public	int Load( AdapterPropertyValues stProperties , ArrayList aAction, string sAction ,  CALLABEXMessage oMess, string sManagerMailAttribute )
		{
			int intAdded = 0 ;

			Logger.log(2, "Template Version:" + strVersion); 
			string sUsername                = "";
			string strLine          ;
			string sExistingAttributes        ;
			string strObject                ;
			string sUserAccount             ;
			string strPassword              ;
			string[]                arrActionData   = new string []{"",""};

			string sResource                = stProperties.stResource;
			string sAdminAccount            = stProperties.stAdminAccount;
			string sPasswdFile              = stProperties.stPasswdFile;
			string sSchema                  = stProperties.stSchema;
			string sAccountContainer        = stProperties.stAccountContainer;
			string sNewAccountContainer     = stProperties.stNewAccountContainer;
			string sDeletedContainer        = stProperties.stDeletedContainer;
			string sConnection;
			int iRc;
			//
			// Create connection and get all account that are not processed "1" yet.
			//
			try
			{
			}
			catch( Exception errMessage )
			{
				Logger.log( 1 , "Error: Template Load " +  errMessage.Message  + " for " + sResource);
				Logger.log( 2 , errMessage.StackTrace );
				throw( new CustomException("Template Load") );
			}
			//
			// Files and schema read
			//
			iRc = oSchema.ReadSchema( sSchema, "" , htStagingIndex, htMetaIndex );
			if( iRc < 0 )
			{
				throw( new CustomException("Template Load") );
			}
			//
			// if strAttributes is blank just get all new, changed , deleted
			//
			strActive = oSchema.strActive;

			sConnection     = "";
			//
			// Replace strCSV with the new data as needed, need a mechanism to detect renames
			//
			try
			{
				for (int iAction = 0; iAction < aAction.Count; iAction++)
				{
					// Action fields split on delim1 are used by index: [2] is Create, Update or
					// Delete, and [3] and [4] are attribute lists. Fewer fields throws and aborts
					// the whole batch.
					arrActionData = aAction[iAction].ToString().Split(Transaction.delim1, StringSplitOptions.None);        // Get processID, account
					sUserAccount    = (Transaction.GetResourceName(aAction[iAction].ToString()));
					strObject       = Transaction.GetObjectName(aAction[iAction].ToString());//  Object
					sUsername       = Transaction.GetResourceName(aAction[iAction].ToString());

					strLine         = arrActionData[3];

					//
					if (arrActionData[2].Equals("Create"))
					{
						if (sAction.Equals("undo"))
						{
							Transaction.Audit("Template Load " + Transaction.GetResourceName(aAction[iAction].ToString()) + " Create " + sAction + " " + strObject);
						}
						else
						{
							// The password is generated from the record's own passwdTemplate value
							// before the attributes are loaded, so it can be included in the user
							// message.
							strPassword = Adapters.PasswdGen(Transaction.GetValueFromAttributes(strLine, "passwdTemplate"));
							strLine = arrActionData[3];
							sExistingAttributes = "";
							try
							{
								Logger.log(1, "Template Load " + Transaction.GetResourceName(aAction[iAction].ToString()) + " Create " + sAction + " " + strObject);
								intAdded = LoadAttribute(sConnection, strLine, sExistingAttributes, sManagerMailAttribute, strObject);
								Transaction.Audit("Template Load " + Transaction.GetResourceName(aAction[iAction].ToString()) + " Create " + sAction + " " + strObject);
							}
							catch (Exception errMessage)
							{
								Logger.log(1, "Error: Template Load Create Exception " + errMessage.Message);
								Logger.log(2, errMessage.StackTrace);
								throw new CustomException("Template Load");
							}
							try
							{
								// The message carries the generated password appended as
								// "passwd=". A messaging failure is only logged, so the create
								// still counts as done.
								oMess.CreateMessage(aAction[iAction].ToString() + Transaction.delim2[0] + "passwd=" + strPassword, "", Transaction.GetValueFromAction(aAction[iAction].ToString(), sManagerMailAttribute));
							}
							catch (Exception errMessage)
							{
								Logger.log(1, "Error: Template Load  Create " + errMessage.Message);
								Logger.log(3, errMessage.ToString());
								Logger.log(3, errMessage.StackTrace);
							}
						}
					}
					//
					if (arrActionData[2].Equals("Update"))
					{
						// For undo the two attribute lists swap roles, so the old values are
						// reapplied.
						if (sAction.Equals("undo"))
						{
							strLine                 = arrActionData[3];
							sExistingAttributes     = arrActionData[4];
						}
						else
						{
							strLine                 = arrActionData[4];
							sExistingAttributes     = arrActionData[3];
						}
						Logger.log(1, "Template Load " + Transaction.GetResourceName(aAction[iAction].ToString()) + " Update " + sAction + " " + strObject + " => " + strLine);
						intAdded = LoadAttribute(sConnection, strLine, sExistingAttributes, sManagerMailAttribute, strObject);
						Transaction.Audit("Template Load " + Transaction.GetResourceName(aAction[iAction].ToString()) + " Update " + sAction + " " + strObject + " => " + strLine);
					}//
					if (arrActionData[2].Equals("Delete"))
					{
						if (sAction.Equals("undo"))
						{
							Logger.log(5, "Template Load Delete undo " + strObject + "," + sDeletedContainer);                // need to escape all the "\,"
						}
						else
						{
							Logger.log(5, "Template Load Delete do " + strObject + "  " + sDeletedContainer);                  // only one hand off right now
						}
						Logger.log(1, "Template Load " + Transaction.GetResourceName(aAction[iAction].ToString()) + " Delete " + sAction + " " + strObject);
						Transaction.Audit("Template Load " + Transaction.GetResourceName(aAction[iAction].ToString()) + " Delete " + sAction + " " + strObject);
					}
				}// End each record
			}
			catch (Exception errMessage)
			{
				Logger.log(1 ,"Error: Template Load Exception " +  errMessage.Message);
				Logger.log(2 , errMessage.StackTrace );
				throw( new CustomException("Template Load") );
			}

			return (0);
		}// End method
		/// <summary>
		/// write a ldif file
		/// </summary>
		/// <param name="stProperties">Property Value structure</param>
		/// <param name="sAction">do or undo</param>
		/// <param name="sManualFile">path and name for file</param>
		/// <returns>success</returns>
		/// <remarks>
		/// 
		public int Manual( AdapterPropertyValues stProperties , string sAction, string sManualFile)
		{
			string strObject        ;
			string strAction              ;
			string strAttributeAction       = "";
			string strModifyAction          = "";
			string strExistingAttributes    = "";
			string[] arrActionData;
			string[] strLine = new string[32];
			string[] strData                = new string[2];

			DateTime                	dateNow             = DateTime.Now;

			Hashtable           		htSplit             = new Hashtable();
			//
			// Text File for capture not for real sync
			//
			System.IO.TextWriter oWriter = new System.IO.StreamWriter( sManualFile );
			//
			// Get Property Values
			//
			string                      sAdapterName           = stProperties.stName;
			string                 sDeletedContainer       = stProperties.stDeletedContainer;
			Logger.log(3 , "Template Manual Update " + sAction + " written to file " + System.IO.Directory.GetCurrentDirectory() + "\\" + sManualFile );

			ArrayList aAction = Transaction.GetActions(sAdapterName, stProperties, false);
			Logger.log(3, "Template Manual actions count " + aAction.Count);
			for (int iAction = 0; iAction < (aAction.Count); iAction++)
			{
                bool bWritten = false;
				strObject = Transaction.GetObjectName(aAction[iAction].ToString());
				arrActionData           = aAction[iAction].ToString().Split(Transaction.delim1, StringSplitOptions.None);        // Get processID, account
				strAction               = arrActionData[2].ToString();
				Logger.log(3, "Template Manual Action " + aAction[iAction] + " " + strAction);
				//
				// Here goes the ADD metaData to staging data
				//
				if (strAction.Equals("Create"))
				{
					bWritten = true;
					if (sAction.Equals("undo"))
					{
						oWriter.WriteLine("dn: " + Transaction.GetObjectName(aAction[iAction].ToString()));
						oWriter.WriteLine( "changetype: delete");
						oWriter.WriteLine("");
					}
					else
					{
						oWriter.WriteLine("dn: " + Transaction.GetObjectName(aAction[iAction].ToString()));
						oWriter.WriteLine("changetype: add");
						strAttributeAction = "";

						strExistingAttributes = arrActionData[3];
						strLine = strExistingAttributes.Split(Transaction.delim2, StringSplitOptions.None);
						Logger.log(3, "Template Manual User Line " + aAction[iAction] + " this " + strExistingAttributes);

						for (int i = 0; i < (strLine.Length); i++)
						{
							string strAttr = strLine[i].Substring(0, strLine[i].IndexOf('='));
							string strValue = strLine[i].Substring(strLine[i].IndexOf('=') + 1);
							Logger.log(3, "Template Manual " + sAdapterName + " create " + sAction + " " + strObject + " => " + strLine[i]);
							// strAttributeAction is declared outside the loop and is reset for
							// each Create entry.
							if (strExistingAttributes.Length > 0)
							{
								if (strAttr.Equals("passwdTemplate"))
								{
									string strTemp;
									strTemp = Adapters.PasswdGen(strValue);
									if( !strValue.Equals( "" ))
									{
										string newUserPassword      = "userPassword";
										// The generated password goes into a separate modify block
										// after the add entry. The ":" marker denotes a plain
										// value in LDIF.
										strAttributeAction = "dn: " + Transaction.GetObjectName(aAction[iAction].ToString()) + "\nchangetype: modify\nreplace: " + newUserPassword + "\n" + newUserPassword + ": " + strTemp + "\n-";
									}
								}
								else if( htMetaIndex.Contains(strAttr ) )
								{
									string sStaging = htMetaIndex[strAttr].ToString( );
									Logger.log(4 , "Template Manual UserLine attribute " + strAttr + " staging attribute " + sStaging);
									// The dn attribute is already written as the entry header, so
									// it is not repeated as an attribute line.
									if( sStaging.Equals("dn") )
									{
										Logger.log(3 , "Template Manual skipped " + sStaging);
									}
									else
									{
										oWriter.WriteLine( sStaging + ": " + strValue);
									}
								}
							}
						}//End Add Split
						oWriter.WriteLine("");
						if( strAttributeAction.Length > 0 )
						{
							oWriter.WriteLine(  strAttributeAction );
							oWriter.WriteLine("");
						}
						if( strModifyAction.Length > 0 )
						{
							oWriter.WriteLine( strModifyAction );
							oWriter.WriteLine("");
						}
					}
				}
				else if (strAction.Equals("Update"))
				{
					string strDeleteAttribute;
					bool	bNeedHeader = true;
					// Undo swaps new and old lists: the first list sets the target values and the
					// second is only used to choose replace, delete or add.
					if (sAction.Equals("undo"))
					{
						strExistingAttributes = arrActionData[3];
						strDeleteAttribute = arrActionData[4];
					} 
					else
					{
						strExistingAttributes = arrActionData[4];
						strDeleteAttribute = arrActionData[3];
					}

					Logger.log(5, "Template Manual " + strExistingAttributes + " old values " + strDeleteAttribute);
					if (!strExistingAttributes.Equals(""))
					{
						strLine = strExistingAttributes.Split(Transaction.delim2, StringSplitOptions.None);
						Logger.log(3, "Template Manual User Line " + aAction[iAction] + " this " + strExistingAttributes);
						for (int i = 0; i < (strLine.Length); i++)
						{
							Logger.log(4 , "Template Manual update " + strObject + " " + strLine[i]);
							string strAttr = strLine[i].Substring(0, strLine[i].IndexOf('='));
							string strValue = strLine[i].Substring(strLine[i].IndexOf('=') + 1);
							string sStaging = htMetaIndex.Contains(strAttr) ? htMetaIndex[strAttr].ToString() : "";
							Logger.log(3, "Template Manual " + sAdapterName + " update " + sAction + " " + strObject + " => " + strLine[i]);
							if (!strExistingAttributes.Equals(""))
							{
								if (!htMetaIndex.Contains(strAttr))
								{
									continue;
								}
								//
								// compare this attribute's old to this new to see if we are adding or deleting
								//
								if (sStaging.Equals("dn", StringComparison.OrdinalIgnoreCase))
								{
									continue;
								}
								else if (sStaging.Equals("cn", StringComparison.OrdinalIgnoreCase))
								{
									continue;
								}
								else
								{
									bWritten = true;
									if (bNeedHeader)
									{
										oWriter.WriteLine("dn: " + strObject);
										oWriter.WriteLine("changetype: modify");
										bNeedHeader = false;
									}
									Logger.log(5, "Template Manual update Attribute " + strAttr + " old value=" + Transaction.GetValueFromAttributes(strDeleteAttribute, strAttr) + " new=" + strValue);
									// An attribute with an old value becomes replace, or delete
									// when the new value is empty. An attribute without an old
									// value becomes add.
									if (Transaction.GetValueFromAttributes(strDeleteAttribute, strAttr).Length > 0)
									{
										if (strValue.Length > 0)
										{
											oWriter.WriteLine("replace: " + sStaging);
										}
										else
										{
											oWriter.WriteLine("delete: " + sStaging);
										}
									}
									else
									{
										oWriter.WriteLine("add: " + sStaging);
									}
									if (strValue.Length > 0)
									{
										sStaging = htMetaIndex[strAttr].ToString();
										Logger.log(3, "Template Manual UserLine attribute " + strAttr + " staging attribute " + sStaging);
										// The active flag is written as enabled for "Y" and
										// disabled for any other non-empty value.
										if (strAttr.Equals("active", StringComparison.OrdinalIgnoreCase))
										{
											if (strValue.Equals("Y"))
											{
												oWriter.WriteLine(sStaging + ": enabled");
											}
											else
											{
												oWriter.WriteLine(sStaging + ": disabled");
											}
										}
										else
										{
											oWriter.WriteLine(sStaging + ": " + strValue);
										}
									}
									oWriter.WriteLine("-");
								}
							}
						}// End Update Split
						if( bWritten )
						{
							oWriter.WriteLine("");
						}
					}
					if( bWritten )
					{
						oWriter.WriteLine("");
					}
				}// end Update if 
				if (arrActionData[2].Equals("Delete"))
				{
					//
					// move the object to the deleted container
					string s = strObject.Substring(0, strObject.IndexOf(','));
					string srn = strObject.Substring(strObject.IndexOf(',') + 1);

					if (sAction.Equals("undo"))
					{
						Logger.log(5, "Template Manual delete " + s + "," + sDeletedContainer + " " + srn + " " + s);
						oWriter.WriteLine("dn: " + s + "," + sDeletedContainer);
						oWriter.WriteLine("changetype: modrdn");
						oWriter.WriteLine("newrdn: " + s);
						oWriter.WriteLine("deleteoldrdn: 1");
						oWriter.WriteLine("newSuperior: " + srn);
					}
					else
					{
						Logger.log(5, "Template Manual delete " + strObject + " " + s + " " + sDeletedContainer);
						oWriter.WriteLine("dn: " + strObject);
						oWriter.WriteLine("changetype: modrdn");
						oWriter.WriteLine("newrdn: " + s);
						oWriter.WriteLine("deleteoldrdn: 1");
						oWriter.WriteLine("newSuperior: " + sDeletedContainer);           // need to escape all the "\,"
					}
					oWriter.WriteLine("");
				}
            }// End each record
			oWriter.Close();
			return (0);
		}// End method
		public AdapterPropertyValues PropertyInit()
		{
			AdapterPropertyValues stProperties = new AdapterPropertyValues();
			stProperties = Adapters.PropertyInit(stProperties);
			// Adapter defaults: ':' as the filter value delimiter, 100 generated records per
			// extract, and the password template pattern.
			stProperties.stFilterValueDelim     = ":";
			stProperties.stPageSize             = "100";
			stProperties.stPasswordTemplate     = "CvcnCvcc";

			return( stProperties);
		}
		public AdapterPropertyValues PropertyLoad(string sPropertyFile, string sAdapter, AdapterPropertyValues stProperties, int iProperty)
		{
			return Adapters.PropertyLoad(sPropertyFile, sAdapter, stProperties, iProperty);
		}
	} //End Class Template
}  // End namespace CALLABEX
