/*
 * Coordinates license activation, refresh and checking for one application type and license
 * folder. Activation gets encrypted text from the web service or a user file, stores it as a
 * timestamped .alic file, and reads it back through ParseLicense. ParseLicense and ParseLicenses
 * decrypt a file and ask the web service for a newer version; when one arrives they overwrite and
 * re-read the file, then run Validate unless OmitValidation is set. Related and device queries
 * pass remote content to a GalsaTixCollection built with the same type and path.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using GalsaTix.Services.InternalCrypto;
using Views;

namespace GalsaTix.Services
{
  [Obfuscation]
  internal sealed class GalsaTixService
  {
    private readonly string _applicationType;
    private readonly string _path;
    private readonly GalsaTixCollection _collectionManager;

    public GalsaTixService(string applicationType, string path)
    {
      _applicationType = applicationType;
      _path = path;
      _collectionManager = new GalsaTixCollection(applicationType, path);
    }

    /// <summary>
    /// When true, parsed licenses are returned without the Validate checks, though the web service
    /// refresh still runs.
    /// </summary>
    public bool OmitValidation { get; set; }

    internal bool ShowDialog()
    {
      return ActivationDialog.ShowDialog(_applicationType, _path);
    }


    internal GalsaTix ActivatePrivate(string licensid, string hardwareid)
    {
      if (licensid == null)
        throw new ArgumentNullException(nameof(licensid));

      if (hardwareid == null)
        throw new ArgumentNullException(nameof(hardwareid));

      // An empty reply returns null and writes nothing; parsing runs with exceptions enabled, so
      // an unreadable or invalid stored file surfaces as an exception.
      var licenseContent = new GalsaTixWebService().ActivateLicense(licensid, hardwareid);
      if (!string.IsNullOrEmpty(licenseContent))
      {
        var licenseFilePath = GenerateFilePath();
        File.WriteAllText(licenseFilePath, licenseContent);
        return ParseLicense(licenseFilePath, false);
      }
      return null;
    }
    internal GalsaTix ActivatePrivate(string licenseFile)
    {
      if (licenseFile == null)
        throw new ArgumentNullException(nameof(licenseFile));

      if (!File.Exists(licenseFile))
        throw new FileNotFoundException(licenseFile);

      var licenseFilePath = GenerateFilePath();
      // The user's file is copied over whatever is at the generated path and is itself left in
      // place.
      File.Copy(licenseFile, licenseFilePath, true);

      return ParseLicense(licenseFilePath, false);
    }
    internal bool Validate(GalsaTix license, bool suppressExceptions = true)
    {
      if (license == null)
        throw new ArgumentNullException(nameof(license));

      try
      {
        if (string.IsNullOrEmpty(license.LicenseId))
          throw new Exception("Neteisingas licencijos identifikacijos numeris");

        if (license.IsBlocked)
          throw new Exception("Licencija užblokuota");

        // Only trial licenses have a date window: they fail when ContractTo is before today's date
        // or ContractFrom is after it.
        if (license.IsTrial && license.ContractTo < DateTime.Now.Date)
          throw new Exception("Baigėsi licencijos galiojimas");

        if (license.IsTrial && license.ContractFrom > DateTime.Now.Date)
          throw new Exception("Baigėsi licencijos galiojimas");

        if (!string.IsNullOrEmpty(license.HardwareId))
        {
          // The stored HardwareId must equal the hash for the root of the drive holding the
          // license file. An id made by GetHardwareIdPrivate matches this because GenerateFilePath
          // writes into the directory whose root it hashes.
          if (HardwareInfo.GetDriveUId(Path.GetPathRoot(license.LicenseFilePath)) != license.HardwareId)
            throw new Exception("Licencija šiam įrenginiui negalioja");
        }
        else
          throw new Exception("Licencija nėra susieta su įrenginiu");

        return true;
      }
      catch (Exception ex)
      {
        // With suppression the first failed check yields false; otherwise its exception reaches
        // the caller.
        if (!suppressExceptions)
          throw;
      }
      return false;
    }

    internal static CryptoHelper GetCrypto(string algorithm)
    {
      // A null name throws here. Each of the six known names returns a new CryptoHelper with a
      // 32-byte IV, and any other name returns null.
      algorithm = algorithm.ToLower();

      if (algorithm == "twofish")
      {
        var helper = new CryptoHelper();
        helper.IV = new byte[32];
        return helper;
      }

      if (algorithm == "serpent")
      {
        var helper = new CryptoHelper();
        helper.IV = new byte[32];
        return helper;
      }

      if (algorithm == "safer+")
      {
        var helper = new CryptoHelper();
        helper.IV = new byte[32];
        return helper;
      }

      if (algorithm == "rijndael")
      {
        var helper = new CryptoHelper();
        helper.IV = new byte[32];
        return helper;
      }

      if (algorithm == "mars")
      {
        var helper = new CryptoHelper();
        helper.IV = new byte[32];
        return helper;
      }

      if (algorithm == "rc6")
      {
        var helper = new CryptoHelper();
        helper.IV = new byte[32];
        return helper;
      }

      return null;
    }

    internal GalsaTix[] GetRelatedLicensesPrivate(string licenseid, string hardwareid, string applicationType, bool suppressExceptions = true)
    {
      var remoteLicense = new GalsaTixWebService().GetRelatedLicenses(licenseid, hardwareid, applicationType);
      var licenses = _collectionManager.GetRelatedLicenses(applicationType, remoteLicense, suppressExceptions);
      if (licenses == null)
        return null;

      // Materialising fixes the collection's lazy result into an array; a null result from a
      // suppressed failure passes through.
      return licenses.ToArray();
    }
    internal GalsaTix[] GetDeviceLicensesPrivate(string serialNr, bool suppressExceptions = true)
    {
      var remoteLicense = new GalsaTixWebService().GetDeviceLicenses(serialNr);
      var licenses = _collectionManager.GetDeviceLicenses(serialNr, remoteLicense, suppressExceptions);
      if (licenses == null)
        return null;

      return licenses.ToArray();
    }

    internal GalsaTix[] ParseLicenses(IEnumerable<string> licenseFilePath, bool suppressExceptions = true)
    {
      var list = new List<GalsaTix>();
      var webServ = new GalsaTixWebService();
      // Connectivity is checked once and the result is passed to every ValidateLicense call in the
      // loop.
      var isConnected = webServ.ValidateConnection();

      foreach (var f in licenseFilePath)
      {
        try
        {
          var xdoc = ParseFile(f, suppressExceptions);
          if (xdoc == null)
            continue;

          if (string.IsNullOrEmpty(xdoc.LicenseId))
            continue;

          // ValidateLicense reports problems through its out parameter: with suppression the file
          // is skipped; without it the exception is thrown and rethrown by the catch below.
          var newLicense = webServ.ValidateLicense(xdoc.LicenseId, xdoc.Timestamp, isConnected, out var exception);
          if (exception != null && !suppressExceptions)
            throw exception;

          if (exception != null && suppressExceptions)
            continue;

          if (!string.IsNullOrEmpty(newLicense))
          {
            // A non-empty reply is new license content; it replaces the file and is parsed again,
            // so the result reflects it.
            File.WriteAllText(f, newLicense);
            xdoc = ParseFile(f, suppressExceptions);
          }

          if (!OmitValidation && (xdoc == null || !Validate(xdoc, suppressExceptions)))
            continue;

          list.Add(xdoc);
        }
        catch (Exception ex)
        {
          // With suppression a failure drops only this file, and the loop continues.
          if (!suppressExceptions)
            throw;
        }
      }

      return list.ToArray();
    }
    internal GalsaTix ParseLicense(string licenseFilePath, bool suppressExceptions = true)
    {
      try
      {
        var xdoc = ParseFile(licenseFilePath, suppressExceptions);
        if (xdoc == null)
          return null;

        if (string.IsNullOrEmpty(xdoc.LicenseId))
          return null;

        var newLicense = new GalsaTixWebService().ValidateLicense(xdoc.LicenseId, xdoc.Timestamp, out var exception);
        if (exception != null && !suppressExceptions)
          throw exception;

        if (exception != null && suppressExceptions)
          return null;

        if (!string.IsNullOrEmpty(newLicense))
        {
          File.WriteAllText(licenseFilePath, newLicense);
          xdoc = ParseFile(licenseFilePath, suppressExceptions);
        }


        if (!OmitValidation && (xdoc == null || !Validate(xdoc, suppressExceptions)))
          return null;

        return xdoc;
      }
      catch (Exception ex)
      {
        if (!suppressExceptions)
          throw;
      }
      return null;
    }
    internal GalsaTix[] ParseLicense()
    {
      // Uses the default suppression, so unreadable or invalid files are left out silently.
      var licenses = GetAllVisibleLicenses().Where(x => x != null);
      return ParseLicenses(licenses);
    }
    internal string GetHardwareIdPrivate()
    {
      try
      {
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        if (!string.IsNullOrEmpty(_path) && Directory.Exists(_path))
          baseDirectory = _path;

        // The id is tied to the drive root of the license directory; if that lookup throws, the
        // system directory's root is used.
        return HardwareInfo.GetDriveUId(Path.GetPathRoot(baseDirectory));
      }
      catch (Exception ex)
      {
      }

      return HardwareInfo.GetDriveUId(Path.GetPathRoot(Environment.SystemDirectory));
    }

    private GalsaTix ParseFile(string licenseFilePath, bool suppressExceptions = true)
    {
      try
      {
        var xdoc = System.Xml.Linq.XDocument.Parse(Crypto.DecryptString(File.ReadAllText(licenseFilePath), true));
        // Unlike GalsaTixCollection, this requires the single license to be the root SI_005C
        // element, since Element on a document only sees the root.
        if (xdoc.Descendants(Serifis.SI_0040).First().Value != _applicationType)
          return null;

        var license = new GalsaTix();
        if (!license.Read(xdoc.Element(Serifis.SI_005C)))
          return null;

        license.LicenseFilePath = licenseFilePath;
        // The hash covers the encrypted file text, not the decrypted XML.
        license.LicenseFileMd5 = Crypto.Md5(File.ReadAllText(licenseFilePath, System.Text.Encoding.UTF8));
        return license;
      }
      catch (Exception ex)
      {
        if (!suppressExceptions)
          throw new Exception("Sugadintas licencijos failas arba jo nepavyko nuskaityti");
      }
      return null;
    }
    private string GenerateFilePath(string companyCode = null)
    {
      if (string.IsNullOrEmpty(companyCode))
        companyCode = string.Format("{0:yyyyMMddHHmmss}", DateTime.Now);

      var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
      if (!string.IsNullOrEmpty(_path) && Directory.Exists(_path))
        baseDirectory = _path;

      return Path.Combine(baseDirectory, $"{companyCode}.alic");
    }
    private IEnumerable<string> GetAllVisibleLicenses()
    {
      try
      {
        var baseDirectory = AppDomain.CurrentDomain.BaseDirectory;
        if (!string.IsNullOrEmpty(_path) && Directory.Exists(_path))
          baseDirectory = _path;

        var directoryLicenses = new List<string>();
        // Readiness is not checked here; each drive's listing has its own catch, so an unreadable
        // drive is skipped rather than failing the search.
        foreach (var drv in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Removable))
        {
          try
          {
            directoryLicenses.AddRange(Directory.EnumerateFiles(drv.RootDirectory.Name, "*.alic").ToList());
          }
          catch (Exception ex)
          {
          }
        }
        return directoryLicenses.Concat(Directory.EnumerateFiles(baseDirectory, "*.alic"));
      }
      catch (Exception ex)
      {
        throw new Exception("Unable to read license files from removable discs");
      }
    }
  }
}
