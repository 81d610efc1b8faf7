// Stand-in for System.Management.Automation (PowerShell remoting) together with the Exchange server behind the
// remote runspace, as Exchange.cs calls them: no PowerShell runs under Mono and no Exchange server can be had.
// No connection is made. The "server" is a local text file, the mailbox store, named by the environment variable
// CALLABEX_EXCHANGE_STORE (default ExchangeStore.txt in the current directory). Runspace.Open checks the credential
// against it; Pipeline.Invoke runs the script lines Exchange.cs builds (Get-Mailbox | Select-Object, Enable-Mailbox,
// Disable-Mailbox, Set-Mailbox, Set-MailboxAutoReplyConfiguration) against it and writes changes back; what a
// command refuses comes back in Pipeline.Error.
//
// Store lines, fields separated by tabs (lines starting with # are kept as they are):
//   Server   Domain=EXAMPLE   UserName=EXAMPLE\admin   Password=secret      ($env:userdomain is Domain)
//   User     SamAccountName=jdoe   Name=John Doe   OrganizationalUnit=example.com/Staff   [Name=Value ...]
//   Mailbox  as User, plus the mailbox fields Database, HiddenFromAddressListsEnabled, AutoReplyState, ...
// A user or mailbox is named by DOMAIN\SamAccountName, SamAccountName or Identity (OrganizationalUnit/Name).
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Security;
using System.Text;

namespace System.Management.Automation
{
    public class PSCredential
    {
        public string UserName { get; }
        internal string Password { get; }

        public PSCredential(string userName, SecureString password)
        {
            UserName = userName;
            Password = new System.Net.NetworkCredential("", password).Password;
        }
    }

    public class PSPropertyInfo
    {
        public string Name { get; }
        public object Value { get; }

        public PSPropertyInfo(string name, object value)
        {
            Name = name;
            Value = value;
        }
    }

    /// <summary>An object of named values, or one wrapping another object; ToString gives the "@{a=b; c=d}" form
    /// or the wrapped object's text.</summary>
    public class PSObject
    {
        private readonly object oBase;
        public List<PSPropertyInfo> Properties { get; } = new List<PSPropertyInfo>();
        public object BaseObject { get { return oBase ?? this; } }

        public PSObject()
        {
        }

        private PSObject(object o)
        {
            oBase = o;
        }

        public static PSObject AsPSObject(object o)
        {
            return o as PSObject ?? new PSObject(o);
        }

        public override string ToString()
        {
            return oBase != null ? oBase.ToString() : "@{" + string.Join("; ", Properties.Select(p => p.Name + "=" + p.Value)) + "}";
        }
    }

    public class ErrorRecord
    {
        public Exception Exception { get; }

        public ErrorRecord(Exception exception)
        {
            Exception = exception;
        }
    }
}

namespace System.Management.Automation.Runspaces
{
    public enum AuthenticationMechanism { Negotiate, NegotiateWithImplicitCredential }

    public class WSManConnectionInfo
    {
        internal Uri ConnectionUri;
        internal PSCredential Credential;
        public AuthenticationMechanism AuthenticationMechanism { get; set; }

        public WSManConnectionInfo(Uri uri, string shellUri, PSCredential credential)
        {
            ConnectionUri = uri;
            Credential = credential;
        }
    }

    public class InitialSessionState
    {
        public static InitialSessionState CreateDefault()
        {
            return new InitialSessionState();
        }

        public void ImportPSModule(string[] name)
        {
        }
    }

    public static class RunspaceFactory
    {
        public static Runspace CreateRunspace(WSManConnectionInfo connectionInfo)
        {
            return new Runspace(connectionInfo);
        }
    }

    public class Runspace : IDisposable
    {
        private readonly WSManConnectionInfo oInfo;
        internal string StoreFile; // set while open

        internal Runspace(WSManConnectionInfo info)
        {
            oInfo = info;
        }

        public void Open()
        {
            string strFile = Path.GetFullPath(Environment.GetEnvironmentVariable("CALLABEX_EXCHANGE_STORE") ?? "ExchangeStore.txt");
            MailboxStore oStore = MailboxStore.Read(strFile);
            if (oInfo.Credential == null
                || !oInfo.Credential.UserName.Equals(oStore.Server.Get("UserName"), StringComparison.OrdinalIgnoreCase)
                || oInfo.Credential.Password != oStore.Server.Get("Password"))
            {
                throw new InvalidOperationException("Connecting to remote server " + oInfo.ConnectionUri.Host + " failed: Access is denied.");
            }
            StoreFile = strFile;
        }

        public Pipeline CreatePipeline()
        {
            if (StoreFile == null)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            return new Pipeline(this);
        }

        public void Close()
        {
            StoreFile = null;
        }

        public void Dispose()
        {
            Close();
        }
    }

    public class CommandCollection
    {
        internal readonly List<string> Scripts = new List<string>();

        public void AddScript(string scriptContents)
        {
            Scripts.Add(scriptContents);
        }
    }

    public class PipelineReader
    {
        internal readonly List<ErrorRecord> Records = new List<ErrorRecord>();

        public int Count { get { return Records.Count; } }

        /// <summary>Hands back every waiting error, each wrapped in a PSObject.</summary>
        public Collection<object> ReadToEnd()
        {
            Collection<object> errors = new Collection<object>(Records.Select(r => (object)PSObject.AsPSObject(r)).ToList());
            Records.Clear();
            return errors;
        }
    }

    public class Pipeline : IDisposable
    {
        private readonly Runspace oRunspace;
        public CommandCollection Commands { get; } = new CommandCollection();
        public PipelineReader Error { get; } = new PipelineReader();

        internal Pipeline(Runspace runspace)
        {
            oRunspace = runspace;
        }

        /// <summary>Runs each added script in turn against the store; a failing script adds to Error.</summary>
        public Collection<PSObject> Invoke()
        {
            if (oRunspace.StoreFile == null)
            {
                throw new InvalidOperationException("The runspace is not open.");
            }
            MailboxStore oStore = MailboxStore.Read(oRunspace.StoreFile);
            Collection<PSObject> results = new Collection<PSObject>();
            foreach (string strScript in Commands.Scripts)
            {
                try
                {
                    foreach (PSObject o in oStore.Run(strScript))
                    {
                        results.Add(o);
                    }
                }
                catch (Exception e)
                {
                    Error.Records.Add(new ErrorRecord(e));
                }
            }
            oStore.Write();
            return results;
        }

        public void Dispose()
        {
        }
    }

    /// <summary>The Exchange server: its mailbox store file and the commands run against it.</summary>
    internal class MailboxStore
    {
        private const string strQuotes = "'\u2018\u2019\u201A\u201B";
        private static readonly string[] asMailboxFields = { "Database", "HiddenFromAddressListsEnabled", "AutoReplyState", "ExternalAudience", "InternalMessage", "ExternalMessage" };
        // Parameters of each command; a positional argument binds to the first.
        private static readonly Dictionary<string, string[]> htCommands = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase)
        {
            { "Get-Mailbox", new[] { "Identity", "OrganizationalUnit" } },
            { "Select-Object", new[] { "Property" } },
            { "Enable-Mailbox", new[] { "Identity", "Database" } },
            { "Disable-Mailbox", new[] { "Identity", "Confirm" } },
            { "Set-Mailbox", new[] { "Identity", "HiddenFromAddressListsEnabled" } },
            { "Set-MailboxAutoReplyConfiguration", new[] { "Identity", "AutoReplyState", "ExternalAudience", "InternalMessage", "ExternalMessage" } },
        };

        internal class Entry
        {
            public string Kind; // Server, User, Mailbox, or the whole of a comment line
            public bool Comment;
            public List<KeyValuePair<string, string>> Fields = new List<KeyValuePair<string, string>>();

            public string Get(string strName)
            {
                string s = Fields.FirstOrDefault(f => f.Key.Equals(strName, StringComparison.OrdinalIgnoreCase)).Value;
                if (s == null && strName.Equals("Identity", StringComparison.OrdinalIgnoreCase))
                {
                    s = Get("OrganizationalUnit") + "/" + Get("Name");
                }
                return s ?? "";
            }

            public void Set(string strName, string strValue)
            {
                int i = Fields.FindIndex(f => f.Key.Equals(strName, StringComparison.OrdinalIgnoreCase));
                if (i < 0)
                {
                    Fields.Add(new KeyValuePair<string, string>(strName, strValue));
                }
                else
                {
                    Fields[i] = new KeyValuePair<string, string>(Fields[i].Key, strValue);
                }
            }

            public PSObject ToPSObject()
            {
                PSObject o = new PSObject();
                o.Properties.Add(new PSPropertyInfo("Identity", Get("Identity")));
                o.Properties.AddRange(Fields.Where(f => !f.Key.Equals("Identity", StringComparison.OrdinalIgnoreCase)).Select(f => new PSPropertyInfo(f.Key, f.Value)));
                return o;
            }
        }

        private class Word
        {
            public string Value;
            public bool IsParameter; // began with an unquoted '-'
        }

        private string strFile;
        private readonly List<Entry> alEntries = new List<Entry>();
        private bool bChanged;
        internal Entry Server;

        public static MailboxStore Read(string strFile)
        {
            MailboxStore oStore = new MailboxStore { strFile = strFile };
            foreach (string strLine in File.ReadAllLines(strFile))
            {
                Entry e = new Entry();
                if (strLine.Trim().Length == 0 || strLine.StartsWith("#"))
                {
                    e.Kind = strLine;
                    e.Comment = true;
                }
                else
                {
                    string[] as1 = strLine.Split('\t');
                    e.Kind = as1[0].Trim();
                    foreach (string s in as1.Skip(1).Where(s => s.Contains("=")))
                    {
                        e.Fields.Add(new KeyValuePair<string, string>(s.Substring(0, s.IndexOf('=')).Trim(), s.Substring(s.IndexOf('=') + 1)));
                    }
                }
                oStore.alEntries.Add(e);
            }
            oStore.Server = oStore.alEntries.FirstOrDefault(e => e.Kind == "Server") ?? new Entry();
            return oStore;
        }

        public void Write()
        {
            if (bChanged)
            {
                File.WriteAllLines(strFile, alEntries.Select(e => e.Comment ? e.Kind
                    : string.Join("\t", new[] { e.Kind }.Concat(e.Fields.Select(f => f.Key + "=" + f.Value)))));
            }
        }

        /// <summary>Runs one script: commands separated by '|', each taking the output of the one before.</summary>
        public List<PSObject> Run(string strScript)
        {
            List<PSObject> alOut = new List<PSObject>();
            List<List<Word>> alSegments = Parse(strScript ?? "");
            for (int i = 0; i < alSegments.Count; i++)
            {
                if (alSegments[i].Count == 0)
                {
                    if (alSegments.Count > 1)
                    {
                        throw new InvalidOperationException("An empty pipe element is not allowed.");
                    }
                    continue;
                }
                alOut = RunCommand(alSegments[i], alOut);
            }
            return alOut;
        }

        private List<PSObject> RunCommand(List<Word> alWords, List<PSObject> alInput)
        {
            string strCommand = alWords[0].Value;
            string[] asParameters;
            if (!htCommands.TryGetValue(strCommand, out asParameters))
            {
                throw new InvalidOperationException("The term '" + strCommand + "' is not recognized as the name of a cmdlet, function, script file, or operable program.");
            }
            Dictionary<string, string> htArgs = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int i = 1; i < alWords.Count; i++)
            {
                string strName = asParameters[0];
                string strValue = alWords[i].Value;
                if (alWords[i].IsParameter)
                {
                    strName = alWords[i].Value.Substring(1);
                    strValue = null;
                    if (strName.Contains(":"))
                    {
                        strValue = strName.Substring(strName.IndexOf(':') + 1);
                        strName = strName.Substring(0, strName.IndexOf(':'));
                    }
                    else if (i + 1 < alWords.Count && !alWords[i + 1].IsParameter)
                    {
                        strValue = alWords[++i].Value;
                    }
                    if (!asParameters.Contains(strName, StringComparer.OrdinalIgnoreCase))
                    {
                        throw new ArgumentException("A parameter cannot be found that matches parameter name '" + strName + "'.");
                    }
                    if (strValue == null)
                    {
                        throw new ArgumentException("Missing an argument for parameter '" + strName + "'.");
                    }
                }
                else if (htArgs.ContainsKey(strName))
                {
                    throw new ArgumentException("A positional parameter cannot be found that accepts argument '" + strValue + "'.");
                }
                htArgs[strName] = strValue;
            }
            string strIdentity;
            htArgs.TryGetValue("Identity", out strIdentity);

            List<PSObject> alOut = new List<PSObject>();
            switch (strCommand.ToLowerInvariant())
            {
                case "get-mailbox":
                    string strOU;
                    if (htArgs.TryGetValue("OrganizationalUnit", out strOU) && !alEntries.Any(e => InOU(e, strOU)))
                    {
                        throw new ArgumentException("The organizational unit '" + strOU + "' wasn't found.");
                    }
                    if (strIdentity != null)
                    {
                        Find(strIdentity, true);
                    }
                    foreach (Entry e in alEntries.Where(e => e.Kind == "Mailbox" && (strOU == null || InOU(e, strOU))
                                                              && (strIdentity == null || Matches(e, strIdentity))))
                    {
                        alOut.Add(e.ToPSObject());
                    }
                    break;
                case "select-object":
                    string[] asNames = (htArgs.ContainsKey("Property") ? htArgs["Property"] : "").Split(',').Select(s => s.Trim()).ToArray();
                    foreach (PSObject oIn in alInput)
                    {
                        PSObject o = new PSObject();
                        foreach (string strName in asNames)
                        {
                            PSPropertyInfo pIn = oIn.Properties.FirstOrDefault(p => p.Name.Equals(strName, StringComparison.OrdinalIgnoreCase));
                            o.Properties.Add(new PSPropertyInfo(strName, pIn == null ? "" : pIn.Value));
                        }
                        alOut.Add(o);
                    }
                    break;
                case "enable-mailbox":
                    Entry oUser = Find(strIdentity, false);
                    if (oUser.Kind == "Mailbox")
                    {
                        throw new InvalidOperationException("The user " + strIdentity + " is already mailbox-enabled.");
                    }
                    oUser.Kind = "Mailbox";
                    if (htArgs.ContainsKey("Database"))
                    {
                        oUser.Set("Database", htArgs["Database"]);
                    }
                    oUser.Set("HiddenFromAddressListsEnabled", "False");
                    oUser.Set("AutoReplyState", "Disabled");
                    alOut.Add(oUser.ToPSObject());
                    break;
                case "disable-mailbox":
                    Entry oMailbox = Find(strIdentity, true);
                    oMailbox.Kind = "User";
                    oMailbox.Fields.RemoveAll(f => asMailboxFields.Contains(f.Key, StringComparer.OrdinalIgnoreCase));
                    break;
                case "set-mailbox":
                    Entry oSet = Find(strIdentity, true);
                    foreach (KeyValuePair<string, string> kv in htArgs.Where(a => a.Key != "Identity"))
                    {
                        bool b;
                        if (!bool.TryParse(kv.Value, out b))
                        {
                            throw new ArgumentException("Cannot process argument transformation on parameter '" + kv.Key + "'. Cannot convert value \"" + kv.Value + "\" to type \"System.Boolean\".");
                        }
                        oSet.Set(kv.Key, b.ToString());
                    }
                    break;
                default: // set-mailboxautoreplyconfiguration
                    Entry oReply = Find(strIdentity, true);
                    // every value is checked before any is set
                    foreach (KeyValuePair<string, string> kv in htArgs.Where(a => a.Key != "Identity").Select(a => new KeyValuePair<string, string>(a.Key,
                                 a.Key.Equals("AutoReplyState", StringComparison.OrdinalIgnoreCase) ? Choice(a.Value, "Disabled", "Enabled", "Scheduled")
                                 : a.Key.Equals("ExternalAudience", StringComparison.OrdinalIgnoreCase) ? Choice(a.Value, "None", "Known", "All")
                                 : a.Value)).ToList())
                    {
                        oReply.Set(kv.Key, kv.Value);
                    }
                    break;
            }
            if (!strCommand.StartsWith("Get-", StringComparison.OrdinalIgnoreCase) && !strCommand.Equals("Select-Object", StringComparison.OrdinalIgnoreCase))
            {
                bChanged = true;
            }
            return alOut;
        }

        private static string Choice(string strValue, params string[] asValues)
        {
            string s = asValues.FirstOrDefault(v => v.Equals(strValue, StringComparison.OrdinalIgnoreCase));
            if (s == null)
            {
                throw new ArgumentException("Cannot convert value \"" + strValue + "\": the valid values are " + string.Join(", ", asValues) + ".");
            }
            return s;
        }

        private static bool InOU(Entry e, string strOU)
        {
            string s = e.Get("OrganizationalUnit");
            return s.Equals(strOU, StringComparison.OrdinalIgnoreCase) || s.StartsWith(strOU + "/", StringComparison.OrdinalIgnoreCase);
        }

        private bool Matches(Entry e, string strIdentity)
        {
            int k = strIdentity.IndexOf('\\');
            if (k >= 0)
            {
                return strIdentity.Substring(0, k).Equals(Server.Get("Domain"), StringComparison.OrdinalIgnoreCase)
                    && strIdentity.Substring(k + 1).Equals(e.Get("SamAccountName"), StringComparison.OrdinalIgnoreCase);
            }
            return strIdentity.Equals(e.Get("Identity"), StringComparison.OrdinalIgnoreCase)
                || strIdentity.Equals(e.Get("SamAccountName"), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>The one user (bMailbox false) or mailbox (bMailbox true) the identity names.</summary>
        private Entry Find(string strIdentity, bool bMailbox)
        {
            if (string.IsNullOrEmpty(strIdentity))
            {
                throw new ArgumentException("Cannot bind argument to parameter 'Identity' because it is null or empty.");
            }
            Entry[] ae = alEntries.Where(e => (e.Kind == "Mailbox" || (!bMailbox && e.Kind == "User")) && Matches(e, strIdentity)).ToArray();
            if (ae.Length != 1)
            {
                throw new InvalidOperationException(ae.Length == 0
                    ? "The operation couldn't be performed because object '" + strIdentity + "' couldn't be found on '" + Server.Get("Domain") + "'."
                    : "The operation couldn't be performed because '" + strIdentity + "' matches multiple entries.");
            }
            return ae[0];
        }

        /// <summary>Splits a script into pipe segments of words: 'single' and "double" quotes, $true, $false, $null, $env:userdomain.</summary>
        private List<List<Word>> Parse(string s)
        {
            List<List<Word>> alSegments = new List<List<Word>> { new List<Word>() };
            int i = 0;
            while (i < s.Length)
            {
                if (char.IsWhiteSpace(s[i]))
                {
                    i++;
                    continue;
                }
                if (s[i] == '|')
                {
                    alSegments.Add(new List<Word>());
                    i++;
                    continue;
                }
                StringBuilder sb = new StringBuilder();
                Word w = new Word { IsParameter = s[i] == '-' };
                while (i < s.Length && !char.IsWhiteSpace(s[i]) && s[i] != '|')
                {
                    if (strQuotes.IndexOf(s[i]) >= 0 || s[i] == '"')
                    {
                        bool bSingle = s[i] != '"';
                        i++;
                        while (true)
                        {
                            if (i >= s.Length)
                            {
                                throw new ArgumentException("The string is missing the terminator.");
                            }
                            bool bEnd = bSingle ? strQuotes.IndexOf(s[i]) >= 0 : s[i] == '"';
                            if (bEnd && i + 1 < s.Length && s[i + 1] == s[i])
                            {
                                sb.Append(s[i]);
                                i += 2;
                            }
                            else if (bEnd)
                            {
                                i++;
                                break;
                            }
                            else if (!bSingle && s[i] == '$')
                            {
                                i = Variable(s, i, sb);
                            }
                            else
                            {
                                sb.Append(s[i++]);
                            }
                        }
                    }
                    else if (s[i] == '$')
                    {
                        i = Variable(s, i, sb);
                    }
                    else
                    {
                        sb.Append(s[i++]);
                    }
                }
                w.Value = sb.ToString();
                alSegments[alSegments.Count - 1].Add(w);
            }
            return alSegments;
        }

        private int Variable(string s, int i, StringBuilder sb)
        {
            int j = i + 1;
            while (j < s.Length && (char.IsLetterOrDigit(s[j]) || s[j] == '_' || s[j] == ':'))
            {
                j++;
            }
            string strName = s.Substring(i + 1, j - i - 1).ToLowerInvariant();
            sb.Append(strName == "true" ? "True" : strName == "false" ? "False" : strName == "env:userdomain" ? Server.Get("Domain") : "");
            return j;
        }
    }
}
