using WeltaVio.Core;

namespace WeltaVio.Service.Components;

#region BackupFileRule & BackupRules

/// <summary>
/// A named backup rule: a predicate over a <see cref="RuleInput"/> and the
/// decision to apply when it matches. The rule set covers the hard keep list
/// (SMS/AddressBook/Preferences/app containers) and explicit stub prefixes
/// (Camera Roll, Wireless, Mail, Voicemail, Cache, Safari, Health).
///
/// Rules are evaluated against the <b>logical</b> path (after the domain
/// prefix) so the same rule set works for both device-driven Finder/libimobiledevice
/// enumeration (full device path) and manifest-driven classification (domain +
/// relative path). The order of rules in <see cref="BackupRules.AllRules"/>
/// follows keep-list-first priority: a path that hits any keep rule is
/// returned as Keep regardless of later stub prefixes.
/// </summary>
public sealed record BackupFileRule(
	string Name,
	RuleDecision Decision,
	Func<RuleInput, bool> Matches);

public static class BackupRules
{
	public static IReadOnlyList<BackupFileRule> AllRules { get; } = BuildRules();

	/// <summary>
	/// Entries are evaluated top to bottom and the first match wins. A new rule must go above any
	/// rule that would otherwise claim its paths, and a stub rule placed above a keep rule
	/// overrides that keep.
	/// </summary>
	private static List<BackupFileRule> BuildRules() => new()
	{
		// === KEEP_BACKUPD_STAGING ============================================
		// Files staged by the backup daemon are always kept.
		new BackupFileRule(
			Name: "Keep_BackupdStaging",
			Decision: RuleDecision.Keep,
			Matches: i => LogicalStartsWith(i, "Staging/")),

		// === KEEP_MANIFEST_AND_STATUS =======================================
		// Manifest.* and Status.plist are the restore contract; never stubbed.
		new BackupFileRule(
			Name: "Keep_ManifestAndStatus",
			Decision: RuleDecision.Keep,
			Matches: i => LogicalEndsWithAny(i,
				"/Manifest.db", "/Manifest.plist", "/Info.plist", "/Status.plist")
				|| (i.LogicalPath is "Manifest.db" or "Manifest.plist"
				                   or "Info.plist" or "Status.plist")),

		// === KEEP_SMS_DATABASE ==============================================
		// Library/SMS/ under the logical path or HomeDomain, plus the
		// AppDomain-com.apple.MobileSMS domain.
		new BackupFileRule(
			Name: "Keep_SmsDatabase",
			Decision: RuleDecision.Keep,
			Matches: i => LogicalStartsWith(i, "Library/SMS/")
			              || (i.Domain == "HomeDomain" && i.RelativePath.StartsWith("Library/SMS/", StringComparison.Ordinal))
			              || i.Domain == "AppDomain-com.apple.MobileSMS"),

		// === KEEP_SMS_ATTACHMENTS ===========================================
		// Message attachments, whether addressed by logical path or stored
		// under MediaDomain / HomeDomain.
		new BackupFileRule(
			Name: "Keep_SmsAttachments",
			Decision: RuleDecision.Keep,
			Matches: i => LogicalStartsWith(i, "Library/SMS/Attachments/")
			              || (i.Domain == "MediaDomain" && i.RelativePath.StartsWith("Library/SMS/Attachments/", StringComparison.Ordinal))
			              || (i.Domain == "HomeDomain" && i.RelativePath.StartsWith("Library/SMS/Attachments/", StringComparison.Ordinal))),

		// === KEEP_ADDRESSBOOK ===============================================
		new BackupFileRule(
			Name: "Keep_AddressBook",
			Decision: RuleDecision.Keep,
			Matches: i => LogicalStartsWithAny(i,
				"Library/AddressBook/",
				"Library/Application Support/AddressBook/")
				|| (i.Domain == "HomeDomain" && (i.RelativePath.StartsWith("Library/AddressBook/", StringComparison.Ordinal)
				                                || i.RelativePath.StartsWith("Library/Application Support/AddressBook/", StringComparison.Ordinal)))),

		// === KEEP_PREFERENCES ==============================================
		// Library/Preferences/ is kept unless the domain is one of the stub
		// domains; HomeDomain and AppDomain-com.apple.Preferences preferences
		// are always kept.
		new BackupFileRule(
			Name: "Keep_Preferences",
			Decision: RuleDecision.Keep,
			Matches: i => (LogicalStartsWith(i, "Library/Preferences/") && !IsStubDomain(i.Domain))
			              || (i.Domain == "HomeDomain" && i.RelativePath.StartsWith("Library/Preferences/", StringComparison.Ordinal))
			              || i.Domain == "AppDomain-com.apple.Preferences"),

		// === KEEP_MESSAGES_CONTAINER ========================================
		// Files inside a container whose UUID is in KeepContainerUuids are kept.
		// LogicalPath form: "Containers/Data/Application/<UUID>/Library/SMS/...".
		new BackupFileRule(
			Name: "Keep_MessagesContainer",
			Decision: RuleDecision.Keep,
			Matches: i => i.KeepContainerUuids.Count > 0
			              && i.ContainerDataUuid != null
			              && i.KeepContainerUuids.Contains(i.ContainerDataUuid)),

		// === STUB_CAMERA_ROLL ==============================================
		// Camera Roll media is stubbed.
		new BackupFileRule(
			Name: "Stub_CameraRoll",
			Decision: RuleDecision.Stub,
			Matches: i => LogicalStartsWithAny(i,
				"Media/DCIM/",
				"Media/PhotoData/",
				"Media/Photos/")
				|| i.Domain == "CameraRollDomain"
				|| (i.Domain == "MediaDomain"
				    && (i.RelativePath.StartsWith("DCIM/", StringComparison.Ordinal)
				        || i.RelativePath.StartsWith("PhotoData/", StringComparison.Ordinal)
				        || i.RelativePath.StartsWith("Photos/", StringComparison.Ordinal)))),

		// === STUB_WIRELESS =====================================================
		new BackupFileRule(
			Name: "Stub_Wireless",
			Decision: RuleDecision.Stub,
			Matches: i => LogicalStartsWith(i, "wireless/") || i.Domain == "WirelessDomain"),

		// === STUB_MAIL =========================================================
		new BackupFileRule(
			Name: "Stub_Mail",
			Decision: RuleDecision.Stub,
			Matches: i => LogicalStartsWith(i, "Library/Mail/") || i.Domain == "HomeDomain" && i.RelativePath.StartsWith("Library/Mail/", StringComparison.Ordinal)),

		// === STUB_VOICEMAIL ====================================================
		new BackupFileRule(
			Name: "Stub_Voicemail",
			Decision: RuleDecision.Stub,
			Matches: i => LogicalStartsWith(i, "Library/Voicemail/") || i.Domain == "HomeDomain" && i.RelativePath.StartsWith("Library/Voicemail/", StringComparison.Ordinal)),

		// === STUB_CACHES =======================================================
		new BackupFileRule(
			Name: "Stub_Caches",
			Decision: RuleDecision.Stub,
			Matches: i => LogicalStartsWith(i, "Library/Caches/")
			              || LogicalContainsSegment(i, "/Library/Caches/") && !IsContainerPath(i.LogicalPath)
			              || i.Domain == "HomeDomain" && i.RelativePath.StartsWith("Library/Caches/", StringComparison.Ordinal)
			              || i.Domain.StartsWith("AppDomain", StringComparison.Ordinal) && i.RelativePath.StartsWith("Library/Caches/", StringComparison.Ordinal)),

		// === STUB_SAFARI =======================================================
		new BackupFileRule(
			Name: "Stub_Safari",
			Decision: RuleDecision.Stub,
			Matches: i => LogicalStartsWithAny(i, "Library/Safari/", "Library/Cookies/")
			              || (i.Domain == "HomeDomain" && (i.RelativePath.StartsWith("Library/Safari/", StringComparison.Ordinal)
			                                               || i.RelativePath.StartsWith("Library/Cookies/", StringComparison.Ordinal)))),

		// === STUB_HEALTH =======================================================
		new BackupFileRule(
			Name: "Stub_Health",
			Decision: RuleDecision.Stub,
			Matches: i => LogicalStartsWith(i, "Library/Health/") || i.Domain == "HealthDomain"),

		// === STUB_APP_CONTAINER_GENERIC ========================================
		// When a keep set is supplied, any app data container that is not in
		// KeepContainerUuids is stubbed.
		new BackupFileRule(
			Name: "Stub_OtherAppContainer",
			Decision: RuleDecision.Stub,
			Matches: i => i.KeepContainerUuids.Count > 0
			              && LogicalStartsWith(i, "Containers/Data/Application/")
			              && i.ContainerDataUuid != null
			              && !i.KeepContainerUuids.Contains(i.ContainerDataUuid)),

		// === STUB_SHARED_APP_GROUP =============================================
		new BackupFileRule(
			Name: "Stub_SharedAppGroup",
			Decision: RuleDecision.Stub,
			Matches: i => i.KeepContainerUuids.Count > 0
			              && LogicalStartsWith(i, "Containers/Shared/AppGroup/")
			              && i.ContainerDataUuid != null
			              && !i.KeepContainerUuids.Contains(i.ContainerDataUuid)),
	};

	// ----- Helpers ------------------------------------------------------
	private static bool IsStubDomain(string domain) =>
		domain == "WirelessDomain" || domain == "CameraRollDomain" || domain == "HealthDomain";

	/// <summary>
	/// Stub_Caches uses this so a "/Library/Caches/" segment inside an app or app-group container
	/// is left to the container rules. Those rules decide by UUID.
	/// </summary>
	private static bool IsContainerPath(string logicalPath) =>
		logicalPath.StartsWith("Containers/Data/Application/", StringComparison.Ordinal)
		|| logicalPath.StartsWith("Containers/Shared/AppGroup/", StringComparison.Ordinal);

	/// <summary>
	/// Every comparison here is ordinal and case-sensitive, so "library/sms/" does not match
	/// "Library/SMS/".
	/// </summary>
	private static bool LogicalStartsWith(RuleInput i, string prefix) =>
		i.LogicalPath.StartsWith(prefix, StringComparison.Ordinal);

	private static bool LogicalStartsWithAny(RuleInput i, params string[] prefixes)
	{
		foreach (var p in prefixes)
		{
			if (i.LogicalPath.StartsWith(p, StringComparison.Ordinal)) return true;
		}
		return false;
	}

	private static bool LogicalEndsWithAny(RuleInput i, params string[] suffixes)
	{
		foreach (var s in suffixes)
		{
			if (i.LogicalPath.EndsWith(s, StringComparison.Ordinal)) return true;
		}
		return false;
	}

	/// <summary>
	/// This is an ordinary substring match, not a segment match. The leading and trailing slashes
	/// in the argument are what restrict it to whole path segments.
	/// </summary>
	private static bool LogicalContainsSegment(RuleInput i, string segment) =>
		i.LogicalPath.Contains(segment, StringComparison.Ordinal);

	/// <summary>
	/// This set is never read; the engine uses its own EmptySet.
	/// </summary>
	private static readonly IReadOnlySet<string> EmptySet =
		new HashSet<string>(StringComparer.Ordinal);
}

#endregion

#region CriticalBackupFileStubException & BackupRulesEngine

/// <summary>
/// Thrown when a rule attempts to emit <see cref="RuleDecision.Stub"/> for a
/// path containing one of the critical file suffixes checked by
/// <see cref="BackupRulesEngine"/>. This indicates a programming error: the
/// caller should refuse to commit the resulting snapshot.
/// </summary>
public sealed class CriticalBackupFileStubException : InvalidOperationException
{
	public string LogicalPath { get; }

	/// <summary>
	/// LogicalPath is kept separately from the message, so callers can report the offending path
	/// without parsing text.
	/// </summary>
	public CriticalBackupFileStubException(string logicalPath, string message)
		: base(message)
	{
		LogicalPath = logicalPath;
	}
}

/// <summary>
/// Evaluator: takes a single rule input and the rule list (defaulting to
/// <see cref="BackupRules.AllRules"/>) and produces a
/// <see cref="ClassificationResult"/> describing the first matching rule.
///
/// The engine maintains thread-safe counters of unmatched paths and a
/// per-rule <see cref="RuleFireCounts"/> dictionary.
/// </summary>
public sealed class BackupRulesEngine
{
	public const string UnmatchedRuleName = "(unmatched)";

	private readonly IReadOnlyList<BackupFileRule> _rules;
	private long _unmatchedCount;
	private readonly System.Collections.Concurrent.ConcurrentDictionary<string, long> _ruleFireCounts
		= new(StringComparer.Ordinal);

	/// <summary>How many paths fell through every rule (inputs that matched nothing).</summary>
	public long UnmatchedCount => Interlocked.Read(ref _unmatchedCount);

	/// <summary>Per-rule fire counts (concurrent dictionary).</summary>
	public IReadOnlyDictionary<string, long> RuleFireCounts => _ruleFireCounts;

	/// <summary>
	/// <param name="rules">Use a non-default rule list only in tests; production passes the default.</param>
	/// </summary>
	public BackupRulesEngine(IReadOnlyList<BackupFileRule>? rules = null)
	{
		// A null list falls back to the shared static rule set. The list is not copied, so a
		// caller-supplied list must not change while the engine runs.
		_rules = rules ?? BackupRules.AllRules;
	}

	#region Classification entry points

	/// <summary>
	/// Classify a path as it appears on the device (Finder/libimobiledevice
	/// enumeration). The path is normalized to its logical form and the
	/// container UUID is extracted from it; <paramref name="keepContainerUuids"/>
	/// enables the container keep and stub rules.
	/// </summary>
	public RuleDecision ClassifyDevicePath(string devicePath, IReadOnlySet<string>? keepContainerUuids)
	{
		return ClassifyDevicePathWithRule(devicePath, keepContainerUuids).Decision;
	}

	public ClassificationResult ClassifyDevicePathWithRule(string devicePath, IReadOnlySet<string>? keepContainerUuids)
	{
		var logical = BackupPathNormalizer.ToLogicalPath(devicePath);
		var uuid = BackupPathNormalizer.ExtractContainerUuid(logical);
		// Device paths carry no domain. Every Domain/RelativePath branch in the rules compares
		// against empty strings and fails, so only logical-path checks can match.
		var input = new RuleInput(logical, string.Empty, string.Empty, uuid, keepContainerUuids);
		return Classify(input);
	}

	/// <summary>
	/// Classify an entry from an iOS <c>Manifest.db</c> <c>Files</c> row,
	/// where Domain and RelativePath are separate columns.
	/// </summary>
	public RuleDecision ClassifyManifestEntry(string domain, string relativePath)
	{
		return ClassifyManifestEntryWithRule(domain, relativePath).Decision;
	}

	public ClassificationResult ClassifyManifestEntryWithRule(string domain, string relativePath)
	{
		var dom = domain ?? string.Empty;
		var rel = relativePath ?? string.Empty;
		// The relative path doubles as the logical path, so prefix rules such as "Library/SMS/"
		// match manifest rows in any domain. A null domain or path becomes empty, so the rules
		// never see null. The UUID is null and the set empty, so the container rules cannot fire
		// here.
		var input = new RuleInput(rel, dom, rel, null, EmptySet);
		return Classify(input);
	}

	#endregion

	#region Core evaluator

	/// <summary>
	/// Returns on the first matching rule, so list order is the priority: keep rules sit above stub
	/// rules, and a path matched by both is kept. Each input bumps exactly one counter, either a
	/// rule name or UnmatchedRuleName.
	/// </summary>
	private ClassificationResult Classify(RuleInput input)
	{
		foreach (var rule in _rules)
		{
			if (!rule.Matches(input)) continue;

			AssertInvariants(input, rule.Decision);
			// Both AddOrUpdate calls may run concurrently from many threads. The update delegate
			// can be retried under contention, so it must stay a pure increment with no side
			// effects.
			_ruleFireCounts.AddOrUpdate(rule.Name, 1L, static (_, v) => v + 1L);
			return new ClassificationResult(rule.Decision, rule.Name);
		}

		// UnmatchedCount and the "(unmatched)" entry in RuleFireCounts are updated separately and
		// are not read atomically together. A reader may briefly see them differ by one.
		Interlocked.Increment(ref _unmatchedCount);
		_ruleFireCounts.AddOrUpdate(UnmatchedRuleName, 1L, static (_, v) => v + 1L);
		// A path no rule matches is kept, not stubbed, so a gap in the rules never loses data. It
		// is still counted separately, so gaps show up in UnmatchedCount.
		return new ClassificationResult(RuleDecision.Keep, UnmatchedRuleName);
	}

	/// <summary>
	/// This runs after a rule has matched and before its fire count is recorded. A Stub decision
	/// for a critical file therefore throws and is never counted. Keep decisions are never checked.
	/// </summary>
	private static void AssertInvariants(RuleInput input, RuleDecision decision)
	{
		if (decision != RuleDecision.Stub) return;
		foreach (var suffix in CriticalFileSuffixes)
		{
			// This is a substring test despite the list's name. A logical path holding the entry
			// anywhere, such as one inside a container, is also protected.
			if (!input.LogicalPath.Contains(suffix, StringComparison.Ordinal)) continue;
			throw new CriticalBackupFileStubException(
				input.LogicalPath,
				$"INVARIANT VIOLATION: critical iOS data file would be stubbed (data loss). "
				+ $"LogicalPath={input.LogicalPath}");
		}
	}

	// Manifest entries carry no keep set. With an empty set the container
	// keep and stub rules, which require a non-empty set, never fire.
	private static readonly IReadOnlySet<string> EmptySet = new HashSet<string>(StringComparer.Ordinal);

	// No rule may produce RuleDecision.Stub for a path containing any of these;
	// AssertInvariants throws CriticalBackupFileStubException on a violation.
	private static readonly string[] CriticalFileSuffixes =
	{
		// Sent + received text messages.
		"Library/SMS/ChatStorage.sqlite",
		// Primary AddressBook store.
		"Library/AddressBook/AddressBook.sqlitedb",
		// Image store for AddressBook.
		"Library/AddressBook/AddressBookImages.sqlitedb",
	};

	#endregion
}

#endregion
