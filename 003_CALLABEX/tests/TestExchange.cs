using System.IO;
using System.Linq;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// The Exchange target of identitySync against the Exchange stand-in (stubs/System.Management.Automation),
	/// whose mailbox store is ExchangeStore.txt in the scratch folder.
	/// </summary>
	[TestFixture]
	public class TestExchange
	{
		static string Store(string strDir, string strAccount)
		{
			return File.ReadAllLines(Path.Combine(strDir, "ExchangeStore.txt")).Single(s => s.Contains("SamAccountName=" + strAccount + "\t"));
		}

		static string Log(string strDir)
		{
			return File.ReadAllText(Path.Combine(strDir, "Debug.txt"));
		}

		[Test]
		public void TestDoThenUndo()
		{
			string strDir = Programs.Scratch("examples/exchange");
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties", "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.StartsWith("Mailbox\tSamAccountName=jdoe\t", Store(strDir, "jdoe"));
			StringAssert.Contains("\tDatabase=Mailbox Database 1\tHiddenFromAddressListsEnabled=False", Store(strDir, "asmith"));
			StringAssert.Contains("\tHiddenFromAddressListsEnabled=True", Store(strDir, "pbrown"));

			r = Programs.Run("identitySync", strDir, "identitySync.properties", "undo");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual("User\tSamAccountName=jdoe\tName=John Doe\tOrganizationalUnit=example.com/Staff\tDisplayName=John Doe", Store(strDir, "jdoe"));
			StringAssert.StartsWith("User\t", Store(strDir, "asmith"));
			StringAssert.Contains("\tHiddenFromAddressListsEnabled=False", Store(strDir, "pbrown"));
			StringAssert.DoesNotContain("Error", Log(strDir));
		}

		[Test]
		public void TestExtractValueWithEqualsSign()
		{
			string strDir = Programs.Scratch("examples/exchange");
			string strStore = Path.Combine(strDir, "ExchangeStore.txt");
			File.WriteAllText(strStore, File.ReadAllText(strStore).Replace("DisplayName=Paul Brown", "DisplayName=Paul Brown (ext=42)"));
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("displayName=Paul Brown (ext=42)", File.ReadAllText(Path.Combine(strDir, "ActionFile.txt")));
		}

		[Test]
		public void TestManualDoFile()
		{
			string strDir = Programs.Scratch("examples/exchange");
			string strStore = File.ReadAllText(Path.Combine(strDir, "ExchangeStore.txt"));
			File.AppendAllText(Path.Combine(strDir, "identitySync.properties"),
				"ExchangeManualDo1=ManualDo.ps1\nExchangeOOMessage1='Paul has left; write to hr@example.com'\nExchangeOOInternalMessage1='Paul has left'\n");
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			string[] asLines = File.ReadAllLines(Path.Combine(strDir, "ManualDo.ps1"));
			StringAssert.StartsWith("# Begin ", asLines[0]);
			CollectionAssert.AreEqual(new[] {
				"Enable-Mailbox -Identity $env:userdomain\\'jdoe' -Database \"Mailbox Database 1\"",
				"Enable-Mailbox -Identity $env:userdomain\\'asmith' -Database \"Mailbox Database 1\"",
				"Set-Mailbox -Identity $env:userdomain\\'pbrown' -HiddenFromAddressListsEnabled $true",
				"Set-MailboxAutoReplyConfiguration $env:userdomain\\'pbrown' -AutoReplyState enabled -ExternalAudience all -InternalMessage 'Paul has left' -ExternalMessage 'Paul has left; write to hr@example.com'" },
				asLines.Skip(1).ToArray());
			Assert.AreEqual(strStore, File.ReadAllText(Path.Combine(strDir, "ExchangeStore.txt")));
		}

		[Test]
		public void TestRefusedCommandIsLoggedAndRunGoesOn()
		{
			string strDir = Programs.Scratch("examples/exchange");
			File.AppendAllText(Path.Combine(strDir, "identities.csv"), "ghost,Ghost User,Y\n");
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties", "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Error: The operation couldn't be performed because object 'EXAMPLE\\ghost' couldn't be found", Log(strDir));
			StringAssert.StartsWith("Mailbox\t", Store(strDir, "jdoe"));
			StringAssert.StartsWith("Mailbox\t", Store(strDir, "asmith"));
		}

		[Test]
		public void TestWrongCredentialStopsRun()
		{
			string strDir = Programs.Scratch("examples/exchange");
			string strStore = File.ReadAllText(Path.Combine(strDir, "ExchangeStore.txt"));
			File.WriteAllText(Path.Combine(strDir, "exchange-passwd.txt"), "wrong\n\n\n");
			Programs.Result r = Programs.Run("identitySync", strDir, "identitySync.properties", "do");
			Assert.AreNotEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Error: Exchange Extract Exception Connecting to remote server exchange.example.com failed: Access is denied.", Log(strDir));
			Assert.AreEqual(strStore, File.ReadAllText(Path.Combine(strDir, "ExchangeStore.txt")));
		}
	}
}
