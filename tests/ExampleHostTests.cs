using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using Calvirel.Hammer.Utils;
using Microsoft.CSharp;
using Xunit;

namespace Calvirel.Hammer.UpdateProgram.Tests
{
    /// Runs the example host program as users run it: under mono, with its own .config and data folder.
    [Collection("Server")]
    public class ExampleHostTests
    {
        private const string SETUP = "setup2.0.0.0.exe";

        private StandInServer m_server;

        public ExampleHostTests(StandInServer server)
        {
            m_server = server;
        }

        [Fact]
        public void FirstRunDownloadsAndStartsTheSetupSecondRunFindsIt()
        {
            // This overwrites the file, because other tests delete it from the shared server
            // folder.
            File.Copy(Path.Combine(StandInServer.Root, "stubs", "updates", SETUP), Path.Combine(m_server.Folder, SETUP), true);
            string data = StandInServer.NewFolder();

            // The first run has an empty data folder, so the setup is offered, downloaded to 100
            // percent, found and run.
            string first = RunExample(StandInServer.PREFIX, data);
            Assert.Contains(Commands.ComposeCommandString("SU_H2F_UpdateFound", 1), first);
            Assert.Contains(Commands.ComposeCommandString("SU_H2F_DownloadProgress", 100), first);
            Assert.Contains(Commands.ComposeCommandString("SU_H2F_FileFound", 1), first);
            Assert.Contains("setup 2.0.0.0 ran", first);

            // The same data folder now holds the setup, so the second run finds it without any
            // download progress.
            string second = RunExample(StandInServer.PREFIX, data);
            Assert.Contains(Commands.ComposeCommandString("SU_H2F_FileFound", 1), second);
            Assert.DoesNotContain("SU_H2F_DownloadProgress", second);
            Assert.Contains("setup 2.0.0.0 ran", second);
        }

        [Fact]
        public void NothingNewerOrNoServerIsAnUpdateError()
        {
            // With no setup to offer, the server answers "Not Available", which shows up as
            // UpdateError 2. A port where nothing listens shows up as UpdateError 1.
            File.Delete(Path.Combine(m_server.Folder, SETUP));
            Assert.Contains(Commands.ComposeCommandString("SU_H2F_UpdateError", 2),
                RunExample(StandInServer.PREFIX, StandInServer.NewFolder()));

            Assert.Contains(Commands.ComposeCommandString("SU_H2F_UpdateError", 1),
                RunExample("http://127.0.0.1:" + StandInServer.FreePort() + "/", StandInServer.NewFolder()));
        }

        [Fact]
        public void VersionsAreComparedByNumber()
        {
            File.Delete(Path.Combine(m_server.Folder, SETUP));
            string setup10 = WriteSetup("10.0.0.0", m_server.Folder);
            string data = StandInServer.NewFolder();
            Directory.CreateDirectory(Path.Combine(data, SoftwareUpdate.UPDATE_FOLDER));
            File.Copy(Path.Combine(StandInServer.Root, "stubs", "updates", SETUP), Path.Combine(data, SoftwareUpdate.UPDATE_FOLDER, SETUP));

            string newer = RunExample(StandInServer.PREFIX, data);
            Assert.Contains(Commands.ComposeCommandString("SU_H2F_DownloadProgress", 100), newer);
            Assert.Contains("setup 10.0.0.0 ran", newer);

            File.Delete(setup10);
            string found = RunExample(StandInServer.PREFIX, data);
            Assert.DoesNotContain("SU_H2F_DownloadProgress", found);
            Assert.Contains("setup 10.0.0.0 ran", found);
        }

        /// Builds the stand-in setup with another version into the folder.
        private static string WriteSetup(string version, string folder)
        {
            // The version goes into the file name because the server reads the offered version
            // from the name.
            CompilerParameters parameters = new CompilerParameters(new string[0], Path.Combine(folder, "setup" + version + ".exe"));
            parameters.GenerateExecutable = true;
            CompilerResults results = new CSharpCodeProvider().CompileAssemblyFromSource(parameters,
                File.ReadAllText(Path.Combine(StandInServer.Root, "stubs", "Setup", "Setup.cs")), string.Format(
                "[assembly: System.Reflection.AssemblyVersion(\"{0}\")][assembly: System.Reflection.AssemblyFileVersion(\"{0}\")]"
                + "[assembly: System.Reflection.AssemblyProduct(\"Hammer\")]", version));
            Assert.Empty(results.Errors);
            return parameters.OutputAssembly;
        }

        private static string RunExample(string updateHost, string dataHome)
        {
            string example = StandInServer.NewFolder();
            // Copying the whole build output lets each run get its own .config without touching
            // the shared build folder.
            foreach (string file in Directory.GetFiles(Path.GetDirectoryName(StandInServer.Built("example", "Example.exe"))))
            {
                File.Copy(file, Path.Combine(example, Path.GetFileName(file)));
            }
            File.WriteAllText(Path.Combine(example, "Example.exe.config"), string.Format(
                "<configuration><appSettings><add key=\"update_host\" value=\"{0}\"/></appSettings></configuration>", updateHost));

            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(example, "Example.exe") + "\"");
            start.UseShellExecute = false;
            start.RedirectStandardOutput = true;
            start.EnvironmentVariables["XDG_DATA_HOME"] = dataHome;
            using (Process process = Process.Start(start))
            {
                // Standard output is read asynchronously before waiting, so a full pipe cannot
                // block the child while the test waits for it to exit.
                Task<string> output = process.StandardOutput.ReadToEndAsync();
                // A host that waits forever on its event is killed after 60 seconds, and the
                // output read so far is still returned.
                if (!process.WaitForExit(60000))
                {
                    process.Kill();
                }
                output.Wait(60000);
                return output.Result;
            }
        }
    }
}
