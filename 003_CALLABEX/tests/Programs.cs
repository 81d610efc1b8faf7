using System;
using System.Collections;
using System.Diagnostics;
using System.IO;

namespace CALLABEX
{
	/// <summary>
	/// Starts the built programs as their users do (mono, MONO_IOMAP=all) in a scratch folder that
	/// holds a copy of the test data of one area (data/&lt;area&gt;).
	/// </summary>
	internal static class Programs
	{
		public class Result
		{
			public int iExit;
			public string strOutput;
		}

		public static string Scratch(string strArea)
		{
			string strDir = Path.Combine(Path.GetTempPath(), "callabex-" + strArea + "-" + Guid.NewGuid().ToString("N").Substring(0, 8));
			Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data", strArea), strDir);
			return strDir;
		}

		static void Copy(string strFrom, string strTo)
		{
			Directory.CreateDirectory(strTo);
			if (!Directory.Exists(strFrom)) return;
			foreach (string strFile in Directory.GetFiles(strFrom))
				File.Copy(strFile, Path.Combine(strTo, Path.GetFileName(strFile)));
			foreach (string strSub in Directory.GetDirectories(strFrom))
				Copy(strSub, Path.Combine(strTo, Path.GetFileName(strSub)));
		}

		/// <summary>
		/// The program's .exe: under CALLABEX_BIN (set by run.sh), else under the repository's bin folders.
		/// </summary>
		public static string Exe(string strProgram)
		{
			string strRoot = Environment.GetEnvironmentVariable("CALLABEX_BIN");
			if (string.IsNullOrEmpty(strRoot)) strRoot = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", "..");
			foreach (string strFile in Directory.GetFiles(strRoot, strProgram + ".exe", SearchOption.AllDirectories))
				if (!strFile.Contains(Path.DirectorySeparatorChar + "obj" + Path.DirectorySeparatorChar)) return strFile;
			throw new FileNotFoundException(strProgram + ".exe");
		}

		/// <summary>
		/// Waits until a socket listens on 127.0.0.1:iPort (/proc/net/tcp, state 0A), so a server
		/// started with Start is ready for its first client.
		/// </summary>
		public static void WaitListening(int iPort)
		{
			string strListen = "0100007F:" + iPort.ToString("X4") + " 00000000:0000 0A";
			for (int i = 0; i < 300; i++)
			{
				if (File.ReadAllText("/proc/net/tcp").Contains(strListen)) return;
				System.Threading.Thread.Sleep(100);
			}
			throw new TimeoutException("nothing listens on 127.0.0.1:" + iPort);
		}

		public static Process Start(Hashtable htEnv, string strProgram, string strDir, params string[] args)
		{
			ProcessStartInfo psi = new ProcessStartInfo("mono", "\"" + Exe(strProgram) + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\"")));
			psi.WorkingDirectory = strDir;
			psi.UseShellExecute = false;
			psi.RedirectStandardOutput = true;
			psi.RedirectStandardError = true;
			psi.EnvironmentVariables["MONO_IOMAP"] = "all";
			if (htEnv != null)
				foreach (DictionaryEntry de in htEnv) psi.EnvironmentVariables[de.Key.ToString()] = de.Value.ToString();
			return Process.Start(psi);
		}

		public static Result RunWith(Hashtable htEnv, string strProgram, string strDir, params string[] args)
		{
			Process p = Start(htEnv, strProgram, strDir, args);
			var taskErr = p.StandardError.ReadToEndAsync();
			string strOut = p.StandardOutput.ReadToEnd();
			p.WaitForExit();
			return new Result { iExit = p.ExitCode, strOutput = strOut + taskErr.Result };
		}

		public static Result Run(string strProgram, string strDir, params string[] args)
		{
			return RunWith(null, strProgram, strDir, args);
		}
	}
}
