using System.Collections.Generic;

namespace ValraVan.Application.Abstractions.Inbox;

/// <summary>
/// Record equality compares the list and dictionary properties by reference, so two drafts with
/// equal tags or paths in different list instances are not equal.
/// </summary>
public sealed record InboxItemDraft
{
    /// <summary>
    /// The only required member, so an initializer without Title does not compile; an empty string
    /// still passes.
    /// </summary>
    public required string Title { get; init; }
    public string Summary { get; init; } = "";
    /// <summary>
    /// Defaults to "generic", and ContentJson defaults to "{}", so an untouched draft still carries
    /// a parseable empty object.
    /// </summary>
    public string ContentType { get; init; } = "generic";

    /// <summary>内容体 JSON（与 ItemContent.PayloadJson 同形态），对接端按 <see cref="ContentType"/> 渲染。</summary>
    public string ContentJson { get; init; } = "{}";

    /// <summary>
    /// Free-form string defaulting to "medium"; nothing here limits it to a fixed set of levels.
    /// </summary>
    public string Priority { get; init; } = "medium";
    public string Source { get; init; } = "system";

    /// <summary>上游条目 ID / URL（例如 issue-3 或 https://…），便于跳转原始上下文。</summary>
    public string? SourceId { get; init; }

    /// <summary>人可读的队列条目链接（Issue api.url 或展示用 URL）。</summary>
    public string? SourceUrl { get; init; }

    public string? CorrelationId { get; init; }

    // ——— AI-First（建议 2）———

    /// <summary>自由标签，AI 可用于检索、分类。</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    /// <summary>AI 填写的分类：如 "infra-change"、"security-review"、"config-update"。</summary>
    public string? Category { get; init; }

    /// <summary>AI 建议的下一步：如 "approve"、"review"、"investigate"、"auto-execute"。</summary>
    public string? SuggestedAction { get; init; }

    /// <summary>AI 建议的具体操作 agent.op 路径：如 "deploy.infra.staging"。</summary>
    public string? SuggestedOperation { get; init; }

    /// <summary>建议操作参数。</summary>
    public IReadOnlyDictionary<string, string> OperationParameters { get; init; } = new Dictionary<string, string>();

    // ——— 安全与环境检查（建议 10）———

    /// <summary>自动标注的安全标志，如 "contains_credentials"、"production_change"、"high_risk"。</summary>
    public IReadOnlyList<string> SecurityFlags { get; init; } = [];

    // ——— 升级与过期（建议 13）———

    /// <summary>超过此时间后自动升级为 "critical" 优先级（秒）。默认 7200（2 小时）。</summary>
    public int EscalationTtlSec { get; init; } = 7200;

    /// <summary>绝对过期时间；null 表示不自动过期。</summary>
    public DateTime? ExpiresAt { get; init; }

    /// <summary>远端（Issue 服务）最后更新时间，用于双向同步对账。本地新建为 null。</summary>
    public DateTime? RemoteUpdatedAt { get; init; }

    /// <summary>远端版本标记（如 issue 编号）；下一版契约版本化可扩展为 sha。</summary>
    public string? RemoteVersion { get; init; }

    // ——— 经验沉淀（建议 9）———

    /// <summary>关联的历史经验 ID。</summary>
    public Guid? ExperienceId { get; init; }

    /// <summary>关联的其他队列条目 ID（辩论：挑战者指向辩护人）。</summary>
    public IReadOnlyList<Guid> RelatedItemIds { get; init; } = [];

    /// <summary>父条目（审查条目指向被审查条目）。</summary>
    public Guid? ParentItemId { get; init; }

    // ——— 团队寻址（版本分支模型，团队消息层）———

    /// <summary>聚合键（如 sha256("{repo}#issue-{n}")），跨载体桥接一个任务的全部 PR/commit。</summary>
    public string? AggregateKey { get; init; }

    /// <summary>工作单元：进入 v0.2（集成/验证/采纳）的版本单元编号，如 "v0.2.0"。</summary>
    public string? UnitOfWork { get; init; }

    /// <summary>泳道（图0 自研长寿命版本分支）：如 "a"/"b"，用于双泳道并行与冲突检测。</summary>
    public string? VersionBranch { get; init; }

    /// <summary>候选单元编号（**v0.1 的候选内容**）：审 PR 所贡献的 v0.1 工作单元；<see cref="UnitOfWork"/> 承载 v0.1 候选包。</summary>
    public string? CandidateUnitOfWork { get; init; }
    public string? HeadBranch { get; init; }
    /// <summary>
    /// Collections default to empty so readers can enumerate without a null check, though an
    /// initializer may still assign null.
    /// </summary>
    public IReadOnlyList<string> ChangedPaths { get; init; } = [];
    public int? PullRequestNumber { get; init; }
    /// <summary>
    /// Defaults to false; the before and after values below are separate nullable fields that this
    /// record does not tie to the flag.
    /// </summary>
    public bool ForcedPush { get; init; }
    public string? ForcedPushBefore { get; init; }
    public string? ForcedPushAfter { get; init; }
    public int? PushCommitCount { get; init; }
    public string? ConventionalCommitText { get; init; }
    public IReadOnlyList<string> PullRequestLabels { get; init; } = [];
}
