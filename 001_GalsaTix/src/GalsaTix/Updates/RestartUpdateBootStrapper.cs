/*
 * Holds helpers that read assembly metadata, and an update bootstrapper that passes an .msi file
 * to a helper executable and then asks the host to shut down. RunUpdate checks the installer,
 * writes the embedded StepLauncher bytes to a fixed name in the temp folder and starts it with
 * arguments. These are the current process id, the installer path, an empty value, the entry
 * assembly path and a switch; then ShutdownRequested is raised. ProcessFiles and CanProcess both
 * choose files by an ".msi" ending.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.Collections.Generic;
using GalsaTix.Updates;

namespace GalsaTix.Updates
{
    internal static class AssemblyExtensions
    {
        /// <summary>
        /// Returns the first attribute of type T, searching inherited attributes too. It returns
        /// null for a null assembly or when no such attribute exists.
        /// </summary>
        public static T GetAssemblyAttribute<T>(this Assembly assembly) where T : Attribute
        {
            if (assembly == null)
            {
                return default(T);
            }
            var attributes = assembly.GetCustomAttributes(typeof(T), true);
            if (attributes == null)
            {
                return default(T);
            }
            if (attributes.Length == 0)
            {
                return default(T);
            }
            return (T)attributes[0];
        }

        /// <summary>
        /// Each metadata accessor returns null when its attribute is absent.
        /// </summary>
        public static string GetManufacturer(this Assembly assembly)
        {
            var attribute = assembly.GetAssemblyAttribute<AssemblyCompanyAttribute>();
            if (attribute != null)
            {
                return attribute.Company;
            }
            return null;
        }

        public static string GetProductName(this Assembly assembly)
        {
            var attribute = assembly.GetAssemblyAttribute<AssemblyProductAttribute>();
            if (attribute != null)
            {
                return attribute.Product;
            }
            return null;
        }

        public static string GetProductVersion(this Assembly assembly)
        {
            var version = assembly.GetName().Version;
            if (version != null)
            {
                return version.ToString();
            }
            return null;
        }

        public static string GetProductDescription(this Assembly assembly)
        {
            var attribute = assembly.GetAssemblyAttribute<AssemblyDescriptionAttribute>();
            if (attribute != null)
            {
                return attribute.Description;
            }
            return null;
        }
    }

    public sealed class RestartUpdateBootStrapper : IUpdateBootStrapper
    {
        public void RunUpdate(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(filePath);
            }
            // Demand throws SecurityException when the caller lacks full file access to the
            // installer.
            var permission = new FileIOPermission(FileIOPermissionAccess.AllAccess, filePath);
            permission.Demand();
            var assembly = Assembly.GetEntryAssembly().Location;
            var step = Path.Combine(Path.GetTempPath(), "Stepper.exe");
            // Overwrites any earlier copy at the same temp path.
            File.WriteAllBytes(step, Resources.StepLauncher);

            var start = new ProcessStartInfo(step, string.Format(@"{0} ""{1}"" ""{2}"" ""{3}"" ""{4}""",
                Process.GetCurrentProcess().Id,
                filePath,
                "",
                assembly,
                "/renamePath"))
            {
                CreateNoWindow = true,
            };
            // The helper is started before ShutdownRequested is raised; UpdateBootStrapper uses
            // the reverse order.
            Process.Start(start);
            OnShutdown();
        }

        private void OnShutdown()
        {
            if (ShutdownRequested != null)
            {
                ShutdownRequested(this, EventArgs.Empty);
            }
        }

        public void ProcessFiles(IEnumerable<string> files)
        {
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }

            // EndsWith is case-sensitive, so "SETUP.MSI" is not chosen. With no match updateFile
            // is null, and RunUpdate throws ArgumentNullException.
            var updateFile = files.FirstOrDefault(x => x.EndsWith(".msi"));
            RunUpdate(updateFile);
        }

        public bool CanProcess(IEnumerable<string> files)
        {
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }

            // Uses the same test as ProcessFiles, so a caller that checks this first avoids that
            // exception.
            return files.Any(x => x.EndsWith(".msi"));
        }


        public event EventHandler ShutdownRequested;

        public event EventHandler RestartRequested;
    }
}
