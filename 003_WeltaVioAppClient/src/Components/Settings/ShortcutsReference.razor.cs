/*
 * Holds a fixed table pairing each action name with the keys that trigger it; nothing here listens
 * for or handles those keys.
 */
using Microsoft.AspNetCore.Components;

namespace WeltaVio.App.Client.Components.Settings;

/// <summary>Read‑only list of keyboard shortcuts.</summary>
public partial class ShortcutsReference
{
    private static readonly Shortcut[] Shortcuts =
    {
        new("Search messages", new[] { "Ctrl", "F" }),
        new("Next search result", new[] { "F3" }),
        new("Previous search result", new[] { "Shift", "F3" }),
        new("Focus chat list", new[] { "Ctrl", "1" }),
        new("Open settings", new[] { "Ctrl", "," }),
        new("Close dialog", new[] { "Esc" })
    };

    /// <summary>
    /// Keys lists each key of one combination separately, in pressing order.
    /// </summary>
    private sealed record Shortcut(string Action, string[] Keys);
}
