using System.IO;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// The file adapters (TextFile, ImageFile, Template) through identitySync and IdentityReport, on
	/// the examples/files properties files.
	/// </summary>
	[TestFixture, NonParallelizable]
	public class TestFiles
	{
		static string[] Sync(string strDir, string strProperties)
		{
			Programs.Result r = Programs.Run("identitySync", strDir, Path.Combine(strDir, strProperties));
			Assert.AreEqual(0, r.iExit, r.strOutput);
			return File.ReadAllLines(Path.Combine(strDir, "ActionFile.txt"));
		}

		static void AssertTextFileActions(string[] arLines)
		{
			Assert.AreEqual(4, arLines.Length);
			StringAssert.EndsWith("|AppAccounts;jdoe|Update|mail=jane.old@example.com|mail=jane.doe@example.com", arLines[0]);
			StringAssert.EndsWith("|AppAccounts;jsmith|Update|active=Y|active=N", arLines[1]);
			StringAssert.EndsWith("|AppAccounts;alee|Create|employeeID=1003;active=Y;displayName=Ann Lee;mail=ann.lee@example.com;accountName=alee", arLines[2]);
		}

		[Test]
		public void TestTextFileSync()
		{
			AssertTextFileActions(Sync(Programs.Scratch("examples/files"), "textfile.properties"));
		}

		/// <summary>
		/// With a RecordSeparator the separator line ends a record, and blank lines end none.
		/// </summary>
		[Test]
		public void TestTextFileRecordSeparator()
		{
			string strDir = Programs.Scratch("examples/files");
			string strFile = Path.Combine(strDir, "hr.txt");
			File.WriteAllText(strFile, File.ReadAllText(strFile).Replace("\n\n", "\n%\n\n"));
			File.AppendAllText(Path.Combine(strDir, "textfile.properties"), "TextFileRecordSeparator1=%\n");
			AssertTextFileActions(Sync(strDir, "textfile.properties"));
			StringAssert.Contains("Extracted 3 Identities", File.ReadAllText(Path.Combine(strDir, "Info.txt")));
		}

		[Test]
		public void TestImageFileSync()
		{
			string[] arLines = Sync(Programs.Scratch("examples/files"), "images.properties");
			Assert.AreEqual(2, arLines.Length);
			StringAssert.EndsWith("|badges;jsmith|Update|height=4;width=4|height=8;width=8", arLines[0]);
		}

		[Test]
		public void TestTemplateManual()
		{
			string strDir = Programs.Scratch("examples/files");
			string[] arLines = Sync(strDir, "template.properties");
			Assert.AreEqual(4, arLines.Length);
			StringAssert.EndsWith("|Directory;uid0|Update|mail=mail0@old.example.com|mail=mail0@example.com", arLines[0]);
			StringAssert.EndsWith("|Directory;uid2|Create|accountName=uid2;active=Y;displayName=cn2;mail=mail2@example.com;passwdTemplate=CvcnCvcc", arLines[2]);
			string strDo = File.ReadAllText(Path.Combine(strDir, "manualDo.ldif"));
			StringAssert.StartsWith("dn: uid0\nchangetype: modify\nreplace: mail\nmail: mail0@example.com\n-\n\n\ndn: uid1\n", strDo);
			StringAssert.Contains("\ndn: uid2\nchangetype: add\nuid: uid2\nstatus: Y\ncn: cn2\nmail: mail2@example.com\n\ndn: uid2\nchangetype: modify\nreplace: userPassword\nuserPassword: ", strDo);
			Assert.AreEqual("dn: uid0\nchangetype: modify\nreplace: mail\nmail: mail0@old.example.com\n-\n\n\n" +
				"dn: uid1\nchangetype: modify\nreplace: mail\nmail: mail1@old.example.com\n-\n\n\n" +
				"dn: uid2\nchangetype: delete\n\n", File.ReadAllText(Path.Combine(strDir, "manualUndo.ldif")));
		}

		/// <summary>
		/// The Template adapter makes no records without a join attribute in its schema.
		/// </summary>
		[Test]
		public void TestTemplateNoJoin()
		{
			string strDir = Programs.Scratch("examples/files");
			File.WriteAllText(Path.Combine(strDir, "people.schema"), File.ReadAllText(Path.Combine(strDir, "people.schema")).Replace(";join", ""));
			Programs.Result r = Programs.Run("identitySync", strDir, Path.Combine(strDir, "template.properties"));
			Assert.AreNotEqual(0, r.iExit);
			StringAssert.Contains("Error: Template Schema people.schema has no join property", File.ReadAllText(Path.Combine(strDir, "Info.txt")));
			Assert.IsFalse(File.Exists(Path.Combine(strDir, "manualDo.ldif")));
		}

		[Test]
		public void TestReport()
		{
			string strDir = Programs.Scratch("examples/files");
			Programs.Result r = Programs.Run("IdentityReport", strDir, Path.Combine(strDir, "report.properties"));
			Assert.AreEqual(0, r.iExit, r.strOutput);
			Assert.AreEqual(new string[] { "accountName,displayName,mail,width,resource",
				"alee,Ann Lee,ann.lee@example.com,,HR", "alee,Ann Lee,,8,photos",
				"jdoe,Jane Doe,jane.doe@example.com,,HR", "jdoe,Jane Doe,,8,photos",
				"jsmith,John Smith,john.smith@example.com,,HR", "jsmith,John Smith,,8,photos",
				"uid0,cn0,mail0@old.example.com,,Directory", "uid1,cn1,mail1@old.example.com,,Directory" },
				File.ReadAllLines(Path.Combine(strDir, "report.csv")));
		}
	}
}
