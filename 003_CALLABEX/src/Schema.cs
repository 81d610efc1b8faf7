/*
 * Loads a schema file that maps staging attribute names to metaverse attribute names, and records
 * in public fields which metaverse attributes carry which modifiers. ReadSchema first resets the
 * lists, tables and role fields and clears the two index tables the caller passes in. It then
 * reads the file line by line: each data line is "staging,metaverse", optionally followed by
 * ';'-separated modifiers. A modifier either sets a single role field (join, active, displayName,
 * the manager fields), adds the name to a list or table, or is appended to a per-attribute string
 * kept in htEvaluate. A second pass over the stored name pairs normalises the casing of reserved
 * metaverse names and fills the staging-to-metaverse and metaverse-to-staging indexes. Failures
 * inside the read and index steps are logged through Logger and rethrown as the private
 * CustomException, so the fields are meaningful only after a successful call.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;

namespace CALLABEX
{
	public class Schema 
	{
		/// <summary>
		/// Logged at level 2 at the start of every ReadSchema call.
		/// </summary>
		public string strVersion = "1.5.3";
		/// <summary>
		/// Holds lowercased metaverse names that carry the ignorecase modifier; ArrayList.Contains
		/// compares exactly, so a lookup matches only a lowercased name.
		/// </summary>
		public ArrayList alIgnoreCase = new ArrayList();
		/// <summary>
		/// alCopy and alCopyIfNull keep the metaverse names with the casing written in the file.
		/// </summary>
		public ArrayList alCopy = new ArrayList();
		public ArrayList alCopyIfNull = new ArrayList();
		/// <summary>
		/// Names with the delta modifier; each name appears once, but the duplicate test is
		/// case-sensitive.
		/// </summary>
		public ArrayList alDelta = new ArrayList();
		/// <summary>
		/// Lowercased names from the nosync and syncfile modifiers, plus "resource" when the schema
		/// maps a metaverse attribute of that name.
		/// </summary>
		public ArrayList alNoSync = new ArrayList();
		/// <summary>
		/// Names with the syncfile modifier, in their file casing; each one is also added
		/// lowercased to alNoSync.
		/// </summary>
		public ArrayList alSyncFile = new ArrayList();
		/// <summary>
		/// Maps a metaverse name to "" for unique or "silent" for uniqueSilent; keys ignore case,
		/// so a second unique or uniqueSilent on the same name makes Add throw and the load fail.
		/// </summary>
		public Hashtable htUniqueAttributes = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Maps a metaverse name to the semicolon-terminated modifiers that are kept for
		/// evaluation, in file order, for example "trim;tolower;".
		/// </summary>
		public Hashtable htEvaluate = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Maps a metaverse name to its whole concat token, including the text after ':'.
		/// </summary>
		public Hashtable htConcat = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
  		/// <summary>
  		/// Holds the same names as htConcat in file order, because Hashtable enumeration has no
  		/// defined order; ReadSchema recreates it on each call.
  		/// </summary>
  		public System.Collections.Generic.List<string> liConcat;
		/// <summary>
		/// Maps a metaverse name to its whole createTemplate token, including the text after ':'.
		/// </summary>
		public Hashtable htCreateTemplate = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
		/// <summary>
		/// Set to "CN" in the second pass only when a mapped metaverse name equals CN ignoring
		/// case; otherwise left as "".
		/// </summary>
		public string strCN;
		public string strDistinguishedName;
		/// <summary>
		/// Set to "accountName" in the second pass when a metaverse name matches it ignoring case;
		/// it is also the fallback for strObjectName.
		/// </summary>
		public string strAccountName { get; set; }
		/// <summary>
		/// Metaverse name marked active; a second active line fails the load, and load mode "D"
		/// requires it.
		/// </summary>
		public string strActive { get; set; }
		public string strJoin { get; set; }
		public string strDisplayName { get; set; }
		public string strManagerMailAttribute { get; set; }
		/// <summary>
		/// Set by the mail modifier, while strManagerMailAttribute above is set by managermail;
		/// each rejects a second declaration.
		/// </summary>
		public string strManagerMail { get; set; }
		public string strManagerNameAttribute { get; set; }
		/// <summary>
		/// Set by the name modifier, while strManagerNameAttribute above is set by managername;
		/// each rejects a second declaration.
		/// </summary>
		public string strManagerName { get; set; }
		public string strManagerDN { get; set; }
		/// <summary>
		/// Set by the objectName modifier, with the last one winning; if it is still empty after
		/// the second pass, it takes strAccountName.
		/// </summary>
		public string strObjectName { get; set; }
		public string strRoleGroup { get; set; }
		public string strIsaManager { get; set; }
		/// <summary>
		/// The tokens that follow isamanager on its line, each followed by ';'.
		/// </summary>
		public string strIsaManagerEvaluate { get; set; }
		public string strManagerID { get; set; }
		public string strManagerJoin { get; set; }
		/// <summary>
		/// Set to "resource" in the second pass; ReadSchema does not reset it, so it can keep the
		/// value from an earlier call.
		/// </summary>
		public string strResourceAttribute { get; set; }
		public bool bReady = false;

		/// <summary>
		/// Private, so code outside Schema can catch it only as Exception. Its message holds only
		/// "Schema ReadSchema"; the detail goes to the log before each throw.
		/// </summary>
		private class CustomException : Exception
		{
			public CustomException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// Parses strFile and returns the number of data lines, meaning lines that are not blank
		/// and do not start with "//". htStagingIndex and htMetaIndex are cleared and refilled. A
		/// strLoadMode that contains "D" makes the active modifier mandatory. Any parse or
		/// consistency error throws CustomException.
		/// </summary>
		public int ReadSchema( string strFile , string strLoadMode , Hashtable htStagingIndex , Hashtable htMetaIndex )
		{
			// Column 0 holds the trimmed staging name and column 1 holds the effective metaverse
			// name. There are 128 rows, so a 129th data line writes out of range, and that error
			// is caught and turned into a load failure.
			string [,] strSchema = new string [128,2];
			string strDataLine = "";
			string strSchemaDataLine = "";
			string strTemp;
			Int32 iCount;
			Int32 iRecords = 0;
			Int32 iColumns = 0;

 			// Every call starts from empty collections, so nothing from a previous schema survives
 			// in these lists and tables.
 			alDelta.Clear();
 			alIgnoreCase.Clear();
			alNoSync.Clear();
			alCopy.Clear();
			alCopyIfNull.Clear();
			alSyncFile.Clear();
 			htCreateTemplate.Clear();
 			htEvaluate.Clear();
 			htUniqueAttributes.Clear();

 			htConcat.Clear();
 			liConcat = new System.Collections.Generic.List<string>();

			strCN = "";
			strActive = "";
			strAccountName = "";
 			strDistinguishedName = "";
			strJoin = "";
			strDisplayName = "";
			strManagerDN = "";
			strManagerID = "";
			strManagerJoin = "";
			strManagerNameAttribute = "";
			strManagerName = "";
			strManagerDN = "";
			strManagerMail = "";
			strManagerMailAttribute = "";
			strObjectName = "";
			strRoleGroup = "";
			strIsaManager = "";
			strIsaManagerEvaluate = "";
			
			// The caller's tables are emptied before reading. They are filled only in the second
			// pass, so a failure while reading leaves them empty, and a failure during the second
			// pass leaves them partly filled.
			htMetaIndex.Clear();
			htStagingIndex.Clear();

			Logger.log ( 2 , "Schema Version:" + strVersion );

			try
			{
				string [] strArray = new string[3];
				string [] strModifierArray = new string[8];

				htEvaluate.Clear();

				Stream stream;
				try
				{
					// A missing file is logged separately from other open errors; both end as
					// CustomException, and the outer catch logs the failure again.
					stream = File.OpenRead ( strFile );
				}
				catch ( FileNotFoundException )
				{
					Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " Schema File " + strFile + " not found" );
					throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
				}
				catch ( Exception exc )
				{
					Logger.log ( 1 , "Error: Schema Schema Open File " + strFile + " " + exc.Message );
					Logger.log ( 2 , exc.StackTrace );
					throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
				}

				StreamReader reader = new StreamReader ( stream );

				Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " Schema File " + strFile );

				while ( ( strDataLine = reader.ReadLine () ) != null )
				{
					strSchemaDataLine = "";
					strTemp = "";

					// Blank lines and lines beginning with "//" are skipped. The test runs on the
					// untrimmed line, so an indented "//" line is parsed as data.
					if ( strDataLine.Trim ().Length > 0 && ! strDataLine.StartsWith ( "//" ) )
					{
					// Only the first two comma-separated parts are used here. Modifier text after
					// the first comma is split again below, so commas inside modifier parameters
					// survive.
					strArray = strDataLine.Split ( ',' );
 
					// A line with more than one comma passes only when the text between the first
					// and second comma already contains a semicolon; otherwise the line is
					// rejected as malformed.
					if ( strArray.Length != 2 && ! strArray [ 1 ].Contains ( ";" ) )
					{
 						Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " malformed line " + strDataLine );
						throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
					}

					strSchema [ iRecords , 0 ] = strArray [ 0 ].Trim (); 
					strSchema [ iRecords , 1 ] = strArray [ 1 ].Trim ();

					if ( strArray [ 1 ].Contains ( ";" ) )
					{
						// Takes everything after the first comma and splits it on ';'. Token 0 is
						// the metaverse name and tokens 1 onward are modifiers; for
						// "src,dst;trim;tolower" the tokens are "dst", "trim" and "tolower".
						strModifierArray = strDataLine.Substring ( strDataLine.IndexOf ( ',' ) + 1 ).Split ( ';' );

 						strTemp = strModifierArray [ 0 ].Trim ();
						// An empty metaverse name falls back to the staging name. Writing the
						// trimmed name back into token 0 lets the modifiers below that use token 0
						// record the effective name.
						if ( strTemp.Length == 0 )
						{
 							strTemp = strSchema [ iRecords , 0 ];
						}
						strModifierArray [ 0 ] = strTemp;

 						// Storing the effective name here means modifier lines need no fallback
 						// later; plain lines keep their raw second part, and the second pass falls
 						// back for those.
 						strSchema [ iRecords , 1 ] = strTemp;

						try
						{
 						// Branch order decides the match. Exact names are compared after Trim,
 						// ignoring case. concat, createTemplate and lookup are prefix tests that
 						// need a longer token. left, replace, right, sort, split and truncate
 						// match anywhere in the lowercased token, so a token containing "left" is
 						// taken by the left branch even if it begins with "lookup".
 						for ( iColumns = 1 ; iColumns < strModifierArray.Length ; iColumns++ )
 						{
							// Empty tokens, from ";;" or blanked by the isamanager branch, are
							// skipped without error.
							if ( strModifierArray [ iColumns ] == "" )
							{
							} 
 							else if ( strModifierArray [ iColumns ].Trim().Equals ( "active" , StringComparison.OrdinalIgnoreCase ) )
 							{
								// Only one attribute may be active; a second one is reported with
								// both names.
								if ( strActive.Length > 0 )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " active flag already defined " + strActive + " and " + strTemp );
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}	

								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strActive = strModifierArray [ 0 ];
							}
 							else if ( strModifierArray [ iColumns ].Trim().Equals ( "comma" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// Matching trims the token, but the appended text is the untrimmed
								// token, lowercased.
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
 							}
 							else if (strModifierArray[iColumns].Length > 6 && strModifierArray[iColumns].Substring(0, 6).Equals("concat", StringComparison.OrdinalIgnoreCase))
 							{
 							    if (strModifierArray[iColumns].Contains(":"))
							    {
 							       
								    Logger.log(3, "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray[iColumns] + " for " + strTemp);
								    // Hashtable.Add throws on a duplicate key, so two concat
								    // modifiers for one metaverse name fail the line through the
								    // catch below.
								    htConcat.Add(strModifierArray [0], strModifierArray[iColumns] );
  								    liConcat.Add(strModifierArray [0]);
 								    
								} else
							    {
               					   Logger.log(1, "Error: attribute modifier for " + strTemp + " malformed " + strModifierArray[iColumns]);
           						   throw new CustomException("Schema " + MethodInfo.GetCurrentMethod().Name);
							    }
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "copy" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
 								alCopy.Add ( strTemp );
 							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "copyIfNull" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								alCopyIfNull.Add ( strTemp );
 							}
							else if (strModifierArray[iColumns].Length > 14 && strModifierArray[iColumns].Substring(0, 14).Equals("createTemplate", StringComparison.OrdinalIgnoreCase))
 							{
 							    if (strModifierArray[iColumns].Contains(":"))
							    {
								    Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
  								    // As with concat, a second createTemplate on the same name
  								    // throws from Add and fails the line.
  								    htCreateTemplate.Add(strModifierArray [0], strModifierArray[iColumns] );
								} else
							    {
               					   Logger.log(1, "Error: attribute modifier for " + strTemp + " malformed " + strModifierArray[iColumns]);
           						   throw new CustomException("Schema " + MethodInfo.GetCurrentMethod().Name);
							    }
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "date" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// date, dateepoch, enddate, escape, noescape and replace are
								// appended as written, not lowercased like comma or trim.
								strSchemaDataLine += strModifierArray [ iColumns ] + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "dateepoch" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strSchemaDataLine += strModifierArray [ iColumns ] + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "delta" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// The delta name is recorded once even when several lines mark it.
								if ( alDelta.Contains ( strModifierArray [ 0 ] ) == false )
								{
									alDelta.Add ( strModifierArray [ 0 ] );
								}
							}
 							else if ( strModifierArray [ iColumns ].Trim().Equals ( "displayname" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// Exactly one displayName is allowed; the check after the loop
								// makes it mandatory as well.
								if ( strDisplayName.Length > 0 )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " displayName modifier already defined for " + strDisplayName + " and " + strTemp );
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}
								else
								{
									strDisplayName = strTemp;
								}

								// This tests the untrimmed first part, so only a line that starts
								// directly with the comma fails here.
								if ( strArray [ 0 ].Equals ( "" ) )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " displayName modifier on null staging attribute" );
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}
 							}
 							else if ( strModifierArray [ iColumns ].Trim().Equals ( "enddate" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strSchemaDataLine += strModifierArray [ iColumns ] + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "escape" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strSchemaDataLine += strModifierArray [ iColumns ] + ";";
 							}
 							else if ( strModifierArray [ iColumns ].Trim().Equals ( "ignorecase" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// Stored lowercased, and with no duplicate check.
								alIgnoreCase.Add ( strTemp.ToLower () );
 							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "isamanager" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// Every token after isamanager goes into strIsaManagerEvaluate and
								// is then blanked so the loop skips it. For tokens "mgr",
								// "isamanager", "x", "y" this gives strIsaManager "mgr" and
								// strIsaManagerEvaluate "x;y;". This modifier has no duplicate
								// check: a later isamanager line replaces strIsaManager and
								// appends its tokens after the earlier ones.
								strIsaManager = strModifierArray [ 0 ];
  								for ( Int32 iCount2 = iColumns + 1 ; iCount2 < strModifierArray.Length ; iCount2 ++ )
								{
									strIsaManagerEvaluate += strModifierArray [ iCount2 ] + ";";
									strModifierArray [ iCount2 ] = "";
								}
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "join" , StringComparison.OrdinalIgnoreCase ) )
 							{
								// Only one join attribute is allowed; a second one stops the load.
								if ( strJoin.Length > 0 )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " join modifier already defined " + strJoin +" and " + strModifierArray [ 0 ] );
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}	

								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strJoin = strModifierArray [ 0 ];
							}
							else if ( strModifierArray [ iColumns ].ToLower().Contains ( "left" ) )
							{
								// When the next token is empty, an extra ';' keeps that empty
								// slot. For tokens "LEFT" and "" the string gains "left;;", and
								// the empty token is then skipped by the first branch.
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";

								if ( iColumns < strModifierArray.Length - 1 )
								{
									if ( strModifierArray [ iColumns + 1 ].Length == 0 )
									{
										strSchemaDataLine += ";";
									}
								}
							}
							else if (strModifierArray[iColumns].Length>6 && strModifierArray[iColumns].Substring(0,6).Equals("lookup", StringComparison.OrdinalIgnoreCase))
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
   								// The whole lookup token, parameters included, is stored
   								// lowercased.
   								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "mail" , StringComparison.OrdinalIgnoreCase ) )
 							{
								// Only one mail attribute is allowed; a second one stops the load.
								if ( strManagerMail.Length > 0 )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " Mail modifier already defined " + strManagerMail + " and " + strModifierArray [ 0 ] );
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}	

								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strManagerMail = strModifierArray [ 0 ];
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "managermail" , StringComparison.OrdinalIgnoreCase ) )
 							{
								if ( strManagerMailAttribute.Length > 0 )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " ManagerMail modifier already defined " + strManagerMailAttribute + " and " + strTemp);
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}	

								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// strTemp equals token 0 at this point because of the write-back
								// above, so this is the same metaverse name the other role
								// branches store.
								strManagerMailAttribute = strTemp;
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "managername" , StringComparison.OrdinalIgnoreCase ) )
 							{
								if ( strManagerNameAttribute.Length > 0 )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " ManagerName modifier already defined " +strManagerNameAttribute + " and " + strTemp);
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}	

								Logger.log ( 3 , "Schema Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strManagerNameAttribute = strModifierArray [ 0 ];
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "name" , StringComparison.OrdinalIgnoreCase ) )
 							{
								if ( strManagerName.Length > 0 )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " Name modifier already defined " + strManagerName + " and " + strTemp);
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}	

								Logger.log ( 3 , "Schema Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strManagerName = strModifierArray [ 0 ];
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "managerid" , StringComparison.OrdinalIgnoreCase ) )
 							{
								if ( strManagerID.Length > 0 )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " ManagerID modifier already defined " + strManagerID + " and " + strTemp);
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}	

								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strManagerID = strModifierArray [ 0 ];
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "managerjoin" , StringComparison.OrdinalIgnoreCase ) )
 							{
								if ( strManagerJoin.Length > 0 )
								{
									Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " ManagerJoin modifier already defined " + strManagerJoin + " and " + strTemp);
									throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
								}	

								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strManagerJoin = strTemp;
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "nocomma" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "noescape" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strSchemaDataLine += strModifierArray [ iColumns ] + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "nosync" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// Stored lowercased so it matches the "resource" entry the second
								// pass adds in lowercase.
								alNoSync.Add ( strTemp.ToLower () );
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "objectName" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// No duplicate check here, so the last objectName line wins.
								strObjectName = strTemp;
							}
							else if ( strModifierArray [ iColumns ].ToLower().Contains ( "replace" ) )
							{
								// Like left and right, an empty following token adds an extra ';',
								// but the replace token itself keeps its casing.
								strSchemaDataLine += strModifierArray [ iColumns ] + ";";

								if ( iColumns < strModifierArray.Length - 1 )
								{
									if ( strModifierArray [ iColumns + 1 ].Length == 0 )
									{
										strSchemaDataLine += ";";
									}
								}
							}
							else if ( strModifierArray [ iColumns ].ToLower().Contains ( "right" ) )
							{
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";

								if ( iColumns < strModifierArray.Length - 1 )
								{
									if ( strModifierArray [ iColumns + 1 ].Length == 0 )
									{
										strSchemaDataLine += ";";
									}
								}
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "rolegroup" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								strRoleGroup = strModifierArray [ 0 ];
							}
							else if ( strModifierArray [ iColumns ].ToLower().Contains ( "sort" ) )
							{
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
							}
	   						else if ( strModifierArray [ iColumns ].ToLower().Contains ( "split" ) )
	 						{
	 							strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
	 						}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "syncfile" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
								// A syncfile attribute is also treated as nosync, in lowercase,
								// while alSyncFile keeps the original name.
								alNoSync.Add ( strTemp.ToLower () );
								alSyncFile.Add ( strModifierArray [ 0 ] );
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "title" , StringComparison.OrdinalIgnoreCase ) )
 							{
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "tolower" , StringComparison.OrdinalIgnoreCase ) )
 							{
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "toupper" , StringComparison.OrdinalIgnoreCase ) )
 							{
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "trim" , StringComparison.OrdinalIgnoreCase ) )
 							{
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
							}
							else if ( strModifierArray [ iColumns ].ToLower().Contains ( "truncate" ) )
							{
								strSchemaDataLine += strModifierArray [ iColumns ].ToLower () + ";";
							}
							else if ( strModifierArray [ iColumns ].Trim().Equals ( "unique" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
  								// Keys ignore case, so marking the same name twice with unique or
  								// uniqueSilent makes Add throw.
  								htUniqueAttributes.Add ( strModifierArray [ 0 ] , "" ) ;
 							}
 							else if ( strModifierArray [ iColumns ].Trim().Equals ( "uniqueSilent" , StringComparison.OrdinalIgnoreCase ) )
 							{
								Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier " + strModifierArray [ iColumns ] + " for " + strTemp );
  								htUniqueAttributes.Add ( strModifierArray [ 0 ] , "silent" ) ;
 							} 
  							else if ( strModifierArray [ iColumns ].Length == 0 )
 							{
							}
 							else
							{
								// Any token that no branch recognises stops the load, and the log
								// names the file, the attribute and the token.
								Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " File " + strFile + " attribute  " + strTemp + " has a bad modifier " + strModifierArray [ iColumns ] );
								throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
							}
						}
						}
						catch ( Exception exc )
						{
							Logger.log ( 1, "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " failed reading line " + strDataLine + " " + exc.Message );
							throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
						}
					}
					else
					{
						// A plain mapping line never adds modifiers, so strSchemaDataLine stays
						// empty and nothing is written to htEvaluate for it.
						strTemp = strArray [ 1 ];
						if ( strTemp.Length == 0 )
						{
							strTemp = strArray [ 0 ];
						}
					}
					
					// Counts every data line, whether or not it has modifiers; this count bounds
					// the second pass and is the return value.
					iRecords++;
					}

					if ( strSchemaDataLine.Length > 0 )
					{
						Logger.log ( 4 , "Schema " + MethodInfo.GetCurrentMethod().Name + " attribute modifier evaluate " + strSchemaDataLine + " for " + strModifierArray [ 0 ] );
 						// The key is the effective metaverse name. Two lines with evaluated
 						// modifiers for the same name, in any casing, make Add throw, which fails
 						// the whole load. Lines with only flag modifiers such as copy or join add
 						// nothing here.
 						htEvaluate.Add ( strTemp , strSchemaDataLine ); 
					} 
				} // while
				
 				// A schema without a displayName modifier is rejected after the whole file has
 				// been read.
 				if ( strDisplayName.Equals ( "" ) )
 				{
 					Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " " + strFile + " has no displayName metaverse attribute modifier" );
					throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
 				} // if ( strDisplayName.Equals ( "" ) )

				reader.Close ();
				stream.Close ();
			} //  try
			catch ( Exception exc )
			{
				// Logs the last line read, which helps find the offending line even when the inner
				// catch has already logged it.
				Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " failed reading " + strFile + " at " + strDataLine );
				Logger.log ( 2 , exc.Message );
				Logger.log ( 2 , exc.StackTrace );
				throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
			}

			try	
			{
				// The second pass works from the stored pairs, so reserved-name handling sees
				// every line, including plain ones.
				for ( iCount = 0 ; iCount < iRecords ; iCount ++ )
				{
					strTemp = strSchema [ iCount,1 ].ToString ();
					// Plain lines with an empty second part map to their staging name; for example
					// "empNo," maps to "empNo".
					if ( strTemp.Length == 0 )
					{
						strTemp = strSchema [ iCount , 0 ].ToString ();
					}

					// Reserved names are rewritten to one fixed casing, so "ACCOUNTNAME" is
					// indexed as "accountName". htEvaluate and the modifier lists keep the casing
					// written in the file.
					if ( strTemp.Equals ( "accountName" , StringComparison.OrdinalIgnoreCase ) )
					{
						strTemp = "accountName";
						strAccountName = strTemp;
						Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " reserved metaverse Name " + strTemp );
					} 
					else if ( strTemp.Equals ( "CN" , StringComparison.OrdinalIgnoreCase ) )
					{
						strTemp = "CN";
						strCN = strTemp;
						Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " reserved metaverse Name " + strTemp );
					} 
					else if ( strTemp.Equals ( "memberOf" , StringComparison.OrdinalIgnoreCase ) )
					{
						strTemp = "memberOf";
						Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " reserved metaverse Name " + strTemp );
					} 
					else if ( strTemp.Equals ( "name" , StringComparison.OrdinalIgnoreCase ) )
					{
						strTemp = "name";
						Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " reserved metaverse Name " + strTemp );
					} 
					else if ( strTemp.Equals ( "resource" , StringComparison.OrdinalIgnoreCase ) )
					{
						strTemp = "resource";
						strResourceAttribute = strTemp;
						// A metaverse attribute named resource is always excluded from sync, and
						// is added to alNoSync only once.
						if ( alNoSync.Contains ( strTemp ) == false )
						{
							alNoSync.Add ( strTemp );
						}
						Logger.log ( 3 , "Schema " + MethodInfo.GetCurrentMethod().Name + " reserved metaverse Name " + strTemp );
					} 
					

					// The first line wins for each staging name. Lines with an empty staging part
					// get no staging entry but still reach the metaverse index.
					if ( htStagingIndex.ContainsKey ( strSchema [ iCount , 0 ].ToString() ) == false && strSchema [ iCount , 0 ].ToString().Equals ( "" ) == false )
					{
						htStagingIndex.Add ( strSchema [ iCount , 0 ].ToString() ,strTemp );
						Logger.log ( 5 , "Schema " + MethodInfo.GetCurrentMethod().Name + " add Staging attribute \"" + strSchema [ iCount , 0 ].ToString() + "\" maps to Metaverse \"" + strTemp + "\"" );
					}

					// A repeated metaverse name is logged as an error without stopping the load,
					// and the first mapping is kept.
					if ( htMetaIndex.ContainsKey ( strTemp ) == false )
					{
						htMetaIndex.Add ( strTemp , strSchema [ iCount , 0 ].ToString() );
						Logger.log (5 , "Schema " + MethodInfo.GetCurrentMethod().Name + " add MetaIndex attribute \"" + strTemp + "\" maps to Staging \"" + strSchema [ iCount , 0 ] + "\"" );
 					}
					else
					{
						Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " File " + strFile + " Metaindex attribute \"" + strTemp + "\" already defined" );
					}
				}

				if ( htMetaIndex.Contains ( "resource" ) == false )
				{
					// Guarantees a "resource" key that maps to an empty staging name, even when
					// the file never mentions it.
					htMetaIndex.Add ( "resource" , "" );
					Logger.log ( 5 , "Schema " + MethodInfo.GetCurrentMethod().Name + " added MetaIndex attribute \"resource\"" );
				}
					
				if ( String.IsNullOrEmpty ( strObjectName ) )
				{
					// If no objectName is given, objectName falls back to the accountName role,
					// which is itself "" when no accountName is mapped.
					strObjectName = strAccountName;
				}

				// The test for "D" is case-sensitive, so only an uppercase D in the load mode
				// makes the active attribute mandatory.
				if ( strActive.Length == 0 && strLoadMode.Contains ( "D" ) )
				{
					Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " File " + strFile + " has no \"active\" metaverse Name and LoadMode = D" );
					throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
				}

				// Returns the data-line count; by this point displayName is set and both indexes
				// are filled.
				return iRecords;
			} // try
			catch ( Exception exc )
			{
				// A failure in the second pass can leave the caller's index tables partly filled
				// when this rethrows.
				Logger.log ( 1 , "Error: Schema " + MethodInfo.GetCurrentMethod().Name + " failed with " + exc.Message );
				Logger.log ( 2 , exc.StackTrace );
				throw new CustomException ( "Schema " + MethodInfo.GetCurrentMethod().Name );
			}
		} //  ReadSchema 
	} // class Schema
} // namespace CALLABEX
