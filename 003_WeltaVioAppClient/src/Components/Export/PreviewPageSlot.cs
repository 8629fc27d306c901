using System;
using System.Collections.Generic;
using WeltaVio.App.Client.Services.Export;

namespace WeltaVio.App.Client.Components.Export;

/// <summary>
/// One page of the export preview.
///
/// <para>
/// A slot starts unclaimed, is marked loading while its image is fetched, and ends
/// either loaded (its image held as a PNG data URL) or failed. An empty image is
/// recorded through <see cref="Fail"/> rather than left blank, so a page that asked
/// for its bytes always ends as loaded or as failed.
/// </para>
/// </summary>
internal sealed class PreviewPageSlot
{
    /// <summary>The page image is always PNG.</summary>
    private const string PngMediaType = "image/png";

    /// <summary>
    /// A page number below 1 is rejected here, so PageIndex is never negative; page 1 maps to index
    /// 0.
    /// </summary>
    internal PreviewPageSlot(int pageNumber)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(pageNumber, 1);
        PageNumber = pageNumber;
    }

    /// <summary>1-based, as shown.</summary>
    internal int PageNumber { get; }

    /// <summary>0-based index of the page.</summary>
    internal int PageIndex => PageNumber - 1;

    /// <summary>
    /// The page image as a <c>data:image/png;base64,…</c> URL.
    /// <c>null</c> until this slot has completed.
    /// </summary>
    internal string? Data { get; private set; }

    /// <summary>Link hotspots placed over the page image.</summary>
    internal IReadOnlyList<PreviewLinkHotspot> Hotspots { get; private set; } = Array.Empty<PreviewLinkHotspot>();

    internal PreviewPageState State { get; private set; }

    /// <summary><c>true</c> once this slot has left the unclaimed state.</summary>
    internal bool IsClaimed => State is not PreviewPageState.Unclaimed;

    internal void SetHotspots(IReadOnlyList<PreviewLinkHotspot>? hotspots)
        => Hotspots = hotspots ?? Array.Empty<PreviewLinkHotspot>();

    /// <summary>
    /// Clears the previous image and hotspots so a reload never shows the old page while the new
    /// bytes are in flight.
    /// </summary>
    internal void MarkLoading()
    {
        State = PreviewPageState.Loading;
        Data = null;
        Hotspots = Array.Empty<PreviewLinkHotspot>();
    }

    /// <summary>
    /// A null array throws rather than failing the slot; only a zero-length array is turned into a
    /// failed page.
    /// </summary>
    internal void Complete(byte[]? bytes)
    {
        ArgumentNullException.ThrowIfNull(bytes);

        if (bytes.Length == 0)
        {
            // An empty image counts as a failed page, not a blank one.
            Fail();
            return;
        }

        // For example, the four bytes 1, 2, 3, 4 become "data:image/png;base64,AQIDBA==".
        Data = "data:" + PngMediaType + ";base64," + Convert.ToBase64String(bytes);
        State = PreviewPageState.Loaded;
    }

    /// <summary>
    /// Hotspots are left as they were; only the image and the state are reset.
    /// </summary>
    internal void Fail()
    {
        Data = null;
        State = PreviewPageState.Failed;
    }
}
