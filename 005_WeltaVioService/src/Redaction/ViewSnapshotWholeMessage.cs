namespace WeltaVio.Service.Redaction;

/// <summary>Whole-message redaction for cache snapshot JSON.</summary>
internal sealed record ViewSnapshotWholeMessage(string WholeId, string MessageId);
