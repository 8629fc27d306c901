/*
 * Internal result codes saying what a snapshot cleanup did, or why it kept the snapshot.
 */
namespace WeltaVio.Service.Orchestration.StateHandlers;

internal enum SnapshotCleanupOutcome
{
    NothingToClean = 0,
    Deleted = 1,
    PreservedForResume = 2,
    DeleteFailed = 3,
    PreservedForIncremental = 4
}
