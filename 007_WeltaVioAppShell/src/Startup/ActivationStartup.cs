namespace WeltaVio.App.Shell.Startup;

/// <summary>
/// Decides how a launched instance participates in the single-instance window. The owner
/// listens and handles any activation URI locally; a follower forwards its URI to the owner.
/// </summary>
internal static class ActivationStartup
{
    internal static async Task<StartupDecision> DecideAsync(
        bool createdNew,
        string? activationUri,
        IActivationForwarder forwarder,
        Action<string> handleLocally,
        CancellationToken cancellationToken = default)
    {
        // Listening starts before the owner's own URI is handled, so a follower launched meanwhile
        // can still connect.
        if (createdNew)
        {
            forwarder.Listen(handleLocally);
            if (!string.IsNullOrWhiteSpace(activationUri))
            {
                handleLocally(activationUri!);
            }

            return new StartupDecision(StartupRole.Owner, false);
        }

        // Short-circuits: a follower with no URI never contacts the owner and reports Forwarded as
        // false.
        var forwarded = !string.IsNullOrWhiteSpace(activationUri)
            && await forwarder.TryForwardAsync(activationUri!, cancellationToken).ConfigureAwait(false);
        return new StartupDecision(StartupRole.Forwarder, forwarded);
    }
}
