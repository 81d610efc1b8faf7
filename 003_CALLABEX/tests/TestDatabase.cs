using System;
using System.IO;
using System.Linq;
using MySql.Data.MySqlClient;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// The Database adapter from identitySync's start against the MariaDB of servers/mariadb.sh: identities
	/// from its accounts table (DatabaseIdentity, Type MySQL) and its users as a Database target of Type Oracle
	/// (through the Oracle.ManagedDataAccess stand-in), read back from its dba_users view.
	/// </summary>
	[TestFixture]
	public class TestDatabase
	{
		static readonly string strPort = Environment.GetEnvironmentVariable("CALLABEX_MARIADB_PORT") ?? "13306";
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
			using (MySqlConnection oConnection = new MySqlConnection("Server=127.0.0.1;Port=" + strPort + ";Database=callabex;Uid=callabex;Pwd=Callabex1"))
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
			string strDir = Scratch("");
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties", "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			// MariaDB has no form of Oracle's "create user x identified by <unquoted password>": its error is logged.
			StringAssert.Contains("Error: Database Load callabexdb  Create You have an error in your SQL syntax", r.strOutput);
			Assert.AreEqual("jsmith OPEN clerk;pbrown LOCKED ", Users());

			r = Programs.Run("identitySync", strDir, "identitySync.properties", "undo");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Error: Operation DROP USER failed for 'mjones'", r.strOutput);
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
				"callabexdb;jsmith|Update|memberDel=clerk|memberAdd=clerk",
				"callabexdb;pbrown|Update|active=Y|active=N",
				"callabexdb;mjones|Create|accountName=mjones;memberAdd=auditor;active=Y;passwdTemplate=CvcnCvcc" }, arrActions.Take(3).ToArray());
			string[] arrLines = File.ReadAllLines(Path.Combine(strDir, "manualDo.sql"));
			Assert.AreEqual(5, arrLines.Length, string.Join("\n", arrLines));
			StringAssert.StartsWith("// Begin ", arrLines[0]);
			Assert.AreEqual("grant clerk to jsmith;", arrLines[1]);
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
