namespace WeltaVio.App.Client.Services;

/// <summary>Load state of the open message thread.</summary>
public enum ThreadLoadState
{
    NotLoaded,
    Idle,
    Loading,
    Loaded,
    Failed,
}
