/*
 * Immutable outcome of a drift check: the shared NoDrift instance has HasDrift false and an empty
 * Detail, while Drifted sets HasDrift with the given description.
 */
namespace WeltaVio.Service.Data;

public sealed class SchemaDriftResult
{
    public bool HasDrift { get; }

    public string Detail { get; }

    public static readonly SchemaDriftResult NoDrift = new(false, string.Empty);

    private SchemaDriftResult(bool hasDrift, string detail)
    {
        HasDrift = hasDrift;
        Detail = detail;
    }

    public static SchemaDriftResult Drifted(string detail) => new(true, detail);
}
