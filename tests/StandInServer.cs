using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Calvirel.Hammer.UpdateProgram.Tests
{
    /// Runs stubs/UpdateServer on 127.0.0.1 with a folder of its own, as App.config names it.
    public class StandInServer : IDisposable
    {
        public const string PREFIX = "http://127.0.0.1:8767/";

        private Process m_process;
        private string m_folder;

        public StandInServer()
        {
            m_folder = NewFolder();
            m_process = new Process();
            m_process.StartInfo = new ProcessStartInfo("mono",
                string.Format("\"{0}\" {1} \"{2}\"", Built("stubs/UpdateServer", "UpdateServer.exe"), PREFIX, m_folder));
            m_process.StartInfo.UseShellExecute = false;
            m_process.StartInfo.RedirectStandardOutput = true;
            ManualResetEvent listening = new ManualResetEvent(false);
            m_process.OutputDataReceived += delegate { listening.Set(); };
            m_process.Start();
            m_process.BeginOutputReadLine();
            listening.WaitOne(30000);
        }

        /// The folder of setup and firmware files that the server offers.
        public string Folder
        {
            get
            {
                return m_folder;
            }
        }

        /// The repository's root.
        public static string Root
        {
            get
            {
                return Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
            }
        }

        /// A file that the build wrote for the project in that folder, in the tests' configuration.
        public static string Built(string project, string file)
        {
            string configuration = Path.GetFileName(Path.GetDirectoryName(AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/')));
            return Path.Combine(Root, project, "bin", configuration, "net48", file);
        }

        public static string NewFolder()
        {
            string folder = Path.Combine(Path.GetTempPath(), "hammer-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// A port of 127.0.0.1 where nothing listens.
        public static int FreePort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            m_process.Kill();
        }
    }
}
