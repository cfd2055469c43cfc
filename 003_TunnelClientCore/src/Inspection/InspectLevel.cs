namespace Tunnel.ClientCore.Inspection;

/// <summary>
/// How much of each tunneled HTTP request/response the client captures for inspection.
/// </summary>
public enum InspectLevel
{
	/// <summary>No capture — nothing is published.</summary>
	Off,

	/// <summary>Metadata only: method, URI, headers, status — no bodies.</summary>
	Meta,

	/// <summary>Metadata plus body excerpts.</summary>
	Full
}
