/*
 * Fetches the update list for one product type from a JSON endpoint under ServiceAddress and turns
 * each entry newer than the running version into an UpdateInfo. SetAppInfo must be called before
 * GetUpdates, because the product type and the current version it stores drive both the query and
 * the filter. GetFiles then fills in real file sizes by sending an HTTP HEAD request for each
 * file. Open and Close only toggle IsOpen; they do no network work.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Runtime.Serialization.Json;
using System.Text;

namespace GalsaTix.Updates
{
    internal class UpdateCenterClientBeta
    {
        private string _applicationType;
        private Version _version;

        public Uri ServiceAddress { get; private set; }


        public UpdateCenterClientBeta(Uri serviceAddress)
        {
            if (serviceAddress == null)
            {
                throw new ArgumentNullException(nameof(serviceAddress));
            }
            this.ServiceAddress = serviceAddress;
        }

        public bool IsOpen { get; private set; }

        public void Open()
        {
            this.IsOpen = true;
        }

        public void SetAppInfo(string applicationType, Version version)
        {
            if (applicationType == null)
            {
                throw new ArgumentNullException(nameof(applicationType));
            }
            if (version == null)
            {
                throw new ArgumentNullException(nameof(version));
            }

            _applicationType = applicationType;
            _version = version;
        }

        /// <summary>
        /// Changes the FileInfo objects inside the model in place and returns that same collection.
        /// A failed HEAD request throws and stops the loop.
        /// </summary>
        public IEnumerable<UpdateFileInfo> GetFiles(UpdateInfo model)
        {
            foreach (var updateFileInfo in model.Files)
            {
                var request = (HttpWebRequest) WebRequest.Create(updateFileInfo.FileName);
                request.Method = "HEAD";
                using (var response = (HttpWebResponse) request.GetResponse())
                {
                    // HttpWebResponse reports -1 here when the server sends no Content-Length
                    // header.
                    var size = response.ContentLength;
                    updateFileInfo.FileSize = size;
                }
            }
            return model.Files;
        }

        public void Close()
        {
            IsOpen = false;
        }

        public IEnumerable<UpdateInfo> GetUpdates()
        {
            var list = new List<UpdateInfo>();
            using (var wc = new WebClient())
            {
                var listUrl = $"{ServiceAddress}/get_updates.php?product_type={_applicationType}";
                var serializer = new DataContractJsonSerializer(typeof(postdata[]));
                var json = wc.DownloadString(listUrl);
                // The text is re-encoded as UTF-16 bytes, which DataContractJsonSerializer detects
                // when it reads the stream.
                var ms = new MemoryStream(Encoding.Unicode.GetBytes(json));
                var updates = (postdata[]) serializer.ReadObject(ms);
                foreach (var post in updates)
                {
                    var updateInfo = new UpdateInfo();
                    // Parsed with the current culture. A date or version the parser rejects throws
                    // and aborts the whole list.
                    updateInfo.Date = DateTime.Parse(post.date);
                    updateInfo.Version = Version.Parse(post.setup_version);
                    // Skips entries that are not strictly newer. With a current version of 2.1.0,
                    // an entry of 2.1.0 is dropped and 2.2.0 is kept.
                    if (updateInfo.Version <= _version)
                        continue;
                    updateInfo.Description = post.content;
                    updateInfo.Title = post.title;
                    updateInfo.UpdateId = post.id;
                    updateInfo.MinVersion = new Version(1, 0, 0);
                    // Each entry yields exactly one file whose name is the setup URL. GetFiles
                    // later overwrites this FileSize with the HEAD response length.
                    updateInfo.Files = new UpdateFileInfo[1]
                        {
                            new UpdateFileInfo()
                            {
                                FileSize = 10000,
                                Crc = "",
                                FileId = 1,
                                FileName = post.setup_file
                            }
                        };
                    list.Add(updateInfo);
                }
            }
            return list;
        }
    }
}
