/*
 * Reads a view's rules, manual spans and whole-message redactions from the repository, then
 * fetches each rule's exceptions, and copies every row into snapshot records bundled in one
 * ViewSnapshotState. The three list queries run first, one after another, so a view with 5 rules
 * costs 8 repository calls in all.
 */
using WeltaVio.Core.Interfaces.Redaction;

namespace WeltaVio.Service.Redaction;

/// <summary>Builds an in-memory view snapshot from the repository.</summary>
internal static class ViewSnapshotBuilder
{
    public static async Task<ViewSnapshotState> BuildAsync(
        IRedactionRepository repository,
        string viewId,
        CancellationToken cancellationToken)
    {
        var rules = await repository.ListRulesAsync(viewId, cancellationToken).ConfigureAwait(false);
        var manualSpans = await repository
            .ListAllManualSpansForViewAsync(viewId, cancellationToken)
            .ConfigureAwait(false);
        var wholeMessages = await repository
            .ListAllWholeMessagesForViewAsync(viewId, cancellationToken)
            .ConfigureAwait(false);

        var ruleExceptions = new List<ViewSnapshotRuleException>();
        // Exceptions are fetched one rule at a time, with a cancellation check before each call; a
        // view with no rules yields an empty exception list.
        foreach (var rule in rules)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var exceptions = await repository
                .ListRuleExceptionsAsync(rule.RuleId, cancellationToken)
                .ConfigureAwait(false);

            foreach (var e in exceptions)
            {
                ruleExceptions.Add(new ViewSnapshotRuleException(
                    e.ExceptionId,
                    e.RuleId,
                    e.MessageId,
                    e.SpanStart,
                    e.SpanEnd));
            }
        }

        // Each rule keeps its Enabled flag, so disabled rules are copied into the snapshot as
        // well.
        return new ViewSnapshotState(
            viewId,
            rules.Select(r => new ViewSnapshotRule(r.RuleId, r.Pattern, r.WholeWord, r.CaseInsensitive, r.Enabled))
                .ToList(),
            manualSpans.Select(s => new ViewSnapshotManualSpan(s.SpanId, s.MessageId, s.SpanStart, s.SpanEnd))
                .ToList(),
            wholeMessages.Select(w => new ViewSnapshotWholeMessage(w.WholeId, w.MessageId)).ToList(),
            ruleExceptions);
    }
}
