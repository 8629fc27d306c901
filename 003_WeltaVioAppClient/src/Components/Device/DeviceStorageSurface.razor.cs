/*
 * Renders a device's storage figures inside a native details disclosure. The summary always shows
 * the title and whether storage was optimized, while the six figures and two savings lines are
 * only built while the disclosure is open. The browser owns the details element's open state, and
 * the toggle event flips _open so that the render follows it. Every byte value goes through one
 * formatter, and the saved-on-disk figure is derived from the declared and actual sizes. Device
 * must be non-null whenever a render runs, since the summary reads it unconditionally.
 */
using System;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using WeltaVio.App.Client.Services;
using WeltaVio.Devices.Contracts.Models.Dtos;

namespace WeltaVio.App.Client.Components.Device
{
    /// <summary>
    /// The device card's resting-footprint / high-water-mark storage surface,
    /// collapsed behind a disclosure so the card stays compact until the user
    /// wants the numbers.
    /// </summary>
    /// <remarks>
    /// Alongside the resting footprint, peak and extraction DB size, the
    /// surface shows the declared (unoptimized) size, the actual size on disk
    /// and the difference between them, plus what the mid-backup cleanup and
    /// the sweep each saved.
    /// </remarks>
    public class DeviceStorageSurface : ComponentBase
    {
        /// <summary>The device model the surface renders.</summary>
        [Parameter, EditorRequired] public DeviceInfo? Device { get; set; }

        /// <summary>Whether the surface is expanded; collapsed by default.</summary>
        private bool _open;

        protected override void BuildRenderTree(RenderTreeBuilder builder)
        {
            builder.OpenElement(0, "details");
            builder.AddAttribute(1, "class", "device-storage-surface device-disclosure");
            builder.AddAttribute(2, "data-testid", "device-storage-surface");
            builder.AddAttribute(3, "data-zoom-target", "device-storage-surface");
            // The toggle event fires on both opening and closing, and this component never sets
            // the open attribute itself. Because _open starts false, matching the closed element,
            // each event keeps the two in step.
            builder.AddAttribute(4, "ontoggle", EventCallback.Factory.Create<EventArgs>(this, OnToggled));

            builder.OpenElement(5, "summary");
            builder.AddAttribute(6, "class", "device-storage-head device-disclosure-summary");
            builder.OpenElement(7, "span");
            builder.AddAttribute(8, "class", "device-storage-title");
            builder.AddAttribute(9, "data-zoom-target", "device-storage-headline");
            builder.AddContent(10, "Storage footprint");
            builder.CloseElement();
            // The line-break-and-indent text nodes keep the same spacing between the spans that
            // hand-written markup would have.
            builder.AddMarkupContent(11, "\r\n        ");
            builder.OpenElement(12, "span");
            builder.AddAttribute(13, "class", "device-storage-optimized");
            // Read even when collapsed, so the optimization badge is visible without expanding.
            builder.AddContent(14, Device!.WasStorageOptimized ? "Optimized" : "Not optimized");
            builder.CloseElement();
            builder.CloseElement();

            // While collapsed, no figure markup exists at all, so the data-figure hooks only
            // appear in the DOM after the user opens the disclosure.
            if (_open)
            {
                builder.OpenElement(15, "dl");
                builder.AddAttribute(16, "class", "device-storage-figures");
                builder.AddAttribute(17, "data-zoom-target", "device-storage-figures");

                builder.OpenElement(18, "div");
                builder.AddAttribute(19, "class", "device-storage-figure");
                // Each figure is a div wrapping a static dt and a dd. The dd's data-figure value
                // names the figure for lookup, and its content is the formatted size.
                builder.AddMarkupContent(20, "<dt>Resting footprint</dt>\r\n            ");
                builder.OpenElement(21, "dd");
                builder.AddAttribute(22, "data-figure", "resting-footprint");
                builder.AddContent(23, Bytes(Device.RestingFootprintBytes));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(24, "\r\n        ");

                builder.OpenElement(25, "div");
                builder.AddAttribute(26, "class", "device-storage-figure");
                builder.AddMarkupContent(27, "<dt>Peak (high-water mark)</dt>\r\n            ");
                builder.OpenElement(28, "dd");
                builder.AddAttribute(29, "data-figure", "high-water-mark");
                builder.AddContent(30, Bytes(Device.HighWaterMarkBytes));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(31, "\r\n        ");

                builder.OpenElement(32, "div");
                builder.AddAttribute(33, "class", "device-storage-figure");
                builder.AddMarkupContent(34, "<dt>Extraction DB</dt>\r\n            ");
                builder.OpenElement(35, "dd");
                builder.AddAttribute(36, "data-figure", "extraction-db");
                builder.AddContent(37, Bytes(Device.ExtractionDbSizeBytes));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(38, "\r\n        ");

                builder.OpenElement(39, "div");
                builder.AddAttribute(40, "class", "device-storage-figure");
                builder.AddMarkupContent(41, "<dt>Declared (unoptimized)</dt>\r\n            ");
                builder.OpenElement(42, "dd");
                builder.AddAttribute(43, "data-figure", "unoptimized");
                builder.AddContent(44, Bytes(Device.UnoptimizedSizeBytes));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(45, "\r\n        ");

                builder.OpenElement(46, "div");
                builder.AddAttribute(47, "class", "device-storage-figure");
                builder.AddMarkupContent(48, "<dt>Actual on disk</dt>\r\n            ");
                builder.OpenElement(49, "dd");
                builder.AddAttribute(50, "data-figure", "actual");
                builder.AddContent(51, Bytes(Device.ActualSizeBytes));
                builder.CloseElement();
                builder.CloseElement();
                builder.AddMarkupContent(52, "\r\n        ");

                builder.OpenElement(53, "div");
                builder.AddAttribute(54, "class", "device-storage-figure");
                builder.AddMarkupContent(55, "<dt>Saved on disk</dt>\r\n            ");
                builder.OpenElement(56, "dd");
                builder.AddAttribute(57, "data-figure", "saved");
                // Unlike its neighbours, this figure is computed here rather than read from the
                // device. A declared size of 1,000,000 bytes and an actual size of 400,000 bytes
                // give 600,000 saved. If the actual size exceeds the declared one, say 700,000
                // against 500,000, the -200,000 difference is floored to 0.
                builder.AddContent(58, Bytes(SavedOnDisk));
                builder.CloseElement();
                builder.CloseElement();

                builder.CloseElement();
                builder.AddMarkupContent(59, "\r\n    ");

                builder.OpenElement(60, "div");
                builder.AddAttribute(61, "class", "device-storage-savings");

                builder.OpenElement(62, "span");
                builder.AddAttribute(63, "class", "device-storage-savings-item");
                builder.AddAttribute(64, "data-savings", "mid-backup");
                // Each savings item reads as "Mid-backup: ", then the formatted byte count, then a
                // file count such as " (12 files)" taken from MidBackupFilesStubbed.
                builder.AddMarkupContent(65, "\r\n            Mid-backup: ");
                builder.AddContent(66, Bytes(Device.MidBackupBytesSaved));
                builder.AddContent(67, " (");
                builder.AddContent(68, Device.MidBackupFilesStubbed);
                builder.AddMarkupContent(69, " files)\r\n        ");
                builder.CloseElement();
                builder.AddMarkupContent(70, "\r\n        ");

                builder.OpenElement(71, "span");
                builder.AddAttribute(72, "class", "device-storage-savings-item");
                builder.AddAttribute(73, "data-savings", "sweep");
                builder.AddMarkupContent(74, "\r\n            Sweep: ");
                // The sweep line has the same shape, using the sweep's saved bytes and its
                // stubbed-file count.
                builder.AddContent(75, Bytes(Device.SweepBytesSaved));
                builder.AddContent(76, " (");
                builder.AddContent(77, Device.SweepFilesStubbed);
                builder.AddMarkupContent(78, " files)\r\n        ");
                builder.CloseElement();

                builder.CloseElement();
            }

            builder.CloseElement();
        }

        /// <summary>The disclosure's toggle handler.</summary>
        private void OnToggled() => _open = !_open;

        /// <summary>
        /// What the current backup's files add up to, declared in the
        /// Manifest, minus what they actually occupy on disk, floored at zero.
        /// </summary>
        private long SavedOnDisk => Math.Max(0, Device!.UnoptimizedSizeBytes - Device!.ActualSizeBytes);

        /// <summary>
        /// Routing every figure through ByteSizeFormatter keeps one unit style across the surface.
        /// Any change to its output changes every figure here at once.
        /// </summary>
        private static string Bytes(long value) => ByteSizeFormatter.Format(value);
    }
}
