namespace WeltaVio.Service.Repositories;

/// <summary>
/// Shared SQL fragment for resolving an iMessage tapback's <c>AssociatedMessageGuid</c>
/// to its parent iOS-native GUID. Shared so that reaction queries produce identical
/// resolution results (<c>p:N/&lt;guid&gt;</c> with or without a prefix,
/// and chat-scope <c>bp:&lt;guid&gt;</c>).
/// </summary>
internal static class ReactionAssociatedGuidSql
{
    /// <summary>
    /// Order matters: the 'U+' and ':p:' patterns must precede the bare 'p:' and 'bp:' cases.
    /// Example: 'p:0/ABC' yields 'ABC'; 'bp:ABC' yields 'ABC'; an unmatched value passes through
    /// unchanged.
    /// </summary>
    public const string ParentIosGuidFromAssociated = "\r\n        CASE\r\n            WHEN r.AssociatedMessageGuid LIKE 'U+%:p:%/%' THEN\r\n                SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)\r\n            WHEN r.AssociatedMessageGuid LIKE '%:p:%/%' THEN\r\n                SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)\r\n            WHEN r.AssociatedMessageGuid LIKE '%:bp:%' THEN\r\n                SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, ':bp:') + 4)\r\n            WHEN r.AssociatedMessageGuid LIKE 'p:%/%' THEN\r\n                SUBSTR(r.AssociatedMessageGuid, INSTR(r.AssociatedMessageGuid, '/') + 1)\r\n            WHEN r.AssociatedMessageGuid LIKE 'bp:%' THEN\r\n                SUBSTR(r.AssociatedMessageGuid, 4)\r\n            ELSE r.AssociatedMessageGuid\r\n        END";
}
