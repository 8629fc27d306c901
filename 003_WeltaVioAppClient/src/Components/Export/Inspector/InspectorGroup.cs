namespace WeltaVio.App.Client.Components.Export.Inspector;

/// <summary>The export inspector's setting groups.</summary>
public enum InspectorGroup
{
    Messages,
    Look,
    Page,
    Details,
    HeaderFooter,
    Legal,
}
