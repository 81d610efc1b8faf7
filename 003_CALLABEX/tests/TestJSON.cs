using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;
using NUnit.Framework;

namespace CALLABEX
{
	/// <summary>
	/// The JSONIdentity source (file://) and the JSON target of identitySync; the target runs against
	/// the REST stand-in (stubs/rest, started by tests/servers/rest.sh), whose users are in
	/// CALLABEX_REST_STORE.
	/// </summary>
	[TestFixture]
	public class TestJSON
	{
		static string Store()
		{
			return File.ReadAllText(Environment.GetEnvironmentVariable("CALLABEX_REST_STORE"));
		}

		static Dictionary<string, object> User(string strField, string strValue)
		{
			var alUsers = new JavaScriptSerializer().Deserialize<List<Dictionary<string, object>>>(Store());
			return alUsers.LastOrDefault(u => u.ContainsKey(strField) && u[strField].ToString() == strValue);
		}

		static string[] Actions(string strDir)
		{
			return File.ReadAllLines(Path.Combine(strDir, "ActionFile.txt")).Select(s => s.Substring(s.IndexOf('|') + 1)).ToArray();
		}

		[Test]
		public void TestAnalyzeFileSource()
		{
			string strDir = Programs.Scratch("examples/json");
			Programs.Result r = Programs.Run("identitySync", strDir, "sync.properties", "analyze");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			// name.first/name.last come from the nested name member of each record.
			CollectionAssert.AreEqual(new[] {
				"AppAccounts;john.smith@mail.example|Update|lastName=Smith;displayName=John Smith|lastName=Smyth;displayName=John Smyth",
				"AppAccounts;ann.lee@mail.example|Create|lastName=Lee;employeeID=1003;active=Y;displayName=Ann Lee;accountName=ann.lee@mail.example",
				"AppAccounts;bob.gray@mail.example|Update|active=Y|active=N" },
				Actions(strDir).Take(3).ToArray());
		}

		[Test]
		public void TestSyncDo()
		{
			string strDir = Programs.Scratch("json");
			Programs.Result r = Programs.Run("identitySync", strDir, "rest.properties", "do");
			Assert.AreEqual(0, r.iExit, r.strOutput);
			string[] arrActions = Actions(strDir);
			Assert.AreEqual("UserService;john.smith@mail.example|Update|lastName=Smith;displayName=John Smith|lastName=Smyth;displayName=Smyth, John \"Jack\"", arrActions[0]);
			StringAssert.StartsWith("UserService;ann.lee@mail.example|Create|", arrActions[1]);
			// Load posts each action's own values to JSONResource1 under users.schema's member names;
			// a create also carries the password made from its passwdTemplate (CvcnCvcc).
			Dictionary<string, object> dUpdated = User("LoginId", "john.smith@mail.example");
			Assert.AreEqual("Smyth", dUpdated["LastName"], Store());
			Assert.AreEqual("Smyth, John \"Jack\"", dUpdated["DisplayName"]);
			Dictionary<string, object> dCreated = User("LoginId", "ann.lee@mail.example");
			Assert.IsNotNull(dCreated, Store());
			CollectionAssert.AreEqual(new[] { "1003", "Ann Lee", "Ann", "Lee", "Y" },
				new[] { "EmpId", "DisplayName", "FirstName", "LastName", "Active" }.Select(s => dCreated[s]));
			StringAssert.IsMatch("^[A-Z][a-z][a-z][0-9][A-Z][a-z][a-z][a-z]$", dCreated["password"].ToString());
			StringAssert.DoesNotContain("Error", File.ReadAllText(Path.Combine(strDir, "Debug.txt")));
		}

		[Test]
		public void TestSyncWrongSecret()
		{
			string strDir = Programs.Scratch("json");
			File.WriteAllText(Path.Combine(strDir, "rest.passwd"), "wrong\n");
			string strStore = Store();
			Programs.Result r = Programs.Run("identitySync", strDir, "rest.properties", "do");
			Assert.AreNotEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Error: JSON Extract webclient The remote server returned an error: (401) Unauthorized.", r.strOutput);
			Assert.AreEqual(strStore, Store());
		}

		[Test]
		public void TestHttpRefused()
		{
			string strDir = Programs.Scratch("json");
			string strFile = Path.Combine(strDir, "rest.properties");
			File.WriteAllText(strFile, File.ReadAllText(strFile).Replace("JSONResource1=https://", "JSONResource1=http://"));
			Programs.Result r = Programs.Run("identitySync", strDir, "rest.properties", "do");
			Assert.AreNotEqual(0, r.iExit, r.strOutput);
			StringAssert.Contains("Error: JSON Extract unknown resource type http://127.0.0.1:8443/users", r.strOutput);
		}
	}
}
