// Stand-in of the update server and of the activation (licence) server, for trying and
// testing the component on this machine; it is not the real servers.
// Usage: UpdateServer.exe PREFIX FOLDER, for example http://127.0.0.1:8765/ stubs/updates
// It offers the newest setup<version>.exe and firmware<version>.bin of FOLDER, serves them
// under PREFIXfiles/, and, as a licence server stand-in, refuses every activation.
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web;

namespace Calvirel.Hammer.UpdateProgram.Stubs
{
    public class UpdateServer
    {
        private string m_prefix;
        private string m_folder;

        public UpdateServer(string prefix, string folder)
        {
            m_prefix = prefix;
            m_folder = folder;
        }

        public static void Main(string[] args)
        {
            UpdateServer server = new UpdateServer(args[0], args[1]);
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(args[0]);
            listener.Start();
            Console.WriteLine("Update server stand-in on {0}, serving {1}", args[0], Path.GetFullPath(args[1]));
            while (true)
            {
                ThreadPool.QueueUserWorkItem(server.Serve, listener.GetContext());
            }
        }

        private void Serve(object state)
        {
            HttpListenerContext context = (HttpListenerContext)state;
            HttpListenerRequest request = context.Request;
            HttpListenerResponse response = context.Response;
            Console.WriteLine("{0} {1}", request.HttpMethod, request.Url.PathAndQuery);
            try
            {
                string path = request.Url.AbsolutePath.Substring(new Uri(m_prefix).AbsolutePath.Length);
                if (path.StartsWith("files/"))
                {
                    SendFile(response, Path.Combine(m_folder, Path.GetFileName(path)));
                }
                else if (path == "fpconnect")
                {
                    // a licence server stand-in always refuses: 0 is ActivateResponse.Fail
                    Answer(response, "0");
                }
                else if (path.Length > 0)
                {
                    response.StatusCode = 404;
                }
                else if (request.QueryString["Version"] != null)
                {
                    Answer(response, Offer("setup", ".exe", request.QueryString["Version"]));
                }
                else if (request.QueryString["type"] == "FirmwareUpdate")
                {
                    Answer(response, Offer("firmware", ".bin", request.QueryString["CurrentVersion"]));
                }
                response.Close();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Error: {0}", ex.Message);
                response.Abort();
            }
        }

        /// The newest NAME<version>EXTENSION file of the folder above the current version.
        private string Offer(string name, string extension, string currentVersion)
        {
            Version newest = new Version(currentVersion);
            string offered = null;
            foreach (string file in Directory.GetFiles(m_folder, name + "*" + extension))
            {
                string fileName = Path.GetFileName(file);
                Version version;
                if (Version.TryParse(fileName.Substring(name.Length, fileName.Length - name.Length - extension.Length), out version)
                    && version > newest)
                {
                    newest = version;
                    offered = fileName;
                }
            }
            if (offered == null)
            {
                return "Not Available";
            }
            return string.Format("<Update NewVersion=\"{0}\" URL=\"{1}files/{2}\"/>", newest, m_prefix, offered);
        }

        private static void Answer(HttpListenerResponse response, string text)
        {
            byte[] data = Encoding.UTF8.GetBytes(HttpUtility.UrlEncode(text));
            response.ContentLength64 = data.Length;
            response.OutputStream.Write(data, 0, data.Length);
        }

        private static void SendFile(HttpListenerResponse response, string file)
        {
            if (!File.Exists(file))
            {
                response.StatusCode = 404;
                return;
            }
            using (FileStream input = File.OpenRead(file))
            {
                response.ContentLength64 = input.Length;
                input.CopyTo(response.OutputStream);
            }
        }
    }
}
