using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using WeltaVio.Core.Constants;
using WeltaVio.Core.IPC.Messages;

namespace WeltaVio.Service.Infrastructure;

/// <summary>
/// Thrown inside a handler body to end the request with a result the handler has already built
/// (a 401 for an unresolved caller, a 409 from a gate); <see cref="HandlerInvoker"/> returns it as is.
/// </summary>
public sealed class PreBuiltResultException(IResult result) : Exception("The handler ended with a pre-built result.")
{
    public IResult Result { get; } = result ?? throw new ArgumentNullException(nameof(result));
}

/// <summary>
/// The wrapper around the minimal-API handlers: returns a validation result without running the body,
/// runs the body otherwise, answers its response as JSON, and turns exceptions into the structured error
/// responses (<see cref="ResponseBase"/>: Success false, ErrorCode, ErrorMessage). Every outcome is
/// logged as SUCCESS, NOT_FOUND or ERROR with the operation name.
/// </summary>
public static class HandlerInvoker
{
    public static Task<IResult> RunAsync<T>(ILogger logger, string operationName, Func<Task<T>> work, CancellationToken cancellationToken)
        => RunAsync(logger, operationName, null, work, cancellationToken);

    public static async Task<IResult> RunAsync<T>(
        ILogger logger,
        string operationName,
        IResult? validation,
        Func<Task<T>> work,
        CancellationToken cancellationToken)
    {
        if (validation is not null)
        {
            logger.LogInformation("[{Operation}] VALIDATION_FAILED", operationName);
            return validation;
        }

        try
        {
            var response = await work().ConfigureAwait(false);
            if (response is IResult result)
            {
                logger.LogDebug("[{Operation}] SUCCESS", operationName);
                return result;
            }

            if (response is ResponseBase { Success: false } failed)
            {
                logger.Log(failed.ErrorCode == ErrorCodes.NotFound ? LogLevel.Information : LogLevel.Warning,
                    "[{Operation}] {Outcome}: {Message}", operationName,
                    failed.ErrorCode == ErrorCodes.NotFound ? "NOT_FOUND" : "ERROR", failed.ErrorMessage);
            }
            else
            {
                logger.LogDebug("[{Operation}] SUCCESS", operationName);
            }

            // Typed as object so the runtime type's members are written, not only the declared type's.
            return Results.Json((object?)response);
        }
        catch (PreBuiltResultException ex)
        {
            logger.LogInformation("[{Operation}] ended with a pre-built result", operationName);
            return ex.Result;
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            logger.LogInformation("[{Operation}] CANCELLED by the caller", operationName);
            return Error(499, ErrorCodes.Cancelled, "The request was cancelled.");
        }
        catch (Exception ex) when (ex is KeyNotFoundException or FileNotFoundException or DirectoryNotFoundException)
        {
            logger.LogInformation("[{Operation}] NOT_FOUND: {Message}", operationName, ex.Message);
            return Error(StatusCodes.Status404NotFound, ErrorCodes.NotFound, ex.Message);
        }
        catch (ArgumentException ex)
        {
            logger.LogWarning("[{Operation}] ERROR (validation): {Message}", operationName, ex.Message);
            return Error(StatusCodes.Status400BadRequest, ErrorCodes.ValidationFailed, ex.Message);
        }
        catch (UnauthorizedAccessException ex)
        {
            logger.LogWarning("[{Operation}] ERROR (access): {Message}", operationName, ex.Message);
            return Error(StatusCodes.Status403Forbidden, ErrorCodes.AccessDenied, ex.Message);
        }
        catch (InvalidOperationException ex)
        {
            logger.LogWarning("[{Operation}] ERROR (invalid operation): {Message}", operationName, ex.Message);
            return Error(StatusCodes.Status409Conflict, ErrorCodes.InvalidOperation, ex.Message);
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "[{Operation}] ERROR", operationName);
            return Error(StatusCodes.Status500InternalServerError, ErrorCodes.InternalError, ex.Message);
        }
    }

    private static IResult Error(int statusCode, string errorCode, string message)
        => Results.Json(new ErrorResponse { Success = false, ErrorCode = errorCode, ErrorMessage = message }, statusCode: statusCode);

    private sealed class ErrorResponse : ResponseBase
    {
    }
}
