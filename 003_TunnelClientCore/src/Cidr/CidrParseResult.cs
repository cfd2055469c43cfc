namespace Tunnel.ClientCore.Cidr;

/// <summary>What <see cref="CidrValidator.Parse"/> found: the valid entries and the refused ones, each in input order.</summary>
public sealed record CidrParseResult(IReadOnlyList<string> Cidrs, IReadOnlyList<string> Invalid);
