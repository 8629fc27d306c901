using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using WeltaVio.Core.Models;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.Diagnostics
{
    /// <summary>
    /// Every location WeltaVio's own code writes to, with whether each one exists.
    /// </summary>
    public static class StoragePathInventory
    {
        public const string ServiceLogFileName = "service.log";
        public const string WebAppClientLogFileName = "app.log";
        public const string ShellLogFileName = "shell.log";
        private const string ShellLogsDirectoryName = "Logs";

        /// <summary>The list, with <see cref="StoragePathEntry.Exists"/> filled in.</summary>
        public static List<StoragePathEntry> Compose(StorageConfiguration storage)
        {
            ArgumentNullException.ThrowIfNull(storage);

            // Resolved from the surface rather than restated, so this list can neither name a directory the
            // writers don't use nor forget a surface the writers do.
            List<StoragePathEntry> entries = Enum.GetValues<StorageSurface>()
                .Select(surface => new StoragePathEntry
                {
                    Label = surface.ToString(),
                    Path = StorageSurfaceScope.Resolve(storage, surface),
                    Kind = StoragePathKind.Directory,
                    IsMachineShared = StorageSurfaceScope.IsMachineScoped(surface)
                })
                .ToList();

            // The bootstrap file is listed before its diagnostic entry, so the two read together.
            entries.Add(Configuration(Path.GetFileName(StorageRoot.BootstrapPath), StorageRoot.BootstrapPath, false));

            // The last unresolved startup failure, listed only while it is set.
            string bootstrapDiagnostic = BootstrapDiagnostic.Last;

            // A null or empty diagnostic adds no entry.
            if (bootstrapDiagnostic != null && bootstrapDiagnostic.Length > 0)
            {
                entries.Add(new StoragePathEntry
                {
                    Label = "Storage root problem: " + bootstrapDiagnostic,
                    Path = BootstrapDiagnostic.Path,
                    Kind = StoragePathKind.Log,
                    IsMachineShared = true,
                    Exists = File.Exists(BootstrapDiagnostic.Path)
                });
            }

            entries.Add(Configuration("service.config.json", WeltaVioPaths.SharedFile(new[] { "service.config.json" }), true));
            entries.Add(Configuration(".service-port", WeltaVioPaths.DataFile(new[] { ".service-port" }), false));
            entries.Add(Configuration(".service-token", AuthTokenManager.TokenFilePath(), false));
            entries.Add(Configuration("license.json", WeltaVioPaths.DataFile(new[] { "license.json" }), false));

            // Resolved through the same class the log writers use, so the listing points at where the files
            // actually are.
            string logDir = LogDirectoryResolver.Resolve(storage);
            entries.Add(Log(ServiceLogFileName, logDir));
            entries.Add(Log(WebAppClientLogFileName, logDir));

            // The frontend shell writes its own log under the data folder, not under the service log
            // directory.
            entries.Add(Log(ShellLogFileName, WeltaVioPaths.DataFile(new[] { ShellLogsDirectoryName })));

            foreach (StoragePathEntry entry in entries)
            {
                // Exists is probed for every entry here. This overwrites the value already set on
                // the diagnostic entry. Directory entries are checked as directories, and all
                // others as files.
                entry.Exists = Probe(entry);
            }

            return entries;
        }

        private static bool Probe(StoragePathEntry entry)
        {
            if (entry.Kind != StoragePathKind.Directory)
            {
                return File.Exists(entry.Path);
            }

            return Directory.Exists(entry.Path);
        }

        private static StoragePathEntry Configuration(string label, string path, bool machineShared = false)
        {
            return new StoragePathEntry
            {
                Label = label,
                Path = path,
                Kind = StoragePathKind.Configuration,
                IsMachineShared = machineShared
            };
        }

        private static StoragePathEntry Log(string fileName, string logDirectory)
        {
            return new StoragePathEntry
            {
                Label = fileName,
                Path = Path.Combine(logDirectory, fileName),
                Kind = StoragePathKind.Log,
                IsMachineShared = StorageSurfaceScope.IsMachineScoped(StorageSurface.Logs)
            };
        }
    }
}
