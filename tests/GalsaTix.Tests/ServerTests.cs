/*
 * Runs GalsaTixManager and UpdateManager against the server that ServerFixture starts. The licence
 * calls are all refused with HTTP 403, and these tests check that the operation name and the id
 * the server read come back in the exception message. The update tests use the server's App folder
 * of versions 0.9, 1.0 and 1.2.0 with ApplicationVersion 1.0. They check that only 1.2.0 is
 * offered and that downloading it writes the same bytes and reports progress. The callback-style
 * update calls are turned into blocking calls by Wait.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using GalsaTix.Updates;
using Xunit;

namespace GalsaTix.Tests
{
    [Collection(ServerCollection.Name)]
    public class ServerTests
    {
        private readonly ServerFixture _server;

        public ServerTests(ServerFixture server)
        {
            _server = server;
        }

        /// <summary>
        /// Hands start a callback that completes a TaskCompletionSource, then waits at most 30
        /// seconds. The assertion fails if the callback never runs in that time, so the Result read
        /// afterwards never blocks.
        /// </summary>
        private static T Wait<T>(Action<Action<T>> start)
        {
            var done = new TaskCompletionSource<T>();
            start(x => done.SetResult(x));
            Assert.True(done.Task.Wait(TimeSpan.FromSeconds(30)));
            return done.Task.Result;
        }

        [Fact]
        public void ActivateIsRefusedWithTheLicenseIdAndLeavesNoFile()
        {
            var folder = ServerFixture.TempFolder();
            var manager = new GalsaTixManager("App", folder);

            // The server answers 403, and Activate turns that answer into a plain Exception whose
            // message is the server's text.
            var error = Assert.Throws<Exception>(() => manager.Activate("ABC123456", manager.GetHardwareId()));

            Assert.Contains("activate", error.Message);
            Assert.Contains("ABC123456", error.Message);
            // A refused activation writes no .alic file into the manager's folder.
            Assert.Empty(Directory.GetFiles(folder, "*.alic"));
        }

        [Fact]
        public void ActivateWithoutAServerIsAConnectionError()
        {
            try
            {
                // The free port has nobody listening on it, so the request fails to connect.
                Environment.SetEnvironmentVariable("GALSATIX_SERVER", $"http://127.0.0.1:{ServerFixture.FreePort()}");
                var manager = new GalsaTixManager("App", ServerFixture.TempFolder());

                Assert.Equal("Ryšio klaida su serveriu.", Assert.Throws<Exception>(() => manager.Activate("ABC123456", "hw")).Message);
            }
            finally
            {
                // The fixture is shared, so the address is restored even if the assertion fails;
                // otherwise later tests would call the dead port.
                Environment.SetEnvironmentVariable("GALSATIX_SERVER", _server.Address);
            }
        }

        [Fact]
        public void UploadRelatedAndDeviceRequestsAreRefusedWithTheirIds()
        {
            var manager = new GalsaTixManager("App", ServerFixture.TempFolder());

            var upload = Assert.Throws<Exception>(() => manager.UploadSoftwareInfo("LIC000001", "hw", "{\"versija\":\"1.0\"}"));
            var related = Assert.Throws<Exception>(() => manager.GetRelatedLicenses("LIC000002", "hw", "App"));
            var device = Assert.Throws<Exception>(() => manager.GetLicensesByDevice("SN-0003"));

            // The server names the first non-null of licenseId, serialNr and hardwareId. The
            // device call's "SN-0003" therefore arrives as serialNr or hardwareId, with licenseId
            // left null.
            Assert.Equal("Serveris atmeta užklausą updateinfo: LIC000001", upload.Message);
            Assert.Equal("Serveris atmeta užklausą relatedlicenses: LIC000002", related.Message);
            Assert.Equal("Serveris atmeta užklausą devicelicenses: SN-0003", device.Message);
        }

        [Fact]
        public void CheckUpdatesGivesOnlyNewerVersionsAndNeedsTheApplicationType()
        {
            var updates = new UpdateManager { ServiceAddress = new Uri(_server.Address), ApplicationType = "App", ApplicationVersion = new Version(1, 0) };

            var check = Wait<UpdateCheckOperation>(updates.CheckUpdatesAsync);

            Assert.Null(check.Error);
            // 0.9 is older than ApplicationVersion 1.0 and 1.0 is equal to it, so only 1.2.0
            // remains.
            Assert.Equal(new[] { new Version(1, 2, 0) }, check.Updates.Select(x => x.Version));

            updates = new UpdateManager { ServiceAddress = new Uri(_server.Address), ApplicationVersion = new Version(1, 0) };
            // A manager without ApplicationType reports the problem through the operation's Error
            // and does not throw.
            Assert.Equal("Nenurodytas aplikacijos tipas.", Wait<UpdateCheckOperation>(updates.CheckUpdatesAsync).Error.Message);
        }

        [Fact]
        public void DownloadUpdateWritesTheFileAndReportsItsProgress()
        {
            var updates = new UpdateManager { ServiceAddress = new Uri(_server.Address), ApplicationType = "App", ApplicationVersion = new Version(1, 0), DownloadDirectory = ServerFixture.TempFolder() };
            // Single fails unless exactly one update, 1.2.0, was offered.
            var update = Wait<UpdateCheckOperation>(updates.CheckUpdatesAsync).Updates.Single();
            var progress = new List<UpdateDownloadEventArgs>();
            updates.Downloading += (s, e) => progress.Add(e);

            var download = Wait<UpdateDownloadOperation>(callback => updates.DownloadUpdateAsync(update, callback));

            var expected = File.ReadAllBytes(Path.Combine(_server.UpdatesFolder, "App", "App-1.2.0.msi"));
            // The file keeps the name it has on the server and is written into DownloadDirectory.
            var file = Path.Combine(updates.DownloadDirectory, "App-1.2.0.msi");
            Assert.Null(download.Error);
            Assert.Equal(new[] { file }, download.Downloaded.Files);
            Assert.Equal(expected, File.ReadAllBytes(file));
            // For this small file, exactly two progress reports arrive: one at 0 bytes and one at
            // the full length. Each report gives the full FileSize.
            Assert.Equal(new decimal[] { 0, expected.Length }, progress.Select(x => x.Downloaded));
            Assert.All(progress, x => Assert.Equal(expected.Length, x.FileSize));
        }
    }
}
