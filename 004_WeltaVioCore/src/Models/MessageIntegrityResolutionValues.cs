namespace WeltaVio.Core.Models;

/// <summary>
/// String constants for the <c>resolution</c> column in the integrity check rows, so WPF status text, the XLSX export (<see cref="StatusColumnText"/>), and SQL queries all reference the same vocabulary.
/// </summary>
public static class MessageIntegrityResolutionValues
{
    /// <summary>
    /// The stored values are lowercase snake_case and are matched in SQL, so renaming one breaks
    /// queries against existing rows.
    /// </summary>
    public const string Text = "text";
    public const string AttributedBody = "attributed_body";
    public const string PlaceholderOnly = "placeholder_only";
    public const string Empty = "empty";
    public const string Unresolved = "unresolved";
    public const string BundleContent = "bundle_content";
}
