using System;
using System.Buffers;
using WeltaVio.Core.BalloonPlugins.DigitalTouch;
using WeltaVio.Core.BalloonPlugins.Protobuf;

namespace WeltaVio.Core.BalloonPlugins.Rendering;

/// <summary>
/// Single stateless entry point the rest of the redaction flow calls. One
/// renderer reused by both the always-active balloon try icon and every derived export image:
/// the same rule set and coordinate transform produce visually identical output for the latest
/// state at every entry point, so there is no per-screen drift.
///
/// Lives in the serializer-agnostic Core layer. It owns no resource handles or
/// disk paths; every method takes raw payload bytes and returns PNG bytes or a
/// <see cref="BalloonRenderDiagnostic"/>. The pipeline pre-step owns the database,
/// content-addressed asset cache, and payload wiring.
/// </summary>
public interface IBalloonImageRenderer
{
    /// <summary>
    /// Renders a decoded Digital Touch or GamePigeon balloon payload as a
    /// 300x300 PNG of the supported vector variants. Deterministic:
    /// byte-identical for a given input, with no timestamp embedded in the PNG.
    /// Never throws into a rendering-pipeline caller — every failure mode returns
    /// a structured <see cref="BalloonRenderDiagnostic"/> with stable structured evidence.
    /// </summary>
    /// <param name="balloonBundleId">
    /// <c>balloonBundleID</c> — router input selecting the Digital Touch or
    /// GamePigeon (v1 or v2) message schema shape.
    /// </param>
    /// <param name="payload">Raw <c>payloadData</c> bytes.</param>
    /// <returns>PNG bytes on success; <c>null</c> when the bundle is unsupported or decodes to nothing renderable.</returns>
    byte[] Render(string balloonBundleId, ReadOnlySpan<byte> payload);

    /// <summary>
    /// Reports whether <see cref="Render"/> would produce PNG bytes for this
    /// bundle and payload — without allocating the encoded PNG stream. Same predicate as <c>Render(...) != null</c>.
    /// </summary>
    bool IsRenderable(string balloonBundleId, ReadOnlySpan<byte> payload);

    /// <summary>
    /// Exact render-decision outcome for one payload, with a structured
    /// <see cref="BalloonRenderDiagnostic"/> returned through <paramref name="diagnostic"/>.
    /// </summary>
    bool Classify(string balloonBundleId, ReadOnlySpan<byte> payload, out BalloonRenderDiagnostic diagnostic);
}
