/*
 * HTTP and proxy helpers for the GitHub tests: a handler that records requests and replays queued
 * responses, client factories that route every client through that handler, and a DispatchProxy
 * that logs calls made on any interface.
 */
using System.Net;
using System.Reflection;
using System.Text;
using ValraVan.Plugin.Abstractions;
using ValraVan.Plugin.GitHub.Handlers;

namespace ValraVan.Tests.Plugins.GitHub;

/// <summary>Records each request (with its body) and answers from a queue of canned replies.</summary>
internal sealed class RecordingHandler : HttpMessageHandler
{
    /// <summary>
    /// Replies are served first in, first out.
    /// </summary>
    private readonly Queue<HttpResponseMessage> _replies = new();
    public List<(HttpRequestMessage Request, string? Body)> Requests { get; } = [];

    /// <summary>
    /// Returns this so replies can be chained; the optional callback lets a test add headers such
    /// as the rate-limit ones.
    /// </summary>
    public RecordingHandler Reply(HttpStatusCode status, string json, Action<HttpResponseMessage>? headers = null)
    {
        var response = new HttpResponseMessage(status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
        headers?.Invoke(response);
        _replies.Enqueue(response);
        return this;
    }

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // Keeps the body text alongside each request so tests can compare exact JSON.
        Requests.Add((request, request.Content is null ? null : await request.Content.ReadAsStringAsync(ct)));
        // Once the queue is empty, every further call gets a 404 with an empty object.
        return _replies.Count > 0 ? _replies.Dequeue() : new HttpResponseMessage(HttpStatusCode.NotFound) { Content = new StringContent("{}") };
    }
}

internal sealed class FakeHttpClientFactory(HttpMessageHandler handler) : IHttpClientFactory
{
    /// <summary>
    /// Ignores the name; disposeHandler false keeps the shared handler and its recorded requests
    /// usable after a client is disposed.
    /// </summary>
    public HttpClient CreateClient(string name) => new(handler, disposeHandler: false);
}

/// <summary>Hands out a client on the stand-in base URL, as the real factory does after its token check.</summary>
internal sealed class FakeGitHubClientFactory(HttpMessageHandler handler) : IGitHubClientFactory
{
    /// <summary>
    /// Returns a fixed loopback base address and default owner acme; the handler answers every
    /// send, so nothing reaches the network.
    /// </summary>
    public Task<(HttpClient Client, string DefaultOwner)> CreateAsync(ScopeContext context, CancellationToken ct)
        => Task.FromResult((new HttpClient(handler, disposeHandler: false) { BaseAddress = new Uri("http://127.0.0.1:9") }, "acme"));
}

/// <summary>Any interface whose calls are recorded; Task results complete with default values.</summary>
internal class CallRecorder : DispatchProxy
{
    public List<(string Method, object?[] Args)> Calls { get; } = [];

    public static (T Proxy, CallRecorder Recorder) Create<T>() where T : class
    {
        // DispatchProxy.Create returns an object that derives from CallRecorder, so the same
        // instance is both the proxy and its recorder.
        var proxy = Create<T, CallRecorder>();
        return (proxy, (CallRecorder)(object)proxy);
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args)
    {
        Calls.Add((method!.Name, args ?? []));
        var type = method.ReturnType;
        // Methods returning Task complete at once. Task<T> methods get Task.FromResult, built by
        // reflection with a null argument that becomes default(T) for value types. Any other
        // method returns null.
        if (type == typeof(Task)) return Task.CompletedTask;
        return type.IsGenericType && type.GetGenericTypeDefinition() == typeof(Task<>)
            ? typeof(Task).GetMethod(nameof(Task.FromResult))!.MakeGenericMethod(type.GetGenericArguments()[0]).Invoke(null, [null])
            : null;
    }
}
