// Stand-in for System.DirectoryServices.Protocols (the .NET Framework LDAP client; Mono throws
// NotImplementedException from every member). Only the types and members LDAP.cs uses, handed on to
// Novell.Directory.Ldap, which Mono ships: connect and simple bind (ldap:// or ldaps://), search with request
// controls and the paged-results response control, add, modify, delete and modify DN. An operation the server
// refuses throws DirectoryOperationException; a failed connect or bind throws LdapException. VerifyServerCertificate
// reaches Mono's TLS through Mono.Security's default settings while connecting. Each connection is unbound at
// process exit.
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using Mono.Security.Interface;
using N = Novell.Directory.Ldap;

namespace System.DirectoryServices.Protocols
{
    public enum AuthType { Basic = 1 }
    public enum SearchScope { Base = 0, Subtree = 2 }
    public enum SearchOption { DomainScope = 1 }
    public enum DirectoryAttributeOperation { Add = 0, Delete = 1, Replace = 2 }
    public enum ResultCode { Success = 0 }

    public delegate bool VerifyServerCertificateCallback(LdapConnection connection, X509Certificate certificate);

    public class LdapSessionOptions
    {
        public bool SecureSocketLayer { get; set; }
        public int ProtocolVersion { get; set; } = 3;
        public VerifyServerCertificateCallback VerifyServerCertificate { get; set; }
    }

    /// <summary>A connection to "host[:port]"; it connects on Bind (or on the first request).</summary>
    public class LdapConnection
    {
        private readonly string strHost;
        private readonly int iPort = -1;
        private NetworkCredential oCredential;
        private N.LdapConnection oConn;

        public LdapConnection(string server)
        {
            int i = server.LastIndexOf(':');
            strHost = i < 0 ? server : server.Substring(0, i);
            if (i >= 0) iPort = int.Parse(server.Substring(i + 1));
        }

        public NetworkCredential Credential { set { oCredential = value; } }
        public AuthType AuthType { get; set; }
        public LdapSessionOptions SessionOptions { get; } = new LdapSessionOptions();

        public void Bind()
        {
            try
            {
                if (oConn == null)
                {
                    N.LdapConnection c = new N.LdapConnection();
                    c.SecureSocketLayer = SessionOptions.SecureSocketLayer;
                    // Novell's SslStream takes no validation callback; Mono's default TLS settings carry ours for this connect.
                    VerifyServerCertificateCallback verify = SessionOptions.VerifyServerCertificate;
                    MonoTlsSettings oDefault = MonoTlsSettings.DefaultSettings;
                    if (verify != null)
                    {
                        MonoTlsSettings oSettings = MonoTlsSettings.CopyDefaultSettings();
                        oSettings.RemoteCertificateValidationCallback = (host, cert, chain, errors) => verify(this, cert);
                        MonoTlsSettings.DefaultSettings = oSettings;
                    }
                    try
                    {
                        c.Connect(strHost, iPort >= 0 ? iPort : (c.SecureSocketLayer ? 636 : 389));
                    }
                    finally
                    {
                        MonoTlsSettings.DefaultSettings = oDefault;
                    }
                    oConn = c;
                    // LDAP.cs never closes a connection; an open TLS one holds Mono's exit some 40 seconds.
                    AppDomain.CurrentDomain.ProcessExit += (sender, args) => Unbind(c);
                }
                bool bBasic = AuthType == AuthType.Basic && oCredential != null;
                oConn.Bind(SessionOptions.ProtocolVersion, bBasic ? oCredential.UserName : null, bBasic ? oCredential.Password : null);
            }
            catch (N.LdapException e)
            {
                throw new LdapException(Ldap.Text(e));
            }
        }

        public DirectoryResponse SendRequest(DirectoryRequest request)
        {
            if (oConn == null) Bind();
            return request.Send(oConn);
        }

        /// <summary>Ends the session as LDAP does: an unbind, upon which the server closes the connection and Novell's
        /// reader thread, at the end of its stream, shuts the connection down itself (not Connected, then not Bound);
        /// waits for that at most 2 s. Novell's Disconnect would dispose the TLS stream under the reader's pending read,
        /// which then throws an ObjectDisposedException the reader does not catch.</summary>
        private static void Unbind(N.LdapConnection c)
        {
            try
            {
                c.SendRequest(new N.LdapUnbindRequest(null), null);
                for (int i = 0; i < 200 && (c.Connected || c.Bound); i++) Thread.Sleep(10);
            }
            catch (N.LdapException) { }
        }
    }

    public class LdapException : Exception
    {
        public LdapException(string message) : base(message) { }
    }

    public class DirectoryOperationException : Exception
    {
        public DirectoryOperationException(string message) : base(message) { }
    }

    // ---------------------------------------------------------------- requests
    public abstract class DirectoryRequest
    {
        public DirectoryControlCollection Controls { get; } = new DirectoryControlCollection();
        internal abstract DirectoryResponse Run(N.LdapConnection c, N.LdapSearchConstraints k);

        internal DirectoryResponse Send(N.LdapConnection c)
        {
            N.LdapSearchConstraints k = new N.LdapSearchConstraints();
            k.MaxResults = 0;
            N.LdapControl[] aControls = Controls.ConvertAll(d => new N.LdapControl(d.Type, d.IsCritical, Ldap.S(d.GetValue()))).ToArray();
            if (aControls.Length > 0) k.setControls(aControls);
            try
            {
                return Run(c, k);
            }
            catch (N.LdapException e)
            {
                // Codes from 80 on are the client's own (server down, connect error, ...).
                if (e.ResultCode >= 80) throw new LdapException(Ldap.Text(e));
                throw new DirectoryOperationException(Ldap.Text(e));
            }
        }
    }

    public class SearchRequest : DirectoryRequest
    {
        private readonly string strBase, strFilter;
        private readonly SearchScope eScope;
        private readonly string[] aAttributes;

        public SearchRequest(string distinguishedName, string ldapFilter, SearchScope searchScope, params string[] attributeList)
        {
            strBase = distinguishedName ?? "";
            strFilter = ldapFilter;
            eScope = searchScope;
            aAttributes = Array.FindAll(attributeList ?? new string[0], a => a != null);
        }

        internal override DirectoryResponse Run(N.LdapConnection c, N.LdapSearchConstraints k)
        {
            SearchResponse s = new SearchResponse();
            N.LdapSearchResults results = c.Search(strBase, (int)eScope, strFilter, aAttributes.Length > 0 ? aAttributes : null, false, k);
            while (results.hasMore())
                s.Entries.Add(new SearchResultEntry(results.next()));
            List<DirectoryControl> alControls = new List<DirectoryControl>();
            foreach (N.LdapControl n in results.ResponseControls ?? new N.LdapControl[0])
            {
                byte[] b = Ldap.B(n.getValue());
                alControls.Add(n.ID == PageResultRequestControl.Oid ? new PageResultResponseControl(n.Critical, b) : new DirectoryControl(n.ID, b, n.Critical));
            }
            s.Controls = alControls.ToArray();
            return s;
        }
    }

    public class AddRequest : DirectoryRequest
    {
        private readonly string strDN;
        public AddRequest(string distinguishedName, params DirectoryAttribute[] attributes)
        {
            strDN = distinguishedName;
            Attributes.AddRange(attributes);
        }
        public DirectoryAttributeCollection Attributes { get; } = new DirectoryAttributeCollection();

        internal override DirectoryResponse Run(N.LdapConnection c, N.LdapSearchConstraints k)
        {
            N.LdapAttributeSet set = new N.LdapAttributeSet();
            foreach (DirectoryAttribute a in Attributes) set.Add(a.ToNovell());
            c.Add(new N.LdapEntry(strDN, set), k);
            return new AddResponse();
        }
    }

    public class ModifyRequest : DirectoryRequest
    {
        private readonly string strDN;
        private readonly DirectoryAttributeOperation eOperation;
        private readonly DirectoryAttribute oAttribute;

        public ModifyRequest(string distinguishedName, DirectoryAttributeOperation operation, string attributeName, params object[] values)
        {
            strDN = distinguishedName;
            eOperation = operation;
            oAttribute = new DirectoryAttribute(attributeName, values);
        }

        internal override DirectoryResponse Run(N.LdapConnection c, N.LdapSearchConstraints k)
        {
            c.Modify(strDN, new N.LdapModification[] { new N.LdapModification((int)eOperation, oAttribute.ToNovell()) }, k);
            return new ModifyResponse();
        }
    }

    public class DeleteRequest : DirectoryRequest
    {
        private readonly string strDN;
        public DeleteRequest(string distinguishedName) { strDN = distinguishedName; }

        internal override DirectoryResponse Run(N.LdapConnection c, N.LdapSearchConstraints k)
        {
            c.Delete(strDN, k);
            return new DeleteResponse();
        }
    }

    public class ModifyDNRequest : DirectoryRequest
    {
        private readonly string strDN, strNewParent, strNewName;
        public ModifyDNRequest(string distinguishedName, string newParentDistinguishedName, string newName)
        {
            strDN = distinguishedName;
            strNewParent = newParentDistinguishedName;
            strNewName = newName;
        }

        internal override DirectoryResponse Run(N.LdapConnection c, N.LdapSearchConstraints k)
        {
            c.Rename(strDN, strNewName, strNewParent, true, k);
            return new ModifyDNResponse();
        }
    }

    // ---------------------------------------------------------------- responses
    /// <summary>Only a request that succeeded gives a response, so its ResultCode is Success.</summary>
    public abstract class DirectoryResponse
    {
        public ResultCode ResultCode { get { return ResultCode.Success; } }
        public DirectoryControl[] Controls { get; internal set; } = new DirectoryControl[0];
    }
    public class AddResponse : DirectoryResponse { }
    public class ModifyResponse : DirectoryResponse { }
    public class DeleteResponse : DirectoryResponse { }
    public class ModifyDNResponse : DirectoryResponse { }
    public class SearchResponse : DirectoryResponse
    {
        public SearchResultEntryCollection Entries { get; } = new SearchResultEntryCollection();
    }

    public class SearchResultEntryCollection : List<SearchResultEntry> { }

    public class SearchResultEntry
    {
        internal SearchResultEntry(N.LdapEntry e)
        {
            DistinguishedName = e.DN;
            foreach (N.LdapAttribute a in e.getAttributeSet())
            {
                DirectoryAttribute d = new DirectoryAttribute(a.Name);
                foreach (sbyte[] v in a.ByteValueArray) d.Add(Ldap.Value(Ldap.B(v)));
                Attributes.Add(d);
            }
        }
        public string DistinguishedName { get; }
        public SearchResultAttributeCollection Attributes { get; } = new SearchResultAttributeCollection();
    }

    /// <summary>The attributes of an entry by name; LDAP names are case-insensitive, a missing one is null.</summary>
    public class SearchResultAttributeCollection
    {
        private readonly Dictionary<string, DirectoryAttribute> htAttributes = new Dictionary<string, DirectoryAttribute>(StringComparer.OrdinalIgnoreCase);
        internal void Add(DirectoryAttribute a) { htAttributes[a.Name] = a; }
        public bool Contains(string attributeName) { return htAttributes.ContainsKey(attributeName); }
        public DirectoryAttribute this[string attributeName]
        {
            get { DirectoryAttribute a; return htAttributes.TryGetValue(attributeName, out a) ? a : null; }
        }
    }

    public class DirectoryAttributeCollection : List<DirectoryAttribute> { }
    public class DirectoryControlCollection : List<DirectoryControl> { }

    /// <summary>An attribute name with its values, each a string or a byte[].</summary>
    public class DirectoryAttribute : List<object>
    {
        public DirectoryAttribute(string name, params object[] values)
        {
            Name = name;
            AddRange(values);
        }
        public string Name { get; }

        public object[] GetValues(Type valuesType)
        {
            if (valuesType != typeof(string)) throw new ArgumentException("only string values are served here");
            return ConvertAll(v => (object)(v is byte[] ? Encoding.UTF8.GetString((byte[])v) : v)).ToArray();
        }

        internal N.LdapAttribute ToNovell()
        {
            N.LdapAttribute a = new N.LdapAttribute(Name);
            foreach (object v in this)
            {
                if (v is byte[]) a.addValue(Ldap.S((byte[])v));
                else a.addValue((string)v);
            }
            return a;
        }
    }

    // ---------------------------------------------------------------- controls
    public class DirectoryControl
    {
        private readonly byte[] bValue;
        internal DirectoryControl(string type, byte[] value, bool isCritical)
        {
            Type = type;
            bValue = value;
            IsCritical = isCritical;
        }
        public string Type { get; }
        public bool IsCritical { get; }
        public virtual byte[] GetValue() { return bValue; }
    }

    /// <summary>Simple paged results (RFC 2696): asks for pageSize entries from where the cookie left off.</summary>
    public class PageResultRequestControl : DirectoryControl
    {
        internal const string Oid = "1.2.840.113556.1.4.319";
        private readonly int iPageSize;
        public PageResultRequestControl(int pageSize) : base(Oid, null, true) { iPageSize = pageSize; }
        public byte[] Cookie { get; set; } = new byte[0];
        public override byte[] GetValue() { return Ber.Sequence(Ber.Integer(iPageSize), Ber.Tlv(0x04, Cookie)); }
    }

    public class PageResultResponseControl : DirectoryControl
    {
        // value: SEQUENCE { size INTEGER, cookie OCTET STRING }
        internal PageResultResponseControl(bool isCritical, byte[] value) : base(PageResultRequestControl.Oid, value, isCritical)
        {
            int i = 0;
            byte[] seq = Ber.Read(value, ref i);
            i = 0;
            Ber.Read(seq, ref i);
            Cookie = Ber.Read(seq, ref i);
        }
        public byte[] Cookie { get; }
    }

    /// <summary>The Active Directory search options control (1.2.840.113556.1.4.1340).</summary>
    public class SearchOptionsControl : DirectoryControl
    {
        private readonly SearchOption eFlags;
        public SearchOptionsControl(SearchOption flags) : base("1.2.840.113556.1.4.1340", null, true) { eFlags = flags; }
        public override byte[] GetValue() { return Ber.Sequence(Ber.Integer((int)eFlags)); }
    }

    // ---------------------------------------------------------------- helpers
    internal static class Ldap
    {
        private static readonly Encoding oStrict = new UTF8Encoding(false, true);

        internal static sbyte[] S(byte[] b)
        {
            if (b == null) return null;
            sbyte[] s = new sbyte[b.Length];
            Buffer.BlockCopy(b, 0, s, 0, b.Length);
            return s;
        }
        internal static byte[] B(sbyte[] s)
        {
            if (s == null) return new byte[0];
            byte[] b = new byte[s.Length];
            Buffer.BlockCopy(s, 0, b, 0, s.Length);
            return b;
        }
        /// <summary>A value as a string where it is UTF-8 text, else the bytes.</summary>
        internal static object Value(byte[] b)
        {
            try { return oStrict.GetString(b); }
            catch (DecoderFallbackException) { return b; }
        }
        internal static string Text(N.LdapException e)
        {
            return string.IsNullOrEmpty(e.LdapErrorMessage) ? e.Message : e.Message + ": " + e.LdapErrorMessage;
        }
    }

    /// <summary>Just enough BER for the control values: definite lengths, INTEGER, OCTET STRING, SEQUENCE.</summary>
    internal static class Ber
    {
        internal static byte[] Tlv(byte tag, byte[] content)
        {
            List<byte> l = new List<byte> { tag };
            int n = content.Length;
            if (n < 0x80) l.Add((byte)n);
            else
            {
                List<byte> len = new List<byte>();
                for (; n > 0; n >>= 8) len.Insert(0, (byte)n);
                l.Add((byte)(0x80 | len.Count));
                l.AddRange(len);
            }
            l.AddRange(content);
            return l.ToArray();
        }
        internal static byte[] Integer(long v)
        {
            List<byte> l = new List<byte>();
            do { l.Insert(0, (byte)v); v >>= 8; } while (!(v == 0 && l[0] < 0x80) && !(v == -1 && l[0] >= 0x80));
            return Tlv(0x02, l.ToArray());
        }
        internal static byte[] Sequence(params byte[][] items)
        {
            List<byte> l = new List<byte>();
            foreach (byte[] b in items) l.AddRange(b);
            return Tlv(0x30, l.ToArray());
        }
        /// <summary>The content of the element at i; i moves past it.</summary>
        internal static byte[] Read(byte[] b, ref int i)
        {
            i++;
            int n = b[i++];
            if (n >= 0x80)
            {
                int c = n & 0x7f;
                for (n = 0; c > 0; c--) n = (n << 8) | b[i++];
            }
            byte[] content = new byte[n];
            Array.Copy(b, i, content, 0, n);
            i += n;
            return content;
        }
    }
}
