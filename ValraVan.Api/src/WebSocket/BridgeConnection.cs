using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace ValraVan.Api.WebSocket;

public class BridgeConnection : IDisposable
{
    public string Id { get; }
    public string UserId { get; }
    public System.Net.WebSockets.WebSocket WebSocket { get; }
    public DateTime? LastHeartbeat { get; set; }
    public byte[]? SigningKey { get; set; }

    /// <summary>
    /// The bridge's identity as supplied in its <c>AgentRegister.BridgeId</c>
    /// frame. Advisory — never the security boundary; <see cref="UserId"/> is.
    /// </summary>
    public string? BridgeId { get; set; }

    /// <summary>
    /// The enrolling client's stable identity, from the <c>AgentRegister.ClientId</c>
    /// frame.
    /// </summary>
    public string? ClientId { get; set; }

    /// <summary>
    /// Enrollment epoch (Unix milliseconds) stamped from the bridge's own clock.
    /// Distinct from <see cref="ConnectedAt"/>, which is the <em>server</em> clock.
    /// </summary>
    public long EnrollmentEpoch { get; set; }

    /// <summary>
    /// The authenticated tenant this connection will serve.
    /// </summary>
    public string? TenantId { get; set; }

    /// <summary>
    /// The bridge's human-readable computer name. Null when the connection has no
    /// device identity.
    /// </summary>
    public string? WorkstationName { get; set; }

    /// <summary>
    /// Token-bucket for SEND-side abuse control: 50 frames/sec steady, 100 burst.
    /// Returns false when the bucket is empty.
    /// </summary>
    private const double RefillPerSec = 50.0;
    private const double Burst = 100.0;
    private readonly object _bucketLock = new();
    /// <summary>
    /// Starts full, so a new connection may send 100 frames at once before the 50 per second rate
    /// applies.
    /// </summary>
    private double _tokens = Burst;
    private DateTime _lastRefill = DateTime.UtcNow;
    public bool TryConsumeMessageToken()
    {
        lock (_bucketLock)
        {
            var now = DateTime.UtcNow;
            // A clock that stepped backwards gives zero or negative elapsed time; no refill
            // happens and _lastRefill is kept.
            double elapsedSec = (now - _lastRefill).TotalSeconds;
            if (elapsedSec > 0)
            {
                // Capped at Burst: after an idle second at 30 tokens, 30 + 1.0 × 50 = 80; after 3
                // idle seconds it is 100, not 180.
                _tokens = Math.Min(Burst, _tokens + elapsedSec * RefillPerSec);
                _lastRefill = now;
            }
            // Tokens are fractional; 0.6 left after refill refuses the frame without consuming
            // anything.
            if (_tokens < 1.0) return false;
            _tokens -= 1.0;
            return true;
        }
    }

    public DateTime ConnectedAt { get; } = DateTime.UtcNow;
    /// <summary>
    /// One permit: only one send may run on the socket at a time.
    /// </summary>
    public SemaphoreSlim SendLock { get; } = new(1, 1);
    public ConcurrentDictionary<string, bool> RegisteredAgentIds { get; } = new();
    /// <summary>
    /// Agent names are looked up ignoring case.
    /// </summary>
    public ConcurrentDictionary<string, string> AgentNameToUid { get; } = new(StringComparer.OrdinalIgnoreCase);
    public ConcurrentDictionary<string, IReadOnlyCollection<string>> RegisteredBridgePlugins { get; } = new(StringComparer.OrdinalIgnoreCase);

    public BridgeConnection(string id, string userId, System.Net.WebSockets.WebSocket webSocket)
    {
        Id = id;
        UserId = userId;
        WebSocket = webSocket;
    }

    /// <summary>
    /// The WebSocket is not disposed here; only the key and send lock are released.
    /// </summary>
    public void Dispose()
    {
        // Wipe the signing key before it leaves the connection record, so it does
        // not linger in a disposed-but-unreclaimed object.
        if (SigningKey is not null)
        {
            CryptographicOperations.ZeroMemory(SigningKey);
            SigningKey = null;
        }

        SendLock.Dispose();
        GC.SuppressFinalize(this);
    }
}
