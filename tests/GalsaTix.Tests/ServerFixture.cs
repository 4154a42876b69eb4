/*
 * Sets up, for the Server collection, a folder holding App-0.9.msi, App-1.0.msi and App-1.2.0.msi,
 * each containing short text. It starts VendorServer on a free loopback port and sets the
 * process-wide GALSATIX_SERVER to that server's address, so GalsaTix objects created later in the
 * tests reach it. Dispose clears the variable and then closes the server's listener.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Xunit;

namespace GalsaTix.Tests
{
    /// <summary>
    /// The stand-in vendor server, started in this process on a free port, with GALSATIX_SERVER
    /// pointing at it. Its updates folder holds the product type App in three versions.
    /// </summary>
    public sealed class ServerFixture : IDisposable
    {
        private readonly VendorServer.VendorServer _server;

        public ServerFixture()
        {
            UpdatesFolder = TempFolder();
            Directory.CreateDirectory(Path.Combine(UpdatesFolder, "App"));
            foreach (var version in new[] { "0.9", "1.0", "1.2.0" })
                File.WriteAllText(Path.Combine(UpdatesFolder, "App", $"App-{version}.msi"), "diegimo paketas " + version);

            var port = FreePort();
            _server = new VendorServer.VendorServer(port, UpdatesFolder);
            Address = $"http://127.0.0.1:{port}";
            // Setting the variable for the whole process reaches every GalsaTixManager created
            // afterwards, which is why tests that change it have to restore Address.
            Environment.SetEnvironmentVariable("GALSATIX_SERVER", Address);
        }

        public string Address { get; }

        public string UpdatesFolder { get; }

        public static string TempFolder()
        {
            // A new GUID in "N" format gives a 32-character name, so each call creates a fresh
            // empty folder. Nothing here deletes these folders.
            var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        public static int FreePort()
        {
            // Binding port 0 lets the operating system pick an unused loopback port. The listener
            // is then stopped so the port is free for the server to bind.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("GALSATIX_SERVER", null);
            _server.Dispose();
        }
    }

    /// <summary>
    /// Test classes marked with [Collection(Name)] share one ServerFixture instance, and xUnit does
    /// not run them in parallel with each other.
    /// </summary>
    [CollectionDefinition(Name)]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
        public const string Name = "Server";
    }
}
