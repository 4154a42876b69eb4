/*
 * Finds encrypted license collection files (.alicc) on ready removable drives and in the
 * configured or application directory, decrypts each into GalsaTix entries, and merges them with
 * content just fetched from a server. Remote content that holds a license overwrites the local
 * file with the same company code or license id, or else goes into a new timestamped file. Only
 * when remote content holds none are local entries returned. ParseFiles calls ParseFile, which
 * calls ParseContent, and with the defaults each stage turns failures into null.
 */
using GalsaTix.Services;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;

namespace GalsaTix
{
  [Obfuscation]
  internal class GalsaTixCollection
  {
    private const string _licenseCollectionExtension = "alicc";

    private string _path;
    private string _applicationType;


    public GalsaTixCollection(string applicationType, string path)
    {
      if (applicationType == null)
        throw new ArgumentNullException(nameof(applicationType));

      _applicationType = applicationType;
      _path = path;
    }


    public IEnumerable<GalsaTix> GetRelatedLicenses(string applicationType, string remoteContent, bool suppressExceptions = true)
    {
      try
      {
        var remoteLicenses = ParseContent(remoteContent, suppressExceptions);
        var firstRemote = remoteLicenses?.FirstOrDefault();
        // ParseContent already filtered both remote and local content by the constructor's type,
        // so a local entry must match that type and this argument.
        var allLicenses = ParseFiles()?.Where(x => x.ApplicationType == applicationType);
        if (allLicenses == null || !allLicenses.Any())
        {
          // With nothing local, remote content is saved even if it parsed to an empty list; only a
          // null parse raises the error, which the outer catch turns into null when suppressing.
          if (remoteLicenses == null)
            throw new Exception("Nerasta susijusių licencijų.");

          var responseFilePath = GenerateFilePath();
          File.WriteAllText(responseFilePath, remoteContent);
          return remoteLicenses;
        }

        if (firstRemote != null)
        {
          // Reusing the local file of the same company keeps repeated refreshes from adding files.
          var sourceFilePath = allLicenses.FirstOrDefault(x => x.CompanyCode == firstRemote.CompanyCode && !string.IsNullOrWhiteSpace(x.LicenseFilePath))?.LicenseFilePath;
          File.WriteAllText(sourceFilePath ?? GenerateFilePath(), remoteContent);
          return remoteLicenses;
        }

        // No remote license: entries are grouped per file, and the whole file whose first entry
        // has the latest Timestamp is returned; on a tie the first such file wins.
        var licenses = allLicenses.GroupBy(x => x.LicenseFilePath);
        var maxTimestamp = licenses.Max(x => x.First().Timestamp);
        return licenses.First(x => x.First().Timestamp == maxTimestamp);
      }
      catch (Exception ex)
      {
        if (suppressExceptions)
          return null;

        throw;
      }
    }
    public IEnumerable<GalsaTix> GetDeviceLicenses(string serialNr, string remoteContent, bool suppressExceptions = true)
    {
      try
      {
        var remoteLicenses = ParseContent(remoteContent, suppressExceptions, true);
        var firstRemote = remoteLicenses?.FirstOrDefault();
        var allLicenses = ParseFiles(true)?.Where(x => x.DeviceSerial == serialNr);
        if (allLicenses == null || !allLicenses.Any())
        {
          if (remoteLicenses == null)
            throw new Exception("Nerasta susijusių licencijų.");

          var responseFilePath = GenerateFilePath();
          File.WriteAllText(responseFilePath, remoteContent);
          return remoteLicenses;
        }

        // Keeps the newest entry per application type, e.g. two entries of one type with different
        // timestamps reduce to the later one.
        if (firstRemote == null)
        {
          // all existing

          return allLicenses.OrderByDescending(x => x.Timestamp)
                            .GroupBy(x => x.ApplicationType)
                            .Select(x => x.First());
        }

        var sourceFilePath = allLicenses.FirstOrDefault(x => x.LicenseId == firstRemote.LicenseId && !string.IsNullOrWhiteSpace(x.LicenseFilePath))?.LicenseFilePath;
        File.WriteAllText(sourceFilePath ?? GenerateFilePath(), remoteContent);
        return remoteLicenses;
      }
      catch (Exception ex)
      {
        if (suppressExceptions)
          return null;

        throw;
      }
    }


    private string GenerateFilePath(string companyCode = null)
    {
      // The name is the local time to the second, so two calls within one second give the same
      // path and the later write replaces the earlier file.
      if (string.IsNullOrEmpty(companyCode))
        companyCode = string.Format("{0:yyyyMMddHHmmss}", DateTime.Now);

      var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
      if (!string.IsNullOrEmpty(_path) && Directory.Exists(_path))
        baseDirectory = _path;

      return Path.Combine(baseDirectory, $"{companyCode}.{_licenseCollectionExtension}");
    }
    private IEnumerable<GalsaTix> ParseFiles(bool ignoreAppType = false)
    {
      return GetAllVisibleLicenses().SelectMany(x => ParseFile(x, ignoreAppType: ignoreAppType) ?? Enumerable.Empty<GalsaTix>()).Where(x => x != null);
    }
    private IEnumerable<GalsaTix> ParseContent(string licenseContent, bool suppressExecptions = true, bool ignoreAppType = false)
    {
      try
      {
        var xdoc = XDocument.Parse(Crypto.DecryptString(licenseContent, true));
        // The type check reads the first SI_0040 element anywhere in the document; device lookups
        // skip it to gather licenses of every type.
        if (!ignoreAppType && xdoc.Descendants(Serifis.SI_0040).First().Value != _applicationType)
          return null;

        var licenses = new List<GalsaTix>();
        foreach (var element in xdoc.Descendants(Serifis.SI_005C))
        {
          var license = new GalsaTix();
          if (license.Read(element))
          {
            licenses.Add(license);
            // Entries from raw content get no file path and all share the hash of the whole
            // encrypted text; ParseFile sets the path afterwards.
            license.LicenseFilePath = null;
            license.LicenseFileMd5 = Crypto.Md5(licenseContent);
          }
        }
        return licenses;
      }
      catch (Exception ex)
      {
        if (!suppressExecptions)
          throw new Exception("Sugadintas licencijos failas arba jo nepavyko nuskaityti");
      }
      return null;
    }
    private IEnumerable<GalsaTix> ParseFile(string licenseFilePath, bool suppressExceptions = true, bool ignoreAppType = false)
    {
      try
      {
        var licenseContent = File.ReadAllText(licenseFilePath);
        var license = ParseContent(licenseContent, suppressExceptions, ignoreAppType);
        // An empty list becomes null, so ParseFiles drops the file through its Empty fallback.
        if (license == null || !license.Any())
          return null;

        foreach (var l in license)
          l.LicenseFilePath = licenseFilePath;

        return license;
      }
      catch (Exception ex)
      {
        if (!suppressExceptions)
          throw new Exception("Sugadintas licencijos failas arba jo nepavyko nuskaityti");
      }
      return null;
    }
    private IEnumerable<string> GetAllVisibleLicenses()
    {
      try
      {
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        if (!string.IsNullOrEmpty(_path) && Directory.Exists(_path))
          baseDirectory = _path;

        // Removable drives that are not ready are skipped, and their files come before those of
        // the base directory.
        return DriveInfo.GetDrives().Where(x => x.IsReady && x.DriveType == DriveType.Removable)
                                    .SelectMany(x => Directory.EnumerateFiles(x.RootDirectory.Name, $"*.{_licenseCollectionExtension}"), (drv, lic) => lic).ToArray()
                        .Concat(Directory.EnumerateFiles(baseDirectory, $"*.{_licenseCollectionExtension}"));
      }
      catch (Exception ex)
      {
        throw new Exception("Unable to read license files from removable discs");
      }
    }
  }
}
