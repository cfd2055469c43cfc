namespace Tunnel2.TunnelServer.Infrastructure.Contracts.Exceptions;

/// <summary>
/// A frame breaks the protocol. ErrorCode names the broken rule.
/// </summary>
public sealed class ProtocolException : Exception
{
    public ProtocolException(string errorCode, string message)
        : base(message)
    {
        ErrorCode = errorCode;
    }

    public string ErrorCode { get; }
}
