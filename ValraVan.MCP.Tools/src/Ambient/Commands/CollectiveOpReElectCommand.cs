/*
 * Plain records that carry an operation identifier into a re-elect request and return its tenant,
 * status, outcome counts and achieved fraction.
 */
namespace ValraVan.MCP.Tools.McpTools.Ambient.Commands;

public record CollectiveOpReElectRequest(string OperationId);
public record CollectiveOpReElectResponse(
    string OperationId,
    string TenantId,
    string Status,
    int Total,
    int Achieved,
    int Diverged,
    int Failed,
    double AchievedFraction);
