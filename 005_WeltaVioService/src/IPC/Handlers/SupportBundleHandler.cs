using Microsoft.AspNetCore.Http;
using Microsoft.Data.Sqlite;
using WeltaVio.Core.Infrastructure;
using WeltaVio.Core.IPC.Messages.Requests;
using WeltaVio.Core.Interfaces;
using WeltaVio.Core.Models;
using WeltaVio.Service.Diagnostics;
using WeltaVio.Service.Extensions;
using WeltaVio.Service.Infrastructure;

namespace WeltaVio.Service.IPC.Handlers;

/// <summary>
/// Builds a redacted diagnostic support bundle for the calling user.
/// </summary>
internal static class SupportBundleHandler
{
    /// <summary>
    /// The shell's log subfolder name under the shared data root.
    /// </summary>
    private const string ShellLogsDirectoryName = "Logs";

    /// <summary>
    /// Resolves the calling client, builds the diagnostic ZIP off the
    /// transport thread, and reports the written archive back.
    /// </summary>
    public static Task<IResult> Handle(
        SaveSupportBundleRequest request,
        ServiceConfiguration config,
        IConfigurationManager configurationManager,
        IDeviceRegistry deviceRegistry,
        IDevicePathResolver pathResolver,
        HttpContext ctx,
        Microsoft.Extensions.Logging.ILogger<Program> logger,
        CancellationToken cancellationToken)
    {
        return HandlerInvoker.RunAsync<SaveSupportBundleResponse>(
            logger,
            nameof(SupportBundleHandler),
            async () =>
            {
                // This runs first, so an unresolved caller is turned away before any
                // configuration, device or database read.
                var client = HandlerHelpers.ResolveClientContextOrUnauthorizedFrom(ctx);

                // The live configuration wins; the injected one is the fallback.
                var live = await configurationManager.GetConfigurationAsync(cancellationToken);
                // If the live read returns null, the injected configuration supplies the storage
                // settings.
                var storage = (live ?? config).Storage;

                // Only the caller's own devices are included, both as log sources and as redaction
                // terms.
                var devices = deviceRegistry.GetDevicesBySid(client.UserSid);

                // Both the client name and the process account name are redacted, since the
                // service may run under a different account than the user.
                var redactor = new SupportBundleRedactor(
                    devices.Select(device => device.DeviceUdid),
                    devices.Select(device => device.DeviceName),
                    new[] { client.Username, Environment.UserName },
                    devices.SelectMany(device => ContactNames(pathResolver.GetDatabasePath(device.DeviceUdid))));

                var sources = SupportBundleBuilder.Sources(
                    LogDirectoryResolver.Resolve(storage),
                    WeltaVioPaths.DataFile(ShellLogsDirectoryName),
                    BootstrapDiagnostic.Path,
                    devices.Select(device => pathResolver.GetReportsPath(device.DeviceUdid)));

                // The ZIP is built on the thread pool so archive and redaction work does not block
                // the request thread.
                var response = await Task.Run(
                    () => SupportBundleBuilder.Build(
                        sources,
                        redactor,
                        StorageSurfaceScope.Resolve(storage, StorageSurface.Reports),
                        DateTime.UtcNow,
                        20L * 1024 * 1024),
                    cancellationToken);
                return response;
            },
            cancellationToken);
    }

    /// <summary>
    /// Reads the distinct contact display names from a device's backup database
    /// strictly read-only, so the redactor covers real names. A missing file
    /// contributes no names.
    /// </summary>
    internal static List<string> ContactNames(string databasePath)
    {
        // A device without a backup database contributes no names instead of failing the bundle.
        if (!File.Exists(databasePath))
            return [];

        // Read-only mode means the redaction pass can never change a user's backup, and with
        // pooling off the file handle is released on dispose.
        var connectionString = new SqliteConnectionStringBuilder
        {
            DataSource = databasePath,
            Mode = SqliteOpenMode.ReadOnly,
            Pooling = false
        }.ToString();

        using var connection = new SqliteConnection(connectionString);
        connection.Open();

        using var command = connection.CreateCommand();
        // Null names are excluded in the query, so every row read has a value; DISTINCT keeps
        // repeated contacts out of the redaction list.
        command.CommandText =
            "SELECT DISTINCT DisplayName FROM Contacts WHERE DisplayName IS NOT NULL";

        var names = new List<string>();
        using var reader = command.ExecuteReader();
        while (reader.Read())
            names.Add(reader.GetRequired<string>("DisplayName"));
        return names;
    }
}
