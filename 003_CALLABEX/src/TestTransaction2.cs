/*
 * Tests the static Transaction helpers with NUnit: building Create actions from user rows, writing
 * and reading action files, and parsing or editing single action lines. An action line is a run of
 * fields split by Transaction.delim1. The second field holds the resource and the object name
 * split by Transaction.delim2, followed by the operation and then attribute fields that use delim2
 * again between name=value pairs. Delimiters, the action file name and the deferred table are
 * static on Transaction, so each test that parses or writes lines sets the delimiters it needs
 * rather than relying on an earlier test. File-based tests move the current directory into
 * UnitTest to find their files and return with "..", and every test opens the Logger first and
 * closes it last.
 */
using NUnit.Framework;
using System;
using System.Collections;
using System.Data;
using System.DirectoryServices;
using System.IO;
using System.Web;

namespace CALLABEX
{
    /// <summary>
    /// The tests share static Transaction and Logger state and the process-wide current directory,
    /// which is why each one sets the values it depends on instead of assuming those left by
    /// another test.
    /// </summary>
    class TestTransaction2 
    {
        /// <summary>
        /// One Schema object shared by the tests on this fixture instance: TestCheckAccounts loads
        /// schema files into it and TestCreateAccountAction sets its fields by hand, so a value one
        /// test leaves behind is still there for the next test that runs.
        /// </summary>
        public Schema oSchema = new Schema();      

        /// <summary>
        /// Calls AdminRole with no set-up and expects false for the process running the tests;
        /// NonParallelizable keeps NUnit from running this test alongside others.
        /// </summary>
        [Test]
        [NonParallelizable]public void TestAdminRole()
        {

            string[] args_cc = { "TestAdminRole" };
            // Logger.init gets the test's name as its argument array together with the info and
            // debug log file names; the test pairs it with Logger.close at the end.
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            bool Result = Transaction.AdminRole();
            Assert.AreEqual(false, Result);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        /// <summary>
        /// Runs CheckAccounts three times: for a new user with no account name, again for that same
        /// user, and once more after adding a second user and switching to a second schema file.
        /// Each run checks the create count and the action line written.
        /// </summary>
        [Test]
        public void TestCheckAccounts()
        {
            string[] args_cc = { "CheckAccounts" };
            Logger.init("2", "5", "info.txt", "debug.txt", args_cc);

            string s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            // The schema and action files are opened by relative name, so the working directory
            // has to be UnitTest until the last step moves back up.
            Directory.SetCurrentDirectory("UnitTest");
            s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            // Action lines written below use these: delim1 between fields, delim2 inside the
            // resource;object field and between attribute pairs, and delimList between the values
            // of a list attribute.
            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";
            Transaction.delimList[0] = ":";

            AdapterPropertyValues poProps = new AdapterPropertyValues();
            // PropertyInit returns the object it was given, filled in, which is why its result is
            // assigned back; the three fields set next override whatever it put there.
            poProps = Adapters.PropertyInit(poProps);
            poProps.stLoadMode = "C";
            // This template is copied into each Create action as passwdTemplate=CvcnCvcn, the last
            // pair in every expected line below.
            poProps.stPasswordTemplate = "CvcnCvcn";
            // stName is the resource name that starts the second field of each action line, ahead
            // of delim2 and the account name.
            poProps.stName = "AD2";

            ArrayList audit = new ArrayList();
            // stUpdate and updates, along with the hashtables below, are passed to all three
            // CheckAccounts calls without being cleared between them.
            ArrayList stUpdate = new ArrayList();
            ArrayList updates = new ArrayList();

            DataTable identities = new DataTable(); //  user type table

            // Source rows for CheckAccounts. The single user starts with an empty accountName, and
            // the expected action shows a generated name in its place; managerEMail and memberOf
            // are left unset.
            DataTable users = new DataTable();
            users.Columns.Add("empnum");
            users.Columns.Add("firstName");
            users.Columns.Add("lastName");
            users.Columns.Add("accountName");
            users.Columns.Add("active");
            users.Columns.Add("managerEMail");
            users.Columns.Add("memberOf");
            DataRow user = users.NewRow();
            user["empnum"] = "001";
            user["firstName"] = "john";
            user["lastName"] = "jones";
            user["accountName"] = "";
            user["active"] = "Y";
            users.Rows.Add(user);

            Hashtable htPending = new Hashtable();
            Hashtable htPartRun = new Hashtable();
            Hashtable htGroups = new Hashtable();
            // htGroups holds one group name with an empty value; htPending and htPartRun stay
            // empty throughout.
            htGroups.Add("Group1", "");

            Hashtable htReconData = new Hashtable();
            Hashtable htGroupData = new Hashtable();

            // With no manager-mail attribute name, the expected Create lines carry no manager mail
            // pair.
            oSchema.strManagerMailAttribute = "";  // initialise strings

            // Reads TestReadSchema1.txt with the CRUD argument into oSchema and the two
            // hashtables. Its return code goes unchecked because RetCode is reassigned by the next
            // call at once.
            int RetCode = oSchema.ReadSchema("TestReadSchema1.txt", "CRUD", htReconData, htGroupData);
            // InitializeMeta takes the empty identities table and the group data just read; the
            // test expects it to report 15 attributes for this schema file.
            RetCode = Adapters.InitializeMeta(identities, htGroupData);
            Logger.log(5, "Number attributes " + RetCode);
            Assert.AreEqual(15, RetCode);

            // Init opens Action.txt with Archive as its second argument. The second run's first
            // line holds the new name rather than the old one, so each Init starts the file afresh
            // and each read sees only that run's output.
            Transaction.Init("Action.txt", "Archive");
            
            // CheckAccounts writes Create actions to the open action file and returns counts in an
            // stUpdates value; with one user lacking an account, iCreates is expected to be 1.
            stUpdates updatesForCounts =
              Transaction.CheckAccounts(users, identities, poProps, oSchema, "accountName", "managerEmail", htPending,
                                        htPartRun, updates, stUpdate, htGroups);

            Logger.log(1, "CreateAccount " + updatesForCounts.iCreates);
            Assert.AreEqual(1, updatesForCounts.iCreates);

            // read the file and check the action

            Transaction.CloseActionFile();
            // The action file is closed first so the written line is on disk for this separate
            // read stream; the path read is whatever Transaction.strActionFile names, which here
            // is the file Init opened.
            FileStream myFileStream1 = File.OpenRead(Transaction.strActionFile);
            StreamReader myReader1 = new StreamReader(myFileStream1);
            // Only the first line is read, as this run writes a single Create action.
            String myString = myReader1.ReadLine();
            myReader1.Close();
            myFileStream1.Close();
            Logger.log(1, "Action File " + myString);

            DateTime currentDate1 = DateTime.Now;
            // The "d" format gives the current culture's short date. The expected line starts with
            // it, so CheckAccounts must prefix each action with today's date in that same format.
            string dtCurrent1 = currentDate1.ToString("d");

            // Expected layout: date, resource;account, Create, then name=value pairs. The
            // generated account name is the last name plus the first letter of the first name, and
            // it appears both as the object and as accountName. The row's columns follow in table
            // order without managerEMail or memberOf, and passwdTemplate comes last.
            Assert.AreEqual(dtCurrent1 + "|AD2;jonesj|Create|empnum=001;firstName=john;lastName=jones;accountName=jonesj;active=Y;passwdTemplate=CvcnCvcn",
                            myString);

            // Not allowed to have a blank account name i.e. No mapping for account name in this new approach.

            Transaction.Init("Action.txt", "Archive");
            // Same row, still with no account name, run again with the collections from the first
            // run; the expected line differs only by a 1 added to the generated name, in both
            // places it appears.
            user["accountName"] = "";
            updatesForCounts =
              Transaction.CheckAccounts(users, identities, poProps, oSchema, "accountName", "managerEmail", htPending,
                                        htPartRun, updates, stUpdate, htGroups);

            Logger.log(1, "CreateAccount " + updatesForCounts.iCreates);
            // Still one create, so the count covers only this call, not the total across runs.
            Assert.AreEqual(1, updatesForCounts.iCreates);

            // read the file and check the action

            Transaction.CloseActionFile();
            myFileStream1 = File.OpenRead(Transaction.strActionFile);
            myReader1 = new StreamReader(myFileStream1);
            myString = myReader1.ReadLine();
            myReader1.Close();
            myFileStream1.Close();
            Logger.log(1, "Action File " + myString);

            Assert.AreEqual(dtCurrent1 + "|AD2;jonesj1|Create|empnum=001;firstName=john;lastName=jones;accountName=jonesj1;active=Y;passwdTemplate=CvcnCvcn",
                            myString);

            // also test multiple matches

            Transaction.Init("Action.txt", "Archive");
            // Adding distinguishedName after the first row exists gives that row no value in the
            // new column, while the new row gets an empty string.
            users.Columns.Add("distinguishedName");
            user = users.NewRow();
            user["empnum"] = "002";
            user["firstName"] = "john";
            user["lastName"] = "brown";
            user["accountName"] = "";
            user["active"] = "Y";
            user["distinguishedName"] = "";
            users.Rows.Add(user);

            // The create template and both hashtables are emptied before the second schema file is
            // read, so nothing from TestReadSchema1.txt carries over.
            oSchema.htCreateTemplate.Clear();
            htReconData.Clear();
            htGroupData.Clear();

            RetCode = oSchema.ReadSchema("TestReadSchema2.txt", "CRUD", htReconData, htGroupData);

            // The old identities table is disposed and replaced instead of reused, so
            // InitializeMeta starts again from a table with no columns.
            identities.Dispose();
            identities = new DataTable();  // user type table, twice as writing file with roles generates column per role affected

            RetCode = Adapters.InitializeMeta(identities, htGroupData);
            Logger.log(5, "Number attributes " + RetCode);
            // The second schema file is also expected to give 15 attributes.
            Assert.AreEqual(15, RetCode);

            // Both rows are processed now and neither has an account name, so two Create actions
            // are expected.
            updatesForCounts =
              Transaction.CheckAccounts(users, identities, poProps, oSchema, "accountName", "managerEmail", htPending,
                                        htPartRun, updates, stUpdate, htGroups);

            Logger.log(1, "CreateAccount " + updatesForCounts.iCreates);
            // Two creates confirm that both rows led to an action in this run.
            Assert.AreEqual(2, updatesForCounts.iCreates);

            // read the file and check the action

            Transaction.CloseActionFile();
            // The second run's file is reopened the same way, after closing the writer, to read
            // the new lines.
            myFileStream1 = File.OpenRead(Transaction.strActionFile);
            myReader1 = new StreamReader(myFileStream1);
            myString = myReader1.ReadLine();
            // The first line is skipped; the second holds the action for the row just added.
            myString = myReader1.ReadLine();
            myReader1.Close();
            myFileStream1.Close();
            Logger.log(1, "Action File " + myString);

            // The row's empty distinguishedName comes out filled as CN=<first>.<last> with a fixed
            // OU and DC tail, so the action carries a value built from the name columns rather
            // than the empty column. The generated account name again joins the last name and
            // first initial.
            Assert.AreEqual(dtCurrent1 + "|AD2;brownj|Create|empnum=002;firstName=john;lastName=brown;accountName=brownj;" +
                            "active=Y;distinguishedName=CN=john.brown,OU=LON,DC=example,DC=com;" +
                            "passwdTemplate=CvcnCvcn",
                            myString);

            // Moves back to the parent directory so later tests resolve their relative paths from
            // where this one started.
            Directory.SetCurrentDirectory("..");
            s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        /// <summary>
        /// Calls CreateAccountAction directly on one row while changing the manager-mail attribute
        /// name and adding a list attribute, and compares the returned action text, which has no
        /// date prefix.
        /// </summary>
        [Test]
        public void TestCreateAccountAction()
        {
            string[] args_cc = { "CreateAccountAction" };
            Logger.init("2", "5", "info.txt", "debug.txt", args_cc);

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";
            Transaction.delimList[0] = ":";

            AdapterPropertyValues poProps = new AdapterPropertyValues();
            poProps.stLoadMode = "C";
            poProps.stName = "AD1";
            poProps.stPasswordTemplate = "CvcnCvcn";

            // Schema fields are set by hand here rather than read from a file;
            // strResourceAttribute names the same resource as poProps.stName.
            oSchema.strDisplayName = "lastName";
            oSchema.strActive = "active";
            oSchema.strManagerMailAttribute = "";
            oSchema.strResourceAttribute = "AD1";
            ArrayList oAttNames = new ArrayList();
            ArrayList ERArecon = new ArrayList();
            ArrayList createRecon = new ArrayList();

            DataTable identities = new DataTable();
            // schema attributes
            identities.Columns.Add("empnum");
            // identities decides which user columns count as synchronised: only names found in
            // both tables come back from GetSynchronisedAttributes.
            identities.Columns.Add("firstName");
            identities.Columns.Add("lastName");
            identities.Columns.Add("accountName");

            // CALLABEX parametric attributes
            DataTable users = new DataTable();
            // users has more columns than identities, so active and managerEMail are not
            // synchronised attributes, and active never shows in the expected text.
            users.Columns.Add("empnum");
            users.Columns.Add("firstName");
            users.Columns.Add("lastName");
            users.Columns.Add("accountName");
            users.Columns.Add("active");
            users.Columns.Add("managerEMail");
            users.Columns.Add("memberOf");
            // The row is created but never added to users; the test relies on CreateAccountAction
            // only reading its values.
            DataRow user = users.NewRow();
            user["empnum"] = "001";
            user["firstName"] = "john";
            user["lastName"] = "jones";
            user["accountName"] = "jones1";
            user["active"] = "Y";

            Hashtable htPending = new Hashtable();
            Hashtable htPartRun = new Hashtable();
            Hashtable htGroups = new Hashtable();

            // With identities holding four columns, the expected text lists empnum, firstName,
            // lastName and accountName in that order.
            oAttNames = Transaction.GetSynchronisedAttributes(users, identities, ERArecon);
            htGroups.Add("Group1", "");

            // First call with an empty manager-mail attribute name; its result is only logged.
            string ret = Transaction.CreateAccountAction(user, poProps, oSchema, oAttNames, createRecon);
            Logger.log(1, "CreateAccount " + ret);

            oSchema.strManagerMailAttribute = "managerEmail";
            // The column is named managerEMail, and DataRow lookup by name falls back to a
            // case-insensitive match, so managerEmail reaches that column.
            user["managerEmail"] = "bob@example.com";
            ret = Transaction.CreateAccountAction(user, poProps, oSchema, oAttNames, createRecon);
            Logger.log(1, "CreateAccount " + ret);
            // The manager mail pair is placed after the synchronised attributes and before
            // passwdTemplate, under the name held in strManagerMailAttribute.
            Assert.AreEqual("AD1;jones1|Create|empnum=001;firstName=john;" +
                            "lastName=jones;accountName=jones1;managerEmail=bob@example.com;passwdTemplate=CvcnCvcn", ret);

            // test different manager mail attribute

            oSchema.strManagerMailAttribute = "ManagerEmail";
            // Only the attribute name changes; the output key takes the capitalisation of
            // strManagerMailAttribute, while the value stays the same.
            user["managerEmail"] = "bob@example.com";
            ret = Transaction.CreateAccountAction(user, poProps, oSchema, oAttNames, createRecon);
            Logger.log(1, "CreateAccount " + ret);
            Assert.AreEqual("AD1;jones1|Create|empnum=001;firstName=john;" +
                            "lastName=jones;accountName=jones1;ManagerEmail=bob@example.com;passwdTemplate=CvcnCvcn", ret);

            // test multivalued attribute

            user["memberOf"] = "Group1:Group2";
            // memberOf becomes synchronised only once it is in identities and the attribute list
            // is rebuilt; its two groups, split by delimList, are written unchanged as one value.
            identities.Columns.Add("memberOf");
            oAttNames = Transaction.GetSynchronisedAttributes(users, identities, ERArecon);

            ret = Transaction.CreateAccountAction(user, poProps, oSchema, oAttNames, createRecon);
            Logger.log(1, "CreateAccount " + ret);
            Assert.AreEqual("AD1;jones1|Create|empnum=001;firstName=john;lastName=jones;accountName=jones1;memberOf=Group1:Group2;ManagerEmail=bob@example.com;passwdTemplate=CvcnCvcn", ret);

            // Listing memberOf in createRecon changes its key in the Create action to memberAdd,
            // keeping the same group list and the same position.
            createRecon.Add("memberOf");
            ret = Transaction.CreateAccountAction(user, poProps, oSchema, oAttNames, createRecon);
            Logger.log(1, "CreateAccount " + ret);
            Assert.AreEqual("AD1;jones1|Create|empnum=001;firstName=john;lastName=jones;accountName=jones1;memberAdd=Group1:Group2;ManagerEmail=bob@example.com;passwdTemplate=CvcnCvcn", ret);

            Logger.log(1, "Test Process End");
            Logger.close();

        }

        /// <summary>
        /// DeleteListFromList(list, toDelete, delimiter) is expected to drop every item of the
        /// first list that equals an item of the second, comparing whole items, and to join the
        /// rest with the same delimiter.
        /// </summary>
        [Test]
        public void TestDeleteFromList()
        {
            string[] args_cc = { "DeleteFromList" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            // Removing from the front leaves no leading delimiter: del1:one:two:three becomes
            // one:two:three.
            string ret = Transaction.DeleteListFromList("del1:one:two:three", "del1:del2", ":");
            Logger.log(1, "DeleteListFromList " + ret);
            Assert.AreEqual("one:two:three", ret);

            // Any item of the delete list can match, not only its first one.
            ret = Transaction.DeleteListFromList("del2:one:two:three", "del1:del2", ":");
            Logger.log(1, "DeleteListFromList " + ret);
            Assert.AreEqual("one:two:three", ret);

            // Removing the last item leaves no trailing delimiter.
            ret = Transaction.DeleteListFromList("one:two:three:del1", "del1:del2", ":");
            Logger.log(1, "DeleteListFromList " + ret);
            Assert.AreEqual("one:two:three", ret);
            
            // 1del is removed by exact match, while notone and 21del, which contain other items as
            // substrings, remove nothing else: one stays.
            ret = Transaction.DeleteListFromList("1del:one:two:three", "1del:21del:notone", ":");
            Logger.log(1, "DeleteListFromList " + ret);
            Assert.AreEqual("one:two:three", ret);

            // Both 1del1 and del1 are removed whole, including del1 in the middle, with no
            // fragment of 1del1 left behind.
            ret = Transaction.DeleteListFromList("1del1:one:two:del1:three", "1del1:del1", ":");
            Logger.log(1, "DeleteListFromList " + ret);
            Assert.AreEqual("one:two:three", ret);

            // Every occurrence is removed, here two.
            ret = Transaction.DeleteListFromList("del1:one:two:del1:three", "del1", ":");
            Logger.log(1, "DeleteListFromList " + ret);
            Assert.AreEqual("one:two:three", ret);

            // Removing every item gives an empty string, not a lone delimiter.
            ret = Transaction.DeleteListFromList("one:two:three", "one:two:three", ":");
            Logger.log(1, "DeleteListFromList " + ret);
            Assert.AreEqual("", ret);

            // The delimiter can be several characters long.
            ret = Transaction.DeleteListFromList("one<:>two<:>three<:>del1<:>del2", "del1<:>del2", "<:>");
            Logger.log(1, "DeleteListFromList " + ret);
            Assert.AreEqual("one<:>two<:>three", ret);

            // lpadmin is removed while adm and admin, which share letters with it, stay.
            ret = Transaction.DeleteListFromList("adm,lpadmin,admin", "lpadmin", ",");
            Logger.log(1, "DeleteListFromList " + ret);
            Assert.AreEqual("adm,admin", ret);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        /// <summary>
        /// DeltaValue(before, after, delimiter) is expected to return the items of the first list
        /// that are missing from the second.
        /// </summary>
        [Test]
        public void TestDelta()
        {
            string[] args_cc = { "Delta" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            string initial = "a,b,c,";
            string after = "b,c,d,";
            string delta = Transaction.DeltaValue(initial, after, ",");
            Logger.log(1, "Evaluate Delta before " + initial + " after " + after + " delta = " + delta);
            // Traced: a, b and c, plus an empty item from the trailing comma, against b, c and d;
            // only a is missing, and neither the empty item nor a delimiter shows in the result.
            Assert.AreEqual("a", delta);

            initial = "b,c,d,";
            after = "a,b,c,";
            delta = Transaction.DeltaValue(initial, after, ",");
            Logger.log(1, "Evaluate Delta before " + initial + " after " + after + " delta = " + delta);
            // Swapping the lists reports d instead, so only the items of the first argument are
            // checked.
            Assert.AreEqual("d", delta);

            // A value that is only part of a value in the second list is still reported.
            delta = Transaction.DeltaValue("cn=sales,cn=admin", "cn=sales2,cn=admins", ",");
            // Both items come back joined by the delimiter, since cn=sales is only a prefix of
            // cn=sales2 and an item must be equal to count as present.
            Assert.AreEqual("cn=sales,cn=admin", delta);

            Logger.log(1, "Test Process End");
            Logger.close();

        }

        /// <summary>
        /// GetObjectName is expected to return the text after delim2 in the second delim1 field,
        /// with single-character and multi-character delimiters alike.
        /// </summary>
        [Test]
        public void TestGetObjectName()
        {
            string[] args_cc = { "ObjectName" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";
            string ret;

            string line1 = "01/12/2009|AD1;danr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|memberDel=CN=marketing,OU=groups,DC=example,DC=com";
            ret = Transaction.GetObjectName(line1);
            Logger.log(1, "GetObjecttName " + ret);
            Assert.AreEqual("danr", ret);

            // Delimiters are plain strings, so markers such as <delim1> split the line the same
            // way a single character does.
            Transaction.delim1[0] = "<delim1>";
            Transaction.delim2[0] = "<delim2>";

            line1 = "01/12/2009<delim1>AD1<delim2>danr<delim1>Update<delim1>memberAdd=CN=marketing,OU=groups,DC=example,DC=com<delim1>memberDel=CN=marketing,OU=groups,DC=example,DC=com";

            ret = Transaction.GetObjectName(line1);
            Logger.log(1, "GetObectName " + ret);
            Assert.AreEqual("danr", ret);

            Logger.log(1, "Test End");
            Logger.close();

        }

        /// <summary>
        /// Writes two actions to ActionFile1.txt, one plain and one with an execute-on date, then
        /// closes the action file and its history file. Nothing is asserted, so the test passes
        /// whenever these calls complete.
        /// </summary>
        [Test]
        public void TestCreateActionFile()
        {
            string[] args_cc = { "CreateActionFile" };
            Logger.init("2", "5", "info.txt", "debug.txt", args_cc);

            string s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            Directory.SetCurrentDirectory("UnitTest");
            s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            string strActionFile = "ActionFile1.txt";

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";

            Transaction.DeleteFile(strActionFile); // start with a clean file
            Transaction.Init(strActionFile, "Archive");
            string myString = "AD1;tomr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|" +
                              "memberDel=CN=marketing,OU=groups,DC=example,DC=com";
            Transaction.Write(myString);   // without execute on (i.e. deferred) date

            // A date string in the same form used as the first field of action lines.
            string dt = "01/01/2050";
            myString = "AD1;danr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|" +
                "memberDel=CN=marketing,OU=groups,DC=example,DC=com";
            Transaction.Write(myString, dt);   // with execute on (i.e. deferred) date
            // The history file has its own close call, separate from the action file.
            Transaction.CloseActionFile();
            Transaction.CloseActionFileHistory();

            Directory.SetCurrentDirectory("..");
            s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        /// <summary>
        /// Writes the same action twice, with execute-on dates three and five days ahead. After the
        /// second Init, the test expects the earlier date to be kept in the file and that action to
        /// be counted in htDeferred.
        /// </summary>
        [Test]
        public void TestDeferred()
        {  //  check out how deferred actions handled - updates etc?

            string[] args_cc = { "Deferred" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            string s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            Directory.SetCurrentDirectory("UnitTest");
            s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";
            DateTime currentDate1;

            // start with a new file
            string strActionFile = "ActionFileDeferred1.txt";

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";

            // DeleteFile removes any file left by an earlier run, so the first Init starts with no
            // deferred actions.
            Transaction.DeleteFile(strActionFile);
            Transaction.Init(strActionFile, "Archive");

            string myString = "AD1;tomr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|" +
                "memberDel=CN=marketing,OU=groups,DC=example,DC=com";
            //  add 3 days
            currentDate1 = DateTime.Now.AddDays(3);
            // The date uses the same "d" short-date pattern that the GetDate result is compared
            // against below.
            string dt = currentDate1.ToString("d");
            Transaction.Write(myString, dt);   // with execute on (i.e. deferred until current time 3 days later) date
            Transaction.CloseActionFile();
            Transaction.CloseActionFileHistory();

            // Nothing is counted after the first round, since the file was empty when Init ran.
            int counter = Transaction.htDeferred.Count;  // internal hash table with actions now deferred
            Logger.log(1, "Deferred actions " + counter);
            Assert.AreEqual(0, counter);

            FileStream myFileStream1 = File.OpenRead(strActionFile);
            StreamReader myReader1 = new StreamReader(myFileStream1);
            String resultsString = myReader1.ReadLine(); // should have one entry for the action
            myReader1.Close();
            myFileStream1.Close();

            // GetDate returns the first field of the line, which for a deferred write is the
            // execute-on date given to Write.
            Assert.AreEqual(Transaction.GetDate(resultsString), dt);

            // now add another deferred

            Transaction.Init(strActionFile, "Archive");

            // Init now runs on a file that already holds the three-day action.
            myString = "AD1;tomr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|" +
                        "memberDel=CN=marketing,OU=groups,DC=example,DC=com";
            // add 5 days makes that later so should use the earlier date if working properly
            currentDate1 = DateTime.Now.AddDays(5);
            string datePlus = currentDate1.ToString("d");
            Transaction.Write(myString, datePlus);   // with execute on (i.e. deferred until current time 5 days later) date
            Transaction.CloseActionFile();
            Transaction.CloseActionFileHistory();

            counter = Transaction.htDeferred.Count;  // internal hash table with actions now deferred
            Logger.log(1, "Deferred actions " + counter);
            // One entry: the action already in the file is counted as deferred once the file is
            // reopened.
            Assert.AreEqual(1, counter);

           myFileStream1 = File.OpenRead(strActionFile);
            myReader1 = new StreamReader(myFileStream1);
           resultsString = myReader1.ReadLine(); // should have one entry for the action
            myReader1.Close();
            myFileStream1.Close();

            Assert.AreEqual( Transaction.GetDate(resultsString), dt);  // should remain at 3 days

            Directory.SetCurrentDirectory("..");
            s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            Logger.log(1, "Test Process End");
            Logger.close();

        }

        /// <summary>
        /// FilterListFromTable is expected to keep only the list items that are keys of the
        /// hashtable, in their original order, joined with the delimiter.
        /// </summary>
        [Test]
        public void TestFilterListFromTable()
        {

            string[] args_cc = { "FilterListFromTable" };
            Logger.init("2", "5", "info.txt", "debug.txt", args_cc);

            Hashtable ht = new Hashtable();
            ht.Add("group1", "strict");
            ht.Add("group2", "strict");
            ht.Add("group3", "strict");
            string list = "group0:group1:group2:group3:group4";
            string ret = Transaction.FilterListFromTable(list, ht, ":");
            Logger.log(1, "FilterListFromTable " + ret);
            // group0 and group4 are not keys and are dropped; the rest keep their order.
            Assert.AreEqual("group1:group2:group3", ret);

            list = "group1:group2:group3";
            ret = Transaction.FilterListFromTable(list, ht, ":");
            Logger.log(1, "FilterListFromTable " + ret);
            Assert.AreEqual("group1:group2:group3", ret);

            list = "group0:group4";
            ret = Transaction.FilterListFromTable(list, ht, ":");
            Logger.log(1, "FilterListFromTable " + ret);
            // No item matches, which gives an empty string.
            Assert.AreEqual("", ret);

            list = "";
            ret = Transaction.FilterListFromTable(list, ht, ":");
            Logger.log(1, "FilterListFromTable " + ret);
            // An empty list also gives an empty string.
            Assert.AreEqual("", ret);

            list = "group1";
            ret = Transaction.FilterListFromTable(list, ht, ":");
            Logger.log(1, "FilterListFromTable " + ret);
            // A single item with no delimiter is handled.
            Assert.AreEqual("group1", ret);

            list = "group0";
            ret = Transaction.FilterListFromTable(list, ht, ":");
            Logger.log(1, "FilterListFromTable " + ret);
            Assert.AreEqual("", ret);

            list = "group1:";
            ret = Transaction.FilterListFromTable(list, ht, ":");
            Logger.log(1, "FilterListFromTable " + ret);
            // Leading and trailing delimiters create empty items that are dropped, so no stray
            // delimiter reaches the result.
            Assert.AreEqual("group1", ret);

            list = ":group1:";
            ret = Transaction.FilterListFromTable(list, ht, ":");
            Logger.log(1, "FilterListFromTable " + ret);
            Assert.AreEqual("group1", ret);

            Logger.close();
        }

        /// <summary>
        /// Reads the actions for one resource from GetActionFile1.txt in UnitTest; the file is
        /// expected to hold one AD1 action and none for AD2.
        /// </summary>
        [Test]
        public void TestGetActions()
        {

            string[] args_cc = { "GetActions" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            string s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            Directory.SetCurrentDirectory("UnitTest");
            s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            // The file is chosen by setting strActionFile directly, without calling Init.
            Transaction.strActionFile = "GetActionFile1.txt";

            AdapterPropertyValues poProps = new AdapterPropertyValues();
            // The delete, disable and update limits are set to 1 for the call; the test does not
            // check their effect.
            poProps.stMaxDelete = "1";
            poProps.stMaxDisable = "1";
            poProps.stMaxUpdate = "1";
            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";
            ArrayList DeferredActions = new ArrayList();
            // GetActions returns a new ArrayList for the named resource, which replaces the one
            // created above.
            DeferredActions = Transaction.GetActions("AD1", poProps, false);

            // Element 0 is logged before the count is asserted, so an empty result would throw
            // here rather than fail the assertion.
            Logger.log(1, "GetActions " + DeferredActions[0]);
            Assert.AreEqual(1, DeferredActions.Count);

            DeferredActions.Clear();
            DeferredActions = Transaction.GetActions("AD2", poProps, false);
            Assert.AreEqual(0, DeferredActions.Count);

            Directory.SetCurrentDirectory("..");
            s = Directory.GetCurrentDirectory();
            Logger.log(1, "Current Directory is " + s);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        /// <summary>
        /// GetValueFromAttributes is expected to return the value of an exact attribute name from a
        /// delim2-separated list of name=value pairs, or an empty string when the name is absent.
        /// </summary>
        [Test]
        public void TestGetValueFromAttributes()
        {
            string[] args_cc = { "GetValueFromAttributes" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            string ret;

            Transaction.delim2[0] = ";";

            // Values may contain = and , themselves; the expected distinguishedName result keeps
            // everything after the name and its first =.
            string line = "location=London;distinguishedName=CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com;city=Paris";

            ret = Transaction.GetValueFromAttributes(line, "location");
            Logger.log(1, "GetAttributeValue " + ret);
            Assert.AreEqual("London", ret);

            ret = Transaction.GetValueFromAttributes(line, "distinguishedName");
            Logger.log(1, "GetAttributeValue " + ret);
            Assert.AreEqual("CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com", ret);

            ret = Transaction.GetValueFromAttributes(line, "city");
            Logger.log(1, "GetAttributeValue " + ret);
            Assert.AreEqual("Paris", ret);

            ret = Transaction.GetValueFromAttributes(line, "nothing");
            Logger.log(1, "GetAttributeValue " + ret);
            // A name that is not in the line gives an empty string.
            Assert.AreEqual("", ret);

            Transaction.delim2[0] = "<delim2>";

            // Same lookup with a multi-character delimiter.
            line = "location=London<delim2>distinguishedName=CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";

            ret = Transaction.GetValueFromAttributes(line, "location");
            Logger.log(1, "GetAttributeValue " + ret);
            Assert.AreEqual("London", ret);

            Transaction.delim2[0] = "<attr>";

            // The line still uses <delim2> while delim2 is now <attr>; this call's result is only
            // logged.
            Logger.log(1, "GetAttributeName distinguishedName " + Transaction.GetValueFromAttributes(line, "distinguishedName"));

            line = "otherdistinguishedName=Bad<attr>location=London<attr>managerdistinguishedName=Bad<attr>distinguishedName=CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";

            ret = Transaction.GetValueFromAttributes(line, "distinguishedName");
            Logger.log(1, "GetAttributeValue distinguishedName " + ret);
            // Only an exact attribute name may match. The line holds otherdistinguishedName and
            // managerdistinguishedName, whose names end with the key, and the real
            // distinguishedName sits behind the <attr> delimiter. The result is the real one's
            // value, not a suffix match.
            Assert.AreEqual("CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com", ret);

            ret = Transaction.GetValueFromAttributes(line, "location");
            Logger.log(1, "GetAttributeValue " + ret);
            Assert.AreEqual("London", ret);

            
            Logger.log(1, "Test Process End");
            Logger.close();
        }

        /// <summary>
        /// Reads an attribute value from a whole action line rather than a bare attribute list.
        /// </summary>
        [Test]
        public void TestGetValueFromAction()
        {
            string[] args_cc = { "GetValueFromAction" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            // these are values in the Audit file not the event log

            string ret;

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";

            // The first attribute field lists location with no value and distinguishedName with no
            // =. The expected results come from the last field, so a name found earlier is not
            // enough.
            string line = "01/12/2009|AD1;danr|Update|location=;distinguishedName|location=London;distinguishedName=CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";

            ret = Transaction.GetValueFromAction(line, "location");
            Logger.log(1, "GetAttributeValue " + ret);
            Assert.AreEqual("London", ret);

            ret = Transaction.GetValueFromAction(line, "distinguishedName");
            Logger.log(1, "GetAttributeValue " + ret);
            Assert.AreEqual("CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com", ret);

            ret = Transaction.GetValueFromAction(line, "nothing");
            Logger.log(1, "GetAttributeValue " + ret);
            // Absent names give an empty string here too.
            Assert.AreEqual("", ret);

            Transaction.delim1[0] = "<delim1>";
            Transaction.delim2[0] = "<delim2>";

            // A Create line with a single attribute field, split by the longer delimiters.
            line = "01/12/2009<delim1>AD1<delim2>danr<delim1>Create<delim1>location=London<delim2>distinguishedName=CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";

            ret = Transaction.GetValueFromAction(line, "location");
            Logger.log(1, "GetAttributeValue " + ret);
            Assert.AreEqual("London", ret);

            Transaction.delim1[0] = "<field>";
            Transaction.delim2[0] = "<attr>";

            // This call uses GetValueFromAttributes on a line written with other delimiters; its
            // result is only logged.
            Logger.log(1, "GetAttributeName distinguishedName " + Transaction.GetValueFromAttributes(line, "distinguishedName"));

            line = "01/12/2009<field>AD1<attr>danr<field>Create<field>otherdistinguishedName=Bad<attr>location=London<attr>managerdistinguishedName=Bad<attr>distinguishedName=CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com";

            ret = Transaction.GetValueFromAction(line, "distinguishedName");
            Logger.log(1, "GetAttributeValue distinguishedName " + ret);
            // The same exact-name rule holds for GetValueFromAction. Names that merely end in
            // distinguishedName must not match, so the value comes from distinguishedName itself.
            Assert.AreEqual("CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com", ret);

            ret = Transaction.GetValueFromAction(line, "location");
            Logger.log(1, "GetAttributeValue " + ret);
            Assert.AreEqual("London", ret);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        /// <summary>
        /// GetDate is expected to return the first delim1 field unchanged, whatever the delimiters.
        /// </summary>
        [Test]
        public void TestGetDate()
        {
            string[] args_cc = { "GetDate" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            Transaction.delim2[0] = ";";

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";
            string line1 = "01/12/2009|AD1;danr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|memberDel=CN=marketing,OU=groups,DC=example,DC=com";

            string ret = Transaction.GetDate(line1);
            Logger.log(1, "GetDate " + ret);
            Assert.AreEqual("01/12/2009", ret);

            Transaction.delim1[0] = "<delim1>";
            Transaction.delim2[0] = "<delim2>";
            line1 = "01/12/2009<delim1>AD1<delim2>danr<delim1>Update<delim1>memberAdd=CN=marketing,OU=groups,DC=example,DC=com<delim1>memberDel=CN=marketing,OU=groups,DC=example,DC=com";

            ret = Transaction.GetDate(line1);
            Logger.log(1, "GetDate " + ret);
            Assert.AreEqual("01/12/2009", ret);

            Transaction.delim1[0] = "<field>";
            Transaction.delim2[0] = "<attr>";

            // The last field contains a | inside an attribute value; with <field> as delim1 that
            // character is plain text and does not affect the date.
            line1 = "01/12/2009<field>ADldap<attr>CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com<field>" +
                "Update<field>location=London<attr>distinguishedName=CN=ross miller,OU=LON,OU=accounts,DC=corp," +
                "DC=example,DC=com|location=Edinburgh<attr>distinguishedName=cn=ross miller,ou=edn,ou=accounts,dc=corp,dc=example,dc=com";

            ret = Transaction.GetDate(line1);
            Logger.log(1, "GetDate " + ret);
            Assert.AreEqual("01/12/2009", ret);
            Logger.log(1, "Test Process End");
            Logger.close();
        }

        /// <summary>
        /// GetResourceName is expected to return the part of the second field that comes before
        /// delim2.
        /// </summary>
        [Test]
        public void TestGetResourceName()
        {
            string[] args_cc = { "TestGetResourceName" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";
            string line1 = "01/12/2009|AD1;danr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|memberDel=CN=marketing,OU=groups,DC=example,DC=com";

            string ret = Transaction.GetResourceName(line1);
            Logger.log(1, "GetResourceName " + ret);
            Assert.AreEqual("AD1", ret);

            Transaction.delim1[0] = "<delim1>";
            Transaction.delim2[0] = "<delim2>";
            line1 = "01/12/2009<delim1>AD1<delim2>danr<delim1>Update<delim1>memberAdd=CN=marketing,OU=groups,DC=example,DC=com<delim1>memberDel=CN=marketing,OU=groups,DC=example,DC=com";

            ret = Transaction.GetResourceName(line1);
            Logger.log(1, "GetResourceName " + ret);
            Assert.AreEqual("AD1", ret);

            // now actual real format
            Transaction.delim1[0] = "<field>";
            Transaction.delim2[0] = "<attr>";

            // Here the object name is a distinguished name full of commas and = signs; the
            // resource is still the text before <attr>.
            line1 = "06/05/2014<field>ADldap<attr>CN=ross miller,OU=LON,OU=accounts,DC=corp,DC=example,DC=com<field>" +
                "Update<field>location=London<attr>distinguishedName=CN=ross miller,OU=LON,OU=accounts,DC=corp," +
                "DC=example,DC=com|location=Edinburgh<attr>distinguishedName=cn=ross miller,ou=edn,ou=accounts,dc=corp,dc=example,dc=com";

            ret = Transaction.GetResourceName(line1);
            Logger.log(1, "GetResource should be ADldap " + ret);
            Assert.AreEqual("ADldap", ret);

            Logger.log(1, "Test Process End");
            Logger.close();
        }

        /// <summary>
        /// GetResourceActions filters a list of action lines by resource name. Matching is
        /// case-sensitive: Ad1 finds nothing in a line for AD1.
        /// </summary>
        [Test]
        public void TestGetResourceActions()
        {
            string[] args_cc = { "TestGetResourceActions" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";
            string line1 = "01/12/2009|AD1;danr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|memberDel=CN=marketing,OU=groups,DC=example,DC=com";

            ArrayList arrToProcess = new ArrayList();
            ArrayList returnVals = new ArrayList();
            arrToProcess.Add(line1);

            returnVals = Transaction.GetResourceActions("AD1", arrToProcess);
            Logger.log(1, "GetResourceName " + returnVals[0]);
            Assert.AreEqual(returnVals.Count, 1);

            returnVals.Clear();  // check upper and lower case
            returnVals = Transaction.GetResourceActions("Ad1", arrToProcess);
            Logger.log(1, "GetResourceName ");
            Assert.AreEqual(returnVals.Count, 0);

            Logger.close();
        }
     
        /// <summary>
        /// GetSynchronisedAttributes is expected to return the column names found in both tables:
        /// users has three, identities two, and the shared two come back.
        /// </summary>
        [Test]
        public void TestGetSynchronisedAttributes()
        {
            string[] args_cc = { "GetSynchronisedAttributes" };
            Logger.init("2", "5", "info.txt", "debug.txt", args_cc);

            DataTable users = new DataTable();
            DataTable identities = new DataTable();

            users.Columns.Add("one");
            users.Columns.Add("two");
            users.Columns.Add("three");

            identities.Columns.Add("one");
            identities.Columns.Add("two");

            ArrayList ERArecon = new ArrayList();
            ArrayList oAttNames = new ArrayList();

            oAttNames = Transaction.GetSynchronisedAttributes(users,identities,ERArecon);
            Logger.log(1, "GetSynchronisedAttributes " + oAttNames[0]);
            Logger.log(1, "GetSynchronisedAttributes " + oAttNames[1]);

            Assert.AreEqual(oAttNames.Count,2);

            ERArecon.Add("two");
            Logger.log(1,"");
            Logger.log(1, "GetSynchronisedAttributes " + oAttNames[0]);
            Assert.AreEqual(oAttNames.Count, 2);
            Logger.close();
        }

       


        /// <summary>
        /// GetHash takes the text and the previous hash and returns a Base64 string.
        /// </summary>
        [Test]
        public void TestGetHash()
        {
            string[] args_cc = { "TestGetHash" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            string strLastHash = "";
            strLastHash = strLastHash = Transaction.GetHash("hello world", strLastHash);
            Logger.log(1, "GetHash " + strLastHash);
            // With an empty previous hash the result is a fixed value for this text, so any change
            // to the hashing shows up here.
            Assert.AreEqual("XrY7u+Ae7tCTyyK7j1rNww==", strLastHash);

            //check hash isnt same as last time
            strLastHash = Transaction.GetHash("hello world", strLastHash);
            // Only the previous-hash argument differs from the first call, and the test expects a
            // different result, so repeating the same text does not repeat the hash.
            Logger.log(1, "GetHash " + strLastHash);
            Assert.AreNotEqual("XrY7u+Ae7tCTyyK7j1rNww==", strLastHash);
            Logger.close();
        }

        /// <summary>
        /// GetUndoObjectName is expected to give the object name needed to undo an update. That is
        /// a changed account name from the last field, or a changed first RDN applied to the
        /// distinguished name, or else the object name from the second field.
        /// </summary>
        [Test]
        public void TestGetUndoObjectName()
        {
            string[] args_cc = { "GetUndoObjectName" };
            Logger.init("2", "3", "info.txt", "debug.txt", args_cc);

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";

            // test static strings

            string line = "01/12/2009|AD1;danr|Update|accountName=danr|accountName=danw";

            // The last field holds the new accountName, and that value is returned.
            string ret = Transaction.GetUndoObjectName(line, "accountName");
            Logger.log(1, "GetUndoDN " + ret);
            Assert.AreEqual("danw", ret);

            Transaction.delim1[0] = "<field>";
            Transaction.delim2[0] = "<attr>";

            // No accountName pair appears in the attribute fields, so the object name from the
            // second field comes back.
            line = "01/12/2009<field>AD1<attr>danr<field>Update<field>memberAdd=CN=marketing,OU=groups,DC=example,DC=com<field>memberDel=CN=marketing,OU=groups,DC=example,DC=com";

            ret = Transaction.GetUndoObjectName(line, "accountName"); // actually checking distinguishedName in this method
            Logger.log(1, "GetUndoObjectName " + ret);
            Assert.AreEqual("danr", ret);

            line = "01/12/2009<field>AD1<attr>danr<field>Update<field>accountName=danr<field>accountName=danw";

            ret = Transaction.GetUndoObjectName(line, "accountName");
            Logger.log(1, "GetUndoDN " + ret);
            Assert.AreEqual("danw", ret);

            // test with zero regex
            line = "12/05/2014<field>ADldap<attr>CN=karin vogt,OU=LON,OU=accounts,DC=corp,DC=example,DC=com<field>" +
                 "Update<field>CN=karin vogt<attr>title=<field>CN=karen vogt<attr>title=Sales";

            ret = Transaction.GetUndoObjectName(line, "distinguishedName");
            Logger.log(1, "GetUndoObjectName " + ret);
            // The CN pair at the start of the last field replaces the first RDN of the object's
            // distinguished name, keeping its OU and DC parts.
            Assert.AreEqual("CN=karen vogt,OU=LON,OU=accounts,DC=corp,DC=example,DC=com", ret);

            // test with non zero regex

            line = "12/05/2014<field>ADldap<attr>UID=101,OU=LON,OU=accounts,DC=corp,DC=example,DC=com<field>" +
                   "Update<field>UID=101<attr>title=<field>UID=102<attr>title=Sales";

            ret = Transaction.GetUndoObjectName(line, "distinguishedName");
            Logger.log(1, "GetUndoObjectName " + ret);
            // The same swap works when the first RDN is a UID rather than a CN.
            Assert.AreEqual("UID=102,OU=LON,OU=accounts,DC=corp,DC=example,DC=com", ret);

            // test with not matching distinguishedName and should not say its recon key
            line = "12/05/2014<field>ADldap<attr>UID=101,OU=LON,OU=accounts,DC=corp,DC=example,DC=com<field>" +
                  "Update<field>title=<field>title=Sales";

            ret = Transaction.GetUndoObjectName(line, "distinguishedName");
            Logger.log(1, "GetUndoObjectName " + ret);
            // With no RDN pair in the attribute fields, the object's distinguished name is
            // returned unchanged.
            Assert.AreEqual("UID=101,OU=LON,OU=accounts,DC=corp,DC=example,DC=com", ret);

            Logger.close();
        }
        
    /// <summary>
    /// SetResource is expected to replace only the resource part of the second field and return the
    /// rest of the line unchanged, whichever delimiters are set.
    /// </summary>
    [Test]
        public void TestSetResource()
        {
            string[] args_cc = { "TestSetResource" };
            Logger.init("2", "5", "info.txt", "debug.txt", args_cc);

            Transaction.delim1[0] = "|";
            Transaction.delim2[0] = ";";
            string line1 = "01/12/2009|AD1;danr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|memberDel=CN=marketing,OU=groups,DC=example,DC=com";
            string newResource = "AD2";

            string ret = Transaction.SetResource(line1, newResource);  // delim1 =|, delim2 = ;
            Logger.log(1, "GetSetResource " + ret);
            Assert.AreEqual("01/12/2009|AD2;danr|Update|memberAdd=CN=marketing,OU=groups,DC=example,DC=com|memberDel=CN=marketing,OU=groups,DC=example,DC=com", ret);

            Transaction.delim1[0] = "<delim1>";
            Transaction.delim2[0] = "<delim2>";
            line1 = "01/12/2009<delim1>AD1<delim2>danr<delim1>Update<delim1>memberAdd=CN=marketing,OU=groups,DC=example,DC=com<delim1>memberDel=CN=marketing,OU=groups,DC=example,DC=com";

            ret = Transaction.SetResource(line1, newResource);
            Logger.log(1, "GetSetResource " + ret);
            Assert.AreEqual("01/12/2009<delim1>AD2<delim2>danr<delim1>Update<delim1>memberAdd=CN=marketing,OU=groups,DC=example,DC=com<delim1>memberDel=CN=marketing,OU=groups,DC=example,DC=com", ret);

            Logger.close();
        }

    }

}
