using System.IO;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// identitySync with a Remote target: identityServer applies the actions to its Exchange1
	/// system (the Exchange stand-in's store) and sends back its result lines.
	/// </summary>
	[TestFixture, NonParallelizable]
	public class TestRemote
	{
		[Test]
		public void TestRemoteDoUndo()
		{
			string strDir = Programs.Scratch("examples/remote");
			string strStore = Path.Combine(strDir, "server", "ExchangeStore.txt");
			string strProperties = Path.Combine(strDir, "target.properties");
			System.Diagnostics.Process pServer = Programs.Start(null, "identityServer", Path.Combine(strDir, "server"), "server.properties");
			try
			{
				Programs.WaitListening(15000);
				Programs.Result r = Programs.Run("identitySync", strDir, strProperties, "do");
				Assert.AreEqual(0, r.iExit, r.strOutput);
				StringAssert.Contains("|Mailboxes;jdoe|Create|", File.ReadAllText(Path.Combine(strDir, "ActionFile.txt")));
				string strInfo = File.ReadAllText(Path.Combine(strDir, "Info.txt"));
				StringAssert.Contains("Exchange Load Exchange1 Create do jdoe", strInfo);
				StringAssert.Contains("Exchange Load Exchange1 Update do pbrown", strInfo);
				string strMailboxes = File.ReadAllText(strStore);
				StringAssert.Contains("Mailbox\tSamAccountName=jdoe\t", strMailboxes);
				StringAssert.Contains("Mailbox\tSamAccountName=asmith\t", strMailboxes);
				StringAssert.Contains("HiddenFromAddressListsEnabled=True", strMailboxes);

				r = Programs.Run("identitySync", strDir, strProperties, "undo");
				Assert.AreEqual(0, r.iExit, r.strOutput);
				StringAssert.Contains("Exchange Load Exchange1 Create undo jdoe", File.ReadAllText(Path.Combine(strDir, "Info.txt")));
				strMailboxes = File.ReadAllText(strStore);
				StringAssert.Contains("User\tSamAccountName=jdoe\t", strMailboxes);
				StringAssert.DoesNotContain("HiddenFromAddressListsEnabled=True", strMailboxes);
			}
			finally
			{
				pServer.Kill();
				pServer.WaitForExit();
			}
		}
	}
}
