/*
 * Service version and content root; either may be null.
 */
namespace WeltaVio.App.Shell.TitleBar;

public readonly record struct ShellServiceIdentity(
    string? Version,
    string? ContentRoot);
