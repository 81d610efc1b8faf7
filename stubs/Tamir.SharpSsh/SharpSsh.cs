// Stand-in for Tamir.SharpSsh, the SSH library Unix.cs uses (SshExec for commands, SshShell for an
// interactive shell). Only the members Unix.cs calls; each hands on to SSH.NET (Renci.SshNet). Unix.cs
// passes a host only: the port comes from the environment variable CALLABEX_SSH_PORT (default 22).
using System;
using System.Text.RegularExpressions;
using Renci.SshNet;

namespace Tamir.SharpSsh
{
    internal static class SshPort
    {
        public static int Get()
        {
            string strPort = Environment.GetEnvironmentVariable("CALLABEX_SSH_PORT");
            return string.IsNullOrEmpty(strPort) ? 22 : int.Parse(strPort);
        }
    }

    /// <summary>Runs single commands on a host, logged in with a password.</summary>
    public class SshExec
    {
        private readonly SshClient client;

        public SshExec(string host, string user, string password)
        {
            client = new SshClient(host, SshPort.Get(), user, password);
        }

        public void Connect()
        {
            client.Connect();
        }

        public bool Connected
        {
            get { return client.IsConnected; }
        }

        /// <summary>Runs cmd and returns its standard output.</summary>
        public string RunCommand(string cmd)
        {
            using (SshCommand command = client.RunCommand(cmd))
            {
                return command.Result;
            }
        }

        /// <summary>Runs cmd, hands back its standard output and error, and returns its exit status.</summary>
        public int RunCommand(string cmd, ref string stdout, ref string stderr)
        {
            using (SshCommand command = client.RunCommand(cmd))
            {
                stdout = command.Result;
                stderr = command.Error;
                return command.ExitStatus;
            }
        }

        public void Close()
        {
            client.Disconnect();
            client.Dispose();
        }
    }

    /// <summary>An interactive shell on a host: write lines, and read until a pattern appears.</summary>
    public class SshShell
    {
        private static readonly TimeSpan tsWait = TimeSpan.FromSeconds(30);
        private readonly string strHost;
        private readonly string strUser;
        private SshClient client;
        private ShellStream stream;

        public SshShell(string host, string user)
        {
            strHost = host;
            strUser = user;
        }

        public string Password { get; set; }

        public void Connect()
        {
            client = new SshClient(strHost, SshPort.Get(), strUser, Password);
            client.Connect();
            stream = client.CreateShellStream("dumb", 80, 24, 800, 600, 1024);
        }

        /// <summary>Reads until a shell prompt (ending in #, $ or >) and returns what was read.</summary>
        public string Expect()
        {
            return stream.Expect(new Regex(@"[#$>]\s*$"), tsWait);
        }

        /// <summary>Reads until pattern appears and returns what was read, up to and with it.</summary>
        public string Expect(string pattern)
        {
            return stream.Expect(pattern, tsWait);
        }

        public void WriteLine(string data)
        {
            stream.WriteLine(data);
        }

        public void Close()
        {
            stream.Dispose();
            client.Disconnect();
            client.Dispose();
        }
    }
}
