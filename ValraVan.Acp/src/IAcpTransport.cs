namespace ValraVan.Acp;

using System;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// How to reach an ACP agent — start a subprocess and talk over its standard streams, or connect to one already listening on a port.
/// </summary>
public interface IAcpTransport: IAsyncDisposable
{
    /// <summary>A human-readable label, used in logs (e.g. <c>stdio claude-code-acp-ts</c> or <c>tcp host:port</c>)</summary>
    string Description {
        get;
    }

    /// <summary>
    /// True only while the underlying process or socket is alive; it does not prove the agent is
    /// responsive.
    /// </summary>
    bool IsConnected {
        get;
    }

    /// <summary>Brings the connection up and returns the JSON-RPC framed streams.</summary>
    Task<AcpStreams> ConnectAsync(CancellationToken cancellationToken=default);
}

/// <summary>
/// Order of members fixes their numeric values; reordering changes any value stored or sent as a
/// number.
/// </summary>
public enum AcpPermissionMode
{
    AllowAlways,
    AllowOnce,
    Deny
}
