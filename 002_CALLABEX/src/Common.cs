/*
 * Holds shared definitions: a version string on an otherwise empty class, and three plain value
 * structs that carry adapter settings, LDAP connection credentials and per-transaction change
 * counts. None of the types has methods or validation, so every field starts as null for strings
 * or zero for integers until a caller assigns it. Because they are structs, assigning one or
 * passing it by value copies all of its fields rather than sharing them.
 */
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Linq;
using System.Net.Mail;
using IronPython.Hosting;
using IronPython.Runtime;
using IronPython.Modules;
using Microsoft.Scripting.Hosting;
using Microsoft.Scripting.Runtime;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
using MailKit.Security;
using System.Security.Authentication;
using MimeKit.Utils;
using MimeKit;
using Microsoft.Win32;
using System.Windows.Forms;
using MailKit.Net.Smtp;

namespace CALLABEX
{
	public class Common
	{
		#region Variables

		/// <summary>
		/// A const is compiled into the call sites of any other assembly that reads it, so those
		/// assemblies keep the old value until they are rebuilt after this string changes.
		/// </summary>
		public const string strVersion = "1.3.0";

		#endregion Variables

		#region Methods

		/// <summary>
		/// Takes no arguments and sets nothing; the class holds no instance state, and strVersion
		/// is read through the type name rather than through an instance.
		/// </summary>
		public Common()
		{
		}

		#endregion Methods
	}

    /// <summary>
    /// A structure for the properties that are returned from GetADPropertyValues
    /// </summary>
    public struct AdapterPropertyValues
    {
        /// <summary>
        /// Every setting is kept as a raw string, including ones whose names suggest numbers or
        /// flags such as the Max and PageSize entries, so readers must parse them and must handle
        /// null, which is what a default instance holds in each field.
        /// </summary>
        public string stAccountContainer;
        public string stAccountControlTemplate;
        public string stAccountName;
        public string stAdapter;
        public string stAdminAccount;
        public string stAuthenticationData;
        public string stAuthenticationRefreshTokenName;
        public string stAuthenticationRequestType;
        public string stAuthenticationTokenName;
        public string stAuthenticationURL;
        public string stCertificate;
        public string stCertificateTrust;
        public string stMailboxDatabase;
        public string stDefaultGroup;
        public string stDeleted;
        public string stDeletedContainer;
        public string stDeleteHelper;
        public string stDelim;
        public string stDelimList;
        public string stDNFormat;
        public string stDNTemplate;
        public string stDomain;
        public string stEmailChanges;
        public string stExtractData;
        public string stExtractMode;
        public string stExtractSignature;
        public string stExtractSigningKey;
        public string stFilterAttribute;
        public string stFilterValue;
        public string stFilterValueDelim;
        public string stHeader;
        public string stImageSize;
        public string stInactiveContainer;
        public string stJoin;
        public string stJWTClaim;
        public string stJWTHeader;
        public string stJWTLifetime;
        public string stJWTSigningAlgorithm;
        public string stLock;
        public string stLoadMode;
        public string stManualDo;
        public string stManualUndo;
        public string stManualSubject;
        public string stManualRecipients;
        public string stMaxBlankAttributeCount;
        public string stMaxCreate;
        public string stMaxUpdate;
        public string stMaxDisable;
        public string stMaxDelete;
        public string stMaxMatch;
        public string stName;
        public string stNetwork;
        public string stNewAccountContainer;
        public string stOOInternalMessage;
        public string stOOMessage;
        public string stObjectClasses;
        public string stPageSize;
        public string stPasswd;
        public string stPasswdFile;
        public string stPasswordTemplate;
        public string stPasswordAlgorithm;
        public string stPermission;
        public string stPreamble;
        public string stProfileId;
        public string stPropertiesFile;
        public string stRandomString;
        public string stRecordSeparator;
        public string stRemote;
        public string stRequestType;
        public string stResource;
        public string stRoleAttribute;
        public string stRoleContainer;
        public string stRoleDelay;
        public string stRoleGroups;
        public string stRoleMode;
        public string stSchema;
        public string stSearchFilter;
        public string stShell;
        public string stSudo;
        public string stType;
        public string stWorkSheet;
    }

    /// <summary>
    /// A structure for the LDAP Credentials that are used. 
    /// </summary>
    public struct Credentials
    {
        /// <summary>
        /// Both a password and a password file field exist; nothing in this struct decides which
        /// one applies when both are set, and a default instance leaves all five as null.
        /// </summary>
        public string stServer;
        public string stDomain;
        public string stUser;
        public string stPasswdFile;
        public string stPasswd;

    }

    /// <summary>
    /// A structure for the Update count of a transaction
    /// </summary>
    public struct stUpdates
    {
        /// <summary>
        /// Counts start at zero in a new instance; since this is a value type, a method that
        /// receives it by value increments only its own copy, so totals must be returned or passed
        /// by ref to survive the call.
        /// </summary>
        public int iCreates;
        public int iUpdates;
        public int iDisables;
        public int iDelete;
        public int iJoins;
        public int iImageUpdates;
    }

}
