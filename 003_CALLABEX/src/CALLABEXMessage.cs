/*
 * Builds notification mail from a template file and either sends it over SMTP or, when intMailMode
 * is above 1, only writes it to the log. CreateMessage splits a transaction line into fields and
 * fills %keyword% placeholders in the subject and in each template line. It returns the prefixed
 * subject and lines for a batch message, and passes the finished text to SendMess. SendFile and
 * EmailResourceChanges also end in SendMess, which reads the SMTP settings from the public fields
 * that the caller fills in beforehand.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Mail;


namespace CALLABEX
{
	public class CALLABEXMessage
	{
		public static string strVersion = "1.4.12";   // CALLABEX version number
		public string strSMTPserver;             // SMTP server
		public string strSMTPaccount;            // SMTP email account
		public string strSMTPpasswd;             // SMTP email account password
		public string strSMTPssl;                // Use SSL to send mail
		public string strSMTPport;               // Port for mail server
		/// <summary>
		/// Recipients separated by ';'. Used for every message in mode 1 and whenever a caller
		/// passes a blank address.
		/// </summary>
		public string strDefaultRecipients;
		public string strFromAddress;

		public string strMessageTemplate;
		public string strMessageSubject;
		public string strMessagePrefix;     // Characters placed in front of all message subjects
		public string strLogPrefix;         // Characters placed in front of singleton messages in the log file


		public TextWriter twWriteFile;
		/// <summary>
		/// Reader and stream for the template. CreateMessage reopens them on each call and closes
		/// them after the last line.
		/// </summary>
		public StreamReader sr;
		public Stream st;

		// 1=Normal 2=Writefile
		public int intMailMode;

		/// <summary>
		/// Failures in CreateMessage are raised as this type with only a short tag; the details go
		/// to the log first.
		/// </summary>
		public class CustomException : Exception
		{
			public CustomException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// Returns the subject followed by pairs of message and log lines. The message side keeps
		/// the real password while the log side masks it. Mail is sent only in mode 1. In mode 2
		/// the text is written to the log instead.
		/// </summary>
		public ArrayList CreateMessage(string sLine, string sPayload, string sToAddress)
		{
			string sMessage = "";
			string sMessageLog = "";
			string sLogLine;
			string strMessageSubject = this.strMessageSubject;

			string[] strAction = new string[6];
			string[] strPair = new string[2];
			ArrayList alMessage = new ArrayList();
			ArrayList alLog = new ArrayList();

			string strLineMessage;
			string strLineLog;
			string strKeyword;
			string strValue;

			string strB;

			// Mode 1 ignores the address passed in, so every mail goes to the default recipients.
			if (intMailMode == 1)
			{
				sToAddress = strDefaultRecipients;
			}

			if (sToAddress.Length == 0)
			{
				sToAddress = strDefaultRecipients;
			}

			try
			{
				// Field 1 holds resource and account separated by delim2, in that order. Field 2
				// is the action and field 3 is the list of attribute=value pairs.
				strAction = sLine.ToString().Split(Transaction.delim1, StringSplitOptions.None);

				//  Create the action structure so we can access it by keywords.
				string sAction = strAction[3] + Transaction.delim2[0];

				// The trailing delimiter lets the last token be cut at a delimiter like the
				// others. Each pass drops text up to the opening '%' and reads the keyword up to
				// the closing one. An unmatched '%' throws, and the outer catch turns that into
				// CustomException.
				strB = strMessageSubject + Transaction.delim2[0];
				// Placeholders are replaced in a local copy of strMessageSubject, so the next
				// account starts from the template.
				while (strB.Contains("%"))
				{
					strB = strB.Substring(strB.IndexOf('%') + 1);
					strKeyword = strB.Substring(0, strB.IndexOf('%'));

					if (strKeyword.Equals("account", StringComparison.OrdinalIgnoreCase))
					{
						strPair = strAction[1].Split(Transaction.delim2, StringSplitOptions.None);
						strValue = strPair[1];
						strB = strB.Substring(strB.IndexOf('%') + 1);
						strMessageSubject = strMessageSubject.Replace("%" + strKeyword + "%", strValue);
					}
					else if (strKeyword.Equals("passwd", StringComparison.OrdinalIgnoreCase))
					{
						// The subject never shows the password, even in mode 1.
						strValue = "********";
						strB = strB.Substring(strB.IndexOf('%') + 1);
						strMessageSubject = strMessageSubject.Replace("%" + strKeyword + "%", strValue);
					}
					else if (strKeyword.Equals("resource", StringComparison.OrdinalIgnoreCase))
					{
						strPair = strAction[1].Split(Transaction.delim2, StringSplitOptions.None);
						strValue = strPair[0];
						strB = strB.Substring(strB.IndexOf('%') + 1);
						strMessageSubject = strMessageSubject.Replace("%" + strKeyword + "%", strValue);
					}
					else if ((Transaction.delim2[0] + sAction).Contains(Transaction.delim2[0] + strKeyword + "="))
					{
						// Putting the delimiter in front of sAction lets the first pair match and
						// keeps a keyword from matching the tail of a longer name. The cut starts
						// at the match position plus the keyword length, which lands on '='. With
						// a one-character delimiter, value 'IT' of 'dept=IT' is read by skipping
						// '=' and stopping at the next delimiter.
						string strM = sAction.Substring((Transaction.delim2[0] + sAction).IndexOf(Transaction.delim2[0] + strKeyword + "=") + strKeyword.Length) + Transaction.delim2[0];
						strValue = strM.Substring(1, strM.IndexOf(Transaction.delim2[0]) - Transaction.delim2[0].Length);

						strMessageSubject = strMessageSubject.Replace("%" + strKeyword + "%", strValue);
						strB = strB.Substring(strB.IndexOf('%') + 1);
					}
					else
					{
						// An unknown subject keyword is only logged, and its %keyword% stays in
						// the subject unchanged.
						Logger.log(1, "Error: CreateMessage Attribute " + strKeyword + " not found in Action Line " + sAction);
						strValue = "";
						strB = strB.Substring(strB.IndexOf('%') + 1);
					}
				}

				// The subject is always element 0 of the returned list.
				alMessage.Add(strMessagePrefix + strMessageSubject);

				//  Copy the message with substitutions back into the message string and log strings
				//  Open the message template file which we copy into email message
				//  Open the template file to be used to create the message
				try
				{
					Logger.log(2, "Message CreateMessage File " + strMessageTemplate);
					// If the template cannot be opened, this catch logs it and rethrows, and the
					// outer catch wraps that again.
					st = File.OpenRead(strMessageTemplate);
					sr = new StreamReader(st);
				}
				catch (Exception e)
				{
					Logger.log(1, "Error: Message CreateMessage. Read of " + strMessageTemplate + " template  " + e.Message);
					throw new CustomException("Message CreateMessage");
				}

				strLineMessage = sr.ReadLine();
				sLogLine = strLineMessage;
				while (strLineMessage != null)
				{
					strB = strLineMessage + Transaction.delim2[0];
					while (strB.Contains("%"))
					{
						// Unlike the subject loop, an unmatched '%' here is reported before it can
						// throw.
						strB = strB.Substring(strB.IndexOf('%') + 1);

						int iIndex = strB.IndexOf('%');
						if (iIndex < 0)
						{
							Logger.log(1, "Error: Message CreateMessage unbalanced % characters in Template");
							Logger.log(2, strLineMessage);
							throw new CustomException("Message AccountCreateMessage");
						}
						strKeyword = strB.Substring(0, iIndex);

						// Template keywords are compared case-sensitively, while the subject loop
						// ignores case.
						if (strKeyword.Equals("payload"))
						{
							strValue = sPayload;
							strB = strB.Substring(strB.IndexOf('%') + 1);
							strLineMessage = strLineMessage.Replace("%" + strKeyword + "%", strValue);
							sLogLine = sLogLine.Replace("%" + strKeyword + "%", strValue);
						}
						else if (strKeyword.Equals("encrypt"))
						{
							// The encrypted form of the payload appears in both the mail and the
							// log.
							strValue = CALLABEXProperties.Encrypt(sPayload);
							strB = strB.Substring(strB.IndexOf('%') + 1);
							strLineMessage = strLineMessage.Replace("%" + strKeyword + "%", strValue);
							sLogLine = sLogLine.Replace("%" + strKeyword + "%", strValue);
						}
						else if (strKeyword.Equals("account"))
						{
							strPair = strAction[1].Split(Transaction.delim2, StringSplitOptions.None);
							strValue = strPair[1];
							strB = strB.Substring(strB.IndexOf('%') + 1);
							strLineMessage = strLineMessage.Replace("%" + strKeyword + "%", strValue);
							sLogLine = sLogLine.Replace("%" + strKeyword + "%", strValue);
						}
						else if (strKeyword.Equals("action"))
						{
							strValue = strAction[2];
							strB = strB.Substring(strB.IndexOf('%') + 1);
							strLineMessage = strLineMessage.Replace("%" + strKeyword + "%", strValue);
							sLogLine = sLogLine.Replace("%" + strKeyword + "%", strValue);
						}
						else if (strKeyword.Equals("passwd"))
						{
							// The log line gets the mask first. The mail line then gets the real
							// passwd value from the attribute pairs, so it reaches the recipient
							// only in mode 1.
							strValue = "********";
							sLogLine = sLogLine.Replace("%" + strKeyword + "%", strValue);
							string strP = sAction.Substring((Transaction.delim2[0] + sAction).IndexOf(Transaction.delim2[0] + strKeyword + "=") + strKeyword.Length) + Transaction.delim2[0];
							strValue = strP.Substring(1, strP.IndexOf(Transaction.delim2[0]) - Transaction.delim2[0].Length);
							strLineMessage = strLineMessage.Replace("%" + strKeyword + "%", strValue);
							strB = strB.Substring(strB.IndexOf('%') + 1);
						}
						else if (strKeyword.Equals("resource"))
						{
							strPair = strAction[1].Split(Transaction.delim2, StringSplitOptions.None);
							strValue = strPair[0];
							strB = strB.Substring(strB.IndexOf('%') + 1);
							strLineMessage = strLineMessage.Replace("%" + strKeyword + "%", strValue);
							sLogLine = sLogLine.Replace("%" + strKeyword + "%", strValue);
						}
						else if (strKeyword.Equals("table"))
						{
							// %table% is removed here, and the rows are built below once the
							// keyword is known.
							strLineMessage = strLineMessage.Replace("%" + strKeyword + "%", "");
							sLogLine = sLogLine.Replace("%" + strKeyword + "%", "");
						}
						else if ((Transaction.delim2[0] + sAction).Contains(Transaction.delim2[0] + strKeyword + "="))
						{
							string strM = sAction.Substring((Transaction.delim2[0] + sAction).IndexOf(Transaction.delim2[0] + strKeyword + "=") + strKeyword.Length) + Transaction.delim2[0];
							Logger.log(3, "Message CreateMessage get attribute value " + strM);
							// Same lookup as the generic subject case, assuming a one-character
							// delimiter.
							strValue = strM.Substring(1, strM.IndexOf(Transaction.delim2[0]) - 1);
							strLineMessage = strLineMessage.Replace("%" + strKeyword + "%", strValue);
							sLogLine = sLogLine.Replace("%" + strKeyword + "%", strValue);
							strB = strB.Substring(strB.IndexOf('%') + 1);
						}
						else
						{
							// An unknown keyword is left in the line as it is.
							strValue = "";
							strB = strB.Substring(strB.IndexOf('%') + 1);
						}

						if (strKeyword.Equals("table"))
						{
							// Each delimiter-ended pair becomes one indented row. For example,
							// 'dept=IT' becomes '    dept:' followed by two tabs and 'IT'. Keys
							// longer than 10 characters get one tab so that the values stay
							// roughly aligned.
							string sPaired = sAction;
							while (sPaired.Length > 0)
							{
								strLineLog = sPaired.Substring(0, sPaired.IndexOf(Transaction.delim2[0]));
								strKeyword = strLineLog.Substring(0, strLineLog.IndexOf('='));
								// In mode 1 the table keeps the real password for the mail; the
								// log copy is masked further down.
								if (strKeyword.Equals("passwd") && intMailMode > 1)
								{
									strValue = "********";
								}
								else
								{
									strValue = strLineLog.Substring(strLineLog.IndexOf('=') + 1);
								}
								sPaired = sPaired.Substring(sPaired.IndexOf(Transaction.delim2[0]) + Transaction.delim2[0].Length);

								if (strKeyword.Length > 10)
								{
									alLog.Add("    " + strKeyword + ":\t" + strValue);
								}
								else
								{
									alLog.Add("    " + strKeyword + ":\t\t" + strValue);
								}
							}

							// Rows are sorted alphabetically by their text, which puts them in key
							// order because every row has the same indent.
							alLog.Sort();

							// The %table% keyword was not consumed above, so it is skipped here.
							strB = strB.Substring(strB.IndexOf('%') + 1);
						}
					}

					sMessage = sMessage + strLineMessage + "\n";
					sMessageLog = sMessageLog + sLogLine + "\n";

					// When a table was built, its rows replace the template line in the batch
					// list, although the template line itself still goes into the mail body.
					if (alLog.Count > 0)
					{
						foreach (string s in alLog)
						{
							// The log copy masks the password that mode 1 puts in the table.
							string sLog = s.StartsWith("    passwd:") ? "    passwd:\t\t********" : s;
							sMessage = sMessage + s + "\n";
							sMessageLog = sMessageLog + sLog + "\n";
							alMessage.Add(strMessagePrefix + s);          // Text to be appended to batch message
							alMessage.Add(strLogPrefix + sLog);          // Text to be appended to batch message
						}
						alLog.Clear();
					}
					else
					{
						alMessage.Add(strMessagePrefix + strLineMessage);          // Text to be appended to batch message
						alMessage.Add(strLogPrefix + sLogLine);          // Text to be appended to batch message
					}

					strLineMessage = sr.ReadLine();
					sLogLine = strLineMessage;
				}

				// Both are closed only on the normal path; the file is read to the end before any
				// mail is sent.
				sr.Close();
				st.Close();

				Logger.log(2, "Message CreateMessage Message To:" + sToAddress);
				Logger.log(2, "Message CreateMessage Subject:" + strMessageSubject);

				if (intMailMode > 1)
				{
					Logger.log(2, "---------------------------------------------------------");
					Logger.log(2, sMessageLog);
					Logger.log(2, "---------------------------------------------------------");
				}
				else
				{
					// An empty body after substitution makes SendMess return without sending.
					SendMess(strMessageSubject, sMessage, sToAddress);
					sMessage = "";             // reinitialize the mail message
				}
			}
			catch (Exception e)
			{
				Logger.log(1, "Error: Message CreateMessage. Read of " + strMessageTemplate + " template  " + e.Message);
				Logger.log(2, e.StackTrace);
				throw new CustomException("Message AccountCreateMessage");
			}

			return alMessage;
		}

		/// <summary>
		/// Sends one change report for each numbered resource, starting at 1 and stopping at the
		/// first index whose Resource property is missing.
		/// </summary>
		public static void EmailResourceChanges(CALLABEXMessage oMessage, string sAdapter, string sPropertyFile, string sActionFile)
		{
			int iCount = 1;
			string strAddress = "";
			string strSchema = "";

			while (CALLABEXProperties.PropertyExists(sAdapter + "Resource" + iCount))
			{
				string strResource = CALLABEXProperties.PropertyValue(sPropertyFile, sAdapter + "resource" + iCount, "");
				// The display name falls back to the resource value.
				string strName = CALLABEXProperties.PropertyValue(sPropertyFile, sAdapter + "name" + iCount, strResource);
				// Schema and address default to the previous resource's values, so one setting on
				// resource 1 can cover the ones after it.
				strSchema = CALLABEXProperties.PropertyValue(sPropertyFile, sAdapter + "schema" + iCount, strSchema);
				strAddress = CALLABEXProperties.PropertyValue(sPropertyFile, sAdapter + "Emailchanges" + iCount, strAddress);

				string sChanges = Transaction.GetChangeMessage(sActionFile, strName, strSchema, strAddress);
				Logger.log(3, "EmailResourceChanges message:\n" + sChanges);
				oMessage.SendMess("CALLABEX Changes for " + strName, sChanges, strAddress);

				iCount++;
			}

		}

		/// <summary>
		/// Mails the contents of a file. Mode 2 and a blank address both send nothing.
		/// </summary>
		public void SendFile(string sSubject, string sFileName, string sToAddress)
		{
			string strM = "";

			if (intMailMode == 2)
			{
			}
			else
			{
				if (sToAddress.Trim().Length == 0)
				{
					return;
				}

				try
				{
					string strLine;
					Stream st = File.OpenRead(sFileName);
					StreamReader sr = new StreamReader(st);

					while ((strLine = sr.ReadLine()) != null)
					{
						strM = strM + strLine + "\n";
					}
					sr.Close();
				}
				catch (Exception e)
				{
					Console.WriteLine("Error: Message SendFile cannot read " + sFileName);
					Console.WriteLine(e.Message);
				}

				SendMess(sSubject, strM, sToAddress);
			}
		}

		/// <summary>
		/// Mode 2 is a no-op. Send errors are printed to the console and not rethrown, so callers
		/// cannot tell whether delivery failed.
		/// </summary>
		public void SendMess(string sSubject, string sMessage, string sToAddress)
		{
			string strAddress = sToAddress;

			System.Console.WriteLine("Message: Default " + strDefaultRecipients + " To " + strAddress);
			if (intMailMode == 2)
			{
			}
			else
			{
				// A blank address falls back to the defaults. If those are also blank, nothing is
				// sent.
				if (sToAddress.Trim().Length == 0)
				{
					strAddress = strDefaultRecipients;
					if (string.IsNullOrWhiteSpace(strAddress))
					{
						System.Console.WriteLine("Error: Message blank To Address ");
						return;
					}
				}

				if (sMessage.Length == 0)
				{
					Logger.log(2, "Warning: Message SendMess blank message Subject " + sSubject);
					return;
				}

				try
				{
					MailMessage oMail = new MailMessage();
					SmtpClient oSmtp = new SmtpClient();

					oMail.From = new MailAddress(strFromAddress);

					if (strAddress.Trim().Length > 0)
					{
						// Recipients are ';'-separated; an empty entry, e.g. from a trailing ';',
						// is skipped.
						string[] strTo = strAddress.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
						foreach (string s in strTo)
						{
							Console.WriteLine("Message.SendMess recipient " + s);
							oMail.To.Add(new MailAddress(s));
						}
					}
					else
					{
						Console.WriteLine("Warning: message.sendMess not emailed has no To: address");
						return;
					}

					oMail.Subject = sSubject;
					oMail.Body = sMessage;
					oMail.IsBodyHtml = false;
					// The body is sent as HTML when it starts with '<html' in any case. The length
					// check keeps Substring in range.
					if (sMessage.Length >= 6)
					{
						if (sMessage.Substring(0, 5).ToLower().Equals("<html"))
						{
							oMail.IsBodyHtml = true;
						}
					}
					//  Set the SMTP sever - credentials supplied by Properties file
					oSmtp.Host = strSMTPserver;
					// TLS, port and credentials are set only when an account is configured.
					// Otherwise only the host is set and SmtpClient keeps its defaults.
					if (strSMTPaccount.Length > 0)
					{
						// Only the value 'false' turns TLS off; any other value, including an
						// empty one, turns it on.
						if (strSMTPssl.Equals("false", StringComparison.OrdinalIgnoreCase))
						{
							oSmtp.EnableSsl = false;
						}
						else
						{
							oSmtp.EnableSsl = true;
						}

						if (strSMTPport.Length > 0)
						{
							// A port that is not numeric throws here and is caught below like a
							// send failure.
							oSmtp.Port = Convert.ToInt32(strSMTPport);
						}

						oSmtp.DeliveryMethod = SmtpDeliveryMethod.Network;
						oSmtp.UseDefaultCredentials = false;
						oSmtp.Credentials = new NetworkCredential(strSMTPaccount, strSMTPpasswd);
					}

					System.Console.WriteLine("Message SendMess SMTP Server " + strSMTPserver);
					oSmtp.Send(oMail);
				}
				catch (Exception e)
				{
					Console.WriteLine("Error: Message SendMess Failed to send message to " + sToAddress);
					Console.WriteLine(e.Message + "");
					Console.WriteLine(e.StackTrace);
				}
			}
		}
	}
}
