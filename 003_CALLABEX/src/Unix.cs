/*
 * Reads user accounts from a Unix host over SSH into a DataTable, and applies account changes back
 * to the host as shell commands. Extract resolves the host and loads the schema into htMetaIndex.
 * It then collects last-logon dates from lastlog (Linux) or last (SunOS/HPUX) and a per-account
 * group list from /etc/group, and finally turns each /etc/passwd line into a row through
 * ExtractAttribute. Because ExtractAttribute reads htLastLogins and htGroups, both must be filled
 * before the passwd lines are parsed. Load turns Create, Update and Delete actions into useradd,
 * usermod and userdel commands, or writes them to a manual file, and keeps htGroups current after
 * each group change it applies.
 */
using System;
using System.Collections;
using System.Data;
using System.Net;
using System.Security.Cryptography;

namespace CALLABEX
{
	/// <summary>
	/// Instance state carries over from one call to the next: Extract clears and refills the group
	/// and logon maps, and Load reuses htGroups when it is already filled.
	/// </summary>
	public class Unix
	{
		/// <summary>
		/// Written to the log at the start of every Extract.
		/// </summary>
		public string strVersion = "1.5.4";
		/// <summary>
		/// Passed to Transforms.Transform as the lookup table for every extracted value.
		/// </summary>
		public Hashtable htLookupValues = new Hashtable();
		/// <summary>
		/// Filled by ReadSchema with meta attribute → staging attribute. An empty staging name
		/// marks a computed value (resource, lastlogon, memberOf); otherwise "f&lt;n&gt;" selects a
		/// passwd field and "g&lt;n&gt;" a gecos subfield.
		/// </summary>
		public Hashtable htMetaIndex = new Hashtable();
		/// <summary>
		/// Filled by ReadSchema; AssembleGecos reads it as staging attribute → meta attribute to
		/// rebuild gecos.
		/// </summary>
		public Hashtable htStagingIndex = new Hashtable();
		/// <summary>
		/// Replaced by the schema's list on each Extract.
		/// </summary>
		public ArrayList alDelta = new ArrayList();
		public ArrayList alNoSync = new ArrayList();
		public ArrayList alDate = new ArrayList();
		/// <summary>
		/// Account name → its secondary groups from /etc/group, joined with the list delimiter and
		/// kept sorted; read by the memberOf column, the deleted-group filter and Load's
		/// memberAdd/memberDel.
		/// </summary>
		private Hashtable htGroups = new Hashtable();
		/// <summary>
		/// Account name → last logon as "dd/MM/yyyy"; accounts that have no entry get an empty
		/// lastlogon column.
		/// </summary>
		private Hashtable htLastLogins = new Hashtable();
		/// <summary>
		/// Shared by Extract and Load; each call rereads its schema file into it.
		/// </summary>
		public Schema oSchema = new Schema();
        public string strAccountName { get; set; }
        /// <summary>
        /// Name of the meta attribute whose value is derived from the login shell (Y/N) on extract
        /// and turned back into a shell on update.
        /// </summary>
        public string strActive { get; set; }
        public string strDisplayName { get; set; }
        public string strJoin { get; set; }
        public string strRoleOnly { get; set; }

		/// <summary>
		/// Returns the number of rows added to dt. It returns 0 when the host name does not
		/// resolve, and after a socket error it returns the rows added so far. Any other failure
		/// closes the session and throws CustomException. A null dt is replaced with a new table,
		/// and htUniqueAttributes is replaced by the schema's table.
		/// </summary>
		public int Extract(AdapterPropertyValues stProperties, ref DataTable dt,
			ref Hashtable htUniqueValues,
			ref Hashtable htUniqueAttributes,
			ref Hashtable htManagedGroups) 
		{
			int m;
			int iRecord = 0;
			String strIp = "";

			string stName = stProperties.stName;
			string stResource = stProperties.stResource;
			string stType = stProperties.stType;
			string stAdminAccount = stProperties.stAdminAccount;
			string stPasswdFile = stProperties.stPasswdFile;
			string stFilterAttribute = stProperties.stFilterAttribute;
			string stFilterValue = stProperties.stFilterValue;
			string stSchema = stProperties.stSchema;
			string stLoadMode = stProperties.stLoadMode;
			string stRoleMode = stProperties.stRoleMode;
			Tamir.SharpSsh.SshExec exec = null;
			Logger.log(2, "Unix Version: " + strVersion);

			// Clearing here keeps data from a previous host out of this run, and lets the Add
			// calls below avoid duplicate-key exceptions from earlier entries.
			htLastLogins.Clear();
			htGroups.Clear();
			try 
			{
				IPHostEntry hostEntry = Dns.GetHostEntry(stResource);
				// Only the first resolved address is used for the SSH connection.
				strIp = hostEntry.AddressList[0].ToString();
			}
			catch(Exception e) 
			{
				Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Extract GetHostEntry " + e.Message
					+ " for " + stResource);
				// DNS failure ends the call before dt or the schema is touched.
				return(0);
			}

			Logger.log( 3, "Unix Extract server " + stName + " = " + stResource + " ip " + strIp);
			try 
			{
				if(dt == null)
				{
					dt = new DataTable();
				}
				m = oSchema.ReadSchema( stSchema, stLoadMode, htStagingIndex, htMetaIndex);
				htUniqueAttributes = oSchema.htUniqueAttributes;
				strAccountName = oSchema.strAccountName;
				strActive = oSchema.strActive;
				strJoin = oSchema.strJoin;
				strDisplayName = oSchema.strDisplayName;
				alNoSync = oSchema.alNoSync;
				alDelta = oSchema.alDelta;
				// ExtractAttribute writes dr[stMetaAttribute] for every key of htMetaIndex, so dt
				// must have those columns before any row is built; this call is handed dt and
				// htMetaIndex for that.
				Adapters.InitializeMeta(dt, htMetaIndex);
				exec = new Tamir.SharpSsh.SshExec(strIp, stAdminAccount, stProperties.stPasswd);
				exec.Connect();
				// A failed connection is only logged; the commands below then run on it, and
				// whatever they throw is handled by the catch blocks at the end.
				if(!exec.Connected)
				{
					Logger.log(LibCALLABEX.MSG_ERROR, "Error: Unix Extract ssh connection to " + stResource + " failed");
				}
				// Read uname
				string strResponse;
				string stStdOut = "";
				string stStdErr = "";
				// uname output is only logged; the stType property, not uname, decides which logon
				// command is parsed.
				int m1 = exec.RunCommand("uname", ref stStdOut, ref stStdErr);
				if(stStdOut.Length > 0)
				{
					Logger.log(2, "Unix Extract Unix version " + stStdOut
						+ "Unix Extract UnixType property = " + stType);
				}
					
				else
				{
					Logger.log( LibCALLABEX.MSG_ERROR, "Error: ssh connection to " + stResource + " failed to respond");
				}
				int iIntro = 0;
				if(stType.Equals("Linux", StringComparison.OrdinalIgnoreCase))
				{
					stStdOut = "";
					stStdErr = "";
					// The first line of lastlog output is the header row, and every later line is
					// one account.
					strResponse = exec.RunCommand("lastlog");
					String[] sl = strResponse.Split('\n');
					// The column where "Latest" starts in the lastlog header is where the date is
					// looked for in every row below.
					iIntro = sl[0].IndexOf("Latest", 0);
					if(iIntro < 0)
					{
						Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Extract cannot find Linux Header of lastlogon in " + sl[0]);
						exec.Close();
						throw new CustomException("Unix Extract");
					}
					Logger.log( 5, "Unix Extract lastlogon " + sl.Length);
					// Starts at 1 to skip the header; blank lines are passed over.
					for(int i = 1; i < sl.Length; i++)
					{
						string strAccount = sl[i]; 
						if(sl[i].Length > 0)
						{
							// The account name is everything before the first space. A non-empty
							// row with no space makes IndexOf return -1, Substring throw, and the
							// whole Extract end in the generic catch.
							strAccount = sl[i].Substring( 0, sl[i].IndexOf(' '));
							// Names longer than 16 characters push the later columns right by the
							// excess. For example, with iIntro 43 a 20-character name moves the
							// date start to 47, and a 6-character name keeps it at 43.
							int j = strAccount.Length - 16;
							if(j < 0)
							{
								j = 0;
							}
							int iDate = iIntro + j;
							// Debian 12's lastlog prints "Latest" one column right of the dates,
							// so the start moves back to the space before the date.
							while(iDate > 0 && sl[i][iDate - 1] != ' ')
							{
								// When iDate already follows a space, this loop does nothing.
								iDate--;
							}
							// Reading ten characters needs the row to reach iDate+10; for a
							// never-logged-in account the text there starts "**Never lo".
							string strDate = sl[i].Substring( iDate, 10);
							if(strDate.Substring(0,10).Equals("**Never lo"))
							{
								// Never-logged-in accounts get the epoch date in the same
								// dd/MM/yyyy form as real dates.
								strDate = "01/01/1970";
							}
							else
							{
								// The remainder must hold weekday, month, day, time, zone and
								// year, e.g. "Tue Mar  5 10:22:01 +0100 2024" becomes
								// "05/03/2024".
								strDate = FormatLogonDate( sl[i].Substring(iDate));
							}
							Logger.log(4, "Unix Extract lastlogon " + strAccount
								+ " " + sl[i] 
								+ " date=" + strDate);
							// Add throws on a name listed twice, which would abort the Extract.
							htLastLogins.Add( strAccount, strDate);
						}
					}
				}
				else if(stType.Equals("SunOS", StringComparison.OrdinalIgnoreCase) 
					|| stType.Equals("HPUX", StringComparison.OrdinalIgnoreCase))
				{
					// last lists sessions newest first, so the first row seen for an account is
					// its latest logon.
					strResponse = exec.RunCommand("last");
					String[] sl = strResponse.Split('\n');
					// Starts from the second line of output.
					for(int i = 1; i < sl.Length; i++)
					{
						string strAccount = sl[i];
						// Lines of 40 characters or fewer are skipped; GetLogonDate reads a fixed
						// column and would fail on short rows.
						if(sl[i].Length > 40)
						{
							strAccount = sl[i].Substring(0, sl[i].IndexOf(' '));
							// Only the first, newest row per account is kept, and later rows are
							// ignored.
							if(!htLastLogins.Contains(strAccount))
							{
								string strDate = GetLogonDate(sl[i], stType);
								htLastLogins.Add( strAccount, strDate);
							}
						}
					}
				}
				else
				{
					// For other types no logon dates are collected and lastlogon stays empty, but
					// extraction continues.
					Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Extract cannot handle UnixType " + stType);
				}
				// Must run before the passwd loop, because memberOf values and the deleted-group
				// filter read htGroups.
				ExtractGroups(stProperties, htManagedGroups, exec);

				strResponse = exec.RunCommand("cat /etc/passwd");
				String[] s = strResponse.Split('\n');
				for(int i = 0; i < s.Length; i++)
				{
					DataRow dr = dt.NewRow();
					// A row is added only when ExtractAttribute accepts it; skipped and malformed
					// lines still use a NewRow that is then dropped.
					if(ExtractAttribute(stProperties, s[i], ref dr, ref htUniqueValues))
					{
						dt.Rows.Add(dr);
						iRecord++;
					}
				}
			}
			catch (System.Net.Sockets.SocketException e)
			{
				// Socket errors fall through to the Close and return below with the rows gathered
				// so far.
				Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Extract Connect " + e.Message + " for " + stName);
			}
			catch(Exception e) 
			{
				if(exec != null)
				{
					exec.Close();
				}
				Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Extract " + e.Message);
				Logger.log( 2, "Error: Unix Extract " + e.StackTrace);
				// The rethrown exception carries only "Unix Extract"; the detail is in the two log
				// lines above.
				throw new CustomException("Unix Extract");
			}
			exec.Close();
			Console.WriteLine("OK");
			return(iRecord);
		}

		/// <summary>
		/// last prints no year, so the year is inferred. Ten characters are read from column 40 (22
		/// for "HPUX"), e.g. "Tue Mar  5". The text is padded with " time zone &lt;year&gt;" so
		/// FormatLogonDate finds month, day and year at tokens 1, 2 and 5: "Tue Mar 5 time zone
		/// 2024" becomes "05/03/2024".
		/// </summary>
		public string GetLogonDate( String sLine, string sType)
		{
			int iFrom = 40;
			if(sType.Equals("HPUX"))
			{
				iFrom = 22;
			}
			string strDate = sLine.Substring( iFrom, 10);
			DateTime dtNow = DateTime.Now;
			string strYear = dtNow.Year.ToString();
			string strDateTmp = FormatLogonDate( 
					strDate + " time zone " + strYear);
			DateTime dtTmp = dtNow;
			try 
			{
				// If parsing fails, dtTmp stays at now, the year test below is false and the
				// string is returned unchanged.
				dtTmp = DateTime.ParseExact( strDateTmp, "dd/MM/yyyy", 
					System.Globalization.CultureInfo.InvariantCulture);
			}
			catch(Exception e)
			{
				Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Extract GetLogonDate " + e.Message);
				Logger.log( 2, "Date " + strDateTmp + " Date now " + dtNow);
			}
			// A date later than today must belong to last year. On a run dated 5 Jan 2024, "Dec
			// 30" first yields 30/12/2024, which lies ahead, so it becomes 30/12/2023;
			// Substring(0,5) keeps "dd/MM".
			if(dtTmp > dtNow)
			{
				Logger.log( 2, "Unix Extract GetLogonDate Last year " + strDateTmp);
				int year = int.Parse(strYear);
				year--;
				strYear = year.ToString();
				strDateTmp = strDateTmp.Substring(0,5) + "/" + strYear;
			}
			return strDateTmp;
		}

		/// <summary>
		/// Fills dr from one /etc/passwd line and returns whether the row should be kept. Fields
		/// are name, password, uid, gid, gecos, home and shell, so arrLine[4] is gecos and
		/// arrLine[6] the shell.
		/// </summary>
		public bool ExtractAttribute( AdapterPropertyValues stProperties, string sLine, 
			ref DataRow dr, ref Hashtable htUniqueValues)
		{
			string sStagingAttribute;
			String stMetaAttribute;
			string stMetaValue;
			string stStagingValue;
			string[] arrLine;
			string[] arrGecos;
			string[] arrTokens;
			bool bCommit;

			string stName = stProperties.stName;
			string stFilterValue = stProperties.stFilterValue;
			string stFilterAttribute = stProperties.stFilterAttribute;
			string stDeleted = stProperties.stDeleted;

			// Blank lines and a lone "+" (the NIS include marker in passwd files) yield no row.
			if(sLine.Length == 0 || sLine.Equals("+"))
			{
				return(false);
			}
			arrLine = sLine.Split(':');
			// The account name is the key for htLastLogins and htGroups below.
			stMetaValue = arrLine[0];
			if(arrLine.Length > 2)
			{
				// Gecos subfields are comma separated, and "g0" selects the first.
				arrGecos = arrLine[4].Split(',');
				// Every meta attribute in the schema gets a value, even an empty one, so each row
				// fills all the columns InitializeMeta created.
				foreach(DictionaryEntry de in htMetaIndex)
				{
					stMetaAttribute = de.Key.ToString();
					sStagingAttribute = htMetaIndex[stMetaAttribute].ToString();
					stStagingValue = "";
					// An empty staging name marks a value computed from this host's data, not
					// taken from the line; unknown meta names stay empty.
					if(sStagingAttribute == "")
					{
						if(stMetaAttribute.Equals("resource", StringComparison.OrdinalIgnoreCase))
						{
							stStagingValue = stName;
						}
						else if(stMetaAttribute.Equals("lastlogon", StringComparison.OrdinalIgnoreCase))
						{
							if(htLastLogins.Contains(stMetaValue))
							{
								stStagingValue = htLastLogins[stMetaValue].ToString();
								Logger.log( 5, "Unix ExtractAttribute Found MetaAttribute lastlogin for "
									+ stMetaValue + " " 
									+ htLastLogins[stMetaValue]);
							}
						}
						else if(stMetaAttribute.Equals("memberOf", StringComparison.OrdinalIgnoreCase))
						{
							if(htGroups.Contains(stMetaValue))
							{
								stStagingValue = htGroups[stMetaValue].ToString();
							}
						}
					}
					else
					{
						int iField = -1;
						try 
						{
							// arrTokens[1] must parse as the field index, e.g. "f0" for the
							// account name or "g1" for the second gecos subfield; any failure ends
							// the Extract through CustomException.
							arrTokens = Transforms.SplitNumeric(sStagingAttribute);
							if(arrTokens.Length < 2)
							{
								Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix ExtractAttribute unknown Staging Attribute " 
									+ arrTokens[0]);
								throw new CustomException("Unix ExtractAttribute");
							}
							iField = int.Parse(arrTokens[1]);
						}
						catch(Exception e)
						{
							Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix ExtractAttribute " + e.Message 
								+ " for " + sStagingAttribute);
							Logger.log( 2, e.StackTrace);
							Logger.log( 2, "");
							throw new CustomException("Unix ExtractAttribute");
						}

						// A missing gecos subfield only logs and leaves the value empty: gecos
						// "Ann Lee" has one subfield, so "g1" gives "". A missing passwd field
						// throws instead.
						if(sStagingAttribute.StartsWith("g", StringComparison.OrdinalIgnoreCase))
						{
							if(iField < arrGecos.Length)
							{
								stStagingValue = arrGecos[iField];
							}
							else
							{
								Logger.log(3,
									"Error: Unix ExtractAttribute Gecos field not found " 
									+ iField + " in " + sLine);
							}
						}
						else if(sStagingAttribute.StartsWith("f", StringComparison.OrdinalIgnoreCase))
						{
							if(iField < arrLine.Length)
							{
								stStagingValue = arrLine[iField];
							}
							else
							{
								Logger.log(3,
									"Warning: Unix ExtractAttribute field not found " 
									+ iField + " in " + sLine);
								throw new CustomException("Unix ExtractAttribute");
							}
						}
						else
						{
							Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix ExtractAttribute stagingAttribute invalid " 
								+ sStagingAttribute);
							throw new CustomException("Unix ExtractAttribute");
						}
					}
					// Only the schema's active attribute is rewritten from the shell; every other
					// value passes through unchanged.
					stStagingValue = ExtractActiveAttribute( stMetaAttribute, stStagingValue, arrLine[6]);

					// Transformation runs after the active rewrite, so rules for the active
					// attribute see "Y" or "N".
					stStagingValue = Transforms.Transform( oSchema.htEvaluate, stMetaAttribute, stStagingValue,
						htLookupValues, Transaction.delimList[0]);

					dr[stMetaAttribute] = stStagingValue;
					Logger.log( 5, "Unix ExtractAttribute StagingAttribute " + sStagingAttribute
						+ " MetaAttribute " + stMetaAttribute + " Value " + stStagingValue);
				}
				// Concatenation and uniqueness checks need the complete row, so they run after the
				// loop over all attributes.
				Transforms.Concatenate( oSchema.liConcat, oSchema.htConcat, dr);
				Transforms.CheckUniqueAttributes(htUniqueValues, oSchema.htUniqueAttributes, dr);

				// The two local filters below can only turn a true into false, so the row survives
				// only if it passes all three.
				bCommit = Adapters.ExtractFilter(stProperties, dr);
				bCommit = ExtractFilterDeleted( htGroups, stProperties.stDeleted, stMetaValue, bCommit);
				bCommit = ExtractFilterBuiltinAccounts( stMetaValue, bCommit);

				if(bCommit)
				{
					Logger.log( 4, "Unix ExtractAttribute added " + stMetaValue
						+ "\n");
				}
				else
				{
					Logger.log( 4, "Unix ExtractAttribute skipped .... " 
						+ stMetaValue + "\n");
				}
				return(bCommit);
			}
			else
			{
				// Lines of fewer than three fields are logged and skipped without touching dr.
				Logger.log(3, "Error: Unix ExtractAttribute malformed line in passwd file "
						+ sLine);
				return(false);
			}
		}

		/// <summary>
		/// Returns false for root, daemon, bin, sys and sync, compared without case; any other name
		/// keeps the incoming decision.
		/// </summary>
		private bool ExtractFilterBuiltinAccounts( string sMetaValue, bool bCommit)
		{
			bool bAccount = bCommit;
			if(sMetaValue.Equals("root", StringComparison.OrdinalIgnoreCase))
			{
				bAccount = false;
			}
			else if(sMetaValue.Equals("daemon", StringComparison.OrdinalIgnoreCase))
			{
				bAccount = false;
			}
			else if(sMetaValue.Equals("bin", StringComparison.OrdinalIgnoreCase))
			{
				bAccount = false;
			}
			else if(sMetaValue.Equals("sys", StringComparison.OrdinalIgnoreCase))
			{
				bAccount = false;
			}
			else if(sMetaValue.Equals("sync", StringComparison.OrdinalIgnoreCase))
			{
				bAccount = false;
			}
			Logger.log( 5, "Unix ExtractFilterBuiltin " + sMetaValue + " " + bAccount);
			return(bAccount);
		}

		/// <summary>
		/// Rejects an account whose group list contains the deleted-group name. The test is a
		/// substring match on the joined list, so a deleted group "gone" also matches "gone2". An
		/// empty property keeps the incoming decision.
		/// </summary>
		private bool ExtractFilterDeleted( Hashtable htGroups, string sDeletedGroup, string sAccount, bool bCommit)
		{
			bool bAccount = bCommit;
			if(String.IsNullOrEmpty(sDeletedGroup))
			{
				// no delete group.  Nothing to check
			}
			else if(htGroups.Contains(sAccount) 
				&& htGroups[sAccount].ToString().Contains(sDeletedGroup))
			{
				bAccount = false;
				Logger.log( 4, "Unix ExtractFilterDeleted " + sAccount 
					+ " member of " + sDeletedGroup);
			}
			return(bAccount);
		}

		/// <summary>
		/// For the active attribute, returns "N" when the shell field is empty or "/bin/false" and
		/// "Y" for any other shell (including e.g. /sbin/nologin). For other attributes it returns
		/// the value unchanged.
		/// </summary>
		private string ExtractActiveAttribute( string stMetaAttribute,
			string stMetaValue, string sShell)
		{
			string stActive = stMetaValue;
			if(stMetaAttribute.Equals(strActive, StringComparison.OrdinalIgnoreCase))
			{
				stActive = "Y";
				if(sShell.Length == 0)
				{
					stActive = "N";
				}
				else if(sShell.Equals("/bin/false", StringComparison.OrdinalIgnoreCase))
				{
					stActive = "N";
				}
			}
			return(stActive);
		}

		/// <summary>
		/// Reads /etc/group lines as name:password:gid:members and records each listed member's
		/// groups in htGroups. For example, "dev:x:100:alice,bob" then "ops:x:101:alice" leaves
		/// alice with dev and ops joined by the delimiter and sorted. Every group with at least one
		/// member is added once to htManagedGroups with the role mode; membership through the
		/// passwd gid is not recorded.
		/// </summary>
		private void ExtractGroups(AdapterPropertyValues stProperties, Hashtable htManagedGroups,
			Tamir.SharpSsh.SshExec exec)
		{
			string strResponse;

			string stRoleMode = stProperties.stRoleMode;
			string sDelimList = stProperties.stDelimList;

			strResponse = exec.RunCommand("cat /etc/group");
			Logger.log(2, "Unix Extract group cat strResponse " 
				+ strResponse.Length + " chars");
			String[] s = strResponse.Split('\n');
			string[] sa;
			for(int i = 0; i < s.Length; i++)
			{
				sa = s[i].Split(':');
				// Lines with three or fewer fields, blank lines included, are logged as
				// memberless; a fourth field that is empty is skipped without a log.
				if(sa.Length > 3)
				{
					Logger.log(2, "Unix Extract group " + s[i] + " " + sa[0] + " " + sa[3]);
					if(sa[3].Length > 0)
					{
						String[] sm = sa[3].Split(',');
						for(int j = 0; j < sm.Length; j++)
						{
							if( htGroups.Contains( sm[j]))
							{
								string strList = htGroups[sm[j]].ToString() + sDelimList + sa[0];
								// Re-sorting after each append keeps the list order independent of
								// the order of /etc/group.
								htGroups[sm[j]] = Transforms.SortList( strList, sDelimList);
								Logger.log(2, "Unix Extract group Member update " 
									+ sm[j] + " " + strList);
							}
							else
							{
								htGroups.Add( sm[j], sa[0]);
							}
							if(htManagedGroups.Contains(sa[0]))
							{
							}
							else
							{
								htManagedGroups.Add(sa[0], stRoleMode);
								Logger.log(2, "Unix Extract group add " 
									+ sm[j] + " to Managed Groups " + stRoleMode);
							}
						}
					}
				}
				else
				{
					Logger.log(2, "Unix Extract group has no members " + s[i]);
				}
			}
		}

		/// <summary>
		/// Wraps the value in single quotes so the remote shell takes it literally. An embedded
		/// quote becomes '\'' (close, escaped quote, reopen): O'Neil → 'O'\''Neil'. Null gives ''.
		/// </summary>
		private static string ShellQuote(string sValue)
		{
			return "'" + (sValue ?? "").Replace("'", "'\\''") + "'";
		}

		/// <summary>
		/// Random salt from the 64-character crypt alphabet; 256 is a multiple of 64, so byte % 64
		/// picks each character with equal chance.
		/// </summary>
		private static string CryptSalt(int iLength)
		{
			const string sAlphabet = "./0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";
			byte[] arrBytes = new byte[iLength];
			using(RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
			{
				rng.GetBytes(arrBytes);
			}
			char[] arrSalt = new char[iLength];
			for(int k = 0; k < iLength; k++)
			{
				arrSalt[k] = sAlphabet[arrBytes[k] % sAlphabet.Length];
			}
			return new string(arrSalt);
		}

		/// <summary>
		/// Runs each action against the host and returns one message per outcome, errors prefixed
		/// "Error:". It returns an empty list when there is neither a manual file nor online mode,
		/// and also when DNS, SSH or sudo validation fails. A schema read error throws.
		/// </summary>
		public ArrayList Load(AdapterPropertyValues stProperties, ArrayList arrAction,
			string sAction, string sManualFile, CALLABEXMessage oMess,
			string sManagerMailAttribute,
			bool online)
		{
			int m;
			string sMetaAttribute;
			string stMetaValue;
			string sShellCommand;
			string sSudo = "";
			string sIp = "";
			String[] arrToken = new String[2];
			String[] arrNVP = new String[32];
			String[] arrObject = new String[2];
			ArrayList alResponse = new ArrayList();
			DateTime date = DateTime.Now;
			System.IO.TextWriter manualFile = null;

			string stDefaultGroup = stProperties.stDefaultGroup;
			string sPasswd = stProperties.stPasswd;
			string sName = stProperties.stName;
			string sType = stProperties.stType;
			string sShell = stProperties.stShell;
			string sSudoUse = stProperties.stSudo;
			string sSchema = stProperties.stSchema;
			string stRoleMode = stProperties.stRoleMode;

			string sDelimList = Transaction.delimList[0];
			bool bManual = false;
			// When both a manual file and online are set, each action checks online first, so
			// commands run and the file gets only its header line.
			if(sManualFile.Length > 0)
			{
				bManual = true;
			}
			else if(!online)
			{
				return(alResponse);
			}
			// strActive must be known before Update maps the active attribute to a shell.
			m = oSchema.ReadSchema( sSchema, "", htStagingIndex, htMetaIndex);
			if(m < 0)
			{
				throw new CustomException("Unix Load");
			}
			strActive = oSchema.strActive;
			Logger.log(2, "Unix Load online " + online 
				+ " manual file " + bManual);
			Tamir.SharpSsh.SshExec exec = null;
			try 
			{
				// Even a manual-only run connects, because Delete reads current groups over SSH;
				// on failure it returns before the file is created.
				IPHostEntry hostEntry  = Dns.GetHostEntry(stProperties.stResource);
				sIp = hostEntry.AddressList[0].ToString();
				Logger.log(3,"Unix Load server " + stProperties.stName
					+ " = " + stProperties.stResource + " ip " + sIp);
				exec = new Tamir.SharpSsh.SshExec(sIp, stProperties.stAdminAccount, stProperties.stPasswd);
				exec.Connect();
				if(sSudoUse.Equals("True", StringComparison.OrdinalIgnoreCase))
				{
					sSudo = "sudo ";
					String stStdOut = "";
					String stStdErr = "";
					// The admin password is piped to sudo -v -S so later "sudo "-prefixed commands
					// can run; a non-zero exit ends the run through the catch.
					int rc = exec.RunCommand( "echo " + ShellQuote(sPasswd) + " | sudo -v -S",
						ref stStdOut, ref stStdErr);
					Logger.log(3, "Unix Load Response for sudo "
						+ rc + " StdOut " + stStdOut + " StdErr " + stStdErr);
					if(rc > 0)
					{
						Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load sudo -v command response "
							+ stStdErr + " return " + rc);
						exec.Close();
						throw new CustomException("Unix Load");
					}
				}
			}
			catch(Exception e) 
			{
				Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load Connect " + e.Message + " for "
					+ stProperties.stResource);
				if(exec != null)
				{
					exec.Close();
				}
				return(alResponse); 
			}
			// A Load without a preceding Extract on this instance starts with no group data, so
			// the file is read here for memberAdd and memberDel.
			if(htGroups.Count == 0)
			{
				Logger.log(2, "Unix Load htGroups empty. Rebuilding it.");
				ExtractGroups(stProperties, htGroups, exec);
			}

			if(bManual)
			{
				// StreamWriter overwrites any existing file at this path.
				manualFile = new System.IO.StreamWriter(sManualFile);
				string record = string.Format("# Begin " + date.ToString("d"));
				manualFile.WriteLine(record);
			}

			Logger.log( 3, "Unix Load actions number " + arrAction.Count);
			for(int i = 0; i < arrAction.Count; i++)
			{
				arrObject[0] = Transaction.GetObjectName(arrAction[i].ToString());
				// Fields split on Transaction.delim1: index 2 is the operation, index 3 the
				// attributes for Create and undo Update, and index 4 those for a normal Update.
				arrToken = arrAction[i].ToString().Split(Transaction.delim1, StringSplitOptions.None);
				string sOperation = arrToken[2].ToString();
				Logger.log(3, "Unix Load Action " + arrAction[i] + " " + sOperation);
				if(sOperation.Equals("Create"))
				{
					if(sAction.Equals( "undo"))
					{
						// Undoing a Create removes the account along with its home directory (-r).
						sShellCommand = sSudo + "userdel -r "
							+ ShellQuote(Transaction.GetObjectName(arrAction[i].ToString()));
						if(online)
						{
							Logger.log( LibCALLABEX.MSG_ERROR, "Unix Load " + sName 
								+ " Create undo " + Transaction.GetObjectName(arrAction[i].ToString()));
							Logger.log(3, "Unix Load Command " + sShellCommand);
							String stStdOut = "";
							String stStdErr = "";
							int rc = exec.RunCommand( sShellCommand,
								ref stStdOut, ref stStdErr);
							Logger.log(3, "Unix Load Response " + rc
								+ " StdOut " + stStdOut + " StdErr " + stStdErr);

							// The exit code decides, as for Create below: userdel -r may warn on
							// stderr (a missing mail spool) and still succeed. Update and Delete
							// count any stderr output as failure.
							if(rc > 0)
							{
								Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load " + stStdErr);
								alResponse.Add("Error: Unix Load " + stStdErr);
							}
							else
							{
								Transaction.Audit("Unix Load " + sName 
									+ " Create undo " + Transaction.GetObjectName(arrAction[i].ToString()));
								alResponse.Add("Unix Load " + sName 
									+ " Create undo " + Transaction.GetObjectName(arrAction[i].ToString()));
							}
						}
						else if(bManual)
						{
							manualFile.WriteLine(sShellCommand);
						}
						else
						{
						}
					}
					else
					{
						// Attributes are "name=value" pairs split by delim2; every entry must
						// contain '=' for the Substring calls.
						sMetaAttribute = arrToken[3];
						sShellCommand = sSudo + "useradd -m ";
						if(!sMetaAttribute.Equals(""))
						{
							arrNVP = sMetaAttribute.Split(Transaction.delim2, StringSplitOptions.None);
							for(int j = 0; j < arrNVP.Length; j++)
							{
								string sMetaPair = arrNVP[j].Substring(0,
									arrNVP[j].IndexOf('='));
								string sMetaValue = arrNVP[j].Substring(arrNVP[j].IndexOf('=') + 1);
								Logger.log(2, "Unix Load useradd " + sName 
									+ " create " + sAction + " " + Transaction.GetObjectName(arrAction[i].ToString())
									+ " => " + arrNVP[j]);
								Logger.log(5, "Unix Load useradd " + sMetaPair 
									+ " create " + sMetaValue);
								switch(sMetaPair)
								{
									case "gecos":
										sShellCommand = sShellCommand + "-c  " + ShellQuote(sMetaValue) + " ";
										break;
									case "memberAdd":
										// memberAdd values use the list delimiter, but -G needs
										// commas.
										string strValue = sMetaValue.Replace( sDelimList, ",");
										sShellCommand = sShellCommand + "-G " + ShellQuote(strValue) + " ";
										break;
									case "memberOf":
										sShellCommand = sShellCommand + "-G " + ShellQuote(sMetaValue.Replace(':',',')) + " ";
										break;
									case "uid":
										sShellCommand = sShellCommand + "-u " + ShellQuote(sMetaValue) + " ";
										break;
									default:
										Logger.log( 4, "Unix Load skipped " 
											+ sMetaPair + " value " + sMetaValue);
										break;
								}
							}
						}
						// The primary group and shell come from adapter properties, not from the
						// action.
						if(stDefaultGroup.Length > 0)
						{
							sShellCommand = sShellCommand + "-g " + ShellQuote(stDefaultGroup) + " ";
						}
						if(sShell.Length > 0)
						{
							sShellCommand = sShellCommand + "-s " + ShellQuote(sShell) + " ";
						}
						Logger.log(3, "Unix Load Command " + sShellCommand);
						if(online)
						{
							// The password is generated only for online runs; manual commands
							// carry none.
							string passwd = Adapters.PasswdGen( 
									Transaction.GetValueFromAttributes( sMetaAttribute, "passwdTemplate"));
							if(sType.Equals("Linux", StringComparison.OrdinalIgnoreCase))
							{
								// useradd -p takes an already encrypted password, hence the crypt
								// with a fresh 8-character salt. Other types create the account
								// without one and set it afterwards through LoadPasswdChange.
								sShellCommand = sShellCommand + "-p " + ShellQuote(UnixCrypt.Crypt( CryptSalt(8), passwd))
									+ " ";
							}
							sShellCommand += ShellQuote(Transaction.GetObjectName(arrAction[i].ToString()));

							Logger.log( LibCALLABEX.MSG_ERROR, "Unix Load " + sName 
								+ " Create " + sAction
								+ " " + Transaction.GetObjectName(arrAction[i].ToString()));
							String stStdOut = "";
							String stStdErr = "";
							int rc = exec.RunCommand( sShellCommand,
								ref stStdOut, ref stStdErr);
							Logger.log(3, "Unix Load Response " + rc
								+ " StdOut " + stStdOut + " StdErr " + stStdErr);
							// A non-zero exit skips the expiry and the manager mail for this
							// account.
							if(rc > 0)
							{
								Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load " 
									+ rc + " " + stStdErr);
								alResponse.Add("Error: Unix Load " + rc + " "
									+ stStdErr);
								continue;
							}
							else
							{
								Transaction.Audit("Unix Load " + sName 
									+ "  Create " + sAction
									+ " " + Transaction.GetObjectName(arrAction[i].ToString()));
								alResponse.Add("Unix Load " + sName 
									+ "  Create " + sAction
									+ " " + Transaction.GetObjectName(arrAction[i].ToString()));
							}
							// passwd -e expires the new password so the user must change it at
							// first login; the non-Linux path sets the password interactively,
							// then forces a change with passwd -f.
							sShellCommand = sSudo + "passwd -e "
								+ ShellQuote(Transaction.GetObjectName(arrAction[i].ToString()));
							if(sType.Equals("Linux", StringComparison.OrdinalIgnoreCase))
							{
								rc = exec.RunCommand( sShellCommand,
								ref stStdOut, ref stStdErr);
							}
							else
							{
								LoadPasswdChange( sIp,stProperties.stAdminAccount, sPasswd,
									Transaction.GetObjectName(arrAction[i].ToString()),
									passwd);
								sShellCommand = sSudo + "passwd -f "
									+ ShellQuote(Transaction.GetObjectName(arrAction[i].ToString()));
								rc = exec.RunCommand( sShellCommand, ref stStdOut, ref stStdErr);
							}
							// An expiry failure is only logged; the Create has already been
							// reported as a success.
							if(rc > 0)
							{
								Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load Expire passwd failed " 
									+ rc + " " + stStdErr);
							}
							// Post process to send email to manager
							try 
							{
								// The generated password is appended to the action as "passwd="
								// and handed to oMess with the manager address looked up by
								// sManagerMailAttribute. A failure here is reported but does not
								// undo the account.
								string sMessage = arrAction[i].ToString() + Transaction.delim2[0]
									+ "passwd=" + passwd;
								oMess.CreateMessage( sMessage, "",
									Transaction.GetValueFromAction(arrAction[i].ToString(),
									sManagerMailAttribute));
							}
							catch(Exception e)
							{
								Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load " + Transaction.GetObjectName(arrAction[i].ToString())
									+ " Create " + e.Message);
								Logger.log( 3, e.ToString());
								Logger.log( 3, e.StackTrace);
								alResponse.Add("Error: Unix Load " + Transaction.GetObjectName(arrAction[i].ToString())
									+ " Create " + e.Message);
							}
						} 
						else if(bManual)
						{
							// The manual command carries no password; it is written as built.
							sShellCommand += ShellQuote(Transaction.GetObjectName(arrAction[i].ToString()));
							manualFile.WriteLine(sShellCommand);
						}
						else
						{
							// Do not execute.
						}
					}
				}
				else if(sOperation.Equals("Update"))
				{
					sShellCommand = sSudo + "usermod ";
					if(sAction.Equals("undo"))
					{
						sMetaAttribute = arrToken[3];
					}
					else
					{
						sMetaAttribute = arrToken[4];
					}
					// An empty attribute string produces no command and no response entry.
					if(!sMetaAttribute.Equals(""))
					{
						// The -G list applied, which becomes the user's groups for the next line.
						string strApplied = null;
						arrNVP = sMetaAttribute.Split(Transaction.delim2, StringSplitOptions.None);
						for(int j = 0; j < arrNVP.Length; j++)
						{
							string sMetaPair = arrNVP[j].Substring(0,
								arrNVP[j].IndexOf('='));
							string sMetaValue  = arrNVP[j].Substring(
								arrNVP[j].IndexOf('=') + 1);
							Logger.log(2, "Unix Load usermod " + sName 
								+ " update " + sAction + " " + Transaction.GetObjectName(arrAction[i].ToString()) 
								+ " => " + sMetaPair + "=" + sMetaValue);
							string strGroups = "";
							// The active attribute maps back to a shell, the reverse of
							// ExtractActiveAttribute: "Y" restores the configured shell and
							// anything else gives /bin/false.
							if(sMetaPair.Equals(strActive))
							{
								string strShell;
								if(sMetaValue.Equals("Y", StringComparison.OrdinalIgnoreCase))
								{
									strShell = stProperties.stShell;
								}
								else
								{
									strShell = "/bin/false";
								}
								sShellCommand = sShellCommand + "-s " + ShellQuote(strShell) + " ";
							}

							switch(sMetaPair)
							{
								case "gecos":
									sShellCommand = sShellCommand + "-c " + ShellQuote(sMetaValue) + " ";
									break;
								// usermod -G replaces the whole supplementary list, so the current
								// groups from htGroups are prepended. With dev;ops known and
								// memberAdd qa, the command gets -G 'dev,ops,qa'; duplicates are
								// not removed.
								case "memberAdd":
									string strAccount = Transaction.GetObjectName(arrAction[i].ToString());
									if(htGroups.Contains(strAccount) )
									{
										strGroups = htGroups[strAccount].ToString().Replace(sDelimList,",");
									}
									if(strGroups.Length > 0)
									{
										strGroups += ",";
									}
									string strValue = sMetaValue.Replace( sDelimList, ",");
									Logger.log(4, "Unix Load memberAdd existing groups " 
										+ strGroups + " new " + strValue);
									strApplied = strGroups + strValue;
									sShellCommand = sShellCommand + "-G " + ShellQuote(strApplied) + " ";
									break;
								case "memberDel":
									strAccount = Transaction.GetObjectName(arrAction[i].ToString());
									if(htGroups.Contains(strAccount))
									{
										strGroups = htGroups[strAccount].ToString().Replace( sDelimList, ",");
									}
									string strVal = sMetaValue.Replace( sDelimList, ",");
									// The list returned here becomes the entire -G argument, so
									// groups not named in the removal stay assigned.
									string strRem = Transaction.DeleteListFromList(
										strGroups, strVal, ",");
									Logger.log(4, "Unix Load memeberDel existing groups " 
										+ strGroups + " remove " + strVal + " => " + strRem);
									strApplied = strRem;
									sShellCommand = sShellCommand + "-G " + ShellQuote(strRem) + " ";
									break;
								case "memberOf":
									strApplied = sMetaValue.Replace(':',',');
									sShellCommand = sShellCommand + "-G " + ShellQuote(strApplied) + " ";
									break;
								case "uid":
									sShellCommand = sShellCommand + "-u " + ShellQuote(sMetaValue) + " ";
									break;
								default:
									break;
							}
						}
						sShellCommand += ShellQuote(Transaction.GetObjectName(arrAction[i].ToString()));
						if(online)
						{
							Logger.log( LibCALLABEX.MSG_ERROR, "Unix Load " + sName 
								+ " Update " + sAction
								+ " " + Transaction.GetObjectName(arrAction[i].ToString())
								+ " => " + sMetaAttribute);
							Logger.log(3, "Unix Load Command " + sShellCommand);
							String stStdOut = "";
							String stStdErr = "";
							int rc = exec.RunCommand( sShellCommand,
								ref stStdOut, ref stStdErr);
							Logger.log(3, "Unix Load Response " + rc
								+ " StdOut " + stStdOut + " StdErr " + stStdErr);
							// Any stderr output counts as failure here, even with exit code 0.
							if(stStdErr.Length > 0)
							{
								Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load " + stStdErr);
								alResponse.Add("Error: Unix Load " + stStdErr);
							}
							else
							{
								if(strApplied != null)
								{
									// The applied list is stored back in delimiter form, so a
									// later action for the same account in this Load builds on it.
									htGroups[Transaction.GetObjectName(arrAction[i].ToString())] = strApplied.Replace(",", sDelimList);
								}
								Transaction.Audit("Unix Load " + sName 
									+ "  Update " + sAction
									+ " " + Transaction.GetObjectName(arrAction[i].ToString())
									+ " => " + sMetaAttribute);
								alResponse.Add("Unix Load " + sName 
									+ "  Update " + sAction
									+ " " + Transaction.GetObjectName(arrAction[i].ToString())
									+ " => " + sMetaAttribute);
							}
						}
						else if(bManual)
						{
							// Manual mode does not update htGroups, so later entries for the same
							// account build on the groups read at the start.
							manualFile.WriteLine(sShellCommand);
						}
						else
						{
						}
					}
				}
				else if(sOperation.Equals("Delete"))
				{
					// Delete does not remove the account: it adds the account to the DeletedGroup,
					// which ExtractFilterDeleted then hides on later extracts, and undo takes it
					// back out.
					if(stProperties.stDeleted.Length == 0)
					{
						Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load Action File has " + sOperation 
							+ " with no DeletedGroup property defined");
						alResponse.Add("Error: Unix Load Action File has " + sOperation 
							+ " with no DeletedGroup property defined");
					}
					else
					{
						// Reads the account's current groups, the primary one included, because
						// usermod -G replaces the list.
						String sGroupCmd = "groups " + ShellQuote(Transaction.GetObjectName(arrAction[i].ToString()));
						Logger.log( 3, "Unix Load Group Command " + sGroupCmd);
						String stStdOut = "";
						String stStdErr = "";
						int rc = exec.RunCommand( sGroupCmd, ref stStdOut, ref stStdErr);
						Logger.log( 3, "Unix Load Group Response " 
							+ rc + " StdOut " + stStdOut.Replace("\n",""));
						if(stStdErr.Length > 0)
						{
							Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load Delete get groups " 
								+ stStdErr);
						}
						else
						{
							// Hold onto the groups and append the Deleted Group
							String strGroups = stStdOut.Replace("\n","");
							if(strGroups.Contains(":"))
							{
								// Some groups output starts with "name :"; only the part after the
								// colon is kept, e.g. "alice : alice dev" gives "alice dev".
								strGroups = strGroups.Substring( strGroups.IndexOf(':') + 1).Trim();
							}
							// Space separated becomes comma separated for -G: "alice dev" plus
							// deleted group "gone" ends as "alice,dev,gone".
							strGroups = strGroups.Replace(" ", ",");
							if( sAction.Equals("undo"))
							{
								if(stProperties.stDeleted.Length > 0)
								{
									// Removes every ",<group>" substring from the list.
									strGroups = strGroups.Replace("," + stProperties.stDeleted, "");
								}
							}
							else
							{
								strGroups = strGroups + "," + stProperties.stDeleted;
							}
							sShellCommand = sSudo + "usermod -G " + ShellQuote(strGroups) + " " 
								+ ShellQuote(Transaction.GetObjectName(arrAction[i].ToString()));
							Logger.log( 3, "Unix Load Delete " + sShellCommand);
							if(online)
							{
								Logger.log( LibCALLABEX.MSG_ERROR, "Unix Load " + sName 
									+ " Delete " + sAction
									+ " " + Transaction.GetObjectName(arrAction[i].ToString()));
								stStdOut = "";
								stStdErr = "";
								rc = exec.RunCommand( sShellCommand, ref stStdOut, ref stStdErr);
								Logger.log(3, "Unix Load Delete Response " + rc
									+ " StdOut " + stStdOut + " StdErr " + stStdErr);

								if(stStdErr.Length > 0)
								{
									Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix Load Delete " + stStdErr);
									alResponse.Add("Error: Unix Load Delete " + stStdErr);
								}
								else
								{
									Transaction.Audit("Unix Load " + sName 
										+ "  Delete " + sAction
										+ " " + Transaction.GetObjectName(arrAction[i].ToString()));
									alResponse.Add("Unix Load " + sName 
										+ "  Delete " + sAction
										+ " " + Transaction.GetObjectName(arrAction[i].ToString()));
								}
							}
							else if(bManual)
							{
								manualFile.WriteLine(sShellCommand);
							}
							else
							{
							}
						}
					}
				}
				else
				{
					// Unknown operations are only logged and add nothing to the response list.
					Logger.log( 2, "Unix Load unhandled action " + arrAction[i]);
				}
			}

			exec.Close();
			if(bManual)
			{
				manualFile.Close();
			}
			return(alResponse);
		}

		/// <summary>
		/// passwd prompts for the new password twice, so an interactive shell is used instead of
		/// RunCommand. It waits for a "#" prompt after login, then for a ":" before each password
		/// line. The admin password is the SSH login password, and passwd runs without sudo.
		/// </summary>
		private static void LoadPasswdChange( string strIp, string sAdminAccount, string sAdminPasswd,
			string strUserAccount, string sUserPasswd)
		{
			Logger.log( 3, "Unix LoadPasswdChange");
			Tamir.SharpSsh.SshShell shell = new Tamir.SharpSsh.SshShell(strIp, sAdminAccount);
			shell.Password = sAdminPasswd;
			shell.Connect();

			string buffer = shell.Expect("#");
			string command = "passwd " + ShellQuote(strUserAccount);
			shell.WriteLine(command);
			buffer = shell.Expect(":");
			Logger.log(3,"Unix LoadPasswdChange " + buffer);
			shell.WriteLine(sUserPasswd);
			buffer = shell.Expect(":");					
			Logger.log(3,"Unix LoadPasswdChange " + buffer);
			shell.WriteLine(sUserPasswd);
			buffer = shell.Expect();					
			Logger.log(3,"Unix LoadPasswdChange " + buffer);
			shell.Close();
		}

		/// <summary>
		/// Assumes that each staging attribute name is prefixed with "g".
		/// The number following "g" is the numeric position in the NVP list.
		/// </summary>
		public int AssembleGecos(DataTable dt, Hashtable htStagingIndex)
		{
			// Rebuilds the gecos column of every row from the meta columns mapped to g0, g1, … and
			// returns the row count, or 0 when the table has no gecos column.
			string strGecos = "gecos";
			string strMetaValue;
			string sStagingAttribute;
			int rc = 0;

			if(dt.Columns.Contains(strGecos))
			{
				foreach(DataRow dr in dt.Rows)
				{
					rc++;
					string sGroup = "g";
					string strGecosList = "";
					int iPosition = 0;
					bool bFirst = true;
					sStagingAttribute = sGroup + iPosition.ToString();
					// Positions must be consecutive from g0; the first missing index ends the
					// list, so with g0, g1 and g3 mapped, g3 is never read.
					while( htStagingIndex.ContainsKey(sStagingAttribute))
					{
						// Get metaAttribute
						strMetaValue = htStagingIndex[sStagingAttribute].ToString();
						string strValue = dr[strMetaValue].ToString();

						Logger.log( 5, "Unix AssembleGecos StagingAttribute " 
							+ sStagingAttribute + " MetaAttribute "
							+ strMetaValue + " StagingValue " + strValue);
						// Remove any commas in value
						if(strValue.Contains(","))
						{
							Logger.log( 5, "Error: Unix AssembleGecos StagingAttribute "
								+ sStagingAttribute + " value " + strValue 
								+ " removed a comma");
							strValue = Transforms.CommaForm( strValue, "false");
						}

						if(bFirst)
						{
							strGecosList = strValue;
							bFirst = false;
						}
						else
						{
							strGecosList = strGecosList + "," + strValue;
						}
						iPosition++;
						sStagingAttribute = sGroup + iPosition.ToString();
					}
					Logger.log( 5, "Unix AssembleGecos " 
						+ sStagingAttribute + " strGecos = " + strGecosList);
					dr[strGecos] = strGecosList;
				}
			}
			return(rc);
		}
		
		/// <summary>
		/// Turns "&lt;weekday&gt; &lt;Mon&gt; &lt;day&gt; &lt;x&gt; &lt;y&gt; &lt;year&gt;" into
		/// "dd/MM/yyyy" from tokens 1, 2 and 5: "Tue Mar  5 10:22:01 +0100 2024" gives
		/// "05/03/2024". An unknown month gives "01"; too few tokens throws CustomException.
		/// </summary>
		public string FormatLogonDate( String sDate)
		{
			string sDateNew = "";
			try 
			{
				// A single-digit day is padded with two spaces, e.g. "Mar  5"; collapsing them
				// keeps the day at token 2.
				sDate = sDate.Replace("  ", " ");
				string sMonth;
				string sDay;
				String[] sDateTokens = sDate.Split(' ');
				// Zero-padding makes the day two digits for the ParseExact "dd" in GetLogonDate.
				sDay = sDateTokens[2];
				if(sDay.Length < 2)
				{
					sDay = "0" + sDay;
				}

				switch(sDateTokens[1])
				{
					case "Jan":
						sMonth = "01";
						break;
					case "Feb":
						sMonth = "02";
						break;
					case "Mar":
						sMonth = "03";
						break;
					case "Apr":
						sMonth = "04";
						break;
					case "May":
						sMonth = "05";
						break;
					case "Jun":
						sMonth = "06";
						break;
					case "Jul":
						sMonth = "07";
						break;
					case "Aug":
						sMonth = "08";
						break;
					case "Sep":
						sMonth = "09";
						break;
					case "Oct":
						sMonth = "10";
						break;
					case "Nov":
						sMonth = "11";
						break;
					case "Dec":
						sMonth = "12";
						break;
					default:
						sMonth = "01";
						Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix FormatLogonDate cannot find month " + sDateTokens[1]);
						break;
				}
				Logger.log(2, "Unix FormatLogonDate " + sDate + " day " + sDay + " month " 
					+ sMonth + " year " + sDateTokens[5]);
				sDateNew = sDay + "/" + sMonth + "/" + sDateTokens[5];
			}
			catch(Exception e)
			{
				Logger.log( LibCALLABEX.MSG_ERROR, "Error: Unix FormatLogonDate " + sDate + " failed " + e.Message);
				Logger.log(3, e.ToString());
				throw new CustomException("Unix FormatLogonDate");
			}
			return(sDateNew);
		}

		/// <summary>
		/// Adapter defaults layered on the shared ones. The type "initial" matches none of Linux,
		/// SunOS or HPUX, so Extract collects no logon dates until the type is set. stSudo "True"
		/// makes Load prefix commands with sudo.
		/// </summary>
		public AdapterPropertyValues PropertyInit()
		{
			AdapterPropertyValues retval = new AdapterPropertyValues();
			retval = Adapters.PropertyInit(retval);

			retval.stExtractMode = "single";
			retval.stFilterValueDelim = ":";
			retval.stPasswordTemplate = "CvcnCvcc";
			retval.stShell = "/bin/bash";
			retval.stType = "initial";
			retval.stSudo = "True";
			retval.stAdminAccount = "";
			return(retval);
		}

		/// <summary>
		/// Delegates to Adapters.PropertyLoad with the given arguments and returns its result.
		/// </summary>
		public AdapterPropertyValues PropertyLoad( string sPropertyFile, string sAdapter,
			AdapterPropertyValues stProperties, int iProperty)
		{
			return( Adapters.PropertyLoad( sPropertyFile, sAdapter, stProperties, iProperty));
		}

        /// <summary>
        /// Messages name only the failing method; the details are written to the log before each
        /// throw.
        /// </summary>
        [Serializable]
        private class CustomException : Exception
        {
            public CustomException(string message) : base(message)
            {
            }
        }
    }
}
