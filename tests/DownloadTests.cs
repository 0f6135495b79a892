using System;
using System.IO;
using System.Threading;
using Xunit;

namespace Calvirel.Hammer.UpdateProgram.Tests
{
    /// Download of files that the stand-in server serves.
    [Collection("Server")]
    public class DownloadTests
    {
        private StandInServer m_server;

        public DownloadTests(StandInServer server)
        {
            m_server = server;
        }

        [Fact]
        public void FileOfSeveralBuffersDownloadsWhole()
        {
            // Three and a half buffers, so the last read is a partial buffer.
            byte[] data = new byte[RequestState.BUFFER_SIZE * 7 / 2];
            // A fixed seed gives the same bytes on every run.
            new Random(1).NextBytes(data);
            File.WriteAllBytes(Path.Combine(m_server.Folder, "whole.bin"), data);
            string destination = Path.Combine(StandInServer.NewFolder(), "whole.bin");
            ManualResetEvent done = new ManualResetEvent(false);

            Download download = new Download(StandInServer.PREFIX + "files/whole.bin", destination, false);
            download.DownloadProgress += delegate(object sender, long receviedBytes, long totalBytes, double rate)
            {
                Assert.Equal(data.Length, totalBytes);
                if (receviedBytes == totalBytes)
                {
                    done.Set();
                }
            };
            download.Start();

            // The 30-second limit makes a lost event fail the test instead of hanging it.
            Assert.True(done.WaitOne(30000));
            Assert.Equal(data, File.ReadAllBytes(destination));
        }

        [Fact]
        public void MissingFileRaisesDownloadErrorAndLeavesNoFile()
        {
            string destination = Path.Combine(StandInServer.NewFolder(), "missing.bin");
            ManualResetEvent failed = new ManualResetEvent(false);

            Download download = new Download(StandInServer.PREFIX + "files/missing.bin", destination, false);
            // An anonymous delegate without parameters fits whatever signature the event has.
            download.DownloadError += delegate { failed.Set(); };
            download.Start();

            Assert.True(failed.WaitOne(30000));
            Assert.False(File.Exists(destination));
        }

        [Fact]
        public void StopDuringDownloadLeavesNoFile()
        {
            // Twenty buffers keep the download far from finished when the first progress event
            // fires.
            File.WriteAllBytes(Path.Combine(m_server.Folder, "large.bin"), new byte[RequestState.BUFFER_SIZE * 20]);
            string destination = Path.Combine(StandInServer.NewFolder(), "large.bin");
            ManualResetEvent started = new ManualResetEvent(false);
            ManualResetEvent stopped = new ManualResetEvent(false);

            Download download = new Download(StandInServer.PREFIX + "files/large.bin", destination, false);
            // The handler holds the download inside its first progress event until Stop has been
            // called, so Stop falls in mid-download every time.
            download.DownloadProgress += delegate
            {
                started.Set();
                stopped.WaitOne();
            };
            download.Start();

            Assert.True(started.WaitOne(30000));
            // While the download is held, a partial file is on disk.
            Assert.True(File.Exists(destination));
            download.Stop();
            stopped.Set();
            // Deletion happens after the handler returns, so this polls up to 100 × 100 ms, or ten
            // seconds.
            for (int i = 0; i < 100 && File.Exists(destination); i++)
            {
                Thread.Sleep(100);
            }
            Assert.False(File.Exists(destination));
        }
    }
}
