using System;
using Shared.Environment;
using WeltaVio.Core.Models;

namespace WeltaVio.Service.Diagnostics
{
    /// <summary>
    /// Resolves the effective service log directory from <c>StorageConfiguration.Logs</c>.
    /// </summary>
    public sealed class LogDirectoryResolver
    {
        private readonly StorageConfiguration _storage;

        public LogDirectoryResolver(StorageConfiguration storage)
        {
            _storage = storage;
        }

        public string Resolve() => Resolve(_storage);

        public static string Resolve(StorageConfiguration storage)
        {
            // Resolve also throws here when the storage passed to the constructor was null.
            ArgumentNullException.ThrowIfNull(storage);

            string configured = storage.Logs;

            if (!string.IsNullOrWhiteSpace(configured))
            {
                // Environment variables in the configured path are expanded before use.
                return EnvironmentalTruth.Expand(configured);
            }

            // No log directory configured: fall back to the Logs folder under the data directory.
            return WeltaVio.Core.Infrastructure.WeltaVioPaths.DataFile(new[] { "Logs" });
        }
    }
}
