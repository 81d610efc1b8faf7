using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// HomeShare (identitySync target) and WinLocalWMI (IdentityReport source) against the WMI stand-in
	/// (stubs/System.Management): its server is examples/homeshare/server, copied to a scratch folder, with
	/// drive C: in server/C and the shares, accounts and folder permissions in server/wmi.xml.
	/// </summary>
	[TestFixture]
	public class TestHomeShare
	{
		static Hashtable Server(string strDir)
		{
			return new Hashtable { { "CALLABEX_WMI_ROOT", Path.Combine(strDir, "server") } };
		}

		static XElement Store(string strDir)
		{
			return XElement.Load(Path.Combine(strDir, "server", "wmi.xml"));
		}

		static string SharePath(XElement xStore, string strName)
		{
			return xStore.Elements("Win32_Share").Where(x => (string)x.Attribute("Name") == strName).Select(x => (string)x.Attribute("Path")).SingleOrDefault();
		}

		static string Trustees(XElement xStore, string strPath)
		{
			return string.Join(",", xStore.Elements("Win32_LogicalFileSecuritySetting").Where(x => (string)x.Attribute("Path") == strPath)
				.SelectMany(x => x.Descendants("Win32_Trustee")).Select(x => x.Attribute("Domain").Value + @"\" + x.Attribute("Name").Value));
		}

		/// <summary>
		/// HR has bob (new), alice (now inactive) and dave; carol (inactive, in C:\home\Disabled) has left.
		/// do: bob gets C:\home\bob, his own ACE and a share; alice's folder moves to Disabled; carol's to
		/// Deleted, each share made again there. undo puts everything back.
		/// </summary>
		[Test]
		public void TestHomeShareDoUndo()
		{
			string strDir = Programs.Scratch("examples/homeshare");
			string strHome = Path.Combine(strDir, "server", "C", "home");

			Programs.Result r = Programs.RunWith(Server(strDir), "identitySync", strDir, "homeshare.properties", "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.IsTrue(Directory.Exists(Path.Combine(strHome, "bob")));
			Assert.IsFalse(Directory.Exists(Path.Combine(strHome, "alice")));
			Assert.IsTrue(File.Exists(Path.Combine(strHome, "Disabled", "alice", "notes.txt")));
			Assert.IsTrue(File.Exists(Path.Combine(strHome, "Deleted", "carol", "notes.txt")));
			XElement xStore = Store(strDir);
			Assert.AreEqual(@"C:\home\bob", SharePath(xStore, "bob"));
			Assert.AreEqual(@"CORP\bob", Trustees(xStore, @"C:\home\bob"));
			Assert.AreEqual(@"C:\home\Disabled\alice", SharePath(xStore, "alice"));
			Assert.AreEqual(@"CORP\alice", Trustees(xStore, @"C:\home\Disabled\alice"));
			Assert.AreEqual(@"C:\home\Deleted\carol", SharePath(xStore, "carol"));

			r = Programs.RunWith(Server(strDir), "identitySync", strDir, "homeshare.properties", "undo");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.IsFalse(Directory.Exists(Path.Combine(strHome, "bob")));
			Assert.IsTrue(File.Exists(Path.Combine(strHome, "alice", "notes.txt")));
			Assert.IsTrue(File.Exists(Path.Combine(strHome, "Disabled", "carol", "notes.txt")));
			Assert.IsFalse(Directory.Exists(Path.Combine(strHome, "Deleted", "carol")));
			xStore = Store(strDir);
			Assert.IsNull(SharePath(xStore, "bob"));
			Assert.AreEqual("", Trustees(xStore, @"C:\home\bob"));
			Assert.AreEqual(@"C:\home\alice", SharePath(xStore, "alice"));
			Assert.AreEqual(@"C:\home\Disabled\carol", SharePath(xStore, "carol"));
			Assert.AreEqual(@"C:\home\dave", SharePath(xStore, "dave"));

			// With no inactive container set, no folder counts as inactive: active dave needs nothing.
			string strProperties = Path.Combine(strDir, "homeshare.properties");
			File.WriteAllText(strProperties, File.ReadAllText(strProperties).Replace("HomeShareInactiveContainer1=Disabled", ""));
			r = Programs.RunWith(Server(strDir), "identitySync", strDir, "homeshare.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.DoesNotContain(";dave|", File.ReadAllText(Path.Combine(strDir, "ActionFile.txt")));
		}

		/// <summary>
		/// WinLocalWMI lists Win32_UserAccount only for an administrator (Transaction.AdminRole, under Mono:
		/// root). The tests run unprivileged (see TestAdminRole), so the report stops there with -1 and
		/// writes no rows.
		/// </summary>
		[Test]
		public void TestWindowsLocalWMIReport()
		{
			string strDir = Programs.Scratch("examples/homeshare");

			Programs.Result r = Programs.RunWith(Server(strDir), "IdentityReport", strDir, "report.properties");
			Assert.AreEqual(255, r.iExit, r.strOutput);
			StringAssert.Contains("Error: WinlocalWMI must be run as an admin", r.strOutput);
			Assert.AreEqual("", File.ReadAllText(Path.Combine(strDir, "accounts.csv")));
		}
	}
}
