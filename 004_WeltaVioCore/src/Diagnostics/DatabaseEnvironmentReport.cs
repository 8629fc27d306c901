using System.Globalization;
using System.Text;

namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// Renders a <see cref="DatabaseEnvironmentSnapshot"/> as the metadata body the diagnostics package carries.
/// The body is one <c>key value</c> line per reading, ASCII only, each line ending in CR LF:
/// <code>
/// cpu 12
/// media nonrotational
/// pkg unpackaged
/// tx harvest-stage-candidates=deferred:64:1
/// qp grouping-harvest=scan-function-executions-using-index
/// </code>
/// <remarks>
/// <para>Free-text values are reduced to lower-case ASCII letters and digits joined by hyphens. Path shapes keep
/// only letters, digits and <c>% - . \ _</c>, and anything that is not a recognised shape is reported as
/// <c>unshaped</c>. The keys <c>vloc</c>, <c>prg</c>, <c>tx</c> and <c>qp</c> may repeat, once per reading.</para>
/// </remarks>
/// </summary>
public static class DatabaseEnvironmentReport
{
    /// <summary>The part keys this report owns, in emission order.</summary>
    public static readonly string[] Keys =
    {
        "cpu", "ram", "media", "redir", "pkg", "virt", "vpath", "vloc", "prg", "tx", "qp",
    };

    /// <summary>Builds the diagnostics part body.</summary>
    /// <param name="snapshot">The environment snapshot to render.</param>
    public static string BuildBody(DatabaseEnvironmentSnapshot snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);

        StringBuilder body = new();
        Append(body, "cpu", Num(snapshot.ProcessorCount));
        Append(body, "ram", Num(snapshot.TotalMemoryMb));
        Append(body, "media", Slug(snapshot.StorageMedia));
        Append(body, "redir", snapshot.StorageRootIsRedirected ? "1" : "0");
        Append(body, "pkg", DescribeIdentity(snapshot.PackageIdentity));
        Append(body, "virt", Slug(snapshot.WriteVirtualization.State));
        if (snapshot.WriteVirtualization.EffectivePathShape is { } vpath)
        {
            Append(body, "vpath", ShapeOrSlug(vpath));
        }

        foreach (WriteVirtualizationReading reading in snapshot.KnownRootProbes)
        {
            // The shape suffix is added only when a path shape exists, giving "vloc
            // location:state" or "vloc location:state=shape".
            string shape = reading.EffectivePathShape is { } value ? "=" + ShapeOrSlug(value) : string.Empty;
            Append(body, "vloc", Slug(reading.Location) + ":" + Slug(reading.State) + shape);
        }

        foreach (PragmaReading pragma in snapshot.Pragmas)
        {
            string pragmaValue = pragma.Diverges
                ? $"{Slug(pragma.Name)}={Slug(pragma.Effective)}!={Slug(pragma.Declared)}"
                : Slug(pragma.Name) + "=" + Slug(pragma.Effective);
            Append(body, "prg", pragmaValue);
        }

        foreach (TransactionShape transaction in snapshot.Transactions)
        {
            Append(
                body,
                "tx",
                $"{Slug(transaction.RepositoryName)}={Slug(transaction.TransactionMode)}:{Num(transaction.BatchSize)}:{Num(transaction.StatementsPerRow)}");
        }

        foreach (QueryPlanReading plan in snapshot.QueryPlans)
        {
            Append(body, "qp", Slug(plan.StatementName) + "=" + Slug(plan.Plan));
        }

        return body.ToString();
    }

    private static string DescribeIdentity(PackageIdentityReading identity)
    {
        // The known check comes first, so an unknown identity reports "unknown" whatever
        // HasIdentity holds.
        if (!identity.IsKnown)
        {
            return "unknown";
        }

        if (!identity.HasIdentity)
        {
            return "unpackaged";
        }

        // An empty family name falls back to plain "packaged" rather than "packaged:unnamed"; a
        // name with no accepted characters still gives "packaged:unnamed".
        return identity.FamilyName is { Length: > 0 } family ? "packaged:" + FamilyName(family) : "packaged";
    }

    private static string FamilyName(string family)
    {
        StringBuilder builder = new(family.Length);
        foreach (char character in family)
        {
            bool accepted = char.IsAsciiLetterOrDigit(character);
            accepted = accepted || character is '.' or '_';
            if (accepted)
            {
                builder.Append(character);
            }
        }

        return builder.Length == 0 ? "unnamed" : builder.ToString();
    }

    private static string ShapeOrSlug(string shape)
    {
        string trimmed = shape.Trim();
        // The shape test runs on the raw trimmed text before filtering, so a value that only looks
        // shaped after dropping characters is still rejected.
        if (!IsShaped(trimmed))
        {
            return "unshaped";
        }

        StringBuilder builder = new(trimmed.Length);
        foreach (char character in trimmed)
        {
            bool accepted = char.IsAsciiLetterOrDigit(character);
            accepted = accepted || character is '\\' or '%' or '-' or '_' or '.';
            if (accepted)
            {
                builder.Append(character);
            }
        }

        return builder.Length == 0 ? "unknown" : builder.ToString();
    }

    // A shape is "%SystemRoot%\...", a drive root "C:\...", or one of the words "unknown" and "custom".
    // Rejecting anything else keeps a user-derived value from leaking through.
    private static bool IsShaped(string shape)
    {
        if (shape.StartsWith('%'))
        {
            // A percent shape needs a second '%' after the first, so "%SystemRoot%\..." passes and
            // a lone "%abc" is reported as unshaped.
            return shape.IndexOf('%', 1) > 0;
        }

        bool vocabulary = shape == "unknown" || shape == "custom";
        // A drive root matches only as exactly one ASCII letter followed by ":\...", six
        // characters in all; "C:\Users" and "CC:\..." both fall to unshaped.
        return vocabulary
            || (shape.Length == 6 && char.IsAsciiLetter(shape[0])
                && string.Equals(shape.Substring(1), ":\\...", StringComparison.Ordinal));
    }

    private static void Append(StringBuilder builder, string key, string value)
    {
        // Every line ends in CR LF, including the last one, so the body is empty only when nothing
        // is appended, which cannot happen because the fixed keys always emit.
        builder.Append(key).Append(' ').Append(value).Append("\r\n");
    }

    private static string Num(long value)
    {
        // Invariant culture keeps digits free of group separators, so 16384 never renders as
        // "16,384" on any machine.
        return value.ToString(CultureInfo.InvariantCulture);
    }

    // Lower-cases ASCII letters and digits and joins the runs between them with single hyphens.
    private static string Slug(string name)
    {
        StringBuilder builder = new(name.Length);
        bool separatorPending = false;
        foreach (char character in name)
        {
            if (char.IsAsciiLetterOrDigit(character))
            {
                // The builder length check keeps leading separators from producing a hyphen, and a
                // trailing run never appends one, so "  Deferred Mode! " becomes "deferred-mode".
                if (separatorPending && builder.Length > 0)
                {
                    builder.Append('-');
                }

                separatorPending = false;
                builder.Append(char.ToLowerInvariant(character));
            }
            else
            {
                separatorPending = true;
            }
        }

        // An input with no ASCII letters or digits, including an empty string, renders as
        // "unnamed" so every line keeps a non-empty value.
        return builder.Length == 0 ? "unnamed" : builder.ToString();
    }
}
