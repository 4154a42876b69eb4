/*
 * Tests how GalsaTix reads a licence element and how GalsaTixManager validates, opens and
 * activates licences. Licences are built from one XElement template that each test changes through
 * a callback. Refusals are checked two ways: as a false or null result, and, when the extra bool
 * argument is false, as a thrown plain Exception carrying the reason text.
 */
using System;
using System.Globalization;
using System.IO;
using System.Xml.Linq;
using Xunit;

namespace GalsaTix.Tests
{
    /// <summary>
    /// Joins the Server collection, so these tests share the one ServerFixture and run while
    /// GALSATIX_SERVER points at it.
    /// </summary>
    [Collection(ServerCollection.Name)]
    public class LicenseTests
    {
        /// <summary>
        /// Plain text that is not XML. It is written into .alic and .license files so that reading
        /// them fails.
        /// </summary>
        private const string Unreadable = "tai ne licencija";

        /// <summary>
        /// A licence element with every required element, named as GalsaTix.Read reads them. Its
        /// hardware id is another machine's, so it never passes ValidateLicense.
        /// </summary>
        private static XElement LicenseElement(Action<XElement> change = null)
        {
            // The root is named Serifis.SI_005C. SI_0250 holds the hardware id of another machine,
            // and the empty SI_01B7 element still counts as present.
            var root = new XElement(Serifis.SI_005C,
                new XElement(Serifis.SI_0040, "App"),
                new XElement(Serifis.SI_0250, "kito-irenginio-id"),
                new XElement(Serifis.SI_04D1, "ABC123456"),
                new XElement(Serifis.SI_048E, "UAB Įmonė"),
                new XElement(Serifis.SI_04A7, "300000000"),
                new XElement(Serifis.SI_04CE, "LT100000000"),
                new XElement(Serifis.SI_01B7));
            // The callback edits the finished tree, so a test can remove a required element or add
            // optional ones before Read sees it.
            change?.Invoke(root);
            return root;
        }

        private static GalsaTix Read(XElement element)
        {
            var license = new GalsaTix();
            // Read must return true here, so a template that Read refuses fails in this helper and
            // not in the assertion that follows.
            Assert.True(license.Read(element));
            license.LicenseFilePath = Path.Combine(Path.GetTempPath(), "a.alic");
            return license;
        }

        private static string Day(int fromToday)
        {
            // Day(-1) gives yesterday and Day(30) the date thirty days ahead, both as yyyy-MM-dd.
            // The invariant culture keeps the text independent of the machine's culture.
            return DateTime.Today.AddDays(fromToday).ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        [Fact]
        public void ReadRefusesAWrongRootOrAMissingRequiredElement()
        {
            // The same children under a root named "GalsaTix" are refused, so the root name is
            // checked.
            Assert.False(new GalsaTix().Read(new XElement("GalsaTix", LicenseElement().Elements())));
            // SI_0250 is left out of this list; the next test shows that Read accepts a licence
            // without it. The second argument names the removed element in any failure message.
            foreach (var required in new[] { Serifis.SI_0040, Serifis.SI_04D1, Serifis.SI_048E, Serifis.SI_04A7, Serifis.SI_04CE, Serifis.SI_01B7 })
                Assert.False(new GalsaTix().Read(LicenseElement(x => x.Element(required).Remove())), required);
        }

        [Fact]
        public void ReadWithoutAHardwareIdMakesTheLicenseIdTheHardwareId()
        {
            // Removing SI_0250 leaves LicenseId null and makes HardwareId take the value of
            // SI_04D1, "ABC123456".
            var license = Read(LicenseElement(x => x.Element(Serifis.SI_0250).Remove()));

            Assert.Equal("ABC123456", license.HardwareId);
            Assert.Null(license.LicenseId);
        }

        [Theory]
        [InlineData("no license id", "Neteisingas licencijos identifikacijos numeris")]
        [InlineData("blocked", "Licencija užblokuota")]
        [InlineData("trial ended", "Baigėsi licencijos galiojimas")]
        [InlineData("trial not begun", "Baigėsi licencijos galiojimas")]
        [InlineData("another machine", "Licencija šiam įrenginiui negalioja")]
        [InlineData("no hardware id", "Licencija nėra susieta su įrenginiu")]
        public void ValidateLicenseRefuses(string way, string reason)
        {
            GalsaTix license;
            switch (way)
            {
                case "no license id":
                    license = Read(LicenseElement(x => x.Element(Serifis.SI_0250).Remove()));
                    break;
                case "blocked":
                    license = Read(LicenseElement(x => x.Add(new XElement(Serifis.SI_04F0, "true"))));
                    break;
                case "trial ended":
                    // SI_04A1 set to true, with a window from 30 days ago to yesterday: the period
                    // is over.
                    license = Read(LicenseElement(x => x.Add(new XElement(Serifis.SI_04A1, "true"), new XElement(Serifis.SI_02F5, Day(-30)), new XElement(Serifis.SI_02FE, Day(-1)))));
                    break;
                case "trial not begun":
                    // A window from tomorrow to 30 days ahead has not begun yet, but it gets the
                    // same message as an ended one.
                    license = Read(LicenseElement(x => x.Add(new XElement(Serifis.SI_04A1, "true"), new XElement(Serifis.SI_02F5, Day(1)), new XElement(Serifis.SI_02FE, Day(30)))));
                    break;
                case "no hardware id":
                    license = Read(LicenseElement());
                    license.HardwareId = null;
                    break;
                // The "another machine" case keeps the template's hardware id, which differs from
                // this machine's id.
                default:
                    license = Read(LicenseElement());
                    break;
            }
            var manager = new GalsaTixManager("App", Path.GetTempPath());

            Assert.False(manager.ValidateLicense(license));
            // With false as the second argument, ValidateLicense throws the reason instead of
            // returning false. Assert.Throws<Exception> passes only when the thrown type is
            // exactly Exception, not a subclass.
            Assert.Equal(reason, Assert.Throws<Exception>(() => manager.ValidateLicense(license, false)).Message);
        }

        [Fact]
        public void GetLicenseOfAnUnreadableFileIsNullOrThrows()
        {
            var file = Path.Combine(ServerFixture.TempFolder(), "a.alic");
            File.WriteAllText(file, Unreadable);
            var manager = new GalsaTixManager("App", Path.GetDirectoryName(file));

            // Without the bool argument, a file that cannot be read gives null; with false, it
            // throws.
            Assert.Null(manager.GetLicense(file));
            Assert.Equal("Sugadintas licencijos failas arba jo nepavyko nuskaityti", Assert.Throws<Exception>(() => manager.GetLicense(file, false)).Message);
        }

        [Fact]
        public void ActivateOfAFileThrowsWhenItIsUnreadableOrMissing()
        {
            var folder = ServerFixture.TempFolder();
            // The .license file is placed in a second temp folder, apart from the manager's
            // folder.
            var file = Path.Combine(ServerFixture.TempFolder(), "a.license");
            File.WriteAllText(file, Unreadable);
            var manager = new GalsaTixManager("App", folder);

            Assert.Equal("Sugadintas licencijos failas arba jo nepavyko nuskaityti", Assert.Throws<Exception>(() => manager.Activate(file)).Message);
            // A missing file surfaces as FileNotFoundException, not as the plain Exception used
            // for a file that cannot be read.
            Assert.Throws<FileNotFoundException>(() => manager.Activate(Path.Combine(folder, "nera.license")));
        }

        [Fact]
        public void GetLicenseOfAFolderOfUnreadableFilesIsEmpty()
        {
            var folder = ServerFixture.TempFolder();
            File.WriteAllText(Path.Combine(folder, "a.alic"), Unreadable);
            File.WriteAllText(Path.Combine(folder, "b.alic"), Unreadable);

            // Files that cannot be read are skipped without an error, so a folder holding only
            // such files gives an empty array.
            Assert.Empty(new GalsaTixManager("App", folder).GetLicense());
        }
    }
}
