namespace WeltaVio.App.Client.Services;

/// <summary>Copies text to the clipboard; implemented by <see cref="ClipboardInterop"/>.</summary>
public interface IClipboardInterop
{
    ValueTask<bool> CopyTextAsync(string text);
}
