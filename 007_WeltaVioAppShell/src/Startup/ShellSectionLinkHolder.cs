using WeltaVio.App.Client.Services;
using WeltaVio.App.Shell.TitleBar;

namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Delivers a toast's section link to the page once it can hear it. On a cold start the link arrives
/// before the WebView exists, and a post sent before the page has registered its receiver
/// (<c>app.ready</c>) is lost, so the page would open at its default section.
/// <para>
/// A link given while the page is ready is posted at once; otherwise it is held (a newer link replaces
/// a held one) and posted once on the next <see cref="AppReady"/>.
/// </para>
/// </summary>
public sealed class ShellSectionLinkHolder
{
    private readonly Action<string> _post;
    private string? _heldCommand;
    private bool _pageIsReady;

    // Guards the held command and the page state across threads.
    private readonly object _gate = new();

    public ShellSectionLinkHolder(Action<string> post) =>
        _post = post ?? throw new ArgumentNullException(nameof(post));

    /// <summary>Posts the command to open <paramref name="section"/> if the page is ready, and otherwise holds it.</summary>
    public void Navigate(AppSection section)
    {
        var command = $"{ShellAppCommands.NavigateToSection}:{section}";
        lock (_gate)
        {
            if (!_pageIsReady)
            {
                _heldCommand = command;
                return;
            }
        }

        // Posted outside the lock so the callback never runs under the gate.
        _post(command);
    }

    /// <summary>The page is listening: post the held command once, and any link given from here on.</summary>
    public void AppReady()
    {
        string? held;
        lock (_gate)
        {
            _pageIsReady = true;
            held = _heldCommand;
            // Cleared so a second app.ready does not open the section again.
            _heldCommand = null;
        }

        if (held is not null)
        {
            _post(held);
        }
    }

    /// <summary>
    /// The main frame navigated, which replaces the document and with it the receiver; links wait for the
    /// next <see cref="AppReady"/>.
    /// </summary>
    public void NavigationCompleted()
    {
        lock (_gate)
        {
            _pageIsReady = false;
        }
    }
}
