/*
 * Opens a TCP connection to an ACP agent that is already listening and returns a reader and a
 * writer over the same network stream. The writer has no byte-order mark and no autoflush, so the
 * caller flushes each message. DisposeAsync closes the client and clears it.
 */
namespace ValraVan.Acp;

using System.IO;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Connects to a long-running ACP agent already listening on a TCP port and speaks newline-delimited JSON-RPC over that socket.
/// </summary>
public sealed class TcpAcpTransport : IAcpTransport
{
    private readonly string host;
    private readonly int port;
    private TcpClient?_tcp;

    public TcpAcpTransport(string host, int port)
    {
        this.host = host;
        this.port = port;
    }

    public string Description => $"tcp {host}:{port}";

    /// <summary>
    /// TcpClient.Connected reflects the last socket operation, not a live check of the peer.
    /// </summary>
    public bool IsConnected => _tcp?.Connected ?? false;

    public async Task<AcpStreams> ConnectAsync(CancellationToken cancellationToken = default)
    {
        // Timeouts are in milliseconds: 300_000 is five minutes for receives, and 30_000 is thirty
        // seconds for sends.
        _tcp = new TcpClient
        {
            ReceiveTimeout = 300_000,
            SendTimeout=30_000
        };
        await _tcp.ConnectAsync(host, port, cancellationToken).ConfigureAwait(false);

        var stream = _tcp.GetStream();
        var writer = new StreamWriter(stream, new UTF8Encoding(false)) {AutoFlush=false};
        var reader = new StreamReader(stream, Encoding.UTF8);

        return new AcpStreams(reader, writer);
    }

    public ValueTask DisposeAsync()
    {
        // Clearing the field makes IsConnected report false and turns repeat calls into no-ops.
        _tcp?.Close();
        _tcp?.Dispose();
        _tcp=null;
        return ValueTask.CompletedTask;
    }
}
