using System;
using System.IO;
using Selvano.WebServices;

namespace Selvano.Tests
{
    /// <summary>
    /// Starts the core stand-in once per test run, with its own ini file: users, the portal address and the data folders.
    /// </summary>
    public static class Core
    {
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "selvano-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>A free loopback port for the SMTP listener of the mail tests.</summary>
        public static readonly int SmtpPort = FreePort();

        static Core()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "data", "Scripts"));
            File.WriteAllText(Path.Combine(Folder, "selvano.ini"), string.Join("\n",
                "[Users]", "alice=secret,3", "bob=pw,1", "script=,3",
                "[WAS Settings]", "PortalUrl=http://localhost/portal",
                "[SELVANO E-Mail]", "SMTPServer=127.0.0.1", "SMTPServerPort=" + SmtpPort, "ReplyAddress=service@localhost",
                "[Core]", "LogFile=core.log", "ProgramDataFilePath=program/", "WebServiceDataFilePath=data/"));
            Environment.SetEnvironmentVariable("SELVANO_INI", Path.Combine(Folder, "selvano.ini"));
            WasCoreInterface.Initialize();
        }

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>A new session of alice, the administrator.</summary>
        public static string SignIn(string logon = "alice", string password = "secret")
        {
            return new MainService().Authenticate(logon, password);
        }
    }
}
