/*
 * Runs one module inside the bus. It builds a private service container from the module's
 * ConfigureServices, starts that container's hosted services, and pumps envelopes from the
 * module's bus channel into its ISender, IRequester or IPublisher through cached typed delegates.
 * Lifecycle moves from Registered or Stopped to Starting, then Running, Stopping and Stopped, with
 * Faulted on errors. All state changes go through _stateLock, so StartAsync, StopAsync and the
 * message loop can race and each re-checks the state before committing. On a fault or stop, the
 * module's pending requests are failed and its channel is completed on the shared ModuleBus.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Diagnostics.Metrics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Dispatch.Modules.Diagnostics;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

namespace Dispatch.Modules;

/// <summary>
/// Manages the full lifecycle of a single module: host startup/shutdown,
/// inbound message pump, and CPU affinity.
/// </summary>
internal sealed partial class ModuleRuntime : IAsyncDisposable
{
	// ─── Typed dispatch cache ────────────────────────────────────────────
	// Registry services are open-generic; ModuleRuntime is non-generic. To avoid per-envelope
	// MakeGenericType + dynamic invoke on the hot path, we build typed delegates once per
	// concrete message/request type and cache them.

	private static readonly ConcurrentDictionary<Type, Func<IPublisher, object, CancellationToken, Task>> s_publishDelegates = new();
	/// <summary>
	/// Keyed by message type only, so each concrete type builds its SendHelper delegate once and
	/// every later envelope of that type reuses it.
	/// </summary>
	private static readonly ConcurrentDictionary<Type, Func<ISender, object, CancellationToken, Task>> s_sendDelegates = new();
	/// <summary>
	/// Keyed by the (message, response) pair, because one message type can be requested with
	/// different response types and each pair needs its own closed RequestHelper.
	/// </summary>
	private static readonly ConcurrentDictionary<(Type Msg, Type Resp), Func<IRequester, object, CancellationToken, Task<object?>>> s_requestDelegates = new();

	// ─── Typed dispatch helpers ──────────────────────────────────────────

	private static Task DispatchPublishDynamicAsync(IPublisher publisher, ModuleBus.Envelope envelope, CancellationToken ct)
		=> s_publishDelegates.GetOrAdd(envelope.MessageType, BuildPublishDelegate)(publisher, envelope.Message, ct);

	private static Task DispatchSendDynamicAsync(ISender sender, ModuleBus.Envelope envelope, CancellationToken ct)
		=> s_sendDelegates.GetOrAdd(envelope.MessageType, BuildSendDelegate)(sender, envelope.Message, ct);

	/// <summary>
	/// ResponseType is dereferenced with ! here, so every Request envelope must carry a response
	/// type or GetOrAdd receives a null key component.
	/// </summary>
	private static Task<object?> DispatchRequestDynamicAsync(IRequester requester, ModuleBus.Envelope envelope, CancellationToken ct)
		=> s_requestDelegates.GetOrAdd(
			(envelope.MessageType, envelope.ResponseType!),
			static key => BuildRequestDelegate(key.Msg, key.Resp))(requester, envelope.Message, ct);

	private static Func<IPublisher, object, CancellationToken, Task> BuildPublishDelegate(Type messageType)
	{
		// Closes the generic PublishHelper over the runtime type, e.g. an envelope of type
		// OrderPlaced yields PublishHelper<OrderPlaced>, whose only work is the cast and the call.
		MethodInfo helper = typeof(ModuleRuntime)
			.GetMethod(nameof(PublishHelper), BindingFlags.NonPublic | BindingFlags.Static)!
			.MakeGenericMethod(messageType);
		// A static method whose parameters match the Func signature binds directly, so later calls
		// are ordinary delegate invocations rather than reflection.
		return helper.CreateDelegate<Func<IPublisher, object, CancellationToken, Task>>();
	}

	private static Func<ISender, object, CancellationToken, Task> BuildSendDelegate(Type messageType)
	{
		// Same scheme as the publish builder, closed over SendHelper.
		MethodInfo helper = typeof(ModuleRuntime)
			.GetMethod(nameof(SendHelper), BindingFlags.NonPublic | BindingFlags.Static)!
			.MakeGenericMethod(messageType);
		return helper.CreateDelegate<Func<ISender, object, CancellationToken, Task>>();
	}

	/// <summary>
	/// Runs inside GetOrAdd, which may call it more than once under contention; the delegates are
	/// equivalent, so whichever one is stored is used.
	/// </summary>
	private static Func<IRequester, object, CancellationToken, Task<object?>> BuildRequestDelegate(Type messageType, Type responseType)
	{
		MethodInfo helper = typeof(ModuleRuntime)
			.GetMethod(nameof(RequestHelper), BindingFlags.NonPublic | BindingFlags.Static)!
			.MakeGenericMethod(messageType, responseType);
		return helper.CreateDelegate<Func<IRequester, object, CancellationToken, Task<object?>>>();
	}

	// Generic helpers bridge: downcast `object` back to the concrete type expected by the
	// intermediate-typed interface.
	private static Task PublishHelper<TMsg>(IPublisher publisher, object message, CancellationToken ct)
		where TMsg : class => publisher.PublishAsync((TMsg)message, ct);

	/// <summary>
	/// The cast throws InvalidCastException if MessageType does not match the actual message
	/// object; the message loop logs that as a processing failure.
	/// </summary>
	private static Task SendHelper<TMsg>(ISender sender, object message, CancellationToken ct)
		where TMsg : class => sender.SendAsync((TMsg)message, ct);

	/// <summary>
	/// Awaiting boxes the typed TResp into object? so every request type fits the one cached
	/// delegate signature.
	/// </summary>
	private static async Task<object?> RequestHelper<TMsg, TResp>(IRequester requester, object message, CancellationToken ct)
		where TMsg : class => await requester.RequestAsync<TMsg, TResp>((TMsg)message, ct).ConfigureAwait(false);

	private readonly IModule _module;
	private readonly ModuleOptions _options;
	private readonly ModuleBus _bus;
	private readonly ModuleContext _context;
	private readonly ILogger _logger;

	/// <summary>
	/// Built in StartAsync and swapped to null by StopAsync or a start rollback; the dispatch path
	/// reads it once per envelope for that reason.
	/// </summary>
	private ServiceProvider? _serviceProvider;
	/// <summary>
	/// Cancelling this token stops the message loop and also aborts any hosted-service startup
	/// still in progress.
	/// </summary>
	private CancellationTokenSource? _cts;
	/// <summary>
	/// Completed task when the pump is not started, null after a rollback; StopAsync waits on it
	/// only when set.
	/// </summary>
	private Task? _messageLoop;

	/// <summary>
	/// Read and written only under _stateLock, either through State or directly in the message
	/// loop.
	/// </summary>
	private ModuleState _state;
	private readonly object _stateLock = new();

	public ModuleRuntime(
		IModule module,
		ModuleOptions options,
		ModuleBus bus,
		ModuleContext context,
		ILoggerFactory loggerFactory)
	{
		_module = module;
		_options = options;
		_bus = bus;
		_context = context;
		_logger = loggerFactory.CreateLogger($"Dispatch.Modules.{module.Name}");

		// The channel is configured once per runtime here; StartAsync only resets it, so capacity
		// and full mode stay fixed across restarts.
		_bus.ConfigureModuleChannel(module.Name, options.InboundChannelCapacity, options.ChannelFullMode);
	}

	public string Name => _module.Name;

	/// <summary>
	/// Monitor locks are re-entrant, so the getter and setter still work when called inside an
	/// outer lock(_stateLock) block, as StartAsync does.
	/// </summary>
	public ModuleState State
	{
		get
		{
			lock (_stateLock)
				return _state;
		}
		private set
		{
			lock (_stateLock)
				_state = value;
		}
	}

	public Type ModuleType => _module.GetType();
	internal ModuleOptions Options => _options;
	internal IEnumerable<Type> DependsOn => _module.DependsOn;

	/// <summary>
	/// Starts the module: builds its service provider, calls <see cref="IModule.ConfigureServices"/>,
	/// starts all hosted services, and launches the inbound message pump.
	/// </summary>
	public async Task StartAsync(CancellationToken ct, bool startMessageLoop = true)
	{
		lock (_stateLock)
		{
			// Only Registered or Stopped may start; a Faulted module must go through StopAsync
			// first, which moves it to Stopped.
			if (State is not (ModuleState.Registered or ModuleState.Stopped))
				throw new InvalidOperationException($"Module '{Name}' cannot start from state '{State}'.");
			State = ModuleState.Starting;
		}

		LogModuleStarting(_logger, Name);

		try
		{
			// A module's inbound envelope channel is retained by ModuleBus across restart.
			// Drop anything that was queued while this module was stopped or faulted so the
			// restarted module cannot resume work from its stale lifecycle.
			_bus.ResetModuleChannel(Name);

			var services = new ServiceCollection();
			services.AddSingleton<IModuleBus>(_bus);

			// The module receives a fresh collection each start, so a restart gets a new container
			// and new singleton instances.
			_module.ConfigureServices(services, _context);

			_serviceProvider = services.BuildServiceProvider();

			_cts = new CancellationTokenSource();

			ApplyProcessorAffinity();

			// Link the module's shutdown token with the caller's startup token.
			using CancellationTokenSource startCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token, ct);
			// The timeout covers all hosted-service starts together, unlike shutdown, which gives
			// each service its own ShutdownTimeout.
			startCts.CancelAfter(_options.StartupTimeout);

			// Services start in resolution order; StopAsync and the rollback below stop them in
			// reverse.
			foreach (IHostedService service in _serviceProvider.GetServices<IHostedService>())
				await service.StartAsync(startCts.Token).ConfigureAwait(false);

			// With no pump, inbound envelopes stay queued in the channel, and StopAsync's drain
			// wait finishes at once on the completed task.
			if (startMessageLoop)
				_messageLoop = RunMessageLoopAsync(_cts.Token);
			else
				_messageLoop = Task.CompletedTask;

			bool started;
			lock (_stateLock)
			{
				// The state can leave Starting because StopAsync accepts Starting and switches it
				// to Stopping while the awaits above run.
				started = State == ModuleState.Starting;
				if (started)
					State = ModuleState.Running;
			}

			if (!started)
			{
				// The module left the Starting state while starting up: tear down what was just built.
				if (_cts is not null)
					await _cts.CancelAsync().ConfigureAwait(false);

				// The swap hands each object to whichever of this rollback or StopAsync takes it
				// first; the other sees null, so it is disposed once between them.
				CancellationTokenSource? abandonedCts = Interlocked.Exchange(ref _cts, null);
				ServiceProvider? abandonedProvider = Interlocked.Exchange(ref _serviceProvider, null);
				_messageLoop = null;
				abandonedCts?.Dispose();
				if (abandonedProvider is not null)
				{
					// Rollback stops services without a deadline and ignores their errors so that
					// every service is attempted and the provider is still disposed.
					foreach (IHostedService service in abandonedProvider.GetServices<IHostedService>().Reverse())
					{
						try
						{
							await service.StopAsync(CancellationToken.None).ConfigureAwait(false);
						}
						catch
						{
							// Best effort during rollback.
						}
					}
					await abandonedProvider.DisposeAsync().ConfigureAwait(false);
				}
				// Returns without throwing; the caller sees a normal completion even though the
				// module did not reach Running.
				return;
			}

			LogModuleStarted(_logger, Name);
		}
		catch (Exception ex)
		{
			bool faulted;
			lock (_stateLock)
			{
				// Only a start that still owns the Starting state marks Faulted; if a concurrent
				// stop moved the state, the exception is not rethrown and the method returns.
				faulted = State == ModuleState.Starting;
				if (faulted)
					State = ModuleState.Faulted;
			}

			if (faulted)
			{
				// Fails callers waiting on replies first, then closes the channel so no new
				// envelopes queue for a module that never ran.
				_bus.FailModulePendingRequests(Name, ex);
				_bus.CompleteModuleChannel(Name);
				LogModuleStartFailed(_logger, Name, ex);
				throw;
			}
		}
	}

	/// <summary>Gracefully shuts down the module: stops hosted services and the message pump.</summary>
	public async Task StopAsync(CancellationToken ct)
	{
		lock (_stateLock)
		{
			// Registered, Stopped and an already-Stopping module return silently, so a second
			// concurrent call is a no-op.
			if (State is not (ModuleState.Running or ModuleState.Starting or ModuleState.Faulted))
				return;
			State = ModuleState.Stopping;
		}

		LogModuleStopping(_logger, Name);

		try
		{
			// Cancelling first ends the pump's ReadAllAsync and signals any hosted service still
			// starting.
			if (_cts is not null)
				await _cts.CancelAsync().ConfigureAwait(false);

			_bus.FailModulePendingRequests(
				Name,
				new OperationCanceledException($"Module '{Name}' is stopping."));
			_bus.CompleteModuleChannel(Name);

			// Bounded wait for the message loop; continue on timeout.
			if (_messageLoop is not null)
			{
				using var drainCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
				drainCts.CancelAfter(_options.ShutdownTimeout);
				try
				{
					// On timeout only the wait is abandoned; the loop task itself keeps running
					// until its handler observes cancellation.
					await _messageLoop.WaitAsync(drainCts.Token).ConfigureAwait(false);
				}
				catch (OperationCanceledException)
				{
					// Fall through — message loop exceeded shutdown timeout; continue with host shutdown.
				}
			}

			// Stop hosted services (reverse order within module).
			if (_serviceProvider is not null)
			{
				foreach (IHostedService service in _serviceProvider.GetServices<IHostedService>().Reverse())
				{
					// Each service gets its own budget: with ShutdownTimeout 5 s and three
					// services, stopping can take up to 15 s plus 5 s for the loop drain.
					using var svcCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
					svcCts.CancelAfter(_options.ShutdownTimeout);
					try
					{
						await service.StopAsync(svcCts.Token).ConfigureAwait(false);
					}
					catch (OperationCanceledException) when (svcCts.IsCancellationRequested && !ct.IsCancellationRequested)
					{
						LogHostedServiceStopTimeout(_logger, Name, service.GetType().Name);
					}
					catch (Exception ex)
					{
						LogHostedServiceStopFailed(_logger, Name, service.GetType().Name, ex);
					}
				}
			}

			// Swapped rather than read so a rollback in StartAsync cannot dispose the same source
			// or provider again.
			CancellationTokenSource? cts = Interlocked.Exchange(ref _cts, null);
			ServiceProvider? serviceProvider = Interlocked.Exchange(ref _serviceProvider, null);
			cts?.Dispose();
			if (serviceProvider is not null)
				await serviceProvider.DisposeAsync().ConfigureAwait(false);

			State = ModuleState.Stopped;
			LogModuleStopped(_logger, Name);
		}
		catch (Exception ex)
		{
			// Any exception in the sequence leaves the module Faulted, from which StopAsync may be
			// called again.
			State = ModuleState.Faulted;
			LogModuleStopFailed(_logger, Name, ex);
			throw;
		}
	}

	public async ValueTask DisposeAsync()
	{
		bool needsStop;
		// Mirrors the states StopAsync accepts, so disposing a Registered or Stopped runtime skips
		// the stop.
		lock (_stateLock)
			needsStop = State is ModuleState.Running or ModuleState.Starting or ModuleState.Faulted;

		if (needsStop)
		{
			// Errors are logged, not thrown, so disposal always proceeds to release whatever
			// StopAsync left behind.
			try { await StopAsync(CancellationToken.None).ConfigureAwait(false); }
			catch (Exception ex) { LogModuleStopFailed(_logger, Name, ex); }
		}

		// After a successful stop both fields are already null, so these lines act only when the
		// stop did not reach its cleanup.
		_cts?.Dispose();
		if (_serviceProvider is not null)
			await _serviceProvider.DisposeAsync().ConfigureAwait(false);
	}

	// ─── Internal message pump ─────────────────────────────────────────────

	private async Task RunMessageLoopAsync(CancellationToken ct)
	{
		try
		{
			await ProcessInboundMessagesAsync(ct).ConfigureAwait(false);
		}
		catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
		{
			LogMessageLoopFaulted(_logger, Name, ex);
			lock (_stateLock)
			{
				// Only Running becomes Faulted, so a loop ending during Stopping or Stopped does
				// not overwrite that state.
				if (_state == ModuleState.Running)
					_state = ModuleState.Faulted;
			}
			_bus.FailModulePendingRequests(Name, ex);
			_bus.CompleteModuleChannel(Name);
		}
	}

	private async Task ProcessInboundMessagesAsync(CancellationToken ct)
	{
		ChannelReader<ModuleBus.Envelope> reader = _bus.GetReader(Name);

		try
		{
			await foreach (ModuleBus.Envelope envelope in reader.ReadAllAsync(ct).ConfigureAwait(false))
			{
				try
				{
					// One failed envelope does not end the loop; it is logged and, for a request,
					// the waiting caller gets the exception.
					await DispatchEnvelopeAsync(envelope, ct).ConfigureAwait(false);
				}
				catch (Exception ex) when (ex is not OperationCanceledException oce || oce.CancellationToken != ct)
				{
					LogMessageProcessingFailed(_logger, Name, envelope.MessageType.Name, ex);
					if (envelope.RequestId.HasValue)
						_bus.TryFailRequest(envelope.RequestId.Value, ex);
				}
			}
		}
		catch (OperationCanceledException) when (ct.IsCancellationRequested)
		{
			// Module shutting down — clean exit.
		}
	}

	private async Task DispatchEnvelopeAsync(ModuleBus.Envelope envelope, CancellationToken ct)
	{
		// A local copy keeps the provider stable for this envelope even if StopAsync nulls the
		// field meanwhile; when it is already null the envelope is dropped without dispatch.
		ServiceProvider? serviceProvider = _serviceProvider;
		if (serviceProvider is null)
			return;

		// Default means no parent, so a missing or unparsable TraceParent starts a new root trace
		// instead of failing the envelope.
		ActivityContext parentContext = default;
		if (envelope.TraceParent is not null
			&& ActivityContext.TryParse(envelope.TraceParent, null, out ActivityContext parsedContext))
		{
			parentContext = parsedContext;
		}

		Activity? activity = null;
		// Skips building tags when nobody listens; StartActivity can still return null, so every
		// later use of activity is null-conditional.
		if (ModulesDiagnostics.ActivitySource.HasListeners())
		{
			activity = ModulesDiagnostics.ActivitySource.StartActivity(
				"Dispatch.IO.ModuleDispatch",
				ActivityKind.Internal,
				parentContext,
				new TagList
				{
					{ "dispatch.io.module_name", Name },
					{ "dispatch.io.envelope_kind", envelope.Kind.ToString() },
					{ "dispatch.io.message_type", envelope.MessageType.Name },
				});
		}

		// Counted for every envelope, whether tracing is on or not and before the handler outcome
		// is known.
		ModulesDiagnostics.ModuleMessages.Add(1, new TagList
		{
			{ "dispatch.io.module_name", Name },
			{ "dispatch.io.envelope_kind", envelope.Kind.ToString() },
		});

		AsyncServiceScope scope;
		try
		{
			// This try exists because the finally below is not yet in force; without it a failing
			// scope creation would leak the started activity.
			scope = serviceProvider.CreateAsyncScope();
		}
		catch
		{
			activity?.Dispose();
			throw;
		}

		var noHandler = false;
		try
		{
			try
			{
				switch (envelope.Kind)
				{
					case ModuleBus.EnvelopeKind.Send:
					{
						// Resolved from the per-envelope scope, so scoped handler dependencies
						// live for exactly one message.
						if (scope.ServiceProvider.GetService<ISender>() is { } sender)
						{
							await DispatchSendDynamicAsync(sender, envelope, ct).ConfigureAwait(false);
						}
						else
						{
							// A send with no ISender is logged and dropped; nothing is reported
							// back to the sender.
							LogNoHandlerRegistered(_logger, Name, "ISender", envelope.MessageType.Name);
							activity?.SetTag("dispatch.io.outcome", "no_handler");
							noHandler = true;
						}
						break;
					}
					case ModuleBus.EnvelopeKind.Request:
					{
						if (scope.ServiceProvider.GetService<IRequester>() is { } requester)
						{
							object? result = await DispatchRequestDynamicAsync(requester, envelope, ct).ConfigureAwait(false);
							// Request envelopes are assumed to carry a RequestId; the boxed result
							// is handed to the bus to complete the waiting caller.
							_bus.TryCompleteRequestDynamic(envelope.RequestId!.Value, result);
						}
						else
						{
							var ex = new InvalidOperationException(
								$"No IRequester registered in module '{Name}' — cannot handle request of type '{envelope.MessageType.Name}'.");
							LogNoHandlerRegistered(_logger, Name, "IRequester", envelope.MessageType.Name);
							// Unlike Send and Publish, a request without a handler fails the
							// caller so it does not wait indefinitely.
							if (envelope.RequestId.HasValue)
								_bus.TryFailRequest(envelope.RequestId.Value, ex);
							activity?.SetTag("dispatch.io.outcome", "no_handler");
							noHandler = true;
						}
						break;
					}
					case ModuleBus.EnvelopeKind.Publish:
					{
						if (scope.ServiceProvider.GetService<IPublisher>() is { } publisher)
						{
							await DispatchPublishDynamicAsync(publisher, envelope, ct).ConfigureAwait(false);
						}
						else
						{
							LogNoHandlerRegistered(_logger, Name, "IPublisher", envelope.MessageType.Name);
							activity?.SetTag("dispatch.io.outcome", "no_handler");
							noHandler = true;
						}
						break;
					}
				}

				// The flag keeps a no_handler outcome from being overwritten with success.
				if (!noHandler)
					activity?.SetTag("dispatch.io.outcome", "success");
			}
			catch (Exception ex)
			{
				activity?.SetTag("dispatch.io.outcome", "error");
				activity?.SetTag("dispatch.io.error_type", ex.GetType().Name);
				activity?.SetStatus(ActivityStatusCode.Error, ex.Message);
				// Rethrown so the message loop can log it and fail the request; the tags record
				// the exception type and message first.
				throw;
			}
		}
		finally
		{
			activity?.Dispose();
			// Disposed after the handler finishes, which releases the scoped services created for
			// this envelope.
			await scope.DisposeAsync().ConfigureAwait(false);
		}
	}

	private void ApplyProcessorAffinity()
	{
		// Zero means no affinity was configured, and nothing is logged.
		if (_options.ProcessorAffinityMask == 0)
			return;

		// The mask is logged and recorded for telemetry; actual enforcement is platform-specific.
		if (!RuntimeInformation.IsOSPlatform(OSPlatform.Windows) &&
			!RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
		{
			LogAffinityNotSupported(_logger, Name);
			return;
		}

		LogAffinityApplied(_logger, Name, _options.ProcessorAffinityMask);

		// .NET ThreadPool affinity cannot be set per-pool directly, so the mask is advisory.
		try
		{
			// On Windows the current process handle is obtained and the advisory message logged;
			// the mask itself is only passed to the logger.
			if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
			{
				using Process proc = Process.GetCurrentProcess();
				LogAffinityAdvisory(_logger, Name, _options.ProcessorAffinityMask);
			}
		}
		catch (Exception ex)
		{
			// Errors here are logged only, so affinity handling never fails module startup.
			LogAffinityFailed(_logger, Name, ex);
		}
	}

	// ─── LoggerMessage generators ─────────────────────────────────────────

	[LoggerMessage(Level = LogLevel.Information, Message = "[Module:{ModuleName}] Starting")]
	private static partial void LogModuleStarting(ILogger logger, string moduleName);

	[LoggerMessage(Level = LogLevel.Information, Message = "[Module:{ModuleName}] Started")]
	private static partial void LogModuleStarted(ILogger logger, string moduleName);

	[LoggerMessage(Level = LogLevel.Error, Message = "[Module:{ModuleName}] Start failed")]
	private static partial void LogModuleStartFailed(ILogger logger, string moduleName, Exception ex);

	[LoggerMessage(Level = LogLevel.Information, Message = "[Module:{ModuleName}] Stopping")]
	private static partial void LogModuleStopping(ILogger logger, string moduleName);

	[LoggerMessage(Level = LogLevel.Information, Message = "[Module:{ModuleName}] Stopped")]
	private static partial void LogModuleStopped(ILogger logger, string moduleName);

	[LoggerMessage(Level = LogLevel.Error, Message = "[Module:{ModuleName}] Stop failed")]
	private static partial void LogModuleStopFailed(ILogger logger, string moduleName, Exception ex);

	[LoggerMessage(Level = LogLevel.Error, Message = "[Module:{ModuleName}] Hosted service {ServiceName} failed to stop")]
	private static partial void LogHostedServiceStopFailed(ILogger logger, string moduleName, string serviceName, Exception ex);

	/// <summary>
	/// Used only when the per-service shutdown budget expires; the loop then moves on to the next
	/// service.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Warning, Message = "[Module:{ModuleName}] Hosted service {ServiceName} did not stop within ShutdownTimeout — force-stopping")]
	private static partial void LogHostedServiceStopTimeout(ILogger logger, string moduleName, string serviceName);

	/// <summary>
	/// Written once per loop failure, just before the module is faulted and its pending requests
	/// are failed.
	/// </summary>
	[LoggerMessage(Level = LogLevel.Error, Message = "[Module:{ModuleName}] Message loop terminated unexpectedly — module faulted")]
	private static partial void LogMessageLoopFaulted(ILogger logger, string moduleName, Exception ex);

	[LoggerMessage(Level = LogLevel.Error, Message = "[Module:{ModuleName}] Failed to process inbound message of type {MessageType}")]
	private static partial void LogMessageProcessingFailed(ILogger logger, string moduleName, string messageType, Exception ex);

	[LoggerMessage(Level = LogLevel.Warning, Message = "[Module:{ModuleName}] No {HandlerType} registered — cannot dispatch inbound message of type {MessageType}")]
	private static partial void LogNoHandlerRegistered(ILogger logger, string moduleName, string handlerType, string messageType);

	[LoggerMessage(Level = LogLevel.Debug, Message = "[Module:{ModuleName}] CPU affinity mask {Mask} applied")]
	private static partial void LogAffinityApplied(ILogger logger, string moduleName, long mask);

	[LoggerMessage(Level = LogLevel.Debug, Message = "[Module:{ModuleName}] CPU affinity mask {Mask} is advisory (process-wide, not per-module thread pool)")]
	private static partial void LogAffinityAdvisory(ILogger logger, string moduleName, long mask);

	[LoggerMessage(Level = LogLevel.Warning, Message = "[Module:{ModuleName}] CPU affinity not supported on this platform")]
	private static partial void LogAffinityNotSupported(ILogger logger, string moduleName);

	[LoggerMessage(Level = LogLevel.Warning, Message = "[Module:{ModuleName}] Failed to set CPU affinity")]
	private static partial void LogAffinityFailed(ILogger logger, string moduleName, Exception ex);
}
