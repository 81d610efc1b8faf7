using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// The ActiveDirectory adapter from identitySync's start against the Samba AD domain of servers/samba.sh:
	/// identities and roles read from the domain, and a target run (do, then undo) on its OU=People,
	/// read back with ldapsearch after each.
	/// </summary>
	[TestFixture]
	public class TestActiveDirectory
	{
		static readonly string strHost = Environment.GetEnvironmentVariable("CALLABEX_SAMBA_HOST") ?? "127.0.0.3";
		static readonly string strAdmin = Environment.GetEnvironmentVariable("CALLABEX_SAMBA_ADMIN") ?? "CN=Administrator,CN=Users,DC=callabex,DC=test";
		static readonly string strPassword = Environment.GetEnvironmentVariable("CALLABEX_SAMBA_PASSWORD") ?? "Cbx-Adm-389x";
		const string strStart = "John Smith,OU=People 512 Finance [Finance];Mary Jones,OU=People 512 Sales [Sales];Peter Brown,OU=People 514 Finance [Finance]";

		static string Scratch()
		{
			string strDir = Programs.Scratch("examples/activedirectory");
			foreach (string strFile in Directory.GetFiles(strDir, "*.properties"))
				File.WriteAllText(strFile, File.ReadAllText(strFile).Replace("Resource1=127.0.0.3", "Resource1=" + strHost));
			return strDir;
		}

		/// <summary>
		/// The users of OU=People and OU=Deleted as ldapsearch reads them: RDN and OU, userAccountControl,
		/// department, groups.
		/// </summary>
		static string Accounts()
		{
			List<string> liAccounts = new List<string>();
			foreach (string strOU in new string[] { "OU=People", "OU=Deleted" })
			{
				ProcessStartInfo psi = new ProcessStartInfo("ldapsearch", "-LLL -x -o ldif-wrap=no -H ldap://" + strHost + " -D \"" + strAdmin + "\" -w " + strPassword +
					" -b \"" + strOU + ",DC=callabex,DC=test\" (objectClass=user) userAccountControl department memberOf");
				psi.UseShellExecute = false;
				psi.RedirectStandardOutput = true;
				Process p = Process.Start(psi);
				string strOut = p.StandardOutput.ReadToEnd();
				p.WaitForExit();
				Assert.AreEqual(0, p.ExitCode, strOut);
				foreach (string strEntry in strOut.Split(new string[] { "\n\n" }, StringSplitOptions.RemoveEmptyEntries))
				{
					ILookup<string, string> lkValues = strEntry.Split('\n').Where(l => l.Contains(": ")).ToLookup(l => l.Substring(0, l.IndexOf(": ")), l => l.Substring(l.IndexOf(": ") + 2));
					List<string> liGroups = lkValues["memberOf"].Select(g => g.Substring(3, g.IndexOf(',') - 3)).ToList();
					liGroups.Sort();
					liAccounts.Add(lkValues["dn"].First().Substring(3).Replace(",DC=callabex,DC=test", "") + " " + lkValues["userAccountControl"].First() + " " +
						lkValues["department"].FirstOrDefault() + " [" + string.Join(",", liGroups) + "]");
				}
			}
			liAccounts.Sort();
			return string.Join(";", liAccounts);
		}

		/// <summary>
		/// Applies LDIF to the domain with ldapmodify -a: records without a changetype are added.
		/// </summary>
		static void Modify(string strLdif)
		{
			ProcessStartInfo psi = new ProcessStartInfo("ldapmodify", "-a -x -H ldap://" + strHost + " -D \"" + strAdmin + "\" -w " + strPassword);
			psi.UseShellExecute = false;
			psi.RedirectStandardInput = true;
			psi.RedirectStandardOutput = true;
			Process p = Process.Start(psi);
			p.StandardInput.Write(strLdif.Replace("$B", "DC=callabex,DC=test"));
			p.StandardInput.Close();
			string strOut = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			Assert.AreEqual(0, p.ExitCode, strOut);
		}

		[Test]
		public void AnalyzeReadsIdentitiesAndRolesFromTheDomain()
		{
			string strDir = Scratch();
			Programs.Result r = Programs.Run("identitySync", strDir, "adIdentities.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Extracted 3 Identities", r.strOutput);
			StringAssert.Contains("Extracted 2 Roles", r.strOutput);
			// The lines follow the directory's search order.
			string[] arrActions = File.ReadAllLines(Path.Combine(strDir, "ActionFile.txt")).Select(s => s.Substring(s.IndexOf('|') + 1)).ToArray();
			CollectionAssert.AreEquivalent(new string[] {
				"accounts;peter.brown|Update|active=Y|active=N",
				"accounts;mary.jones|Create|employeeID=1002;department=Sales;active=Y;displayName=Mary Jones;memberOf=CN=Audit,OU=Groups,DC=callabex,DC=test:CN=Sales,OU=Groups,DC=callabex,DC=test;accountName=mary.jones",
				"accounts;john.smith|Update|department=Sales|department=Finance" }, arrActions.Take(3).ToArray());
		}

		[Test]
		public void DoThenUndoOnTheDomain()
		{
			string strDir = Scratch();
			// Mary Jones's department emptied in the source: do removes it from her entry, undo puts it back.
			string strPeople = Path.Combine(strDir, "people.csv");
			File.WriteAllText(strPeople, File.ReadAllText(strPeople).Replace("Jones,Sales,N", "Jones,,N"));
			Assert.AreEqual(strStart, Accounts());
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties", "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			// Mono's DirectoryEntry.Invoke throws, so SetPassword takes the adapter's catch path.
			StringAssert.Contains("Error: ActiveDirectory Load Set Password failed The method or operation is not implemented.", r.strOutput);
			Assert.AreEqual("Ann Khan,OU=People 512 Sales [Sales];John Smith,OU=People 512 Audit [Audit];Mary Jones,OU=People 514  [Sales];Peter Brown,OU=Deleted 514 Finance [Finance]", Accounts());
			string[] arrManual = File.ReadAllLines(Path.Combine(strDir, "manualDo.txt"));
			Assert.AreEqual(4, arrManual.Length, string.Join("\n", arrManual));
			StringAssert.StartsWith("//Begin ", arrManual[0]);
			Assert.AreEqual("dsquery user -name \"John Smith\" -domain callabex | dsmod user -dept \"Audit\"", arrManual[1]);
			Assert.AreEqual("dsquery user -name \"Mary Jones\" -domain callabex | dsmod user -dept \"\" -disabled \"YES\"", arrManual[2]);
			StringAssert.IsMatch("^dsadd user \"CN=Ann Khan,OU=People,DC=callabex,DC=test\" -samid akhan -domain callabex -pwd [B-DF-HJ-NP-TV-Z][aeiou][b-df-hj-np-tv-z][0-9][B-DF-HJ-NP-TV-Z][aeiou][b-df-hj-np-tv-z]{2} .*-memberOf \"CN=Sales,OU=Groups,DC=callabex,DC=test\"", arrManual[3]);

			r = Programs.Run("identitySync", strDir, "identitySync.properties", "undo");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual(strStart, Accounts());
		}

		[Test]
		public void MemberNestedAddsEachOuterGroupOnce()
		{
			string strDir = Scratch();
			string strSchema = Path.Combine(strDir, "staff.schema");
			File.WriteAllText(strSchema, File.ReadAllText(strSchema).Replace("memberOf,memberOf", "memberNested,memberOf"));
			// Desk is in Team, Team in Top: Desk's ancestors are collected on Team's pass and again on Top's.
			// John Smith is in Desk and his account holds every group; Peter Brown is in Team and his lacks Top.
			File.WriteAllText(Path.Combine(strDir, "accounts.csv"), ("employeeID,accountName,displayName,department,active,memberOf\n" +
				"1001,john.smith,John Smith,Finance,Y,\"CN=Desk,OU=Staff,$B:CN=Finance,OU=Groups,$B:CN=Team,OU=Staff,$B:CN=Top,OU=Staff,$B\"\n" +
				"1003,peter.brown,Peter Brown,Finance,N,\"CN=Finance,OU=Groups,$B:CN=Team,OU=Staff,$B\"\n").Replace("$B", "DC=callabex,DC=test"));
			Modify("dn: CN=Desk,OU=Staff,$B\nobjectClass: group\nmember: CN=John Smith,OU=Staff,$B\n\n" +
				"dn: CN=Team,OU=Staff,$B\nobjectClass: group\nmember: CN=Desk,OU=Staff,$B\nmember: CN=Peter Brown,OU=Staff,$B\n\n" +
				"dn: CN=Top,OU=Staff,$B\nobjectClass: group\nmember: CN=Team,OU=Staff,$B\n");
			try
			{
				Programs.Result r = Programs.Run("identitySync", strDir, "adIdentities.properties");
				Assert.AreEqual(0, r.iExit, r.strOutput);
				string[] arrActions = File.ReadAllLines(Path.Combine(strDir, "ActionFile.txt")).Select(s => s.Substring(s.IndexOf('|') + 1)).Where(s => !s.StartsWith("accounts;mary.jones")).ToArray();
				CollectionAssert.AreEqual(new string[] { ("accounts;peter.brown|Update|memberOf=CN=Finance,OU=Groups,$B:CN=Team,OU=Staff,$B" +
					"|memberOf=CN=Finance,OU=Groups,$B:CN=Team,OU=Staff,$B:CN=Top,OU=Staff,$B").Replace("$B", "DC=callabex,DC=test") }, arrActions.Take(arrActions.Length - 1));
			}
			finally
			{
				Modify("dn: CN=Top,OU=Staff,$B\nchangetype: delete\n\ndn: CN=Team,OU=Staff,$B\nchangetype: delete\n\ndn: CN=Desk,OU=Staff,$B\nchangetype: delete\n");
			}
		}

		[Test]
		public void SchemaWithoutDistinguishedNameStopsTheExtract()
		{
			string strDir = Scratch();
			string strSchema = Path.Combine(strDir, "staff.schema");
			File.WriteAllLines(strSchema, File.ReadAllLines(strSchema).Where(s => !s.StartsWith("distinguishedName")));
			Programs.Result r = Programs.Run("identitySync", strDir, "adIdentities.properties");
			Assert.AreNotEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Error: ActiveDirectory Schema must contain staging attribute \"distinguishedName\"", r.strOutput);
		}
	}
}
