using System;
using System.Globalization;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// Checks a message-body selection against a known body snapshot: the selection must lie within the
/// body, start and end on grapheme boundaries, and match the body text exactly.
/// <para>
/// An unsafe selection is rejected with a reason rather than adjusted; the user must reselect.
/// </para>
/// </summary>
internal static class RedactionSelectionNormalizer
{
    /// <summary>
    /// Normalizes a client-presented selection anchored to a known <paramref name="body"/> snapshot.
    /// </summary>
    internal static RedactionSpanNormalization Normalize(
        string body, int start, int length, string selectedText
    )
    {
        if (body is null)
        {
            return RedactionSpanNormalization.Reject(
                "The message body is unavailable; reselect the text to redact.");
        }

        // A zero-length selection is rejected, so an accepted span always covers at least one
        // char.
        if (start < 0 || length <= 0)
        {
            return RedactionSpanNormalization.Reject(
                "Select text within a single message to redact.");
        }

        // This check is written as a subtraction so start + length cannot overflow int when length
        // is near int.MaxValue.
        if (start > body.Length || length > body.Length - start)
        {
            return RedactionSpanNormalization.Reject(
                "The selection extends past the message; reselect within one message.");
        }

        // Offsets 0 and body.Length are always boundaries, so only interior edges can be rejected
        // here.
        if (!IsGraphemeBoundary(body, start) || !IsGraphemeBoundary(body, start + length))
        {
            return RedactionSpanNormalization.Reject(
                "The selection splits a character (emoji or accent); reselect whole characters.");
        }

        var exactText = body.Substring(start, length);
        // An ordinal comparison makes the selection match only if the text is identical char for
        // char. Case-only or normalization-only differences are rejected.
        if (!string.Equals(exactText, selectedText, StringComparison.Ordinal))
        {
            return RedactionSpanNormalization.Reject(
                "The selected text no longer matches the message; reselect to redact.");
        }

        return RedactionSpanNormalization.Accept(start, length, exactText);
    }

    private static bool IsGraphemeBoundary(string text, int offset)
    {
        if (offset == 0 || offset == text.Length)
        {
            return true;
        }

        // Check the low-surrogate boundary first, then confirm it is also a text-element
        // boundary under .NET's grapheme segmentation.
        if (char.IsLowSurrogate(text[offset]))
        {
            return false;
        }

        // The text elements are walked from the start on every call, so the cost grows with the
        // offset.
        var enumerator = StringInfo.GetTextElementEnumerator(text);
        while (enumerator.MoveNext())
        {
            var elementStart = enumerator.ElementIndex;
            if (elementStart == offset)
            {
                return true;
            }

            // Elements are enumerated in ascending order, so once one starts past the offset, no
            // later element can start exactly at it.
            if (elementStart > offset)
            {
                return false;
            }
        }

        return false;
    }
}
