namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// The match flags of the rule an "every occurrence" redaction becomes: whole-word matching when the
/// selection begins and ends on a letter or digit, case-insensitive matching when it holds a cased letter.
/// </summary>
internal static class EveryOccurrencePolicy
{
    internal static (bool WholeWord, bool CaseInsensitive) FlagsFor(string selectedText)
    {
        if (string.IsNullOrEmpty(selectedText))
        {
            return (false, false);
        }

        var wholeWord = char.IsLetterOrDigit(selectedText[0]) && char.IsLetterOrDigit(selectedText[^1]);
        var caseInsensitive = selectedText.Any(c => char.IsUpper(c) || char.IsLower(c));
        return (wholeWord, caseInsensitive);
    }
}
