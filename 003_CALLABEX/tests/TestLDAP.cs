using System;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// identitySync with an LDAP target (the OpenLDAP server of servers/ldap.sh, reached through the
	/// System.DirectoryServices.Protocols stand-in) and with an LDIF target. Data: examples/ldap. The directory is loaded with directory.ldif before each server test: John
	/// Smith is outdated, Mary Jones is missing and Old User (a leaver, employeeType N) is a ghost.
	/// </summary>
	[TestFixture]
	public class TestLDAP
	{
		const string strJohn = "cn=John Smith,ou=people,dc=example,dc=com";
		const string strMary = "cn=Mary Jones,ou=people,dc=example,dc=com";
		const string strOld = "cn=Old User,ou=people,dc=example,dc=com";
		const string strOldDeleted = "cn=Old User,ou=deleted,dc=example,dc=com";
		const string strAdmin = "cn=admin,dc=example,dc=com";

		static string Port(string strVariable, string strDefault)
		{
			string strPort = Environment.GetEnvironmentVariable(strVariable);
			return string.IsNullOrEmpty(strPort) ? strDefault : strPort;
		}

		/// <summary>An ldap-utils tool bound as strBindDN on the test server; exit code and output.</summary>
		static Programs.Result Tool(string strTool, string strBindDN, string strPassword, params string[] args)
		{
			string strArgs = "-x -H ldap://127.0.0.1:" + Port("CALLABEX_LDAP_PORT", "13389") + " -D \"" + strBindDN + "\" -w " + strPassword;
			foreach (string strArg in args) strArgs += " \"" + strArg + "\"";
			ProcessStartInfo psi = new ProcessStartInfo(strTool, strArgs);
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			Process p = Process.Start(psi);
			var taskErr = p.StandardError.ReadToEndAsync();
			string strOut = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return new Programs.Result { iExit = p.ExitCode, strOutput = strOut + taskErr.Result };
		}

		/// <summary>The entry's LDIF (ldapsearch -LLL), "" when there is none.</summary>
		static string Entry(string strDN)
		{
			Programs.Result r = Tool("ldapsearch", strAdmin, "secret", "-LLL", "-o", "ldif-wrap=no", "-s", "base", "-b", strDN);
			return r.iExit == 0 ? r.strOutput : "";
		}

		/// <summary>A scratch copy of examples/ldap with ldap.properties pointed at the test server plus strExtra.</summary>
		static string Scratch(string strExtra)
		{
			string strDir = Programs.Scratch("examples/ldap");
			string strProperties = Path.Combine(strDir, "ldap.properties");
			File.WriteAllText(strProperties, File.ReadAllText(strProperties).Replace("127.0.0.1:13636", "127.0.0.1:" + Port("CALLABEX_LDAPS_PORT", "13636")) + strExtra);
			return strDir;
		}

		/// <summary>The directory as directory.ldif has it.</summary>
		static void Seed(string strDir)
		{
			Tool("ldapdelete", strAdmin, "secret", "-c", strJohn, strMary, strOld, strOldDeleted);
			Programs.Result r = Tool("ldapadd", strAdmin, "secret", "-f", Path.Combine(strDir, "directory.ldif"));
			Assert.AreEqual(0, r.iExit, r.strOutput);
		}

		static void AssertDone()
		{
			string strEntry = Entry(strJohn);
			StringAssert.Contains("givenName: John\n", strEntry);
			StringAssert.Contains("mail: jsmith@example.com\n", strEntry);
			StringAssert.Contains("mail: mjones@example.com\n", Entry(strMary));
			Assert.AreEqual(0, Tool("ldapwhoami", strMary, "Pa55word").iExit, "Mary binds with the password of the template");
			Assert.AreEqual("", Entry(strOld));
			StringAssert.Contains("employeeType: N\n", Entry(strOldDeleted));
		}

		static void AssertUndone()
		{
			string strEntry = Entry(strJohn);
			StringAssert.Contains("mail: old@example.com\n", strEntry);
			StringAssert.DoesNotContain("givenName", strEntry);
			Assert.AreEqual("", Entry(strMary));
			StringAssert.Contains("employeeType: N\n", Entry(strOld));
			Assert.AreEqual("", Entry(strOldDeleted));
		}

		[Test]
		public void TestLdapDoUndo()
		{
			// A page of one entry makes the extract follow the paged-results cookie.
			string strDir = Scratch("LDAPPageSize1=1\nLDAPPasswordTemplate1=Pa55word\n");
			Seed(strDir);

			// ldaps: the connections closed at exit leave no thread to throw on the TLS stream.
			Programs.Result r = Programs.Run("identitySync", strDir, "ldap.properties", "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.DoesNotContain("Exception", r.strOutput);
			StringAssert.Contains("Extracted 2 Accounts", File.ReadAllText(Path.Combine(strDir, "Info.txt")));
			AssertDone();

			r = Programs.Run("identitySync", strDir, "ldap.properties", "undo");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.DoesNotContain("Exception", r.strOutput);
			AssertUndone();
		}

		[Test]
		public void TestLdapManualFile()
		{
			string strDir = Scratch("LDAPPasswordTemplate1=Pa55word\n");
			Seed(strDir);

			Programs.Result r = Programs.Run("identitySync", strDir, "ldap.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			AssertUndone();

			r = Tool("ldapmodify", strAdmin, "secret", "-f", Path.Combine(strDir, "manual-do.ldif"));
			Assert.AreEqual(0, r.iExit, r.strOutput);
			AssertDone();

			r = Tool("ldapmodify", strAdmin, "secret", "-f", Path.Combine(strDir, "manual-undo.ldif"));
			Assert.AreEqual(0, r.iExit, r.strOutput);
			AssertUndone();
		}

		[Test]
		public void TestLdapWrongAdminPassword()
		{
			string strDir = Scratch("");
			File.WriteAllText(Path.Combine(strDir, "ldap.pw"), "wrong\n");

			Programs.Result r = Programs.Run("identitySync", strDir, "ldap.properties");
			Assert.AreEqual(255, r.iExit, r.strOutput);
			StringAssert.Contains("Error: LDAP Extract Create Connection Invalid Credentials", File.ReadAllText(Path.Combine(strDir, "Info.txt")));
		}

		[Test]
		public void TestLdifExtract()
		{
			string strDir = Programs.Scratch("examples/ldap");
			// John's mail in base64, and no blank line after the last entry
			string strLdif = Path.Combine(strDir, "directory.ldif");
			File.WriteAllText(strLdif, File.ReadAllText(strLdif).Replace("mail: old@example.com", "mail:: b2xkQGV4YW1wbGUuY29t").TrimEnd('\n'));

			Programs.Result r = Programs.Run("identitySync", strDir, "ldif.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			string strActions = File.ReadAllText(Path.Combine(strDir, "ActionFile.txt"));
			StringAssert.Contains("|export;" + strJohn + "|Update|givenName=;mail=old@example.com|givenName=John;mail=jsmith@example.com\n", strActions);
			StringAssert.Contains("|export;" + strMary + "|Create|active=Y;", strActions);
			StringAssert.Contains("|export;" + strOld + "|Delete|\n", strActions);
			// The undo file reverses the update on the entry the action names.
			StringAssert.Contains("dn: " + strJohn + "\nchangetype: modify\ndelete: givenName\n-\nreplace: mail\nmail: old@example.com\n-\n",
				File.ReadAllText(Path.Combine(strDir, "ldif-undo.ldif")));
		}
	}
}
