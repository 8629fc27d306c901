namespace WeltaVio.Decoders.Typedstream.Internal;

/// <summary>
/// Static helpers for typedstream type strings.
/// </summary>
internal static class TypeString
{
    /// <summary>
    /// Typedstream primitive-field type codes:
    /// <c>@</c>, <c>i</c>, <c>c</c>, <c>s</c>, <c>f</c>, <c>d</c>, <c>*</c>.
    /// </summary>
    internal const string PrimitiveTypeCodes = "@icsfd*";

    /// <summary>
    /// Returns true when the character is a primitive typedstream
    /// type code (one of <see cref="PrimitiveTypeCodes"/>).
    /// </summary>
    internal static bool IsPrimitive(char code) => PrimitiveTypeCodes.IndexOf(code) >= 0;

    /// <summary>
    /// Attempts to parse a typed-array type-string starting at
    /// <paramref name="input"/>. The canonical form is
    /// <c>[COUNT ELEMENT_TYPE]</c> (e.g., <c>[5@]</c> = 5 object pointers).
    /// Returns false when the input is not a valid array spelling.
    /// </summary>
    internal static bool TryParseArray(
        System.ReadOnlySpan<char> input,
        out int count,
        out char elementType,
        out int charsConsumed)
    {
        count = 0;
        elementType = '\0';
        charsConsumed = 0;

        // Four characters is the shortest valid form, such as "[1i]".
        if ((input.Length < 4) || (input[0] != '['))
        {
            return false;
        }

        int digitStart = 1;
        int cursor = digitStart;
        while ((cursor < input.Length) && (input[cursor] >= '0' && input[cursor] <= '9'))
        {
            cursor++;
        }

        // Requires at least one digit and a following character for the element type.
        if (cursor == digitStart || (cursor >= input.Length))
        {
            return false;
        }

        // int.TryParse fails on counts above int.MaxValue, and zero is rejected, so count is
        // always positive on success.
        if (!int.TryParse(input.Slice(digitStart, cursor - digitStart), out count) || (count <= 0))
        {
            return false;
        }

        // Nested arrays or structs are not accepted as element types; only single primitive codes
        // are.
        elementType = input[cursor];
        if (!IsPrimitive(elementType))
        {
            return false;
        }

        cursor++;
        if (cursor >= input.Length || input[cursor] != ']')
        {
            return false;
        }

        // Input after the closing bracket is ignored; the caller uses charsConsumed to continue.
        // Example: "[5@]x" consumes 4.
        charsConsumed = cursor + 1;
        return true;
    }
}
