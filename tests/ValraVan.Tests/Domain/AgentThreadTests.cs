/*
 * Tests that AgentThread rebuilds its stats from its raised events, and that summarizing follows a
 * fixed order of states.
 */
using ValraVan.Domain.Entities;
using ValraVan.Domain.Events;

namespace ValraVan.Tests.Domain;

public class AgentThreadTests
{
    [Fact]
    public void Changes_update_counters_and_survive_replay()
    {
        var thread = AgentThread.Create("claude-code", "s1", "u1", "t1", "/repo");
        thread.AddChange(new ThreadChange { Type = ChangeType.FileEdit, Meta = new ChangeMeta { LinesAdded = 3, LinesRemoved = 1 } });
        thread.AddChange(new ThreadChange { Type = ChangeType.Prompt });
        thread.AddChange(new ThreadChange { Type = ChangeType.ToolCall });

        // The copy is rebuilt only from the first thread's uncommitted events, so the asserted
        // stats must come from those events.
        var replayed = AgentThread.FromEvents(thread.Id, thread.GetUncommittedEvents().ToList());

        Assert.All(thread.GetUncommittedEvents(), e => Assert.IsAssignableFrom<IThreadActivityEvent>(e));
        var s = replayed.Stats;
        // Worked numbers: three changes give TotalChanges 3. The one FileEdit gives FilesModified
        // 1, LinesAdded 3 and LinesRemoved 1. There is one prompt, one tool call and no response.
        Assert.Equal((3, 1, 3, 1, 1, 1, 0), (s.TotalChanges, s.FilesModified, s.LinesAdded, s.LinesRemoved, s.PromptsCount, s.ToolCallsCount, s.ResponsesCount));
        // Each of the three AddChange calls counts as one upsert.
        Assert.Equal(3, replayed.UpsertCount);
    }

    [Fact]
    public void Summarization_guards_its_state_transitions()
    {
        var thread = AgentThread.Create("claude-code", "s1", "u1", "t1", "/repo");
        // CompleteSummarize before BeginSummarize throws. During summarizing, a second Begin and
        // Close both throw. Complete then closes the thread and stores the summary.
        Assert.Throws<InvalidOperationException>(() => thread.CompleteSummarize("early"));

        thread.BeginSummarize();
        Assert.Throws<InvalidOperationException>(() => thread.BeginSummarize());
        Assert.Throws<InvalidOperationException>(() => thread.Close());

        thread.CompleteSummarize("done");
        Assert.Equal(ThreadStatus.Closed, thread.Status);
        Assert.Equal("done", thread.Summary);
    }
}
