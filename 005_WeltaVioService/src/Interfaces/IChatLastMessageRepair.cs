/*
 * Counts chats that need their last message repaired, and repairs them for one device UDID.
 */
namespace WeltaVio.Service.Interfaces;

public interface IChatLastMessageRepair
{
    Task<int> CountChatsNeedingRepairAsync(CancellationToken cancellationToken);

    Task<int> RepairAsync(string udid, CancellationToken cancellationToken);
}
