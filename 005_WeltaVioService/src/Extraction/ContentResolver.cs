using System;
using WeltaVio.Core.BalloonPlugins.Rendering;
using WeltaVio.Core.Utilities.AttributedBody;

namespace WeltaVio.Service.Extraction;

/// <summary>
/// What path <see cref="ContentResolver.Resolve"/> ended up taking to derive the
/// canonical content for a row. The DB-side companion is
/// <see cref="ResolutionKindMapping"/>; the string values stored on
/// <c>iOSMessages.content_resolution_kind</c> are NOT enum names — they're a
/// denormalised public contract that reporting queries rely on.
/// </summary>
/// <remarks>
/// <list type="bullet">
///   <item><description><see cref="Text"/> → <c>'text'</c> — usable iOS text passed through unchanged, or a balloon payload claimed by the renderer.</description></item>
///   <item><description><see cref="AttributedBody"/> → <c>'attributed_body'</c> — decoder returned non-empty and the iOS text was unusable.</description></item>
///   <item><description><see cref="PlaceholderOnly"/> → <c>'placeholder_only'</c> — iOS text was a bare U+FFFC and the decoder had nothing to contribute either.</description></item>
///   <item><description><see cref="Empty"/> → <c>'empty'</c> — both sides blank in a deliberate way (e.g. the decoder's trim-collapse outcome).</description></item>
///   <item><description><see cref="Unresolved"/> → <c>'unresolved'</c> — iOS text was unusable and the decoder failed to produce anything.</description></item>
///   <item><description><see cref="BundleContent"/> → <c>'bundle_content'</c> — set when <c>balloon_bundle_id</c> is non-null AND the balloon renderer declined to classify the payload. Distinct from <see cref="Unresolved"/> so it can be reported as its own bucket.</description></item>
/// </list>
/// </remarks>
public enum ResolutionKind
{
    /// <summary>
    /// The declaration order here does not matter to storage; the stored strings come from
    /// ResolutionKindMapping.ToDbValue.
    /// </summary>
    Text,
    AttributedBody,
    PlaceholderOnly,
    Empty,
    Unresolved,
    BundleContent,
}

/// <summary>
/// Maps a <see cref="ResolutionKind"/> to its denormalised
/// <c>iOSMessages.content_resolution_kind</c> string. Kept as a small static helper
/// (rather than a <c>ToDbString()</c> extension) to avoid handing out an
/// enum-extension surface that might leak into other contexts.
/// </summary>
public static class ResolutionKindMapping
{
    /// <summary>
    /// Returns the canonical snake_case string stored in the
    /// <c>iOSMessages.content_resolution_kind</c> column for the given enum value.
    /// </summary>
    /// <param name="kind">The resolution outcome.</param>
    /// <returns>The DB string for the enum.</returns>
    public static string ToDbValue(ResolutionKind kind) => kind switch
    {
        ResolutionKind.Text => "text",
        ResolutionKind.AttributedBody => "attributed_body",
        ResolutionKind.PlaceholderOnly => "placeholder_only",
        ResolutionKind.Empty => "empty",
        ResolutionKind.Unresolved => "unresolved",
        ResolutionKind.BundleContent => "bundle_content",
        _ => throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unknown ResolutionKind"),
    };

    /// <summary>
    /// True for rows the consumer treats as "cleanly resolved".
    /// </summary>
    public static bool IsClean(ResolutionKind kind) =>
        kind is ResolutionKind.Text or ResolutionKind.AttributedBody;
}

/// <summary>
/// Outcome of <see cref="ContentResolver.Resolve"/>. <see cref="Content"/> is the value
/// that lands in <c>iOSMessages.Text</c>; <see cref="Kind"/> and
/// <see cref="LayoutFingerprint"/> are persisted alongside it. <see cref="DiagnosticNote"/>
/// is non-null only on <see cref="ResolutionKind.Unresolved"/> rows (the decoder's failure
/// reason, or a synthetic string) and on <see cref="ResolutionKind.BundleContent"/> rows
/// (the renderer's diagnostic tag, when it produced one).
/// </summary>
public readonly record struct ContentResolutionResult(
    string? Content,
    ResolutionKind Kind,
    string? LayoutFingerprint,
    string? DiagnosticNote);

/// <summary>
/// Single source of truth for resolving a message row's canonical content from the
/// text + blob the backup-extraction pipeline produced. Stateless — all dependencies
/// flow through the constructor.
/// </summary>
/// <remarks>
/// Construct once per extraction run (or per test) and reuse — there is no mutable
/// state to reset between invocations.
/// </remarks>
public sealed class ContentResolver
{
    /// <summary>
    /// First-N-bytes window over the <c>attributedBody</c> blob used as an opaque
    /// grouping key for layout reporting.
    /// </summary>
    private const int FingerprintPrefixBytes = 16;

    /// <summary>
    /// Substring of <see cref="DecodeResult.FailureReason"/> that marks the
    /// trim-collapse outcome — the only failure that resolves to
    /// <see cref="ResolutionKind.Empty"/> instead of <see cref="ResolutionKind.Unresolved"/>.
    /// </summary>
    private const string TrimCollapsedToEmpty = "trim collapsed to empty";

    /// <summary>
    /// Attachment placeholder character (U+FFFC) — inserted in the iOS <c>text</c>
    /// column where a message carries attached media.
    /// </summary>
    private const char AttachmentPlaceholderChar = '￼';

    private readonly IBalloonImageRenderer? _balloonImageRenderer;
    private readonly IAttributedBodyDecoder _decoder;

    /// <summary>
    /// Constructs a resolver bound to the supplied decoder.
    /// </summary>
    /// <param name="decoder">
    /// The decoder used to recover content from <c>attributedBody</c> blobs when iOS
    /// text is missing or a bare placeholder. Injected rather than constructed inline
    /// so the DI graph remains fixed and tests can substitute a fake.
    /// </param>
    /// <param name="balloonImageRenderer">
    /// Optional renderer: when supplied AND the row carries a non-null
    /// <c>balloon_bundle_id</c> AND the resolver would otherwise produce a
    /// non-clean kind, the renderer is asked to classify the payload. When it
    /// claims the payload the row is classified as <see cref="ResolutionKind.Text"/>;
    /// otherwise the row becomes <see cref="ResolutionKind.BundleContent"/> with the
    /// renderer's diagnostic tag preserved. Null means rows with a bundle id
    /// always become <see cref="ResolutionKind.BundleContent"/> without a diagnostic.
    /// </param>
    public ContentResolver(IAttributedBodyDecoder decoder, IBalloonImageRenderer? balloonImageRenderer = null)
    {
        _decoder = decoder ?? throw new ArgumentNullException(nameof(decoder));
        _balloonImageRenderer = balloonImageRenderer;
    }

    /// <summary>
    /// Resolves a row's canonical content. Returns a <see cref="ContentResolutionResult"/>
    /// rather than mutating a row so the caller can splice the values into whatever
    /// model it is already constructing.
    /// </summary>
    /// <param name="iosText">The raw <c>text</c> column from the message row. May be
    /// null, empty, whitespace, a leading U+0001, or placeholder-only.</param>
    /// <param name="attributedBody">The raw <c>attributedBody</c> blob from the
    /// source <c>message</c> row. Null when the row has no blob.</param>
    /// <param name="balloonBundleId">
    /// The raw <c>balloon_bundle_id</c> column value. Optional and defaulted to null
    /// for call sites that don't carry it.
    /// </param>
    /// <param name="payloadData">
    /// The raw <c>payload_data</c> column value handed to the balloon renderer.
    /// Optional and defaulted to null on the same grounds.
    /// </param>
    public ContentResolutionResult Resolve(
        string? iosText,
        byte[]? attributedBody,
        string? balloonBundleId = null,
        byte[]? payloadData = null)
    {
        // A leading U+0001 marks the iOS text as unusable even when other characters follow it.
        var isPlaceholderPrefix = iosText is { Length: > 0 } && iosText[0] == '\x01';
        var isAttachmentPlaceholderOnly = IsAttachmentPlaceholderOnly(iosText);
        var isTextMissing = string.IsNullOrWhiteSpace(iosText);
        var needsDecode = isTextMissing || isPlaceholderPrefix || isAttachmentPlaceholderOnly;
        var hasBalloonBundle = !string.IsNullOrEmpty(balloonBundleId);

        // Non-null on every non-empty attributedBody, including rows where the decode is skipped.
        var fingerprint = ComputeLayoutFingerprint(attributedBody);

        // When iOS text is genuinely usable (non-empty, not a leading U+0001,
        // not bare-placeholder), it wins outright. Skip the decode.
        if (!needsDecode)
        {
            return new ContentResolutionResult(
                Content: iosText,
                Kind: ResolutionKind.Text,
                LayoutFingerprint: fingerprint,
                DiagnosticNote: null);
        }

        if (attributedBody is { Length: > 0 })
        {
            var decodeResult = _decoder.Decode(attributedBody);
            var rawDecoded = decodeResult.Text;
            var placeholderStrippedDecoded = StripLeadingAttachmentPlaceholders(rawDecoded);

            // A decode wins over the iOS text only if it actually recovers something:
            // either the raw decode or the placeholder-stripped decode is non-whitespace.
            var winsFirstPass = !string.IsNullOrWhiteSpace(rawDecoded)
                             || !string.IsNullOrWhiteSpace(placeholderStrippedDecoded);

            if (winsFirstPass)
            {
                // Prefer the placeholder-stripped decode for the stored Text (so the
                // row shows the caption without leading U+FFFC), but fall back to
                // the raw decode if stripping produced empty.
                var committedContent = string.IsNullOrWhiteSpace(placeholderStrippedDecoded)
                    ? rawDecoded
                    : placeholderStrippedDecoded;
                return new ContentResolutionResult(
                    Content: committedContent,
                    Kind: ResolutionKind.AttributedBody,
                    LayoutFingerprint: fingerprint,
                    DiagnosticNote: null);
            }

            // Balloon rows: let the renderer decide between Text and BundleContent.
            if (hasBalloonBundle)
            {
                var (decodedRendered, decodedRenderDiagnostic) = BalloonRenders(balloonBundleId!, payloadData);
                if (decodedRendered)
                {
                    return new ContentResolutionResult(
                        Content: iosText,
                        Kind: ResolutionKind.Text,
                        LayoutFingerprint: fingerprint,
                        DiagnosticNote: null);
                }

                return new ContentResolutionResult(
                    Content: iosText,
                    Kind: ResolutionKind.BundleContent,
                    LayoutFingerprint: fingerprint,
                    DiagnosticNote: decodedRenderDiagnostic);
            }

            if (isAttachmentPlaceholderOnly)
            {
                return new ContentResolutionResult(
                    Content: iosText,
                    Kind: ResolutionKind.PlaceholderOnly,
                    LayoutFingerprint: fingerprint,
                    DiagnosticNote: null);
            }

            // Deliberate empty: the decoder collapsed the body to nothing on trim.
            if (isTextMissing && (decodeResult.FailureReason?.Contains(TrimCollapsedToEmpty) ?? false))
            {
                return new ContentResolutionResult(
                    Content: iosText,
                    Kind: ResolutionKind.Empty,
                    LayoutFingerprint: fingerprint,
                    DiagnosticNote: null);
            }

            // Decoder couldn't recover anything. Return an Unresolved result with a
            // description the caller can persist.
            var reason = decodeResult.FailureReason ?? "AttributedBodyDecoder returned null/empty";
            return new ContentResolutionResult(
                Content: iosText,                   // preserve whatever text iOS gave us (could be null)
                Kind: ResolutionKind.Unresolved,
                LayoutFingerprint: fingerprint,
                DiagnosticNote: reason);
        }

        // No attributedBody at all. When the row carries a balloon_bundle_id the
        // renderer decides: on claim the row becomes Text, otherwise BundleContent
        // with the renderer's diagnostic tag.
        if (hasBalloonBundle)
        {
            var (rendered, renderDiagnostic) = BalloonRenders(balloonBundleId!, payloadData);
            if (rendered)
            {
                return new ContentResolutionResult(
                    Content: iosText,
                    Kind: ResolutionKind.Text,
                    LayoutFingerprint: fingerprint,
                    DiagnosticNote: null);
            }

            return new ContentResolutionResult(
                Content: iosText,
                Kind: ResolutionKind.BundleContent,
                LayoutFingerprint: fingerprint,
                DiagnosticNote: string.IsNullOrEmpty(renderDiagnostic) ? null : renderDiagnostic);
        }

        // Attachment-only rows have iOS text = bare U+FFFC but no blob. Return the
        // placeholder string itself so downstream consumers have something to branch on.
        if (isAttachmentPlaceholderOnly)
        {
            return new ContentResolutionResult(
                Content: iosText,
                Kind: ResolutionKind.PlaceholderOnly,
                LayoutFingerprint: fingerprint,
                DiagnosticNote: null);
        }

        // Reached for null or whitespace text with no blob and no bundle, and also for
        // U+0001-prefixed text without a blob.
        return new ContentResolutionResult(
            Content: iosText,
            Kind: ResolutionKind.Empty,
            LayoutFingerprint: fingerprint,
            DiagnosticNote: null);
    }

    /// <summary>
    /// Wraps <see cref="IBalloonImageRenderer.Classify"/> so both balloon call sites
    /// in <see cref="Resolve"/> share the no-renderer / null-payload / non-claim branching.
    /// </summary>
    /// <returns>
    /// <c>(true, null)</c> when the renderer was wired and claimed the (bundle,
    /// payload) tuple. <c>(false, null)</c> when no renderer was wired, no bundle id
    /// was passed, the payload was null / empty, or the renderer declined without
    /// a diagnostic tag. <c>(false, tag)</c> when the renderer declined and its
    /// diagnostic produced a tag.
    /// </returns>
    private (bool Rendered, string? Diagnostic) BalloonRenders(
        string balloonBundleId,
        byte[]? payloadData)
    {
        if (_balloonImageRenderer is null)
        {
            return (false, null);
        }

        // A guard against empty IDs even though both callers have already checked
        // hasBalloonBundle.
        if (string.IsNullOrEmpty(balloonBundleId))
        {
            return (false, null);
        }

        if (payloadData is null || payloadData.Length == 0)
        {
            return (false, null);
        }

        BalloonRenderDiagnostic diagnostic = default;
        // The renderer fills the diagnostic through out; it is read only when the payload is
        // declined.
        if (_balloonImageRenderer.Classify(balloonBundleId, payloadData, out diagnostic))
        {
            return (true, null);
        }

        var diagnosticTag = diagnostic.ToTagString(balloonBundleId);
        return (
            false,
            string.IsNullOrEmpty(diagnosticTag) ? null : diagnosticTag);
    }

    private static string? ComputeLayoutFingerprint(byte[]? attributedBody)
    {
        if (attributedBody is not { Length: > 0 })
        {
            return null;
        }

        // Blobs shorter than 16 bytes are fingerprinted whole, e.g. 4 bytes give 8 hex characters.
        var prefixLength = System.Math.Min(FingerprintPrefixBytes, attributedBody.Length);
        return System.Convert.ToHexString(attributedBody.AsSpan(0, prefixLength));
    }

    /// <summary>
    /// True when <paramref name="text"/> contains at least one
    /// <see cref="AttachmentPlaceholderChar"/> and every other char is whitespace.
    /// Bare <c>null</c>/<c>empty</c> returns false — those are the
    /// <see cref="ResolutionKind.Empty"/> bucket.
    /// </summary>
    private static bool IsAttachmentPlaceholderOnly(string? text)
    {
        // A null or empty string returns false here and is handled as missing text instead.
        if (string.IsNullOrEmpty(text))
        {
            return false;
        }

        var hasPlaceholder = false;

        for (var i = 0; i < text.Length; i++)
        {
            var character = text[i];

            if (character == AttachmentPlaceholderChar)
            {
                hasPlaceholder = true;
            }
            else if (!char.IsWhiteSpace(character))
            {
                return false;
            }
        }

        return hasPlaceholder;
    }

    /// <summary>
    /// Strips leading consecutive U+FFFC attachment placeholders and the
    /// whitespace that typically trails them, leaving the actual caption.
    /// </summary>
    /// <remarks>
    /// Called only on the decoded-blob path, where the raw decoded text can carry
    /// a U+FFFC prefix ahead of the caption.
    /// </remarks>
    private static string? StripLeadingAttachmentPlaceholders(string? text)
    {
        if (string.IsNullOrEmpty(text))
        {
            return text;
        }

        var index = 0;

        while (index < text.Length
               && (text[index] == AttachmentPlaceholderChar || char.IsWhiteSpace(text[index])))
        {
            index++;
        }

        // Text without any leading placeholder or whitespace is returned unchanged;
        // otherwise the remainder is returned with trailing whitespace trimmed.
        return index > 0 ? text[index..].TrimEnd() : text;
    }
}
