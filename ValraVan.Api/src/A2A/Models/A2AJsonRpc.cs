using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValraVan.Api.A2A.Models;

/// <summary>A JSON-RPC 2.0 request to the A2A endpoint.</summary>
public sealed class A2AJsonRpcRequest
{
    public string Jsonrpc { get; set; } = "2.0";

    /// <summary>The caller's id (string or number), echoed in the response.</summary>
    public JsonElement? Id { get; set; }

    public string Method { get; set; } = string.Empty;

    public JsonElement? Params { get; set; }
}

/// <summary>A JSON-RPC 2.0 response: either a result or an error.</summary>
public sealed class A2AJsonRpcResponse
{
    public string Jsonrpc { get; set; } = "2.0";

    public JsonElement? Id { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public object? Result { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public A2AJsonRpcError? Error { get; set; }
}

/// <summary>A JSON-RPC 2.0 error object.</summary>
public sealed class A2AJsonRpcError
{
    public int Code { get; set; }

    public string Message { get; set; } = string.Empty;
}
