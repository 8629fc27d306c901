/*
 * Fills {Name} placeholders in a text template with values from a TokenValues instance, using a
 * chain of string replacements. Tokens it does not recognize stay in the text unchanged.
 */
namespace WeltaVio.Export.Utilities;

public sealed class ExportTokenReplacer
{
    private readonly TokenValues _values;

    public ExportTokenReplacer(TokenValues values)
    {
        _values = values;
    }

    public string Replace(string template)
    {
        // Null or empty input is returned as is, so a null template yields null rather than an
        // empty string.
        if (string.IsNullOrEmpty(template))
        {
            return template;
        }

        // Each Replace is ordinal and case-sensitive, so "{casename}" is not matched. Most null
        // values become empty text. PageNumber, TotalPages and BatesNumber are the exceptions:
        // when null they are put back as their own token, leaving them in place for a later pass
        // with those values. Replacements run in this order, so an earlier value that contains a
        // later token, such as a conversation name holding "{CaseName}", is itself rewritten by
        // the later step.
        return template
            .Replace("{ConversationName}", _values.ConversationName ?? string.Empty)
            .Replace("{ExportDate}", _values.ExportDate)
            .Replace("{DateRange}", _values.DateRange ?? string.Empty)
            .Replace("{PageNumber}", _values.PageNumber?.ToString() ?? "{PageNumber}")
            .Replace("{TotalPages}", _values.TotalPages?.ToString() ?? "{TotalPages}")
            .Replace("{MessageCount}", _values.MessageCount?.ToString() ?? string.Empty)
            .Replace("{DeviceName}", _values.DeviceName ?? string.Empty)
            .Replace("{DeviceOwnerName}", _values.DeviceOwnerName ?? string.Empty)
            .Replace("{DeviceUDID}", _values.DeviceUdid ?? string.Empty)
            .Replace("{SerialNumber}", _values.SerialNumber ?? string.Empty)
            .Replace("{BackupDate}", _values.BackupDate ?? string.Empty)
            .Replace("{WeltaVioVersion}", _values.WeltaVioVersion ?? string.Empty)
            .Replace("{CaseName}", _values.CaseName ?? string.Empty)
            .Replace("{CaseNumber}", _values.CaseNumber ?? string.Empty)
            .Replace("{AttorneyName}", _values.AttorneyName ?? string.Empty)
            .Replace("{AttorneyBarNumber}", _values.AttorneyBarNumber ?? string.Empty)
            .Replace("{Jurisdiction}", _values.Jurisdiction ?? string.Empty)
            .Replace("{BatesNumber}", _values.BatesNumber ?? "{BatesNumber}");
    }
}
