namespace Tunnel.ClientCore.Observability;

/// <summary>
/// A classified request end: its category, the icon shown beside it and a short status text.
/// </summary>
public sealed record RequestOutcome(RequestOutcomeCategory Category, string Icon, string StatusText);
