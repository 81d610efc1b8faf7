using System.Collections;
using System.IO;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// Each program started as its users start it, on the examples/ properties files.
	/// </summary>
	[TestFixture, NonParallelizable]
	public class TestPrograms
	{
		[Test]
		public void TestSyncAnalyze()
		{
			string strDir = Programs.Scratch("examples/csv");
			Programs.Result r = Programs.Run("identitySync", strDir, Path.Combine(strDir, "sync.properties"));
			Assert.AreEqual(0, r.iExit, r.strOutput);
			string[] arLines = File.ReadAllLines(Path.Combine(strDir, "ActionFile.txt"));
			Assert.AreEqual(4, arLines.Length);
			StringAssert.EndsWith("|AppAccounts;jdoe|Update|mail=jane.old@example.com|mail=jane.doe@example.com", arLines[0]);
			StringAssert.EndsWith("|AppAccounts;alee|Create|employeeID=1003;active=Y;displayName=Ann Lee;mail=ann.lee@example.com;accountName=alee", arLines[1]);
			StringAssert.EndsWith("|AppAccounts;bgray|Update|active=Y|active=N", arLines[2]);
			string strHash = "";
			for (int i = 0; i < 3; i++) strHash = Transaction.GetHash(arLines[i], strHash);
			Assert.AreEqual("|Ends|" + strHash, arLines[3]);
			Assert.AreEqual(1, Directory.GetFiles(Path.Combine(strDir, "Archive")).Length);
		}

		[Test]
		public void TestSyncDoRedoUndo()
		{
			string strDir = Programs.Scratch("examples/csv");
			string strProperties = Path.Combine(strDir, "sync.properties");
			Programs.Result r = Programs.Run("identitySync", strDir, strProperties, "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			string strActions = File.ReadAllText(Path.Combine(strDir, "ActionFile.txt"));
			StringAssert.Contains("|AppAccounts;alee|Create|", strActions);
			// redo and undo replay the action file without analysing again, and leave it as it is
			foreach (string strOperation in new string[] { "redo", "undo" })
			{
				r = Programs.Run("identitySync", strDir, strProperties, strOperation, "ActionFile.txt");
				Assert.AreEqual(0, r.iExit, r.strOutput);
				StringAssert.Contains("identitySync " + strProperties + " " + strOperation, File.ReadAllText(Path.Combine(strDir, "Info.txt")));
				Assert.AreEqual(strActions, File.ReadAllText(Path.Combine(strDir, "ActionFile.txt")));
			}
			// do writes a fresh action file, so it refuses one named on the command line
			r = Programs.Run("identitySync", strDir, strProperties, "do", "ActionFile.txt");
			Assert.AreNotEqual(0, r.iExit);
			StringAssert.Contains("can only be used in redo or undo", File.ReadAllText(Path.Combine(strDir, "Info.txt")));
		}

		[Test]
		public void TestReport()
		{
			string strDir = Programs.Scratch("examples/csv");
			Programs.Result r = Programs.Run("IdentityReport", strDir, Path.Combine(strDir, "report.properties"));
			Assert.AreEqual(0, r.iExit, r.strOutput);
			string[] arLines = File.ReadAllLines(Path.Combine(strDir, "report.csv"));
			Assert.AreEqual("employeeID,displayName,accountName,active,mail,resource", arLines[0]);
			Assert.AreEqual(8, arLines.Length);
			Assert.AreEqual("1001,Jane Doe,jdoe,Y,jane.old@example.com,AppAccounts", arLines[2]);
			Assert.AreEqual("1004,Bob Gray,bgray,Y,bob.gray@example.com,AppAccounts", arLines[7]);
		}

		[Test]
		public void TestAccountMatch()
		{
			string strDir = Programs.Scratch("examples/csv");
			Programs.Result r = Programs.Run("accountMatch", strDir, "match.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual(new string[] { "employeeID,displayName,mail", "1003,Ann Lee,ann.lee@example.com" }, File.ReadAllLines(Path.Combine(strDir, "unmatchedIdentities.csv")));
			Assert.AreEqual(new string[] { "employeeID,displayName,accountName" }, File.ReadAllLines(Path.Combine(strDir, "unmatchedAccounts.csv")));
			Assert.AreEqual(new string[] { "1001,jdoe", "1002,jsmith", "1004,bgray" }, File.ReadAllLines(Path.Combine(strDir, "matches.txt")));
			StringAssert.Contains("3 matches. = 75% of Identities", File.ReadAllText(Path.Combine(strDir, "matchLog.txt")));

			// No identities: every account is unmatched, and the reports are still written.
			File.WriteAllText(Path.Combine(strDir, "hr.csv"), "EmployeeID,Name,Login,Status,Mail\n");
			r = Programs.Run("accountMatch", strDir, "match.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual(File.ReadAllLines(Path.Combine(strDir, "accounts.csv")).Length, File.ReadAllLines(Path.Combine(strDir, "unmatchedAccounts.csv")).Length);
			StringAssert.Contains("0 matches. = 0% of Identities", File.ReadAllText(Path.Combine(strDir, "matchLog.txt")));
		}

		[Test]
		public void TestSODanalyze()
		{
			string strDir = Programs.Scratch("examples/sod");
			Programs.Result r = Programs.Run("SODanalyze", strDir, "sod.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual("SOD error for alice\nCreateVendor,PayVendor\n\n\nSOD error for carol\nApproveInvoice,EnterInvoice\n\n\n",
				File.ReadAllText(Path.Combine(strDir, "sodReport.txt")));

			// The same rules with another delimiter give the same report.
			File.WriteAllText(Path.Combine(strDir, "rules.csv"), File.ReadAllText(Path.Combine(strDir, "rules.csv")).Replace(",", ";"));
			File.AppendAllText(Path.Combine(strDir, "sod.properties"), "SODruleDelim=;\n");
			r = Programs.Run("SODanalyze", strDir, "sod.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual("SOD error for alice\nCreateVendor,PayVendor\n\n\nSOD error for carol\nApproveInvoice,EnterInvoice\n\n\n",
				File.ReadAllText(Path.Combine(strDir, "sodReport.txt")));

			// A duty of a segregated role with rules of its own, in the rule file and in a matrix, adds to them.
			File.AppendAllText(Path.Combine(strDir, "rules.csv"), "CreateVendor;PayVendor\n");
			File.WriteAllText(Path.Combine(strDir, "matrix.csv"), "-,PayVendor,CreateVendor\nPayVendor,,\nCreateVendor,x,\n");
			File.AppendAllText(Path.Combine(strDir, "sod.properties"), "SODmatrixFile=matrix.csv\n");
			r = Programs.Run("SODanalyze", strDir, "sod.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual("SOD error for alice\nCreateVendor,PayVendor\n\n\nSOD error for carol\nApproveInvoice,EnterInvoice\n\n\n",
				File.ReadAllText(Path.Combine(strDir, "sodReport.txt")));
		}

		[Test]
		public void TestServerExtract()
		{
			string strDir = Programs.Scratch("examples/remote");
			System.Diagnostics.Process pServer = Programs.Start(null, "identityServer", Path.Combine(strDir, "server"), "server.properties");
			try
			{
				Programs.WaitListening(15000);
				// two sessions, one after the other: the server serves the next client when one ends
				for (int i = 0; i < 2; i++)
				{
					Programs.Result r = Programs.Run("identitySync", strDir, Path.Combine(strDir, "sync.properties"));
					Assert.AreEqual(0, r.iExit, r.strOutput);
					StringAssert.Contains("Extracted 4 Identities", File.ReadAllText(Path.Combine(strDir, "Info.txt")));
					string strActions = File.ReadAllText(Path.Combine(strDir, "ActionFile.txt"));
					StringAssert.Contains("|AppAccounts;alee|Create|employeeID=1003;active=Y;displayName=Ann Lee;", strActions);
					StringAssert.Contains("|AppAccounts;bgray|Update|active=Y|active=N", strActions);
				}
			}
			finally
			{
				pServer.Kill();
				pServer.WaitForExit();
			}
		}

		/// <summary>
		/// A harmless mistake each program checks for: no properties file, an unknown operation,
		/// a missing logging key, a port that is not a number or already in use.
		/// </summary>
		[Test]
		public void TestMistakes()
		{
			string strDir = Programs.Scratch("examples/csv");
			foreach (string strProgram in new string[] { "identitySync", "IdentityReport", "identityServer", "SODanalyze" })
			{
				Programs.Result r = Programs.Run(strProgram, strDir);
				Assert.AreEqual(1, r.iExit, strProgram);
				StringAssert.StartsWith("Usage: ", r.strOutput, strProgram);
			}
			Programs.Result rSync = Programs.Run("identitySync", strDir, Path.Combine(strDir, "sync.properties"), "sync");
			Assert.AreNotEqual(0, rSync.iExit);
			StringAssert.Contains("Error: runtime parameters are", File.ReadAllText(Path.Combine(strDir, "Info.txt")));
			File.WriteAllText(Path.Combine(strDir, "noport.properties"), "LoggingType=1\nInterface=127.0.0.1\n");
			Programs.Result rServer = Programs.Run("identityServer", strDir, Path.Combine(strDir, "noport.properties"));
			Assert.AreNotEqual(0, rServer.iExit);
			StringAssert.Contains("Error: identityServer Port property is not a number", File.ReadAllText(Path.Combine(strDir, "info.txt")));
			// a port already in use: one error, then it exits instead of trying again and again
			System.Net.Sockets.TcpListener tlInUse = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
			tlInUse.Start();
			Directory.CreateDirectory(Path.Combine(strDir, "inuse"));
			File.WriteAllText(Path.Combine(strDir, "inuse", "inuse.properties"), "LoggingType=1\nInterface=127.0.0.1\nPort=" + ((System.Net.IPEndPoint)tlInUse.LocalEndpoint).Port + "\n");
			System.Diagnostics.Process pInUse = Programs.Start(null, "identityServer", strDir, Path.Combine(strDir, "inuse", "inuse.properties"));
			bool bExited = pInUse.WaitForExit(10000);
			if (!bExited) pInUse.Kill();
			tlInUse.Stop();
			Assert.IsTrue(bExited, "identityServer still runs on a port in use");
			Assert.AreNotEqual(0, pInUse.ExitCode);
			StringAssert.DoesNotMatch("Error:(.|\n)*Error:", File.ReadAllText(Path.Combine(strDir, "inuse", "info.txt")));
			StringAssert.Contains("Error: identityServer", File.ReadAllText(Path.Combine(strDir, "inuse", "info.txt")));
			File.WriteAllText(Path.Combine(strDir, "nolog.properties"), "LoggingLevel=3\n");
			Programs.Result rMatch = Programs.Run("accountMatch", strDir, "nolog.properties");
			Assert.AreNotEqual(0, rMatch.iExit);
			StringAssert.Contains("Error: Logging type is null", rMatch.strOutput);
		}
	}
}
