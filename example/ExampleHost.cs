/*
 * Command-line host for the update component. With no arguments, Main starts the SoftwareUpdate
 * singleton and blocks on m_done. CallFlashFunction answers the component's commands: UpdateFound
 * starts the download, FileFound records success and releases Main, and UpdateError releases Main.
 * Cancel releases Main on Ctrl+C. Main then installs only if a file was found. The firmware and
 * activate forms call Request directly and print the result. A WebException that reaches Main is
 * printed, with a note when it is a proxy 407.
 */
using System;
using System.Net;
using System.Threading;
using Calvirel.Hammer.UpdateProgram;

namespace Calvirel.Hammer.UpdateProgram.Example
{
    /// The example host program: it does the host's part and prints each command
    /// where the host would call its Flash movie.
    /// Arguments: none (check for an update), firmware VERSION, activate SERIAL.
    public class ExampleHost
    {
        /// <summary>
        /// Main waits on this event, and CallFlashFunction or Cancel sets it. Because it is
        /// manual-reset, it stays signalled, so a later Set changes nothing.
        /// </summary>
        private static ManualResetEvent m_done = new ManualResetEvent(false);
        /// <summary>
        /// The callback writes this before m_done.Set, and Main reads it only after WaitOne
        /// returns, so Main sees the callback's write.
        /// </summary>
        private static bool m_fileFound;

        public static void Main(string[] args)
        {
            try
            {
                // Only the exact two-argument forms select firmware or activate. Any other
                // argument list runs the software update check, including a wrong keyword or extra
                // arguments.
                if (args.Length == 2 && args[0] == "firmware")
                {
                    CheckFirmware(args[1]);
                }
                else if (args.Length == 2 && args[0] == "activate")
                {
                    Activate(args[1]);
                }
                else
                {
                    SoftwareUpdate update = SoftwareUpdate.GetInstance();
                    // The handler is attached before Start, so every command raised once the check
                    // runs reaches CallFlashFunction.
                    update.OnCallingFlashFunction += CallFlashFunction;
                    Console.CancelKeyPress += Cancel;
                    update.Start();
                    // Main waits with no timeout for FileFound, UpdateError or Ctrl+C.
                    m_done.WaitOne();
                    // After UpdateError or Ctrl+C this stays false, so nothing is installed.
                    if (m_fileFound)
                    {
                        // on the host's own thread, as a host calls its Flash movie on its window's thread
                        update.InstallTheUpdateFiles();
                    }
                }
            }
            catch (WebException ex)
            {
                Console.WriteLine(ex.Message);
                // The tests show this is true for a 407 answer and false for other errors such as
                // 404.
                if (Request.RequireProxyAuthentication(ex))
                {
                    Console.WriteLine("The proxy asks for authentication");
                }
            }
        }

        private static void CheckFirmware(string version)
        {
            UpdateResponse response = Request.SendFirmwareUpdateRequest(version, null, null);
            // A null response is handled the same as an answer of no update.
            if (response != null && response.Available)
            {
                Console.WriteLine("Firmware {0} is offered: {1}", response.Version, response.Url);
            }
            else
            {
                Console.WriteLine("No firmware update is offered");
            }
        }

        private static void Activate(string serialNumber)
        {
            Console.WriteLine("Activation server answers: {0}", Request.ContactActivationHost());
            ActivateResponse response = Request.SendActivationRequest(serialNumber, null, null);
            Console.WriteLine("Activation: {0}", response);
            // Any answer other than Succeed, Fail included, is followed by the store address.
            if (response != ActivateResponse.Succeed)
            {
                Console.WriteLine("Store: {0}", Request.GetStoreUrl());
            }
        }

        private static void CallFlashFunction(object sender, string command)
        {
            Console.WriteLine(command);
            SoftwareUpdate update = (SoftwareUpdate)sender;
            if (command.Contains("\"SU_H2F_UpdateFound\""))
            {
                // The download's FileFound command later arrives here and releases Main. When the
                // setup is already on disk, FileFound comes without a download.
                update.DownloadSoftwareUpdate();
            }
            else if (command.Contains("\"SU_H2F_FileFound\""))
            {
                m_fileFound = true;
                m_done.Set();
            }
            else if (command.Contains("\"SU_H2F_UpdateError\""))
            {
                m_done.Set();
            }
        }

        private static void Cancel(object sender, ConsoleCancelEventArgs e)
        {
            // Setting Cancel keeps the process alive, so Main returns normally after Stop and
            // skips the install because m_fileFound is false.
            e.Cancel = true;
            SoftwareUpdate.GetInstance().Stop();
            m_done.Set();
        }
    }
}
