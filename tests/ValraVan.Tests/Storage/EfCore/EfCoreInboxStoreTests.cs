/*
 * Checks the EF Core inbox store on an in-memory SQLite database. A second entry with an
 * idempotency key that is already stored is refused, and repeated failure marks move an entry from
 * Failed to DeadLetter.
 */
using Dispatch.IO;
using Dispatch.IO.Inbox.EfCore;

namespace ValraVan.Tests.Storage.EfCore;

public class EfCoreInboxStoreTests
{
    [Fact]
    public async Task A_repeated_delivery_is_turned_away_and_failures_end_in_dead_letter()
    {
        using var sqlite = new SqliteDb();
        await using var db = sqlite.NewContext();
        var store = new EfCoreInboxStore(db);
        var first = new InboxEntry { IdempotencyKey = "msg-1", MessageType = "T", Payload = [1], MaxRetries = 2 };

        Assert.True(await store.TryAddAsync(first, default));
        // This duplicate carries no MaxRetries, and only its key matters for the refusal.
        Assert.False(await store.TryAddAsync(new InboxEntry { IdempotencyKey = "msg-1", MessageType = "T", Payload = [1] }, default));
        Assert.True(await store.ExistsAsync("msg-1", default));

        // With MaxRetries 2, the first failure leaves the entry Failed and the second moves it to
        // DeadLetter. Status is asserted on the instance passed to TryAddAsync, without reloading
        // it.
        await store.MarkFailedAsync(first.Id, "boom", default);
        Assert.Equal(EntryStatus.Failed, first.Status);
        await store.MarkFailedAsync(first.Id, "boom", default);
        Assert.Equal(EntryStatus.DeadLetter, first.Status);
    }
}
