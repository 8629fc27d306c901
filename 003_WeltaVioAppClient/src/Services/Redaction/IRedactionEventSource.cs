using System;
using System.Threading;
using System.Threading.Tasks;

namespace WeltaVio.App.Client.Services.Redaction;

/// <summary>
/// Client-side registration point for the REDACT push events, over the web client's hub
/// (<c>WebEventHubClient</c>).
/// </summary>
internal interface IRedactionEventSource
{
    /// <summary>
    /// Starts the hub connection and, when a device is given, joins that device's group.
    /// </summary>
    Task EnsureStartedAsync(string deviceUdid, CancellationToken cancellationToken);

    /// <summary>
    /// Registers the single handler for the redaction events (<c>RedactionViewCreated</c>,
    /// <c>RedactionViewUpdated</c>, <c>RedactionViewDeleted</c>, <c>AutoRedactMatchesChanged</c>,
    /// <c>AutoRedactListChanged</c>) and<br />
    /// returns the registration.
    /// </summary>
    /// <param name="onRedactionChanged">
    /// Invoked with the event's <c>ChatId</c>, or null for events that are not chat-scoped.
    /// </param>
    /// <exception cref="InvalidOperationException">
    /// <see cref="EnsureStartedAsync"/> has not been awaited on this instance.
    /// </exception>
    IDisposable SubscribeRedactionChanged(Action<string?> onRedactionChanged);
}
