using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Selvano.WebServices;

namespace Selvano.Tests
{
    /// <summary>
    /// Starts the service once per test run as the server does, from the installation layout, on the loopback
    /// addresses of the server's configuration; the core stand-in gets its own ini file with the test users.
    /// </summary>
    public static class Core
    {
        public static readonly string InstallationDirectory = ConfigurationManager.AppSettings["SELVANOInstallationDirectory"];
        public static readonly string Folder = Path.Combine(Path.GetTempPath(), "selvano-tests-" + Guid.NewGuid().ToString("N"));

        /// <summary>A free loopback port for the SMTP listener of the mail tests.</summary>
        public static readonly int SmtpPort = FreePort();

        static Core()
        {
            Directory.CreateDirectory(Path.Combine(Folder, "data"));
            AppDomain.CurrentDomain.DomainUnload += delegate { Directory.Delete(Folder, true); };
            File.WriteAllText(Path.Combine(Folder, "selvano.ini"), string.Join("\n",
                "[Users]", "alice=secret,3", "bob=pw,1", "script=,3",
                "[WAS Settings]", "PortalUrl=http://localhost/portal",
                "[SELVANO E-Mail]", "SMTPServer=127.0.0.1", "SMTPServerPort=" + SmtpPort, "ReplyAddress=service@localhost",
                "[Core]", "LogFile=core.log", "ProgramDataFilePath=data/", "WebServiceDataFilePath=" + InstallationDirectory + "/Data/"));
            Environment.SetEnvironmentVariable("SELVANO_INI", Path.Combine(Folder, "selvano.ini"));
            // The server runs from the installation's bin folder, where the extensions find what they reference.
            AppDomain.CurrentDomain.AssemblyResolve += (sender, e) =>
            {
                string file = Path.Combine(InstallationDirectory, "WebServices", "bin", new AssemblyName(e.Name).Name + ".dll");
                return File.Exists(file) ? Assembly.LoadFrom(file) : null;
            };
            Assembly.LoadFrom(Path.Combine(InstallationDirectory, "WebServices", "bin", "Selvano.WebServices.Server.exe"))
                .GetType("Selvano.WebServices.Server.Program").GetMethod("Start").Invoke(null, null);
        }

        public static int FreePort()
        {
            var listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
            listener.Start();
            int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>Takes one mail on the SMTP port of the ini file, as a mail server on loopback would, and gives its text.</summary>
        public static Task<string> ReceiveMail()
        {
            var listener = new TcpListener(IPAddress.Loopback, SmtpPort);
            listener.Start();
            return Task.Run(() =>
            {
                using (TcpClient connection = listener.AcceptTcpClient())
                using (var reader = new StreamReader(connection.GetStream()))
                using (var writer = new StreamWriter(connection.GetStream()) { AutoFlush = true, NewLine = "\r\n" })
                {
                    listener.Stop();
                    var mail = new StringBuilder();
                    writer.WriteLine("220 localhost");
                    for (string line; (line = reader.ReadLine()) != null;)
                    {
                        string command = line.ToUpperInvariant();
                        if (command.StartsWith("DATA"))
                        {
                            writer.WriteLine("354 go on");
                            for (string data; (data = reader.ReadLine()) != ".";)
                                mail.AppendLine(data);
                            writer.WriteLine("250 queued");
                        }
                        else if (command.StartsWith("QUIT"))
                        {
                            writer.WriteLine("221 bye");
                            break;
                        }
                        else
                            writer.WriteLine("250 ok");
                    }
                    return mail.ToString();
                }
            });
        }

        public static string Log
        {
            get { return File.ReadAllText(Path.Combine(Folder, "core.log")); }
        }

        /// <summary>A new session of alice, the administrator.</summary>
        public static string SignIn(string logon = "alice", string password = "secret")
        {
            return new MainService().Authenticate(logon, password);
        }
    }
}
