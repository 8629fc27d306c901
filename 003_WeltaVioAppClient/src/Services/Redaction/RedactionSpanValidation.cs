using WeltaVio.Core.Models.Dtos.Redaction;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// Client-side validation of a manual redaction span — a negative start, a non-positive
/// <see cref="ManualRedactionRequest.Length"/> or an every-occurrence request without the
/// selected text is rejected before the request is sent.
/// </summary>
internal static class RedactionSpanValidation
{
    /// <summary>
    /// Throws <see cref="ArgumentNullException"/> for a missing request and
    /// <see cref="ArgumentException"/> for an invalid span.
    /// </summary>
    internal static void Validate(ManualRedactionRequest request)
    {
        ArgumentNullException.ThrowIfNull(request);
        // Start is checked here only against zero; whether it lies within the message is not
        // checked.
        if (request.Start < 0)
        {
            throw new ArgumentException(
                $"Redaction span start must be >= 0 (was {request.Start}).",
                nameof(request));
        }

        // No invisible, degenerate mark.
        if (request.Length <= 0)
        {
            throw new ArgumentException(
                $"Redaction span length must be > 0 (was {request.Length}).",
                nameof(request));
        }

        // Every-occurrence needs the text itself, because it becomes the pattern; a
        // single-occurrence request can go without it.
        if (request.Scope == RedactionOccurrenceScope.EveryOccurrence
            && string.IsNullOrEmpty(request.SelectedText))
        {
            throw new ArgumentException(
                "An every-occurrence redaction requires the selected text (the auto-redact pattern).",
                nameof(request));
        }
    }
}
