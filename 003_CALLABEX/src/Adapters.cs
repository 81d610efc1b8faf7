using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CALLABEX
{
	/// <summary>
	/// Helpers shared by the adapters: properties, extract filters, DN parsing, CSV output,
	/// socket messages, password generation and table merges.
	/// </summary>
	public static class Adapters
	{
		private static RandomNumberGenerator rngRandom = RandomNumberGenerator.Create();

		/// <summary>
		/// Writes the attribute names joined with strDelim as one line.
		/// </summary>
		public static void CSVHeader(string[] arrAttributes, string strDelim, StreamWriter swOut)
		{
			string[] arrNames = new string[arrAttributes.Length];
			for (int i = 0; i < arrAttributes.Length; i++)
			{
				arrNames[i] = arrAttributes[i].Trim();
			}
			swOut.WriteLine(string.Join(strDelim, arrNames));
		}

		/// <summary>
		/// Writes the row's values of the listed attributes as one line. A value holding the
		/// delimiter is wrapped in double quotes; a missing column gives "".
		/// </summary>
		public static void CSVLineOut(string[] arrAttributes, StreamWriter swOut, string strDelim, DataRow dr)
		{
			string[] arrValues = new string[arrAttributes.Length];
			for (int i = 0; i < arrAttributes.Length; i++)
			{
				string strAttr = arrAttributes[i].Trim();
				string strValue = dr.Table.Columns.Contains(strAttr) ? dr[strAttr].ToString() : "";
				arrValues[i] = strValue.Contains(strDelim) ? "\"" + strValue + "\"" : strValue;
			}
			swOut.WriteLine(string.Join(strDelim, arrValues));
		}

		/// <summary>
		/// Writes every row of the view, in view order, with CSVLineOut.
		/// </summary>
		public static void CSVoutView(DataView dv, string[] arrAttributes, StreamWriter swOut, string strDelim)
		{
			foreach (DataRowView drv in dv)
			{
				CSVLineOut(arrAttributes, swOut, strDelim, drv.Row);
			}
		}

		/// <summary>
		/// Checks the listed attributes against the metaverse names of apv.stSchema. An empty list
		/// is replaced by the schema's names. Returns bDBMap, or false when the schema cannot be read.
		/// </summary>
		public static bool CheckColumn(AdapterPropertyValues apv, ref string[] arrAttributes, bool bDBMap)
		{
			if (!bDBMap || string.IsNullOrEmpty(apv.stSchema) || !File.Exists(apv.stSchema))
			{
				return bDBMap;
			}
			Hashtable htStaging = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
			Hashtable htMeta = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
			try
			{
				new Schema().ReadSchema(apv.stSchema, "", htStaging, htMeta);
			}
			catch (Exception e)
			{
				Logger.log(1, "Error: Adapters CheckColumn cannot read schema " + apv.stSchema + " " + e.Message);
				return false;
			}
			if (arrAttributes == null || arrAttributes.Length == 0 || (arrAttributes.Length == 1 && arrAttributes[0].Trim().Length == 0))
			{
				ArrayList alNames = new ArrayList(htMeta.Keys);
				alNames.Sort();
				arrAttributes = (string[])alNames.ToArray(typeof(string));
				return bDBMap;
			}
			foreach (string strAttr in arrAttributes)
			{
				if (strAttr.Trim().Length > 0 && !htMeta.ContainsKey(strAttr.Trim()))
				{
					Logger.log(2, "Warning: Adapters CheckColumn attribute " + strAttr.Trim() + " is not in schema " + apv.stSchema);
				}
			}
			return bDBMap;
		}

		/// <summary>
		/// Logs every column of the rows whose strDisplayName column equals the DebugUser property.
		/// Never throws.
		/// </summary>
		public static void DebugUser(DataTable dt, string strPropertyFile, string strDisplayName, string strLabel)
		{
			try
			{
				string strUser = CALLABEXProperties.PropertyValue(strPropertyFile, "DebugUser");
				if (strUser.Length == 0 || string.IsNullOrEmpty(strDisplayName) || dt == null || !dt.Columns.Contains(strDisplayName))
				{
					return;
				}
				foreach (DataRow dr in dt.Rows)
				{
					if (dr.RowState == DataRowState.Deleted || !dr[strDisplayName].ToString().Equals(strUser, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}
					foreach (DataColumn dc in dt.Columns)
					{
						Logger.log(2, strLabel + ": " + dc.ColumnName + "=" + dr[dc].ToString());
					}
				}
			}
			catch (Exception e)
			{
				Logger.log(2, "Warning: Adapters DebugUser " + e.Message);
			}
		}

		/// <summary>
		/// Merges rows with the same non-empty strKeyColumn value into the first such row; each
		/// string column becomes the distinct sorted union of the values split on strDelim.
		/// Returns the row count after the merge.
		/// </summary>
		public static int DedupeTable(ref DataTable dt, string strDelim, string strKeyColumn)
		{
			if (!dt.Columns.Contains(strKeyColumn))
			{
				Logger.log(1, "Warning: Adapters DedupeTable no key column " + strKeyColumn);
				return dt.Rows.Count;
			}
			Hashtable htFirst = new Hashtable();
			List<DataRow> liDuplicates = new List<DataRow>();
			foreach (DataRow dr in dt.Rows)
			{
				string strKey = dr[strKeyColumn].ToString();
				if (strKey.Length == 0)
				{
					continue;
				}
				if (!htFirst.ContainsKey(strKey))
				{
					htFirst.Add(strKey, dr);
					continue;
				}
				DataRow drFirst = (DataRow)htFirst[strKey];
				foreach (DataColumn dc in dt.Columns)
				{
					if (dc.DataType == typeof(string))
					{
						drFirst[dc] = MergeList(drFirst[dc].ToString() + strDelim + dr[dc].ToString(), strDelim);
					}
				}
				liDuplicates.Add(dr);
			}
			foreach (DataRow dr in liDuplicates)
			{
				dt.Rows.Remove(dr);
			}
			Logger.log(3, "Adapters DedupeTable merged " + liDuplicates.Count + " rows on " + strKeyColumn);
			return dt.Rows.Count;
		}

		/// <summary>
		/// True when the value passes apv's filter. Applies only when strAttribute is
		/// stFilterAttribute. A leading "!" negates; items split on stFilterValueDelim are
		/// alternatives: "lo-hi" or "lo" (unbounded) for a numeric value, otherwise a whole
		/// comma-separated component of the value, ignoring case.
		/// </summary>
		public static bool ExtractAttributeFilter(AdapterPropertyValues apv, string strAttribute, string strValue)
		{
			if (string.IsNullOrEmpty(apv.stFilterAttribute) || string.IsNullOrEmpty(apv.stFilterValue) || !apv.stFilterAttribute.Equals(strAttribute, StringComparison.OrdinalIgnoreCase))
			{
				return true;
			}
			string strFilter = apv.stFilterValue;
			bool bNot = strFilter.StartsWith("!");
			if (bNot)
			{
				strFilter = strFilter.Substring(1);
			}
			string strDelim = string.IsNullOrEmpty(apv.stFilterValueDelim) ? ":" : apv.stFilterValueDelim;
			strValue = strValue ?? "";
			long lValue, lLow, lHigh;
			bool bNumeric = long.TryParse(strValue, out lValue) && IsNumeric(strValue);
			List<string> liComponents = SplitUnescaped(strValue);
			bool bMatch = false;
			foreach (string strItem in strFilter.Split(new string[] { strDelim }, StringSplitOptions.RemoveEmptyEntries))
			{
				Match mRange = Regex.Match(strItem, @"^\s*([0-9]+)\s*(?:-\s*([0-9]+)\s*)?$");
				if (bNumeric && mRange.Success && long.TryParse(mRange.Groups[1].Value, out lLow))
				{
					bMatch = lValue >= lLow && (!mRange.Groups[2].Success || (long.TryParse(mRange.Groups[2].Value, out lHigh) && lValue <= lHigh));
				}
				else
				{
					bMatch = liComponents.Exists(s => s.Trim().Equals(strItem.Trim(), StringComparison.OrdinalIgnoreCase));
				}
				if (bMatch)
				{
					break;
				}
			}
			Logger.log(5, "Adapters ExtractAttributeFilter " + strAttribute + "=" + strValue + " filter " + apv.stFilterValue + " match " + bMatch);
			return bNot ? !bMatch : bMatch;
		}

		/// <summary>
		/// True when the row passes the filter on the metaverse column stFilterAttribute, or when
		/// no filter is set.
		/// </summary>
		public static bool ExtractFilter(AdapterPropertyValues apv, DataRow dr)
		{
			if (string.IsNullOrEmpty(apv.stFilterAttribute))
			{
				return true;
			}
			if (!dr.Table.Columns.Contains(apv.stFilterAttribute))
			{
				Logger.log(2, "Warning: Adapters ExtractFilter no column " + apv.stFilterAttribute + " for the filter; row kept");
				return true;
			}
			return ExtractAttributeFilter(apv, apv.stFilterAttribute, dr[apv.stFilterAttribute].ToString());
		}

		/// <summary>
		/// "{SSHA}" + Base64(SHA1(password + salt) + salt) with an 8-byte random salt.
		/// </summary>
		public static string GenerateSaltedSHA1(string strPassword)
		{
			using (SHA1 shaHash = SHA1.Create())
			{
				return SaltedHash(shaHash, "{SSHA}", strPassword);
			}
		}

		/// <summary>
		/// "{SSHA512}" + Base64(SHA512(password + salt) + salt) with an 8-byte random salt.
		/// </summary>
		public static string GenerateSaltedSHA512(string strPassword)
		{
			using (SHA512 shaHash = SHA512.Create())
			{
				return SaltedHash(shaHash, "{SSHA512}", strPassword);
			}
		}

		/// <summary>
		/// The DN after its first unescaped comma; "" when there is none.
		/// </summary>
		public static string GetDNContainer(string strDN)
		{
			if (string.IsNullOrEmpty(strDN))
			{
				return "";
			}
			List<string> liParts = SplitUnescaped(strDN);
			return liParts.Count > 1 ? strDN.Substring(liParts[0].Length + 1) : "";
		}

		/// <summary>
		/// Whole seconds since 1970-01-01 UTC.
		/// </summary>
		public static int GetEpochTime()
		{
			return (int)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds;
		}

		/// <summary>
		/// Case-insensitive table group -> role mode (stRoleMode, or "loose") of the groups in the
		/// identities' memberOf column and in apv.stRoleGroups, split on strDelimList.
		/// </summary>
		public static Hashtable GetManagedGroups(DataTable dtIdentities, AdapterPropertyValues apv, string strDelimList)
		{
			Hashtable htGroups = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
			string strMode = string.IsNullOrEmpty(apv.stRoleMode) ? "loose" : apv.stRoleMode;
			ArrayList alLists = new ArrayList();
			alLists.Add(apv.stRoleGroups ?? "");
			if (dtIdentities.Columns.Contains("memberOf"))
			{
				foreach (DataRow dr in dtIdentities.Rows)
				{
					alLists.Add(dr["memberOf"].ToString());
				}
			}
			foreach (string strList in alLists)
			{
				foreach (string strGroup in strList.Split(new string[] { strDelimList }, StringSplitOptions.RemoveEmptyEntries))
				{
					htGroups[strGroup] = strMode;
				}
			}
			Logger.log(3, "Adapters GetManagedGroups " + htGroups.Count + " groups mode " + strMode);
			return htGroups;
		}

		/// <summary>
		/// A fresh random token (32 hex characters).
		/// </summary>
		public static string GetNonce()
		{
			return Guid.NewGuid().ToString("N");
		}

		/// <summary>
		/// The DN with each RDN and the spaces around its "=" trimmed, joined with ",".
		/// </summary>
		public static string GetNormalizedDN(string strDN)
		{
			List<string> liParts = SplitUnescaped(strDN ?? "");
			for (int i = 0; i < liParts.Count; i++)
			{
				string strPart = liParts[i].Trim();
				int iEqual = strPart.IndexOf('=');
				liParts[i] = iEqual > 0 ? strPart.Substring(0, iEqual).Trim() + "=" + strPart.Substring(iEqual + 1).Trim() : strPart;
			}
			return string.Join(",", liParts.ToArray());
		}

		/// <summary>
		/// The DN up to its first unescaped comma, backslashes kept; the whole DN when there is none.
		/// </summary>
		public static string GetRDN(string strDN)
		{
			return string.IsNullOrEmpty(strDN) ? "" : SplitUnescaped(strDN)[0];
		}

		/// <summary>
		/// Adds a string column for each metaverse name missing from dt. Returns htMetaIndex.Count.
		/// </summary>
		public static int InitializeMeta(DataTable dt, Hashtable htMetaIndex)
		{
			foreach (DictionaryEntry de in htMetaIndex)
			{
				if (!dt.Columns.Contains(de.Key.ToString()))
				{
					dt.Columns.Add(de.Key.ToString(), typeof(string));
				}
			}
			return htMetaIndex.Count;
		}

		/// <summary>
		/// True when the string is non-empty and all ASCII digits.
		/// </summary>
		public static bool IsNumeric(string strValue)
		{
			return !string.IsNullOrEmpty(strValue) && Regex.IsMatch(strValue, "^[0-9]+$");
		}

		/// <summary>
		/// The value wrapped in double quotes when it contains strQuote, otherwise unchanged.
		/// </summary>
		public static string MakeQuotedString(string strValue, string strQuote)
		{
			strValue = strValue ?? "";
			return strValue.Contains(strQuote) ? "\"" + strValue + "\"" : strValue;
		}

		/// <summary>
		/// One random character per template letter: C/c consonant, V/v vowel (upper/lower case),
		/// n digit; any other character is copied.
		/// </summary>
		public static string PasswdGen(string strTemplate)
		{
			StringBuilder sbPasswd = new StringBuilder();
			byte[] arrBytes = new byte[4];
			foreach (char c in strTemplate ?? "")
			{
				string strSet;
				switch (c)
				{
					case 'C': strSet = "BCDFGHJKLMNPQRSTVWXYZ"; break;
					case 'c': strSet = "bcdfghjklmnpqrstvwxyz"; break;
					case 'V': strSet = "AEIOU"; break;
					case 'v': strSet = "aeiou"; break;
					case 'n': strSet = "0123456789"; break;
					default: sbPasswd.Append(c); continue;
				}
				rngRandom.GetBytes(arrBytes);
				sbPasswd.Append(strSet[(int)(BitConverter.ToUInt32(arrBytes, 0) % (uint)strSet.Length)]);
			}
			return sbPasswd.ToString();
		}

		/// <summary>
		/// Distinct adapter names X of the "XResource&lt;n&gt;" keys in the properties file, in
		/// order of first appearance.
		/// </summary>
		public static List<string> PropertyAdapter(string strPropertyFile)
		{
			List<string> liAdapters = new List<string>();
			Regex rxResource = new Regex(@"^(.+?)Resource(\d+)$", RegexOptions.IgnoreCase);
			foreach (string strLine in File.ReadAllLines(strPropertyFile))
			{
				int iEqual = strLine.IndexOf('=');
				if (strLine.Length < 2 || strLine.StartsWith("//") || iEqual <= 0)
				{
					continue;
				}
				Match mKey = rxResource.Match(strLine.Substring(0, iEqual).Trim());
				if (mKey.Success && !liAdapters.Exists(s => s.Equals(mKey.Groups[1].Value, StringComparison.OrdinalIgnoreCase)))
				{
					liAdapters.Add(mKey.Groups[1].Value);
				}
			}
			Logger.log(2, "Adapters PropertyAdapter found " + string.Join(",", liAdapters.ToArray()));
			return liAdapters;
		}

		/// <summary>
		/// Returns apv with every string field non-null and the shared defaults set.
		/// </summary>
		public static AdapterPropertyValues PropertyInit(AdapterPropertyValues apv)
		{
			object oApv = apv;
			foreach (FieldInfo fi in typeof(AdapterPropertyValues).GetFields())
			{
				if (fi.GetValue(oApv) == null)
				{
					fi.SetValue(oApv, "");
				}
			}
			apv = (AdapterPropertyValues)oApv;
			apv.stDelimList = Transaction.delimList[0] ?? ":";
			apv.stExtractMode = "single";
			apv.stFilterValueDelim = ":";
			apv.stLoadMode = "CRU";
			apv.stLock = "false";
			apv.stMaxCreate = "10000";
			apv.stMaxUpdate = "10000";
			apv.stMaxDisable = "10000";
			apv.stMaxDelete = "10000";
			apv.stMaxMatch = "1";
			apv.stPageSize = "100";
			apv.stRandomString = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
			apv.stRoleMode = "loose";
			return apv;
		}

		/// <summary>
		/// Reads each field from key strAdapter + name + iSystem, the current value as default.
		/// Resource has no default; Name defaults to Resource; the Maximum keys fall back to the
		/// global key. stPasswd is read from the stPasswdFile (key Passwd).
		/// </summary>
		public static AdapterPropertyValues PropertyLoad(string strPropertyFile, string strAdapter, AdapterPropertyValues apv, int iSystem)
		{
			Hashtable htKeys = new Hashtable();
			htKeys.Add("stRoleDelay", "RoleDeleteDelay");
			htKeys.Add("stDeleted", "DeletedGroup");
			htKeys.Add("stMaxCreate", "MaximumCreates");
			htKeys.Add("stMaxUpdate", "MaximumUpdates");
			htKeys.Add("stMaxDisable", "MaximumDisables");
			htKeys.Add("stMaxDelete", "MaximumDeletes");
			htKeys.Add("stPasswdFile", "Passwd");
			List<string> liDerived = new List<string> { "stAdapter", "stPropertiesFile", "stResource", "stName", "stPasswd" };

			apv.stAdapter = strAdapter;
			apv.stPropertiesFile = strPropertyFile;
			apv.stResource = CALLABEXProperties.PropertyValue(strPropertyFile, strAdapter + "Resource" + iSystem, "");
			apv.stName = CALLABEXProperties.PropertyValue(strPropertyFile, strAdapter + "Name" + iSystem, apv.stResource);
			object oApv = apv;
			foreach (FieldInfo fi in typeof(AdapterPropertyValues).GetFields())
			{
				if (liDerived.Contains(fi.Name))
				{
					continue;
				}
				string strKey = htKeys.Contains(fi.Name) ? htKeys[fi.Name].ToString() : fi.Name.Substring(2);
				string strDefault = (string)fi.GetValue(oApv);
				if (strKey.StartsWith("Maximum"))
				{
					string strGlobal = CALLABEXProperties.PropertyValue(strPropertyFile, strKey);
					strDefault = strGlobal.Length > 0 ? strGlobal : strDefault;
				}
				fi.SetValue(oApv, CALLABEXProperties.PropertyValue(strPropertyFile, strAdapter + strKey + iSystem, strDefault));
			}
			apv = (AdapterPropertyValues)oApv;
			apv.stPasswd = apv.stPasswdFile.Length > 0 ? CALLABEXProperties.GetPasswd(apv) : "";
			Logger.log(3, "Adapters PropertyLoad " + strAdapter + iSystem + " resource " + apv.stResource + " name " + apv.stName);
			return apv;
		}

		/// <summary>
		/// One blocking read of up to 64 KB as UTF-8; "" when the peer has closed.
		/// </summary>
		public static string Receive(Socket sSocket)
		{
			byte[] arrBuffer = new byte[65536];
			int iBytes = sSocket.Receive(arrBuffer);
			return Encoding.UTF8.GetString(arrBuffer, 0, iBytes);
		}

		/// <summary>
		/// Runs the program and returns its standard output without the trailing newline.
		/// </summary>
		public static string RunProcess(string strExe, string strArgs)
		{
			ProcessStartInfo psiStart = new ProcessStartInfo(strExe, strArgs);
			psiStart.UseShellExecute = false;
			psiStart.RedirectStandardOutput = true;
			psiStart.CreateNoWindow = true;
			using (Process pRun = Process.Start(psiStart))
			{
				string strOutput = pRun.StandardOutput.ReadToEnd();
				pRun.WaitForExit();
				return strOutput.TrimEnd('\r', '\n');
			}
		}

		/// <summary>
		/// The delimited record sorted (Transforms.SortList).
		/// </summary>
		public static string SortRecord(string strRecord, string strDelim)
		{
			return Transforms.SortList(strRecord, strDelim);
		}

		/// <summary>
		/// Splits a delimited line; a field starting with a double quote runs to the next double
		/// quote and may hold the delimiter. The quotes are removed. No field limit.
		/// </summary>
		public static string[] SplitLine(string strLine, string strDelim)
		{
			if (string.IsNullOrEmpty(strDelim))
			{
				return new string[] { strLine };
			}
			List<string> liFields = new List<string>();
			int iPos = 0;
			while (true)
			{
				string strField = "";
				if (iPos < strLine.Length && strLine[iPos] == '"')
				{
					int iQuote = strLine.IndexOf('"', iPos + 1);
					if (iQuote < 0)
					{
						Logger.log(1, "Warning: Adapters SplitLine mismatched quote in " + strLine);
						iQuote = strLine.Length;
					}
					strField = strLine.Substring(iPos + 1, iQuote - iPos - 1);
					iPos = Math.Min(iQuote + 1, strLine.Length);
				}
				int iNext = strLine.IndexOf(strDelim, iPos, StringComparison.Ordinal);
				if (iNext < 0)
				{
					iNext = strLine.Length;
				}
				liFields.Add(strField + strLine.Substring(iPos, iNext - iPos));
				if (iNext >= strLine.Length)
				{
					break;
				}
				iPos = iNext + strDelim.Length;
			}
			return liFields.ToArray();
		}

		/// <summary>
		/// The host's address for the identityServer sockets: its second address when that is IPv4,
		/// otherwise its first IPv4 address; null when it has none.
		/// </summary>
		public static IPAddress GetHostAddress(IPHostEntry ipHostEntry)
		{
			IPAddress[] arrAddresses = ipHostEntry.AddressList;
			return (arrAddresses.Length > 1 && arrAddresses[1].AddressFamily == AddressFamily.InterNetwork) ? arrAddresses[1] : arrAddresses.FirstOrDefault(a => a.AddressFamily == AddressFamily.InterNetwork);
		}

		/// <summary>
		/// Sends the message as raw UTF-8, no framing.
		/// </summary>
		public static void Transmit(Socket sSocket, string strMessage)
		{
			sSocket.Send(Encoding.UTF8.GetBytes(strMessage));
		}

		/// <summary>
		/// Replaces each delta name with the htMetaIndex key that matches it ignoring case. Names
		/// not found are kept. Returns the count.
		/// </summary>
		public static int UpdateDelta(ref ArrayList alDelta, Hashtable htMetaIndex)
		{
			for (int i = 0; i < alDelta.Count; i++)
			{
				foreach (object oKey in htMetaIndex.Keys)
				{
					if (oKey.ToString().Equals(alDelta[i].ToString(), StringComparison.OrdinalIgnoreCase))
					{
						alDelta[i] = oKey.ToString();
						break;
					}
				}
			}
			return alDelta.Count;
		}

		/// <summary>
		/// Adds the source entries whose key is not yet in the target; returns the target.
		/// </summary>
		public static Hashtable UpdateHashtable(Hashtable htTarget, Hashtable htSource)
		{
			foreach (DictionaryEntry de in htSource)
			{
				if (!htTarget.ContainsKey(de.Key))
				{
					htTarget.Add(de.Key, de.Value);
				}
			}
			return htTarget;
		}

		/// <summary>
		/// Merges the strAttribute groups of the role rows into the person rows with the same
		/// strJoin value, as a distinct sorted list. A non-empty strRoleGroups limits the groups
		/// taken from the roles.
		/// </summary>
		public static void UpdatePersonGroups(ref DataTable dtPersons, DataTable dtRoles, string strJoin, string strRoleGroups, string strAttribute)
		{
			string strDelim = Transaction.delimList[0];
			string[] arrDelim = new string[] { strDelim };
			if (string.IsNullOrEmpty(strAttribute) || !dtRoles.Columns.Contains(strJoin) || !dtRoles.Columns.Contains(strAttribute) || !dtPersons.Columns.Contains(strJoin))
			{
				Logger.log(1, "Warning: Adapters UpdatePersonGroups tables lack column " + strJoin + " or " + strAttribute);
				return;
			}
			if (!dtPersons.Columns.Contains(strAttribute))
			{
				dtPersons.Columns.Add(strAttribute, typeof(string));
			}
			Hashtable htFilter = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
			foreach (string strGroup in (strRoleGroups ?? "").Split(arrDelim, StringSplitOptions.RemoveEmptyEntries))
			{
				htFilter[strGroup] = strGroup;
			}
			Hashtable htGroups = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
			foreach (DataRow drRole in dtRoles.Rows)
			{
				string strKey = drRole[strJoin].ToString();
				foreach (string strGroup in drRole[strAttribute].ToString().Split(arrDelim, StringSplitOptions.RemoveEmptyEntries))
				{
					if (strKey.Length > 0 && (htFilter.Count == 0 || htFilter.ContainsKey(strGroup)))
					{
						htGroups[strKey] = htGroups.ContainsKey(strKey) ? htGroups[strKey] + strDelim + strGroup : strGroup;
					}
				}
			}
			foreach (DataRow drPerson in dtPersons.Rows)
			{
				string strKey = drPerson[strJoin].ToString();
				if (strKey.Length > 0 && htGroups.ContainsKey(strKey))
				{
					drPerson[strAttribute] = MergeList(drPerson[strAttribute].ToString() + strDelim + htGroups[strKey], strDelim);
				}
			}
			Logger.log(3, "Adapters UpdatePersonGroups " + strAttribute + " merged for " + htGroups.Count + " " + strJoin + " values");
		}

		/// <summary>
		/// Distinct values of the list, sorted with Transforms.SortList.
		/// </summary>
		private static string MergeList(string strList, string strDelim)
		{
			ArrayList alValues = new ArrayList();
			foreach (string strValue in strList.Split(new string[] { strDelim }, StringSplitOptions.RemoveEmptyEntries))
			{
				if (!alValues.Contains(strValue))
				{
					alValues.Add(strValue);
				}
			}
			return Transforms.SortList(string.Join(strDelim, (string[])alValues.ToArray(typeof(string))), strDelim);
		}

		/// <summary>
		/// prefix + Base64(hash(UTF8(password) + salt) + salt) with an 8-byte random salt.
		/// </summary>
		private static string SaltedHash(HashAlgorithm haHash, string strPrefix, string strPassword)
		{
			byte[] arrSalt = new byte[8];
			rngRandom.GetBytes(arrSalt);
			byte[] arrPassword = Encoding.UTF8.GetBytes(strPassword);
			byte[] arrInput = new byte[arrPassword.Length + arrSalt.Length];
			arrPassword.CopyTo(arrInput, 0);
			arrSalt.CopyTo(arrInput, arrPassword.Length);
			byte[] arrHash = haHash.ComputeHash(arrInput);
			byte[] arrResult = new byte[arrHash.Length + arrSalt.Length];
			arrHash.CopyTo(arrResult, 0);
			arrSalt.CopyTo(arrResult, arrHash.Length);
			return strPrefix + Convert.ToBase64String(arrResult);
		}

		/// <summary>
		/// Splits on commas not escaped by a backslash; the parts keep their text as written.
		/// </summary>
		private static List<string> SplitUnescaped(string strValue)
		{
			List<string> liParts = new List<string>();
			int iStart = 0;
			for (int i = 0; i < strValue.Length; i++)
			{
				if (strValue[i] == '\\')
				{
					i++;
				}
				else if (strValue[i] == ',')
				{
					liParts.Add(strValue.Substring(iStart, i - iStart));
					iStart = i + 1;
				}
			}
			liParts.Add(strValue.Substring(iStart));
			return liParts;
		}
	}
}
