using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Xml.Linq;
using GalsaTix.Services;
using GalsaTix.Services.InternalCrypto;
using GalsaTix.Updates;
using GalsaTix.Utils;
using GalsaTix.Views;
using HardwareId = GalsaTix.Services.HardwareId;
using File = System.IO.File;


namespace GalsaTix
{
    /// <summary>
    /// Reads, imports, validates and refreshes license files for one application ID. Files are
    /// stored in the offline save directory when it exists, otherwise in the application base
    /// directory.
    /// </summary>
    [Obfuscation(Exclude=true, ApplyToMembers=false)]
    internal sealed class LicenseClient
    {
        private readonly string _appId;
        private readonly string _offlineFileSavePath;
        private LicenseManager _licenseManager;
        private bool _closeEventFlag;

        /// <summary>
        /// Gauna arba nustato, ar atnaujinant licencijas praleisti jų patikrinimą. 
        /// </summary>
        public bool CloseEventFlag
        {
            get { return _closeEventFlag; }
            set { _closeEventFlag = value; }
        }
        
        /// <summary>
        /// Konstruktorius 
        /// </summary>
        /// <param name="appID">aplikacijos ID</param>
        /// <param name="offlineFileSavePath">Licencijų failų saugojimo katalogas</param>
        public LicenseClient([NotNull] string appID, string offlineFileSavePath)
        {
            _appId = appID;
            _offlineFileSavePath = offlineFileSavePath;
            // The manager gets the same ID and path, so online results and local files refer to
            // the same application.
            _licenseManager = new LicenseManager(appID, offlineFileSavePath);
        }
        
        /// <summary>
        /// Parodo aktyvavimo langa. 
        /// </summary>
        /// <returns>Jeigu langas suveike teisingai - true.</returns>
        internal bool ShowRegistrationDialog()
        {
            return ActivationDialog.ShowDialog(_appId, _offlineFileSavePath);
        }
        
        /// <summary>
        /// Gauna licenciją iš serverio ir ją išsaugo. 
        /// </summary>
        /// <param name="name">Programos vartotojo pavadinimas</param>
        /// <param name="licenseCode">Licencijos raktas</param>
        /// <returns>Licences klases objektą, kuris sudarytas iš skaičiavimo rezultatu</returns>
        [CanBeNull]
        internal GalsaTix SaveLicense([NotNull] string name, [NotNull] string licenseCode)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (licenseCode == null)
            {
                throw new ArgumentNullException(nameof(licenseCode));
            }
            
            // An empty or null reply writes no file and makes this method return null.
            var activationFile = new Internet().RequestLicense(name, licenseCode);
            
            if (!string.IsNullOrEmpty(activationFile))
            {
                // The generated name only changes once per second, so two saves within the same
                // second write to the same path and the later one overwrites the first.
                var filePath = GetUniqueLicenseFileName();
                File.WriteAllText(filePath, activationFile);
                // With expire false, a file that cannot be decrypted or parsed raises an
                // exception. A file for another application ID, or one that Read rejects, still
                // yields null.
                return ReadLicenseFromFile(filePath, false);
            }
            
            return null;
        }
        
        /// <summary>
        /// Importuoja umpakuotą licensijos rakto failą ir išsaugo jį. 
        /// </summary>
        /// <param name="selectedFilename">Failo, kuri bandoma importuoti, pavadinimas</param>
        /// <returns>Licencijos klasės objektą, kuris sudarytas is skaičiavimo rezultatu</returns>
        [CanBeNull]
        internal GalsaTix ImportLicense([NotNull] string selectedFilename)
        {
            if (selectedFilename == null)
            {
                throw new ArgumentNullException(nameof(selectedFilename));
            }

            if (!File.Exists(selectedFilename))
            {
                throw new FileNotFoundException(selectedFilename);
            }
            
            var newLicenseFile = GetUniqueLicenseFileName();
            // The file is copied into the license directory, so the import no longer depends on
            // the selected file. Overwrite is allowed because the target name comes from the
            // current second.
            File.Copy(selectedFilename, newLicenseFile, true);
            return ReadLicenseFromFile(newLicenseFile, false);
        }

        /// <summary>
        /// Tikrina, ar licensijos raktas yra teisingas. 
        /// </summary>
        /// <param name="license">Licencijos klasės objektas</param>
        /// <param name="expire">Jei true - klaidos nutylimos, jei false - metamos išimtys</param>
        /// <returns>Jei licencijos raktas teisingas - true, jeigu klaidingas - false</returns>
        internal bool Validate([NotNull] GalsaTix license, bool expire = true)
        {
            if (license == null)
            {
                throw new ArgumentNullException(nameof(license));
            }

            // Every failed check throws inside this try. With expire true the catch turns it into
            // false; with expire false the same exception reaches the caller.
            try
            {
                if (string.IsNullOrEmpty(license.LicenseId))
                {
                    throw new Exception(@"LicenseId yra tuščias.");
                }
                
                if (license.IsBlocked)
                {
                    throw new Exception(@"Licencija yra užblokuota.");
                }

                // Trial end dates are compared as local calendar days, so the end day itself still
                // passes. Non-trial licenses skip both date checks.
                if (license.IsTrial)
                {
                    if (license.ContractTo.Date < DateTime.Now.Date)
                    {
                        throw new Exception(@"Bandomasis sutarties terminas baigėsi.");
                    }
                }

                // A trial whose start day is still in the future is rejected with the same message
                // as an expired one.
                if (license.IsTrial && license.ContractFrom.Date > DateTime.Now.Date)
                {
                     throw new Exception(@"Bandomasis sutarties terminas baigėsi.");
                }
                
                // The ID is computed for the root of the drive that holds the license file, so a
                // file moved to another drive fails here. An empty HardwareId always fails.
                if (!string.IsNullOrEmpty(license.HardwareId))
                {
                    if (HardwareId.GetValue(Path.GetPathRoot(license.LicenseFilePath)) != license.HardwareId)
                    {
                        throw new Exception(@"Nesutampa aparatūros ID.");
                    }
                }
                else
                {
                    throw new Exception(@"Nenurodytas HardwareID licencijoje.");
                }

                return true;
            }
            catch (Exception)
            {
                if (!expire)
                {
                    throw;
                }
            }
            return false;
        }

        /// <summary>
        /// Atnaujina licenciją internete. 
        /// </summary>
        /// <param name="name">Programos vartotojo pavadinimas</param>
        /// <param name="licenseCode">Licencijos raktas</param>
        /// <param name="hardwareId">Kompiuterio techninės dalies ID</param>
        /// <param name="expire">Jei true - klaidos nutylimos, jei false - metamos išimtys</param>
        /// <returns>Naują, atnaujintą, licencijos raktą</returns>
        internal GalsaTix[] Update([NotNull] string name, [NotNull] string licenseCode, [NotNull] string hardwareId, bool expire = true)
        {
            // The server reply goes to the license manager unchanged. A null result from the
            // manager becomes a null array, not an empty one.
            var request = new Internet().RequestLicense(name, licenseCode, hardwareId);
            var data = _licenseManager.GetOnlineLicense(hardwareId, request, expire);
            return data == null ? null : data.ToArray();
        }

        /// <summary>
        /// Atnaujina licencijas iš pateiktų failorių sąrašo. 
        /// </summary>
        /// <param name="licenseFiles">Licencijų failų sąrašas</param>
        /// <param name="expire">Jei true - klaidos nutylimos, jei false - metamos išimtys</param>
        /// <returns>Atnaujintas licencijų sąrašas</returns>
        [NotNull]
        internal GalsaTix[] Update([NotNull] IEnumerable<string> licenseFiles, bool expire = true)
        {
            // One Internet instance serves the whole batch. Connection stores the server that
            // answered, and each UpdateLicense call posts to that stored server without probing
            // again.
            var licenses = new List<GalsaTix>();
            var internet = new Internet();
            var isConnection = internet.Connection();

            foreach (var licenseFile in licenseFiles)
            {
                try
                {
                    var license = ReadLicenseFromFile(licenseFile, expire);

                    if (license == null)
                    {
                        continue;
                    }

                    if (string.IsNullOrEmpty(license.LicenseId))
                    {
                        continue;
                    }

                    Exception ex;
                    
                    // Server error replies come back through ex and are not thrown. With expire
                    // false they are rethrown; otherwise this file is skipped.
                    var newContent = internet.UpdateLicense(license.LicenseId, license.Timestamp, isConnection, out ex);
                    
                    if (ex != null && !expire)
                    {
                        throw ex;
                    }
                            
                    if (ex != null && expire)
                    {
                        continue;
                    }

                    // A non-empty reply replaces the file content in place, and the license is
                    // read again so the result matches what is on disk. An empty reply, including
                    // one caused by no connection, leaves the file unchanged.
                    if (!string.IsNullOrEmpty(newContent))
                    {
                        File.WriteAllText(licenseFile, newContent);

                        license = ReadLicenseFromFile(licenseFile, expire);
                    }

                    // When CloseEventFlag is set, licenses are added without running Validate.
                    if (!CloseEventFlag)
                    {
                        if (license == null || !Validate(license, expire))
                        {
                            continue;
                        }
                    }
                    
                    licenses.Add(license);
                }
                catch (Exception)
                {
                    // With expire true, a failing file is skipped so that the remaining files are
                    // still processed.
                    if (!expire)
                        throw;
                }
            }

            return licenses.ToArray();
        }
        
        /// <summary>
        /// Gauna aplikacijos licencijas iš serverio. 
        /// </summary>
        /// <param name="appId">Aplikacijos ID</param>
        /// <param name="expire">Jei true - klaidos nutylimos, jei false - metamos išimtys</param>
        /// <returns>Atnaujintas licencijų sąrašas</returns>
        internal GalsaTix[] UpdateByAppId([NotNull] string appId, bool expire = true)
        {
            var dataString = new Internet().UpdateLicenseByAppId(appId);
            var licenses = _licenseManager.GetOnlineLicenseByAppId(appId, dataString, expire);
            return licenses == null ? null : licenses.ToArray();
        }

        /// <summary>
        /// Atnaujina licenciją internete. 
        /// </summary>
        /// <param name="licenseFile">Licencijos failo kelias</param>
        /// <param name="expire">Jei true - klaidos nutylimos, jei false - metamos išimtys</param>
        /// <returns>Licencijos klasės objektas, gautas is interneto duomenų bazės</returns>
        [CanBeNull]
        internal GalsaTix Update([NotNull] string licenseFile, bool expire = true)
        {
            try
            {
                var license = ReadLicenseFromFile(licenseFile, expire);
                
                if (license == null)
                {
                    return null;
                }
                
                if (string.IsNullOrEmpty(license.LicenseId))
                {
                    return null;
                }

                Exception ex;
                
                // This overload makes a fresh Internet instance probe the connection itself before
                // posting.
                var newContent = new Internet().UpdateLicense(license.LicenseId, license.Timestamp, out ex);
                
                if (ex != null && !expire)
                {
                    throw ex;
                }
                        
                if (ex != null && expire)
                {
                    return null;
                }

                if (!string.IsNullOrEmpty(newContent))
                {
                    File.WriteAllText(licenseFile, newContent);

                    license = ReadLicenseFromFile(licenseFile, expire);
                }

                if (!CloseEventFlag)
                {
                    if (license == null || !Validate(license, expire))
                    {
                        return null;
                    }
                }
                
                return license;
            }
            catch (Exception)
            {
                if (!expire)
                {
                    throw;
                }
            }
            
            return null;
        }
        
        /// <summary>
        /// Surenka visas egzistuojančias licencijas įrenginyje ar programoje. 
        /// </summary>
        /// <returns>Licencijos klasės objektas, kuriame saugoma vieno ar daugiau licencijų duomenys</returns>
        [NotNull]
        internal GalsaTix[] GetAllLicenses()
        {
            var licensesKeys = GetKeys().Where(x => x != null);
            return Update(licensesKeys);
        }
        
        /// <summary>
        /// Sukurkia ir grąžina specifinę informaciją apie įrenginį ar programą, kurią vėliau bus galima paduoti į licencijavimo sistemą. 
        /// </summary>
        /// <returns>Specifinė sugeneruota informacija</returns>
        [NotNull]
        internal string GetSpecificKey()
        {
            try
            {
                // The directory choice matches GetUniqueLicenseFileName. The key therefore equals
                // the hardware ID that Validate computes from the drive of a license saved here.
                // If anything fails, the system directory's drive is used instead.
                var path = AppDomain.CurrentDomain.BaseDirectory;

                if (!string.IsNullOrEmpty(_offlineFileSavePath) && Directory.Exists(_offlineFileSavePath))
                {
                    path = _offlineFileSavePath;
                }

                return HardwareId.GetValue(Path.GetPathRoot(path));
            }
            catch (Exception)
            {
            }

            return HardwareId.GetValue(Path.GetPathRoot(Environment.SystemDirectory));
        }

        /// <summary>
        /// Bando nuskaityti informaciją iš failo. 
        /// </summary>
        /// <param name="licenseFile">Failas, kuriame yra licencijos informacija. </param>
        /// <param name="expire">Jei true - klaidos nutylimos, jei false - metamos išimtys</param>
        /// <returns>Jei skaitimas sekmingas - atitinkama licencijos klasės objektas, jeigu nesėkmingas - null</returns>
        [CanBeNull]
        private GalsaTix ReadLicenseFromFile([NotNull] string licenseFile, bool expire = true)
        {
            try
            {
                // The whole file text is decrypted and parsed as XML before any field is read.
                var doc = XDocument.Parse(
                    Crypto.Decrypt(File.ReadAllText(licenseFile), true)
                    );

                // The first AppID element anywhere in the document decides. A file for another
                // application yields null even when expire is false.
                var editionName = doc.Descendants("AppID").First().Value;

                if (editionName != _appId)
                {
                    return null;
                }
                
                var license = new GalsaTix();

                if (license.Read(doc.Element("License")))
                {
                    license.LicenseFilePath = licenseFile;
                    // The hash is taken over the encrypted text as stored, not over the decrypted
                    // XML.
                    license.LicenseFileMd5 = Crypto.GetMd5(File.ReadAllText(licenseFile, Encoding.UTF8));
                    return license;
                }
            }
            catch (Exception)
            {
                // With expire false, any read failure is replaced by one generic message, and the
                // original exception is not attached.
                if (!expire)
                    throw new Exception("Klaida skaitant licenciją. Bandykite atsisiųsti naują licenciją.");
            }

            return null;
        }

        /// <summary>
        /// Sugeenruoja unikalų failo pavadinimą, jeigu jis nėra gaunamas (path/name). 
        /// </summary>
        /// <param name="name"> Failo nuo kurio bandoma suformuoti unikalų failo pavadinimą, pavadinimas</param>
        /// <returns>Unikalus (nesikartojantis esamuose) failo pavadinimas</returns>
        [NotNull]
        private string GetUniqueLicenseFileName(string name = null)
        {
            if (string.IsNullOrEmpty(name))
            {
                // The default name has one-second resolution, with no counter added.
                name = $"_license_{DateTime.Now:yyyy-MM-dd_HH-mm-ss}";
            }

            var path = AppDomain.CurrentDomain.BaseDirectory;
            
            if (!string.IsNullOrEmpty(_offlineFileSavePath) && Directory.Exists(_offlineFileSavePath))
            {
                path = _offlineFileSavePath;
            }

            // Constants.LicenseDirname is appended to the name as a suffix; it is not used as a
            // folder.
            return Path.Combine(path, name + Constants.LicenseDirname);
        }
        
        /// <summary>
        /// Collects candidate paths in this order: directories named Offline at the root of each
        /// removable drive, then entries named Offline in the license location. Unreadable drives
        /// are skipped. Any other failure is rethrown with a generic message.
        /// </summary>
        private IEnumerable<string> GetKeys()
        {
            try
            {
                var licenseLocation = AppDomain.CurrentDomain.BaseDirectory;

                if (!string.IsNullOrEmpty(_offlineFileSavePath) && Directory.Exists(_offlineFileSavePath))
                {
                    licenseLocation = _offlineFileSavePath;
                }

                var pathlist = new List<string>();

                foreach (
                    var drive in
                    DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Removable))
                {
                    try
                    {
                        pathlist
                            .AddRange(Directory.EnumerateDirectories(drive.RootDirectory.Name, "Offline").ToList());
                    }
                    catch (Exception)
                    {
                    }
                }

                return pathlist.Concat(
                    Directory.EnumerateFiles(licenseLocation, "Offline"));
            }
            catch (Exception)
            {
                throw new Exception("Klaida skaitant licencijų failus");
            }
        }
    }
}
