using ValraVan.Domain.Events;
using ValraVan.Domain.ValueObjects;
using ValraVan.SharedKernel;

namespace ValraVan.Domain.Aggregates;

/// <summary>
/// Represents a learning experience or insight captured by the system.
/// This is the aggregate root for experience-related operations.
/// Serves as the central knowledge unit that agents learn from and recall.
///
/// Supports bi-temporal data modeling:
/// - Valid Time: When the experience is/was true in the real world (EffectiveFrom/EffectiveTo)
/// - Transaction Time: When the experience was recorded in the system (CreatedAtUtc)
///
/// Implements Event Sourcing pattern for full traceability and memory consolidation support.
/// </summary>
public class Experience : AggregateRoot
{
    #region Storage

    /// <summary>Human-readable narrative of the experience event from the agent's perspective.</summary>
    public string? EventNarrative { get; private set; }

    /// <summary>Normalized, stable lookup key for parameterizable experiences.</summary>
    public string? EntityKey { get; private set; }

    /// <summary>Category of the experience (Bug, Performance, Pattern, Configuration, etc.).</summary>
    public string Category { get; private set; } = string.Empty;

    /// <summary>Title of the experience.</summary>
    public string Title { get; private set; } = string.Empty;

    /// <summary>Description of the experience.</summary>
    public string Description { get; private set; } = string.Empty;

    /// <summary>Problem encountered.</summary>
    public string Problem { get; private set; } = string.Empty;

    /// <summary>Solution applied.</summary>
    public string Solution { get; private set; } = string.Empty;

    /// <summary>Outcome/result (Success, Failure, etc.).</summary>
    public string Outcome { get; private set; } = string.Empty;

    /// <summary>Tags for categorization and searching (stored as collection).</summary>
    public List<string> Tags { get; private set; } = new();

    /// <summary>Code example or snippet (optional).</summary>
    public string? CodeExample { get; private set; }

    /// <summary>Related files or components that were involved (stored as collection).</summary>
    public List<string> RelatedFiles { get; private set; } = new();

    /// <summary>Related tools and technologies (stored as collection).</summary>
    public List<string> RelatedTools { get; private set; } = new();

    /// <summary>Related error messages or exceptions (stored as collection).</summary>
    public List<string> RelatedErrors { get; private set; } = new();

    /// <summary>Context information where the experience occurred (stored as JSON).</summary>
    public ExperienceContext? Context { get; private set; }

    /// <summary>Confidence score (0.0-1.0) indicating reliability of this experience.</summary>
    public double ConfidenceScore { get; private set; } = 0.5;

    /// <summary>Number of times this experience has been recalled/applied.</summary>
    public int UsageCount { get; private set; }

    /// <summary>When the experience was last accessed for recall.</summary>
    public DateTime? LastRecalledAt { get; private set; }

    /// <summary>Number of positive feedback/validations.</summary>
    public int PositiveFeedbackCount { get; private set; }

    /// <summary>Number of negative feedback/reports of issues.</summary>
    public int NegativeFeedbackCount { get; private set; }

    /// <summary>Indicates if this experience has been indexed in Qdrant vector database.</summary>
    public bool IsEmbedded { get; private set; }

    /// <summary>Qdrant embedding point ID (null if not embedded).</summary>
    public string? EmbeddingId { get; private set; }

    /// <summary>Project context (e.g., "ValraVan", "MyApp", or "global" for shared experiences).</summary>
    public string? ProjectContext { get; private set; }

    /// <summary>Who recorded this experience (e.g., Claude Code, Copilot, ChatGPT, Gemini, or custom name).</summary>
    public new string CreatedBy { get; private set; } = "system";

    /// <summary>Timestamp when this experience was recorded (UTC).</summary>
    public DateTime CreatedAtUtc { get; private set; }

    #endregion

    #region Lineage (builds the knowledge graph)

    /// <summary>ID of the experience this one was derived from.</summary>
    public string? ParentId { get; private set; }
    
    /// <summary>ID of the experience this one supersedes (replaces or corrects).</summary>
    public string? SupersedesId { get; private set; }
    
    /// <summary>Ordered list of alternative approaches tried.</summary>
    public List<string> AlternativeIds { get; private set; } = new();
    
    /// <summary>List of experiences that were built upon this one.</summary>
    public List<string> ChildIds { get; private set; } = new();

    #endregion

    #region Attribution (who created this experience)

    /// <summary>Primary attribution of this experience (maps to Neo4j Agent node).</summary>
    public AgentAttribution? Attribution { get; private set; }
    
    /// <summary>List of contributors after shared-context merges.</summary>
    public List<AgentAttribution> Contributors { get; private set; } = new();

    #endregion

    #region Factory & Constructors

    /// <summary>Default constructor, also used for EF Core materialization.</summary>
    public Experience() { }

    /// <summary>
    /// Creates a new Experience from a history of domain events.
    /// </summary>
    public static Experience FromEvents(string id, IEnumerable<IDomainEvent> events)
    {
        // Materialize the sequence once so it can be counted and indexed without enumerating the
        // source twice.
        var eventList = events is IReadOnlyList<IDomainEvent> list ? list : events.ToList();
        // Id is assigned before history is loaded, so the aggregate has its identity while events
        // are replayed.
        var experience = new Experience { Id = id };
        // CreatedAt comes from the first event's time. An empty history has no such time and falls
        // back to the current time.
        experience.CreatedAt = eventList.Count > 0 ? eventList[0].OccurredAt : DateTime.UtcNow;
        experience.LoadFromHistory(eventList);
        return experience;
    }

    /// <summary>
    /// Creates a new experience with the provided details.
    /// </summary>
    public static Experience Create(
        string category,
        string title,
        string description,
        string problem,
        string solution,
        string outcome,
        string createdBy,
        string? projectContext = null,
        string? eventNarrative = null,
        string? entityKey = null)
    {
        var experience = new Experience();
        
        // Fields are not assigned here. They are set in Apply from the event, so a new aggregate
        // and one rebuilt from history get their state the same way.
        experience.RaiseEvent(new ExperienceCreatedEvent
        {
            ExperienceId = experience.Id,
            Category = category,
            Title = title,
            Description = description,
            Problem = problem,
            Solution = solution,
            Outcome = outcome,
            CreatedBy = createdBy,
            ProjectContext = projectContext,
            EventNarrative = eventNarrative,
            EntityKey = entityKey
        });

        return experience;
    }

    #endregion

    #region Behavior (Refreshes/Updates)

    public void UpdateContent(string title, string description, string problem, string solution, string outcome, string? eventNarrative = null)
    {
        RaiseEvent(new ExperienceUpdatedEvent
        {
            ExperienceId = Id,
            Title = title,
            Description = description,
            Problem = problem,
            Solution = solution,
            Outcome = outcome,
            EventNarrative = eventNarrative
        });
    }

    public void AddCodeExample(string codeExample)
    {
        RaiseEvent(new ExperienceCodeExampleAddedEvent { ExperienceId = Id, CodeExample = codeExample });
    }

    public void AddTags(params string[] tags)
    {
        // New tags are checked case-insensitively against existing ones and stored lowercased.
        // Duplicates within the same call are not removed here; Apply collapses them. If every tag
        // already exists, no event is raised.
        var newTags = tags.Where(t => !Tags.Contains(t, StringComparer.OrdinalIgnoreCase)).Select(t => t.ToLowerInvariant()).ToList();
        if (newTags.Count == 0) return;
        RaiseEvent(new ExperienceTagsAddedEvent { ExperienceId = Id, Tags = newTags });
    }

    public void SetContext(ExperienceContext context)
    {
        RaiseEvent(new ExperienceContextSetEvent { ExperienceId = Id, Context = context });
    }

    public void AddRelatedFile(string filePath)
    {
        // The duplicate check is ordinal and case-sensitive, unlike tags, so paths differing only
        // in case are both kept.
        if (RelatedFiles.Contains(filePath)) return;
        RaiseEvent(new ExperienceFileAddedEvent { ExperienceId = Id, FilePath = filePath });
    }

    public void AddRelatedTool(string toolName)
    {
        if (RelatedTools.Contains(toolName)) return;
        RaiseEvent(new ExperienceToolAddedEvent { ExperienceId = Id, ToolName = toolName });
    }

    public void AddRelatedError(string error)
    {
        if (RelatedErrors.Contains(error)) return;
        RaiseEvent(new ExperienceErrorAddedEvent { ExperienceId = Id, Error = error });
    }

    #endregion

    #region Lineage Methods

    public void SetParent(string parentId)
    {
        // The lineage event carries only one id. Apply ignores null fields, so setting the parent
        // leaves SupersedesId as it was, and the reverse also holds.
        RaiseEvent(new ExperienceLineageSetEvent { ExperienceId = Id, ParentId = parentId });
    }
    
    public void SetSupersedes(string supersedesId)
    {
        RaiseEvent(new ExperienceLineageSetEvent { ExperienceId = Id, SupersedesId = supersedesId });
    }
    
    public void AddAlternative(string alternativeId)
    {
        if (AlternativeIds.Contains(alternativeId)) return;
        RaiseEvent(new ExperienceAlternativeAddedEvent { ExperienceId = Id, AlternativeId = alternativeId });
    }
    
    public void AddChild(string childId)
    {
        if (ChildIds.Contains(childId)) return;
        RaiseEvent(new ExperienceChildAddedEvent { ExperienceId = Id, ChildId = childId });
    }

    #endregion

    #region Attribution Methods

    public void SetAttribution(AgentAttribution attribution)
    {
        RaiseEvent(new ExperienceAttributionUpdatedEvent { ExperienceId = Id, Attribution = attribution });
    }
    
    public void AddContributor(AgentAttribution contributor)
    {
        RaiseEvent(new ExperienceContributorAddedEvent { ExperienceId = Id, Contributor = contributor });
    }

    #endregion

    #region Core Actions & Lifecycle

    /// <summary>
    /// Marks the experience for deletion.
    /// </summary>
    public void Delete(string deletedBy, string reason)
    {
        // Deleting an already deleted experience raises no second event.
        if (IsDeleted) return; // Idempotency
        
        RaiseEvent(new ExperienceDeletedEvent 
        { 
            ExperienceId = Id, 
            DeletedBy = deletedBy, 
            Reason = reason 
        });
    }

    /// <summary>
    /// Marks the experience as recalled, incrementing usage count and updating timestamp.
    /// </summary>
    public void MarkAsRecalled()
    {
        // Each recall adds 0.01 up to a cap of 1.0. From the default of 0.5, the cap is reached
        // after 50 recalls. The event carries the absolute count and score, so replay copies them
        // instead of recomputing.
        var newUsageCount = UsageCount + 1;
        // After ~50 uses a memory is proven, not speculative
        var newConfidenceScore = ConfidenceScore < 1.0
            ? Math.Min(1.0, ConfidenceScore + 0.01)
            : ConfidenceScore;

        RaiseEvent(new ExperienceRecalledEvent
        {
            ExperienceId = Id,
            UsageCount = newUsageCount,
            NewConfidenceScore = newConfidenceScore
        });
    }

    /// <summary>
    /// Records feedback on this experience.
    /// </summary>
    public void RecordFeedback(bool isPositive)
    {
        // Only one of the two counters moves per call. Both final counts go into the event so
        // Apply can copy them directly.
        var newPositiveCount = isPositive ? (PositiveFeedbackCount + 1) : PositiveFeedbackCount;
        var newNegativeCount = !isPositive ? (NegativeFeedbackCount + 1) : NegativeFeedbackCount;

        // Adjust confidence based on feedback
        var delta = isPositive ? 0.05 : -0.05;
        // Each feedback moves confidence by 0.05, clamped to 0..1. For example, 0.98 plus a
        // positive gives 1.0, and 0.02 plus a negative gives 0.0.
        var newConfidenceScore = Math.Clamp(ConfidenceScore + delta, 0.0, 1.0);

        RaiseEvent(new ExperienceFeedbackReceivedEvent
        {
            ExperienceId = Id,
            IsPositive = isPositive,
            NewConfidenceScore = newConfidenceScore,
            PositiveFeedbackCount = newPositiveCount,
            NegativeFeedbackCount = newNegativeCount
        });
    }

    /// <summary>
    /// Marks this experience as embedded in vector database.
    /// </summary>
    public void MarkAsEmbedded(string embeddingId)
    {
        RaiseEvent(new ExperienceEmbeddedEvent
        {
            ExperienceId = Id,
            EmbeddingId = embeddingId
        });
    }

    /// <summary>
    /// Sets confidence manually.
    /// </summary>
    public void UpdateConfidence(double newScore)
    {
        // Both bounds are inclusive, so 0.0 and 1.0 are accepted.
        if (newScore < 0.0 || newScore > 1.0)
            throw new ArgumentException("Confidence score must be between 0.0 and 1.0", nameof(newScore));

        RaiseEvent(new ExperienceConfidenceAdjustedEvent
        {
            ExperienceId = Id,
            NewConfidenceScore = newScore,
            PreviousConfidenceScore = ConfidenceScore
        });
    }

    /// <summary>
    /// Recalculates confidence from observable signals.
    /// Unlike UpdateConfidence (manual), this computes from feedback, usage, and link count.
    /// Returns true if confidence changed.
    /// </summary>
    public bool RecomputeConfidenceFromSignals(int softLinkCount, int hardLinkCount, double minDelta = 0.02)
    {
        // Each signal ranges over 0..1, and the four weights always sum to 1.0. Feedback is 0.3,
        // usage 0.2, connectivity 0.2 and the prior score 0.3. Any weight whose signal is missing
        // moves onto the prior score. Example: 3 positive and 1 negative feedback, UsageCount 5,
        // no links, prior 0.5. That gives 0.75*0.3 + 0.5*0.2 + 0 + 0.5*0.5 = 0.575. The change of
        // 0.075 is at least 0.02, so an event is raised.
        var totalFeedback = PositiveFeedbackCount + NegativeFeedbackCount;
        var hasFeedback = totalFeedback > 0;
        var hasUsage = UsageCount > 0;
        var hasLinks = softLinkCount > 0 || hardLinkCount > 0;

        // With no signals at all, the score is left untouched rather than recomputed from the
        // prior alone.
        if (!hasFeedback && !hasUsage && !hasLinks)
            return false;

        var feedbackSignal = hasFeedback ? (double)PositiveFeedbackCount / totalFeedback : 0.0;
        // Usage saturates at 10 recalls. For example, 5 recalls give 0.5.
        var usageSignal = hasUsage ? Math.Min(1.0, UsageCount / 10.0) : 0.0;
        // Hard links count double, and the sum is capped at 10. For example, 2 soft and 1 hard
        // link give (2 + 2) / 10 = 0.4, and 6 hard links give 1.0.
        var connectivitySignal = hasLinks ? Math.Min(1.0, (softLinkCount + hardLinkCount * 2.0) / 10.0) : 0.0;

        // Weight remaining signals when some are missing
        var weight = 0.3 + (hasFeedback ? 0.0 : 0.3) + (hasUsage ? 0.0 : 0.2) + (hasLinks ? 0.0 : 0.2);

        var newScore = Math.Clamp(
            (feedbackSignal * 0.3) + (usageSignal * 0.2) + (connectivitySignal * 0.2) + (ConfidenceScore * weight),
            0.0,
            1.0);

        // Changes smaller than minDelta are dropped, so repeated recomputation does not pile up
        // near-identical events. Returning false here means no event was raised.
        if (Math.Abs(newScore - ConfidenceScore) < minDelta)
            return false;

        RaiseEvent(new ExperienceConfidenceAdjustedEvent
        {
            ExperienceId = Id,
            NewConfidenceScore = newScore,
            PreviousConfidenceScore = ConfidenceScore
        });
        return true;
    }

    #endregion

    #region Domain Methods

    /// <summary>
    /// Produces the text sent for vector indexing. Entries are joined by newlines in this order,
    /// and blank entries are dropped by the final filter.
    /// </summary>
    public string GetSearchableText()
    {
        var hasNarrative = !string.IsNullOrWhiteSpace(EventNarrative);

        var parts = new List<string?>
        {
            Title,
            hasNarrative ? string.Empty : Description, // skip formulaic description when narrative present
            Problem,
            Solution,
            Outcome,
            string.Join(", ", Tags)
        };

        if (Context != null)
            parts.Add(Context.ToSearchableText());

        if (RelatedTools.Count > 0)
            parts.Add($"Tools: {string.Join(", ", RelatedTools)}");

        if (RelatedErrors.Count > 0)
            parts.Add($"Errors: {string.Join(", ", RelatedErrors)}");

        if (RelatedFiles.Count > 0)
            parts.Add($"Files: {string.Join(", ", RelatedFiles)}");

        return string.Join("\n", parts.Where(p => !string.IsNullOrWhiteSpace(p)));
    }

    /// <summary>
    /// With no feedback the ratio is a neutral 0.5. The weights sum to 1.0, so the result stays in
    /// 0..1 while confidence does. A fresh experience scores 0.5*0.5 + 0.5*0.3 + 0 = 0.4.
    /// </summary>
    public double GetQualityScore()
    {
        var feedbackRatio = PositiveFeedbackCount + NegativeFeedbackCount > 0
            ? (double)PositiveFeedbackCount / (PositiveFeedbackCount + NegativeFeedbackCount)
            : 0.5;

        // Usage saturates at 10 recalls, the same scale used in RecomputeConfidenceFromSignals.
        var usageScore = Math.Min(1.0, UsageCount / 10.0); // Cap at 10 uses

        return (ConfidenceScore * 0.5) + (feedbackRatio * 0.3) + (usageScore * 0.2);
    }

    #endregion

    #region Apply

    protected override void Apply(IDomainEvent domainEvent)
    {
        switch (domainEvent)
        {
            case ExperienceCreatedEvent e:
                Category = e.Category;
                Title = e.Title;
                Description = e.Description;
                Problem = e.Problem;
                Solution = e.Solution;
                Outcome = e.Outcome;
                CreatedBy = e.CreatedBy;
                ProjectContext = e.ProjectContext;
                EventNarrative = e.EventNarrative;
                EntityKey = e.EntityKey;
                // Transaction time is the moment the creation event occurred, not the time of
                // replay.
                CreatedAtUtc = e.OccurredAt;
                break;

            case ExperienceUpdatedEvent e:
                Title = e.Title;
                Description = e.Description;
                Problem = e.Problem;
                Solution = e.Solution;
                Outcome = e.Outcome;
                // A blank narrative in an update keeps the previous narrative, so it cannot be
                // cleared through this event.
                if (!string.IsNullOrWhiteSpace(e.EventNarrative))
                    EventNarrative = e.EventNarrative;
                // Changed content makes the stored vector stale. EmbeddingId is kept while
                // IsEmbedded is reset, so the item is indexed again.
                IsEmbedded = false;
                break;

            case ExperienceRecalledEvent e:
                UsageCount = e.UsageCount;
                LastRecalledAt = e.OccurredAt;
                ConfidenceScore = e.NewConfidenceScore;
                break;

            case ExperienceFeedbackReceivedEvent e:
                ConfidenceScore = e.NewConfidenceScore;
                PositiveFeedbackCount = e.PositiveFeedbackCount;
                NegativeFeedbackCount = e.NegativeFeedbackCount;
                break;

            case ExperienceEmbeddedEvent e:
                IsEmbedded = true;
                EmbeddingId = e.EmbeddingId;
                break;

            // Duplicates are checked again on apply, so replaying an event with repeated or
            // differently cased tags adds each tag once.
            case ExperienceTagsAddedEvent e:
                foreach (var tag in e.Tags)
                {
                    if (!Tags.Contains(tag, StringComparer.OrdinalIgnoreCase))
                        Tags.Add(tag);
                }
                break;
                
            case ExperienceCodeExampleAddedEvent e:
                CodeExample = e.CodeExample;
                break;
                
            case ExperienceContextSetEvent e:
                Context = e.Context;
                break;

            // No method here raises this event, but histories containing it can still be replayed.
            // Null fields leave the current values unchanged.
            case ExperienceEnrichmentSetEvent e:
                if (e.CodeExample != null)
                    CodeExample = e.CodeExample;
                if (e.Context != null)
                    Context = e.Context;
                break;

            case ExperienceFileAddedEvent e:
                if (!RelatedFiles.Contains(e.FilePath)) RelatedFiles.Add(e.FilePath);
                break;
                
            case ExperienceToolAddedEvent e:
                if (!RelatedTools.Contains(e.ToolName)) RelatedTools.Add(e.ToolName);
                break;

            case ExperienceErrorAddedEvent e:
                if (!RelatedErrors.Contains(e.Error)) RelatedErrors.Add(e.Error);
                break;

            // No method here raises this event. Item types are matched case-sensitively, and any
            // other type is ignored.
            case ExperienceRelatedItemAddedEvent e:
                switch (e.ItemType)
                {
                    case "File": if (!RelatedFiles.Contains(e.Value)) RelatedFiles.Add(e.Value); break;
                    case "Tool": if (!RelatedTools.Contains(e.Value)) RelatedTools.Add(e.Value); break;
                    case "Error": if (!RelatedErrors.Contains(e.Value)) RelatedErrors.Add(e.Value); break;
                }
                break;

            case ExperienceLineageSetEvent e:
                if (e.ParentId != null) ParentId = e.ParentId;
                if (e.SupersedesId != null) SupersedesId = e.SupersedesId;
                break;
                
            case ExperienceAlternativeAddedEvent e:
                if (!AlternativeIds.Contains(e.AlternativeId)) AlternativeIds.Add(e.AlternativeId);
                break;
                
            case ExperienceChildAddedEvent e:
                if (!ChildIds.Contains(e.ChildId)) ChildIds.Add(e.ChildId);
                break;

            // No method here raises this event. Either id may be null, and each one present is
            // added at most once.
            case ExperienceLineageItemAddedEvent e:
                if (e.AlternativeId != null && !AlternativeIds.Contains(e.AlternativeId))
                    AlternativeIds.Add(e.AlternativeId);
                if (e.ChildId != null && !ChildIds.Contains(e.ChildId))
                    ChildIds.Add(e.ChildId);
                break;
                
            case ExperienceAttributionUpdatedEvent e:
                Attribution = e.Attribution;
                // CreatedBy is overwritten with the attribution's text, so the original creator
                // string is replaced.
                CreatedBy = e.Attribution.ToString();
                break;
                
            case ExperienceContributorAddedEvent e:
                // The duplicate check relies on AgentAttribution's equality.
                if (!Contributors.Contains(e.Contributor)) Contributors.Add(e.Contributor);
                break;

            // No method here raises this event. Either part may be null; the attribution also
            // rewrites CreatedBy, as above.
            case ExperienceAttributionSetEvent e:
                if (e.Attribution != null)
                {
                    Attribution = e.Attribution;
                    CreatedBy = e.Attribution.ToString();
                }
                if (e.Contributor != null && !Contributors.Contains(e.Contributor))
                    Contributors.Add(e.Contributor);
                break;

            case ExperienceConfidenceAdjustedEvent e:
                ConfidenceScore = e.NewConfidenceScore;
                break;
                
            // The payload is not read; deletion state is handled by MarkAsDeleted.
            case ExperienceDeletedEvent:
                MarkAsDeleted();
                break;
        }
    }

    #endregion
}
