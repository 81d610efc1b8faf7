using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// The Excel and WindowsLog adapters through the programs that start them, on examples/excel.
	/// </summary>
	[TestFixture]
	[NonParallelizable]
	class TestExcel
	{
		const int iServerPort = 47811;

		[Test]
		public void TestExcelIdentitySync()
		{
			string strDir = Programs.Scratch("examples/excel");
			Programs.Result r = Programs.Run("identitySync", strDir, "sync.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			string strActions = File.ReadAllText(Path.Combine(strDir, "ActionFile.txt"));
			StringAssert.Contains("|AppAccounts;jsmith|Update|mail=jsmith@old.example.com|mail=john.smith@example.com", strActions);
			// EmpID is a number cell: it reads as 1002
			StringAssert.IsMatch(@"\|AppAccounts;moneil\|Create\|.*employeeID=1002;", strActions);
		}

		[Test]
		public void TestExcelWorkSheetMissing()
		{
			string strDir = Programs.Scratch("examples/excel");
			string strFile = Path.Combine(strDir, "sync.properties");
			File.WriteAllText(strFile, File.ReadAllText(strFile).Replace("ExcelWorkSheet1=Identities", "ExcelWorkSheet1=Staff"));
			Programs.Result r = Programs.Run("identitySync", strDir, "sync.properties");
			Assert.AreNotEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Error: Excel Extract worksheet \"Staff\" not in", File.ReadAllText(Path.Combine(strDir, "Info.txt")));
		}

		[Test]
		public void TestWindowsLogActivityReport()
		{
			string strDir = Programs.Scratch("examples/excel");
			// the test fills a store of its own instead of the example's eventlog/
			string strStore = "local:" + Path.Combine(strDir, "testlog");
			Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", strStore);
			try
			{
				EventLog.CreateEventSource("CALLABEXTest", "Security");
				EventLog.WriteEntry("CALLABEXTest", "Windows is starting up.", EventLogEntryType.Information, 4608);
				EventLog.WriteEntry("CALLABEXTest", "An account was successfully logged on.\n\nSubject:\n\tAccount Name:\t\tHOST$\n\nNew Logon:\n\tAccount Name:\t\tCORP\\jsmith\n", EventLogEntryType.SuccessAudit, 4624);
				EventLog.WriteEntry("CALLABEXTest", "An account was successfully logged on.\n\nSubject:\n\tAccount Name:\t\tHOST$\n\nNew Logon:\n\tAccount Name:\t\talee\n", EventLogEntryType.SuccessAudit, 4624);
				EventLog.WriteEntry("CALLABEXTest", "An account was logged off.\n\nSubject:\n\tAccount Name:\t\tjsmith\n", EventLogEntryType.SuccessAudit, 4634);
			}
			finally
			{
				Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", null);
			}

			Programs.Result r = Programs.RunWith(new Hashtable { { "MONO_EVENTLOG_TYPE", strStore } }, "IdentityReport", strDir, "report.properties");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			string[] arrReport = File.ReadAllLines(Path.Combine(strDir, "report.csv"));
			// one activity row per account, from its last entry; the start-up entry names no account
			Assert.AreEqual(2, Array.FindAll(arrReport, s => s.StartsWith(",")).Length, string.Join("\n", arrReport));
			StringAssert.IsMatch(@"^1001,jsmith,John,Smith,Y,\d{4}-\d\d-\d\d \d\d:\d\d:\d\d,4634$", Array.Find(arrReport, s => s.StartsWith("1001,")));
			Assert.AreEqual("1002,moneil,Mary,\"O'Neil, Jr\",Y,,", Array.Find(arrReport, s => s.StartsWith("1002,")));
			StringAssert.EndsWith(",4624", Array.Find(arrReport, s => s.StartsWith("1003,")));
		}

		[Test]
		public void TestExcelIdentityServer()
		{
			string strDir = Programs.Scratch("examples/excel");
			Process pServer = Programs.Start(null, "identityServer", strDir, "server.properties");
			try
			{
				Programs.WaitListening(iServerPort);
				Programs.Result r = Programs.Run("IdentityReport", Path.Combine(strDir, "remote"), "remote.properties");
				Assert.AreEqual(0, r.iExit, r.strOutput);
				CollectionAssert.AreEqual(new[] {
					"employeeID,accountName,firstName,lastName,active,mail",
					"1001,jsmith,John,Smith,Y,john.smith@example.com",
					"1002,moneil,Mary,\"O'Neil, Jr\",Y,mary.oneil@example.com",
					"1003,alee,Ann,Lee,N,ann.lee@example.com" }, File.ReadAllLines(Path.Combine(strDir, "remote", "remote.csv")));
			}
			finally
			{
				pServer.Kill();
				pServer.WaitForExit();
			}
		}
	}
}
