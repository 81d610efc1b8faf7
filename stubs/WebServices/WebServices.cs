// Stand-in for the Salesforce SOAP API proxy (enterprise WSDL) that Sforce.cs uses: login, query, queryAll
// and queryMore over User and UserLogin, create, update and logout. Only the members Sforce.cs uses. There is
// no SOAP here: the "server" is an XML file named by the environment variable CALLABEX_SFORCE_STORE (default
// sforce.xml in the current directory, which the programs set to the properties file's folder). Url and the
// serverUrl that login hands back are that file's full path. The store holds <User> and <UserLogin> elements
// whose child elements are the fields; a User's password attribute is its login password.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

namespace WebServices
{
    public class sObject
    {
        public string Id { get; set; }
        public string[] fieldsToNull { get; set; }
    }

    public class User : sObject
    {
        public string Alias { get; set; }
        public string City { get; set; }
        public string CommunityNickname { get; set; }
        public string CompanyName { get; set; }
        public string Country { get; set; }
        public string CreatedById { get; set; }
        public DateTime? CreatedDate { get; set; }
        public string Department { get; set; }
        public string Division { get; set; }
        public string Email { get; set; }
        public string EmailEncodingKey { get; set; }
        public string EmployeeNumber { get; set; }
        public string Extension { get; set; }
        public string Fax { get; set; }
        public string FirstName { get; set; }
        public bool? IsActive { get; set; }
        public string LanguageLocaleKey { get; set; }
        public DateTime? LastLoginDate { get; set; }
        public string LastName { get; set; }
        public DateTime? LastPasswordChangeDate { get; set; }
        public string LocaleSidKey { get; set; }
        public string ManagerId { get; set; }
        public string MobilePhone { get; set; }
        public string Name { get; set; }
        public string Phone { get; set; }
        public string PostalCode { get; set; }
        public string ProfileId { get; set; }
        public string State { get; set; }
        public string Street { get; set; }
        public string TimeZoneSidKey { get; set; }
        public string Title { get; set; }
        public string UserType { get; set; }
        public string Username { get; set; }
    }

    public class UserLogin : sObject
    {
        public bool? IsFrozen { get; set; }
    }

    public class LoginResult
    {
        public string serverUrl { get; set; }
        public string sessionId { get; set; }
    }

    public class SessionHeader
    {
        public string sessionId { get; set; }
    }

    public class QueryOptions
    {
        public int batchSize { get; set; }
        public bool batchSizeSpecified { get; set; }
    }

    public class QueryResult
    {
        public bool done { get; set; }
        public string queryLocator { get; set; }
        public sObject[] records { get; set; }
        public int size { get; set; }
    }

    public class SaveResult
    {
        public Error[] errors { get; set; }
        public string id { get; set; }
        public bool success { get; set; }
    }

    public class Error
    {
        public string message { get; set; }
        public string statusCode { get; set; }
    }

    public class SforceService : IDisposable
    {
        // SELECT f1,f2 FROM Type [WHERE field = 'value'], the value escaped with backslashes.
        private static readonly Regex rxQuery = new Regex(@"^\s*select\s+(.+?)\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
        private static readonly string[] aRequired = { "Username", "LastName", "Email", "Alias", "TimeZoneSidKey", "LocaleSidKey", "EmailEncodingKey", "LanguageLocaleKey", "ProfileId" };

        private string strSession, strUserId;
        private readonly Dictionary<string, Tuple<List<sObject>, int>> htLocators = new Dictionary<string, Tuple<List<sObject>, int>>();

        public string Url { get; set; }
        public SessionHeader SessionHeaderValue { get; set; }
        public QueryOptions QueryOptionsValue { get; set; }

        public SforceService()
        {
            string strStore = Environment.GetEnvironmentVariable("CALLABEX_SFORCE_STORE");
            Url = Path.GetFullPath(string.IsNullOrEmpty(strStore) ? "sforce.xml" : strStore);
        }

        /// <summary>Checks the user's password; an inactive or frozen user cannot log in.</summary>
        public LoginResult login(string username, string password)
        {
            XDocument doc = XDocument.Load(Url);
            XElement user = doc.Root.Elements("User").FirstOrDefault(u => string.Equals(Value(u, "Username"), username, StringComparison.OrdinalIgnoreCase));
            if (user == null || (string)user.Attribute("password") != password || Value(user, "IsActive") == "false"
                || doc.Root.Elements("UserLogin").Any(l => Value(l, "UserId") == Value(user, "Id") && Value(l, "IsFrozen") == "true"))
            {
                throw new Exception("INVALID_LOGIN: Invalid username, password, security token; or user locked out.");
            }
            strSession = Guid.NewGuid().ToString("N");
            strUserId = Value(user, "Id");
            return new LoginResult { serverUrl = Url, sessionId = strSession };
        }

        public QueryResult queryAll(string queryString)
        {
            // The store keeps no deleted records, so queryAll finds what query finds.
            return query(queryString);
        }

        public QueryResult query(string queryString)
        {
            Match m = rxQuery.Match(queryString);
            if (!m.Success)
            {
                throw new Exception("MALFORMED_QUERY: " + queryString);
            }
            Type type = typeof(sObject).Assembly.GetType("WebServices." + m.Groups[2].Value, false, true);
            if (type == null || !type.IsSubclassOf(typeof(sObject)))
            {
                throw new Exception("INVALID_TYPE: sObject type '" + m.Groups[2].Value + "' is not supported.");
            }
            PropertyInfo[] aFields = m.Groups[1].Value.Split(',').Select(s => Field(type, s.Trim())).ToArray();
            string strValue = Regex.Replace(m.Groups[4].Value, @"\\(.)", "$1");

            List<sObject> alRecords = new List<sObject>();
            foreach (XElement e in Open().Root.Elements(type.Name))
            {
                // SOQL compares text without regard to case; a missing field equals ''.
                if (m.Groups[3].Success && !string.Equals(Value(e, m.Groups[3].Value) ?? "", strValue, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                sObject o = (sObject)Activator.CreateInstance(type);
                foreach (PropertyInfo p in aFields)
                {
                    string s = Value(e, p.Name);
                    p.SetValue(o, s == null ? null : p.PropertyType == typeof(string) ? s : p.PropertyType == typeof(bool?) ? (object)XmlConvert.ToBoolean(s) : XmlConvert.ToDateTime(s, XmlDateTimeSerializationMode.RoundtripKind));
                }
                alRecords.Add(o);
            }
            return Page(alRecords, 0);
        }

        public QueryResult queryMore(string queryLocator)
        {
            CheckSession();
            Tuple<List<sObject>, int> cursor;
            if (queryLocator == null || !htLocators.TryGetValue(queryLocator, out cursor))
            {
                throw new Exception("INVALID_QUERY_LOCATOR: invalid query locator");
            }
            htLocators.Remove(queryLocator);
            return Page(cursor.Item1, cursor.Item2);
        }

        /// <summary>Creates Users with the given fields; it fills Id, Name, CreatedById, CreatedDate,
        /// IsActive, and adds the user's UserLogin.</summary>
        public SaveResult[] create(sObject[] sObjects)
        {
            XDocument doc = Open();
            List<SaveResult> alResults = new List<SaveResult>();
            foreach (sObject o in sObjects)
            {
                User user = o as User;
                if (user == null)
                {
                    alResults.Add(Fail("INVALID_TYPE", "create is offered for User only"));
                    continue;
                }
                XElement e = new XElement("User");
                Set(e, user);
                string[] aMissing = aRequired.Where(f => Value(e, f) == null).ToArray();
                if (aMissing.Length > 0)
                {
                    alResults.Add(Fail("REQUIRED_FIELD_MISSING", "Required fields are missing: [" + string.Join(", ", aMissing) + "]"));
                    continue;
                }
                if (doc.Root.Elements("User").Any(u => string.Equals(Value(u, "Username"), user.Username, StringComparison.OrdinalIgnoreCase)))
                {
                    alResults.Add(Fail("DUPLICATE_USERNAME", "Duplicate Username."));
                    continue;
                }
                string strId = NewId(doc, "User", "005");
                e.AddFirst(new XElement("Id", strId));
                SetValue(e, "CreatedById", strUserId);
                SetValue(e, "CreatedDate", XmlConvert.ToString(DateTime.UtcNow, XmlDateTimeSerializationMode.Utc));
                if (Value(e, "IsActive") == null)
                {
                    SetValue(e, "IsActive", "true");
                }
                doc.Root.Add(e, new XElement("UserLogin", new XElement("Id", NewId(doc, "UserLogin", "060")), new XElement("UserId", strId), new XElement("IsFrozen", "false")));
                alResults.Add(new SaveResult { success = true, id = strId });
            }
            doc.Save(Url);
            return alResults.ToArray();
        }

        /// <summary>Sets the given fields of the records with these Ids and clears those in fieldsToNull.</summary>
        public SaveResult[] update(sObject[] sObjects)
        {
            XDocument doc = Open();
            List<SaveResult> alResults = new List<SaveResult>();
            foreach (sObject o in sObjects.Where(x => x != null))
            {
                XElement e = doc.Root.Elements(o.GetType().Name).FirstOrDefault(x => o.Id != null && Value(x, "Id") == o.Id);
                if (e == null)
                {
                    alResults.Add(Fail("INVALID_CROSS_REFERENCE_KEY", "invalid cross reference id " + o.Id));
                    continue;
                }
                Set(e, o);
                alResults.Add(new SaveResult { success = true, id = o.Id });
            }
            doc.Save(Url);
            return alResults.ToArray();
        }

        public void logout()
        {
            CheckSession();
            strSession = null;
        }

        public void Dispose()
        {
            htLocators.Clear();
        }

        private void CheckSession()
        {
            if (strSession == null || SessionHeaderValue == null || SessionHeaderValue.sessionId != strSession)
            {
                throw new Exception("INVALID_SESSION_ID: Invalid Session ID found in SessionHeader");
            }
        }

        private XDocument Open()
        {
            CheckSession();
            return XDocument.Load(Url);
        }

        /// <summary>One batch of QueryOptions.batchSize records (500 unless set) from iStart; the rest stay
        /// behind a queryLocator for queryMore.</summary>
        private QueryResult Page(List<sObject> alRecords, int iStart)
        {
            int iBatch = QueryOptionsValue != null && QueryOptionsValue.batchSizeSpecified ? QueryOptionsValue.batchSize : 500;
            QueryResult qr = new QueryResult { size = alRecords.Count, records = alRecords.Skip(iStart).Take(iBatch).ToArray() };
            qr.done = iStart + iBatch >= alRecords.Count;
            if (!qr.done)
            {
                qr.queryLocator = Guid.NewGuid().ToString("N") + "-" + (iStart + iBatch);
                htLocators[qr.queryLocator] = Tuple.Create(alRecords, iStart + iBatch);
            }
            return qr;
        }

        private static PropertyInfo Field(Type type, string strName)
        {
            PropertyInfo p = type.GetProperty(strName, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p == null || p.Name == "fieldsToNull")
            {
                throw new Exception("INVALID_FIELD: No such column '" + strName + "' on entity '" + type.Name + "'");
            }
            return p;
        }

        /// <summary>Writes the object's non-null fields (a blank one clears the field) and clears those named
        /// in fieldsToNull. A User's Name follows its FirstName and LastName.</summary>
        private static void Set(XElement e, sObject o)
        {
            foreach (PropertyInfo p in o.GetType().GetProperties())
            {
                object v = p.GetValue(o);
                if (v == null || p.Name == "Id" || p.Name == "fieldsToNull")
                {
                    continue;
                }
                SetValue(e, p.Name, v is bool ? XmlConvert.ToString((bool)v) : v is DateTime ? XmlConvert.ToString((DateTime)v, XmlDateTimeSerializationMode.RoundtripKind) : v.ToString());
            }
            foreach (string strField in (o.fieldsToNull ?? new string[0]).Where(f => f != null))
            {
                SetValue(e, Field(o.GetType(), strField).Name, "");
            }
            if (e.Name == "User")
            {
                SetValue(e, "Name", ((Value(e, "FirstName") ?? "") + " " + Value(e, "LastName")).Trim());
            }
        }

        private static string Value(XElement e, string strField)
        {
            XElement c = e.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, strField, StringComparison.OrdinalIgnoreCase));
            return c == null ? null : c.Value;
        }

        private static void SetValue(XElement e, string strField, string strValue)
        {
            XElement c = e.Elements().FirstOrDefault(x => string.Equals(x.Name.LocalName, strField, StringComparison.OrdinalIgnoreCase));
            if (c != null)
            {
                c.Remove();
            }
            if (strValue != null && strValue.Trim().Length > 0)
            {
                e.Add(new XElement(strField, strValue));
            }
        }

        private static string NewId(XDocument doc, string strType, string strPrefix)
        {
            int n = doc.Root.Elements(strType).Count();
            string strId;
            do
            {
                strId = strPrefix + (++n).ToString("D12");
            }
            while (doc.Root.Elements(strType).Any(x => Value(x, "Id") == strId));
            return strId;
        }

        private static SaveResult Fail(string strCode, string strMessage)
        {
            return new SaveResult { success = false, errors = new[] { new Error { statusCode = strCode, message = strMessage } } };
        }
    }
}
