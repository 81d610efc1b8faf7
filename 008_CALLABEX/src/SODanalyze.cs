using System;
using System.IO;
using System.Collections; //class HashTable
using System.Data;

namespace CALLABEX
{
    class SODanalyze
    {
        static Hashtable htProperties = new System.Collections.Hashtable();
		static void Main(string[] args)
		{
            string prop, delim, value;
            string tx;
			string htmlLine = "";
			string propFile;
			StreamWriter output = null;
			string[] checkResp = new string[256];
			string[] parts = new string[256];
			string[] items;

            Hashtable htSODrules = new Hashtable();
			Hashtable htSODexpand = new Hashtable();
			Hashtable htRoleResp = new Hashtable();
			Hashtable htSODignore = new Hashtable();
			Hashtable htAccounts = new Hashtable();

            // Create the account responsibility DataTable
            DataTable dt = new DataTable();
			try
			{
				if (args.Length < 1)
				{
                    // property file parameter is required
					Console.WriteLine("Usage: roleAnalyze  properties.file");
					Environment.Exit(1);
				}
                propFile = args[0]; // property file name
                // load log properties
                prop = CALLABEXProperties.PropertyValue(propFile, "LoggingType", "2");
                value = CALLABEXProperties.PropertyValue(propFile, "LoggingLevel", "1");
                Logger.init(prop, value,"info.txt","debug.txt",args);

                Logger.log(2, "accountMatch Version:1.4.3");
                Logger.log(2, "Common Version:      1.3.0");
                Logger.log(2, "CLR version          " + Environment.Version);

                //  open SOD report file
                htmlLine = CALLABEXProperties.PropertyValue(propFile, "SODReport");
                if (File.Exists(htmlLine)) File.Delete(htmlLine);

                Stream file;
                StreamReader readFile;
                FileStream fh = new FileStream(htmlLine, FileMode.Create, FileAccess.Write);
                output = new StreamWriter(fh);
                // .. responsibilities that are ignored in the role table
                if (CALLABEXProperties.PropertyExists("SODignoreFile"))
                {
                    htmlLine = CALLABEXProperties.PropertyValue(propFile, "SODignoreFile");
                    file = File.OpenRead(htmlLine);
                    readFile = new StreamReader(file);
                    prop = readFile.ReadLine();
                    while (prop != null)
                    {
                        htSODignore.Add(prop.Trim().ToString(), null);
                        prop = readFile.ReadLine();
                    }
                    readFile.Close(); //close stream
                    file.Close();
                    Logger.log(3, "");
                }

                // Role table: role followed by its responsibilities
                if (CALLABEXProperties.PropertyExists("roleFile"))
                {
                    delim = CALLABEXProperties.PropertyValue(propFile, "roleDelim", ",").Substring(0, 1);
                    htmlLine = CALLABEXProperties.PropertyValue(propFile, "roleFile");
                    file = File.OpenRead(htmlLine);
                    readFile = new StreamReader(file);
                    prop = readFile.ReadLine();
                    Logger.log(3, "Role Table");
                    while (prop != null)
                    {
                        items = prop.Split(delim.ToCharArray());
                        value = "";
                        // leave out ignored responsibilities
                        for (int i = 1; i < items.Length; i++)
                        {
                            if (!htSODignore.Contains(items[i])) value = value + items[i] + ",";
                        }
                        if (value.Length > 0) value = value.Substring(0, value.Length - 1);
                        Logger.log(3, items[0] + " " + value);
                        htRoleResp.Add(items[0], value);
                        prop = readFile.ReadLine();
                    }
                    readFile.Close(); //close stream
                    file.Close();
                    Logger.log(3, "");
                }

                // SOD rules: responsibility followed by its incompatible responsibilities
                if (CALLABEXProperties.PropertyExists("SODruleFile"))
                {
                    string ruleKey, ruleValue;
                    string lastKey = "";
                    delim = CALLABEXProperties.PropertyValue(propFile, "SODruleDelim", ",").Substring(0, 1);
                    htmlLine = CALLABEXProperties.PropertyValue(propFile, "SODruleFile");
                    file = File.OpenRead(htmlLine);
                    readFile = new StreamReader(file);
                    prop = readFile.ReadLine();
                    Logger.log(3, "Rule Table read " + prop);
                    while (prop != null)
                    {
                        int pos = prop.IndexOf(delim);
                        // A line with no delimiter is treated as pos 0, which gives an empty key;
                        // it is only logged as a bad rule and skipped.
                        if (pos < 0) pos = 0;
                        ruleKey = prop.Substring(0, pos);
                        // Keeps the delimiter, stored as a comma, as the first character of the rule
                        // value, so every stored rule list starts with a separator and appended
                        // continuation lines join without adding one.
                        ruleValue = prop.Substring(pos).Replace(delim, ",");
                        if (pos == 0)
                        {
                            Logger.log(1, "Error: bad rule " + prop);
                        }
                        else if (lastKey.Equals(ruleKey))
                        {
                            // continue rules of the previous line
                            ruleValue = htSODrules[lastKey].ToString() + ruleValue;
                            htSODrules[lastKey] = ruleValue;
                        }
                        else if (htSODrules.Contains(ruleKey))
                        {
                            ruleValue = htSODrules[ruleKey].ToString() + ruleValue;
                            htSODrules[ruleKey] = ruleValue;
                        }
                        else
                        {
                            htSODrules.Add(ruleKey, ruleValue);
                        }
                        lastKey = ruleKey;
                        prop = readFile.ReadLine();
                    }
                    readFile.Close(); //close stream
                    file.Close();
                }

                // SOD rule matrix to Hashtable
                if (CALLABEXProperties.PropertyExists("SODmatrixFile"))
                {
                    htmlLine = CALLABEXProperties.PropertyValue(propFile, "SODmatrixFile");
                    delim = CALLABEXProperties.PropertyValue(propFile, "SODmatrixDelim", ",");
                    string riskLevel = CALLABEXProperties.PropertyValue(propFile, "SODrisk", "");

                    file = File.OpenRead(htmlLine);
                    readFile = new StreamReader(file);
                    prop = readFile.ReadLine(); //read the first line as the SOD column labels
                    checkResp = prop.Split(delim.ToCharArray());
                    prop = readFile.ReadLine();
                    int fileRow = 1;
                    Logger.log(5, "Construct SOD rule matrix");

                    while (prop != null)
                    {
                        Logger.log(5, "Line " + prop);
                        items = prop.Split(delim.ToCharArray());
                        // Row labels must match the header labels in the same order, so the matrix
                        // is square with the same duties on both axes; checkResp[0] is the corner
                        // cell and is never compared.
                        if (items[0] != checkResp[fileRow])
                        {
                            Logger.log(1, "Error: reading file " + htmlLine + " row# " + fileRow + " " + items[0] + " should be " + checkResp[fileRow]);
                            Environment.Exit(-1);
                        }

                        // Starts with "," and is then trimmed by Substring(1), which leaves
                        // exactly one leading comma, the same shape as rule-file values. For
                        // example, conflicts B and C give ",,B,C" and then ",B,C".
                        value = ",";
                        // scan response row for blank entries, if blank then it does not conflict with prop column response
                        for (int col = 1; col < items.Length; col++)
                        {
                            if (items[col] == "") continue; // skip blank entries

                            // Only the lower triangle may be filled; each cell is applied in both
                            // directions below, so upper cells would be redundant.
                            if (col > fileRow) // should find blanks from row.col+1 to the end of the array
                            {
                                Logger.log(1, "Error: reading file " + htmlLine + " row# " + fileRow + " " + checkResp[fileRow] + " non blank right hand side " + items[col]);
                                Environment.Exit(-1);
                            }

							if (items[0].Equals(checkResp[col])) continue;
                                
							// With no SODrisk set, any non-blank cell counts as a conflict;
							// otherwise only cells equal to that level, ignoring case.
							if (riskLevel.Length == 0 || items[col].Equals(riskLevel, StringComparison.OrdinalIgnoreCase))
							{
								value += "," + checkResp[col]; // concatenat incompatible responsibilities
								// Mirrors the cell onto the column duty's rule list, which was
								// already added by an earlier row, so the matrix yields symmetric
								// rules.
								if (htSODrules.Contains(checkResp[col]))
								{
									tx = htSODrules[checkResp[col]].ToString() + "," + items[0];
									Logger.log(5, "Makes " + checkResp[col] + " " + tx);
									htSODrules[checkResp[col]] = tx;
								}
							}
						}
                        value = value.Substring(1);
                        // A duty that already came from the rule file keeps those rules, and gains
                        // the matrix row after them.
                        if (htSODrules.Contains(items[0]))
                            htSODrules[items[0]] = htSODrules[items[0]].ToString() + value;
                        else
                            htSODrules.Add(items[0], value);
                        Logger.log(5, "Add " + items[0] + " " + value);
                        prop = readFile.ReadLine();
                        fileRow += 1;
                    }
                    Logger.log(5, "");
                }
                Logger.log(5, "Expand Matrix convert roles to responsibilities");
                foreach (DictionaryEntry de in htSODrules)
                {
					Logger.log(5, "Matrix " +  de.Key + " " + de.Value);
					String[] strparts = de.Value.ToString().Split(',');
					value = "";
					// Starts at 1 because index 0 is the empty text before the leading comma.
					for(int i=1; i<strparts.Length;i++)
					{
						if (htRoleResp.Contains(strparts[i]))
						{
							// A role is replaced by its comma-joined duties, so one role name
							// expands into several conflicting duties.
							value += ","+htRoleResp[strparts[i]];
						}
						else
						{
							value += ","+strparts[i];
						}
					}
					Logger.log(5, "Expanded " + de.Key + " to "+ value);
					// Check if SOD danger role expands to segregated roles
					if (htRoleResp.Contains(de.Key))
					{
						// Get expanders
						tx = htRoleResp[de.Key.ToString()].ToString();
						parts = tx.Split(',');
						// Check each expander for matrix errors
						for (int i = 0; i < parts.Length; i++)
						{
							if (htSODexpand.Contains(parts[i]))
							{
								Logger.log(1, "Error: Segregated role " + de.Key + " has common responsibility " + parts[i] + " add it to ignore list");
								Environment.Exit(-1);
							}
							else
							{
								htSODexpand.Add(parts[i], value);
							}
						}
					}
				}
                Logger.log(5, "");
				// Add segregated roles into SOD matrix
				foreach(DictionaryEntry de in htSODexpand)
				{
					// A duty with its own rule keeps it, and gains the role's rules after it.
					if (htSODrules.Contains(de.Key))
						htSODrules[de.Key] = htSODrules[de.Key].ToString() + de.Value;
					else
						htSODrules.Add(de.Key, de.Value);
				}
				Logger.log(3, "Final SOD rules");
				Logger.log(3, "responsibility,incompatible responsibilities");
				foreach (DictionaryEntry de in htSODrules)
				{
					Logger.log(3, de.Key.ToString() + de.Value);
					// Only logs inconsistencies; processing continues regardless.
					SODruleCheck(de, htSODrules);
				}
 				Logger.log(3, "");

				// Build account response database for SOD evaluation
				dt.Columns.Add("account");
				dt.Columns.Add("resp");

				//  Account responsibilities file
				htmlLine = CALLABEXProperties.PropertyValue(propFile, "responsibilitiesFile");
				delim = CALLABEXProperties.PropertyValue(propFile, "responsibilitiesDelim", ",");
				value = CALLABEXProperties.PropertyValue(propFile, "responsibilitiesDelimList", "");

				file = File.OpenRead(htmlLine);
				readFile = new StreamReader(file);
				prop = readFile.ReadLine();
				DataRow aRow;
				while (prop != null)
				{
					parts = prop.Split(delim.ToCharArray());
					if (parts.Length < 2)
					{
						Logger.log(1, "Error bad line in responsibilities " + prop);
						prop = readFile.ReadLine();
						continue;
					}
					string ID = parts[0];
					string Column = parts[1];

					// A second delimiter inside the duty column splits one line into several
					// duties for the same account.
					if (value.Length > 0 && Column.Contains(value))
					{
						string[] resps = Column.Split(value.ToCharArray());
						for (int j = 0; j < resps.Length; j++)
						{
							aRow = dt.NewRow();
							aRow["account"] = ID;
							aRow["resp"] = resps[j];
							dt.Rows.Add(aRow); //Add a row to table 
						}
					}
					else
					{
						Logger.log(3, "Database add " + ID + " " + Column);
						aRow = dt.NewRow();
						aRow["account"] = ID;
						aRow["resp"] = Column;
						dt.Rows.Add(aRow); //Add a row to table 
					}

					// remember this ID for further analysis
					if (!htAccounts.Contains(ID))
					{
						htAccounts.Add(parts[0], null);
					}
					prop = readFile.ReadLine();
				}//end of while loop 
				readFile.Close(); //close stream
				file.Close();
				Logger.log(3, "");

				// Iterate thry each account to check for SOD erros
				foreach (DictionaryEntry de in htAccounts)
				{
					Logger.log(3, "Analyze " + de.Key);
					// Doubles single quotes so an account name containing one stays a valid
					// DataTable filter literal.
					htmlLine = "account = '" + de.Key.ToString().Replace("'", "''") + "'";
					DataRow[] drDT = dt.Select(htmlLine, "resp"); //Get data rows given conditions 
					// Holds at most 1024 duties per account; the array is filled here but the
					// check below reads the rows directly.
					string[] accountResp = new string[1024];
					int x;
					for (x = 0; x < drDT.GetLength(0); x++)
					{
						Logger.log(5, drDT[x]["account"] + " " + drDT[x]["resp"]);
						accountResp[x] = drDT[x]["resp"].ToString();
					}
					Array.Resize<String>(ref accountResp, x);
					value = SODcheck(drDT, htSODrules);

					if (value.Length > 0)
					{
						Logger.log(1, "SOD error for " + de.Key + "\n" + value + "\n");
						output.WriteLine("SOD error for " + de.Key + "\n" + value + "\n");
					}
				}// end of for each account
            } //try
			catch (Exception e)
			{
                // Any exception, including a missing responsibilities file or a role listed
                // twice, ends the analysis here; the report keeps whatever was written so far.
                Logger.log(1, "Error: reading file " + e.Message);
                Logger.log(1, e.StackTrace);
			}
			// Closing the writer flushes the report; without it buffered lines could be lost.
			if (output != null) output.Close();
			Logger.close();
		} // main

		// Ensure that the SOD matrix is symmetrical
		private static void SODruleCheck(DictionaryEntry de, Hashtable htSODrules)
		{
			string key;
			string[] parts = de.Value.ToString().Split(',');

			// For each responsibilty with rules out of it
			foreach (var danger in parts)
			{
				key = danger.ToString();
                // make sure there are bi-directional links for each rule, each responsibility element that has the conflict is in the hashtable, ignore the first blank entry
                if (!htSODrules.Contains(key) && key.Length>0 )
				{ 
					Logger.log(1, "Error inconsistent SOD rule. Add " + key + "," + de.Key + " to SOD rules");
				}
			} // for
		}

		/// <summary>
		/// Returns one "a,b" line per conflicting pair of duties held by the account, or "" when
		/// there is none.
		/// </summary>
		private static string SODcheck(DataRow[] dr, Hashtable htSODmatrix)
		{
			string line = "";
			string SODerr, owner, rule;
			for (int i = 0; i < dr.GetLength(0); i++)
			{
				owner = dr[i]["resp"].ToString();
				// find row of SOD matrix for responsibility
				if (htSODmatrix.Contains(owner))
				{
					// The trailing comma, together with the stored leading comma, lets a ",duty,"
					// search match whole names only, so "AP" does not match "AP2".
					SODerr = htSODmatrix[owner].ToString() + ",";
					for (int j = 0; j < dr.GetLength(0); j++)
					{
						rule = dr[j]["resp"].ToString();
						// If there is a SOD matrix rule with entry for eachother then "possibile" SOD vialation of owner 
						if (!owner.Equals(rule) && SODerr.Contains("," + rule + ","))
						{
							// routinely check for duplicates
							if (!("\n" + line).Contains("\n" + owner + "," + rule + "\n") && !("\n" + line).Contains("\n" + rule + "," + owner + "\n"))
							{
								line += owner + "," + rule + "\n";
							}
						}
					}
				}
			}
			return line;

		}

	} // class
} // namespace
