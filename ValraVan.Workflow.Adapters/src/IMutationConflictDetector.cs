using System.Threading;
using System.Threading.Tasks;

namespace ValraVan.Workflow.Adapters;

/// <summary>
/// Emit-audit-only mutation-conflict detector.
///
/// <para>
/// <b>Contract:</b> call this from a workflow's START path with the aggregate key being mutated,
/// the templateId of the starting workflow, and a source tag for observability. The detector
/// records the (aggregate, template, time) tuple and, if any OTHER workflow has touched the same
/// aggregate within the configured window, emits an audit event named
/// <c>potential-mutation-conflict</c>.
/// </para>
/// <para>
/// <b>Why emit-audit-only:</b> one audit is emitted per detected overlap; the host decides
/// whether to escalate.
/// </para>
/// <para>
/// <b>Failure handling:</b> a single store failure must NEVER block a workflow start —
/// implementations should fail OPEN (log + continue).
/// </para>
/// </summary>
public interface IMutationConflictDetector
{
    /// <summary>
    /// Implementations must swallow store and audit failures; callers may await this on a start
    /// path without handling exceptions.
    /// </summary>
    Task RecordWorkflowStartAsync(
        string aggregateKey,
        string templateId,
        string source,
        CancellationToken ct = default);
}
