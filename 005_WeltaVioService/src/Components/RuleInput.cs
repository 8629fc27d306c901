using System.Collections.Generic;

namespace WeltaVio.Service.Components;

/// <summary>
/// Input to the backup filter decision, pre-extracted from the raw manifest
/// tuple so the rule body stays unit-testable without plist parsing.
/// </summary>
public readonly record struct RuleInput(
    /// <summary>Normalized logical path, e.g. <c>Library/Preferences/com.apple.springboard.plist</c>.</summary>
    string LogicalPath,
    /// <summary>Manifest.db domain column, e.g. <c>HomeDomain</c>.</summary>
    string Domain,
    /// <summary>
    /// Backup-relative path within the domain,
    /// e.g. <c>Library/Preferences/com.apple.Preferences.plist</c>.
    /// </summary>
    string RelativePath,
    /// <summary>UUID lifted from the container path, or null.</summary>
    string? ContainerDataUuid,
    /// <summary>
    /// Per-app keep-UUID set; passed per-call so the evaluator stays immutable and testable.
    /// </summary>
    IReadOnlySet<string> KeepContainerUuids);
