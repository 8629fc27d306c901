using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;
using WeltaVio.Core.IPC.Messages.Requests;

namespace WeltaVio.App.Client.Components.Dialogs;

/// <summary>
/// Debug-only attachment properties dialog.
/// Rendered only in Debug builds.
/// </summary>
public class AttachmentPropertiesDialog : ComponentBase
{
#if DEBUG
    private static readonly bool IsDebugBuild = true;
#else
    private static readonly bool IsDebugBuild = false;
#endif

    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public AttachmentInfo? Attachment { get; set; }

    [Parameter]
    public EventCallback OnClose { get; set; }

    private const string Absent = "—";

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        if (!IsDebugBuild)
            return;

        builder.OpenComponent<DialogHost>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", "Attachment properties");
        builder.AddComponentParameter(3, "TestId", "attachment-properties-dialog");
        builder.AddComponentParameter(4, "ShowCloseButton", true);
        builder.AddComponentParameter(5, "OnClosed", EventCallback.Factory.Create(this, CloseAsync));
        builder.AddComponentParameter(6, "Body", (RenderFragment)BuildBody);
        builder.AddComponentParameter(7, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder builder)
    {
        if (Attachment == null)
        {
            builder.AddMarkupContent(0,
                "<p class=\"attachment-properties-empty\" data-testid=\"attachment-properties-empty\">" +
                "No attachment is selected.</p>");
            return;
        }

        builder.OpenElement(1, "dl");
        builder.AddAttribute(2, "class", "attachment-properties-list");
        builder.AddAttribute(3, "data-testid", "attachment-properties-list");
        builder.AddAttribute(4, "data-zoom-target", "attachment-properties-panel");

        foreach (var (key, value) in Rows(Attachment))
        {
            builder.OpenElement(5, "div");
            builder.AddAttribute(6, "class", "attachment-properties-row");
            builder.AddAttribute(7, "data-testid", "attachment-properties-row");

            builder.OpenElement(8, "dt");
            builder.AddAttribute(9, "class", "attachment-properties-key");
            builder.AddContent(10, key);
            builder.CloseElement();

            builder.OpenElement(11, "dd");
            builder.AddAttribute(12, "class", "attachment-properties-value");
            builder.AddContent(13, value);
            builder.CloseElement();

            builder.CloseElement();
        }

        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "attachment-properties-close-action");
        builder.AddAttribute(3, "data-testid", "attachment-properties-close-action");
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CloseAsync));
        builder.AddContent(5, "Close");
        builder.CloseElement();
    }

    private static IEnumerable<(string Key, string Value)> Rows(AttachmentInfo a) =>
        new[]
        {
            ("Attachment ID", a.AttachmentId),
            ("Message ID", a.MessageId ?? Absent),
            ("File path", a.FilePath ?? Absent),
            ("MIME type", a.MimeType ?? Absent),
            ("File name", a.FileName ?? Absent),
            ("Available", a.IsAvailable ? "Yes" : "No"),
            ("File size (bytes)", a.FileSize.ToString(CultureInfo.InvariantCulture)),
            ("Width", NullableInt(a.Width)),
            ("Height", NullableInt(a.Height)),
            ("Rotated width", NullableInt(a.RotatedWidth)),
            ("Rotated height", NullableInt(a.RotatedHeight)),
            ("Rotation", NullableInt(a.Rotation)),
            ("Live Photo", a.IsLivePhoto ? "Yes" : "No"),
            ("Live Photo (auto)", a.IsLivePhotoAuto ? "Yes" : "No"),
            ("Has vitality", a.HasVitality ? "Yes" : "No"),
            ("Live Photo variation", a.LivePhotoVariation.ToString(CultureInfo.InvariantCulture)),
        };

    private static string NullableInt(int? value) => value?.ToString(CultureInfo.InvariantCulture) ?? Absent;

    private async Task CloseAsync()
    {
        if (OnClose.HasDelegate)
            await OnClose.InvokeAsync();
    }
}
