/*
 * Loads a backup's file manifest as a read-only string-to-string map; the Device argument is
 * optional and defaults to null.
 */
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

public interface IManifestReader
{

    Task<IReadOnlyDictionary<string, string>> LoadFileManifestAsync(string backupPath,WeltaVio.Devices.Contracts.Models.Device? device = null, CancellationToken cancellationToken = default);
}
