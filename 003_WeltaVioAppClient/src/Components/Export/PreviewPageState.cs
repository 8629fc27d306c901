namespace WeltaVio.App.Client.Components.Export;

/// <summary>Load state of one export preview page slot.</summary>
public enum PreviewPageState
{
    Unclaimed,
    Loading,
    Loaded,
    Failed,
}
