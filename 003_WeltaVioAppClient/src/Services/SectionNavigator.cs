namespace WeltaVio.App.Client.Services;

/// <summary>
/// The shell's only <see cref="ISectionNavigator"/>: a plain POCO, not an http Client,
/// so it lives here rather than in <c>WeltaVio.App.Client.Services.Http.</c> A
/// same-section <see cref="Navigate"/> is a true no-op: no event, no re-render.
/// </summary>
public sealed class SectionNavigator : ISectionNavigator
{
    private readonly Dictionary<AppSection, Func<AppSection, bool>> _departureGuards = new();

    /// <summary>
    /// Set while a guard runs. A Navigate made from inside a guard skips guard checks instead of
    /// recursing into them.
    /// </summary>
    private bool _consultingGuard;

    /// <inheritdoc />
    public AppSection Current { get; private set; }

    /// <inheritdoc />
    public event Action<AppSection>? SectionChanged;

    /// <inheritdoc />
    public void Navigate(AppSection section)
    {
        // Checked before the guard, so navigating to the current section never asks the guard.
        if (section == Current)
        {
            return; // already there — no event, the shell stays exactly as it is
        }

        if (!_consultingGuard
            && _departureGuards.TryGetValue(Current, out var guard))
        {
            _consultingGuard = true;
            try
            {
                // A false result vetoes the move: Current stays as it is and no event fires.
                if (!guard(section))
                {
                    return; // stay on the current page; the shell re-renders nothing
                }
            }
            finally
            {
                _consultingGuard = false;
            }
        }

        // Current is updated before the event so handlers read the new section.
        Current = section;
        SectionChanged?.Invoke(section);
    }

    /// <inheritdoc />
    public IDisposable RegisterDepartureGuard(AppSection section, Func<AppSection, bool> canLeave)
    {
        ArgumentNullException.ThrowIfNull(canLeave);
        // One guard per section; a newer registration replaces the older one.
        _departureGuards[section] = canLeave;
        return new GuardRegistration(this, section, canLeave);
    }

    /// <summary>
    /// Removes <paramref name="section"/>'s guard only when that exact guard is still the
    /// registered one — a later registration's guard is never removed by an earlier
    /// registration's late dispose.
    /// </summary>
    private sealed class GuardRegistration : IDisposable
    {
        private readonly SectionNavigator _owner;
        private readonly AppSection _section;
        private readonly Func<AppSection, bool> _canLeave;

        internal GuardRegistration(
            SectionNavigator owner, AppSection section, Func<AppSection, bool> canLeave)
        {
            _owner = owner;
            _section = section;
            _canLeave = canLeave;
        }

        public void Dispose()
        {
            // Delegate equality ensures only the registration that is still current removes its
            // guard.
            if (_owner._departureGuards.TryGetValue(_section, out var current)
                && current == _canLeave)
            {
                _owner._departureGuards.Remove(_section);
            }
        }
    }
}
