/*
 * Untyped message store: initialize, bulk insert objects for an int result, and search by query
 * string.
 */
using System.Collections.Generic;
using System.Threading.Tasks;
namespace WeltaVio.Core.Interfaces;

public interface IMessageDatabase
{
    Task<bool> InitializeDatabaseAsync();
    Task<int> BulkInsertMessagesAsync(IEnumerable<object> messages);
    Task<IEnumerable<object>> SearchMessagesAsync(string query);
}
