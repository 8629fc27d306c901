using System.Text.RegularExpressions;

namespace WeltaVio.Core.Utilities;

/// <summary>
/// Formats phone numbers for display in the web UI
/// This is a formatting utility, not a hash generator class
/// </summary>
public static class PhoneNumberFormatter
{
    /// <summary>
    /// An optional "+1" or "1" may precede ten digits, so "+15551234567", "15551234567" and
    /// "5551234567" all match; a '+' followed by another country code does not.
    /// </summary>
    private static readonly Regex NorthAmericanPattern = new(
        @"^(?:\+1|1)?(\d{3})(\d{3})(\d{4})$",
        RegexOptions.Compiled);

    /// <summary>
    /// A leading '+' is required; digits without it never reach the country-code branch.
    /// </summary>
    private static readonly Regex InternationalPattern = new(
        @"^\+(44|49|33|\d{1,3})(\d+)$",
        RegexOptions.Compiled);

  /// <summary>
  /// Formats a phone number for display
  /// </summary>
  /// <param name="phoneNumber">Phone number to format (normalized or raw)</param>
  /// <returns>Formatted phone number, or original if parsing fails</returns>
  public static string Format(string phoneNumber)
  {
    // Null, empty and whitespace input return empty rather than the original text.
    if (string.IsNullOrWhiteSpace(phoneNumber))
    {
      return string.Empty;
    }

    // Remove all non-digit characters except +
    var cleaned = Regex.Replace(phoneNumber, @"[^\d+]", "");

    // North American: +1 (XXX) XXX-XXXX or (XXX) XXX-XXXX
    var naMatch = NorthAmericanPattern.Match(cleaned);
    // Tried before the international pattern, so any input matching it is shown as a +1 number.
    if (naMatch.Success)
    {
      string area = naMatch.Groups[1].Value;
      string prefix = naMatch.Groups[2].Value;
      string line = naMatch.Groups[3].Value;
      return $"+1 ({area}) {prefix}-{line}";
    }

    // International: +CC digits (CC = country code, 1-3 digits; bare remainder pass-through).
    // RULE: UK, Germany and France get a grouped display form; other country codes
    //       show as +CC followed by the remaining digits.
    var intlMatch = InternationalPattern.Match(cleaned);
    if (intlMatch.Success)
    {
      string countryCode = intlMatch.Groups[1].Value;
      string remainder = intlMatch.Groups[2].Value;

      return countryCode switch
      {
        "44" => FormatUK(remainder),
        "49" => FormatGermany(remainder),
        "33" => FormatFrance(remainder),
        _ => $"+{countryCode} {remainder}"
      };
    }

    // Emails and unrecognized handle formats return original
    return phoneNumber;
  }

  /// <summary>
  /// UK: 10-digit subscriber number after country code 44 -> +44 XXXX XXXXXX.
  /// Non-10-digit lengths pass raw remainder.
  /// Matches convert/ChatToContactDTO.js formatPhoneForDisplay.
  /// </summary>
  private static string FormatUK(
      string number)
  {
    if (number.Length == 10)
    {
      // Example: "2071234567" becomes "+44 2071 234567".
      return "+44 " + number.Substring(0, 4) + " " + number.Substring(4, 6);
    }

    return "+44 " + number;
  }

  /// <summary>
  /// Germany: subscriber number after 49 -> +49 ... with a space after the first 3 digits.
  /// Remainder length must be at least 9.
  /// </summary>
  private static string FormatGermany(
      string number)
  {
    // Example: "301234567" becomes "+49 301 234567". Shorter remainders are appended without a
    // space.
    if (number.Length >= 9)
    {
      return "+49 " + number.Substring(0, 3) + " " + number.Substring(3);
    }

    return "+49 " + number;
  }

  /// <summary>
  /// France: 9-digit subscriber number after 33 -> +33 X XX XX XX XX.
  /// </summary>
  private static string FormatFrance(
      string number)
  {
    if (number.Length == 9)
    {
      // Example: "612345678" becomes "+33 6 12 34 56 78".
      return $"+33 {number.Substring(0, 1)} {number.Substring(1, 2)} {number.Substring(3, 2)} {number.Substring(5, 2)} {number.Substring(7, 2)}";
    }

    return "+33 " + number;
  }
}
