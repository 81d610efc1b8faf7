/*
 * Exercises the static Transforms helpers through NUnit tests. Each test opens the static Logger
 * with init, feeds sample strings or DataTable rows into Transforms.Transform, Concatenate,
 * TitleCase, CommaForm, SortList, SplitNumeric, CheckUnique or UpdateBlankValue, logs the result
 * and asserts the expected output. Transform rules are written as a string of steps, each ending
 * in ';', applied left to right so that each step receives the previous step's output. Logger and
 * the process current directory are shared state: each test closes Logger at its end, and the
 * lookup and split-numeric tests move into a UnitTest directory, the lookup test stepping back out
 * with '..'.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Collections;
using System.Security.Policy;
using System.Data;
using NUnit.Framework;
using System.Diagnostics;

namespace CALLABEX
{
    /// <summary>
    /// Holds only test methods and no fields; every test builds its own Hashtable, DataTable or
    /// strings, so nothing passes between tests except the static Logger and the current directory.
    /// </summary>
    internal class TestTransforms1
	{
		/// <summary>
		/// Marked non-parallel along with TestUpdateBlankValues; checks that Concatenate fills
		/// target columns of a row from %column% placeholders, and that a concatifnull rule only
		/// writes when the target is blank.
		/// </summary>
		[TestAttribute()]
		[NonParallelizable()]
		public void TestConcat()
		{
			string[] args = { "TestConcat" };
			// Logger is used through static calls, so it is opened here with the test name in args
			// and closed at the end of the test; the two leading strings and the file names are
			// passed as given.
			Logger.init("2", "5", "info.txt", "debug.txt", args);
			Hashtable concat = new Hashtable();
			DataTable inputData = new DataTable();
			DataRow row = inputData.NewRow();
			List<string> changedCols = new List<string>();

			// Keys are target column names and values are rules: the prefix before the first colon
			// picks the mode, and %name% marks a value read from another column of the same row,
			// so %lastName%, %firstName% gives Brown, Alan.
			concat.Add("fullName", "concat:%lastName%, %firstName%");
			// The email rule reads givenName, so its result depends on whether givenName has
			// already been filled.
			concat.Add("email", "concat:%givenName%.%lastName%@example.com:,,,");
			concat.Add("givenName", "concatifnull:%firstName%");

			// The columns are added before NewRow so the row gets all five; setting row[...] for a
			// column the table lacks would throw.
			inputData.Columns.Add("lastName");
			inputData.Columns.Add("firstName");
			inputData.Columns.Add("givenName");
			inputData.Columns.Add("fullName");
			inputData.Columns.Add("email");
			row = inputData.NewRow();

			row["firstName"] = "Alan";
			row["lastName"] = "Brown";
			// givenName starts blank so the concatifnull rule fires for this row.
			row["givenName"] = "";
			inputData.Rows.Add(row);
			changedCols.Add("fullName");
			changedCols.Add("givenName");
			changedCols.Add("email");
			// Concatenate writes straight into row, which is already in inputData, so the Select
			// below sees the new values.
			Transforms.Concatenate(changedCols, concat, row);
			Logger.log(1, "Concats " + row["fullName"]);
			Logger.log(1, "Concats " + row["email"]);

			// DataTable.Select takes a filter expression and returns matching rows; only one row
			// matches here, so result[0] is that row.
			DataRow[] result = inputData.Select("firstName = 'Alan'");

			Logger.log(5, "Number rows " + result.Length);
			Assert.AreEqual("Brown, Alan", result[0]["fullName"].ToString());
			Assert.AreEqual("Alan.Brown@example.com", result[0]["email"].ToString());
			Assert.AreEqual("Alan", result[0]["givenName"].ToString()); // Added as givenName is blank

			row = inputData.NewRow();
			row["firstName"] = "Robert";
			row["lastName"] = "Gray";
			row["givenName"] = "Bob";
			inputData.Rows.Add(row);
			Transforms.Concatenate(changedCols, concat, row);
			Logger.log(1, "Concats " + row["givenName"]);
			result = inputData.Select("firstName = 'Robert'");
			Logger.log(5, "Number rows " + result.Length);
			Assert.AreEqual("Bob", result[0]["givenName"].ToString());
			Assert.AreEqual("Bob.Gray@example.com", result[0]["email"].ToString());

			Logger.log(1, "Test Process End");
			Logger.close();
		}

		[TestAttribute()]
		public void TestEvaluate1()
		{
			string[] args = { "TestEvaluate" };
			Logger.init("2", "3", "info.txt", "debug.txt", args);
			Hashtable evaluate = new Hashtable();
			Logger.close();
		}

		/// <summary>
		/// Drives Transform with split and comma rules on a three-word name. A leftN or rightN step
		/// is followed by its separator character: the value is split on it, leftN takes the Nth
		/// part from the start (0 first) and rightN the Nth from the end, with parts trimmed.
		/// </summary>
		[TestAttribute()]
		public void TestEvaluate2()
		{
			string[] args = { "TestEvaluate" };
			Logger.init("2", "3", "info.txt", "debug.txt", args);
			Hashtable evaluate = new Hashtable();
			string trans;
			string val;

			// comma moves the last word to the front followed by a comma: Oliver J Dunmore becomes
			// Dunmore, Oliver J.
			trans = "comma;";
			val = "Oliver J Dunmore";
			string newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Dunmore, Oliver J", newEvaluate);

			trans = "left0 ;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver", newEvaluate);

			trans = "left1 ;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("J", newEvaluate);

			trans = "left2 ;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Dunmore", newEvaluate);

			// With three space-separated parts the valid indices are 0 to 2, so left3 and left4
			// give an empty string.
			trans = "left3 ;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("", newEvaluate);

			trans = "left4 ;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("", newEvaluate);

			// When the separator does not occur in the value at all, the whole value comes back
			// whatever the index, as left0, and left4, show here.
			trans = "left0,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver J Dunmore", newEvaluate);

			trans = "left4,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver J Dunmore", newEvaluate);

			// rightN counts from the end: right0 is Dunmore, right2 is Oliver, and right4 is past
			// the start, so it gives an empty string.
			trans = "right0 ;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Dunmore", newEvaluate);

			trans = "right2 ;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver", newEvaluate);

			trans = "right4 ;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("", newEvaluate);

			trans = "right0,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver J Dunmore", newEvaluate);

			trans = "right4,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver J Dunmore", newEvaluate);


			// Steps chain: comma first gives Dunmore, Oliver J, then left0, splits that on the
			// comma and keeps Dunmore.
			trans = "comma;"
				+ "left0,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Dunmore", newEvaluate);

			// The second part after the comma is ' Oliver J'; the expected Oliver J shows that the
			// part is trimmed.
			trans = "comma;"
				+ "left1,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver J", newEvaluate);

			// Only two comma parts exist, so index 2 falls outside and gives an empty string,
			// unlike the case where the separator is absent.
			trans = "comma;"
				+ "left2,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("", newEvaluate);

			trans = "comma;"
				+ "right0,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver J", newEvaluate);

			trans = "comma;"
				+ "right1,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Dunmore", newEvaluate);

			// Dunmore, Oliver J has no period, so right0. returns the whole comma form unchanged.
			trans = "comma;"
				+ "right0.;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Dunmore, Oliver J", newEvaluate);

			trans = "comma;"
				+ "right2,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("", newEvaluate);

			// nocomma undoes comma, so the pair returns the original val.
			trans = "comma;"
				+ "nocomma;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual(val, newEvaluate);

			Logger.log(1, "Test Process End");
			Logger.close();
		}

		/// <summary>
		/// Resolves values through CSV files named in the rule; the file name is relative, which is
		/// why the test moves into UnitTest first and moves back with '..' at the end.
		/// </summary>
		[TestAttribute()]
		public void TestLookup()
		{
			string[] args = { "TestEvaluate" };
			Logger.init("2", "3", "info.txt", "debug.txt", args);
			Hashtable evaluate = new Hashtable();
			string path;

			// Set the current directory.
			path = Directory.GetCurrentDirectory();
			Logger.log(1, "Current Directory is " + path);
			// SetCurrentDirectory changes the directory for the whole process, so any other test
			// reading relative paths while this runs would see UnitTest as its base.
			Directory.SetCurrentDirectory("UnitTest");
			path = Directory.GetCurrentDirectory();
			Logger.log(1, "Current Directory is " + path);

			string trans;
			string val;

			// lookup=file maps the input value to a code from that file; the second argument names
			// the field being transformed, city here and OU below.
			trans = "lookup=city1.csv;";
			val = "Edinburgh";
			string newEvaluate = Transforms.Transform(trans, "city", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("EDN", newEvaluate);

			val = "Edinburghzz";
			newEvaluate = Transforms.Transform(trans, "city", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			// A value not found in city1.csv yields DEFAULT, whereas the same miss with city2.csv
			// and field OU below returns the input Edinburghzz unchanged.
			Assert.AreEqual("DEFAULT", newEvaluate);

			trans = "lookup=city2.csv;";
			val = "Edinburgh";
			newEvaluate = Transforms.Transform(trans, "OU", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("EDIN", newEvaluate);

			val = "Edinburghzz";
			newEvaluate = Transforms.Transform(trans, "OU", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Edinburghzz", newEvaluate);

			// Reset 
			Directory.SetCurrentDirectory("..");
			path = Directory.GetCurrentDirectory();
			Logger.log(1, "Current Directory is " + path);

			Logger.log(1, "Test Process End");
			Logger.close();
		}

		/// <summary>
		/// Replace steps take the form replace/pattern/replacement/; where pattern is a regular
		/// expression and the replacement may use group references such as $1.
		/// </summary>
		[TestAttribute()]
		public void TestReplace()
		{
			string[] args = { "TestReplace" };
			Logger.init("2", "5", "info.txt", "debug.txt", args);
			Hashtable evaluate = new Hashtable();
			string trans;
			string val;

			// The alternation Staff-|staff- removes either casing of the prefix, leaving 75151.
			trans = "replace/Staff-|staff-/;";
			val = "Staff-75151";
			string newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("75151", newEvaluate);

			// (?i) makes the class case-insensitive, so every letter and hyphen is removed and
			// only the digits remain.
			trans = "replace/" + @"(?i)[a-z-]" + "//;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("75151", newEvaluate);

			// The whole of Staff-75151 matches, with group 1 capturing the digits, so $1 leaves
			// 75151; -* also allows zero hyphens, which the next case, Staff75151, relies on.
			trans = "replace/" + @"[a-zA-Z]+-*(\d*)" + "/$1/;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("75151", newEvaluate);

			val = "Staff75151";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("75151", newEvaluate);

			val = "";
			// ^$ matches the empty string, so an empty value is replaced by Yes; this shows that
			// empty input still reaches the pattern.
			trans = "replace/" + @"^$" + "/Yes/;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Yes", newEvaluate);

			// The two replace steps run in order, each on the previous output; both are anchored
			// with ^, so 0131 225 0000 is untouched because it does not start with 225.
			trans = "replace/" + @"^225" + "/" + @"0131 225" + "/;"
						+ "replace/" + @"^212" + "/" + @"01256 212" + "/;";
			val = "225 0000";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("0131 225 0000", newEvaluate);

			val = "0131 225 0000";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("0131 225 0000", newEvaluate);

			val = "212 00000";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("01256 212 00000", newEvaluate);

			// A third step shows the ordering: 225 0000 first becomes 0131 225 0000, then ^01
			// turns it into +44(0)131 225 0000, so a number already starting with 0131 reaches the
			// same result.
			trans = "replace/" + @"^225" + "/" + @"0131 225" + "/;"
						+ "replace/" + @"^212" + "/" + @"01256 212" + "/;"
						+ "replace/" + @"^01" + "/" + @"+44(0)1" + "/;";
			val = "0131 225 0000";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("+44(0)131 225 0000", newEvaluate);

			val = "225 0000";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("+44(0)131 225 0000", newEvaluate);

			val = "013 12250 000";
			// Spaces are stripped first, leaving the 11 digits 01312250000; the second pattern
			// then groups them 4, 3 and 4 as 0131 225 0000, and the {3,6} range allows a last
			// group of three to six digits.
			trans = "replace/" + @" " + "/" + @"" + "/;"
						+ "replace/" + @"(\d{4})(\d{3})(\d{3,6})" + "/" + @"$1 $2 $3" + "/;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("0131 225 0000", newEvaluate);

			Logger.log(1, "Test Process End");	
			Logger.close();
		}

		/// <summary>
		/// tolower and toupper change the whole string, while title capitalises the first letter of
		/// each word and lowercases the rest, so SALES &amp; MARKETING becomes Sales &amp;
		/// Marketing with the &amp; left as it is.
		/// </summary>
		[TestAttribute()]
		public void TestTitle()
		{
			string[] args = { "TestEvaluate" };
			Logger.init("2", "3", "info.txt", "debug.txt", args);
			Hashtable evaluate = new Hashtable();
			string trans;
			string val;

			trans = "tolower;";
			val = "Oliver J Dunmore";
			string newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("oliver j dunmore", newEvaluate);

			trans = "tolower;" + "title;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver J Dunmore", newEvaluate);

			trans = "toupper;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("OLIVER J DUNMORE", newEvaluate);

			trans = "toupper;" + "title;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver J Dunmore", newEvaluate);

			val = "    Oliver J Dunmore   ";
			// trim removes the leading and trailing spaces; the single inner spaces stay.
			trans = "trim;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver J Dunmore", newEvaluate);

			val = "SALES & MARKETING";
			trans = "title;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Sales & Marketing", newEvaluate);

			Logger.log(1, "Test Process End");
			Logger.close();
		}

		/// <summary>
		/// Applies split rules to LDAP-style distinguished names and email addresses. The second
		/// name shows that a comma escaped with a backslash is not a split point, and that spaces
		/// around = and , are trimmed from each part.
		/// </summary>
		[TestAttribute()]
		public void TestSplit1()
		{
			string[] args = { "TestEvaluate" };
			Logger.init("2", "5", "info.txt", "debug.txt", args);
			Hashtable evaluate = new Hashtable();
			string trans;
			string val;

			val = "CN=Oliver Dunmore,OU=Users,OU=Edinburgh,DC=example,DC=com";
			// left0, keeps CN=Oliver Dunmore, then right0= keeps the last part after =, which is
			// Oliver Dunmore.
			trans = "left0,;right0=;";
			string newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Oliver Dunmore", newEvaluate);

			val = "CN=Dunmore\\, Oliver,OU = Users, OU = Edinburgh,DC = example,DC = com";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual(@"Dunmore\, Oliver", newEvaluate);

			// Counting from the end, right2, picks OU = Edinburgh (0 is DC = com, 1 is DC =
			// example); left0, then finds no comma and keeps it whole, and right0= gives the
			// trimmed Edinburgh.
			trans = "right2,;left0,;right0=;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Edinburgh", newEvaluate);

			// Counting from the start, index 2 is also OU = Edinburgh, because the escaped comma
			// inside the CN part does not split it.
			trans = "left2,;right0=;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Edinburgh", newEvaluate);

			// left1= takes the second part after =, the same Edinburgh that right0= gives for this
			// two-part value.
			trans = "right2,;left1=;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Edinburgh", newEvaluate);

			// The two spaces after the comma are trimmed from the last part, giving Alan.
			val = "Small,  Alan";
			trans = "right0,;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Alan", newEvaluate);



			val = "peter.hall@example.com";
			// The order of steps decides what each one sees: splitting on @ first gives
			// peter.hall, then the dot split gives peter.
			trans = "left0@;left0.;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("peter", newEvaluate);

			// Reversed, the dot split gives peter, which has no @, so left0@ returns it whole;
			// both orders arrive at peter.
			trans = "left0.;left0@;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("peter", newEvaluate);

			// Empty input stays empty through both steps.
			val = "";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("", newEvaluate);

			// With neither a dot nor @ present, each step returns the value unchanged.
			val = "peter_hall example com";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("peter_hall example com", newEvaluate);

			Logger.log(1, "Test Process End");
			Logger.close();
		}

		[TestAttribute()]
		public void TestSplit2()
		{
			string[] args = { "TestSplit" };
			Logger.init("2", "3", "info.txt", "debug.txt", args);
			Hashtable evaluate = new Hashtable();
			string trans;
			string val;

			val = "oliver.dunmore@example.com";
			trans = "split0@;";
			string newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("oliver.dunmore", newEvaluate);

			trans = "split0@;split0.;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("oliver", newEvaluate);

			trans = "split0@;split1.;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("dunmore", newEvaluate);

			// split0. returns dunmore, the part before the period.
			val = "dunmore. oliver";
			trans = "split0.;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("dunmore", newEvaluate);

			trans = "split0.;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("dunmore", newEvaluate);

			Logger.log(1, "Test Process End");
			Logger.close();
		}

		/// <summary>
		/// Calls TitleCase and CommaForm directly rather than through a rule string. TitleCase
		/// capitalises the first letter of each word and lowercases the rest; a word starting with
		/// a non-letter, as in (1f1), keeps its lowercase letters.
		/// </summary>
		[TestAttribute()]
		public void TestTitlecase()
		{
			string[] args = { "TestTitlecase" };
			Logger.init("2", "3", "info.txt", "debug.txt", args);
			string s1;
			string result;

			s1 = "DUNMORE";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + "=" + result + ".");
			Assert.AreEqual("Dunmore", result);

			s1 = "DUNMORE, oliver";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + "=" + result + ".");
			Assert.AreEqual("Dunmore, Oliver", result);

			s1 = "(1f1) 7 Harbour Street";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + "=" + result + ".");
			Assert.AreEqual("(1f1) 7 Harbour Street", result);

			s1 = "";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + "=" + result + ".");
			Assert.AreEqual("", result);

			// A double or trailing space keeps its place, and a leading space is trimmed.
			s1 = " JANE  doe ";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + "=" + result + ".");
			Assert.AreEqual("Jane  Doe ", result);

			// Each casing of mc intosh comes out as Mc Intosh: the two words are cased separately,
			// with no special joining of the Mc prefix.
			s1 = "mc intosh";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + " >" + result);
			Assert.AreEqual("Mc Intosh", result);

			s1 = "mc Intosh";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + " >" + result);
			Assert.AreEqual("Mc Intosh", result);

			s1 = "Mc Intosh";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + " >" + result);
			Assert.AreEqual("Mc Intosh", result);

			s1 = "Mc intosh";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + " >" + result);
			Assert.AreEqual("Mc Intosh", result);

			s1 = "Mc INTOSH";
			result = Transforms.TitleCase(s1);
			Logger.log(1, "Titlecase " + s1 + " >" + result);
			Assert.AreEqual("Mc Intosh", result);

			// With true, CommaForm moves the last word to the front, giving Dunmore, Oliver J;
			// with false, a value without a comma comes back as it was.
			s1 = "Oliver J Dunmore";
			result = Transforms.CommaForm(s1, "true");
			Logger.log(1, "ToCommaForm true " + s1 + " >" + result + "<");
			Assert.AreEqual("Dunmore, Oliver J", result);

			result = Transforms.CommaForm(s1, "false");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + result + "<");
			Assert.AreEqual("Oliver J Dunmore", result);

			// From here the results are only logged, not asserted, recording CommaForm output for
			// names already in comma form, names with Mc, single words and the empty string.
			s1 = "Dunmore, Oliver J";
			Logger.log(1, "ToCommaForm true " + s1 + " >" + Transforms.CommaForm(s1, "true") + "<");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + Transforms.CommaForm(s1, "false") + "<");

			s1 = "Bob Mc Intosh";
			Logger.log(1, "ToCommaForm true " + s1 + " >" + Transforms.CommaForm(s1, "true") + "<");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + Transforms.CommaForm(s1, "false") + "<");

			s1 = "Mc Intosh, Bob";
			Logger.log(1, "ToCommaForm true " + s1 + " >" + Transforms.CommaForm(s1, "true") + "<");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + Transforms.CommaForm(s1, "false") + "<");

			s1 = "Dunmore";
			Logger.log(1, "ToCommaForm true " + s1 + " >" + Transforms.CommaForm(s1, "true") + "<");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + Transforms.CommaForm(s1, "false") + "<");

			s1 = "Mc Intosh";
			Logger.log(1, "ToCommaForm true " + s1 + " >" + Transforms.CommaForm(s1, "true") + "<");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + Transforms.CommaForm(s1, "false") + "<");

			s1 = "";
			Logger.log(1, "ToCommaForm true " + s1 + " >" + Transforms.CommaForm(s1, "true") + "<");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + Transforms.CommaForm(s1, "false") + "<");

			s1 = "O Dunmore";
			Logger.log(1, "ToCommaForm true " + s1 + " >" + Transforms.CommaForm(s1, "true") + "<");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + Transforms.CommaForm(s1, "false") + "<");

			s1 = "A Mc Intosh";
			Logger.log(1, "ToCommaForm true " + s1 + " >" + Transforms.CommaForm(s1, "true") + "<");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + Transforms.CommaForm(s1, "false") + "<");

			s1 = "";
			Logger.log(1, "ToCommaForm true " + s1 + " >" + Transforms.CommaForm(s1, "true") + "<");
			Logger.log(1, "ToCommaForm false " + s1 + " >" + Transforms.CommaForm(s1, "false") + "<");
			Logger.log(1, "Test Process End");
			Logger.close();
		}

		/// <summary>
		/// truncateN keeps the first N characters: 0 gives an empty string, 1 gives I, and 4 on the
		/// three-letter Ian keeps all of it rather than failing.
		/// </summary>
		[TestAttribute()]
		public void TestTruncate()
		{
			string[] args = { "TestTruncate" };
			Logger.init("2", "3", "info.txt", "debug.txt", args);
			Hashtable evaluate = new Hashtable();
			string trans;
			string val;

			val = "Ian";
			trans = "truncate0;";
			string newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("", newEvaluate);

			trans = "truncate1;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("I", newEvaluate);

			trans = "truncate4;";
			newEvaluate = Transforms.Transform(trans, "test", val, evaluate, ":");
			Logger.log(1, "Evaluate " + trans + " " + val + " = " + newEvaluate);
			Assert.AreEqual("Ian", newEvaluate);

			Logger.log(1, "Test Process End");
			Logger.close();
		}

		/// <summary>
		/// SortList splits on the given separator, sorts the items in ascending order and joins
		/// them with the same separator; a word sorts before a longer word that starts with it, so
		/// apple precedes apples.
		/// </summary>
		[TestAttribute()]
		public void TestSortList()
		{
			string[] args = { "TestSort" };
			Logger.init("2", "5", "info.txt", "debug.txt", args);

			string list = "a,f,e,d,b,c";
			string result = Transforms.SortList(list, ",");

			Logger.log(1, "sorted " + result);
			Assert.AreEqual("a,b,c,d,e,f", result);

			list = "bananas,apples,pears,oranges,grapes,grapefruit,apple,lemon";
			result = Transforms.SortList(list, ",");

			Logger.log(1, "sorted " + result);
			Assert.AreEqual("apple,apples,bananas,grapefruit,grapes,lemon,oranges,pears", result);
			Logger.log(1, "Test Process End");
			Logger.close();
		}

		/// <summary>
		/// SplitNumeric puts the letters before the first digit in result[0], so Active1Directory1
		/// gives Active; when the value ends in digits after its letters, as in AD11, result[1]
		/// holds them, here 11.
		/// </summary>
		[TestAttribute()]
		public void TestSplitNumeric()
		{
			string[] args = { "TestPasswdGen" };
			Logger.init("2", "3", "info.txt", "debug.txt", args);

			// Set the current directory.
			string path = Directory.GetCurrentDirectory();
			Logger.log(1, "Current Directory is " + path);
			Directory.SetCurrentDirectory("UnitTest");
			path = Directory.GetCurrentDirectory();
			Logger.log(1, "Current Directory is " + path);
			string[] result;

			string list = "AD11";
			result = Transforms.SplitNumeric(list);
			Logger.log(1, "splitNumeric " + list + " " + result[0] + " " + result[1]);
			Assert.AreEqual("AD", result[0]);
			Assert.AreEqual("11", result[1]);

			list = "ActiveDirectory1";
			result = Transforms.SplitNumeric(list);
			Logger.log(1, "splitNumeric " + list + " " + result[0] + " " + result[1]);
			Assert.AreEqual("ActiveDirectory", result[0]);
			Assert.AreEqual("1", result[1]);

			list = "ActiveDirectory";
			result = Transforms.SplitNumeric(list);
			Logger.log(1, "splitNumeric " + list + " " + result[0]);
			Assert.AreEqual("ActiveDirectory", result[0]);

			list = "Active1Directory1";
			result = Transforms.SplitNumeric(list);
			Logger.log(1, "splitNumeric " + list + " " + result[0]);
			Assert.AreEqual("Active", result[0]);

			Logger.log(1, "Test Process End");
			Logger.close();
		}

		/// <summary>
		/// Expects CheckUnique to throw for this table: the only values that clash are Alan Brown
		/// and Alan BROWN, which differ only in case, so the test treats a case-only difference as
		/// a duplicate.
		/// </summary>
		[TestAttribute()]
		public void TestUnique()
		{
			string[] args = { "TestUnique" };
			Logger.init("2", "5", "info.txt", "debug.txt", args);

			DataTable dt = new DataTable();
			dt.Columns.Add("CN");
			DataRow dr = dt.NewRow();
			dr["CN"] = "Bruce Green";
			dt.Rows.Add(dr);
			dr = dt.NewRow();
			dr["CN"] = "Alan Brown";
			dt.Rows.Add(dr);
			dr = dt.NewRow();
			dr["CN"] = "Alan BROWN";
			dt.Rows.Add(dr);

			// fromMatrix is keyed by column name, here CN alone; unique starts empty and is
			// reassigned from the return value only when no exception occurs.
			Hashtable fromMatrix = new Hashtable
			{
				{ "CN", "" }
			};

			Hashtable unique = new Hashtable();
			string result = "Unique";
			// A thrown exception is the signal for a duplicate: its message is logged and result
			// switches to NotUnique, which the assert requires.
			try
			{
				unique = Transforms.CheckUnique(dt, fromMatrix, unique);
			}
			catch (Exception e)
			{
				Logger.log(1, "Unique fail " + e.Message);
				result = "NotUnique";
			}

			
			Logger.log(1, "CheckUnique return = " + result);
			Assert.AreEqual("NotUnique", result);

			Logger.log(1, "Test Process End");
			Logger.close();
		}

		/// <summary>
		/// UpdateBlankValue(old, new, ...) returns new when old is blank or equal to new ignoring
		/// case, and an empty string when they differ; both blank gives blank. The third argument
		/// is a descriptive string in each call.
		/// </summary>
		[TestAttribute()]
		[NonParallelizable()]
		public void TestUpdateBlankValues()
		{
			string[] args = { "TestUpdateBlankValues" };
			Logger.init("2", "3", "info.txt", "debug.txt", args);

			string result = Transforms.UpdateBlankValue("", "good", "blank old value");
			Logger.log(1, "UpdateBlankValue " + result);
			Assert.AreEqual("good", result);
			result = Transforms.UpdateBlankValue("Good", "good", "different cases");
			Logger.log(1, "UpdateBlankValue " + result);
			Assert.AreEqual("good", result);
			result = Transforms.UpdateBlankValue("bad", "good", "different values");
			Logger.log(1, "UpdateBlankValue " + result);
			Assert.AreEqual("", result);
			result = Transforms.UpdateBlankValue("", "", "both blank");
			Logger.log(1, "UpdateBlankValue " + result);
			Assert.AreEqual("", result);

			Logger.log(1, "Test Process End");
			Logger.close();
		}

	}
}
