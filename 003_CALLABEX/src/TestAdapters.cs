/*
 * Runs NUnit tests over helper routines of Adapters, plus CALLABEXProperties, Transforms.SortList
 * and Schema.ReadSchema, each checking exact results for small hand-built inputs. Every test calls
 * Logger.init first and Logger.close last, so the logger is opened and closed once per test. Some
 * tests also change process-wide state: Transaction.delimList[0] is assigned before the dedupe,
 * sort and schema calls. The file-based tests step into the UnitTest subdirectory so that relative
 * names such as passwd.txt resolve there, then step back with "..". Because this state is shared,
 * the fixture and most tests carry NonParallelizable.
 */
using System;
using System.Diagnostics;
using System.Management.Automation;
using System.Collections;
using System.Data;
using System.DirectoryServices;
using System.IO;
using System.Threading;
using System.Web.Services.Protocols;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.ServiceProcess;
using System.Management;

using NUnit.Framework;
using MySql.Data.MySqlClient;
using Oracle.ManagedDataAccess.Client;
using System.Web.Script.Serialization;

// ================================================================================
// TestAdapters
//

namespace CALLABEX
{
    /// <summary>
    /// NonParallelizable on the fixture keeps NUnit from running it alongside other tests. That
    /// matters because the static Logger, Transaction.delimList and the current directory would
    /// otherwise be shared between tests running at the same time.
    /// </summary>
    [TestFixture]
    [NonParallelizable]
    class TestAdapters1
    {

        // ================================================================================
        // TestDedupeTable
        //

        [NonParallelizable]
        [Test] public void TestDedupeTable()

        {
            string[] logKeys = { "TestDedupeTable" };

            // Each test passes its own one-element key array. Logger.init and the matching
            // Logger.close at the end bracket all logging done by the test.
            Logger.init("2", "5", "info.txt", "debug.txt", logKeys);

            // Transaction.delimList is static, so this assignment stays in place for later tests
            // until one of them overwrites it. TestSortRecord sets it to "," and TestReadSchema
            // sets it back to ":".
            Transaction.delimList[0] = ":";

            // The three columns are created once. Later the table is emptied with Clear, which
            // removes rows but keeps these columns for the next two cases.
            DataTable table = new DataTable();

            table.Columns.Add("firstName");
            table.Columns.Add("lastName");
            table.Columns.Add("memberOf");

            DataRow theRow;
            theRow = table.NewRow();
            theRow["firstName"] = "John";
            theRow["lastName"] = "Smith";
            // The two rows share the key value Smith but carry different ':'-separated memberOf
            // lists. They are expected to collapse into one row whose list is the merge of both.
            theRow["memberOf"] = "event1:event2";
            table.Rows.Add(theRow);

            theRow = table.NewRow();
            theRow["firstName"] = "John";
            theRow["lastName"] = "Smith";
            theRow["memberOf"] = "event0:event3:event4";
            table.Rows.Add(theRow);

            int numdups = 0;

            // The table is passed by ref and rewritten in place. The return value is the number of
            // duplicate rows folded away. Here two rows go in and one remains, so 1 is expected.
            numdups = Adapters.DedupeTable(ref table, ":", "lastName");

            Logger.log(1, "DedupTable no entries " + table.Rows.Count);
            
            Logger.log(1, "");
            Assert.AreEqual(1, numdups);

            DataRow[] oRows = table.Select("lastName = 'Smith'");
            
            Assert.AreEqual(1, oRows.Length);
            // The merged list is the union of both inputs, sorted: event1:event2 plus
            // event0:event3:event4 gives event0 through event4 in order.
            Assert.AreEqual("event0:event1:event2:event3:event4", oRows[0]["memberOf"]);
            
            // The second case uses a multi-character separator, which shows the delimiter argument
            // is treated as a whole string rather than a single character.
            table.Clear();

            theRow = table.NewRow();
            theRow["firstName"] = "John";
            theRow["lastName"] = "Smith";
            theRow["memberOf"] = "a<list>f";
            table.Rows.Add(theRow);

            theRow = table.NewRow();
            theRow["firstName"] = "John";
            theRow["lastName"] = "Smith";
            // This second list is deliberately unsorted (d, e, c, b), so the expected result also
            // checks that merged values are ordered.
            theRow["memberOf"] = "d<list>e<list>c<list>b";
            table.Rows.Add(theRow);

            numdups = Adapters.DedupeTable(ref table, "<list>", "lastName");

            Logger.log(1, "");
            Assert.AreEqual(1, numdups);
            oRows = table.Select("lastName = 'Smith'");
            Assert.AreEqual(1, oRows.Length);
            // a,f merged with d,e,c,b gives the six letters a through f joined by "<list>".
            Assert.AreEqual("a<list>b<list>c<list>d<list>e<list>f", oRows[0]["memberOf"]);

            table.Clear();

            theRow = table.NewRow();
            theRow["firstName"] = "John";
            theRow["lastName"] = "Smith";
            theRow["memberOf"] = "a<list>b<list>f";
            table.Rows.Add(theRow);

            theRow = table.NewRow();
            theRow["firstName"] = "John";
            theRow["lastName"] = "Smith";
            // Both rows contain "b", so this case checks that a value present in both lists
            // appears only once after the merge.
            theRow["memberOf"] = "d<list>e<list>c<list>b";
            table.Rows.Add(theRow);

            numdups = Adapters.DedupeTable(ref table, "<list>", "lastName");

            Logger.log(1, "");
            Assert.AreEqual(1, numdups);
            oRows = table.Select("lastName = 'Smith'");
            Assert.AreEqual(1, oRows.Length);
            // The result is the same as the previous case even though b came in twice, confirming
            // that duplicates inside the merged list are dropped.
            Assert.AreEqual("a<list>b<list>c<list>d<list>e<list>f", oRows[0]["memberOf"]);
            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestExtractAttributeFilter
        //

        [Test] public void TestExtractAttributeFilter()

        {
            string[] logKeys = { "ExtractAttributeFilter" };

            Logger.init("2", "5", "info.txt", "debug.txt", logKeys);

            // Only the three filter fields set below are used by ExtractAttributeFilter in this
            // test. The same object is reused, and stFilterValue is changed between cases.
            AdapterPropertyValues apv = new AdapterPropertyValues();

            // The attribute name passed to each call is also "uid", matching this field.
            apv.stFilterAttribute = "uid";
            // The range is written with spaces around the dash here. The next case drops them, and
            // both forms are expected to accept 1000.
            apv.stFilterValue = "1000 - 2000";
            apv.stFilterValueDelim = ":";

            string t;
            bool status;

            t = "1000";
            // Each line calls the filter with the current value in t, logs the outcome, and
            // asserts the expected verdict.
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(true, status);
            apv.stFilterValue = "1000-2000";
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(true, status);
            t = "2000";
            // Both ends of the range are inclusive: 1000 and 2000 pass.
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(true, status);
            t = "2001";
            // 2001 lies just above the upper bound and 999 just below the lower one, so both are
            // rejected.
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(false, status);
            t = "999";
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(false, status);

            // A leading "!" inverts the match. 250 lies outside 1-249, so it passes.
            apv.stFilterValue = "!1-249";
            t = "250";
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(true, status);
            // With a single bare number as the filter, the test expects 250 to pass against 249.
            apv.stFilterValue = "249";
            t = "250";
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(true, status);


            // stFilterValueDelim is ":", so this filter holds two alternatives, ou=EDN and ou=lon.
            // A value passes if it contains either.
            apv.stFilterValue = "ou=EDN:ou=lon";
            t = "CN=jsmith,OU=EDN,DC=example,DC=com";
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(true, status);
            t = "CN=jsmith,OU=edn,DC=example,DC=com";
            // OU=edn passes against ou=EDN, so the comparison is expected to ignore case.
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(true, status);
            t = "CN=jsmith,OU=lon,DC=example,DC=com";
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(true, status);
            t = "CN=jsmith,OU=notlon,DC=example,DC=com";
            // OU=notlon is expected to fail even though it ends in "lon".
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(false, status);
            t = "CN=jsmith,OUZZ=notlon,DC=example,DC=com";
            // OUZZ=notlon is expected to fail as well.
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(false, status);

            // A negated list passes only when the value matches none of the alternatives. OU=lon
            // is neither GLA nor MAN, so it is accepted.
            apv.stFilterValue = "!ou=GLA:ou=MAN";
            t = "CN=jsmith,OU=lon,DC=example,DC=com";
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(true, status);

            apv.stFilterValue = "!ou=GLA:ou=MAN";
            t = "CN=jsmith,OU=GLA,DC=example,DC=com";
            // OU=GLA and, next, OU=MAN each match one alternative of the negated list, so both are
            // rejected.
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(false, status);

            apv.stFilterValue = "!ou=GLA:ou=MAN";
            t = "CN=jsmith,OU=MAN,DC=example,DC=com";
            status = Adapters.ExtractAttributeFilter(apv, "uid", t); Logger.log(1, "ExtractAttributeFileter " + t + " = " + status.ToString()); Assert.AreEqual(false, status);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestGetDNContainer
        //

        [Test] [NonParallelizable] public void TestGetDNContainer()

        {
            string[] logKeys = { "GetDNContainer" };

            Logger.init("2", "3", "info.txt", "debug.txt", logKeys);

            // GetDNContainer drops the leading relative name and returns the rest. Here "CN=mary
            // major," is removed and the OU/DC chain is kept.
            string dn = "CN=mary major,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";
            string rdn = Adapters.GetDNContainer(dn);
            Logger.log(1, "GetDNContainer " + rdn);
            Assert.AreEqual("OU=LON,OU=accounts,DC=corp,DC=example,DC=com", rdn);

            // The C# literal holds a backslash before the comma inside the CN value. The expected
            // result shows that this escaped comma is not treated as a component separator.
            dn = "CN=major\\, mary,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";
            rdn = Adapters.GetDNContainer(dn);
            Logger.log(1, "GetDNContainer " + rdn);
            Assert.AreEqual("OU=LON,OU=accounts,DC=corp,DC=example,DC=com", rdn);

            // A DN with a single component has no container, so the result is the empty string
            // rather than null.
            dn = "uid=2044";
            rdn = Adapters.GetDNContainer(dn);
            Logger.log(1, "GetDNContainer " + rdn);
            Assert.AreEqual("", rdn);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestGetRDN
        //

        [Test] [NonParallelizable] public void TestGetRDN()

        {
            string[] logKeys = { "GetRDN" };

            Logger.init("2", "3", "info.txt", "debug.txt", logKeys);

            // GetRDN is the counterpart of GetDNContainer: it returns only the first component,
            // here "CN=mary major".
            string dn = "CN=mary major,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";
            string rdn = Adapters.GetRDN(dn);
            Logger.log(1, "GetRDN " + rdn);
            Assert.AreEqual("CN=mary major", rdn);

            // The escaped comma stays part of the first component, so "CN=major\, mary" comes back
            // intact.
            dn = "CN=major\\, mary,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";
            rdn = Adapters.GetRDN(dn);
            Logger.log(1, "GetRDN " + rdn);
            Assert.AreEqual("CN=major\\, mary", rdn);

            dn = "uid=2044,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";
            rdn = Adapters.GetRDN(dn);
            Logger.log(1, "GetRDN " + rdn);
            Assert.AreEqual("uid=2044", rdn);

            // With a single component, GetRDN returns the whole input unchanged.
            dn = "uid=2044";
            rdn = Adapters.GetRDN(dn);
            Logger.log(1, "GetRDN " + rdn);
            Assert.AreEqual("uid=2044", rdn);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestIsNumeric
        //

        [Test] [NonParallelizable] public void TestIsNumeric()

        {
            string[] logKeys = { "TestIsNumeric" };

            Logger.init("2", "3", "info.txt", "debug.txt", logKeys);

            string testString = "122";

            // A string of digits is expected to be numeric.
            bool status = Adapters.IsNumeric(testString);

            Logger.log(1, "Test IsNumeric " + testString + " return = " + status.ToString());

            Assert.AreEqual(true, status);

            testString = "abcdefghij";

            status = Adapters.IsNumeric(testString);

            Logger.log(1, "Test IsNumeric " + testString + " return = " + status.ToString());

            // An all-letter string is expected to be rejected.
            Assert.AreEqual(false, status);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestMakeQuotedString
        //

        [Test] [NonParallelizable] public void TestMakeQuotedString()

        {
            string[] logKeys = { "MakeQuotedString" };

            Logger.init("2", "3", "info.txt", "debug.txt", logKeys);

            string testString = "noquotes";

            // When the text does not contain the given character, the test expects it back
            // unchanged, with no quotes added.
            string qs = Adapters.MakeQuotedString(testString, "'");

            Logger.log(1, "Test QuotedString " + testString + " return = " + qs);

            Assert.AreEqual("noquotes", qs);

            testString = "O'Brian";

            qs = Adapters.MakeQuotedString(testString, "'");

            Logger.log(1, "Test QuotedString " + testString + " return = " + qs);

            // The verbatim literal is O'Brian wrapped in double quotes. A string containing the
            // single quote is expected to be enclosed in double quotes, and the quote itself is
            // left in place.
            Assert.AreEqual(@"""O'Brian""", qs);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestPasswd
        //

        [Test] [NonParallelizable] public void TestPasswd()

        {
            string[] logKeys = { "TestAccountName" };

            Logger.init("2", "3", "info.txt", "debug.txt", logKeys);

            string currentDir;

            currentDir = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + currentDir);

            // SetCurrentDirectory changes the directory for the whole process. The relative file
            // name passed below therefore resolves inside UnitTest.
            Directory.SetCurrentDirectory("UnitTest");

            currentDir = Directory.GetCurrentDirectory();

            Logger.log(1, "Current Directory is " + currentDir);

            // GetPasswd is expected to return the password stored in passwd.txt in the UnitTest
            // directory.
            string status = CALLABEXProperties.GetPasswd("passwd.txt");

            Logger.log(1, "Test getPasswd from file passwd.txt return = " + status);

            Assert.AreEqual("passw0rd", status);

            // Moves back to the parent directory so that later tests start from where this one
            // began.
            Directory.SetCurrentDirectory("..");

            currentDir = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + currentDir);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestPasswdGen
        //

        [Test] [NonParallelizable] public void TestPasswdGen()

        {
            string[] logKeys = { "TestPasswdGen" };

            Logger.init("2", "3", "info.txt", "debug.txt", logKeys);

            // The rule string is not interpreted here. The tests only check that each generated
            // password has the same length as its rule.
            string ruleString = "CvcnCvcn";

            string newpw = Adapters.PasswdGen(ruleString);
            
            Logger.log(1, "Test passwdgen " + ruleString + "->" + newpw);

            Assert.AreEqual(ruleString.Length, newpw.Length); 

            // Pauses 50 ms between the two calls whose outputs are then required to differ.
            Thread.Sleep(50);

            string newpw1 = Adapters.PasswdGen(ruleString);

            Logger.log(1, "Test passwdgen " + ruleString + "->" + newpw1);

            // Two passwords generated from the same rule are expected to be different strings.
            Assert.AreNotEqual(newpw, newpw1);

            newpw = Adapters.PasswdGen(ruleString);
            
            Logger.log(1, "Test passwdgen " + ruleString + "->" + newpw);

            Assert.AreEqual(ruleString.Length, newpw.Length);
            
            newpw = Adapters.PasswdGen(ruleString);
            
            Logger.log(1, "Test passwdgen " + ruleString + "->" + newpw);

            Assert.AreEqual(ruleString.Length, newpw.Length);

            newpw = Adapters.PasswdGen(ruleString);
            
            Logger.log(1, "Test passwdgen " + ruleString + "->" + newpw);

            Assert.AreEqual(ruleString.Length, newpw.Length);

            // A rule one character longer is expected to yield a nine-character password, so
            // length tracks the rule.
            ruleString = "CvcnCvcnn";

            newpw = Adapters.PasswdGen(ruleString);

            Logger.log(1, "Test passwdgen " + ruleString + "->" + newpw);

            Assert.AreEqual(ruleString.Length, newpw.Length);

            newpw = Adapters.PasswdGen(ruleString);
            
            Logger.log(1, "Test passwdgen " + ruleString + "->" + newpw);
            
            Assert.AreEqual(ruleString.Length, newpw.Length);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // Property
        //

        [Test] [NonParallelizable] public void TestProperty()

        {
            string[] logKeys = { "Property" };

            Logger.init("2", "3", "info.txt", "debug.txt", logKeys);

            string currentDir;

            currentDir = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + currentDir);

            // Steps into UnitTest so that TestPropertyProperties.txt is found by its relative
            // name.
            Directory.SetCurrentDirectory("UnitTest");

            currentDir = Directory.GetCurrentDirectory();

            Logger.log(1, "Current Directory is " + currentDir);

            // Every lookup below reads this file. The expected values describe how it is parsed:
            // values made of several words come back whole, and keys 4, 6, 7, 10, 11 and 13 yield
            // an empty string.
            string propFilename = "TestPropertyProperties.txt";
            string status;

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty1");
            Logger.log(1, "property" + 1 + " = " + status);
            Assert.AreEqual("one", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty2");
            Logger.log(1, "property" + 2 + " = " + status);
            Assert.AreEqual("two", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty3");
            Logger.log(1, "property" + 3 + " = " + status);
            Assert.AreEqual("three and four", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty4");
            Logger.log(1, "property" + 4 + " = " + status);
            Assert.AreEqual("", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty5");
            Logger.log(1, "property" + 5 + " = " + status);
            Assert.AreEqual("five six and seven", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty6");
            Logger.log(1, "property" + 6 + " = " + status);
            Assert.AreEqual("", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty7");
            Logger.log(1, "property" + 7 + " = " + status);
            Assert.AreEqual("", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty8");
            Logger.log(1, "property" + 8 + " = " + status);
            Assert.AreEqual("eight", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty9");
            Logger.log(1, "property" + 9 + " = " + status);
            Assert.AreEqual("nine ten and eleven", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty10");
            Logger.log(1, "property" + 10 + " = " + status);
            Assert.AreEqual("", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty11");
            Logger.log(1, "property" + 11 + " = " + status);
            Assert.AreEqual("", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty12");
            Logger.log(1, "property" + 12 + " = " + status);
            Assert.AreEqual("twelve", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty13");
            Logger.log(1, "property" + 13 + " = " + status);
            Assert.AreEqual("", status);

            // Reading goodProperty8 a second time gives the same result as the first read.
            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty8");
            Logger.log(1, "property" + 8 + " = " + status);
            Assert.AreEqual("eight", status);

            // newProperty4 is not in the file, so the three-argument overload is expected to
            // return the supplied default.
            status = CALLABEXProperties.PropertyValue(propFilename, "newProperty4", "new default property");
            Logger.log(1, "property" + 4 + " = " + status);
            Assert.AreEqual("new default property", status);

            // A second call with a different default still returns "new default property". The
            // test therefore expects the default given on the first call to be kept and the later
            // one ignored.
            status = CALLABEXProperties.PropertyValue(propFilename, "newProperty4", "initial");
            Logger.log(1, "property" + 4 + " = " + status);
            Assert.AreEqual("new default property", status);


            // With no default argument, a key that cannot be resolved is expected to give an empty
            // string.
            status = CALLABEXProperties.PropertyValue(propFilename, "badProperty4");
            Logger.log(1, "property" + 4 + " = " + status);
            Assert.AreEqual("", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty1");
            Logger.log(1, "property" + 1 + " = " + status);
            Assert.AreEqual("one", status);

            // From here on, each call passes the previous result as its default. The result
            // changes only when the key has a non-empty value.
            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty2", status);
            Logger.log(1, "property" + 2 + " = " + status);
            Assert.AreEqual("two", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty3", status);
            Logger.log(1, "property" + 3 + " = " + status);
            Assert.AreEqual("three and four", status);

            // goodProperty4 is empty in the file, so the default "three and four" carried over
            // from the previous call is returned instead.
            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty4", status);
            Logger.log(1, "property" + 4 + " = " + status);
            Assert.AreEqual("three and four", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty5", status);
            Logger.log(1, "property" + 5 + " = " + status);
            Assert.AreEqual("five six and seven", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty6", status);
            Logger.log(1, "property" + 6 + " = " + status);
            Assert.AreEqual("five six and seven", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty7", status);
            Logger.log(1, "property" + 7 + " = " + status);
            Assert.AreEqual("five six and seven", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty8", status);
            Logger.log(1, "property" + 8 + " = " + status);
            Assert.AreEqual("eight", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty9", status);
            Logger.log(1, "property" + 9 + " = " + status);
            Assert.AreEqual("nine ten and eleven", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty10", status);
            Logger.log(1, "property" + 10 + " = " + status);
            Assert.AreEqual("nine ten and eleven", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty11", status);
            Logger.log(1, "property" + 11 + " = " + status);
            Assert.AreEqual("nine ten and eleven", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty12", status);
            Logger.log(1, "property" + 12 + " = " + status);
            Assert.AreEqual("twelve", status);

            status = CALLABEXProperties.PropertyValue(propFilename, "goodProperty13", status);
            Logger.log(1, "property" + 13 + " = " + status);
            // goodProperty13 is empty as well, so "twelve" from the call before it is kept.
            Assert.AreEqual("twelve", status);

            // Returns to the parent directory that was current when the test started.
            Directory.SetCurrentDirectory("..");

            currentDir = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + currentDir);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestRunProcess
        //

        [Test] [NonParallelizable] [Platform("Win")] public void TestRunProcess()

        {
            string[] logKeys = { "TestAdapters" };

            Logger.init("2", "3", "info.txt", "debug.txt", logKeys);

            string[,] ConnectorParams = new string[32, 2];

            string currentDir;


            currentDir = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + currentDir);

            Directory.SetCurrentDirectory("UnitTest");

            currentDir = Directory.GetCurrentDirectory();

            Logger.log(1, "Current Directory is " + currentDir);


            // Runs cscript.exe, with the script name and its arguments together in one argument
            // string, from the UnitTest directory. The [Platform("Win")] attribute makes NUnit run
            // this test only on Windows.
            string script = "cscript.exe";
            string runProcessArg = "test1.vbs one two three";

            Logger.log(1, "Test Process Run");

            // RunProcess returns a string, which the test compares against the three words passed
            // after the script name.
            string result = Adapters.RunProcess(script, runProcessArg);

            Logger.log(1, "Test Process Return " + result);

            Assert.AreEqual("one two three", result);

            Directory.SetCurrentDirectory("..");

            currentDir = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + currentDir);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestSortRecord
        //

        [Test] public void TestSortRecord()

        {
            string[] logKeys = { "TestSort" };

            Logger.init("2", "5", "info.txt", "debug.txt", logKeys);

            string testRecord = "a,f,e,d,b,c";

            // The delimiter is stored globally and is also passed directly to SortRecord below.
            Transaction.delimList[0] = ",";

            // The six single letters are expected to come back joined by the same delimiter, in
            // ascending order.
            String sortedString = Adapters.SortRecord(testRecord, ",");

            Logger.log(1, "sorted " + sortedString);

            Assert.AreEqual("a,b,c,d,e,f", sortedString);
            
            testRecord = "bananas,apples,pears,oranges,grapes,grapefruit,apple,lemon";

            // Transforms.SortList is checked as well. A word sorts before a longer word that
            // begins with it, so apple comes before apples and grapefruit before grapes.
            sortedString = Transforms.SortList(testRecord, ",");

            Logger.log(1, "sorted " + sortedString);

            Assert.AreEqual("apple,apples,bananas,grapefruit,grapes,lemon,oranges,pears", sortedString);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        // ================================================================================
        // TestSplitLine
        //

        [Test] [NonParallelizable] public void TestSplitLine()

        {
            string[] logKeys = { "TestSplitLine" };

            Logger.init("2", "3", "info.txt", "debug.txt", logKeys);

            string testSplitString = "first,last";

            // SplitLine is expected to return the fields in input order, so index 0 holds first
            // and index 1 holds last.
            string[] fields = Adapters.SplitLine(testSplitString, ",");

            Logger.log(1, "splitLine " + testSplitString + " " + fields[0] + " " + fields[1]);

            Assert.AreEqual("first", fields[0]);
            Assert.AreEqual("last", fields[1]);

            // The trailing delimiter adds nothing before index 2, so fields[0] and fields[1] are
            // the same as in the previous case. The array length is not checked.
            testSplitString = "first,last,";

            fields = Adapters.SplitLine(testSplitString, ",");

            Logger.log(1, "splitLine " + testSplitString + " " + fields[0] + " " + fields[1]);

            Assert.AreEqual("first", fields[0]);
            Assert.AreEqual("last", fields[1]);

            Logger.log(1, "Test Process End");
            Logger.close();
        }
    }

    /// <summary>
    /// Separate class that holds the schema test. Its tests are found through the [Test] attribute
    /// on the method.
    /// </summary>
    class TestAdapters2
    {
        /// <summary>
        /// Each test instance gets its own Schema. The object is created when this field is
        /// initialised and then used by TestReadSchema.
        /// </summary>
        public Schema oSchema = new Schema();

        // ================================================================================
        // ReadSchema
        //

        [NonParallelizable]
        [Test] public void TestReadSchema()

        {
            string[] logKeys = { "ReadSchema" };

            Logger.init("2", "5", "info.txt", "debug.txt", logKeys);

            string currentDir;

            currentDir = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + currentDir);

            Directory.SetCurrentDirectory("UnitTest");

            currentDir = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + currentDir);

            // Sets the global delimiter to ":" before ReadSchema runs. TestSortRecord may have
            // left it as ",".
            Transaction.delimList[0] = ":";

            Hashtable schema = new Hashtable();
            Hashtable config = new Hashtable();

            // ReadSchema fills the two empty hashtables passed to it and returns an attribute
            // count. The "CRUD" argument is passed through unchanged.
            int numAttr = oSchema.ReadSchema("TestReadSchema1.txt", "CRUD", schema, config);

            Logger.log(5, "Number attributes " + numAttr);

            // TestReadSchema1.txt is expected to define exactly 15 attributes.
            Assert.AreEqual(15, numAttr);

            // Returns to the parent directory that was current before this test stepped into
            // UnitTest.
            Directory.SetCurrentDirectory("..");

            currentDir = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + currentDir);

            Logger.log(1, "Test Process End");
            Logger.close();
        }
    }
}
