namespace Shared.Environment;

using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Threading;

/// <summary>Conventions the runtime reads from the environment.</summary>
public static class EnvironmentalTruth
{
    /// <summary>The ONE environment variable a workspace sets.</summary>
    /// <remarks>
    /// A workspace's storage, database, port and activation scheme all derive from this single
    /// variable, and an individual axis variable may still override any one axis.
    /// </remarks>
    public const string WorkspaceVariable = "WORKSPACE_NAME";

    /// <summary>The workspace an unset <see cref="WorkspaceVariable"/> resolves to.</summary>
    public const string NoWorkspace = "default";

    /// <summary>Where a non-default workspace's storage lives, beneath the machine root.</summary>
    /// <remarks>
    /// The default workspace stores directly in the machine root so a checkout that has never
    /// heard of workspaces keeps using the machine state it already has. A named workspace is
    /// kept clear of it under this directory.
    /// </remarks>
    public const string WorkspaceSegment = "workspaces";

    /// <summary>The lowest port a workspace can claim.</summary>
    private const int PortBase = 20000;

    /// <summary>How many distinct ports workspaces are spread across.</summary>
    private const int PortSpan = 10000;

    /// <summary>Separates the parts a derived port is hashed from.</summary>
    /// <remarks>
    /// 0x1F is the ASCII unit separator - a control character that never occurs inside a
    /// purpose, a user name or a workspace name, so no two different inputs can concatenate
    /// to the same key.
    /// </remarks>
    private const char KeySeparator = '\u001F';

    /// <summary>The scheme a weltavio build with no workspace registers.</summary>
    /// <remarks>Named workspaces append their suffix: <c>weltavio-&lt;sanitized&gt;</c>.</remarks>
    public const string ActivationSchemeStem = "weltavio";

    /// <summary>
    /// The longest suffix a scheme may carry.
    /// </summary>
    public const int ActivationSuffixMaxLength = 63;

    /// <summary>The directory every machine-scoped temporary file lives in.</summary>
    public const string TempContainer = "WeltaVio";

    /// <summary>How many times <see cref="TryDeleteDirectory"/> tries before giving up.</summary>
    private const int DeleteAttempts = 5;

    /// <summary>Reports a temporary directory that could not be removed.</summary>
    public static event Action<string, Exception> DeleteFailed;

    /// <summary>Returns the environment variable that names one scope axis.</summary>
    public static string VariableFor(ScopeAxis axis) => axis switch
    {
        ScopeAxis.Storage => "WORKSPACE_STORAGE",
        ScopeAxis.Database => "WORKSPACE_DATABASE",
        ScopeAxis.Port => "WORKSPACE_PORT",
        _ => throw new ArgumentOutOfRangeException(nameof(axis), axis, null),
    };

    /// <summary>Reads one environment variable.</summary>
    public static string Get(string name) => Environment.GetEnvironmentVariable(name);

    /// <summary>Returns true when a variable is set to something non-empty.</summary>
    public static bool Has(string name) => !string.IsNullOrWhiteSpace(Get(name));

    /// <summary>Sets one environment variable.</summary>
    public static void Set(string name, string value) => Environment.SetEnvironmentVariable(name, value);

    /// <summary>Expands <c>%VAR%</c> tokens in a value read from the environment.</summary>
    public static string Expand(string value) => Environment.ExpandEnvironmentVariables(value);

    /// <summary>The local application data folder.</summary>
    /// <remarks>
    /// Read from the variable first so a value set in the environment is observed too.
    /// </remarks>
    public static string LocalAppDataFolder() =>
        Get("LOCALAPPDATA") ?? Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);

    /// <summary>The user's home folder.</summary>
    public static string UserProfileFolder() =>
        Get("USERPROFILE") ?? Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);

    /// <summary>The current Windows user's SID, or the user name where no SID is available.</summary>
    public static string User => ResolveUser();

    /// <summary>
    /// Resolves <see cref="User"/> through the Windows security API, falling back to
    /// <see cref="Environment.UserName"/> off Windows or when the identity cannot be read.
    /// </summary>
    private static string ResolveUser()
    {
        // Off Windows there is no SID, so the user name serves as the key.
        if (!OperatingSystem.IsWindows())
        {
            return Environment.UserName;
        }

        try
        {
            using WindowsIdentity identity = WindowsIdentity.GetCurrent();
            // A token with no user SID still yields the user name rather than null.
            return identity.User?.Value ?? Environment.UserName;
        }

        catch (Exception ex) when (ex is UnauthorizedAccessException or InvalidOperationException)
        {
            return Environment.UserName; //// nothing usable remains - degrade rather than throw.
        }
    }

    /// <summary>The workspace this process is operating in.</summary>
    public static string CurrentWorkspace => ResolveWorkspace(Get(WorkspaceVariable), AppContext.BaseDirectory);

    /// <summary>The scope this process is operating in - one name per axis.</summary>
    /// <remarks>
    /// An axis's own variable wins over the workspace for that axis alone, so overriding one
    /// does not displace the others - that independence is the whole reason they are axes.
    /// </remarks>
    public static WorkspaceScope CurrentScope => ResolveScope(CurrentWorkspace);

    /// <summary>Resolves a per-axis scope from the <see cref="WorkspaceVariable"/> convention.</summary>
    public static WorkspaceScope ResolveScope(string workspace) => new(
        Axis(ScopeAxis.Storage, workspace),
        Axis(ScopeAxis.Database, workspace),
        Axis(ScopeAxis.Port, workspace));

    /// <summary>Reads one axis's own variable, falling back to the workspace.</summary>
    private static string Axis(ScopeAxis axis, string workspace)
    {
        string overridden = Get(VariableFor(axis));

        // A blank override counts as unset, and a set one is trimmed, so " alpha " and "alpha"
        // name the same axis value.
        return string.IsNullOrWhiteSpace(overridden) ? workspace : overridden.Trim();
    }

    /// <summary>Resolves the workspace for a given name, falling back to the checkout.</summary>
    /// <remarks>
    /// An explicit name wins. Otherwise the root of the worktree containing this copy is the
    /// workspace: a second worktree of the same repository thereby gets its own storage with no
    /// configuration at all, because that is precisely what a worktree is for.
    /// </remarks>
    public static string ResolveWorkspace(string overrideName, string basePath)
    {
        // A whitespace-only name counts as unset and falls through to the worktree lookup.
        if (!string.IsNullOrWhiteSpace(overrideName))
        {
            return overrideName.Trim();
        }

        string root = WorktreeRoot(basePath);

        // The worktree folder's own name becomes the workspace. With .git in C:\src\feature-x, a
        // base path of C:\src\feature-x\bin\Debug resolves to "feature-x".
        // A main checkout's .git is a directory; it keeps the default workspace.
        return root is null || Directory.Exists(Path.Combine(root, ".git")) ? NoWorkspace : Path.GetFileName(root);
    }

    /// <summary>The worktree root above a path, or null when none contains it.</summary>
    /// <remarks>
    /// A worktree's <c>.git</c> is a file while a checkout's is a directory - accepting both is
    /// what lets a second worktree be distinguished at all.
    /// </remarks>
    public static string WorktreeRoot(string basePath)
    {
        try
        {
            // Starts at the base path itself and climbs until Parent is null at the filesystem
            // root.
            for (DirectoryInfo current = new(basePath); current is not null; current = current.Parent)
            {
                string marker = Path.Combine(current.FullName, ".git");

                if (Directory.Exists(marker) || File.Exists(marker))
                {
                    return current.FullName;
                }
            }
        }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return null; //// an unreadable ancestor degrades to NoWorkspace - never fails startup.
        }

        return null;
    }

    /// <summary>
    /// A port in <c>20000-29999</c>, derived from the current user, the current workspace's port
    /// axis and <paramref name="purpose"/>.
    /// </summary>
    /// <remarks>
    /// Deterministic rather than sampled, so the same inputs always land on the same port and
    /// nothing has to be stored. The result is stable per user; a second profile on the same
    /// machine may still be given its own <see cref="WorkspaceVariable"/>.
    /// </remarks>
    public static int PortFor(string purpose) => PortFor(purpose, CurrentScope.Port, User);

    /// <summary>A workspace-port value, for tests that need a port off the current workspace.</summary>
    public static int PortFor(string purpose, string workspace, string user = "")
    {
        // Only purpose is required. User and workspace may be empty and are still hashed.
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);

        // SHA-256 yields the same digest in every process and on every run, so a port stays put
        // across restarts. A null user or workspace interpolates as empty and so keys the same as
        // "".
        byte[] digest = SHA256.HashData(Encoding.UTF8.GetBytes($"{user}{KeySeparator}{workspace}{KeySeparator}{purpose}"));

        // The uint read cannot be negative, so the remainder is always 0-9999 and the port
        // 20000-29999. A first word of 123456789 leaves 6789, giving port 26789. BitConverter
        // reads the bytes in the machine's byte order. Different keys can still land on one port,
        // since only 10000 values exist.
        return PortBase + (int)(BitConverter.ToUInt32(digest, 0) % PortSpan);
    }

    /// <summary>The current storage scope's root beneath a machine root.</summary>
    public static string RootFor(string machineRoot) => RootFor(machineRoot, CurrentScope.Storage);

    /// <summary>A workspace's storage root, beneath the machine root.</summary>
    public static string RootFor(string machineRoot, string workspace)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(machineRoot);

        // The comparison is exact and case-sensitive, so "Default" gets its own folder.
        // RootFor(@"C:\data", "feat") gives C:\data\workspaces\feat.
        return workspace == NoWorkspace
            ? machineRoot
            : Path.Combine(machineRoot, WorkspaceSegment, workspace);
    }

    /// <summary>
    /// The URL scheme this process's browser deliveries are owned by: the scheme stem, then
    /// <c>-</c> and the sanitized workspace.
    /// </summary>
    /// <remarks>
    /// Two workspaces' builds must not share one scheme, so a named workspace gets its own;
    /// the default workspace keeps the bare stem.
    /// </remarks>
    public static string ActivationScheme => ActivationSchemeFor(CurrentWorkspace);

    /// <summary>The scheme a given workspace's build registers.</summary>
    public static string ActivationSchemeFor(string workspace)
    {
        if (workspace == NoWorkspace)
        {
            return ActivationSchemeStem;
        }

        string suffix = SanitizeSchemeSuffix(workspace);

        // A workspace made only of separators, such as "__..", sanitizes to nothing and shares the
        // bare stem with the default workspace.
        return suffix.Length == 0 ? ActivationSchemeStem : $"{ActivationSchemeStem}-{suffix}";
    }

    /// <summary>Lower-cases a workspace to a scheme suffix: <c>[a-z0-9.-]</c> only,
    /// and it does not begin with a separator or underscore.</summary>
    /// <remarks>
    /// Then bounded to <see cref="ActivationSuffixMaxLength"/> characters.
    /// </remarks>
    private static string SanitizeSchemeSuffix(string workspace)
    {
        StringBuilder builder = new(workspace.Length);

        // Invariant lowering keeps the result independent of the machine's culture. Any character
        // still outside ASCII letters and digits becomes '-'.
        foreach (char ch in workspace.ToLowerInvariant())
        {
            // Each input character yields exactly one output character, so "Feature/Login Fix"
            // becomes "feature-login-fix".
            builder.Append(ch is (>= 'a' and <= 'z') or (>= '0' and <= '9') or '-' or '.' ? ch : '-');
        }

        // Only leading '.', '_' and '-' are removed and trailing ones stay, so "_tmp-" becomes
        // "tmp-".
        string sanitized = builder.ToString().TrimStart('.', '_', '-');

        // The cut comes after trimming, so two names that share their first 63 sanitized
        // characters get the same scheme.
        return sanitized.Length <= ActivationSuffixMaxLength ? sanitized : sanitized[..ActivationSuffixMaxLength];
    }

    /// <summary>
    /// The machine-local temporary directory for a purpose, namespaced by workspace.
    /// </summary>
    /// <remarks>
    /// Temporary storage belongs to one of two nested containers in the system temp folder:
    /// workspace-scoped data under the workspace's root beneath <c>WeltaVio</c>, or
    /// machine-scoped data directly under <c>WeltaVio</c>.
    /// </remarks>
    public static string TempRootFor(string purpose, TempScope scope = TempScope.Workspace) =>
        TempRootFor(purpose, scope, CurrentScope.Storage);

    /// <summary>The stable local temp root for a purpose in an explicit workspace scope.</summary>
    public static string TempRootFor(string purpose, TempScope scope, string workspace)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(purpose);

        // Both scopes share this container. For workspace "feat" and purpose "logs" the path is
        // <temp>\WeltaVio\workspaces\feat\logs, and for Machine scope it is
        // <temp>\WeltaVio\logs.
        string container = Path.Combine(Path.GetTempPath(), TempContainer);

        // For the default workspace RootFor returns the container unchanged, so the Workspace and
        // Machine scopes resolve to the same directory for a given purpose.
        return Path.Combine(scope == TempScope.Machine ? container : RootFor(container, workspace), purpose);
    }

    /// <summary>
    /// Deletes a directory, clearing read-only attributes and retrying through a short lock.
    /// </summary>
    /// <remarks>
    /// A directory tree the application staged itself is only ever locked for an instant, so a
    /// recursive delete must tolerate one rather than throw. The bounded attempts wait
    /// 20+40+60+80ms between them, about 200ms in the worst case; when every attempt fails,
    /// <see cref="DeleteFailed"/> reports the final attempt's exception.
    /// </remarks>
    /// <returns>True when the directory is gone - whether or not it existed.</returns>
    public static bool TryDeleteDirectory(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        for (int attempt = 1; attempt <= DeleteAttempts; attempt++)
        {
            try
            {
                // Checked on every attempt, so a directory that vanished during a retry counts as
                // deleted rather than as a failure.
                if (!Directory.Exists(path))
                {
                    return true;
                }

                // A recursive delete fails on a read-only file, so the attributes are cleared
                // first on every attempt.
                ClearReadOnlyAttributes(path);
                Directory.Delete(path, recursive: true);
                return true;
            }

            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                if (attempt == DeleteAttempts)
                {
                    // Raised only once, after the last attempt. An exception thrown by a handler
                    // propagates out of this method in place of the false result.
                    DeleteFailed?.Invoke(path, ex);
                    return false;
                }

                // Waits 20, 40, 60 and 80ms after attempts one to four. The last attempt returns
                // instead of sleeping.
                Thread.Sleep(20 * attempt);
            }
        }

        // Reached only if DeleteAttempts is below one, when no attempt runs at all.
        return false;
    }

    /// <summary>Clears the read-only attribute a git object or captured file may carry.</summary>
    private static void ClearReadOnlyAttributes(string path)
    {
        // An unreadable entry stops the clearing part-way, and the delete that follows then meets
        // the same problem and reports it.
        try
        {
            foreach (string file in Directory.EnumerateFiles(path, "*", System.IO.SearchOption.AllDirectories))
            {
                FileAttributes attributes = File.GetAttributes(file);

                // Only the read-only bit is removed, and the other attributes are written back as
                // they were.
                if (attributes.HasFlag(FileAttributes.ReadOnly))
                {
                    File.SetAttributes(file, attributes & ~FileAttributes.ReadOnly);
                }
            }
        }

        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            //// The following delete still reports a genuine failure.
        }
    }
}
