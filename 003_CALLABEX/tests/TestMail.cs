using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// identitySync with MailMode 1 against the SMTP listener of tests/servers/smtp.sh, which keeps each
	/// message it receives as a file in the Maildir CALLABEX_SMTP_DIR and accepts AUTH only with
	/// CALLABEX_SMTP_USER/CALLABEX_SMTP_PASSWORD; and the program's password files.
	/// </summary>
	[TestFixture]
	public class TestMail
	{
		static readonly string strPort = Environment.GetEnvironmentVariable("CALLABEX_SMTP_PORT") ?? "2525";
		static readonly string strMailDir = Path.Combine(Environment.GetEnvironmentVariable("CALLABEX_SMTP_DIR") ?? "", "new");
		static readonly string strPassword = Environment.GetEnvironmentVariable("CALLABEX_SMTP_PASSWORD") ?? "Cbx-Smtp-2525";

		/// <summary>
		/// The mail data set with the listener's port and the SMTP password file written in clear.
		/// </summary>
		static string Scratch()
		{
			string strDir = Programs.Scratch("mail");
			File.AppendAllText(Path.Combine(strDir, "sync.properties"), "SMTPport=" + strPort + "\n");
			File.WriteAllText(Path.Combine(strDir, "smtp.passwd"), strPassword + "\n");
			return strDir;
		}

		/// <summary>
		/// Runs identitySync and returns the messages the listener received meanwhile, by subject.
		/// </summary>
		static Dictionary<string, string> RunAndCollect(string strDir, out Programs.Result r, params string[] args)
		{
			HashSet<string> hsBefore = new HashSet<string>(Directory.GetFiles(strMailDir));
			r = Programs.Run("identitySync", strDir, new[] { "sync.properties" }.Concat(args).ToArray());
			Dictionary<string, string> htMail = new Dictionary<string, string>();
			foreach (string strFile in Directory.GetFiles(strMailDir).Where(s => !hsBefore.Contains(s)))
			{
				string strText = File.ReadAllText(strFile);
				string strSubject = strText.Split('\n').First(s => s.StartsWith("Subject: ")).Substring(9);
				htMail.Add(strSubject, strText);
			}
			return htMail;
		}

		static string Body(string strMail)
		{
			return strMail.Substring(strMail.IndexOf("\n\n") + 2);
		}

		[Test]
		public void TestDoMailsLogsChangesAndNewAccounts()
		{
			string strDir = Scratch();
			// A recipient list may end with ';'.
			string strProperties = Path.Combine(strDir, "sync.properties");
			File.WriteAllText(strProperties, File.ReadAllText(strProperties).Replace("=changes@example.com", "=changes@example.com;"));
			Programs.Result r;
			Dictionary<string, string> htMail = RunAndCollect(strDir, out r, "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			CollectionAssert.AreEquivalent(new[] { "CALLABEX Changes for WebUsers", "New account alee for Ann Lee",
				"New account cray for Carl Ray", "CALLABEX Debug", "CALLABEX Info" }, htMail.Keys);

			string strChanges = htMail["CALLABEX Changes for WebUsers"];
			StringAssert.Contains("\nX-RcptTo: changes@example.com\n", strChanges);
			StringAssert.Contains("WebUsers Create alee\nalee => employeeID=1003\n", Body(strChanges));
			StringAssert.Contains("WebUsers Create cray\ncray => employeeID=1005\n", Body(strChanges));

			// MailMode 1 sends the new-account message to DefaultRecipients; the template's keywords are
			// replaced from the action, %passwd% by the generated password, %table% by the sorted pairs.
			string strNew = htMail["New account cray for Carl Ray"];
			StringAssert.Contains("\nX-RcptTo: admin@example.com\n", strNew);
			string[] asBody = Body(strNew).Split('\n');
			Assert.AreEqual("Welcome Carl Ray,", asBody[0]);
			Assert.AreEqual("your account cray on WebUsers was made by Create.", asBody[1]);
			StringAssert.IsMatch("^Password: [A-Z][a-z][a-z][0-9][A-Z][a-z][a-z][a-z]$", asBody[2]);
			CollectionAssert.AreEqual(new[] { "", "    accountName:\tcray", "    active:\t\tY", "    displayName:\tCarl Ray",
				"    employeeID:\t\t1005", "    mail:\t\tcarl.ray@example.com", "    passwd:\t\t" + asBody[2].Substring(10),
				"    passwdTemplate:\tCvcnCvcc" }, asBody.Skip(3).Take(8).ToArray());

			// The log mails carry Debug.txt and Info.txt as they stand at the end of the run.
			StringAssert.Contains("\nX-RcptTo: debug@example.com\n", htMail["CALLABEX Debug"]);
			StringAssert.Contains("Message CreateMessage Subject:New account cray for Carl Ray\n", Body(htMail["CALLABEX Debug"]));
			StringAssert.Contains("\nX-RcptTo: info@example.com\n", htMail["CALLABEX Info"]);
			StringAssert.Contains("Account creates  2\n", Body(htMail["CALLABEX Info"]));
			StringAssert.EndsWith(File.ReadAllText(Path.Combine(strDir, "Info.txt")).Replace("\r", ""), Body(htMail["CALLABEX Info"]));
		}

		[Test]
		public void TestPasswordFilesEncryptInPlaceAndLock()
		{
			string strDir = Scratch();
			string strProperties = Path.Combine(strDir, "sync.properties");
			File.AppendAllText(strProperties, "JSONPasswd1=json.passwd\nJSONLock1=true\n");
			File.WriteAllText(Path.Combine(strDir, "json.passwd"), "Json-Secret\n");

			// First run: both clear lines are encrypted in place; the locked one keeps the hash of the
			// properties and schema files. The listener accepts the SMTP login only with the clear password.
			Programs.Result r;
			Dictionary<string, string> htMail = RunAndCollect(strDir, out r);
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual(3, htMail.Count, r.strOutput);
			string[] asSmtp = File.ReadAllLines(Path.Combine(strDir, "smtp.passwd"));
			Assert.AreEqual("", asSmtp[0]);
			Assert.AreEqual("", asSmtp[2]);
			StringAssert.DoesNotContain(strPassword, asSmtp[1]);
			string[] asJson = File.ReadAllLines(Path.Combine(strDir, "json.passwd"));
			Assert.AreEqual("", asJson[0]);
			Assert.AreNotEqual("", asJson[2]);

			// Second run reads both back decrypted: the login is accepted again and the lock holds.
			htMail = RunAndCollect(strDir, out r);
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual(3, htMail.Count, r.strOutput);
			CollectionAssert.AreEqual(asSmtp, File.ReadAllLines(Path.Combine(strDir, "smtp.passwd")));

			// A changed properties file no longer matches the locked password file: the run stops.
			File.AppendAllText(strProperties, "ManualSubject=changed\n");
			htMail = RunAndCollect(strDir, out r);
			Assert.AreNotEqual(0, r.iExit, r.strOutput);
			CollectionAssert.AreEqual(new[] { "CALLABEX Debug Failed" }, htMail.Keys);
			StringAssert.Contains("Error: CALLABEXProperties GetPasswd properties file has been tampered with. It does not match json.passwd",
				Body(htMail["CALLABEX Debug Failed"]));
		}
	}
}
