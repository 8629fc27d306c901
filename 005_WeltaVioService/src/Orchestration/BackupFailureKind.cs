/*
 * Classifies a backup failure as transient, persistent, or a user cancel.
 */
namespace WeltaVio.Service.Orchestration;

public enum BackupFailureKind
{
    Transient = 0,
    Persistent = 1,
    UserCancel = 2
}
