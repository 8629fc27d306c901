namespace WeltaVio.App.Client.Components.Redaction;

/// <summary>The edge the Redaction workspace is docked to (lower-cased into `redaction-dock-&lt;x&gt;`).</summary>
public enum RedactionPanelPosition
{
    Right,
    Left,
}
