/*
 * Runs UpdateAPI against a local Python update server that is started once for the test class.
 * UpdateServer writes a 9 MiB random package and a readme under a temporary folder, starts the
 * script on port 8739 and waits until it accepts connections. Each test builds a fresh updater
 * with its own download folder, runs the update check, and then tests the check itself, a full,
 * resumed, failed or cancelled download. Dispose stops the server and deletes the temporary
 * folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Xunit;

namespace WDUpdateUI.Tests
{
    /// <summary>
    /// Starts stubs/update_server.py on the port of App.config's UpdateURL, on a folder offering
    /// version 1.10.0 of TESTSW with a package and a readme.
    /// </summary>
    public class UpdateServer : IDisposable
    {
        public const string SoftwareID = "TESTSW";
        public const string PackageName = "TestSetup.zip";
        /// <summary>
        /// Both the served files and every download folder live under this unique folder, so
        /// Dispose removes all of them.
        /// </summary>
        public readonly string Root = Path.Combine(Path.GetTempPath(), "wdupdate-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// At 9 MiB (9,437,184 bytes), the download can report progress more than once, which
        /// DownloadUpdateFetchesTheWholePackage asserts.
        /// </summary>
        public readonly byte[] Package = new byte[9 * 1024 * 1024];
        private Process server;

        public UpdateServer()
        {
            string folder = Path.Combine(Root, "server", SoftwareID, "1.10.0");
            Directory.CreateDirectory(folder);
            // A fixed seed gives the same bytes on every run.
            new Random(7).NextBytes(Package);
            File.WriteAllBytes(Path.Combine(folder, PackageName), Package);
            File.WriteAllText(Path.Combine(folder, "readme.html"), "<html><body>1.10.0</body></html>");

            string script = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "update_server.py");
            // The port has to match the UpdateURL port in App.config, because the updater is given
            // no server address here.
            server = Process.Start(new ProcessStartInfo("python3", string.Format("\"{0}\" --port 8739 --root \"{1}\"", script, Path.Combine(Root, "server"))) { UseShellExecute = false });
            Stopwatch watch = Stopwatch.StartNew();
            // Polls every 100 ms until a TCP connection succeeds. It rethrows the socket error
            // after 20 seconds, or at once if the server process has exited, so a broken script
            // fails fast instead of hanging.
            while (true)
            {
                try
                {
                    using (TcpClient client = new TcpClient("127.0.0.1", 8739))
                    {
                        return;
                    }
                }
                catch (SocketException)
                {
                    if (watch.Elapsed > TimeSpan.FromSeconds(20) || server.HasExited)
                    {
                        throw;
                    }
                    Thread.Sleep(100);
                }
            }
        }

        public void Dispose()
        {
            if (!server.HasExited)
            {
                server.Kill();
            }
            // Waiting for the exit lets the server process end before the folder it serves is
            // deleted.
            server.WaitForExit();
            Directory.Delete(Root, true);
        }
    }

    public class UpdateAPITests : IClassFixture<UpdateServer>
    {
        private readonly UpdateServer server;

        public UpdateAPITests(UpdateServer server)
        {
            this.server = server;
        }

        private UpdateAPI NewUpdater(string softwareID, string version)
        {
            UpdateAPI updater = new UpdateAPI();
            updater.SoftwareID = softwareID;
            updater.Version = version;
            // A fresh folder per updater keeps one test from resuming another's partial package.
            updater.UpdateLocation = Path.Combine(server.Root, "downloads-" + Guid.NewGuid().ToString("N"));
            return updater;
        }

        [Fact]
        public void CheckForUpdatesOffersOnlyANewerVersion()
        {
            // 1.2.0 is older than 1.10.0 only when the parts are compared as numbers (2 < 10). As
            // plain strings, "1.2.0" would sort after "1.10.0".
            UpdateAPI updater = NewUpdater(UpdateServer.SoftwareID, "1.2.0");
            Assert.True(updater.CheckForUpdates());
            Assert.Equal("1.10.0", updater.Info.version);
            // The size is the package length as a decimal string: "9437184".
            Assert.Equal(server.Package.Length.ToString(), updater.Info.size);
            Assert.Equal("http://127.0.0.1:8739/files/TESTSW/1.10.0/TestSetup.zip", updater.Info.url);
            Assert.Equal("http://127.0.0.1:8739/files/TESTSW/1.10.0/readme.html", updater.Info.readme);
            Assert.Equal(Path.Combine(updater.UpdateLocation, UpdateServer.PackageName), updater.Package);

            // An equal version gives no update and an unknown product gives no update. A version
            // that does not parse throws.
            Assert.False(NewUpdater(UpdateServer.SoftwareID, "1.10.0").CheckForUpdates());
            Assert.False(NewUpdater("UNKNOWN", "1.2.0").CheckForUpdates());
            Assert.ThrowsAny<Exception>(() => NewUpdater(UpdateServer.SoftwareID, "one.two").CheckForUpdates());
        }

        /// <summary>
        /// Downloads the offered package, cancelling at the first progress report when asked to,
        /// and gives the percentages reported once the download has let go of the file.
        /// </summary>
        private List<uint> Download(UpdateAPI updater, bool cancel)
        {
            List<uint> percents = new List<uint>();
            ManualResetEventSlim done = new ManualResetEventSlim();
            // The done event lets the test wait whether the reports come during DownloadUpdate or
            // after it returns. Setting bCancel to true asks the updater to stop.
            updater.OnProgressEvent += (string product, string version, ulong size, uint percentCompleted, out bool bCancel) =>
            {
                percents.Add(percentCompleted);
                bCancel = cancel;
                // With cancel false, only the 100 percent report ends the wait; with cancel true,
                // the first report does.
                if (cancel || percentCompleted == 100)
                {
                    done.Set();
                }
            };
            updater.DownloadUpdate();
            Assert.True(done.Wait(TimeSpan.FromSeconds(60)), "no end of the download was reported");

            Stopwatch watch = Stopwatch.StartNew();
            while (true)
            {
                try
                {
                    // Opening with FileShare.None throws IOException while the updater still holds
                    // the package. Success therefore means the file is closed and its contents are
                    // final.
                    using (new FileStream(updater.Package, FileMode.Open, FileAccess.ReadWrite, FileShare.None))
                    {
                    }
                    return percents;
                }
                catch (IOException)
                {
                    Assert.True(watch.Elapsed < TimeSpan.FromSeconds(20), "the download never let go of the package");
                    Thread.Sleep(100);
                }
            }
        }

        [Fact]
        public void DownloadUpdateFetchesTheWholePackage()
        {
            UpdateAPI updater = NewUpdater(UpdateServer.SoftwareID, "1.2.0");
            Assert.True(updater.CheckForUpdates());

            List<uint> percents = Download(updater, false);
            // More than one report, ending at 100, shows that progress ran to the end. The bytes
            // must equal the served package exactly.
            Assert.True(percents.Count > 1);
            Assert.Equal(100u, percents.Last());
            Assert.Equal(server.Package, File.ReadAllBytes(updater.Package));
        }

        [Fact]
        public void DownloadUpdateResumesAPartialPackage()
        {
            UpdateAPI updater = NewUpdater(UpdateServer.SoftwareID, "1.2.0");
            Assert.True(updater.CheckForUpdates());
            // 1000 bytes of 0xAB, which differ from the served data, are written as an earlier
            // partial download.
            byte[] part = Enumerable.Repeat((byte)0xAB, 1000).ToArray();
            Directory.CreateDirectory(updater.UpdateLocation);
            File.WriteAllBytes(updater.Package, part);

            Assert.Equal(100u, Download(updater, false).Last());
            // Resuming keeps the existing 1000 bytes and appends the server's bytes from offset
            // 1000 onward. A download started over would match Package exactly and fail this
            // check.
            byte[] expected = part.Concat(server.Package.Skip(part.Length)).ToArray();
            Assert.Equal(expected, File.ReadAllBytes(updater.Package));
        }

        [Fact]
        public void DownloadUpdateReportsAFailedDownload()
        {
            UpdateAPI updater = NewUpdater(UpdateServer.SoftwareID, "1.2.0");
            Assert.True(updater.CheckForUpdates());
            // The suffix points the download at a file the server lacks. The failure arrives
            // through OnDownloadException, not from DownloadUpdate, and must be a WebException.
            updater.Info.url += ".missing";

            Exception error = null;
            ManualResetEventSlim reported = new ManualResetEventSlim();
            updater.OnDownloadException += ex =>
            {
                error = ex;
                reported.Set();
            };
            updater.DownloadUpdate();
            Assert.True(reported.Wait(TimeSpan.FromSeconds(20)), "the failed download was not reported");
            Assert.IsType<WebException>(error);
        }

        [Fact]
        public void CancelInTheProgressHandlerStopsTheDownload()
        {
            UpdateAPI updater = NewUpdater(UpdateServer.SoftwareID, "1.2.0");
            Assert.True(updater.CheckForUpdates());

            List<uint> percents = Download(updater, true);
            // Cancelling at the first report leaves exactly one report and a partial file, between
            // 1 and 9,437,183 bytes long.
            Assert.Single(percents);
            long length = new FileInfo(updater.Package).Length;
            Assert.InRange(length, 1, server.Package.Length - 1);
        }
    }
}
