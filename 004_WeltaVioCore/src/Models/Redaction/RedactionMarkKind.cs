namespace WeltaVio.Core.Models.Redaction;

/// <summary>
/// Discriminator for <see cref="RedactionMark"/>; distinct from <c>RedactionSource</c> because rule marks are read from <c>redaction_rules</c> rather than the view's mark tables.
/// </summary>
public enum RedactionMarkKind
{
    /// <summary>
    /// Rule marks have no kind here because they are read from the rules table rather than the
    /// view's mark tables.
    /// </summary>
    ManualSpan,
    WholeMessage
}
