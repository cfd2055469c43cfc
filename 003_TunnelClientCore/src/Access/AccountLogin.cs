namespace Tunnel.ClientCore.Access;

/// <summary>What the user must do to approve a device login: open the URI and enter the code.</summary>
public sealed record AccountLogin(string VerificationUri, string UserCode);
