namespace WeltaVio.App.Client.Services.Export;

/// <summary>Template editor field helpers; implemented by <see cref="TemplateFieldInterop"/>.</summary>
public interface ITemplateFieldInterop
{
    ValueTask<string?> InsertAtCaretAsync(string elementId, string token);

    ValueTask<bool> CopyTextAsync(string text);
}
