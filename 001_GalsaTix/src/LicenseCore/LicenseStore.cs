/*
 * Keeps license files for one application type on disk and decides which licenses a caller
 * receives. StoreLicenses and StoreDeviceLicenses take encrypted content, parse it with
 * ParseLicenses, and compare it with the licenses already on disk, which are found through
 * GetLicenseFiles and ReadLicenseFile. They then either write the content to a file or fall back
 * to the local copies. Files are read from the root of each ready removable drive and from the
 * store folder. The store folder is the given path when that folder exists and the application
 * base directory otherwise. With suppressExceptions set, most failures become a null result
 * instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using GalsaTix;

namespace LicenseCore
{
    [Obfuscation(Exclude = false)]
    internal class LicenseStore
    {
        private const string LicenseCollectionExtension = "alicc";

        /// <summary>
        /// Optional folder. GetLicenseFilePath and GetLicenseFiles use it only if it names an
        /// existing directory, so a wrong path silently falls back to the base directory.
        /// </summary>
        private string _path;

        /// <summary>
        /// Application type that ParseLicenses compares against the parsed content unless it is
        /// told to ignore the type.
        /// </summary>
        private string _applicationType;

        public LicenseStore(string applicationType, string path)
        {
            if (applicationType == null)
            {
                throw new ArgumentNullException(Serifis.SI_0030);
            }
            this._applicationType = applicationType;
            this._path = path;
        }

        public IEnumerable<GalsaTix.GalsaTix> StoreLicenses(string applicationType, string content, bool suppressExceptions = true)
        {
            IEnumerable<GalsaTix.GalsaTix> result;
            try
            {
                // ParseLicenses gives null when the content does not parse or names another
                // application type. It can also give an empty list when no license element reads,
                // and then firstRemote is null as well.
                IEnumerable<GalsaTix.GalsaTix> licenses = this.ParseLicenses(content, suppressExceptions, false);
                GalsaTix.GalsaTix firstRemote = licenses?.FirstOrDefault();
                // Local files are checked against the store's own type inside ParseLicenses and
                // then filtered by the applicationType argument, so a local license is kept only
                // when both match.
                IEnumerable<GalsaTix.GalsaTix> localLicenses = this.ReadLocalLicenses(false);
                IEnumerable<GalsaTix.GalsaTix> localLicensesFiltered = localLicenses?.Where((GalsaTix.GalsaTix x) => x.ApplicationType == applicationType);
                // With no matching local license the content is the only source. A null parse
                // result throws SI_0132, which becomes a null result when suppressed. Otherwise
                // the content is saved to a new file, even if it held no readable license.
                if (localLicensesFiltered == null || !localLicensesFiltered.Any<GalsaTix.GalsaTix>())
                {
                    if (licenses == null)
                    {
                        throw new Exception(Serifis.SI_0132);
                    }
                    File.WriteAllText(this.GetLicenseFilePath(null), content);
                    result = licenses;
                }
                else
                {
                    if (firstRemote != null)
                    {
                        // The content overwrites the local file whose license has the same company
                        // code as the first parsed license, so each company keeps one file. With
                        // no such license, or one without a path, a new timestamped file is
                        // written.
                        File.WriteAllText(localLicensesFiltered.FirstOrDefault((GalsaTix.GalsaTix x) => x.CompanyCode == firstRemote.CompanyCode && !string.IsNullOrWhiteSpace(x.LicenseFilePath))?.LicenseFilePath ?? this.GetLicenseFilePath(null), content);
                        result = licenses;
                    }
                    else
                    {
                        // When the content gave no license, local licenses are grouped by file and
                        // the file whose first license has the latest Timestamp wins. Example:
                        // file A with Timestamp t1 and file B with t2, where t1 < t2, returns all
                        // licenses of B.
                        IEnumerable<IGrouping<string, GalsaTix.GalsaTix>> grouping = from x in localLicensesFiltered
                                                                                          group x by x.LicenseFilePath;

                        DateTime maxTimestamp = grouping.Max((IGrouping<string, GalsaTix.GalsaTix> x) => x.First<GalsaTix.GalsaTix>().Timestamp);
                        // If several files tie on the latest Timestamp, First picks the group that
                        // appears first, which follows the order from GetLicenseFiles: removable
                        // drives before the store folder.
                        result = grouping.First((IGrouping<string, GalsaTix.GalsaTix> x) => x.First<GalsaTix.GalsaTix>().Timestamp == maxTimestamp);
                    }
                }
            }
            catch (Exception)
            {
                // Suppressed failures all give null, including errors while writing the file.
                if (suppressExceptions)
                {
                    result = null;
                }
                else
                {
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Follows the same flow as StoreLicenses but is keyed on the device serial. Content and
        /// local files are parsed without the application type check, local licenses are matched on
        /// DeviceSerial, and the file to overwrite is chosen by matching LicenseId instead of
        /// company code.
        /// </summary>
        public IEnumerable<GalsaTix.GalsaTix> StoreDeviceLicenses(string serialNr, string content, bool suppressExceptions = true)
        {
            IEnumerable<GalsaTix.GalsaTix> result;
            try
            {
                IEnumerable<GalsaTix.GalsaTix> licenses = this.ParseLicenses(content, suppressExceptions, true);
                GalsaTix.GalsaTix firstRemote = licenses?.FirstOrDefault();
                IEnumerable<GalsaTix.GalsaTix> localLicenses = this.ReadLocalLicenses(true);
                IEnumerable<GalsaTix.GalsaTix> localLicensesFiltered = localLicenses?.Where((GalsaTix.GalsaTix x) => x.DeviceSerial == serialNr);
                if (localLicensesFiltered == null || !localLicensesFiltered.Any<GalsaTix.GalsaTix>())
                {
                    if (licenses == null)
                    {
                        throw new Exception(Serifis.SI_0132);
                    }
                    File.WriteAllText(this.GetLicenseFilePath(null), content);
                    result = licenses;
                }
                else
                {
                    if (firstRemote == null)
                    {
                        // Returns the newest local license of each ApplicationType, because
                        // sorting by Timestamp in descending order before grouping puts the latest
                        // license first in each group. Example: two type X licenses with
                        // Timestamps t1 < t2 yield only the t2 one. The query is deferred and runs
                        // when the caller enumerates it.
                        result = from x in localLicensesFiltered.OrderByDescending((GalsaTix.GalsaTix x) => x.Timestamp)
                                 group x by x.ApplicationType into x
                                 select x.First<GalsaTix.GalsaTix>();

                    }
                    else
                    {
                        File.WriteAllText(localLicensesFiltered.FirstOrDefault((GalsaTix.GalsaTix x) => x.LicenseId == firstRemote.LicenseId && !string.IsNullOrWhiteSpace(x.LicenseFilePath))?.LicenseFilePath ?? this.GetLicenseFilePath(null), content);
                        result = licenses;
                    }
                }
            }
            catch (Exception)
            {
                if (suppressExceptions)
                {
                    result = null;
                }
                else
                {
                    throw;
                }
            }
            return result;
        }

        /// <summary>
        /// Builds a path in the store folder. When no file name is given, the name is formatted
        /// from DateTime.Now with Piece_007A, so calls made at different times give different
        /// names; Piece_0455 is then appended.
        /// </summary>
        private string GetLicenseFilePath(string fileName = null)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                fileName = string.Format(Serifis.Piece_007A, DateTime.Now);
            }
            string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
            if (!string.IsNullOrEmpty(this._path) && Directory.Exists(this._path))
            {
                baseDirectory = this._path;
            }
            return Path.Combine(baseDirectory, fileName + Serifis.Piece_0455);
        }

        /// <summary>
        /// Reads each license file with exceptions suppressed, so a single unreadable file adds
        /// nothing instead of stopping the scan. A failure in GetLicenseFiles itself still throws.
        /// </summary>
        private IEnumerable<GalsaTix.GalsaTix> ReadLocalLicenses(bool ignoreAppType = false)
        {
            return this.GetLicenseFiles()
                       .SelectMany((string x) => this.ReadLicenseFile(x, true, ignoreAppType) ?? Enumerable.Empty<GalsaTix.GalsaTix>())
                       .Where((GalsaTix.GalsaTix x) => x != null);
        }

        /// <summary>
        /// Decrypts the whole content with the hashed key and parses the result as XML. An error
        /// while parsing or reading the elements lands in the catch, which throws a new SI_0169
        /// exception when suppressExceptions is false and returns null otherwise.
        /// </summary>
        private IEnumerable<GalsaTix.GalsaTix> ParseLicenses(string content, bool suppressExceptions = true, bool ignoreAppType = false)
        {
            try
            {
                XDocument doc = XDocument.Parse(LicenseCrypto.Decrypt(content, true));
                // The type check uses only the first matching element anywhere in the document.
                // First throws when there is none, and the catch handles that.
                if (!ignoreAppType && doc.Descendants(Serifis.SI_0040).First<XElement>().Value != this._applicationType)
                {
                    return null;
                }
                List<GalsaTix.GalsaTix> list = new List<GalsaTix.GalsaTix>();
                // Each license element is read on its own, and elements for which Read returns
                // false are dropped, so the list can be shorter than the element count or empty.
                // An exception thrown inside Read, for example from bool.Parse, abandons the whole
                // document instead.
                foreach (XElement xelement in doc.Descendants(Serifis.SI_005C))
                {
                    GalsaTix.GalsaTix galsaTix = new GalsaTix.GalsaTix();
                    if (galsaTix.Read(xelement))
                    {
                        list.Add(galsaTix);
                        // Parsed content is not yet tied to a file, so the path is cleared;
                        // ReadLicenseFile sets it for licenses read from disk. Every license from
                        // the same content gets the same MD5 of the encrypted text.
                        galsaTix.LicenseFilePath = null;
                        galsaTix.LicenseFileMd5 = LicenseCrypto.ComputeMd5(content);
                    }
                }
                return list;
            }
            catch (Exception)
            {
                if (!suppressExceptions)
                {
                    throw new Exception(Serifis.SI_0169);
                }
            }

            return null;
        }

        private IEnumerable<GalsaTix.GalsaTix> ReadLicenseFile(string filePath, bool suppressExceptions = true, bool ignoreAppType = false)
        {
            try
            {
                string content = File.ReadAllText(filePath);
                IEnumerable<GalsaTix.GalsaTix> licenses = this.ParseLicenses(content, suppressExceptions, ignoreAppType);
                IEnumerable<GalsaTix.GalsaTix> result;
                // A null or empty parse result becomes null, which ReadLocalLicenses replaces with
                // an empty sequence.
                if (licenses == null || !licenses.Any<GalsaTix.GalsaTix>())
                {
                    result = null;
                }
                else
                {
                    foreach (GalsaTix.GalsaTix license in licenses)
                    {
                        // Setting the path here is what lets the Store methods overwrite the file
                        // that a matching license came from.
                        license.LicenseFilePath = filePath;
                    }
                    result = licenses;
                }
                return result;
            }
            catch (Exception)
            {
                if (!suppressExceptions)
                {
                    throw new Exception(Serifis.SI_0169);
                }
            }

            return null;
        }

        private IEnumerable<string> GetLicenseFiles()
        {
            try
            {
                string baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
                if (!string.IsNullOrEmpty(this._path) && Directory.Exists(this._path))
                {
                    baseDirectory = this._path;
                }
                DriveInfo[] drives = DriveInfo.GetDrives();
                // Only ready removable drives are searched, and only their root folder. ToArray
                // builds the list at once, so drive errors arise inside this try.
                string[] removableLicenses = drives.Where((DriveInfo x) => x.IsReady && x.DriveType == DriveType.Removable).SelectMany((DriveInfo drive) => Directory.EnumerateFiles(drive.RootDirectory.Name, Serifis.Piece_007E), (DriveInfo drv, string lic) => lic).ToArray<string>();
                return removableLicenses.Concat(Directory.EnumerateFiles(baseDirectory, Serifis.Piece_007E));
            }
            catch (Exception)
            {
                // Any failure while listing files is replaced by an SI_0139 exception.
                // ReadLocalLicenses does not catch it, so it reaches the catch of the Store
                // methods.
                throw new Exception(Serifis.SI_0139);
            }
        }
    }
}
