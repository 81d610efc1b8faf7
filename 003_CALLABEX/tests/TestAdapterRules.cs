using System;
using System.Collections;
using System.Data;
using System.IO;
using System.Linq;
using System.Reflection;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// The Adapters rules the jobs rest on that TestAdapters1 leaves open.
	/// </summary>
	[TestFixture, NonParallelizable]
	public class TestAdapterRules
	{
		string strDir;

		[SetUp]
		public void SetUp()
		{
			strDir = Programs.Scratch("rules");
			Logger.init("2", "3", Path.Combine(strDir, "info.txt"), Path.Combine(strDir, "debug.txt"), new string[] { "TestAdapterRules" });
			Transaction.delimList[0] = ":";
		}

		[TearDown]
		public void TearDown()
		{
			Logger.close();
			// the properties table is process-wide: leave it empty for the next reader
			((Hashtable)typeof(CALLABEXProperties).GetField("htProperties", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null)).Clear();
		}

		[Test]
		public void TestPropertyLoad()
		{
			string strFile = Path.Combine(strDir, "rules.properties");
			File.WriteAllText(Path.Combine(strDir, "pw.txt"), "secret\n");
			File.WriteAllText(strFile, "CSVResource1=a.csv\nCSVSchema1=a.schema\nCSVLoadMode1=CUD\nCSVPasswd1=" + Path.Combine(strDir, "pw.txt") +
				"\nMaximumCreates=5\nCSVMaximumUpdates1=7\nCSVRoleDeleteDelay1=3\nCSVDeletedGroup1=gone\n" +
				"CSVResource2=b.csv\nCSVName2=Second\nCSVExtractMode2=add\n");
			CALLABEXProperties.PropertyReset(strFile);
			CollectionAssert.AreEqual(new string[] { "CSV" }, Adapters.PropertyAdapter(strFile));

			CSV csv = new CSV();
			AdapterPropertyValues apv = csv.PropertyLoad(strFile, "CSV", csv.PropertyInit(), 1);
			Assert.AreEqual("a.csv", apv.stResource);
			Assert.AreEqual("a.csv", apv.stName);
			Assert.AreEqual("CSV", apv.stAdapter);
			Assert.AreEqual("CUD", apv.stLoadMode);
			Assert.AreEqual("secret", apv.stPasswd);
			Assert.AreEqual("5", apv.stMaxCreate);
			Assert.AreEqual("7", apv.stMaxUpdate);
			Assert.AreEqual("10000", apv.stMaxDelete);
			Assert.AreEqual("3", apv.stRoleDelay);
			Assert.AreEqual("gone", apv.stDeleted);
			Assert.AreEqual(",", apv.stDelim);
			Assert.AreEqual("1", apv.stMaxMatch);

			// the next system starts from the values of the one before; Resource does not carry over
			apv = csv.PropertyLoad(strFile, "CSV", apv, 2);
			Assert.AreEqual("b.csv", apv.stResource);
			Assert.AreEqual("Second", apv.stName);
			Assert.AreEqual("a.schema", apv.stSchema);
			Assert.AreEqual("CUD", apv.stLoadMode);
			Assert.AreEqual("add", apv.stExtractMode);
			// system 1 defaulted to single, so the add chain starts at system 2
			Assert.IsTrue(CALLABEXProperties.PropertyLastAdd("CSV", 1));
			Assert.IsTrue(CALLABEXProperties.PropertyLastAdd("CSV", 2));

			apv = csv.PropertyLoad(strFile, "CSV", apv, 3);
			Assert.AreEqual("", apv.stResource);
		}

		[Test]
		public void TestExtractFilter()
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("department");
			DataRow drSales = dt.Rows.Add("Sales");
			DataRow drIT = dt.Rows.Add("IT");
			AdapterPropertyValues apv = Adapters.PropertyInit(new AdapterPropertyValues());
			Assert.IsTrue(Adapters.ExtractFilter(apv, drIT));
			apv.stFilterAttribute = "department";
			apv.stFilterValue = "sales:HR";
			Assert.IsTrue(Adapters.ExtractFilter(apv, drSales));
			Assert.IsFalse(Adapters.ExtractFilter(apv, drIT));
			apv.stFilterValue = "!sales:HR";
			Assert.IsFalse(Adapters.ExtractFilter(apv, drSales));
			Assert.IsTrue(Adapters.ExtractFilter(apv, drIT));
			apv.stFilterAttribute = "city";
			Assert.IsTrue(Adapters.ExtractFilter(apv, drIT));
		}

		[Test]
		public void TestCheckColumn()
		{
			AdapterPropertyValues apv = Adapters.PropertyInit(new AdapterPropertyValues());
			apv.stSchema = Path.Combine(strDir, "rules.schema");
			File.WriteAllText(apv.stSchema, "Name,displayName;displayname\nLogin,accountName\n");
			string[] arrAttributes = { "displayName", "title" };
			Assert.IsTrue(Adapters.CheckColumn(apv, ref arrAttributes, true));
			CollectionAssert.AreEqual(new string[] { "displayName", "title" }, arrAttributes);
			// an empty list takes the schema's metaverse names
			arrAttributes = new string[] { "" };
			Assert.IsTrue(Adapters.CheckColumn(apv, ref arrAttributes, true));
			CollectionAssert.AreEquivalent(new string[] { "accountName", "displayName", "resource" }, arrAttributes);
			// a map that cannot be read is reported to the next caller
			File.WriteAllText(apv.stSchema, "Login,accountName\n");
			Assert.IsFalse(Adapters.CheckColumn(apv, ref arrAttributes, true));
		}

		[Test]
		public void TestUpdatePersonGroups()
		{
			DataTable dtPersons = new DataTable();
			dtPersons.Columns.Add("accountName");
			dtPersons.Rows.Add("jdoe");
			dtPersons.Rows.Add("alee");
			DataTable dtRoles = new DataTable();
			dtRoles.Columns.Add("accountName");
			dtRoles.Columns.Add("role");
			dtRoles.Rows.Add("jdoe", "sales:admins");
			dtRoles.Rows.Add("jdoe", "hr");
			dtRoles.Rows.Add("bgray", "sales");
			Adapters.UpdatePersonGroups(ref dtPersons, dtRoles, "accountName", "", "role");
			Assert.AreEqual("admins:hr:sales", dtPersons.Rows[0]["role"]);
			Assert.AreEqual("", dtPersons.Rows[1]["role"].ToString());
			// only the role groups listed are taken, merged with what the person has
			dtPersons.Rows[0]["role"] = "finance";
			Adapters.UpdatePersonGroups(ref dtPersons, dtRoles, "accountName", "sales:hr", "role");
			Assert.AreEqual("finance:hr:sales", dtPersons.Rows[0]["role"]);
		}

		[Test]
		public void TestGetManagedGroups()
		{
			DataTable dt = new DataTable();
			dt.Columns.Add("memberOf");
			dt.Rows.Add("sales:admins");
			dt.Rows.Add("admins:hr");
			AdapterPropertyValues apv = Adapters.PropertyInit(new AdapterPropertyValues());
			apv.stRoleGroups = "finance";
			Hashtable ht = Adapters.GetManagedGroups(dt, apv, ":");
			CollectionAssert.AreEquivalent(new string[] { "sales", "admins", "hr", "finance" }, ht.Keys);
			Assert.AreEqual("loose", ht["ADMINS"]);
			apv.stRoleMode = "strict";
			Assert.AreEqual("strict", Adapters.GetManagedGroups(dt, apv, ":")["hr"]);
		}

		[Test]
		public void TestRunProcess()
		{
			Assert.AreEqual("one two three", Adapters.RunProcess("echo", "one two three"));
		}

		/// <summary>
		/// A keyword takes the value of its own pair, not of an earlier pair whose name ends with it, and
		/// the log copy of a %table% keeps the password masked in mode 1, where the mail carries it.
		/// </summary>
		[Test]
		public void TestCreateMessage()
		{
			Transaction.delim1[0] = "|";
			Transaction.delim2[0] = ";";
			File.WriteAllText(Path.Combine(strDir, "new.txt"), "%mail%\n%table%\n");
			CALLABEXMessage oMess = new CALLABEXMessage { intMailMode = 1, strMessagePrefix = "Email:", strLogPrefix = "Log:",
				strMessageSubject = "For %mail%", strMessageTemplate = Path.Combine(strDir, "new.txt"), strDefaultRecipients = "" };
			ArrayList alMessage = oMess.CreateMessage("1|Web;ann|Create|homemail=ann@home.example;mail=ann@work.example;passwd=Secret-9", "", "");
			Assert.AreEqual("Email:For ann@work.example", alMessage[0]);
			Assert.AreEqual("Email:ann@work.example", alMessage[1]);
			CollectionAssert.Contains(alMessage, "Email:    passwd:\t\tSecret-9");
			CollectionAssert.Contains(alMessage, "Log:    passwd:\t\t********");
			StringAssert.DoesNotContain("Secret-9", string.Join("\n", alMessage.ToArray().Where(o => o.ToString().StartsWith("Log:"))));
		}
	}
}
