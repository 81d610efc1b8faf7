using System.IO;
using System.Text.RegularExpressions;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// identitySync against the local SSH server of servers/sshd.sh (127.0.0.1, CALLABEX_SSH_PORT),
	/// admin callabexadm with sudo. Test accounts are cbxtest1 and cbxtest2 (uid 24001-24002).
	/// </summary>
	[TestFixture]
	[NonParallelizable]
	public class TestUnix
	{
		static string Passwd()
		{
			return File.ReadAllText("/etc/passwd");
		}

		static void Sync(string strDir, params string[] args)
		{
			Programs.Result r = Programs.Run("identitySync", strDir, args);
			Assert.AreEqual(0, r.iExit, r.strOutput + File.ReadAllText(Path.Combine(strDir, "Info.txt")));
		}

		[Test]
		public void TestAnalyzeUnixIdentity()
		{
			string strDir = Programs.Scratch("examples/unix");
			Sync(strDir, Path.Combine(strDir, "identity.properties"));
			string strActions = File.ReadAllText(Path.Combine(strDir, "ActionFile.txt"));
			StringAssert.Contains("|Accounts;callabexadm|Create|", strActions);
			StringAssert.Contains("displayName=CALLABEX Admin;", strActions);
			StringAssert.Contains("active=Y;", strActions);
			// lastlog's date (or 01/01/1970 for never) read from under its "Latest" column.
			Assert.IsTrue(Regex.IsMatch(strActions, @"lastlogon=\d\d/\d\d/\d{4};"), strActions);
		}

		[Test]
		public void TestDoUndoUnix()
		{
			string strDir = Programs.Scratch("examples/unix");
			string strProperties = Path.Combine(strDir, "sync.properties");
			string strPeople = Path.Combine(strDir, "people.csv");

			Sync(strDir, strProperties, "do");
			File.Copy(Path.Combine(strDir, "ActionFile.txt"), Path.Combine(strDir, "create.actions"));
			StringAssert.Contains("cbxtest1:x:24001:24001:Test One:/home/cbxtest1:/bin/bash", Passwd());
			StringAssert.Contains("cbxtest2:x:24002:24002:Test Two:/home/cbxtest2:/bin/bash", Passwd());

			File.WriteAllText(strPeople, "Login,Name,Uid,Status\ncbxtest1,Test Uno,24001,Y\ncbxtest2,Test Two,24002,N\n");
			Sync(strDir, strProperties, "do");
			File.Copy(Path.Combine(strDir, "ActionFile.txt"), Path.Combine(strDir, "update.actions"));
			StringAssert.Contains("cbxtest1:x:24001:24001:Test Uno:/home/cbxtest1:/bin/bash", Passwd());
			StringAssert.Contains("cbxtest2:x:24002:24002:Test Two:/home/cbxtest2:/bin/false", Passwd());

			// Delete keeps the account and adds it to the DeletedGroup.
			File.WriteAllText(strPeople, "Login,Name,Uid,Status\ncbxtest1,Test Uno,24001,Y\n");
			Sync(strDir, strProperties, "do");
			StringAssert.Contains("|LocalUnix;cbxtest2|Delete|", File.ReadAllText(Path.Combine(strDir, "ActionFile.txt")));
			StringAssert.Contains("cbxtest2:x:24002:", Passwd());
			Assert.IsTrue(Regex.IsMatch(File.ReadAllText("/etc/group"), @"(?m)^cbxdeleted:x:\d+:cbxtest2$"));

			Sync(strDir, strProperties, "undo");
			Assert.IsTrue(Regex.IsMatch(File.ReadAllText("/etc/group"), @"(?m)^cbxdeleted:x:\d+:$"));
			Sync(strDir, strProperties, "undo", "update.actions");
			StringAssert.Contains("cbxtest1:x:24001:24001:Test One:/home/cbxtest1:/bin/bash", Passwd());
			StringAssert.Contains("cbxtest2:x:24002:24002:Test Two:/home/cbxtest2:/bin/bash", Passwd());
			// userdel -r warns that the mail spool is missing; the undo still succeeds and is recorded.
			Sync(strDir, strProperties, "undo", "create.actions");
			StringAssert.DoesNotContain("cbxtest", Passwd());
			StringAssert.Contains("Create undo cbxtest1", File.ReadAllText(Path.Combine(strDir, "ActionHistory.txt")));
		}

		[Test]
		public void TestGroupSwapUnix()
		{
			string strDir = Programs.Scratch("examples/unix");
			string strProperties = Path.Combine(strDir, "sync.properties");
			string strPeople = Path.Combine(strDir, "people.csv");
			File.AppendAllText(strProperties, "UnixRoleMode1=strict\nUnixRoleGroups1=cbxrolea:cbxroleb\n");
			File.AppendAllText(Path.Combine(strDir, "people.schema"), "Groups,memberOf;delta\n");
			File.AppendAllText(Path.Combine(strDir, "unix.schema"), ",memberOf;delta\n");
			File.WriteAllText(strPeople, "Login,Name,Uid,Status,Groups\ncbxtest1,Test One,24001,Y,cbxrolea\n");
			Sync(strDir, strProperties, "do");
			File.Copy(Path.Combine(strDir, "ActionFile.txt"), Path.Combine(strDir, "create.actions"));

			// One run deletes from cbxrolea, then adds to cbxroleb starting from the list just applied.
			File.WriteAllText(strPeople, "Login,Name,Uid,Status,Groups\ncbxtest1,Test One,24001,Y,cbxroleb\n");
			Sync(strDir, strProperties, "do");
			string strGroup = File.ReadAllText("/etc/group");
			Assert.IsTrue(Regex.IsMatch(strGroup, @"(?m)^cbxrolea:x:\d+:$") && Regex.IsMatch(strGroup, @"(?m)^cbxroleb:x:\d+:cbxtest1$"), strGroup);

			Sync(strDir, strProperties, "undo");
			strGroup = File.ReadAllText("/etc/group");
			Assert.IsTrue(Regex.IsMatch(strGroup, @"(?m)^cbxrolea:x:\d+:cbxtest1$") && Regex.IsMatch(strGroup, @"(?m)^cbxroleb:x:\d+:$"), strGroup);
			Sync(strDir, strProperties, "undo", "create.actions");
		}

		[Test]
		public void TestManualDoUnix()
		{
			string strDir = Programs.Scratch("examples/unix");
			Sync(strDir, Path.Combine(strDir, "manual.properties"), "do");
			string strManual = File.ReadAllText(Path.Combine(strDir, "manual_do.txt"));
			StringAssert.Contains("sudo useradd -m -c  'Test One' -u '24001' -s '/bin/bash' 'cbxtest1'\n", strManual);
			StringAssert.Contains("sudo useradd -m -c  'Test Two' -u '24002' -s '/bin/bash' 'cbxtest2'\n", strManual);
			StringAssert.DoesNotContain("cbxtest", Passwd());
		}
	}
}
