namespace WeltaVio.Core.Diagnostics;

/// <summary>
/// The <c>EXPLAIN QUERY PLAN</c> output for one named statement.
/// </summary>
public sealed record QueryPlanReading(string StatementName, string Plan);
