// Stand-in for the vendor's server, which can't be had here: the licence service under /licenses,
// which always refuses, and the update feed /get_updates.php with its files, read from a folder.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace VendorServer
{
    public sealed class VendorServer : IDisposable
    {
        private static readonly string[] Operations = { "activate", "validate", "updateinfo", "relatedlicenses", "devicelicenses", "register" };

        private readonly HttpListener _listener = new HttpListener();
        private readonly string _updatesFolder;

        /// <summary>
        /// Starts serving at http://127.0.0.1:port/, with the updates of each product type in
        /// updatesFolder/type/, one file a version, named name-version.msi.
        /// </summary>
        public VendorServer(int port, string updatesFolder)
        {
            _updatesFolder = Path.GetFullPath(updatesFolder);
            _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            _listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out var port))
            {
                Console.WriteLine("Naudojimas: VendorServer <prievadas> <atnaujinimų aplankas>");
                return;
            }
            new VendorServer(port, args[1]);
            Console.WriteLine($"Klausomasi http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private void Serve()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = _listener.GetContext();
                }
                catch (Exception)
                {
                    return;
                }
                try
                {
                    Answer(context.Request, context.Response);
                }
                catch (Exception ex)
                {
                    Send(context.Response, 500, ex.Message);
                }
            }
        }

        private void Answer(HttpListenerRequest request, HttpListenerResponse response)
        {
            var path = Regex.Replace(request.Url.AbsolutePath, "/+", "/").TrimEnd('/');
            var segments = path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

            if (request.HttpMethod == "GET" && path == "/licenses")
                Send(response, 200, "");
            else if (request.HttpMethod == "POST" && segments.Length == 2 && segments[0] == "licenses" && Operations.Contains(segments[1]))
                Refuse(request, response, segments[1]);
            else if (request.HttpMethod == "GET" && path == "/get_updates.php")
                SendUpdates(request, response, request.QueryString["product_type"] ?? "");
            else if ((request.HttpMethod == "GET" || request.HttpMethod == "HEAD") && segments.Length == 3 && segments[0] == "updates")
                SendFile(request, response, Path.Combine(_updatesFolder, Path.GetFileName(segments[1]), Path.GetFileName(segments[2])));
            else
                Send(response, 404, "Nerasta: " + path);
        }

        /// <summary>
        /// The licence service refuses every request that it can read, naming the operation and the
        /// licence id or serial number that it was sent.
        /// </summary>
        private static void Refuse(HttpListenerRequest request, HttpListenerResponse response, string operation)
        {
            LicenseRequest body;
            try
            {
                body = (LicenseRequest)new DataContractJsonSerializer(typeof(LicenseRequest)).ReadObject(request.InputStream);
            }
            catch (SerializationException)
            {
                Send(response, 400, "Užklausa nėra JSON.");
                return;
            }
            Send(response, 403, $"Serveris atmeta užklausą {operation}: {body.licenseId ?? body.serialNr ?? body.hardwareId}");
        }

        private void SendUpdates(HttpListenerRequest request, HttpListenerResponse response, string productType)
        {
            var folder = Path.Combine(_updatesFolder, Path.GetFileName(productType));
            var baseAddress = request.Url.GetLeftPart(UriPartial.Authority);
            var posts = new List<Post>();
            if (Directory.Exists(folder))
            {
                foreach (var file in Directory.GetFiles(folder, "*.msi").OrderBy(x => x, StringComparer.Ordinal))
                {
                    var name = Path.GetFileName(file);
                    var match = Regex.Match(name, @"^(.+)-(\d+(?:\.\d+){1,3})\.msi$");
                    if (!match.Success)
                        continue;
                    posts.Add(new Post
                    {
                        id = posts.Count + 1,
                        title = match.Groups[1].Value + " " + match.Groups[2].Value,
                        date = File.GetLastWriteTime(file).ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture),
                        setup_version = match.Groups[2].Value,
                        setup_file = $"{baseAddress}/updates/{Uri.EscapeDataString(Path.GetFileName(folder))}/{Uri.EscapeDataString(name)}",
                        content = name,
                    });
                }
            }
            using (var json = new MemoryStream())
            {
                new DataContractJsonSerializer(typeof(List<Post>)).WriteObject(json, posts);
                Send(response, 200, json.ToArray(), "application/json", false);
            }
        }

        private static void SendFile(HttpListenerRequest request, HttpListenerResponse response, string file)
        {
            if (!File.Exists(file))
                Send(response, 404, "Nerasta: " + Path.GetFileName(file));
            else
                Send(response, 200, File.ReadAllBytes(file), "application/octet-stream", request.HttpMethod == "HEAD");
        }

        private static void Send(HttpListenerResponse response, int status, string text)
        {
            Send(response, status, Encoding.UTF8.GetBytes(text), "text/plain; charset=utf-8", false);
        }

        private static void Send(HttpListenerResponse response, int status, byte[] body, string contentType, bool headersOnly)
        {
            response.StatusCode = status;
            response.ContentType = contentType;
            response.ContentLength64 = body.Length;
            if (!headersOnly)
                response.OutputStream.Write(body, 0, body.Length);
            response.Close();
        }

        [DataContract]
        private class LicenseRequest
        {
            [DataMember] public string licenseId { get; set; }
            [DataMember] public string hardwareId { get; set; }
            [DataMember] public string serialNr { get; set; }
        }

        /// <summary>
        /// One update as the library's update client reads it.
        /// </summary>
        [DataContract]
        private class Post
        {
            [DataMember] public int id;
            [DataMember] public string title;
            [DataMember] public string date;
            [DataMember] public string setup_version;
            [DataMember] public string setup_file;
            [DataMember] public string content;
        }
    }
}
