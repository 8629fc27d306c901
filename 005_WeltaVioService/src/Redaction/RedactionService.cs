using WeltaVio.Core.Interfaces.Redaction;
using WeltaVio.Core.Models.Redaction;
using WeltaVio.Service.Interfaces;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;

namespace WeltaVio.Service.Redaction;

/// <summary>
/// Default <see cref="IRedactionService"/> implementation. Composes three focused
/// internal sub-services &mdash; <see cref="RedactionViewService"/>, <see cref="RedactionRuleService"/>,
/// and <see cref="RedactionResolutionService"/> &mdash; which each carry one cluster of
/// related responsibilities. This class is therefore a coordinator that wires the
/// interface surface to the right sub-service and forwards every call.
/// </summary>
public sealed class RedactionService :
    IRedactionService,
    IRedactionViewService,
    IRedactionRuleService,
    IRedactionResolutionService
{
	private readonly IRedactionViewService _viewService;
	private readonly IRedactionRuleService _ruleService;
	private readonly IRedactionResolutionService _resolutionService;
	private readonly IRedactionRepository _repository;
	private readonly IRedactionEventBroadcaster? _broadcaster;
	private readonly IDeviceContextAccessor? _contextAccessor;
	private readonly ILogger<RedactionService> _logger;

	/// <summary>
	/// Constructor retained so existing two-arg callers continue to compile.
	/// </summary>
	/// <param name="repository">Redaction repository.</param>
	/// <param name="logger">Logger.</param>
	public RedactionService(
		IRedactionRepository repository,
		ILogger<RedactionService> logger)
		: this(repository, logger, broadcaster: null)
	{
	}

	/// <summary>
	/// Constructor that accepts an optional broadcaster. The broadcaster
	/// publishes <c>RedactionViewUpdated</c> after view mutations.
	/// </summary>
	/// <param name="repository">Redaction repository.</param>
	/// <param name="logger">Logger.</param>
	/// <param name="broadcaster">Optional event broadcaster; null disables the push.</param>
	public RedactionService(
		IRedactionRepository repository,
		ILogger<RedactionService> logger,
		IRedactionEventBroadcaster? broadcaster)
		: this(repository, logger, broadcaster, contextAccessor: null, scopeFactory: null)
	{
	}

	/// <summary>
	/// Constructor that accepts an optional <see cref="IServiceScopeFactory"/>,
	/// which is handed to the rule sub-service.
	/// </summary>
	/// <param name="repository">Redaction repository.</param>
	/// <param name="logger">Logger.</param>
	/// <param name="broadcaster">Optional event broadcaster.</param>
	/// <param name="scopeFactory">Optional DI scope factory.</param>
	public RedactionService(
		IRedactionRepository repository,
		ILogger<RedactionService> logger,
		IRedactionEventBroadcaster? broadcaster,
		IServiceScopeFactory? scopeFactory)
		: this(repository, logger, broadcaster, contextAccessor: null, scopeFactory)
	{
	}

	/// <summary>
	/// Full-fan-out constructor. <paramref name="contextAccessor"/> carries the
	/// device UDID through every event publication; when it is null an empty
	/// UDID is published.
	/// </summary>
	/// <param name="repository">Redaction repository.</param>
	/// <param name="logger">Logger.</param>
	/// <param name="broadcaster">Optional event broadcaster.</param>
	/// <param name="contextAccessor">Optional device context accessor for UDID resolution.</param>
	/// <param name="scopeFactory">Optional DI scope factory.</param>
	public RedactionService(
		IRedactionRepository repository,
		ILogger<RedactionService> logger,
		IRedactionEventBroadcaster? broadcaster,
		IDeviceContextAccessor? contextAccessor,
		IServiceScopeFactory? scopeFactory)
	{
		// Only the repository and logger are required; broadcaster, context accessor and scope
		// factory stay optional, and each shorter constructor passes null for the ones it lacks.
		_repository = repository ?? throw new ArgumentNullException(nameof(repository));
		_logger = logger ?? throw new ArgumentNullException(nameof(logger));
		_broadcaster = broadcaster;
		_contextAccessor = contextAccessor;
		// The view sub-service gets the broadcaster directly, while the rule and resolution
		// sub-services publish through BroadcastViewMutationAsync, so a null broadcaster silences
		// all three without each checking it.
		_viewService = new RedactionViewService(repository, broadcaster, contextAccessor, CreateLogger<RedactionViewService>(logger));
		// Handing over the method group binds the delegate to this instance; the rule sub-service
		// never sees the broadcaster or the context accessor, only this callback.
		_ruleService = new RedactionRuleService(repository, scopeFactory, CreateLogger<RedactionRuleService>(logger), BroadcastViewMutationAsync);
		// The resolution sub-service receives both the raw broadcaster and the shared callback, so
		// either route can publish from there.
		_resolutionService = new RedactionResolutionService(repository, broadcaster, contextAccessor, CreateLogger<RedactionResolutionService>(logger), BroadcastViewMutationAsync, (RedactionRuleService)_ruleService);
	}

	/// <inheritdoc />
	public Task<RedactionView> EnsureDefaultViewAsync(string chatId, CancellationToken cancellationToken = default)
		=> _viewService.EnsureDefaultViewAsync(chatId, cancellationToken);

	/// <inheritdoc />
	public Task<IReadOnlyList<RedactionView>> ListViewsAsync(string chatId, bool includeArchived = false, CancellationToken cancellationToken = default)
		=> _viewService.ListViewsAsync(chatId, includeArchived, cancellationToken);

	/// <inheritdoc />
	public Task<RedactionView> CreateViewFromAsync(string chatId, string sourceViewId, string? newName, CancellationToken cancellationToken = default)
		=> _viewService.CreateViewFromAsync(chatId, sourceViewId, newName, cancellationToken);

	/// <inheritdoc />
	public Task<RedactionView> CreateBlankViewAsync(string chatId, string name, CancellationToken cancellationToken = default)
		=> _viewService.CreateBlankViewAsync(chatId, name, cancellationToken);

	/// <inheritdoc />
	public Task RenameViewAsync(string viewId, string newName, CancellationToken cancellationToken = default)
		=> _viewService.RenameViewAsync(viewId, newName, cancellationToken);

	/// <inheritdoc />
	public Task PromoteDefaultViewAsync(string viewId, string name, CancellationToken cancellationToken = default)
		=> _viewService.PromoteDefaultViewAsync(viewId, name, cancellationToken);

	/// <inheritdoc />
	public Task ArchiveViewAsync(string viewId, CancellationToken cancellationToken = default)
		=> _viewService.ArchiveViewAsync(viewId, cancellationToken);

	/// <inheritdoc />
	public Task DeleteArchivedViewAsync(string viewId, CancellationToken cancellationToken = default)
		=> _viewService.DeleteArchivedViewAsync(viewId, cancellationToken);

	/// <inheritdoc />
	public Task MarkViewAsActiveAsync(string viewId, CancellationToken cancellationToken = default)
		=> _viewService.MarkViewAsActiveAsync(viewId, cancellationToken);

	/// <inheritdoc />
	public Task<RedactionView> GetMostRecentlyUsedViewAsync(string chatId, CancellationToken cancellationToken = default)
		=> _viewService.GetMostRecentlyUsedViewAsync(chatId, cancellationToken);

	/// <inheritdoc />
	public Task<IReadOnlyList<RedactionRule>> ListRulesAsync(string viewId, CancellationToken cancellationToken = default)
		=> _ruleService.ListRulesAsync(viewId, cancellationToken);

	/// <inheritdoc />
	public Task<RedactionRule> AddRuleAsync(string viewId, string pattern, bool wholeWord, bool caseInsensitive, CancellationToken cancellationToken = default)
		=> _ruleService.AddRuleAsync(viewId, pattern, wholeWord, caseInsensitive, cancellationToken);

	/// <inheritdoc />
	public Task SetRuleEnabledAsync(string ruleId, bool enabled, CancellationToken cancellationToken = default)
		=> _ruleService.SetRuleEnabledAsync(ruleId, enabled, cancellationToken);

	/// <inheritdoc />
	public Task DeleteRuleAsync(string ruleId, CancellationToken cancellationToken = default)
		=> _ruleService.DeleteRuleAsync(ruleId, cancellationToken);

	/// <inheritdoc />
	public Task<RedactionRuleException> AddRuleExceptionAsync(string ruleId, string messageId, int start, int length, CancellationToken cancellationToken = default)
		=> _ruleService.AddRuleExceptionAsync(ruleId, messageId, start, length, cancellationToken);

	/// <inheritdoc />
	public Task RemoveRuleExceptionAsync(string exceptionId, CancellationToken cancellationToken = default)
		=> _ruleService.RemoveRuleExceptionAsync(exceptionId, cancellationToken);

	/// <inheritdoc />
	public Task<IReadOnlyList<RedactionRuleException>> ListRuleExceptionsAsync(string ruleId, CancellationToken cancellationToken = default)
		=> _ruleService.ListRuleExceptionsAsync(ruleId, cancellationToken);

	/// <inheritdoc />
	public Task<IReadOnlyDictionary<string, int>> CountRuleHitsAsync(string viewId, IReadOnlyCollection<AutoRedactScannableMessage> messages, CancellationToken cancellationToken = default)
		=> _ruleService.CountRuleHitsAsync(viewId, messages, cancellationToken);

	/// <inheritdoc />
	public Task<IReadOnlyDictionary<string, int>> CountRuleHitsForChatAsync(string viewId, string deviceUdid, string chatId, CancellationToken cancellationToken = default)
		=> _ruleService.CountRuleHitsForChatAsync(viewId, deviceUdid, chatId, cancellationToken);

	/// <inheritdoc />
	public Task<IReadOnlyList<string>> ListRuleHitMessagesAsync(string viewId, string ruleId, IReadOnlyCollection<AutoRedactScannableMessage> messages, CancellationToken cancellationToken = default)
		=> _ruleService.ListRuleHitMessagesAsync(viewId, ruleId, messages, cancellationToken);

	/// <inheritdoc />
	public Task<RedactionMark> AddManualSpanAsync(string viewId, string messageId, int start, int length, CancellationToken cancellationToken = default)
		=> _resolutionService.AddManualSpanAsync(viewId, messageId, start, length, cancellationToken);

	/// <inheritdoc />
	public Task<RedactionMark> AddWholeMessageAsync(string viewId, string messageId, CancellationToken cancellationToken = default)
		=> _resolutionService.AddWholeMessageAsync(viewId, messageId, cancellationToken);

	/// <inheritdoc />
	public Task RemoveMarkAsync(string markId, CancellationToken cancellationToken = default)
		=> _resolutionService.RemoveMarkAsync(markId, cancellationToken);

	/// <inheritdoc />
	public Task<IReadOnlyDictionary<string, EffectiveRedactionSet>> ResolveEffectiveRedactionsAsync(string viewId, IReadOnlyCollection<string> messageIds, CancellationToken cancellationToken = default)
		=> _resolutionService.ResolveEffectiveRedactionsAsync(viewId, messageIds, cancellationToken);

	/// <inheritdoc />
	public Task SnapshotAtExportAsync(string viewId, string exportId, string? batesRange, CancellationToken cancellationToken = default)
		=> _resolutionService.SnapshotAtExportAsync(viewId, exportId, batesRange, cancellationToken);

	// --------------------------------------------------------------
	// Internal helpers
	// --------------------------------------------------------------

	/// <summary>
	/// Default broadcast delegate passed into <see cref="RedactionRuleService"/>
	/// and <see cref="RedactionResolutionService"/>. Resolves the parent view's
	/// chat id from the repository when the caller didn't already hold it and
	/// publishes <c>RedactionViewUpdated</c> via the injected broadcaster. No-op
	/// when the broadcaster is not wired.
	/// </summary>
	/// <param name="viewId">Mutated view id.</param>
	/// <param name="chatId">Cached chat id, or empty when not held by the caller.</param>
	/// <param name="cancellationToken">Cooperative cancellation.</param>
	private async Task BroadcastViewMutationAsync(string viewId, string chatId, CancellationToken cancellationToken)
	{
		// With no broadcaster there is nothing to publish, so the chat id lookup below is skipped
		// and costs no repository call.
		if (_broadcaster is null)
		{
			return;
		}

		// A failed publish must not fail the mutation that already succeeded, so every error
		// except cancellation is logged and swallowed here.
		try
		{
			string resolvedChatId = chatId;
			// Callers pass an empty chat id when they do not hold it; null is treated the same
			// way.
			if (string.IsNullOrEmpty(resolvedChatId))
			{
				RedactionViewRow? view = await _repository.GetViewByIdAsync(viewId, cancellationToken).ConfigureAwait(false);
				// If the view cannot be found, nothing is published and no warning is logged.
				if (view is null)
				{
					return;
				}

				resolvedChatId = view.ChatId;
			}

			// Any missing link in the accessor chain yields an empty UDID rather than skipping the
			// publish.
			string deviceUdid = _contextAccessor?.Current?.Device?.Udid ?? string.Empty;
			await _broadcaster.BroadcastViewUpdatedAsync(deviceUdid, viewId, resolvedChatId, cancellationToken).ConfigureAwait(false);
		}
		catch (OperationCanceledException)
		{
			throw;
		}
		catch (Exception ex)
		{
			// Only the view id is logged; the resolved chat id and UDID are left out of the
			// message.
			_logger.LogWarning(ex, "Failed to broadcast RedactionViewUpdated for view {ViewId}", viewId);
		}
	}

	/// <summary>
	/// Returns a logger that forwards into the supplied logger. Used to thread a
	/// single logger dependency into the three sub-services, which each need
	/// their own generic logger type.
	/// </summary>
	/// <typeparam name="T">Generic target type for the returned logger.</typeparam>
	/// <param name="sourceLogger">Underlying source logger.</param>
	/// <returns>A logger of type <typeparamref name="T"/> that forwards every call.</returns>
	private static ILogger<T> CreateLogger<T>(ILogger sourceLogger)
	{
		// Each call wraps the same logger instance, so all three sub-services write under the
		// category of RedactionService rather than their own type.
		return new ForwardingLogger<T>(sourceLogger);
	}

	/// <summary>
	/// Generic forwarding logger wrapper. Forwards every <see cref="ILogger"/> call
	/// to a borrowed inner logger, used to satisfy the generic-type dependency on
	/// the three sub-services without re-resolving from DI.
	/// </summary>
	private sealed class ForwardingLogger<T> : ILogger<T>
	{
		private readonly ILogger _inner;

		public ForwardingLogger(ILogger inner)
		{
			_inner = inner;
		}

		/// <summary>
		/// Every member delegates unchanged, so enabled levels and scopes follow the wrapped
		/// logger's configuration.
		/// </summary>
		public IDisposable? BeginScope<TState>(TState state) where TState : notnull => _inner.BeginScope(state);

		public bool IsEnabled(LogLevel logLevel) => _inner.IsEnabled(logLevel);

		public void Log<TState>(
			LogLevel logLevel,
			EventId eventId,
			TState state,
			Exception? exception,
			Func<TState, Exception?, string> formatter) => _inner.Log(logLevel, eventId, state, exception, formatter);
	}
}
