/*
 * Ensures a schema exists for one Device's database, asynchronously.
 */
using System.Threading.Tasks;
using WeltaVio.Devices.Contracts.Models;
namespace WeltaVio.Core.Interfaces;

public interface IDatabaseSchemaManager
{

    Task EnsureSchemaAsync(Device device);
}
