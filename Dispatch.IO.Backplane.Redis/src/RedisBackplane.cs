using System.Runtime.CompilerServices;
using System.Threading.Channels;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using StackExchange.Redis;

namespace Dispatch.IO.Backplane.Redis;

/// <summary>
/// Redis implementation of <see cref="IBackplane"/> that coordinates single-use streams via Redis Pub/Sub.
/// </summary>
public sealed partial class RedisBackplane : IBackplane
{
	private readonly RedisBackplaneOptions _options;
	private readonly ILogger<RedisBackplane> _logger;

	private IConnectionMultiplexer? _mux;
	private int _disposed;
	private long _relayDropCount;
	private readonly SemaphoreSlim _connectLock = new(1, 1);

	/// <summary>
	/// Read with Volatile so a health or metrics reader sees increments made by Interlocked on the
	/// callback threads.
	/// </summary>
	internal long RelayDropCount => Volatile.Read(in _relayDropCount);

	/// <summary>
	/// Initializes a new instance of the <see cref="RedisBackplane"/>.
	/// </summary>
	/// <param name="options">The backplane configuration options.</param>
	/// <param name="logger">The logger.</param>
	public RedisBackplane(
		IOptions<RedisBackplaneOptions> options,
		ILogger<RedisBackplane> logger)
	{
		ArgumentNullException.ThrowIfNull(options);
		ArgumentNullException.ThrowIfNull(logger);

		_options = options.Value;
		_logger = logger;

		// Fail at construction rather than on first connect, so a missing setting surfaces when
		// the singleton is resolved.
		if (string.IsNullOrWhiteSpace(_options.ConnectionString))
		{
			throw new ArgumentException("Redis backplane connection string must not be empty.", nameof(options));
		}
	}

	/// <inheritdoc />
	public async Task PublishAsync(string channel, ReadOnlyMemory<byte> envelope, CancellationToken ct)
	{
		IConnectionMultiplexer mux = await GetMuxAsync(ct).ConfigureAwait(false);
		ISubscriber sub = mux.GetSubscriber();
		// Literal mode keeps channel names containing glob characters from being treated as
		// patterns.
		RedisChannel ch = new(PrefixedChannel(channel), RedisChannel.PatternMode.Literal);
		await sub.PublishAsync(ch, envelope).ConfigureAwait(false);
	}

	/// <inheritdoc />
	public async IAsyncEnumerable<ReadOnlyMemory<byte>> SubscribeAsync(
		string channel, [EnumeratorCancellation] CancellationToken ct)
	{
		IConnectionMultiplexer mux = await GetMuxAsync(ct).ConfigureAwait(false);
		ISubscriber sub = mux.GetSubscriber();
		RedisChannel ch = new(PrefixedChannel(channel), RedisChannel.PatternMode.Literal);

		// BoundedChannelOptions requires SingleReader = true because our consumer is a
		// single-reader IAsyncEnumerator. SingleWriter = false because ChannelMessageQueue.OnMessage
		// callbacks can be delivered from multiple threads.
		Channel<ReadOnlyMemory<byte>> pipe = Channel.CreateBounded<ReadOnlyMemory<byte>>(
			new BoundedChannelOptions(_options.InboundCapacity)
			{
				FullMode = _options.InboundFullMode,
				SingleReader = true,
				SingleWriter = false
			});

		// Subscribe before attaching a handler; OnMessage is attached right after, one handler per
		// branch.
		ChannelMessageQueue queue = await sub.SubscribeAsync(ch).ConfigureAwait(false);
		Task? relayTask = null;
		Channel<ReadOnlyMemory<byte>>? relay = null;

		if (_options.InboundFullMode == BoundedChannelFullMode.Wait)
		{
			// Wait mode: the StackExchange.Redis callback must not block its reader thread, so each
			// message is handed to a DropOldest relay channel and a separate task forwards it into
			// the pipe with back-pressure. When the relay fills, its oldest message is displaced.
			relay = Channel.CreateBounded<ReadOnlyMemory<byte>>(
				new BoundedChannelOptions(_options.InboundCapacity)
				{
					SingleReader = true,
					SingleWriter = false,
					FullMode = BoundedChannelFullMode.DropOldest
				});

			queue.OnMessage(message =>
			{
				if (message.Message.HasValue)
				{
					// Sample capacity before TryWrite to detect evictions.
					// DropOldest makes TryWrite succeed even when the channel is full, so we
					// probe the count before write and increment when at capacity.
					bool abou = relay!.Reader.Count >= _options.InboundCapacity;
					relay!.Writer.TryWrite((byte[])message.Message!);
					if (abou)
					{
						Interlocked.Increment(ref _relayDropCount);
						LogBackplaneRelayDropped(_logger);
					}
				}
			});

			// CancellationToken.None makes the forwarding loop always start, so its finally always
			// completes the pipe and the outer reader is never left waiting.
			relayTask = Task.Run(async () =>
			{
				try
				{
					await foreach (ReadOnlyMemory<byte> envelope in relay!.Reader.ReadAllAsync(ct).ConfigureAwait(false))
					{
						await pipe.Writer.WriteAsync(envelope, ct).ConfigureAwait(false);
					}
				}
				catch (OperationCanceledException)
				{
					// pipe.Writer.WriteAsync observed cancellation during shutdown
				}
				catch (ChannelClosedException)
				{
					// the pipe was completed because the consumer stopped reading
				}
				finally
				{
					// Completing the pipe ends the consumer's await foreach when the relay is
					// drained or cancelled.
					pipe.Writer.TryComplete();
				}
			}, CancellationToken.None);
		}
		else
		{
			// Drop modes: TryWrite never blocks the reader thread; the pipe's full mode decides
			// which message is dropped. The item count is sampled BEFORE TryWrite to detect
			// whether a drop occurred. This two-step (sample + write) is not atomic, but it is
			// sufficient as a back-pressure signal.
			queue.OnMessage(message =>
			{
				if (message.Message.HasValue)
				{
					ReadOnlyMemory<byte> envelope = (byte[])message.Message!;
					// Sampled before TryWrite, as in the relay path: in DropWrite and DropOldest a
					// full pipe still accepts or silently discards the write.
					bool aboutToDrop = pipe.Reader.Count >= _options.InboundCapacity;
					pipe.Writer.TryWrite(envelope);
					if (aboutToDrop)
					{
						LogBackplaneMessageDropped(_logger);
					}
				}
			});
		}

		try
		{
			await foreach (ReadOnlyMemory<byte> envelope in pipe.Reader.ReadAllAsync(ct).ConfigureAwait(false))
			{
				yield return envelope;
			}
		}
		finally
		{
			// Unsubscribe first so no further callbacks write into channels that are about to be
			// completed.
			await queue.UnsubscribeAsync().ConfigureAwait(false);
			if (relay is not null)
			{
				// Completing the relay lets the forwarding task finish; awaiting it means no write
				// into the pipe outlives this enumeration.
				relay.Writer.TryComplete();
				pipe.Writer.TryComplete();
				if (relayTask is not null)
				{
					await relayTask.ConfigureAwait(false);
				}
			}
			else
			{
				pipe.Writer.TryComplete();
			}
		}
	}

	/// <inheritdoc />
	public async Task<bool> ProbeAsync(CancellationToken ct)
	{
		try
		{
			IConnectionMultiplexer mux = await GetMuxAsync(ct).ConfigureAwait(false);
			using CancellationTokenSource cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
			// The ping can hang without honouring the token, so WaitAsync with this linked timeout
			// bounds the probe; the caller sees false, not an exception.
			cts.CancelAfter(_options.ProbeTimeout);

			IDatabase db = mux.GetDatabase();
			await ((IDatabaseAsync)db).PingAsync().WaitAsync(cts.Token).ConfigureAwait(false);
			return true;
		}
		catch (OperationCanceledException)
		{
			return false;
		}
		catch (RedisException)
		{
			return false;
		}
		catch (ObjectDisposedException)
		{
			return false;
		}
	}

	/// <inheritdoc />
	public async ValueTask DisposeAsync()
	{
		// Only the first caller disposes; later calls return at once.
		if (Interlocked.Exchange(ref _disposed, 1) != 0)
		{
			return;
		}

		// Taking the connect lock waits out any connect in progress, so the multiplexer it stores
		// is either disposed here or caught by the disposed check after connecting.
		await _connectLock.WaitAsync().ConfigureAwait(false);
		try
		{
			IConnectionMultiplexer? mux = Interlocked.Exchange(ref _mux, null);
			if (mux is not null)
			{
				await mux.DisposeAsync().ConfigureAwait(false);
			}
		}
		finally
		{
			_connectLock.Release();
		}
	}

	private async Task<IConnectionMultiplexer> GetMuxAsync(CancellationToken ct = default)
	{
		// Fast path without the lock once a connection exists; a cached multiplexer is returned
		// even after disposal has started.
		IConnectionMultiplexer? cached = Volatile.Read(ref _mux);
		if (cached is not null)
		{
			return cached;
		}

		ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

		await _connectLock.WaitAsync(ct).ConfigureAwait(false);
		try
		{
			// Checked again under the lock because another caller may have connected while this
			// one waited.
			cached = Volatile.Read(ref _mux);
			if (cached is not null)
			{
				return cached;
			}

			ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);

			cached = await ConnectionMultiplexer.ConnectAsync(_options.ConnectionString).ConfigureAwait(false);

			if (Volatile.Read(ref _disposed) != 0)
			{
				// Disposed mid-connect: the multiplexer we just opened must still be torn down,
				// otherwise its background threads/sockets would leak after this backplane is
				// gone -- and the caller should observe the disposal, not get a live connection
				// from a closed backplane.
				await cached.DisposeAsync().ConfigureAwait(false);
				throw new ObjectDisposedException(GetType().FullName);
			}

			// Published only after the disposed check, so a disposed backplane never stores a new
			// connection.
			Volatile.Write(ref _mux, cached);
			return cached;
		}
		finally
		{
			_connectLock.Release();
		}
	}

	private string PrefixedChannel(string channel) => _options.ChannelPrefix + channel;

	[LoggerMessage(Level = LogLevel.Warning,
		Message = "Redis backplane inbound channel is full — message dropped. " +
		          "Consider increasing InboundCapacity or using BoundedChannelFullMode.Wait.")]
	private static partial void LogBackplaneMessageDropped(ILogger logger);

	[LoggerMessage(Level = LogLevel.Warning,
		Message = "Redis backplane relay buffer is full — oldest message displaced. " +
		          "Consider increasing InboundCapacity.")]
	private static partial void LogBackplaneRelayDropped(ILogger logger);
}
