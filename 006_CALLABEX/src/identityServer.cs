using System;
using System.Data;

namespace CALLABEX
{
	/// <summary>
	/// identityServer: serves the Remote adapter's extract and load requests, one client session
	/// after another, as a service does. Logging is set up here; ServerSocket only adjusts it.
	/// </summary>
	class IdentityServer
	{
		static void Main(string[] args)
		{
			if (args.Length < 1)
			{
				Console.WriteLine("Usage: identityServer properties.file");
				Environment.Exit(1);
			}
			string dir = CALLABEXProperties.SetCurrentDirectory(args[0]);
			Logger.init(CALLABEXProperties.PropertyValue(dir, "LoggingType", "1"), CALLABEXProperties.PropertyValue(dir, "LoggingLevel", "3"), "info.txt", "debug.txt", args);
			// Every session would fail at once on a bad port, so the start refuses it instead of looping.
			int iPort;
			if (!int.TryParse(CALLABEXProperties.PropertyValue(dir, "Port"), out iPort))
			{
				Logger.log(1, "Error: identityServer Port property is not a number");
				Logger.close();
				Environment.Exit(-1);
			}
			// One session after another, until it can't listen (port in use, an address not this machine's).
			while (new ServerSocket().Server(dir, new DataTable()) == 0)
			{
			}
			Logger.close();
			Environment.Exit(-1);
		}
	}
}
