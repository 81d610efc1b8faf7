/*
 * Static logging to two files that init opens: an info file for level-1 messages and a debug file
 * for every message up to iLogLevel. iLogType also decides which messages are echoed to the
 * console. init must run before log, timer or close. Until then, log only prints to the console,
 * and close would throw.
 */
using System;
using System.IO;
using System.Diagnostics;

namespace CALLABEX
{
	public class Logger
	{
		public static string strVersion = "1.4.11";   // CALLABEX version number
		public static TextWriter twInfo;
		public static TextWriter twDebug;

		private class CustomException : Exception
		{
			public CustomException(string message) : base(message)
			{
			}
		}

		/// <summary>
		/// These constants and the ones in LogLevel and LibCALLABEX share the same numbers, so each
		/// name set can be passed to log.
		/// </summary>
		public const int ERR = 1, DBG2 = 2, DBG3 = 3, DBG4 = 4, DBG5 = 5;   // log levels: 1 = error and info file, larger = more detail
		public static int iLogType { get; set; }
		public static int iLogLevel { get; set; }
		public static int init(string sType, string sLevel, string sInfoFile, string sDebugFile, string[] args)
		{
			int iReturn = 0;

			// IsNullOrEmpty already catches the empty string, so the following Length check never
			// fires.
			if (string.IsNullOrEmpty(sType))
			{
				Console.WriteLine("Error: Logging type is null");
				iLogType = 2;
				throw new CustomException("Logger init");
			}
			if(sType.Length == 0)
			{
				Console.WriteLine("Error: Logging type is undefined");
				iLogType = 2;
				throw new CustomException("Logger init");
			}
			try
			{
				iLogType = Convert.ToInt32(sType);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error: Logging type =" + sType + ". " + e.Message);
				iLogType = 2;
				throw new CustomException("Logger init");
			}

			// A failed parse still throws, so this default is kept only while the level string is
			// being checked.
			iLogLevel = 2;
			if (string.IsNullOrEmpty(sLevel))
			{
				Console.WriteLine("Error: Logging level is null");
				iLogType = 2;
				throw new CustomException("Logger init");
			}
			try
			{
				iLogLevel = Convert.ToInt32(sLevel);
			}
			catch (Exception e)
			{
				Console.WriteLine("Error: Logging type =" + sLevel + ". " + e.Message);
				iLogType = 2;
				throw new CustomException("Logger init");
			}

			try
			{
				// StreamWriter replaces any existing file at each path. The header line logs the
				// process name and the arguments.
				twInfo = new StreamWriter(sInfoFile);
				twDebug = new StreamWriter(sDebugFile);

				DateTime dt = DateTime.Now;
				twInfo.WriteLine("Begins {0:R}", dt);
				twDebug.WriteLine("Begins {0:R}", dt);
				if (iLogType == 2)
					Console.WriteLine("Begins {0:R}", dt);

				string sMsg = Process.GetCurrentProcess().ProcessName + " ";
				foreach (string s in args)
				{
					sMsg = sMsg + s + " ";
				}
				twInfo.WriteLine(sMsg);
				twDebug.WriteLine(sMsg);

			}
			catch (Exception e)
			{
				Console.WriteLine("Error: Logger init  " + e.Message);
				Console.WriteLine(e);
				throw new CustomException("Logger init");
			}

			log(2, "Logger Version:      " + strVersion);
			return iReturn;
		}

		/// <summary>
		/// Always returns 0. A write error is rethrown as CustomException.
		/// </summary>
		public static int log(int level, string strMessage)
		{
			if (twDebug == null)
			{
				Console.WriteLine("Error: Logger file has not been initialized");
				Console.WriteLine(strMessage);
				return 0;
			}
			try
			{
				// A level-1 message also passes the level check below, so it goes to both files.
				// With iLogType 3 it is printed to the console twice.
				if (level <= 1)   // Messages at level 1 are copied into the console and into the info file
				{
					twInfo.WriteLine(strMessage);
					if (iLogType > 1)
					{
						Console.WriteLine(strMessage);
					}
					twInfo.Flush();
				}

				// Example: with iLogLevel 2, a level-3 message is dropped and a level-2 message
				// goes only to the debug file.
				if (level <= iLogLevel)   // Messages at log level and above are written into the debug file
				{
					twDebug.WriteLine(strMessage);
					if (iLogType > 2)
					{
						Console.WriteLine(strMessage);
					}

					twDebug.Flush();
				}
			}
			catch (Exception e)
			{
				Console.WriteLine("Error: Logger log  " + e.Message);
				Console.WriteLine(e);
				throw new CustomException("Logger log");
			}
			return 0;
		}

		/// <summary>
		/// Logs the message with the current local time appended in RFC1123 format.
		/// </summary>
		public static int timer(int level, string sMessage)
		{
			string strMessage;
			try
			{
				DateTime dt = DateTime.Now;
				strMessage = string.Format("{0} {1:R}", sMessage, dt);
			}
			catch (Exception e)
			{
				log(1, "Error: Logger timer  " + e.Message);
				log(2, e.StackTrace);
				throw new CustomException("Logger timer");
			}

			log(level, strMessage);
			return 0;
		}

		/// <summary>
		/// Writes the closing timestamp and closes both files, so later log calls fail on the
		/// closed writers.
		/// </summary>
		public static void close()
		{
			DateTime dt = DateTime.Now;
			twInfo.WriteLine("Finished {0:R}", dt);
			twDebug.WriteLine("Finished {0:R}", dt);
			if (iLogType > 1)
				Console.WriteLine("Finished {0:R}", dt);

			twInfo.Close();
			twDebug.Close();
		}
	}

	/// <summary>
	/// Log levels under the names Remote.cs uses, in Logger's order.
	/// </summary>
	public static class LogLevel
	{
		public const int ERROR = 1, DEBUG = 2, TRACE = 3, DATA = 4, DUMP = 5;
	}

	/// <summary>
	/// The error level under the name Unix.cs uses.
	/// </summary>
	public static class LibCALLABEX
	{
		public const int MSG_ERROR = 1;
	}
}
