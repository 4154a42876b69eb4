/*
 * Runs, from the console, the steps a licensed application takes with GalsaTix. It prints the
 * platform, the hardware id and the number of licences GetLicense returns, then tries to activate
 * the given licence id, then checks for an update, downloads it and installs it. Each asynchronous
 * update call reports through a callback, so Main blocks on one shared ManualResetEventSlim after
 * each call to keep the steps in order. A failed activation is printed and the run goes on, while
 * a failed check or download ends the run.
 */
using System;
using System.Linq;
using System.Threading;
using GalsaTix;
using GalsaTix.Updates;

namespace GalsaTixExample
{
    /// <summary>
    /// GalsaTixExample &lt;applicationType&gt; &lt;licenseId&gt; &lt;folder&gt;: what a licensed
    /// application does with GalsaTix, from the hardware id to installing an update.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            // Exactly three arguments are accepted. args[0] is the application type and goes to
            // both GalsaTixManager and UpdateManager, args[1] is the licence id kept for Activate,
            // and args[2] is the licence folder.
            if (args.Length != 3)
            {
                Console.WriteLine("Naudojimas: GalsaTixExample <applicationType> <licenseId> <folder>");
                return;
            }
            var manager = new GalsaTixManager(args[0], args[2]);

            var hardwareId = manager.GetHardwareId();
            Console.WriteLine($"Platforma: {RuntimePlatform.RunningPlatform()}");
            Console.WriteLine($"Įrenginio ID: {hardwareId}");
            Console.WriteLine($"Rasta licencijų: {manager.GetLicense().Length}");

            try
            {
                // Activate receives the hardware id read just above. The null-conditional prints
                // an empty id if it returns null.
                var license = manager.Activate(args[1], hardwareId);
                Console.WriteLine($"Aktyvuota: {license?.LicenseId}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Aktyvavimas nepavyko: {ex.Message}");
            }

            // ApplicationVersion is fixed at 1.0, so the check lists only the versions it judges
            // newer than 1.0.
            var updates = new UpdateManager { ApplicationType = args[0], ApplicationVersion = new Version(1, 0) };
            // When GALSATIX_SERVER is set and non-empty it replaces ServiceAddress; otherwise the
            // address UpdateManager already holds is used.
            var server = Environment.GetEnvironmentVariable("GALSATIX_SERVER");
            if (!string.IsNullOrEmpty(server))
                updates.ServiceAddress = new Uri(server);

            UpdateCheckOperation check = null;
            var done = new ManualResetEventSlim();
            updates.CheckUpdatesAsync(x => { check = x; done.Set(); });
            // The callback may run on another thread, so check is read only after Set has released
            // this Wait.
            done.Wait();
            if (check.HasError)
            {
                Console.WriteLine($"Atnaujinimų patikra nepavyko: {check.Error.Message}");
                return;
            }
            foreach (var update in check.Updates)
                Console.WriteLine($"Atnaujinimas: {update.Version} {update.Title} ({update.Date:yyyy-MM-dd})");
            if (!check.Updates.Any())
                return;

            UpdateDownloadOperation download = null;
            // Without this Reset, the Set left over from the check would let the next Wait return
            // before the download callback has run.
            done.Reset();
            // The handler is attached before the download starts, so every progress report is
            // printed.
            updates.Downloading += (s, e) => Console.WriteLine($"Siunčiama: {e.FilePath} {e.Downloaded}/{e.FileSize}");
            updates.DownloadUpdateAsync(check.Updates[0], x => { download = x; done.Set(); });
            done.Wait();
            if (download.HasError)
            {
                Console.WriteLine($"Atsisiųsti nepavyko: {download.Error.Message}");
                return;
            }
            Console.WriteLine($"Atsisiųsta: {string.Join(", ", download.Downloaded.Files)}");

            // If InstallUpdate raises ShutdownRequested, the handler ends the process with exit
            // code 0, and no code after InstallUpdate runs.
            var bootStrapper = new RestartUpdateBootStrapper();
            bootStrapper.ShutdownRequested += (s, e) =>
            {
                Console.WriteLine("Diegimas perduotas Stepper.exe, programa baigia darbą.");
                Environment.Exit(0);
            };
            updates.InstallUpdate(download.Downloaded, bootStrapper);
        }
    }
}
