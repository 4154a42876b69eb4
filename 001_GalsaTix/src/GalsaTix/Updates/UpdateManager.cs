/*
 * Runs update checks and downloads on background threads through delegate BeginInvoke and reports
 * each outcome through a callback. The callback gets an operation object that holds either the
 * result or the caught exception. Connect lazily creates the UpdateCenterClientBeta and needs
 * ApplicationType and ApplicationVersion to be set; the client is then reused until Dispose closes
 * it. InstallUpdate hands already-downloaded files to a bootstrapper on the caller's own thread.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;


namespace GalsaTix.Updates
{
    /// <summary>
    /// Pranešimų apie atnaujinimus tvarkymo posistemė.
    /// </summary>
    public sealed class UpdateManager : IDisposable
    {
        /// <summary>
        /// Created by Connect, cleared by Dispose, and shared by both the check and download paths.
        /// </summary>
        private UpdateCenterClientBeta _serviceClient;

        /// <summary>
        /// Kilus įvykiui, gauna informaciją apie parsiunčiamo failo procento kiekį.
        /// </summary>
        public event EventHandler<UpdateDownloadEventArgs> Downloading;

        /// <summary>
        /// Invoked on the worker thread that runs the download, so handlers that update UI must
        /// marshal the call themselves.
        /// </summary>
        private void OnDownloading(string filePath, decimal fileSize, decimal downloaded)
        {
            if (Downloading != null)
            {
                Downloading(this, new UpdateDownloadEventArgs(filePath, fileSize, downloaded));
            }
        }

        /// <summary>
        /// Finalizes an instance of the <see cref="UpdateManager"/> class.
        /// </summary>
        ~UpdateManager()
        {
            Dispose();
            _serviceClient = null;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="UpdateManager"/> class.
        /// </summary>
        public UpdateManager()
        {
            ServiceAddress = new Uri("https://license.vendor.example");

            // Downloads go to the user's temp folder unless the caller changes this property.
            DownloadDirectory = Path.GetTempPath();
        }

        /// <summary>
        /// Gauna arba nustato aplikacijos tipą.
        /// </summary>
        public string ApplicationType { get; set; }

        /// <summary>
        /// Gauna arba nustato aplikacijos versiją.
        /// </summary>
        public Version ApplicationVersion { get; set; }

        /// <summary>
        /// Gauna arba nustato failų parsiuntimo kelią.
        /// </summary>
        public string DownloadDirectory { get; set; }

        /// <summary>
        /// Gauna arba nustato pranešimo apie atnaujinimus serviso adresą.
        /// </summary>
        public Uri ServiceAddress { get; set; }


        /// <summary>
        /// Sinchroniškai parsiunčia atnaujinimo failus.
        /// </summary>
        /// <param name="updateInfo">Atnaujinimo informacija.</param>
        /// <param name="callback">Atlikus užduotį vykdomas metodas.</param>
        private void DownloadUpdateSync(SoftwareUpdateInfo updateInfo, Action<UpdateDownloadOperation> callback)
        {
            UpdateDownloadOperation updateDownloadOperation = new UpdateDownloadOperation();
            try
            {
                // Throws when ApplicationType or ApplicationVersion is missing. The catch below
                // turns that into the operation's Error.
                Connect();

                if (!Directory.Exists(DownloadDirectory))
                {
                    Directory.CreateDirectory(DownloadDirectory);
                }

                var downloaded = new System.Collections.Generic.List<string>();
                // GetFiles sends a HEAD request per file first, so FileSize holds the
                // server-reported length, or -1 when none is given.
                foreach (var file in _serviceClient.GetFiles(updateInfo.Model))
                {
                    long fileSize = file.FileSize, pos = 0;
                    using (var wc = new WebClient())
                    {
                        var uri = new Uri(file.FileName);
                        // Keeps only the last path segment: a URL whose path ends in
                        // /files/Setup.exe is saved as Setup.exe. Two files with the same last
                        // segment therefore write to the same path.
                        var fileName = Path.GetFileName(uri.AbsolutePath);
                        var filePath = Path.Combine(DownloadDirectory, fileName);
                        // Progress is reported only at 0 and at the full size, because
                        // DownloadFile blocks until the whole file is written.
                        OnDownloading(filePath, fileSize, pos);


                        wc.DownloadFile(uri, filePath);


                        OnDownloading(filePath, fileSize, fileSize);

                        downloaded.Add(filePath);
                    }
                }

                updateDownloadOperation.Downloaded = new DownloadedUpdateInfo
                {
                    Files = downloaded
                };
            }
            catch (Exception ex)
            {
                // When a file fails, Downloaded stays null, but the files already saved remain in
                // DownloadDirectory.
                updateDownloadOperation.Error = ex;
            }
            finally
            {
                // Runs in finally, so the callback fires exactly once, whether the download
                // succeeded or failed.
                if (callback != null)
                {
                    callback(updateDownloadOperation);
                }
            }
        }

        private void CheckUpdatesSync(Action<UpdateCheckOperation> updatesCheckCallback)
        {
            var updatesCheckOperation = new UpdateCheckOperation();
            try
            {
                Connect();

                // If this throws, Updates keeps the empty array set by the UpdateCheckOperation
                // constructor, so callers never receive null.
                updatesCheckOperation.Updates =
                    _serviceClient.GetUpdates().Select(x => new SoftwareUpdateInfo(x)).ToArray();
            }
            catch (Exception ex)
            {
                updatesCheckOperation.Error = ex;
            }
            finally
            {
                if (updatesCheckCallback != null)
                {
                    updatesCheckCallback(updatesCheckOperation);
                }
            }
        }


        private void Connect()
        {
            // Because of this early return, changes to ApplicationType, ApplicationVersion or
            // ServiceAddress take effect only after Dispose drops the current client.
            if (_serviceClient != null && _serviceClient.IsOpen)
            {
                return;
            }

            if (string.IsNullOrEmpty(ApplicationType))
            {
                throw new Exception("Nenurodytas aplikacijos tipas.");
            }

            if (ApplicationVersion == null)
            {
                throw new Exception("Nenurodyta aplikacijos versija.");
            }

            try
            {
                _serviceClient = new UpdateCenterClientBeta(ServiceAddress);
                _serviceClient.Open();
            }
            catch (Exception ex)
            {
                throw new Exception(
                    "Nepavyko prisijungti prie pranešimų apie atnaujinimus serviso ar neatitinka servisų sąsajos. ",
                    ex);
            }

            // This call is outside the try, so it is not wrapped with the service connection
            // message.
            _serviceClient.SetAppInfo(ApplicationType, ApplicationVersion);
        }

        /// <summary>
        /// Swallows every exception, which lets the finalizer call it without risk of throwing.
        /// </summary>
        public void Dispose()
        {
            try
            {
                if (_serviceClient == null)
                {
                    return;
                }
                _serviceClient.Close();
                _serviceClient = null;
            }
            catch
            {

            }
        }

        /// <summary>
        /// Nauja užduotis klientui atnaujinimų informacijos parsisiuntimui (asinchroniškai).
        /// </summary>
        /// <param name="updateInfo">Ieškomo atnaujinimo informacija.</param>
        /// <param name="callback">Atlikus užduotį vykdomas metodas.</param>
        public void DownloadUpdateAsync(SoftwareUpdateInfo updateInfo, Action<UpdateDownloadOperation> callback)
        {
            // Checked on the caller's thread before any background work starts. The callback
            // itself may be null.
            if (updateInfo == null)
            {
                throw new ArgumentNullException(nameof(updateInfo));
            }

            Action<SoftwareUpdateInfo, Action<UpdateDownloadOperation>> action = DownloadUpdateSync;
            // Passing EndInvoke as the completion callback finishes the asynchronous call.
            // Exceptions from DownloadUpdateSync are already caught into the operation object.
            action.BeginInvoke(updateInfo, callback, action.EndInvoke, null);
        }

        /// <summary>
        ///  Nauja užduotis asinchorniškai tikrinti egzistuojančius atnaujinimus. 
        /// </summary>
        /// <param name="updatesCheckCallback">Atlikus užduotį vykdomas metodas.</param>
        public void CheckUpdatesAsync(Action<UpdateCheckOperation> updatesCheckCallback)
        {
            Action<Action<UpdateCheckOperation>> action = CheckUpdatesSync;
            action.BeginInvoke(updatesCheckCallback, action.EndInvoke, null);
        }

        /// <summary>
        /// Kilus įvykiui, instaliuoja naujinimą.
        /// </summary>
        /// <param name="downloadedUpdate">Parsisiųsta informacija apie atnaujinimą.</param>
        /// <param name="bootStrapper">Informacija apie instaliavimą.</param>
        public void InstallUpdate(DownloadedUpdateInfo downloadedUpdate, IUpdateBootStrapper bootStrapper)
        {
            if (downloadedUpdate == null)
            {
                throw new ArgumentNullException(nameof(downloadedUpdate));
            }

            if (bootStrapper == null)
            {
                throw new ArgumentNullException(nameof(bootStrapper));
            }

            // Refuses to start installation unless the bootstrapper accepts the downloaded file
            // list.
            if (!bootStrapper.CanProcess(downloadedUpdate.Files))
            {
                throw new Exception("Nepavyko paleisti atnaujinimo failo procesoriaus");
            }

            bootStrapper.ProcessFiles(downloadedUpdate.Files);
        }
    }
}
