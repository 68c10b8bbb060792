using System.Collections.Generic;
using System.Linq;

namespace ValraVan.Acp;

/// <summary>
/// A tool server the ACP session connects and calls tools on directly — the
/// way a harness attaches to MCP, without the agent acting as a broker.
/// </summary>
/// <remarks>
/// <c>session/new</c> carries this as an <c>mcpServers</c> entry, and the
/// serving agent opens its own MCP connection to the endpoint.
/// </remarks>
/// <param name="Name">Label the agent shows for the server.</param>
/// <param name="Url">The MCP HTTP endpoint, including its path.</param>
/// <param name="Headers">Static headers the agent sends on every request — how a bearer token reaches the endpoint.</param>
/// <param name="Transport"><c>http</c> (the default) or <c>sse</c>.</param>
public sealed record AcpMcpServer(string Name, string Url, IReadOnlyDictionary<string, string>? Headers = null, string Transport = AcpMcpServer.Http)
{
	/// <summary>Streamable HTTP — the transport current MCP servers publish.</summary>
	public const string Http = "http";

	/// <summary>The older server-sent-events transport, for servers that still publish only it.</summary>
	public const string Sse = "sse";

	/// <summary>Shape the agent expects on the wire.</summary>
	internal object ToWire()
	{
		var headers = Headers;
		// Null and empty headers both produce the shorter shape, so the wire never carries an
		// empty headers array.
		if (headers is null || headers.Count == 0)
		{
			return new { type = Transport, name = Name, url = Url };
		}

		// Headers go out as a list of name/value pairs: { "X-Trace": "1" } becomes [{ name:
		// "X-Trace", value: "1" }].
		return new
		{
			type = Transport,
			name = Name,
			url = Url,
			headers = headers.Select(h => new { name = h.Key, value = h.Value }).ToArray()
		};
	}
}
