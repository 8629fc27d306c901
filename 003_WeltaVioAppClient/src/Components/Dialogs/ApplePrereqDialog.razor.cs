/*
 * Renders a modal shown before reading an Apple device by passing a title, a body fragment and a
 * footer fragment to a DialogHost component. The parent controls visibility through IsOpen and
 * supplies DeviceName and BackupAlreadyRunning; BackupAlreadyRunning only changes the captions of
 * the two footer buttons. The primary button raises OnAcknowledged. The secondary button and the
 * host's OnClosed callback both raise OnCancelled, so the parent decides what each outcome does
 * and whether the dialog stays open.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using Microsoft.AspNetCore.Components.Web;

namespace WeltaVio.App.Client.Components.Dialogs;

public class ApplePrereqDialog : ComponentBase
{
    /// <summary>
    /// The "running" pair is used when BackupAlreadyRunning is true. The "idle" pair is used
    /// otherwise, so the same two buttons read as a start-or-cancel choice before a backup begins.
    /// </summary>
    internal const string AcknowledgeRunningLabel = "Got it";
    internal const string DismissRunningLabel = "Close";
    internal const string AcknowledgeIdleLabel = "Start backup";
    internal const string DismissIdleLabel = "Cancel";

    [Parameter]
    public bool IsOpen { get; set; }

    [Parameter]
    public string? DeviceName { get; set; }

    [Parameter]
    public bool BackupAlreadyRunning { get; set; }

    [Parameter]
    public EventCallback OnAcknowledged { get; set; }

    [Parameter]
    public EventCallback OnCancelled { get; set; }

    /// <summary>
    /// These are evaluated on every render, so a new BackupAlreadyRunning from the parent swaps
    /// both captions on the next render. For example, true gives "Got it" and "Close", and false
    /// gives "Start backup" and "Cancel".
    /// </summary>
    private string AcknowledgeLabel => BackupAlreadyRunning ? AcknowledgeRunningLabel : AcknowledgeIdleLabel;

    private string DismissLabel => BackupAlreadyRunning ? DismissRunningLabel : DismissIdleLabel;

    protected override void BuildRenderTree(RenderTreeBuilder builder)
    {
        // Sequence numbers 0–7 are fixed literals so the renderer's diff can match each parameter
        // across renders; computing or reusing them would break that matching.
        builder.OpenComponent<DialogHost>(0);
        builder.AddComponentParameter(1, "IsOpen", IsOpen);
        builder.AddComponentParameter(2, "Title", "Before WeltaVio reads this device");
        builder.AddComponentParameter(3, "TestId", "apple-prereq-dialog");
        builder.AddComponentParameter(4, "ShowCloseButton", true);
        // The host's close notification goes to the same CancelAsync as the footer's dismiss
        // button, so closing the dialog either way raises OnCancelled once.
        builder.AddComponentParameter(5, "OnClosed", EventCallback.Factory.Create(this, CancelAsync));
        // The method groups are cast to RenderFragment, so BuildBody and BuildFooter run when the
        // host renders those fragments and read this component's current parameter values at that
        // time.
        builder.AddComponentParameter(6, "Body", (RenderFragment)BuildBody);
        builder.AddComponentParameter(7, "Footer", (RenderFragment)BuildFooter);
        builder.CloseComponent();
    }

    private void BuildBody(RenderTreeBuilder builder)
    {
        // The fixed text is inserted as raw markup, which AddMarkupContent does not encode. That
        // is why the caller-supplied DeviceName is added below through AddContent instead of being
        // concatenated into markup.
        builder.AddMarkupContent(0,
            "<p class=\"apple-prereq-intro\" data-testid=\"apple-prereq-intro\">" +
            "The first backup can take hours. Later backups take minutes. WeltaVio has to copy your " +
            "entire message history the first time — how long that takes depends on how much is on your " +
            "device. Many people start this before bed and leave it running overnight.</p>");
        builder.AddMarkupContent(1,
            "<ol class=\"apple-prereq-steps\" data-testid=\"apple-prereq-steps\">" +
            "<li class=\"apple-prereq-step\">Connect your phone to this PC with a USB cable.</li>" +
            "<li class=\"apple-prereq-step\">If prompted, tap <strong>Trust</strong> on your device.</li>" +
            "<li class=\"apple-prereq-step\">From WeltaVio, click \"Back Up Now\" " +
            "(if WeltaVio hasn't already automatically started it).</li>" +
            "<li class=\"apple-prereq-step\">Wait for your phone to prompt for a passcode to authorize the backup, " +
            "then enter your passcode (iOS 16.1 and later require this every time).</li></ol>");
        builder.AddMarkupContent(2,
            "<p class=\"apple-prereq-freedom\" data-testid=\"apple-prereq-freedom\">" +
            "<strong>After that, you're free.</strong> You don't need to stay at your PC, and you can keep " +
            "using your device normally — it just needs to stay plugged in to your PC until WeltaVio " +
            "finishes.</p>");
        builder.AddMarkupContent(3,
            "<p class=\"apple-prereq-interruption\" data-testid=\"apple-prereq-interruption\">" +
            "If the backup is interrupted, the only thing lost is its progress. Any messages WeltaVio has " +
            "already saved to your PC stay there.</p>");
        builder.AddMarkupContent(4,
            "<p class=\"apple-prereq-scope\" data-testid=\"apple-prereq-scope\">" +
            "WeltaVio keeps your messages, attachments, contacts, and the data needed to display them on " +
            "your PC. Everything else your phone sends during the backup process is discarded. This is not " +
            "a backup of your phone, and you cannot restore your phone from it.</p>");

        // A null or empty DeviceName omits the whole device paragraph rather than rendering a bare
        // "Device: " label.
        if (string.IsNullOrEmpty(DeviceName))
            return;

        // Sequence numbers continue at 5 after the markup blocks, so this conditional paragraph
        // keeps the same positions whether or not it was present on the previous render.
        builder.OpenElement(5, "p");
        builder.AddAttribute(6, "class", "apple-prereq-device");
        builder.AddAttribute(7, "data-testid", "apple-prereq-device");
        builder.AddContent(8, "Device: ");
        builder.OpenElement(9, "span");
        builder.AddAttribute(10, "class", "apple-prereq-device-name");
        // AddContent renders the name as encoded text, unlike the markup blocks above.
        builder.AddContent(11, DeviceName);
        builder.CloseElement();
        builder.CloseElement();
    }

    private void BuildFooter(RenderTreeBuilder builder)
    {
        builder.OpenElement(0, "button");
        builder.AddAttribute(1, "type", "button");
        builder.AddAttribute(2, "class", "btn btn-secondary apple-prereq-cancel");
        builder.AddAttribute(3, "data-testid", "apple-prereq-cancel");
        // EventCallback.Factory binds the handler to this component, so Blazor re-renders this
        // component after the click handler completes.
        builder.AddAttribute(4, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, CancelAsync));
        builder.AddContent(5, DismissLabel);
        builder.CloseElement();

        // A literal space separates the two inline buttons, as whitespace between them would in
        // markup.
        builder.AddMarkupContent(6, " ");

        builder.OpenElement(7, "button");
        builder.AddAttribute(8, "type", "button");
        builder.AddAttribute(9, "class", "btn btn-primary apple-prereq-continue");
        builder.AddAttribute(10, "data-testid", "apple-prereq-continue");
        builder.AddAttribute(11, "onclick", EventCallback.Factory.Create<MouseEventArgs>(this, AcknowledgeAsync));
        builder.AddContent(12, AcknowledgeLabel);
        builder.CloseElement();
    }

    private async Task AcknowledgeAsync()
    {
        // With no delegate bound, the click does nothing. Awaiting the call means the parent's
        // handler finishes before this event handler completes.
        if (OnAcknowledged.HasDelegate)
            await OnAcknowledged.InvokeAsync();
    }

    /// <summary>
    /// Serves both the dismiss button and the host's OnClosed callback, with the same no-op
    /// behaviour when OnCancelled is unbound.
    /// </summary>
    private async Task CancelAsync()
    {
        if (OnCancelled.HasDelegate)
            await OnCancelled.InvokeAsync();
    }
}
