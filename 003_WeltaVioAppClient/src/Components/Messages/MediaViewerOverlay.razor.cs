/*
 * Shows a modal that holds one attachment at a time, drawn as an image or as a video with its own
 * transport bar, plus a position pill and previous/next buttons when there are several.
 * OnParametersSet turns the open id into an index. StepPrev, StepNext and the arrow keys move that
 * index and clear the per-video fields, so each item starts from zero. Video state flows one way
 * in: getState is read on metadata and time-update events. Commands flow out through SafeInvoke,
 * which swallows script and disconnect failures. Keyboard input is handled on the overlay element,
 * which is focused after the first render that draws something.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using WeltaVio.App.Client.Services;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.App.Client.Components.Messages;

/// <summary>
/// Full-screen viewer over a message's attachments. The parent owns the list and the open id, and
/// the viewer asks the parent to close through OnClose. Playback state mirrors the video element
/// through the weltavioMediaViewer script functions.
/// </summary>
public class MediaViewerOverlay : ComponentBase, IAsyncDisposable
{
    /// <summary>
    /// Used only through SafeInvoke and GetStateAsync, so every script call lands in the same error
    /// handling.
    /// </summary>
    [Inject]
    private IJSRuntime JS { get; set; } = null!;

    /// <summary>
    /// Supplies the src for the image, the video and the open-in-default-player links, all built
    /// from the current attachment id.
    /// </summary>
    [Inject]
    private WebServiceClient ServiceClient { get; set; } = null!;

    /// <summary>
    /// Defaults to an empty array so Count and indexing are defined before the parent assigns a
    /// list; an empty list makes Current null and the overlay renders nothing.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public IReadOnlyList<AttachmentInfo> Attachments { get; set; } = System.Array.Empty<AttachmentInfo>();

    /// <summary>
    /// Compared ordinally against _openedId in OnParametersSet; an id that is not in the list opens
    /// the first attachment instead.
    /// </summary>
    [Parameter]
    [EditorRequired]
    public string OpenAttachmentId { get; set; } = string.Empty;

    /// <summary>
    /// Invoked by the close buttons and by Escape outside fullscreen; the overlay only asks, and
    /// whether it disappears depends on the parent.
    /// </summary>
    [Parameter]
    public EventCallback OnClose { get; set; }

    /// <summary>
    /// Zero-based position in Attachments; it may point past the end if the list shrinks, which
    /// Current guards against by returning null.
    /// </summary>
    private int _index;
    /// <summary>
    /// Copy of Attachments.Count taken in each OnParametersSet; Current, HasNext and IndexOf all
    /// read this copy rather than the list.
    /// </summary>
    private int _count;
    /// <summary>
    /// Filled by the element reference capture on the video element; while an image is shown it
    /// holds whatever was last captured, and script calls made then fail quietly.
    /// </summary>
    private ElementReference _videoRef;
    private ElementReference _overlayRef;
    private double _currentTime;
    private double _duration;
    /// <summary>
    /// Starts at full volume until OnMetadataAsync reads the element's real value.
    /// </summary>
    private double _volume = 1.0;
    private bool _muted;
    private bool _playing;
    private bool _fullscreen;
    /// <summary>
    /// Read when the tree is built to set the prevent-default flag on the overlay's keydown;
    /// OnKeyDownAsync sets it for the keys it consumes and clears it for all others.
    /// </summary>
    private bool _preventKey;
    /// <summary>
    /// Set once per component instance, so the pause, focus and play sequence in OnAfterRenderAsync
    /// does not repeat on later renders.
    /// </summary>
    private bool _autoFocused;
    /// <summary>
    /// Starts null, so the first OnParametersSet always differs from it and resolves an index.
    /// </summary>
    private string? _openedId;
    /// <summary>
    /// Null while playback is fine; set by OnVideoError and cleared by ResetVideoState whenever the
    /// shown attachment changes.
    /// </summary>
    private VideoErrorKind? _videoError;

    /// <summary>
    /// Used only as the href of the install button in the HEVC error panel, which opens it in a new
    /// target.
    /// </summary>
    private const string HevcStoreUrl = "ms-windows-store://pdp/?ProductId=9n4wgh0z6vhq";

    private enum VideoErrorKind
    {
        Generic = 0,
        Hevc = 1
    }

    /// <summary>
    /// Shape of the value returned by the getState script function. GetStateAsync also builds one
    /// from the current fields when that call fails.
    /// </summary>
    private readonly record struct MediaState(double CurrentTime, double Duration, bool Paused, double Volume, bool Muted, bool Ended);

    /// <summary>
    /// Bounds-checks both ends, so an out-of-range _index or an empty list yields null instead of
    /// throwing.
    /// </summary>
    private AttachmentInfo? Current => _count > 0 && _index >= 0 && _index < _count ? Attachments[_index] : null;
    private bool HasPrevious => _index > 0;
    /// <summary>
    /// With _count 1 this is 0 &lt; 0, false, and with _count 0 it is 0 &lt; -1, also false, so
    /// Next is never enabled for a single item.
    /// </summary>
    private bool HasNext => _index < _count - 1;

    /// <summary>
    /// Invariant culture keeps a dot as the decimal separator, which the range input needs. An
    /// unknown duration gives "0", so the slider has no span.
    /// </summary>
    private string SeekMax => (_duration > 0 ? _duration : 0).ToString("0.###", CultureInfo.InvariantCulture);

    private string SeekFillStyle
    {
        get
        {
            // Example: 30 s into a 120 s video gives 25, written as "25%". A time reported past
            // the duration is clamped to 100.
            var pct = _duration > 0 ? System.Math.Clamp(_currentTime / _duration * 100.0, 0.0, 100.0) : 0.0;
            var inv = pct.ToString("0.##", CultureInfo.InvariantCulture);
            return $"--seek-fill: {inv}%;";
        }
    }

    /// <summary>
    /// Sequence numbers are fixed literals so Blazor's diff can match each element across renders.
    /// New elements need their own unused numbers rather than reused ones. When there is no current
    /// attachment nothing at all is emitted, including the element references.
    /// </summary>
    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        var current = Current;
        if (current is null)
        {
            return;
        }

        builder.OpenElement(0, "div");
        builder.AddAttribute(1, "class", "media-viewer-overlay" + (_fullscreen ? " media-viewer-overlay--fullscreen" : ""));
        builder.AddAttribute(2, "data-testid", "media-viewer-overlay");
        builder.AddAttribute(3, "data-zoom-target", "media-viewer");
        builder.AddAttribute(4, "role", "dialog");
        builder.AddAttribute(5, "aria-modal", "true");
        builder.AddAttribute(6, "aria-label", "Media viewer");
        // tabindex 0 makes the div focusable, which is what lets OnAfterRenderAsync focus it and
        // the keydown handler receive keys.
        builder.AddAttribute(7, "tabindex", "0");
        builder.AddAttribute(8, "onkeydown", EventCallback.Factory.Create<KeyboardEventArgs>(this, OnKeyDownAsync));
        // This flag is emitted as part of the rendered tree, so the value in force is whatever
        // _preventKey held at the last render.
        builder.AddEventPreventDefaultAttribute(9, "onkeydown", _preventKey);
        // The reference becomes valid only after this render is applied, which is why focusing
        // happens in OnAfterRenderAsync.
        builder.AddElementReferenceCapture(10, value => _overlayRef = value);

        if (_fullscreen)
        {
            builder.OpenElement(11, "button");
            builder.AddAttribute(12, "type", "button");
            builder.AddAttribute(13, "class", "media-viewer-back");
            builder.AddAttribute(14, "aria-label", "Exit full screen");
            builder.AddAttribute(15, "data-testid", "media-viewer-back");
            builder.AddAttribute(16, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ExitFullscreen));
            builder.AddMarkupContent(17, "\r\n                &#8592;\r\n            ");
            builder.CloseElement();
        }

        builder.OpenElement(18, "button");
        builder.AddAttribute(19, "type", "button");
        builder.AddAttribute(20, "class", "media-viewer-close");
        builder.AddAttribute(21, "aria-label", "Close");
        builder.AddAttribute(22, "data-testid", "media-viewer-close");
        builder.AddAttribute(23, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddMarkupContent(24, "\r\n            &times;\r\n        ");
        builder.CloseElement();

        // The pill and the navigation buttons appear only with two or more attachments.
        if (_count > 1)
        {
            builder.OpenElement(25, "div");
            builder.AddAttribute(26, "class", "media-viewer-position-pill");
            builder.AddAttribute(27, "data-testid", "media-viewer-position-pill");
            // One-based for display: _index 2 in a list of 5 shows "3 / 5".
            builder.AddContent(28, _index + 1);
            builder.AddContent(29, " / ");
            builder.AddContent(30, _count);
            builder.CloseElement();

            builder.OpenElement(31, "button");
            builder.AddAttribute(32, "type", "button");
            builder.AddAttribute(33, "class", "media-viewer-prev" + (HasPrevious ? "" : " media-viewer-nav--disabled"));
            builder.AddAttribute(34, "aria-label", "Previous");
            builder.AddAttribute(35, "data-testid", "media-viewer-prev");
            // Disabled at the ends in addition to the extra class, and StepPrev checks HasPrevious
            // again.
            builder.AddAttribute(36, "disabled", !HasPrevious);
            builder.AddAttribute(37, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StepPrev));
            builder.AddMarkupContent(38, "\r\n                &#8249;\r\n            ");
            builder.CloseElement();
            builder.AddMarkupContent(39, "\r\n            ");

            builder.OpenElement(40, "button");
            builder.AddAttribute(41, "type", "button");
            builder.AddAttribute(42, "class", "media-viewer-next" + (HasNext ? "" : " media-viewer-nav--disabled"));
            builder.AddAttribute(43, "aria-label", "Next");
            builder.AddAttribute(44, "data-testid", "media-viewer-next");
            builder.AddAttribute(45, "disabled", !HasNext);
            builder.AddAttribute(46, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, StepNext));
            builder.AddMarkupContent(47, "\r\n                &#8250;\r\n            ");
            builder.CloseElement();
        }

        builder.OpenElement(48, "div");
        builder.AddAttribute(49, "class", "media-viewer-stage");
        if (IsVideo(current))
        {
            builder.OpenElement(50, "video");
            builder.AddAttribute(51, "class", "media-viewer-video");
            builder.AddAttribute(52, "controls");
            builder.AddAttribute(53, "autoplay");
            builder.AddAttribute(54, "preload", "auto");
            // Live photos that auto-replay loop natively; OnVideoEnded leaves _playing set for
            // live photos.
            builder.AddAttribute(55, "loop", IsAutoReplay(current));
            builder.AddAttribute(56, "src", ServiceClient.BuildAttachmentUrl(current.AttachmentId));
            builder.AddAttribute(57, "onplay", EventCallback.Factory.Create<EventArgs>(this, () => SetPlaying(true)));
            builder.AddAttribute(58, "onpause", EventCallback.Factory.Create<EventArgs>(this, () => SetPlaying(false)));
            builder.AddAttribute(59, "onended", EventCallback.Factory.Create<EventArgs>(this, OnVideoEnded));
            builder.AddAttribute(60, "ontimeupdate", EventCallback.Factory.Create<EventArgs>(this, OnTimeUpdateAsync));
            builder.AddAttribute(61, "onloadedmetadata", EventCallback.Factory.Create<EventArgs>(this, OnMetadataAsync));
            builder.AddAttribute(62, "onerror", EventCallback.Factory.Create<Microsoft.AspNetCore.Components.Web.ErrorEventArgs>(this, OnVideoError));
            // Keying on the attachment id makes Blazor replace the video element when stepping, so
            // the old element's position and buffer do not carry over to the next item.
            builder.SetKey(current.AttachmentId);
            builder.AddElementReferenceCapture(63, value => _videoRef = value);
            builder.CloseElement();

            // The error panel is drawn over the stage only while _videoError is set; its kind
            // picks between the HEVC panel and the generic panel.
            if (_videoError is { } errorKind)
            {
                builder.OpenElement(64, "div");
                builder.AddAttribute(65, "class", "media-viewer-error");
                builder.AddAttribute(66, "data-testid", "media-viewer-error");
                if (errorKind == VideoErrorKind.Hevc)
                {
                    builder.AddMarkupContent(67, "<h3 class=\"media-viewer-error-heading\">This video needs a free extension to play</h3>\r\n                            ");
                    builder.AddMarkupContent(68, "<p class=\"media-viewer-error-body\">Install the free HEVC Video Extensions to play this and all future HEVC videos.</p>\r\n                            ");
                    builder.OpenElement(69, "div");
                    builder.AddAttribute(70, "class", "media-viewer-error-actions");

                    builder.OpenElement(71, "a");
                    builder.AddAttribute(72, "class", "btn btn-primary media-viewer-error-btn");
                    builder.AddAttribute(73, "data-testid", "media-viewer-install-extension");
                    builder.AddAttribute(74, "href", HevcStoreUrl);
                    builder.AddAttribute(75, "target", "_blank");
                    builder.AddAttribute(76, "rel", "noopener noreferrer");
                    builder.AddContent(77, "Install Free Extension");
                    builder.CloseElement();
                    builder.AddMarkupContent(78, "\r\n                                ");

                    builder.OpenElement(79, "a");
                    builder.AddAttribute(80, "class", "btn btn-secondary media-viewer-error-btn");
                    builder.AddAttribute(81, "data-testid", "media-viewer-open-default");
                    builder.AddAttribute(82, "href", ServiceClient.BuildAttachmentUrl(current.AttachmentId));
                    builder.AddAttribute(83, "target", "_blank");
                    builder.AddAttribute(84, "rel", "noopener noreferrer");
                    builder.AddContent(85, "Open in Default Player");
                    builder.CloseElement();
                    builder.AddMarkupContent(86, "\r\n                                ");

                    builder.OpenElement(87, "button");
                    builder.AddAttribute(88, "type", "button");
                    builder.AddAttribute(89, "class", "btn btn-secondary media-viewer-error-btn");
                    builder.AddAttribute(90, "data-testid", "media-viewer-error-close");
                    builder.AddAttribute(91, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                    builder.AddContent(92, "Close");
                    builder.CloseElement();

                    builder.CloseElement();
                }
                else
                {
                    builder.AddMarkupContent(93, "<p class=\"media-viewer-error-body\">Unable to play this video. The format may not be supported on this system.</p>\r\n                            ");
                    builder.OpenElement(94, "div");
                    builder.AddAttribute(95, "class", "media-viewer-error-actions");

                    builder.OpenElement(96, "a");
                    builder.AddAttribute(97, "class", "btn btn-secondary media-viewer-error-btn");
                    builder.AddAttribute(98, "data-testid", "media-viewer-open-default");
                    builder.AddAttribute(99, "href", ServiceClient.BuildAttachmentUrl(current.AttachmentId));
                    builder.AddAttribute(100, "target", "_blank");
                    builder.AddAttribute(101, "rel", "noopener noreferrer");
                    builder.AddContent(102, "Open in Default Player");
                    builder.CloseElement();
                    builder.AddMarkupContent(103, "\r\n                                ");

                    builder.OpenElement(104, "button");
                    builder.AddAttribute(105, "type", "button");
                    builder.AddAttribute(106, "class", "btn btn-secondary media-viewer-error-btn");
                    builder.AddAttribute(107, "data-testid", "media-viewer-error-close");
                    builder.AddAttribute(108, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
                    builder.AddContent(109, "Close");
                    builder.CloseElement();

                    builder.CloseElement();
                }

                builder.CloseElement();
            }
        }
        else
        {
            builder.OpenElement(110, "img");
            builder.AddAttribute(111, "class", "media-viewer-image");
            builder.AddAttribute(112, "src", ServiceClient.BuildAttachmentUrl(current.AttachmentId));
            builder.AddAttribute(113, "alt", current.FileName ?? string.Empty);
            builder.CloseElement();
        }

        // Closes the stage div that holds either the video (with any error panel) or the image.
        builder.CloseElement();

        // The custom transport bar is added beside the element's native controls and only for
        // videos.
        if (IsVideo(current))
        {
            builder.OpenElement(114, "div");
            builder.AddAttribute(115, "class", "media-viewer-transport");
            builder.AddAttribute(116, "data-testid", "media-viewer-transport");

            builder.OpenElement(117, "button");
            builder.AddAttribute(118, "type", "button");
            builder.AddAttribute(119, "class", "media-viewer-transport-btn media-viewer-playpause");
            // Label and glyph follow _playing, which the onplay and onpause events and
            // TogglePlayAsync keep in step with the element.
            builder.AddAttribute(120, "aria-label", _playing ? "Pause" : "Play");
            builder.AddAttribute(121, "data-testid", "media-viewer-playpause");
            builder.AddAttribute(122, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, TogglePlayAsync));
            builder.AddContent(123, _playing ? "❚❚" : "▶");
            builder.CloseElement();
            builder.AddMarkupContent(124, "\r\n\r\n                ");

            builder.OpenElement(125, "input");
            builder.AddAttribute(126, "type", "range");
            builder.AddAttribute(127, "class", "media-viewer-seek");
            builder.AddAttribute(128, "data-testid", "media-viewer-seek");
            builder.AddAttribute(129, "min", "0");
            builder.AddAttribute(130, "max", SeekMax);
            builder.AddAttribute(131, "step", "0.1");
            builder.AddAttribute(132, "value", _currentTime.ToString("0.###", CultureInfo.InvariantCulture));
            builder.AddAttribute(133, "style", SeekFillStyle);
            builder.AddAttribute(134, "aria-label", "Seek");
            // onchange fires when the user releases the thumb rather than on every movement, so
            // seeking happens once per drag.
            builder.AddAttribute(135, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnSeekChangedAsync));
            builder.CloseElement();
            builder.AddMarkupContent(136, "\r\n\r\n                ");

            builder.OpenElement(137, "span");
            builder.AddAttribute(138, "class", "media-viewer-time");
            builder.AddAttribute(139, "data-testid", "media-viewer-time");
            builder.AddContent(140, FormatTime(_currentTime));
            builder.AddContent(141, " / ");
            builder.AddContent(142, FormatTime(_duration));
            builder.CloseElement();
            builder.AddMarkupContent(143, "\r\n\r\n                ");

            builder.OpenElement(144, "button");
            builder.AddAttribute(145, "type", "button");
            builder.AddAttribute(146, "class", "media-viewer-transport-btn media-viewer-mute");
            builder.AddAttribute(147, "aria-label", _muted ? "Unmute" : "Mute");
            builder.AddAttribute(148, "data-testid", "media-viewer-mute");
            builder.AddAttribute(149, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, ToggleMuteAsync));
            // Shows the muted glyph also when the volume reaches zero without the mute flag being
            // set.
            builder.AddContent(150, _muted || _volume <= 0 ? "🔇" : "🔊");
            builder.CloseElement();
            builder.AddMarkupContent(151, "\r\n\r\n                ");

            builder.OpenElement(152, "input");
            builder.AddAttribute(153, "type", "range");
            builder.AddAttribute(154, "class", "media-viewer-volume");
            builder.AddAttribute(155, "data-testid", "media-viewer-volume");
            builder.AddAttribute(156, "min", "0");
            builder.AddAttribute(157, "max", "1");
            builder.AddAttribute(158, "step", "0.05");
            builder.AddAttribute(159, "value", _volume.ToString("0.###", CultureInfo.InvariantCulture));
            builder.AddAttribute(160, "aria-label", "Volume");
            // As with seeking, the volume is applied when the slider is released.
            builder.AddAttribute(161, "onchange", EventCallback.Factory.Create<ChangeEventArgs>(this, OnVolumeChangedAsync));
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.OpenElement(162, "div");
        builder.AddAttribute(163, "class", "media-viewer-caption");
        builder.AddAttribute(164, "data-testid", "media-viewer-caption");
        builder.OpenElement(165, "span");
        builder.AddAttribute(166, "class", "media-viewer-filename");
        // The caption is rendered for images and videos alike; a null file name shows as empty
        // text.
        builder.AddContent(167, current.FileName ?? string.Empty);
        builder.CloseElement();
        builder.CloseElement();

        builder.CloseElement();
    }

    /// <summary>
    /// Runs whenever the parent re-renders. The count is refreshed each time, but the index is only
    /// recomputed when the open id changes, so a re-render with the same id keeps the position the
    /// user stepped to.
    /// </summary>
    protected override void OnParametersSet()
    {
        _count = Attachments.Count;
        if (!string.Equals(_openedId, OpenAttachmentId, System.StringComparison.Ordinal))
        {
            _openedId = OpenAttachmentId;
            var i = IndexOf(OpenAttachmentId);
            // An id absent from the list falls back to the first attachment instead of leaving
            // nothing shown.
            _index = i >= 0 ? i : 0;
            ResetVideoState();
        }
    }

    /// <summary>
    /// Waits for a render that actually drew an attachment, because before that _overlayRef and
    /// _videoRef are not captured. Pausing other media first and then focusing the overlay comes
    /// before starting this video, so keyboard shortcuts work straight away.
    /// </summary>
    protected override async Task OnAfterRenderAsync(bool firstRender)
    {
        if (!_autoFocused && Current is not null)
        {
            _autoFocused = true;
            await SafeInvoke("pauseThreadMedia", _overlayRef);
            await SafeInvoke("focus", _overlayRef);

            // Current is checked again after the awaits because parameters may have changed while
            // the script calls were pending.
            if (Current is not null && IsVideo(Current))
            {
                // An explicit play call on top of the autoplay attribute; any failure is ignored.
                await SafeInvoke("play", _videoRef);
            }
        }
    }

    /// <summary>
    /// Linear ordinal search over the cached count; returns -1 when no attachment matches,
    /// including when the list is empty.
    /// </summary>
    private int IndexOf(string attachmentId)
    {
        for (var i = 0; i < _count; i++)
        {
            if (string.Equals(Attachments[i].AttachmentId, attachmentId, System.StringComparison.Ordinal))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Does nothing at the first item, so a keyboard ArrowLeft on an image there changes nothing.
    /// </summary>
    private void StepPrev()
    {
        if (HasPrevious)
        {
            _index--;
            ResetVideoState();
        }
    }

    private void StepNext()
    {
        if (HasNext)
        {
            _index++;
            ResetVideoState();
        }
    }

    /// <summary>
    /// Clears only per-video fields; volume, mute and fullscreen are kept so they carry over to the
    /// next attachment.
    /// </summary>
    private void ResetVideoState()
    {
        _currentTime = 0;
        _duration = 0;
        _playing = false;
        _videoError = null;
    }

    private async Task CloseAsync() => await OnClose.InvokeAsync();

    private void SetPlaying(bool playing)
    {
        _playing = playing;
    }

    /// <summary>
    /// Leaves _playing untouched for live photos, so their transport still shows Pause after the
    /// clip ends.
    /// </summary>
    private void OnVideoEnded()
    {
        var current = Current;
        if (current is not null && !current.IsLivePhoto)
        {
            _playing = false;
        }
    }

    /// <summary>
    /// With no current attachment the MIME type is empty, which does not look HEVC and so gives the
    /// generic panel.
    /// </summary>
    private void OnVideoError()
    {
        var mime = Current?.MimeType ?? string.Empty;
        _videoError = LooksHevc(mime) ? VideoErrorKind.Hevc : VideoErrorKind.Generic;
        _playing = false;
    }

    /// <summary>
    /// Matches codec names anywhere in the string, and also any QuickTime type or exactly
    /// video/mp4, case-insensitively; for example "video/MP4" counts, while "video/webm" falls to
    /// the generic kind.
    /// </summary>
    private static bool LooksHevc(string mime)
        => mime.Contains("hevc", System.StringComparison.OrdinalIgnoreCase)
        || mime.Contains("h265", System.StringComparison.OrdinalIgnoreCase)
        || mime.Contains("quicktime", System.StringComparison.OrdinalIgnoreCase)
        || mime.Equals("video/mp4", System.StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Metadata is the first moment duration is known; volume and mute are read back too so the
    /// custom controls match the element.
    /// </summary>
    private async Task OnMetadataAsync()
    {
        var state = await GetStateAsync();
        _duration = state.Duration;
        _volume = state.Volume;
        _muted = state.Muted;
    }

    /// <summary>
    /// A reported duration of 0 does not overwrite a known one, so the time readout does not drop
    /// back to 0:00 between updates.
    /// </summary>
    private async Task OnTimeUpdateAsync()
    {
        var state = await GetStateAsync();
        _currentTime = state.CurrentTime;
        if (state.Duration > 0)
        {
            _duration = state.Duration;
        }
    }

    /// <summary>
    /// Takes the play state returned by the script; if the call fails, default(bool) sets _playing
    /// to false.
    /// </summary>
    private async Task TogglePlayAsync()
    {
        _playing = await SafeInvoke<bool>("togglePlay", _videoRef);
    }

    private async Task ToggleMuteAsync()
    {
        _muted = await SafeInvoke<bool>("toggleMute", _videoRef);
    }

    /// <summary>
    /// Parses with invariant culture to match how the value was written. The field is updated
    /// before the script call, so the slider holds the new spot until the next time update.
    /// </summary>
    private async Task OnSeekChangedAsync(ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var t))
        {
            _currentTime = t;
            await SafeInvoke("setCurrentTime", _videoRef, t);
        }
    }

    /// <summary>
    /// Stores the volume the script reports back, not the requested one. A failed call returns 0,
    /// which also marks the player as muted.
    /// </summary>
    private async Task OnVolumeChangedAsync(ChangeEventArgs e)
    {
        if (double.TryParse(e.Value?.ToString(), NumberStyles.Float, CultureInfo.InvariantCulture, out var v))
        {
            _volume = await SafeInvoke<double>("setVolume", _videoRef, v);
            _muted = _volume <= 0;
        }
    }

    /// <summary>
    /// Keys differ between videos and images: arrows seek within a video but step between
    /// attachments for images. Each handled key sets _preventKey, while unhandled keys and the
    /// unguarded Space/Enter/K case on images leave it false.
    /// </summary>
    private async Task OnKeyDownAsync(KeyboardEventArgs e)
    {
        var isVideo = Current is { } current && IsVideo(current);
        _preventKey = false;

        switch (e.Key)
        {
            // Covers both the legacy "Spacebar" name and the literal space character reported by
            // browsers.
            case "Spacebar" or "Enter" or " " or "K" or "k":
                if (isVideo)
                {
                    _preventKey = true;
                    await TogglePlayAsync();
                }

                break;

            case "ArrowLeft":
                _preventKey = true;
                if (isVideo)
                {
                    // Shift doubles the step: five seconds back normally, ten with Shift held.
                    await SafeInvoke("seekBy", _videoRef, e.ShiftKey ? -10.0 : -5.0);
                }
                else
                {
                    StepPrev();
                }

                break;

            case "ArrowRight":
                _preventKey = true;
                if (isVideo)
                {
                    await SafeInvoke("seekBy", _videoRef, e.ShiftKey ? 10.0 : 5.0);
                }
                else
                {
                    StepNext();
                }

                break;

            case "J" or "j" when isVideo:
                _preventKey = true;
                await SafeInvoke("seekBy", _videoRef, -10.0);
                break;

            case "L" or "l" when isVideo:
                _preventKey = true;
                await SafeInvoke("seekBy", _videoRef, 10.0);
                break;

            case "Home" when isVideo:
                _preventKey = true;
                await SafeInvoke("setCurrentTime", _videoRef, 0.0);
                break;

            // Requires a known duration, since seeking to 0 would behave like Home.
            case "End" when isVideo && _duration > 0:
                _preventKey = true;
                await SafeInvoke("setCurrentTime", _videoRef, _duration);
                break;

            case "ArrowUp" when isVideo:
                _preventKey = true;
                // Steps of 0.05 match the volume slider's step; the script's returned value is
                // stored, and 0 counts as muted.
                _volume = await SafeInvoke<double>("adjustVolume", _videoRef, 0.05);
                _muted = _volume <= 0;
                break;

            case "ArrowDown" when isVideo:
                _preventKey = true;
                _volume = await SafeInvoke<double>("adjustVolume", _videoRef, -0.05);
                _muted = _volume <= 0;
                break;

            case "M" or "m" when isVideo:
                _preventKey = true;
                _muted = await SafeInvoke<bool>("toggleMute", _videoRef);
                break;

            // Toggles only the overlay's own fullscreen class and back button; no script call is
            // made here.
            case "F11":
                _preventKey = true;
                _fullscreen = !_fullscreen;
                break;

            // First Escape in fullscreen leaves fullscreen; a second Escape asks the parent to
            // close.
            case "Escape":
                if (_fullscreen)
                {
                    _fullscreen = false;
                }
                else
                {
                    await CloseAsync();
                }

                break;

            default:
                if (isVideo && e.Key.Length == 1 && e.Key[0] is >= '0' and <= '9')
                {
                    _preventKey = true;
                    // Digit keys seek by tenths: "7" gives 0.7, so seventy percent in, and "0"
                    // goes to the start.
                    var fraction = (e.Key[0] - '0') / 10.0;
                    await SafeInvoke("seekToFraction", _videoRef, fraction);
                }

                break;
        }
    }

    private void ExitFullscreen() => _fullscreen = false;

    private static bool IsAutoReplay(AttachmentInfo attachment)
        => Components.Messages.MessageRenderers.MessageContentRenderer.IsAutoReplayLivePhoto(attachment);

    /// <summary>
    /// Invalid or negative input prints as 0:00. Example: 65 s gives "1:05", and 3725 s gives
    /// TotalHours 1.03, printed as "1:02:05".
    /// </summary>
    private static string FormatTime(double seconds)
    {
        if (double.IsNaN(seconds) || double.IsInfinity(seconds) || seconds < 0)
        {
            seconds = 0;
        }

        var ts = System.TimeSpan.FromSeconds(seconds);
        return ts.TotalHours >= 1
            ? $"{(int)ts.TotalHours}:{ts.Minutes:D2}:{ts.Seconds:D2}"
            : $"{ts.Minutes}:{ts.Seconds:D2}";
    }

    /// <summary>
    /// An available live photo counts as a video even if the renderer would not classify it as one.
    /// </summary>
    private static bool IsVideo(AttachmentInfo attachment)
        => (attachment.IsLivePhoto && attachment.IsAvailable) || Components.Messages.MessageRenderers.MessageContentRenderer.IsVideo(attachment);

    /// <summary>
    /// On failure it returns the fields the component already holds, so callers assigning from the
    /// result leave their state unchanged; Paused mirrors !_playing and Ended is always false here.
    /// </summary>
    private async Task<MediaState> GetStateAsync()
    {
        try
        {
            return await JS.InvokeAsync<MediaState>("weltavioMediaViewer.getState", _videoRef);
        }
        catch (JSException)
        {
            return new MediaState(_currentTime, _duration, !_playing, _volume, _muted, false);
        }
        catch (JSDisconnectedException)
        {
            return new MediaState(_currentTime, _duration, !_playing, _volume, _muted, false);
        }
    }

    /// <summary>
    /// Prefixes the method with the weltavioMediaViewer namespace and drops script errors and lost
    /// connections, so a failed command leaves component state as it was.
    /// </summary>
    private async Task SafeInvoke(string method, params object[] args)
    {
        try
        {
            await JS.InvokeVoidAsync("weltavioMediaViewer." + method, args);
        }
        catch (JSException)
        {
            // Best-effort only.
        }
        catch (JSDisconnectedException)
        {
            // Best-effort only.
        }
    }

    /// <summary>
    /// On failure returns default(T): false for bool and 0 for double, which callers store
    /// directly.
    /// </summary>
    private async Task<T?> SafeInvoke<T>(string method, params object[] args)
    {
        try
        {
            return await JS.InvokeAsync<T>("weltavioMediaViewer." + method, args);
        }
        catch (JSException)
        {
            return default;
        }
        catch (JSDisconnectedException)
        {
            return default;
        }
    }

    /// <summary>
    /// Pauses the video as the component goes away; a failure, such as a connection that is already
    /// gone, is swallowed.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        await SafeInvoke("pause", _videoRef);
    }
}
