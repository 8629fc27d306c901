namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// Catalog of tokens supported in the export template's HeaderFormat / FooterFormat.
/// <para/>
/// <see cref="All"/> is the source of truth for the picker UI, which iterates it grouped
/// by <see cref="Group"/>.
/// <para/>
/// TestId format: <c>export-token-chip-{token-name-without-braces-lower}</c> so tests can target
/// a chip deterministically without depending on its display ordering.
/// </summary>
public sealed record HeaderFooterToken(string Token, string Group, bool RequiresLegalPack)
{
    /// <summary>
    /// Group names are compared by exact string in InGroup, so a token's Group must use these
    /// constants.
    /// </summary>
    public const string GroupConversation = "Conversation";
    public const string GroupPage = "Page";
    public const string GroupDevice = "Device";
    public const string GroupLegal = "Legal";

    /// <summary>Deterministic per-chip test-id. Lower-cased + brace-stripped token suffix.</summary>
    public string TestId => $"export-token-chip-{Token.Trim('{', '}').ToLowerInvariant()}";

    /// <summary>
    /// Keeps the order of All within a group; an unknown group yields an empty sequence.
    /// </summary>
    public static IEnumerable<HeaderFooterToken> InGroup(string group) =>
        All.Where(t => t.Group == group);

    /// <summary>
    /// The full supported-token catalog.
    /// </summary>
    public static readonly IReadOnlyList<HeaderFooterToken> All = new[]
    {
        // Per-conversation (Group = Conversation)
        new HeaderFooterToken("{ConversationName}", GroupConversation, false),
        new HeaderFooterToken("{DateRange}",        GroupConversation, false),
        new HeaderFooterToken("{MessageCount}",     GroupConversation, false),

        // Page-level (Group = Page)
        new HeaderFooterToken("{PageNumber}",       GroupPage,         false),
        new HeaderFooterToken("{TotalPages}",       GroupPage,         false),
        new HeaderFooterToken("{ExportDate}",        GroupPage,         false),

        // Device-level (Group = Device)
        new HeaderFooterToken("{DeviceName}",        GroupDevice,       false),
        new HeaderFooterToken("{DeviceOwnerName}",   GroupDevice,       false),
        new HeaderFooterToken("{DeviceUDID}",        GroupDevice,       false),
        new HeaderFooterToken("{SerialNumber}",      GroupDevice,       false),
        new HeaderFooterToken("{BackupDate}",        GroupDevice,       false),
        new HeaderFooterToken("{WeltaVioVersion}",  GroupDevice,       false),

        // Legal-pack (Group = Legal)
        new HeaderFooterToken("{CaseName}",         GroupLegal,        true),
        new HeaderFooterToken("{CaseNumber}",        GroupLegal,        true),
        new HeaderFooterToken("{AttorneyName}",      GroupLegal,        true),
        new HeaderFooterToken("{AttorneyBarNumber}", GroupLegal,        true),
        new HeaderFooterToken("{Jurisdiction}",      GroupLegal,        true),
        new HeaderFooterToken("{BatesNumber}",       GroupLegal,        true),
        new HeaderFooterToken("{ExhibitNumber}",     GroupLegal,        true),
    };

    /// <summary>Ordered slice of group names — preserves picker section order regardless of <see cref="All"/> order.</summary>
    public static readonly IReadOnlyList<string> Groups =
        new[] { GroupConversation, GroupPage, GroupDevice, GroupLegal };
}
