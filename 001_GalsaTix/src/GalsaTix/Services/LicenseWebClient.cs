/*
 * Makes WebClient send every request as JSON with a per-instance timeout, five seconds unless
 * another is given, applied in GetWebRequest.
 */
using System;
using System.Net;
using System.Reflection;

namespace GalsaTix.Services
{
    [Obfuscation]
    internal class LicenseWebClient : WebClient
    {
        private readonly TimeSpan _timeout;

        internal LicenseWebClient() {
            _timeout = TimeSpan.FromSeconds(5);
        }

        internal LicenseWebClient(TimeSpan timeout) {
            _timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri uri) {
            var webRequest = base.GetWebRequest(uri);
            webRequest.ContentType = "application/json";
            // TotalMilliseconds is cast to int, so five seconds becomes 5000.
            webRequest.Timeout = (int)_timeout.TotalMilliseconds;

            return webRequest;
        }
    }
}
