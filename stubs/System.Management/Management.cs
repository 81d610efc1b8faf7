// Stand-in for System.Management, the .NET client of WMI (Windows Management Instrumentation), for the
// calls HomeShare.cs, WinLocalWMI.cs and WinLocal.cs make to a Windows server's root\CIMv2. Only the types
// and members they call. Objects fetch from and invoke on WmiServer (WmiServer.cs), which serves the
// server from a local store; property and method names match without regard to case, as in WMI.
using System.Collections;
using System.Collections.Generic;

namespace System.Management
{
	public class ManagementException : SystemException
	{
		public ManagementException(string message) : base(message) { }
	}

	public class ConnectionOptions
	{
		public string Username { get; set; }
		public string Password { get; set; }
	}

	public class ObjectGetOptions { }

	public class InvokeMethodOptions { }

	public class ObjectQuery
	{
		public ObjectQuery(string query) { QueryString = query; }
		public string QueryString { get; set; }
	}

	public class SelectQuery : ObjectQuery
	{
		public SelectQuery(string query) : base(query) { }
	}

	/// <summary>An object path: Class, Class=@ (a singleton) or Class.Key='value'.</summary>
	public class ManagementPath
	{
		public ManagementPath() { }
		public ManagementPath(string path) { Path = path; }
		public string Path { get; set; }
		public string RelativePath { get { return Path; } set { Path = value; } }
	}

	/// <summary>\\server\root\CIMv2; the connection is checked by Connect and by every call that reaches the server.
	/// The credentials are not checked.</summary>
	public class ManagementScope
	{
		internal readonly string strPath;
		public ManagementScope(string path, ConnectionOptions options) { strPath = path; }
		public void Connect() { WmiServer.Root(this); }
	}

	public class PropertyData
	{
		public object Value { get; set; }
	}

	public class PropertyDataCollection
	{
		internal readonly Dictionary<string, PropertyData> htProps = new Dictionary<string, PropertyData>(StringComparer.OrdinalIgnoreCase);
		public PropertyData this[string propertyName]
		{
			get
			{
				PropertyData pd;
				if (!htProps.TryGetValue(propertyName, out pd)) throw new ManagementException("Not found");
				return pd;
			}
		}
	}

	public class ManagementBaseObject : IDisposable
	{
		internal string strClass;
		internal PropertyDataCollection pdc;

		internal ManagementBaseObject() { }
		internal ManagementBaseObject(string strClass, string strNames) { Init(strClass, strNames); }

		internal void Init(string strClassName, string strNames)
		{
			strClass = strClassName;
			pdc = new PropertyDataCollection();
			foreach (string strName in strNames.Split(','))
				pdc.htProps[strName] = new PropertyData();
		}

		internal virtual void Bind() { }

		public PropertyDataCollection Properties { get { Bind(); return pdc; } }
		public object this[string propertyName] { get { return Properties[propertyName].Value; } set { Properties[propertyName].Value = value; } }
		public object GetPropertyValue(string propertyName) { return this[propertyName]; }
		public void Dispose() { }
	}

	/// <summary>An instance: bound to its path and fetched on first use, or as a query returned it.</summary>
	public class ManagementObject : ManagementBaseObject
	{
		internal string strKey;     // the key value of the path; "@" for a singleton; null for a class
		public ManagementScope Scope { get; set; }

		internal ManagementObject(ManagementScope scope, string strClassName) : base(WmiServer.ClassName(strClassName), WmiServer.Names(strClassName)) { Scope = scope; }
		public ManagementObject(string path) : this(null, new ManagementPath(path), null) { }
		public ManagementObject(ManagementScope scope, ManagementPath path, ObjectGetOptions options)
		{
			Scope = scope ?? new ManagementScope(@"\\.\root\CIMv2", null);
			WmiServer.ParsePath(path.Path, out strClass, out strKey);
		}

		internal override void Bind()
		{
			if (pdc == null) pdc = WmiServer.Get(Scope, strClass, strKey).pdc;
		}

		public ManagementBaseObject GetMethodParameters(string methodName)
		{
			return new ManagementBaseObject("__PARAMETERS", WmiServer.InNames(strClass, methodName));
		}

		public ManagementBaseObject InvokeMethod(string methodName, ManagementBaseObject inParameters, InvokeMethodOptions options)
		{
			return WmiServer.Invoke(this, methodName, inParameters);
		}

		/// <summary>The arguments fill the method's in-parameters in order; returns its ReturnValue.</summary>
		public object InvokeMethod(string methodName, object[] args)
		{
			ManagementBaseObject oIn = GetMethodParameters(methodName);
			string[] aNames = WmiServer.InNames(strClass, methodName).Split(',');
			for (int i = 0; args != null && i < args.Length; i++) oIn[aNames[i]] = args[i];
			return InvokeMethod(methodName, oIn, null)["ReturnValue"];
		}
	}

	/// <summary>A class: its properties (all null) and its static methods.</summary>
	public class ManagementClass : ManagementObject
	{
		public ManagementClass(string path) : this(null, new ManagementPath(path), null) { }
		public ManagementClass(ManagementPath path, ObjectGetOptions options) : this(null, path, options) { }
		public ManagementClass(ManagementScope scope, ManagementPath path, ObjectGetOptions options) : base(scope, path, options) { }

		internal override void Bind()
		{
			if (pdc == null) Init(WmiServer.ClassName(strClass), WmiServer.Names(strClass));
		}
	}

	public class ManagementObjectSearcher : IDisposable
	{
		readonly ManagementScope scope;
		readonly ObjectQuery query;
		public ManagementObjectSearcher(ManagementScope scope, ObjectQuery query) { this.scope = scope; this.query = query; }
		/// <summary>Runs the query again on every call.</summary>
		public ManagementObjectCollection Get() { return new ManagementObjectCollection(WmiServer.Query(scope, query.QueryString)); }
		public void Dispose() { }
	}

	public class ManagementObjectCollection : IEnumerable
	{
		readonly List<ManagementObject> alObjects;
		internal ManagementObjectCollection(List<ManagementObject> alObjects) { this.alObjects = alObjects; }
		public IEnumerator GetEnumerator() { return alObjects.GetEnumerator(); }
	}
}
