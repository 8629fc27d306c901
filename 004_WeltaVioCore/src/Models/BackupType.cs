/*
 * Two backup kinds, Full = 0 (the default value) and Incremental = 1.
 */
namespace WeltaVio.Core.Models;

public enum BackupType
{
    Full,
    Incremental
}
