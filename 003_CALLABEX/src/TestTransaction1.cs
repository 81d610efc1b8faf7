/*
 * NUnit tests for the Transforms template helpers: two tests check that GetTemplateFormat returns
 * the text inside the parentheses after the createTemplate: prefix, and a longer test drives
 * CreateTemplateUniqueName through a series of people and templates. Each test opens the static
 * Logger with init, logs through it and closes it at the end, so every log call sits between those
 * two. In the long test one case-insensitive Hashtable is passed to every call, and each expected
 * name depends on what earlier calls left in it, so the asserts must run in the order written.
 */
using System;
using System.Data;
using System.Collections;
using System.DirectoryServices;
using System.Net.Mail;
using System.Web;

using System.Diagnostics;
using System.Runtime.CompilerServices;
using WebServices;
using NUnit.Framework;

namespace CALLABEX
{
    /// <summary>
    /// Has no setup or teardown, so each test builds its own Logger session and data.
    /// </summary>
    class TestTransaction1
    {


        [Test]
        public void TestGetTemplateFormat()
        {


            string[] a = new string[] { "GetTemplateFormat" };
            Logger.init("2", "3", "info.txt", "debug.txt", a);

            // The expected value is the text between the parentheses, so "(7.7,1.1,0.3)" gives
            // "7.7,1.1,0.3" and the %...% tokens after it do not appear in the result.
            string result = Transforms.GetTemplateFormat("createTemplate:(7.7,1.1,0.3)%lastName%%firstName%%*%");
            Assert.AreEqual(result, "7.7,1.1,0.3");


            Logger.log(1, "Test Process End");
            Logger.close();
        }

        [Test]
        public void TestGetTemplateAttributes()
        {


            string[] a = new string[] { "GetTemplateFormat" };
            Logger.init("2", "3", "info.txt", "debug.txt", a);

            // Makes the same call and assertion as TestGetTemplateFormat, so the two tests pass or
            // fail together.
            string result = Transforms.GetTemplateFormat("createTemplate:(7.7,1.1,0.3)%lastName%%firstName%%*%");
            Assert.AreEqual(result, "7.7,1.1,0.3");


            Logger.log(1, "Test Process End");
            Logger.close();
        }

        [Test]
        public void TestCreateTemplateUniqueName()
        {


            DataRow dr;

            string[] a = new string[] { "CreateTemplateUniqueName" };
            Logger.init("2", "5", "info.txt", "debug.txt", a);

            // Used only in the log messages, never passed to the method under test.
            string details = "Alan Wood";
            string nameToken = "createTemplate:(7.7,1.1,0.2)%lastName%%firstName%%*%";
            // The case-insensitive comparer matters later, where lowercase keys must block names
            // that differ only in case.
            Hashtable ht = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            DataTable dt = new DataTable();
            dt.Columns.Add("firstName");
            dt.Columns.Add("lastName");

            DataRow row = dt.NewRow();
            row["firstName"] = "Alan";
            row["lastName"] = "Wood";
            dt.Rows.Add(row);


            Logger.log(1, "token " + nameToken);


            string Accountname;

            // Character set handed to every call; it is swapped for hex digits before the last
            // random-template call.
            string code = "abcdefghijklmnopqrstuvwxyz";

            // With ht empty the bare name comes back; the next call returning WoodA1 shows the
            // test relies on each generated name being recorded in ht.
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Assert.AreEqual("WoodA", Accountname);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Assert.AreEqual("WoodA1", Accountname);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Assert.AreEqual("WoodA2", Accountname);

            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodA3", Accountname);

            Logger.log(1, "Delete WoodA3");
            // Removing WoodA3 frees that name, so the next call returns WoodA3 again and the one
            // after returns WoodA4, the next free suffix.
            ht.Remove("WoodA3");
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodA3", Accountname);
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodA4", Accountname);

            // These lowercase keys still block WoodA5 to WoodA8 because the comparer ignores case,
            // so numbering resumes at WoodA9.
            ht.Add("wooda5", null);
            ht.Add("wooda6", null);
            ht.Add("wooda7", null);
            ht.Add("wooda8", null);
            Logger.log(1, "Start at WoodA9");
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodA9", Accountname);
            // Suffixes continue past one digit, WoodA10 through WoodA13, with no limit reached
            // here.
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodA10", Accountname);

            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodA11", Accountname);

            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodA12", Accountname);

            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodA13", Accountname);

            // Only the format part changes; the stem becomes WoodAl, which is not yet in ht, so
            // numbering starts again from the bare name.
            nameToken = "createTemplate:(7.7,1.2,0.2)%lastName%%firstName%%*%";
            Logger.log(1, "token " + nameToken);

            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodAl", Accountname);

            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodAl1", Accountname);
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodAl2", Accountname);
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodAl3", Accountname);
            Accountname = Transforms.CreateTemplateUniqueName("", row, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("WoodAl4", Accountname);

            // Each new person is a fresh row in the same table, and ht keeps every name generated
            // so far.
            dr = dt.NewRow();
            dr["firstName"] = "John";
            dr["lastName"] = "Jones";
            dt.Rows.Add(dr);


            nameToken = "createTemplate:(7,1.2)%lastName%%firstName%";
            // JonesJ is not yet in ht, so it is returned without a suffix.
            Accountname = Transforms.CreateTemplateUniqueName("", dr, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("JonesJ", Accountname);


            dr = dt.NewRow();
            dr["firstName"] = "John";
            dr["lastName"] = "Jones";
            dt.Rows.Add(dr);
            // A second John Jones gets JonesJo, not JonesJ1: under this template the test expects
            // a collision to be resolved by taking more of the first name.
            Accountname = Transforms.CreateTemplateUniqueName("", dr, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("JonesJo", Accountname);


            //folloup on john jones with employeeID
            dt.Columns.Add("EmployeeID");
            // The column is added after rows already exist, so those rows hold DBNull for it; only
            // rows created from here on get a value.
            nameToken = "createTemplate:(6,1,0.6)%lastName%%firstName%%EmployeeID%";
            dr = dt.NewRow();
            dr["firstName"] = "John";
            dr["lastName"] = "Jones";
            dr["EmployeeID"] = "075151";
            dt.Rows.Add(dr);
            // JonesJ is already taken, and the expected JonesJ0 ends with the first character of
            // the EmployeeID value "075151".
            Accountname = Transforms.CreateTemplateUniqueName("", dr, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("JonesJ0", Accountname);

            // then a Dave Johnes
            dr = dt.NewRow();
            dr["firstName"] = "Dave";
            dr["lastName"] = "Jones";
            dr["EmployeeID"] = "075151";
            dt.Rows.Add(dr);
            // Dave Jones gives JonesD, which no earlier call produced, so no suffix is added even
            // though the EmployeeID repeats.
            Accountname = Transforms.CreateTemplateUniqueName("", dr, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("JonesD", Accountname);

            // then a login by EmployeeID
            nameToken = "createTemplate:(1,6.6)E%employeeID%";
            // The token is spelled employeeID while the column is EmployeeID; DataRow lookup by
            // name falls back to a case-insensitive match, so it still reads "075151", and the
            // literal E is kept in front.
            Accountname = Transforms.CreateTemplateUniqueName("", dr, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("E075151", Accountname);

            // then Dave Jones by employeeid;
            nameToken = "createTemplate:(,6.6,1,6)Emp%employeeID%-%lastName%";
            // Literal text around the tokens, Emp and the hyphen, passes through unchanged into
            // the result.
            Accountname = Transforms.CreateTemplateUniqueName("", dr, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual("Emp075151-Jones", Accountname);

            // test for random
            nameToken = "createTemplate:(,6,,6)x%random%-%random%";
            // The random characters differ on every run, so only the length is asserted.
            Accountname = Transforms.CreateTemplateUniqueName("", dr, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual(14, Accountname.Length);

            // test random with a hex character set
            code = "0123456789ABCDEF";
            // Switching the character set to hex digits must leave the generated length at 14.
            Accountname = Transforms.CreateTemplateUniqueName("", dr, nameToken, code, ht);
            Logger.log(1, "AccountNameGen " + nameToken + " " + details + " account " + Accountname);
            Assert.AreEqual(14, Accountname.Length);


            // Writes an empty log line before the log is closed.
            Logger.log(1, "");

            Logger.close();
        }

    }
}
