namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// How one repository's writes are grouped into transactions.
/// </summary>
public sealed record TransactionShape(
    string RepositoryName,
    int BatchSize,
    string TransactionMode,
    int StatementsPerRow);
