using System;
using System.Text.Json;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Core.Api;

/// <summary>
/// Deserializes an <see cref="ErrorEnvelope"/> from an arbitrary HTTP error body and copies
/// it onto a typed response. Used by the QUIC and TCP paths to surface structured server
/// failures (e.g. <c>TOPOLOGY_UNAVAILABLE</c>) instead of generic transport errors.
/// </summary>
public static class ErrorEnvelopeReader
{
    /// <summary>
    /// Creates a fresh <typeparamref name="TResponse"/> with <see cref="ResponseBase.Success"/>
    /// false. When <paramref name="body"/> parses as an error envelope with non-empty fields,
    /// the envelope's <c>errorCode</c>/<c>errorMessage</c> are used; otherwise the supplied
    /// fallback code/message are applied.
    /// </summary>
    public static TResponse ReadFailure<TResponse>(
        string? body,
        string fallbackErrorCode,
        string fallbackErrorMessage,
        JsonSerializerOptions? options = null)
        where TResponse : ResponseBase, new()
    {
        // The body is deserialized as TResponse itself. A body that is empty, whitespace,
        // malformed, or the JSON literal null yields no envelope, and the fallbacks are used.
        var envelope = TryParse<TResponse>(body, options);
        TResponse response = new()
        {
            Success = false,
            ErrorCode = Coalesce(envelope?.ErrorCode, fallbackErrorCode),
            ErrorMessage = Coalesce(envelope?.ErrorMessage, fallbackErrorMessage),
        };

        // Success is always false here, whatever the parsed body claims.
        return response;
    }

    /// <summary>
    /// Parses an error envelope from <paramref name="body"/> and applies the parsed
    /// <c>errorCode</c>/<c>errorMessage</c> onto an existing response object, falling back
    /// to the supplied defaults when the envelope is absent or carries empty fields.
    /// </summary>
    public static void ApplyFailure(
        ResponseBase target,
        string? body,
        string fallbackErrorCode,
        string fallbackErrorMessage,
        JsonSerializerOptions? options = null)
    {
        // A null target throws before the body is touched. A null or unparsable body never throws;
        // it only selects the fallbacks.
        ArgumentNullException.ThrowIfNull(target);

        ErrorEnvelope? envelope = TryParse<ErrorEnvelope>(body, options);
        target.Success = false;
        target.ErrorCode = Coalesce(envelope?.ErrorCode, fallbackErrorCode);
        // Each field falls back independently. An envelope with a code but a blank message keeps
        // its own code and takes the fallback message.
        target.ErrorMessage = Coalesce(envelope?.ErrorMessage, fallbackErrorMessage);
    }

    private static TResponse? TryParse<TResponse>(string? body, JsonSerializerOptions? options) where TResponse : ResponseBase, new()
    {
        // Whitespace is treated like absence, so a blank body never reaches the serializer.
        if (string.IsNullOrWhiteSpace(body))
        {
            return null;
        }

        try
        {
            // May still return null, when the body is the literal "null".
            return JsonSerializer.Deserialize<TResponse>(body, options);
        }
        catch (JsonException)
        {
            return null;
        }
        catch (NotSupportedException)
        {
            // NotSupportedException comes from the serializer when it cannot handle the type or a
            // member. It is treated like malformed input, so the reader never throws.
            return null;
        }
    }

    /// <summary>
    /// Whitespace-only values count as absent. For example, (" ", "X") gives "X".
    /// </summary>
    private static string Coalesce(string? preferred, string fallback)
        => !string.IsNullOrWhiteSpace(preferred) ? preferred! : fallback;

    /// <summary>
    /// Adds no members, so parsing reads only ResponseBase's fields.
    /// </summary>
    private sealed class ErrorEnvelope : ResponseBase
    {
    }
}
