using System.IO;
using System.Linq;
using System.Xml.Linq;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// The SForce target of identitySync and the Sforce source of IdentityReport, run against the
	/// Salesforce stand-in (stubs/WebServices), whose store is sforce.xml in the scratch folder.
	/// </summary>
	[TestFixture]
	public class TestSforce
	{
		static XElement User(XDocument doc, string strUsername)
		{
			return doc.Root.Elements("User").FirstOrDefault(u => (string)u.Element("Username") == strUsername);
		}

		static string Frozen(XDocument doc, string strUsername)
		{
			string strId = (string)User(doc, strUsername).Element("Id");
			return (string)doc.Root.Elements("UserLogin").Single(l => (string)l.Element("UserId") == strId).Element("IsFrozen");
		}

		[Test]
		public void TestSyncDoUndo()
		{
			string strDir = Programs.Scratch("examples/sforce");
			string strStore = Path.Combine(strDir, "sforce.xml");

			Programs.Result r = Programs.Run("identitySync", strDir, Path.Combine(strDir, "sforce.properties"), "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			XDocument doc = XDocument.Load(strStore);
			XElement xBob = User(doc, "bob.baker@callabex.example");
			Assert.IsNotNull(xBob, r.strOutput);
			Assert.AreEqual("1002", (string)xBob.Element("EmployeeNumber"));
			Assert.AreEqual("Bob Baker", (string)xBob.Element("Name"));
			Assert.AreEqual("005000000000002", (string)xBob.Element("ManagerId"));
			Assert.AreEqual("false", Frozen(doc, "bob.baker@callabex.example"));
			Assert.AreEqual("Support", (string)User(doc, "cid.cole@callabex.example").Element("Department"));
			Assert.IsNull(User(doc, "dee.dunn@callabex.example").Element("Department"));
			Assert.AreEqual("true", Frozen(doc, "dee.dunn@callabex.example"));

			// Undo restores the "from" values; a create cannot be undone, so Bob stays.
			r = Programs.Run("identitySync", strDir, Path.Combine(strDir, "sforce.properties"), "undo");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			doc = XDocument.Load(strStore);
			Assert.IsNotNull(User(doc, "bob.baker@callabex.example"));
			Assert.AreEqual("Sales", (string)User(doc, "cid.cole@callabex.example").Element("Department"));
			Assert.AreEqual("Sales", (string)User(doc, "dee.dunn@callabex.example").Element("Department"));
			Assert.AreEqual("false", Frozen(doc, "dee.dunn@callabex.example"));
		}

		[Test]
		public void TestReport()
		{
			string strDir = Programs.Scratch("examples/sforce");
			Programs.Result r = Programs.Run("IdentityReport", strDir, Path.Combine(strDir, "sforce.properties"));
			Assert.AreEqual(0, r.iExit, r.strOutput);
			string[] arrLines = File.ReadAllLines(Path.Combine(strDir, "report.csv"));
			// Four users over pages of two; ManagerId comes back as the manager's name.
			Assert.AreEqual(4, arrLines.Count(s => s.EndsWith(",Salesforce")), string.Join("\n", arrLines));
			CollectionAssert.Contains(arrLines, "1003,Cid Cole,cid.cole@callabex.example,Sales,Ann Archer,Y,Salesforce");
		}

		[Test]
		public void TestSyncBadPassword()
		{
			string strDir = Programs.Scratch("examples/sforce");
			File.WriteAllText(Path.Combine(strDir, "sforce.passwd"), "wrong\n");
			Programs.Result r = Programs.Run("identitySync", strDir, Path.Combine(strDir, "sforce.properties"), "do");
			Assert.AreNotEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Error: Sforce Extract", r.strOutput);
			Assert.IsNull(User(XDocument.Load(Path.Combine(strDir, "sforce.xml")), "bob.baker@callabex.example"));
		}
	}
}
