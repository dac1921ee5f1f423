using System.Security.Authentication;

namespace BrireTra.Application.Models;

/// <summary>
/// Structured failure of a call to an external service, with the HTTP status where there was one.
/// </summary>
public sealed record ExternalServiceFailure(ServiceFailureKind Kind, int? StatusCode = null)
{
    /// <summary>
    /// Maps a non-success HTTP status; a refused credential becomes authenticationKind, which is
    /// ApiKeyInvalid for Cybevio.
    /// </summary>
    public static ExternalServiceFailure FromStatusCode(
        int statusCode,
        ServiceFailureKind authenticationKind = ServiceFailureKind.AuthenticationFailed)
    {
        var kind = statusCode switch
        {
            401 or 403 => authenticationKind,
            400 or 404 or 409 or 422 => ServiceFailureKind.BadRequest,
            408 => ServiceFailureKind.Timeout,
            429 => ServiceFailureKind.RateLimited,
            >= 500 and <= 599 => ServiceFailureKind.Unavailable,
            _ => ServiceFailureKind.RequestFailed
        };
        return new ExternalServiceFailure(kind, statusCode);
    }

    /// <summary>
    /// Maps an exception; cancellation counts as Cancelled only when the caller's token asked for it,
    /// otherwise it is the HTTP timeout.
    /// </summary>
    public static ExternalServiceFailure FromException(
        Exception exception,
        CancellationToken cancellationToken,
        ServiceFailureKind authenticationKind = ServiceFailureKind.AuthenticationFailed)
    {
        ArgumentNullException.ThrowIfNull(exception);
        return exception switch
        {
            OperationCanceledException when cancellationToken.IsCancellationRequested => new(ServiceFailureKind.Cancelled),
            OperationCanceledException or TimeoutException => new(ServiceFailureKind.Timeout),
            HttpRequestException { StatusCode: { } status } => FromStatusCode((int)status, authenticationKind),
            HttpRequestException { HttpRequestError: HttpRequestError.NameResolutionError } => new(ServiceFailureKind.Dns),
            HttpRequestException { InnerException: AuthenticationException } => new(ServiceFailureKind.Tls),
            HttpRequestException => new(ServiceFailureKind.Network),
            _ => new(ServiceFailureKind.Unknown)
        };
    }
}
