/*
 * Sends licensing requests to a remote server as JSON POSTs through WebClientEx. Connection()
 * probes a primary and a fallback address and stores the first that answers in _server, and every
 * request method builds its endpoint URL from that field. So Connection must succeed on the same
 * instance first, either inside the method or, for UpdateLicense with isConnection true, in an
 * earlier call. Each body holds the caller's values under keys taken from nameof, plus the
 * GetOption value. Failures are reported in three ways: TryRequestLicense returns null,
 * UpdateLicense fills an out exception, and the other methods throw with the server's response
 * text as the message.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Net;


namespace GalsaTix.Services
{
    using global::GalsaTix.Utils;
    using System.Globalization;
    using System.Reflection;

    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    internal class Internet
    {
        /// <summary>
        /// Tried first by Connection; Server2 is used only when this probe fails.
        /// </summary>
        private const string Server = "https://license.vendor.example/licenses";
        private const string Server2 = "https://license2.vendor.example/licenses";
        /// <summary>
        /// Holds the base address from the last successful Connection call and is left unchanged
        /// when both probes fail.
        /// </summary>
        private string _server;
        internal Internet()
        {
        }

        /// <summary>
        /// Sent as the "GetOption" field of every request: the current local time in
        /// invariant-culture text, passed through the Crypt extension from GalsaTix.Utils.
        /// </summary>
        private string GetOption()
        {
            return DateTime.Now.ToString(CultureInfo.InvariantCulture).Crypt(true);
        }

        /// <summary>
        /// The result of each GET is discarded; only whether it completes matters. Each probe has a
        /// 5-second timeout, so with both servers unreachable the call can block for about 10
        /// seconds before returning false.
        /// </summary>
        internal bool Connection()
        {
            try
            {
                using (var wc = new WebClientEx(TimeSpan.FromSeconds(5)))
                {
                    wc.DownloadString(Server);
                    _server = Server;
                    return true;
                }
            }
            catch (Exception)
            { 
            }
            try
            {
                using (var wc = new WebClientEx(TimeSpan.FromSeconds(5)))
                {
                    wc.DownloadString(Server2);
                    _server = Server2;
                    return true;
                }
            }
            catch (Exception)
            { 
            }

            return false;
        }

        /// <summary>
        /// Runs the same request as the two-argument RequestLicense, but any failure, including no
        /// connection, yields null instead of an exception.
        /// </summary>
        [CanBeNull]
        internal string TryRequestLicense([NotNull] string name, [NotNull] string licenseCode)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (licenseCode == null)
            {
                throw new ArgumentNullException(nameof(licenseCode));
            }

            try
            {
                if (!Connection())
                {
                    return null;
                }

                var obj = new SimpleJsonObject();
                // The JSON keys come from nameof, giving "name", "licenseCode" and "GetOption".
                // Renaming these parameters or the GetOption method changes the field names the
                // server receives.
                obj.AddProperty(nameof(name), name);
                obj.AddProperty(nameof(licenseCode), licenseCode);
                obj.AddProperty(nameof(GetOption), GetOption());
                using (var wc = new WebClientEx())
                {
                    return wc.UploadString(_server + "/get_request.php", "POST", obj.ToString());
                }
            }
                
            catch (Exception)
            { 
            }
            
            return null;
        }

        /// <summary>
        /// LicenseClient.SaveLicense calls this and writes the returned body to a new license file
        /// whenever it is not empty.
        /// </summary>
        [NotNull]
        internal string RequestLicense([NotNull] string name, string licenseCode)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (licenseCode == null)
            {
                throw new ArgumentNullException(nameof(licenseCode));
            }
            
            // This check sits outside the try, so the no-connection exception reaches the caller
            // unwrapped, not behind the generic message below.
            if (!Connection())
            {
                throw new Exception("Nėra ryšio su aktyvacijos serveriu.");
            }

            try
            {
                var obj = new SimpleJsonObject();
                obj.AddProperty(nameof(name), name);
                obj.AddProperty(nameof(licenseCode), licenseCode);
                obj.AddProperty(nameof(GetOption), GetOption());
                using (var wc = new WebClientEx())
                {
                    return wc.UploadString(_server + "/get_request.php", "POST", obj.ToString());
                }
            }
            catch (WebException ex)
            {
                using (var read = new StreamReader(ex.Response.GetResponseStream()))
                {
                    var message = read.ReadToEnd();

                    if (message != null)
                    {
                        throw new Exception(message);                        
                    }

                    return null;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Klaida bandant gauti laisvą licenciją iš serverio.", e);
            }
        }

        /// <summary>
        /// Always probes the servers first, because it passes isConnection as false.
        /// </summary>
        [CanBeNull]
        internal string UpdateLicense([NotNull] string id, DateTime timestamp, out Exception exception)
        {
            return UpdateLicense(id, timestamp, false, out exception);
        }

        /// <summary>
        /// Returns the new license content, or null when there is nothing to apply. A server error
        /// reply is reported through the exception parameter, but other failures return null with
        /// exception still null, so callers cannot tell them apart from an empty answer.
        /// </summary>
        [CanBeNull]
        internal string UpdateLicense([NotNull] string id, DateTime timestamp, bool isConnection, out Exception exception)
        {
            if (id == null)
            {
                throw new ArgumentNullException(nameof(id));
            }
            exception = null;
            try
            {
                // LicenseClient's file-list Update calls Connection once and passes true here for
                // every file, reusing the _server chosen by that call on the same instance.
                if (!isConnection && !Connection())
                {
                    return null;
                }

                var obj = new SimpleJsonObject();
                obj.AddProperty(nameof(id), id);
                // The license's stored timestamp is sent as a fixed year-month-day
                // hour-minute-second pattern.
                obj.AddProperty(nameof(timestamp), timestamp.ToString("yyyy-MM-dd HH:mm:ss"));
                obj.AddProperty(nameof(GetOption), GetOption());
                using (var wc = new WebClientEx())
                {
                    return wc.UploadString(_server + "/update_license.php", "POST", obj.ToString());
                }
            }
            catch (WebException ex)
            {
                using (var read = new StreamReader(ex.Response.GetResponseStream()))
                {
                    var message = read.ReadToEnd();

                    if (message != null)
                    {
                        exception = new Exception(message);
                    }
                    else
                    {
                        exception = ex;
                    }

                    return null;
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Posts the same fields as the three-argument RequestLicense to the export endpoint, but
        /// discards the server's reply.
        /// </summary>
        internal void SendExportRequest([NotNull] string name, [NotNull] string licenseCode, [NotNull] string hardwareId)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (licenseCode == null)
            {
                throw new ArgumentNullException(nameof(licenseCode));
            }
            if (!Connection())
            {
                throw new Exception("Nėra ryšio su aktyvacijos serveriu.");
            }

            try
            {
                var obj = new SimpleJsonObject();
                obj.AddProperty(nameof(name), name);
                obj.AddProperty(nameof(licenseCode), licenseCode);
                obj.AddProperty(nameof(hardwareId), hardwareId);
                obj.AddProperty(nameof(GetOption), GetOption());
                using (var wc = new WebClientEx())
                {
                    wc.UploadString(_server + "/export_request.php", "POST", obj.ToString());
                }
            }
            catch (WebException ex)
            {
                using (var read = new StreamReader(ex.Response.GetResponseStream()))
                {
                    var message = read.ReadToEnd();

                    if (message != null)
                    {
                        throw new Exception(message);                        
                    }

                    return;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Klaida bandant gauti laisvą licenciją iš serverio.", e);
            }
        }

        /// <summary>
        /// Its result goes to LicenseManager.GetOnlineLicense, which LicenseClient's three-argument
        /// Update turns into an array of licenses.
        /// </summary>
        [NotNull]
        internal string RequestLicense([NotNull] string name, [NotNull] string licenseCode, string hardwareId)
        {
            if (name == null)
            {
                throw new ArgumentNullException(nameof(name));
            }

            if (licenseCode == null)
            {
                throw new ArgumentNullException(nameof(licenseCode));
            }

            if (!Connection())
            {
                throw new Exception("Nėra ryšio su aktyvacijos serveriu.");
            }

            try
            {
                var obj = new SimpleJsonObject();
                obj.AddProperty(nameof(name), name);
                obj.AddProperty(nameof(licenseCode), licenseCode);
                obj.AddProperty(nameof(hardwareId), hardwareId);
                obj.AddProperty(nameof(GetOption), GetOption());
                using (var wc = new WebClientEx())
                {
                    return wc.UploadString(_server + "/export_request.php", "POST", obj.ToString());
                }
            }
            catch (WebException ex)
            {
                using (var read = new StreamReader(ex.Response.GetResponseStream()))
                {
                    var message = read.ReadToEnd();

                    if (message != null)
                    {
                        throw new Exception(message);                        
                    }

                    return null;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Klaida bandant gauti laisvą licenciją iš serverio.", e);
            }
        }

        /// <summary>
        /// Sends only the application ID. LicenseClient.UpdateByAppId passes the returned text to
        /// LicenseManager.GetOnlineLicenseByAppId.
        /// </summary>
        [NotNull]
        internal string UpdateLicenseByAppId([NotNull] string appId)
        {
            if (appId == null)
            {
                throw new ArgumentNullException(nameof(appId));
            }

            if (!Connection())
            {
                throw new Exception("Nėra ryšio su aktyvacijos serveriu.");
            }

            try
            {
                var obj = new SimpleJsonObject();
                obj.AddProperty(nameof(appId), appId);
                obj.AddProperty(nameof(GetOption), GetOption());
                using (var wc = new WebClientEx())
                {
                    return wc.UploadString(_server + "/update_license_noname.php", "POST", obj.ToString());
                }
            }
            catch (WebException ex)
            {
                using (var read = new StreamReader(ex.Response.GetResponseStream()))
                {
                    var message = read.ReadToEnd();

                    if (message != null)
                    {
                        throw new Exception(message);                        
                    }

                    return null;
                }
            }
            catch (Exception e)
            {
                throw new Exception("Klaida bandant gauti laisvą licenciją iš serverio.", e);
            }
        }
    }

    /// <summary>
    /// Every request made through this client is labelled as JSON and given the configured timeout.
    /// </summary>
    [Obfuscation(Exclude = true, ApplyToMembers = false)]
    class WebClientEx : WebClient
    {
        private TimeSpan _timespan;

        internal WebClientEx()
        {
            // The parameterless form also uses 5 seconds, so every POST in Internet times out
            // after 5 seconds as well.
            _timespan = TimeSpan.FromSeconds(5);
        }
        internal WebClientEx(TimeSpan timespan)
        {
            _timespan = timespan;
        }
        /// <summary>
        /// WebClient calls this for each request. The timeout is converted to milliseconds, so 5
        /// seconds becomes 5000.
        /// </summary>
        protected override WebRequest GetWebRequest(Uri address)
        {
            WebRequest w = base.GetWebRequest(address);
            w.ContentType = "application/json";
            w.Timeout = (int)_timespan.TotalMilliseconds;
            return w;
        }
    }
}
