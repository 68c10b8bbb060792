/*
 * Checks the in-memory saga state store's version rule. A save succeeds only when the state
 * carries the currently stored version, and each successful save raises that version.
 */
using Dispatch.IO.Saga;

namespace ValraVan.Tests.Dispatch.Saga;

public sealed class InMemorySagaStateStoreTests
{
    public sealed class CounterState : SagaState
    {
        public int Count { get; set; }
    }

    [Fact]
    public async Task Only_the_writer_holding_the_current_version_may_save()
    {
        var store = new InMemorySagaStateStore<CounterState>();
        await store.SaveAsync(new CounterState { CorrelationId = "c" }, default);
        // A fresh object has no stored version, so saving it over an existing id is rejected.
        await Assert.ThrowsAsync<SagaConcurrencyException>(() =>
            store.SaveAsync(new CounterState { CorrelationId = "c" }, default));

        var first = (await store.LoadAsync("c", default))!;
        var second = (await store.LoadAsync("c", default))!;
        first.Count = 1;
        await store.SaveAsync(first, default);
        second.Count = 2;
        await Assert.ThrowsAsync<SagaConcurrencyException>(() => store.SaveAsync(second, default));

        var stored = (await store.LoadAsync("c", default))!;
        Assert.Equal((2, 1), (stored.Version, stored.Count));
        // The rejected save leaves the caller's copy at version 1.
        Assert.Equal(1, second.Version);
    }
}
