using System.IO;

namespace ValraVan.Acp;

/// <summary>
/// The two text streams ACP runs over — the agent's stdin and stdout.
/// </summary>
/// <remarks>
/// Newline-delimited JSON-RPC, one message per line; any stream pair carrying
/// those lines works.
/// </remarks>
/// <param name="Reader">Where the agent's messages arrive.</param>
/// <param name="Writer">Where messages go to the agent.</param>
public sealed record AcpStreams(StreamReader Reader, StreamWriter Writer);
