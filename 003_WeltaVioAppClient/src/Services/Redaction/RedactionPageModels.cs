namespace WeltaVio.App.Client.Services.Redaction;


/// <summary>
/// The editor's two rendering modes over transcript bubbles — independent of
/// hybrid-edit mode.
/// </summary>
public enum RedactionRenderMode
{
    /// <summary>Normal message rendering.</summary>
    Unredacted,
    /// <summary>Matched/manual-redacted regions render as black boxes.</summary>
    Redacted,
}


/// <summary>Where a repeated match redaction applies: just this one spot, or (ever) every
/// occurrence of that same matched text. Currently a UI placeholder — only
/// <see cref="ThisOccurrence"/> is implemented against the redaction API (which has no
/// batch match mark yet), with the member present so future selection UI can carry it.</summary>
public enum RedactionOccurrenceScope
{
    /// <summary>
    /// The only scope the redaction API supports; a selection always resolves to one mark.
    /// </summary>
    ThisOccurrence,
    /// <summary>
    /// Present so selection UI can carry the choice; no batch mark exists behind it yet.
    /// </summary>
    EveryOccurrence,
}
