using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Infrastructure;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Keeps the <c>weltavio:</c> launcher registration pointed at the current installation.
/// Starting the host prunes stale registrations and rewrites the registration; stopping it
/// removes it again. When no shell executable is found beside the host, nothing is registered.
/// </summary>
public sealed class ProtocolSchemeRegistrationService : ComponentBase, IHostedService
{
    internal const string ShellExecutableName = "WeltaVio.App.Shell.exe";

    public ProtocolSchemeRegistrationService(IProtocolSchemeRegistrar registrar, ILogger<ProtocolSchemeRegistrationService> logger)
        : base(logger, "ProtocolScheme")
    {
        _registrar = registrar ?? throw new ArgumentNullException(nameof(registrar));
    }

    private readonly IProtocolSchemeRegistrar _registrar;

    /// <inheritdoc />
    public Task StartAsync(CancellationToken cancellationToken)
    {
        // Prune stale registrations whenever we start.
        _registrar.PruneStale();

        // An empty result from the first candidate falls through to the developer layout; the
        // first path that exists wins.
        var shellPath = ResolveShellPath();
        if (shellPath is null)
        {
            // No shell beside this host — the registration is simply not owned here.
            LogDebug("No {Shell} beside the service — skipping scheme registration", ShellExecutableName);
            return Task.CompletedTask;
        }

        _registrar.Register(shellPath);
        return Task.CompletedTask;
    }

    /// <inheritdoc />
    public Task StopAsync(CancellationToken cancellationToken)
    {
        // Unregister runs even when StartAsync found no shell and registered nothing, so it must
        // tolerate an absent registration.
        _registrar.Unregister();
        return Task.CompletedTask;
    }

    /// <summary>
    /// The installed shell executable, if this layout has one, resolved against
    /// <see cref="AppContext.BaseDirectory"/>.
    /// </summary>
    internal static string? ResolveShellPath()
        => ResolveShellPath(AppContext.BaseDirectory);

    /// <summary>
    /// Takes the base directory explicitly so the candidate search can be exercised against any
    /// folder layout.
    /// </summary>
    internal static string? ResolveShellPath(string baseDirectory)
        => ShellCandidates(baseDirectory).FirstOrDefault(File.Exists);

    private static IEnumerable<string> ShellCandidates(string baseDirectory)
    {
        // The real install: the host runs beside the shell.
        yield return Path.Combine(baseDirectory, ShellExecutableName);

        // Developer build layout: the shell lives under its sibling project's bin folder.
        // Walk up to the `bin` folder and mirror the path below it.
        var dir = new DirectoryInfo(baseDirectory.TrimEnd(Path.DirectorySeparatorChar));
        // The names walked past are pushed, so enumerating the stack later yields them outermost
        // first, mirroring the original order below bin.
        var afterBin = new Stack<string>();
        while (dir is not null && !dir.Name.Equals("bin", StringComparison.OrdinalIgnoreCase))
        {
            afterBin.Push(dir.Name);
            dir = dir.Parent;
        }

        // No bin ancestor, or bin with fewer than two parents above it, means no developer layout;
        // only the install candidate is offered.
        if (dir?.Parent?.Parent is null)
        {
            yield break;
        }

        // From X\Svc\bin\Debug\net10.0\ this yields
        // X\WeltaVio.App.Shell\bin\Debug\net10.0\WeltaVio.App.Shell.exe.
        var parts = new List<string> { dir.Parent.Parent.FullName, "WeltaVio.App.Shell", "bin" };
        foreach (var part in afterBin)
        {
            parts.Add(part);
        }

        parts.Add(ShellExecutableName);
        yield return Path.Combine(parts.ToArray());
    }
}
