namespace WeltaVio.App.Shell.TitleBar;

/// <summary>
/// Native shell help command identifiers.
/// </summary>
public static class ShellHelpCommands
{
    /// <summary>
    /// Identifiers of the help menu commands handled by the native shell.
    /// </summary>
    public const string OpenIntegrityReport = "shell.help.integrityReport";
    public const string OpenThumbnailDiagnostics = "shell.help.thumbnailDiagnostics";
}
