/*
 * Creates, clones or renames redaction views for a chat, each only after a confirmation step. Open
 * sets the mode, falling back to Create when there is no source view. RequestConfirm checks the
 * name and stores a pending action, and that action selects the confirmation title, message and
 * button label. ConfirmAsync clears the pending action, calls Client with the trimmed name, closes
 * the form, and raises ViewRenamed with the source id or ViewCreated with the new view.
 */
using WeltaVio.App.Client.Services.Redaction;
using WeltaVio.Core.Models.Dtos.Redaction;
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>
/// Inline redaction-view management surface shown in the chat header's
/// Redactions workspace row. Create, Clone and Rename all confirm before taking effect.
/// </summary>
public partial class CreateOrCloneView : ComponentBase
{
    /// <summary>The redaction client — views.</summary>
    [Parameter, EditorRequired]
    public IRedactionClient Client { get; set; } = default!;

    /// <summary>The chat the views belong to.</summary>
    [Parameter, EditorRequired]
    public string ChatId { get; set; } = string.Empty;

    /// <summary>The active view — the Clone source.</summary>
    [Parameter]
    public string? SourceViewId { get; set; }

    /// <summary>Fired with the created view.</summary>
    [Parameter]
    public EventCallback<RedactionViewDto> ViewCreated { get; set; }

    /// <summary>Fired with the renamed view id so the host can refresh picker labels.</summary>
    [Parameter]
    public EventCallback<string> ViewRenamed { get; set; }

    /// <summary>Open either the Create or Clone form when the management panel starts.</summary>
    [Parameter]
    public bool StartsOpen { get; set; } = true;

    private string _name = string.Empty;

    /// <summary>
    /// A name that is empty or only whitespace, such as "   ", keeps every action disabled.
    /// </summary>
    private bool CanSubmit => !string.IsNullOrWhiteSpace(_name);

    public void Open(OpenMode mode)
    {
        // Clone and Rename both need a source view; for example, Open(OpenMode.Rename) with
        // SourceViewId null opens the Create form.
        _openMode = mode != OpenMode.Create && SourceViewId is null ? OpenMode.Create : mode;
        StateHasChanged();
    }

    public void Close()
    {
        _openMode = null;
        StateHasChanged();
    }

    public enum OpenMode
    {
        Create,
        Clone,
        Rename,
    }

    /// <summary>
    /// Separate from OpenMode: this records which confirmed action is waiting, and it drives the
    /// dialog text.
    /// </summary>
    private enum RedactionViewAction
    {
        CreateBlank,
        Clone,
        Rename,
    }

    private RedactionViewAction? _pendingAction;
    private OpenMode? _openMode;

    /// <summary>
    /// A null pending action falls through to the create wording.
    /// </summary>
    private string ConfirmTitle => _pendingAction switch
    {
        RedactionViewAction.Clone => "Clone redaction view?",
        RedactionViewAction.Rename => "Rename redaction view?",
        _ => "Create redaction view?",
    };

    private string ConfirmMessage => _pendingAction switch
    {
        RedactionViewAction.Clone => $"Clone the active view's redaction rules into a new view named \"{_name.Trim()}\"?",
        RedactionViewAction.Rename => $"Rename the active redaction view to \"{_name.Trim()}\"? Its rules and redactions are unchanged.",
        _ => $"Create a new blank redaction view named \"{_name.Trim()}\"?",
    };

    private string ConfirmLabel => _pendingAction switch
    {
        RedactionViewAction.Clone => "Clone view",
        RedactionViewAction.Rename => "Rename view",
        _ => "Create view",
    };

    private void RequestConfirm(RedactionViewAction action)
    {
        // Applies the same rule as Open: only a blank create may proceed without a source view.
        if (!CanSubmit || (action != RedactionViewAction.CreateBlank && SourceViewId is null))
        {
            return;
        }

        _pendingAction = action;
    }

    private void CancelConfirm() => _pendingAction = null;

    private async Task ConfirmAsync()
    {
        var action = _pendingAction;
        // Cleared before any await, so the dialog closes even if the client call throws.
        _pendingAction = null;
        // The name is checked again because it can be edited between the request and the confirm.
        if (action is null || !CanSubmit)
        {
            return;
        }

        if (action == RedactionViewAction.Rename && SourceViewId is not null)
        {
            await Client.RenameViewAsync(SourceViewId, _name.Trim());
            _name = string.Empty;
            _openMode = null;
            await ViewRenamed.InvokeAsync(SourceViewId);
            return;
        }

        // A Clone whose SourceViewId has become null falls through to creating a blank view.
        var created = action == RedactionViewAction.Clone && SourceViewId is not null
            ? await Client.CreateViewFromAsync(ChatId, SourceViewId, _name.Trim())
            : await Client.CreateBlankViewAsync(ChatId, _name.Trim());

        // The form closes even when no view comes back; the name is cleared only on success.
        _openMode = null;
        await AfterCreateAsync(created);
    }

    private async Task AfterCreateAsync(RedactionViewDto? view)
    {
        // With a null result the typed name is kept and no ViewCreated event is raised.
        if (view is not null)
        {
            _name = string.Empty;
            await ViewCreated.InvokeAsync(view);
        }
    }
}
