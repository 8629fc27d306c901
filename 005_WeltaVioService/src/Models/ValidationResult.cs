namespace WeltaVio.Service.Models;

/// <summary>
/// Result of database integrity validation.
/// </summary>
public class ValidationResult
{
    /// <summary>Whether validation succeeded</summary>
    public bool IsValid { get; init; }

    /// <summary>IDs of invalid records</summary>
    public List<string> InvalidIds { get; init; } = [];

    /// <summary>Summary of validation errors</summary>
    public string? ErrorSummary { get; init; }

    /// <summary>Create a successful validation result</summary>
    public static ValidationResult Success()
    {
        // InvalidIds stays an empty list and ErrorSummary stays null on success.
        return new ValidationResult { IsValid = true };
    }

    /// <summary>Create a failed validation result</summary>
    public static ValidationResult Failure(IEnumerable<string> invalidIds, string errorSummary)
    {
        // The ids are copied into a new list, so later changes to the caller's sequence do not
        // affect the result; a null sequence throws.
        return new ValidationResult
        {
            IsValid = false,
            InvalidIds = invalidIds.ToList(),
            ErrorSummary = errorSummary
        };
    }
}
