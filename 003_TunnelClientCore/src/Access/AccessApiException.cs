using System.Net;

namespace Tunnel.ClientCore.Access;

/// <summary>The access API refused a request: its status, its error code (e.g. MACHINE_NAME_TAKEN) and the call it came from.</summary>
public sealed class AccessApiException(AccessOperation operation, HttpStatusCode statusCode, string? errorCode)
    : HttpRequestException($"Access {operation} failed (HTTP {(int)statusCode}{(errorCode is null ? "" : ", " + errorCode)}).", null, statusCode)
{
    public AccessOperation Operation { get; } = operation;
    public new HttpStatusCode StatusCode { get; } = statusCode;
    public string? ErrorCode { get; } = errorCode;
}
