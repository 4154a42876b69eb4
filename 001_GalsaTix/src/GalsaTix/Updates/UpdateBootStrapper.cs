/*
 * Installs an .msi update through a generated batch file. RunUpdate writes a .cmd file next to the
 * installer that runs it passively and waits, restarts the entry assembly, then deletes itself.
 * ShutdownRequested is raised before the batch is started.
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
    public sealed class UpdateBootStrapper : IUpdateBootStrapper
    {
        private string GenerateUpdateBatch(string filePath, string appPath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }

            // Example: C:\dl\setup.msi gives C:\dl\setup.cmd, replacing any existing file of that
            // name.
            var commandFile = Path.Combine(Path.GetDirectoryName(filePath), Path.GetFileNameWithoutExtension(filePath) + ".cmd");

            // start treats its first quoted argument as a window title, hence the empty "" before
            // the installer path. The closing (goto) line lets the script delete its own file
            // while it runs.
            var commands = string.Format(@"
@echo off

echo Updating...
start """" /wait ""{0}"" /passive
start ""3D Print"" ""{1}""

(goto) 2>nul & del ""%~f0""
exit
", filePath, appPath);

            File.WriteAllText(commandFile, commands);
            return commandFile;

        }
        private void RunUpdate(string filePath)
        {
            if (filePath == null)
            {
                throw new ArgumentNullException("filePath");
            }
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException(filePath);
            }
            var permission = new FileIOPermission(FileIOPermissionAccess.AllAccess, filePath);
            permission.Demand();
            var assembly = Assembly.GetEntryAssembly().Location;
            var start = new ProcessStartInfo(GenerateUpdateBatch(filePath, assembly))
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };
            // The host is asked to shut down before the batch starts; RestartUpdateBootStrapper
            // starts its helper first.
            OnShutdown();
            Process.Start(start);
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

            // Case-sensitive ".msi" match. No match passes null to RunUpdate, which throws
            // ArgumentNullException.
            var updateFile = files.FirstOrDefault(x => x.EndsWith(".msi"));
            RunUpdate(updateFile);
        }

        public bool CanProcess(IEnumerable<string> files)
        {
            if (files == null)
            {
                throw new ArgumentNullException("files");
            }

            return files.Any(x => x.EndsWith(".msi"));
        }


        public event EventHandler ShutdownRequested;

        public event EventHandler RestartRequested;
    }
}
