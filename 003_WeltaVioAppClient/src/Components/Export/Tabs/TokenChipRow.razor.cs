using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Export.Tabs;

/// <summary>
/// One group of header/footer tokens rendered as chips. Chips that need the Legal Export Pack
/// are disabled until it is enabled, and a banner explains why.
/// </summary>
public partial class TokenChipRow : ComponentBase
{
    [Parameter, EditorRequired] public string Group { get; set; } = string.Empty;
    [Parameter, EditorRequired] public IReadOnlyList<HeaderFooterToken> Tokens { get; set; } =
        Array.Empty<HeaderFooterToken>();

    [Parameter] public bool LegalPackEnabled { get; set; }

    [Parameter] public EventCallback<HeaderFooterToken> TokenClicked { get; set; }

    /// <summary>
    /// The banner appears only when this group holds at least one locked token.
    /// </summary>
    private bool ShowLegalPackBanner => !LegalPackEnabled && Tokens.Any(t => t.RequiresLegalPack);

    /// <summary>
    /// Locked chips are also disabled in markup; this guard keeps a locked token from being
    /// inserted even if a click still arrives.
    /// </summary>
    private Task OnChipClicked(HeaderFooterToken token)
        => token.RequiresLegalPack && !LegalPackEnabled ? Task.CompletedTask : TokenClicked.InvokeAsync(token);
}
