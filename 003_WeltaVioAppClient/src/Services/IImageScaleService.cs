namespace WeltaVio.App.Client.Services;

/// <summary>The thread image scale: a live preview while dragging, a commit when the gesture ends.</summary>
public interface IImageScaleService
{
    double Scale { get; }

    event Action<double>? ScaleChanged;

    event Action<double>? ScaleCommitted;

    void Preview(double scale);

    void Commit(double scale);

    void Restore(double scale);
}
