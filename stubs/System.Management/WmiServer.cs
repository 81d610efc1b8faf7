// Stand-in for the WMI service (root\CIMv2) of a Windows server, as HomeShare.cs, WinLocalWMI.cs and
// WinLocal.cs use it. The server is the folder the setting (environment variable) CALLABEX_WMI_ROOT names;
// without it, or when the folder is missing, the server is unreachable.
//  - Its drives are the one-letter folders under the root: C:\home\bob and \\server\c$\home\bob are
//    <root>/C/home/bob (names match without regard to case, as on Windows). Win32_Directory lists these
//    folders; Win32_Process.Create runs "cmd.exe /c md" and "cmd.exe /c move" on them.
//  - Everything else is a record in <root>/wmi.xml: one element per instance, named by its class, its
//    properties as attributes, e.g. <Win32_Share Name="bob" Path="C:\home\bob" Type="0" Caption="Bob"/>,
//    <Win32_UserAccount .../>, <Win32_Service Name="RemoteRegistry" StartMode="Disabled" State="Stopped"/>,
//    <Win32_LogicalDisk .../>, <Win32_WMISetting BuildVersion="..."/>. A folder's security descriptor is
//    <Win32_LogicalFileSecuritySetting Path="C:\home\bob"> holding its DACL as <Win32_ACE AccessMask=".."
//    AceFlags=".." AceType=".."><Win32_Trustee Domain=".." Name=".."/></Win32_ACE> elements; a share keeps
//    the ACEs of its Access descriptor the same way.
// Credentials are not checked.
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace System.Management
{
	internal static class WmiServer
	{
		const string LFSS = "Win32_LogicalFileSecuritySetting";

		// The classes served and their properties; the first is the key of an instance.
		static readonly Dictionary<string, string> htClasses = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Win32_WMISetting", "BuildVersion,InstallationDirectory" },
			{ "Win32_Share", "Name,AccessMask,AllowMaximum,Caption,Description,InstallDate,MaximumAllowed,Path,Status,Type" },
			{ "Win32_UserAccount", "Name,AccountType,Caption,Description,Disabled,Domain,FullName,InstallDate,LocalAccount,Lockout,PasswordChangeable,PasswordExpires,PasswordRequired,SID,SIDType,Status" },
			{ "Win32_Service", "Name,AcceptPause,AcceptStop,Caption,Description,DisplayName,PathName,ProcessId,Started,StartMode,StartName,State,Status" },
			{ "Win32_LogicalDisk", "DeviceID,Caption,Description,DriveType,FileSystem,FreeSpace,Size,VolumeName" },
			{ "Win32_Directory", "Name,Caption,CreationDate,FileName,LastModified" },
			{ LFSS, "Path,Caption,ControlFlags,Description,OwnerPermissions,SettingID" },
			{ "Win32_Process", "Handle,Caption,CommandLine,Name,ProcessId" },
			{ "Win32_Trustee", "Name,Domain,SID,SidLength,SIDString" },
			{ "Win32_ACE", "Trustee,AccessMask,AceFlags,AceType,GuidInheritedObjectType,GuidObjectType" },
			{ "Win32_SecurityDescriptor", "DACL,ControlFlags,Group,Owner,SACL" },
		};

		// The methods served and their in-parameters, in order.
		static readonly Dictionary<string, string> htMethods = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "Win32_Share.Create", "Path,Name,Type,MaximumAllowed,Description,Password,Access" },
			{ "Win32_Share.Delete", "" },
			{ "Win32_Directory.Delete", "" },
			{ "Win32_Process.Create", "CommandLine,CurrentDirectory,ProcessStartupInformation" },
			{ LFSS + ".GetSecurityDescriptor", "" },
			{ LFSS + ".SetSecurityDescriptor", "Descriptor" },
			{ "Win32_Service.ChangeStartMode", "StartMode" },
			{ "Win32_Service.StartService", "" },
			{ "Win32_Service.StopService", "" },
		};

		static readonly Regex rxPath = new Regex(@"^(\w+)(?:=(@)|\.\w+='((?:[^'\\]|\\.)*)')?$");
		static readonly Regex rxQuery = new Regex(@"^\s*select\s+\*\s+from\s+(\w+)(?:\s+where\s+(\w+)\s*=\s*'((?:[^'\\]|\\.)*)')?\s*$", RegexOptions.IgnoreCase);
		static readonly Regex rxCommand = new Regex(@"^\s*cmd(?:\.exe)?\s+/c\s+(md|mkdir|move)\s+(.*)$", RegexOptions.IgnoreCase);
		static readonly Regex rxArgument = new Regex("\"([^\"]*)\"|(\\S+)");

		internal static string ClassName(string strClass)
		{
			foreach (string strName in htClasses.Keys)
				if (strName.Equals(strClass, StringComparison.OrdinalIgnoreCase)) return strName;
			throw new ManagementException("Invalid class " + strClass);
		}

		internal static string Names(string strClass) { return htClasses[ClassName(strClass)]; }

		internal static string InNames(string strClass, string strMethod)
		{
			string strNames;
			if (strClass == null || !htMethods.TryGetValue(strClass + "." + strMethod, out strNames)) throw new ManagementException("Invalid method " + strMethod);
			return strNames;
		}

		static string Unescape(string strValue) { return Regex.Replace(strValue, @"\\([\\'""])", "$1"); }

		internal static void ParsePath(string strPath, out string strClass, out string strKey)
		{
			Match m = rxPath.Match(strPath ?? "");
			if (!m.Success) throw new ManagementException("Invalid object path " + strPath);
			strClass = m.Groups[1].Value;
			strKey = m.Groups[2].Success ? "@" : m.Groups[3].Success ? Unescape(m.Groups[3].Value) : null;
		}

		/// <summary>The store folder, once the scope reaches it.</summary>
		internal static string Root(ManagementScope scope)
		{
			string strRoot = Environment.GetEnvironmentVariable("CALLABEX_WMI_ROOT");
			if (string.IsNullOrEmpty(strRoot) || !Directory.Exists(strRoot))
				throw new COMException("The RPC server is unavailable. (Exception from HRESULT: 0x800706BA)", unchecked((int)0x800706BA));
			if (!scope.strPath.TrimEnd('\\').EndsWith(@"\root\CIMv2", StringComparison.OrdinalIgnoreCase))
				throw new ManagementException("Invalid namespace " + scope.strPath);
			return Path.GetFullPath(strRoot).TrimEnd(Path.DirectorySeparatorChar);
		}

		static XElement Load(string strRoot)
		{
			string strFile = Path.Combine(strRoot, "wmi.xml");
			return File.Exists(strFile) ? XElement.Load(strFile) : new XElement("wmi");
		}

		static IEnumerable<XElement> Records(XElement xStore, string strClass)
		{
			return xStore.Elements().Where(x => x.Name.LocalName.Equals(strClass, StringComparison.OrdinalIgnoreCase)).ToList();
		}

		static XElement Record(XElement xStore, string strClass, string strKey)
		{
			string strKeyName = Names(strClass).Split(',')[0];
			return Records(xStore, strClass).FirstOrDefault(x => strKey == "@" || string.Equals((string)x.Attribute(strKeyName), strKey, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>C:\a\b or \\server\c$\a\b as the folder under the root (null when there is no such drive).</summary>
		static string Local(string strRoot, string strWin)
		{
			strWin = strWin ?? "";
			string[] aParts = strWin.Replace('/', '\\').Split('\\');
			int i = 1;
			string strDrive = aParts[0];
			if (strWin.StartsWith(@"\\") && aParts.Length > 3 && aParts[3].Length == 2 && aParts[3].EndsWith("$"))
			{
				strDrive = aParts[3];
				i = 4;
			}
			if (strDrive.Length != 2 || !char.IsLetter(strDrive[0]) || !(strDrive[1] == ':' || strDrive[1] == '$')) return null;
			string strLocal = Path.Combine(strRoot, strDrive.Substring(0, 1).ToUpperInvariant());
			if (!Directory.Exists(strLocal)) return null;
			for (; i < aParts.Length; i++)
			{
				if (aParts[i].Length == 0 || aParts[i] == ".") continue;
				string strNext = Path.Combine(strLocal, aParts[i]);
				if (Directory.Exists(strLocal))
					foreach (string strEntry in Directory.EnumerateFileSystemEntries(strLocal))
						if (Path.GetFileName(strEntry).Equals(aParts[i], StringComparison.OrdinalIgnoreCase)) strNext = strEntry;
				strLocal = strNext;
			}
			return strLocal;
		}

		/// <summary>A folder under the root as the server names it: C:\a\b.</summary>
		static string Win(string strRoot, string strLocal)
		{
			string[] aParts = strLocal.Substring(strRoot.Length + 1).Split(Path.DirectorySeparatorChar);
			return aParts[0] + @":\" + string.Join(@"\", aParts.Skip(1));
		}

		static string Canonical(string strRoot, string strWin)
		{
			string strLocal = Local(strRoot, strWin);
			return strLocal == null ? strWin : Win(strRoot, strLocal);
		}

		static string Dmtf(DateTime dt)
		{
			int iOffset = (int)TimeZoneInfo.Local.GetUtcOffset(dt).TotalMinutes;
			return dt.ToString("yyyyMMddHHmmss.ffffff", CultureInfo.InvariantCulture) + (iOffset < 0 ? "-" : "+") + Math.Abs(iOffset).ToString("000");
		}

		static ManagementObject Folder(ManagementScope scope, string strRoot, string strLocal)
		{
			string strName = Win(strRoot, strLocal).ToLowerInvariant();
			ManagementObject o = new ManagementObject(scope, "Win32_Directory");
			o["Name"] = strName;
			o["Caption"] = strName;
			o.strKey = strName;
			o["FileName"] = Path.GetFileName(strLocal).ToLowerInvariant();
			o["CreationDate"] = Dmtf(Directory.GetCreationTime(strLocal));
			o["LastModified"] = Dmtf(Directory.GetLastWriteTime(strLocal));
			return o;
		}

		/// <summary>A record as an object; a Win32_Trustee element inside a Win32_ACE is its Trustee.</summary>
		static ManagementObject Object(ManagementScope scope, XElement x)
		{
			ManagementObject o = new ManagementObject(scope, x.Name.LocalName);
			foreach (XAttribute a in x.Attributes()) o[a.Name.LocalName] = a.Value;
			if (o.strClass == "Win32_ACE")
				foreach (XElement xTrustee in x.Elements("Win32_Trustee")) o["Trustee"] = Object(scope, xTrustee);
			o.strKey = Convert.ToString(o[Names(o.strClass).Split(',')[0]]);
			return o;
		}

		static XElement Xml(ManagementBaseObject o)
		{
			XElement x = new XElement(o.strClass);
			foreach (KeyValuePair<string, PropertyData> kv in o.pdc.htProps)
			{
				if (kv.Value.Value is ManagementBaseObject) x.Add(Xml((ManagementBaseObject)kv.Value.Value));
				else if (kv.Value.Value != null && !(kv.Value.Value is Array)) x.Add(new XAttribute(kv.Key, Convert.ToString(kv.Value.Value, CultureInfo.InvariantCulture)));
			}
			return x;
		}

		/// <summary>The ACEs kept in a record, as a Win32_SecurityDescriptor.</summary>
		static ManagementBaseObject Descriptor(ManagementScope scope, XElement x)
		{
			ManagementObject oDescriptor = new ManagementObject(scope, "Win32_SecurityDescriptor");
			oDescriptor["ControlFlags"] = 4u;      // SE_DACL_PRESENT
			oDescriptor["DACL"] = x == null ? new ManagementBaseObject[0] : x.Elements("Win32_ACE").Select(a => (ManagementBaseObject)Object(scope, a)).ToArray();
			return oDescriptor;
		}

		static IEnumerable<XElement> Aces(ManagementBaseObject oDescriptor)
		{
			return ((IEnumerable)oDescriptor["DACL"] ?? new object[0]).Cast<ManagementBaseObject>().Select(Xml).ToList();
		}

		/// <summary>The security records of a folder and of the folders inside it.</summary>
		static IEnumerable<XElement> Settings(XElement xStore, string strWin)
		{
			return Records(xStore, LFSS).Where(x => ((string)x.Attribute("Path")).Equals(strWin, StringComparison.OrdinalIgnoreCase)
				|| ((string)x.Attribute("Path")).StartsWith(strWin + @"\", StringComparison.OrdinalIgnoreCase)).ToList();
		}

		internal static ManagementObject Get(ManagementScope scope, string strClass, string strKey)
		{
			XElement x = Record(Load(Root(scope)), strClass, strKey);
			if (x == null) throw new ManagementException("Not found");
			return Object(scope, x);
		}

		/// <summary>SELECT * FROM Class [WHERE Property = 'value'], compared without regard to case.</summary>
		internal static List<ManagementObject> Query(ManagementScope scope, string strQuery)
		{
			string strRoot = Root(scope);
			Match m = rxQuery.Match(strQuery);
			if (!m.Success) throw new ManagementException("Invalid query " + strQuery);
			string strClass = ClassName(m.Groups[1].Value);
			List<ManagementObject> alAll = new List<ManagementObject>();
			if (strClass == "Win32_Directory")
			{
				foreach (string strDrive in Directory.GetDirectories(strRoot))
					if (Path.GetFileName(strDrive).Length == 1)
						foreach (string strDir in Directory.GetDirectories(strDrive, "*", SearchOption.AllDirectories))
							alAll.Add(Folder(scope, strRoot, strDir));
			}
			else
			{
				foreach (XElement x in Records(Load(strRoot), strClass)) alAll.Add(Object(scope, x));
			}
			if (!m.Groups[2].Success) return alAll;
			string strValue = Unescape(m.Groups[3].Value);
			return alAll.Where(o => string.Equals(Convert.ToString(o[m.Groups[2].Value], CultureInfo.InvariantCulture), strValue, StringComparison.OrdinalIgnoreCase)).ToList();
		}

		internal static ManagementBaseObject Invoke(ManagementObject oTarget, string strMethod, ManagementBaseObject oIn)
		{
			string strRoot = Root(oTarget.Scope);
			string strClass = ClassName(oTarget.strClass);
			InNames(strClass, strMethod);
			XElement xStore = Load(strRoot);
			XElement xRecord = oTarget.strKey == null ? null : Record(xStore, strClass, oTarget.strKey);
			string strLocal = oTarget.strKey == null ? null : Local(strRoot, oTarget.strKey);
			bool bFile = strLocal != null && (Directory.Exists(strLocal) || File.Exists(strLocal));
			ManagementBaseObject oOut = new ManagementBaseObject("__PARAMETERS", "ReturnValue,Descriptor");
			uint uReturn = 0;
			switch (strClass + "." + strMethod.ToLowerInvariant())
			{
				case "Win32_Share.create":
					string strShareLocal = Local(strRoot, Convert.ToString(oIn["Path"]));
					if (Record(xStore, strClass, Convert.ToString(oIn["Name"])) != null) uReturn = 22;      // Duplicate Share
					else if (strShareLocal == null || !Directory.Exists(strShareLocal)) uReturn = 24;        // Unknown Device or Directory
					else
					{
						ManagementObject oShare = new ManagementObject(oTarget.Scope, strClass);
						foreach (string strName in new[] { "Name", "Path", "Type", "MaximumAllowed", "Description" }) oShare[strName] = oIn[strName];
						oShare["Caption"] = oIn["Description"];
						oShare["AllowMaximum"] = oIn["MaximumAllowed"] == null;
						XElement xShare = Xml(oShare);
						if (oIn["Access"] != null) xShare.Add(Aces((ManagementBaseObject)oIn["Access"]));
						xStore.Add(xShare);
					}
					break;
				case "Win32_Process.create":
					uReturn = Run(strRoot, xStore, Convert.ToString(oIn["CommandLine"]));
					break;
				case "Win32_Share.delete":
				case "Win32_Service.changestartmode":
				case "Win32_Service.startservice":
				case "Win32_Service.stopservice":
					if (xRecord == null) throw new ManagementException("Not found");
					if (strClass == "Win32_Share") xRecord.Remove();
					else if (strMethod.Equals("ChangeStartMode", StringComparison.OrdinalIgnoreCase)) xRecord.SetAttributeValue("StartMode", oIn["StartMode"]);
					else uReturn = Service(xRecord, strMethod.Equals("StartService", StringComparison.OrdinalIgnoreCase));
					break;
				case "Win32_Directory.delete":
					if (!bFile) throw new ManagementException("Not found");
					foreach (XElement x in Settings(xStore, Win(strRoot, strLocal))) x.Remove();
					Directory.Delete(strLocal, true);
					break;
				case LFSS + ".getsecuritydescriptor":
					if (!bFile) throw new ManagementException("Not found");
					oOut["Descriptor"] = Descriptor(oTarget.Scope, Record(xStore, strClass, Win(strRoot, strLocal)));
					break;
				case LFSS + ".setsecuritydescriptor":
					if (!bFile) throw new ManagementException("Not found");
					if (Record(xStore, strClass, Win(strRoot, strLocal)) != null) Record(xStore, strClass, Win(strRoot, strLocal)).Remove();
					xStore.Add(new XElement(LFSS, new XAttribute("Path", Win(strRoot, strLocal)), Aces((ManagementBaseObject)oIn["Descriptor"])));
					break;
			}
			xStore.Save(Path.Combine(strRoot, "wmi.xml"));
			oOut["ReturnValue"] = uReturn;
			return oOut;
		}

		static uint Service(XElement xService, bool bStart)
		{
			string strState = (string)xService.Attribute("State");
			if (bStart && strState == "Running") return 10;                                 // Service Already Running
			if (bStart && (string)xService.Attribute("StartMode") == "Disabled") return 14;   // Service Disabled
			if (!bStart && strState != "Running") return 5;                                 // Service Cannot Accept Control
			xService.SetAttributeValue("State", bStart ? "Running" : "Stopped");
			xService.SetAttributeValue("Started", bStart ? "True" : "False");
			return 0;
		}

		/// <summary>
		/// Win32_Process.Create. The programs here are cmd.exe with md and move; any other is not found (9). As on
		/// Windows, a started command returns 0 whatever it then does: md of a folder that exists, or a move whose
		/// source is missing or whose target exists, changes nothing. A folder's security records move with it.
		/// </summary>
		static uint Run(string strRoot, XElement xStore, string strCommand)
		{
			Match m = rxCommand.Match(strCommand);
			if (!m.Success) return 9;
			List<string> alArgs = rxArgument.Matches(m.Groups[2].Value).Cast<Match>().Select(a => a.Groups[1].Success ? a.Groups[1].Value : a.Groups[2].Value).ToList();
			if (!m.Groups[1].Value.Equals("move", StringComparison.OrdinalIgnoreCase))
			{
				foreach (string strArg in alArgs)
				{
					string strDir = Local(strRoot, strArg);
					if (strDir != null && !Directory.Exists(strDir) && !File.Exists(strDir)) Directory.CreateDirectory(strDir);
				}
				return 0;
			}
			if (alArgs.Count != 2) return 0;
			string strFrom = Local(strRoot, alArgs[0]);
			string strTo = Local(strRoot, alArgs[1]);
			if (strFrom == null || strTo == null || !Directory.Exists(strFrom)) return 0;
			if (Directory.Exists(strTo)) strTo = Path.Combine(strTo, Path.GetFileName(strFrom));
			if (Directory.Exists(strTo) || File.Exists(strTo) || !Directory.Exists(Path.GetDirectoryName(strTo))) return 0;
			string strOld = Win(strRoot, strFrom);
			string strNew = Win(strRoot, strTo);
			Directory.Move(strFrom, strTo);
			foreach (XElement x in Settings(xStore, strOld)) x.SetAttributeValue("Path", strNew + ((string)x.Attribute("Path")).Substring(strOld.Length));
			return 0;
		}
	}
}
