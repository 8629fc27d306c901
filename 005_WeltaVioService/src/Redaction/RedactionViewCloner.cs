using WeltaVio.Core.Interfaces.Redaction;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// Copies every rule, rule-exception, manual span, and whole-message row from
/// a source redaction view to a freshly-seeded one in a single orchestration step.
/// </summary>
/// <remarks>
/// Each cloned row gets a NEW id via <see cref="Guid.NewGuid"/>; the new view
/// id is the only foreign key the clone carries from outside the source.
/// Exceptions are re-attached to the cloned rule id via an ID translation map
/// built during the rule-clone pass.
/// </remarks>
internal static class RedactionViewCloner
{
	/// <summary>
	/// Walks the source view and writes a structural copy into the new view.
	/// </summary>
	/// <param name="repository">Repository to drive the inserts through.</param>
	/// <param name="sourceViewId">View id whose content is being copied.</param>
	/// <param name="newViewId">Fresh view id to receive the clone.</param>
	/// <param name="now">Timestamp applied as <c>CreatedAt</c> / <c>ModifiedAt</c> / <c>MarkedAt</c> on cloned rows.</param>
	/// <param name="cancellationToken">Cooperative cancellation token.</param>
	/// <returns>Counts of each row type the clone wrote; useful for caller-side logging.</returns>
	public static async Task<RedactionCloneCounts> CloneAsync(
		IRedactionRepository repository,
		string sourceViewId,
		string newViewId,
		DateTime now,
		CancellationToken cancellationToken)
	{
		IReadOnlyList<RedactionRuleRow> sourceRules = await repository.ListRulesAsync(sourceViewId, cancellationToken).ConfigureAwait(false);
		// Ordinal comparison keeps rule ids matched byte for byte; the capacity is sized to the
		// rule count because every source rule adds exactly one entry.
		Dictionary<string, string> ruleIdMap = new Dictionary<string, string>(sourceRules.Count, StringComparer.Ordinal);
		foreach (RedactionRuleRow sourceRule in sourceRules)
		{
			cancellationToken.ThrowIfCancellationRequested();
			string cloneRuleId = Guid.NewGuid().ToString();
			// The mapping is recorded before the insert, so if the insert throws the map already
			// holds an id whose rule was never written.
			ruleIdMap[sourceRule.RuleId] = cloneRuleId;

			// Pattern and flags, including Enabled, are copied as they stand, so a disabled rule
			// stays disabled in the clone; only the timestamps are reset to now.
			RedactionRuleRow cloneRule = new RedactionRuleRow(
				RuleId: cloneRuleId,
				ViewId: newViewId,
				Pattern: sourceRule.Pattern,
				WholeWord: sourceRule.WholeWord,
				CaseInsensitive: sourceRule.CaseInsensitive,
				Enabled: sourceRule.Enabled,
				CreatedAt: now,
				UpdatedAt: now);
			// Inserts run one by one with no transaction in this method, so a failure or
			// cancellation partway leaves the new view partially filled.
			await repository.InsertRuleAsync(cloneRule, cancellationToken).ConfigureAwait(false);
		}

		// Exceptions ride on their parent rule, so they are copied in a second
		// pass once every rule's NEW id is known.
		foreach (KeyValuePair<string, string> entry in ruleIdMap)
		{
			cancellationToken.ThrowIfCancellationRequested();
			(string sourceRuleId, string newRuleId) = entry;
			IReadOnlyList<RedactionRuleExceptionRow> sourceExceptions = await repository.ListRuleExceptionsAsync(sourceRuleId, cancellationToken).ConfigureAwait(false);
			foreach (RedactionRuleExceptionRow sourceException in sourceExceptions)
			{
				// Exceptions keep the same message id and span bounds; only their id and parent
				// rule id change.
				RedactionRuleExceptionRow cloneException = new RedactionRuleExceptionRow(
					ExceptionId: Guid.NewGuid().ToString(),
					RuleId: newRuleId,
					MessageId: sourceException.MessageId,
					SpanStart: sourceException.SpanStart,
					SpanEnd: sourceException.SpanEnd);
				await repository.InsertRuleExceptionAsync(cloneException, cancellationToken).ConfigureAwait(false);
			}
		}

		// Manual spans and whole-message marks are flat: repoint ViewId and
		// carry the message and span fields through.
		IReadOnlyList<RedactionManualSpanRow> sourceSpans = await repository.ListAllManualSpansForViewAsync(sourceViewId, cancellationToken).ConfigureAwait(false);
		foreach (RedactionManualSpanRow sourceSpan in sourceSpans)
		{
			cancellationToken.ThrowIfCancellationRequested();
			RedactionManualSpanRow cloneSpan = new RedactionManualSpanRow(
				SpanId: Guid.NewGuid().ToString(),
				ViewId: newViewId,
				MessageId: sourceSpan.MessageId,
				SpanStart: sourceSpan.SpanStart,
				SpanEnd: sourceSpan.SpanEnd,
				CreatedAt: now);
			await repository.InsertManualSpanAsync(cloneSpan, cancellationToken).ConfigureAwait(false);
		}

		IReadOnlyList<RedactionWholeMessageRow> sourceWholes = await repository.ListAllWholeMessagesForViewAsync(sourceViewId, cancellationToken).ConfigureAwait(false);
		foreach (RedactionWholeMessageRow sourceWhole in sourceWholes)
		{
			cancellationToken.ThrowIfCancellationRequested();
			RedactionWholeMessageRow cloneWhole = new RedactionWholeMessageRow(
				WholeId: Guid.NewGuid().ToString(),
				ViewId: newViewId,
				MessageId: sourceWhole.MessageId,
				CreatedAt: now);
			await repository.InsertWholeMessageAsync(cloneWhole, cancellationToken).ConfigureAwait(false);
		}

		// The counts come from the source lists, not from confirmed inserts; they only match what
		// was written because any failed insert throws before this point. Rule exceptions have no
		// count here.
		return new RedactionCloneCounts(
			RuleCount: sourceRules.Count,
			SpanCount: sourceSpans.Count,
			WholeCount: sourceWholes.Count);
	}
}

/// <summary>
/// Counts of each row type that <see cref="RedactionViewCloner.CloneAsync"/>
/// wrote into the destination view.
/// </summary>
/// <param name="RuleCount">Number of cloned rules (exceptions are not counted separately).</param>
/// <param name="SpanCount">Number of cloned manual spans.</param>
/// <param name="WholeCount">Number of cloned whole-message marks.</param>
internal readonly record struct RedactionCloneCounts(int RuleCount, int SpanCount, int WholeCount);
