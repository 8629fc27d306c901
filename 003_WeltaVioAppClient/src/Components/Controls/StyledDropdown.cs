using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Controls;

/// <summary>
/// Design-system styled dropdown — a native <c>&lt;select&gt;</c> that carries
/// the app's dropdown treatment (custom chevron overlay).
///
/// <para>
/// The <typeparamref name="TValue"/> generic lets callers pass strongly-typed
/// values (enum, string, whatever) while the dropdown handles the string
/// conversion native HTML <c>&lt;option&gt;</c> markup requires.
/// </para>
///
/// <para>
/// <b>Accessibility.</b> Renders as a native <c>&lt;select&gt;</c> carrying
/// <see cref="AriaLabel"/> so screen readers announce the dropdown's purpose
/// alongside its value.
/// </para>
/// </summary>
public partial class StyledDropdown<TValue> : ComponentBase
{
    /// <summary>
    /// Current selected value. Matched against each option's
    /// <see cref="Option.Value"/> to determine which option is marked selected.
    /// </summary>
    [Parameter] public TValue Value { get; set; } = default!;

    /// <summary>
    /// Fires when the user picks a new option. Callers typically bind via
    /// <c>@bind-Value</c>.
    /// </summary>
    [Parameter] public EventCallback<TValue> ValueChanged { get; set; }

    /// <summary>
    /// Available options. Each <see cref="Option"/> carries the non-generic
    /// <c>Key</c> string (used for native HTML binding), the strongly-typed
    /// <c>Value</c>, and a human-readable <c>Label</c>.
    /// </summary>
    [Parameter, EditorRequired] public IReadOnlyList<Option> Options { get; set; } = Array.Empty<Option>();

    /// <summary>Placeholder text shown when <see cref="Value"/> doesn't match any option. Optional.</summary>
    [Parameter] public string? Placeholder { get; set; }

    /// <summary>
    /// Accessible label for the dropdown. Required for screen readers when a
    /// visible <c>&lt;label&gt;</c> isn't present in the markup.
    /// </summary>
    [Parameter] public string? AriaLabel { get; set; }

    /// <summary>Disable the dropdown. Rendering is otherwise unchanged.</summary>
    [Parameter] public bool Disabled { get; set; }

    /// <summary>
    /// A single dropdown option. Key is the stringified identifier used in native
    /// <c>&lt;option value="..."&gt;</c>; Value is the strongly-typed value the caller
    /// deals with; Label is what the user sees.
    /// </summary>
    public sealed record Option(string Key, TValue Value, string Label);

    /// <summary>
    /// The key of the first option whose value equals Value, by the default comparer; empty when
    /// nothing matches, which is what lets the placeholder option (value "") show as selected.
    /// Duplicate values resolve to the first one listed.
    /// </summary>
    private string SelectedKey =>
        Options.FirstOrDefault(o => EqualityComparer<TValue>.Default.Equals(o.Value, Value))?.Key
        ?? string.Empty;

    /// <summary>
    /// The native select reports only the key string, so the typed value is recovered by looking
    /// the key up in Options again.
    /// </summary>
    private async Task OnSelectChangedAsync(ChangeEventArgs e)
    {
        var key = e.Value?.ToString() ?? string.Empty;
        var match = Options.FirstOrDefault(o => o.Key == key);
        // An unknown key, including the placeholder's empty value, is ignored: Value stays as it
        // was and ValueChanged does not fire.
        if (match is null) return;

        // Set locally before notifying so the component renders the new choice even if the parent
        // does not bind the value back.
        Value = match.Value;
        await ValueChanged.InvokeAsync(match.Value);
    }
}
