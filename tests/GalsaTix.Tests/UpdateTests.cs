/*
 * Checks two update behaviours: installing a download with no MSI must throw, and
 * GetProductVersion must equal the assembly version string.
 */
using System;
using GalsaTix.Updates;
using Xunit;

namespace GalsaTix.Tests
{
    public class UpdateTests
    {
        [Fact]
        public void InstallUpdateRefusesFilesWithoutAnMsi()
        {
            // The only file is a zip, so the update carries no MSI.
            var update = new DownloadedUpdateInfo { Files = new[] { "/tmp/update.zip" } };

            var error = Assert.Throws<Exception>(() => new UpdateManager().InstallUpdate(update, new RestartUpdateBootStrapper()));
            // The exact message text is compared, so rewording it breaks this test.
            Assert.Equal("Nepavyko paleisti atnaujinimo failo procesoriaus", error.Message);
        }

        [Fact]
        public void GetProductVersionReadsTheAssemblyVersion()
        {
            var assembly = typeof(UpdateManager).Assembly;

            Assert.Equal(assembly.GetName().Version.ToString(), assembly.GetProductVersion());
        }
    }
}
