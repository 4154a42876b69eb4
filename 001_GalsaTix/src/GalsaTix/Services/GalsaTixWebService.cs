/*
 * Talks to the license server over HTTP. Before most calls it probes the main /licenses address
 * and then the backup with a short GET, and stores the first one that answers in
 * _availableEndpoint. Each operation then posts a JSON body, built with SimpleJsonObject and
 * always including a token from CreateToken, to a sub-path of that endpoint through
 * LicenseWebClient. Argument checks and, in most methods, the connection check run outside the try
 * block, so they reach the caller unwrapped. A WebException's response body becomes an exception
 * message, an out error, or is dropped, depending on the method.
 */
using System;
using System.IO;
using System.Globalization;
using System.Net;
using System.Reflection;

namespace GalsaTix.Services
{
    [Obfuscation]
    internal class GalsaTixWebService
    {
        private const string MainAddress = "https://license.vendor.example/licenses";
        private const string BackupAddress = "https://license2.vendor.example/licenses";

        /// <summary>
        /// Base address of the server that answered the last successful ValidateConnection. Every
        /// POST appends its sub-path to it, so it must be set before any request is sent.
        /// </summary>
        private string _availableEndpoint;

        /// <summary>
        /// These start as the built-in constants and are fields so the constructor can replace
        /// both.
        /// </summary>
        private readonly string _mainAddress = MainAddress;
        private readonly string _backupAddress = BackupAddress;

        /// <summary>
        /// The environment variable GALSATIX_SERVER, when set, is the vendor server's base address,
        /// and both addresses become its /licenses.
        /// </summary>
        internal GalsaTixWebService() {
            // TrimEnd strips every trailing slash, so 'host//' still yields 'host/licenses'. With
            // the variable set, main and backup are equal, so the fallback probe retries the same
            // server.
            var server = Environment.GetEnvironmentVariable("GALSATIX_SERVER");
            if (!string.IsNullOrEmpty(server))
                _mainAddress = _backupAddress = server.TrimEnd('/') + "/licenses";
        }

        /// <summary>
        /// Formats the current local time with the invariant culture and passes it through
        /// Crypto.EncryptString. Each request body sends the result as its token field.
        /// </summary>
        private string CreateToken() {
            return Crypto.EncryptString(DateTime.Now.ToString(CultureInfo.InvariantCulture), true);
        }

        /// <summary>
        /// Probes the main address with a GET limited to five seconds, and tries the backup only if
        /// that throws. Any exception counts as unreachable. When both fail, it returns false and
        /// leaves _availableEndpoint as it was.
        /// </summary>
        internal bool ValidateConnection() {
            try {
                using (var webClient = new LicenseWebClient(TimeSpan.FromSeconds(5))) {
                    webClient.DownloadString(_mainAddress);
                    _availableEndpoint = _mainAddress;
                    
                    return true;
                }
            }
            catch (Exception) { }

            try {
                using (var webClient = new LicenseWebClient(TimeSpan.FromSeconds(5))) {
                    webClient.DownloadString(_backupAddress);
                    _availableEndpoint = _backupAddress;

                    return true;
                }
            }
            catch (Exception) {
                return false;
            }
        }

        internal string RegisterLicense(string content, string hardwareId) {
            if (content == null) throw new ArgumentNullException(nameof(content));
            if (hardwareId == null) throw new ArgumentNullException(nameof(hardwareId));

            // Unlike the operations below, every failure after the null checks yields null instead
            // of an exception, including no reachable server and an error reply.
            try {
                if (!ValidateConnection()) {
                    return null;
                }
                
                var jsonObj = new SimpleJsonObject();
                jsonObj.AddProperty("content", content);
                jsonObj.AddProperty("hardwareId", hardwareId);
                jsonObj.AddProperty("token", CreateToken());

                using (var webClient = new LicenseWebClient()) {
                    return webClient.UploadString(_availableEndpoint + "/register", "POST", jsonObj.ToString());
                }
            }
            catch (Exception) { }

            return null;
        }

        internal string ActivateLicense(string licenseId, string harwareId) {
            if (licenseId == null) throw new ArgumentNullException(nameof(licenseId));
            if (harwareId == null) throw new ArgumentNullException(nameof(harwareId));
            // This check sits outside the try, so its fixed-message exception is not wrapped by
            // the generic handler below.
            if (!ValidateConnection()) throw new Exception("Ryšio klaida su serveriu.");

            try {
                var jsonObj = new SimpleJsonObject();
                jsonObj.AddProperty("licenseId", licenseId);
                jsonObj.AddProperty("hardwareId", harwareId);
                jsonObj.AddProperty("token", CreateToken());

                using (var webClient = new LicenseWebClient()) {
                    return webClient.UploadString(_availableEndpoint + "/activate", "POST", jsonObj.ToString());
                }
            }
            catch (WebException ex) {
                // The error reply's body becomes the message of the thrown exception, so the
                // caller sees the server's own text.
                using (var sr = new StreamReader(ex.Response.GetResponseStream())) {
                    var result = sr.ReadToEnd();
                    if (result != null) throw new Exception(result);
                    return null;
                }
            }
            catch (Exception ex) {
                // Failures other than WebException, such as from building the body, are wrapped
                // with a fixed message and keep the cause as InnerException.
                throw new Exception("Nenumatyta serverio klaida.", ex);
            }
        }

        /// <summary>
        /// This overload always re-probes the servers before validating.
        /// </summary>
        internal string ValidateLicense(string licenseId, DateTime timestamp, out Exception error) {
            return ValidateLicense(licenseId, timestamp, false, out error);
        }

        /// <summary>
        /// Pass connectionValid only when ValidateConnection has already returned true on this
        /// instance; the probe is then skipped and the stored endpoint is used. Returns the server
        /// reply, or null on any failure. error is set only for web failures, so null with a null
        /// error means no server answered or a non-web exception occurred.
        /// </summary>
        internal string ValidateLicense(string licenseId, DateTime timestamp, bool connectionValid, out Exception error) {
            if (licenseId == null) throw new ArgumentNullException(nameof(licenseId));

            error = null;

            try {
                if (!connectionValid && !ValidateConnection()) {
                    return null;
                }

                var jsonObj = new SimpleJsonObject();
                jsonObj.AddProperty("licenseId", licenseId);
                // Sends the timestamp as year-month-day with hyphens, a space, then 24-hour time
                // with seconds.
                jsonObj.AddProperty("timestamp", timestamp.ToString("yyyy-MM-dd" + ' ' + "HH:mm:ss"));
                jsonObj.AddProperty("token", CreateToken());

                using (var webClient = new LicenseWebClient()) {
                    return webClient.UploadString(_availableEndpoint + "/validate", "POST", jsonObj.ToString());
                }
            }
            catch (WebException ex) {
                // With no response, as on a timeout or a refused connection, the WebException
                // itself is handed back as error.
                if (ex.Response == null) {
                    error = ex;
                    return null;
                }

                using (var sr = new StreamReader(ex.Response.GetResponseStream())) {
                    var result = sr.ReadToEnd();
                    // A server error reply is returned as an exception carrying the reply text
                    // rather than thrown.
                    error = result != null ? new Exception(result) : ex;
                    return null;
                }
            }
            catch (Exception) {
                return null;
            }
        }

        internal void UploadSoftwareInfo(string licenseId, string hardwareId, string softwareInfo) {
            if (licenseId == null) throw new ArgumentNullException(nameof(licenseId));
            if (hardwareId == null) throw new ArgumentNullException(nameof(hardwareId));
            if (!ValidateConnection()) throw new Exception("Ryšio klaida su serveriu.");

            try {
                var jsonObj = new SimpleJsonObject();
                jsonObj.AddProperty("licenseId", licenseId);
                jsonObj.AddProperty("hardwareId", hardwareId);
                jsonObj.AddProperty("softwareInfo", softwareInfo);
                jsonObj.AddProperty("token", CreateToken());

                using (var webClient = new LicenseWebClient()) {
                    // The reply body is discarded. Only failures surface, as exceptions built the
                    // same way as in ActivateLicense.
                    webClient.UploadString(_availableEndpoint + "/updateinfo", "POST", jsonObj.ToString());
                }
            }
            catch (WebException ex) {
                using (var sr = new StreamReader(ex.Response.GetResponseStream())) {
                    var result = sr.ReadToEnd();
                    if (result != null) throw new Exception(result);
                    return;
                }
            }
            catch (Exception ex) {
                throw new Exception("Nenumatyta serverio klaida.", ex);
            }
        }

        internal string GetRelatedLicenses(string licenseId, string hardwareId, string licenseType) {
            if (licenseId == null) throw new ArgumentNullException(nameof(licenseId));
            if (hardwareId == null) throw new ArgumentNullException(nameof(hardwareId));
            if (!ValidateConnection()) throw new Exception("Ryšio klaida su serveriu.");

            try {
                var jsonObj = new SimpleJsonObject();
                jsonObj.AddProperty("licenseId", licenseId);
                jsonObj.AddProperty("hardwareId", hardwareId);
                // licenseType is not null-checked and goes into the body as given.
                jsonObj.AddProperty("licenseType", licenseType);
                jsonObj.AddProperty("token", CreateToken());

                using (var webClient = new LicenseWebClient()) {
                    return webClient.UploadString(_availableEndpoint + "/relatedlicenses", "POST", jsonObj.ToString());
                }
            }
            catch (WebException ex) {
                using (var sr = new StreamReader(ex.Response.GetResponseStream())) {
                    var result = sr.ReadToEnd();
                    if (result != null) throw new Exception(result);
                    return null;
                }
            }
            catch (Exception ex) {
                throw new Exception("Nenumatyta serverio klaida.", ex);
            }
        }

        internal string GetDeviceLicenses(string serialNr) {
            if (serialNr == null) throw new ArgumentNullException(nameof(serialNr));
            if (!ValidateConnection()) throw new Exception("Ryšio klaida su serveriu.");

            try {
                var jsonObj = new SimpleJsonObject();
                // The lookup is keyed by the device serial number alone; no hardware id is sent.
                jsonObj.AddProperty("serialNr", serialNr);
                jsonObj.AddProperty("token", CreateToken());

                using (var webClient = new LicenseWebClient()) {
                    return webClient.UploadString(_availableEndpoint + "/devicelicenses", "POST", jsonObj.ToString());
                }
            }
            catch (WebException ex) {
                using (var sr = new StreamReader(ex.Response.GetResponseStream())) {
                    var result = sr.ReadToEnd();
                    if (result != null) throw new Exception(result);
                    return null;
                }
            }
            catch (Exception ex) {
                throw new Exception("Nenumatyta serverio klaida.", ex);
            }
        }
    }
}
