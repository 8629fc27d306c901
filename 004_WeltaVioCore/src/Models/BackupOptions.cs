/*
 * Holds caller-chosen backup options; FullBackup is its only setting.
 */
namespace WeltaVio.Core.Models;

public class BackupOptions
{
    public bool FullBackup { get; set; }
}
