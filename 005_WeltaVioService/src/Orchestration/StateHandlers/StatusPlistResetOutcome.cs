/*
 * Result codes for a status plist reset, including the cases where no reset was applied.
 */
namespace WeltaVio.Service.Orchestration.StateHandlers;

public enum StatusPlistResetOutcome
{
    NotAResume = 0,
    NoStatusPlist = 1,
    AlreadyClean = 2,
    Reset = 3,
    Rewritten = 4
}
