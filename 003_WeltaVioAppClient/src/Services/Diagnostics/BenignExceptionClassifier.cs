using Microsoft.JSInterop;

namespace WeltaVio.App.Client.Services.Diagnostics;

/// <summary>One named predicate over an exception.</summary>
public sealed record BenignExceptionRule(string Name, Func<Exception, bool> Matches);

/// <summary>
/// Decides whether a client exception is benign by design, so the error-log
/// capture can leave it out. The rules are injectable; the default set
/// covers JS interop disconnects.
/// </summary>
public sealed class BenignExceptionClassifier : IBenignExceptionClassifier
{
    /// <summary>
    /// Shared static default; the list is read-only and rules are static lambdas, so instances can
    /// share it.
    /// </summary>
    private static readonly IReadOnlyList<BenignExceptionRule> DefaultRules = new[]
    {
        // A background call still in flight when the page goes away surfaces
        // as a JSDisconnectedException.
        new BenignExceptionRule(
            "js-disconnected",
            static ex => ex is JSDisconnectedException),
    };

    public BenignExceptionClassifier() : this(DefaultRules)
    {
    }

    /// <summary>
    /// An empty list is allowed and makes every exception non-benign.
    /// </summary>
    public BenignExceptionClassifier(IReadOnlyList<BenignExceptionRule> rules)
    {
        ArgumentNullException.ThrowIfNull(rules);
        _rules = rules;
    }

    private readonly IReadOnlyList<BenignExceptionRule> _rules;

    public bool IsBenign(Exception? exception)
    {
        // A null exception is never benign, so it is still captured.
        if (exception is null)
        {
            return false;
        }

        // First matching rule wins; order only matters for which rule name would apply, the result
        // is the same.
        foreach (var rule in _rules)
        {
            try
            {
                if (rule.Matches(exception))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // A matcher must never abort the capture path it guards — count as non-benign.
            }
        }

        return false;
    }
}
