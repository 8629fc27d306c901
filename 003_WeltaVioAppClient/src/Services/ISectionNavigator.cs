namespace WeltaVio.App.Client.Services;

/// <summary>Which top-level section the shell shows; implemented by <see cref="SectionNavigator"/>.</summary>
public interface ISectionNavigator
{
    AppSection Current { get; }

    event Action<AppSection>? SectionChanged;

    void Navigate(AppSection section);

    IDisposable RegisterDepartureGuard(AppSection section, Func<AppSection, bool> canLeave);
}
