namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// Shape of a manual-redaction request as the app sends it.
///
/// <para>
/// The selection is given as <c>Start</c> and <c>Length</c> over the
/// message body. Validation runs in
/// <see cref="HttpRedactionClient.AddManualRedactionAsync"/> before the
/// request is sent (<see cref="RedactionSpanValidation"/>).
/// </para>
///
/// <para>
/// The <see cref="SelectedText"/> field carries the selection's text and
/// is used as the rule pattern for
/// <see cref="RedactionOccurrenceScope.EveryOccurrence"/>.
/// </para>
/// </summary>
public sealed record ManualRedactionRequest(
    string ChatId,
    string MessageId,
    string ViewId,
    int Start,
    int Length,
    RedactionOccurrenceScope Scope,
    string? SelectedText = null);
