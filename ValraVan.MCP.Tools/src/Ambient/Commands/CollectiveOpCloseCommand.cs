/*
 * Plain records that carry an operation identifier and a close reason in, and the operation's
 * status back out.
 */
namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public record CollectiveOpCloseRequest(string OperationId, string Reason);
public record CollectiveOpCloseResponse(string OperationId, string Status);
