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

	/// <summary>The same level as <see cref="Meta"/>, under the name the forwarder tests.</summary>
	Basic = Meta,

	/// <summary>Metadata with the full request URI: the request history keeps query strings.</summary>
	Headers,

	/// <summary>Metadata plus body excerpts.</summary>
	Full
}
