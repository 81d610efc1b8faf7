using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using MySql.Data.MySqlClient;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// The Database adapter from identitySync's start against the MariaDB of servers/mariadb.sh: identities
	/// from its accounts table (DatabaseIdentity, Type MySQL) and its users as a Database target of Type Oracle
	/// (through the Oracle.ManagedDataAccess stand-in), read back from its dba_users view. New users' mail
	/// goes to the SMTP listener of servers/smtp.sh.
	/// </summary>
	[TestFixture]
	public class TestDatabase
	{
		static readonly string strPort = Environment.GetEnvironmentVariable("CALLABEX_MARIADB_PORT") ?? "13306";
		static readonly string strMailDir = Path.Combine(Environment.GetEnvironmentVariable("CALLABEX_SMTP_DIR") ?? "", "new");
		const string strStart = "jsmith OPEN ;pbrown OPEN ";

		/// <summary>The users as the server script leaves them: jsmith and pbrown, open, without roles.</summary>
		[SetUp]
		public void Reset()
		{
			Sql("drop user if exists jsmith, pbrown, mjones");
			Sql("create user jsmith identified by 'Start1'");
			Sql("create user pbrown identified by 'Start1'");
		}

		static string Sql(string strSql)
		{
			return Sql(strSql, "Database=callabex;Uid=callabex;Pwd=Callabex1");
		}

		static string Sql(string strSql, string strLogin)
		{
			using (MySqlConnection oConnection = new MySqlConnection("Server=127.0.0.1;Port=" + strPort + ";" + strLogin))
			{
				oConnection.Open();
				using (MySqlDataReader oReader = new MySqlCommand(strSql, oConnection).ExecuteReader())
				{
					string strRows = "";
					while (oReader.Read())
					{
						strRows += (strRows.Length > 0 ? ";" : "") + string.Join(" ", Enumerable.Range(0, oReader.FieldCount).Select(i => oReader[i].ToString()));
					}
					return strRows;
				}
			}
		}

		static string Users()
		{
			return Sql("select username, account_status, granted_roles from dba_users order by username");
		}

		static string Scratch(string strExtra)
		{
			string strDir = Programs.Scratch("examples/database");
			string strFile = Path.Combine(strDir, "identitySync.properties");
			File.WriteAllText(strFile, File.ReadAllText(strFile).Replace(":13306/", ":" + strPort + "/") + strExtra);
			return strDir;
		}

		[Test]
		public void DoThenUndoOnOracleTypeTarget()
		{
			string strDir = Scratch("MailMode=1\nSMTPserver=127.0.0.1\nSMTPport=" + (Environment.GetEnvironmentVariable("CALLABEX_SMTP_PORT") ?? "2525") +
				"\nSMTPaccount=callabex\nSMTPpasswd=smtp.passwd\nSMTPssl=false\nFromAddress=callabex@example.com\nDefaultRecipients=admin@example.com\n");
			File.WriteAllText(Path.Combine(strDir, "smtp.passwd"), (Environment.GetEnvironmentVariable("CALLABEX_SMTP_PASSWORD") ?? "Cbx-Smtp-2525") + "\n");
			// displayName (John Smith against jsmith) is a change the Oracle type has no statement for.
			File.AppendAllText(Path.Combine(strDir, "database.schema"), "username,displayName\n");
			string[] arrBefore = Directory.GetFiles(strMailDir);
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties", "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.DoesNotContain("Error", r.strOutput);
			Assert.AreEqual("jsmith OPEN auditor:clerk;mjones OPEN auditor;pbrown LOCKED ", Users());

			// The new user logs in with the password its mail carries.
			string strMail = Directory.GetFiles(strMailDir).Except(arrBefore).Select(File.ReadAllText).Single(s => s.Contains("\nSubject: Your account mjones on callabexdb\n"));
			string strPasswd = Regex.Match(strMail, "\nPassword: (\\S+)").Groups[1].Value;
			Assert.AreEqual("mjones@%", Sql("select current_user()", "Uid=mjones;Pwd=" + strPasswd));
			StringAssert.DoesNotContain(strPasswd, r.strOutput + File.ReadAllText(Path.Combine(strDir, "ActionHistory.txt")));

			r = Programs.Run("identitySync", strDir, "identitySync.properties", "undo");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.DoesNotContain("Error", r.strOutput);
			Assert.AreEqual(strStart, Users());
		}

		[Test]
		public void AnalyzeWritesActionsAndTheManualDoFile()
		{
			string strDir = Scratch("DatabaseManualDo1=manualDo.sql\n");
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Extracted 3 Identities", r.strOutput);
			string[] arrActions = File.ReadAllLines(Path.Combine(strDir, "ActionFile.txt")).Select(s => s.Substring(s.IndexOf('|') + 1)).ToArray();
			Assert.AreEqual(new string[] {
				"callabexdb;jsmith|Update|memberDel=auditor:clerk|memberAdd=auditor:clerk",
				"callabexdb;pbrown|Update|active=Y|active=N",
				"callabexdb;mjones|Create|accountName=mjones;memberAdd=auditor;active=Y;passwdTemplate=CvcnCvcc" }, arrActions.Take(3).ToArray());
			string[] arrLines = File.ReadAllLines(Path.Combine(strDir, "manualDo.sql"));
			Assert.AreEqual(5, arrLines.Length, string.Join("\n", arrLines));
			StringAssert.StartsWith("// Begin ", arrLines[0]);
			Assert.AreEqual("grant auditor,clerk to jsmith;", arrLines[1]);
			Assert.AreEqual("alter user pbrown account lock;", arrLines[2]);
			StringAssert.IsMatch("^create user mjones identified by [B-DF-HJ-NP-TV-Z][aeiou][b-df-hj-np-tv-z][0-9][B-DF-HJ-NP-TV-Z][aeiou][b-df-hj-np-tv-z]{2};$", arrLines[3]);
			Assert.AreEqual("grant create session,auditor to mjones;", arrLines[4]);
			Assert.AreEqual(strStart, Users());
		}

		[Test]
		public void RefusedIdentitySourceStopsTheRunBeforeAnyAction()
		{
			string strDir = Scratch("");
			File.WriteAllText(Path.Combine(strDir, "identityPasswd.txt"), "Wrong1\n\n\n");
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties");
			Assert.AreNotEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Error: Database ExtractMySQL Invalid username or password", r.strOutput);
			Assert.IsFalse(File.Exists(Path.Combine(strDir, "ActionFile.txt")));
		}
	}
}
