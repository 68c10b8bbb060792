/*
 * Drives one saga end to end through the coordinator, with the stores AddDispatchSaga registers. A
 * starter message creates state keyed by its id, and a zero-delay timeout is then claimed and
 * delivered. Completing the saga removes its state, and a later starter with the same id creates
 * nothing.
 */
using Dispatch.IO.Saga;
using Microsoft.Extensions.DependencyInjection;

namespace ValraVan.Tests.Dispatch.Saga;

public sealed class SagaCoordinatorTests
{
    public sealed record OrderPlaced(string Id);
    public sealed record OrderExpired(string Id);

    public sealed class OrderState : SagaState
    {
        public int Starts { get; set; }
    }

    public sealed class OrderSaga : SagaBase<OrderState>, IStartedBy<OrderPlaced>, ISagaHandles<OrderExpired>
    {
        public Task HandleAsync(OrderPlaced message, CancellationToken ct)
        {
            State.Starts++;
            // A zero delay makes the timeout due as soon as it is stored.
            Context.RequestTimeout(TimeSpan.Zero, new OrderExpired(message.Id));
            return Task.CompletedTask;
        }

        public Task HandleAsync(OrderExpired message, CancellationToken ct)
        {
            // Marks the saga finished, after which its state is no longer loadable.
            Complete();
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Starter_saves_state_due_timeout_completes_it_and_a_redelivered_starter_is_ignored()
    {
        // Both messages map to the correlation id "42".
        using var sp = new ServiceCollection().AddLogging()
            .AddDispatchSaga<OrderSaga, OrderState>(c => c
                .StartedBy<OrderPlaced>(m => m.Id)
                .Handles<OrderExpired>(m => m.Id))
            .BuildServiceProvider();
        var coordinator = sp.GetRequiredService<ISagaCoordinator>();
        var states = sp.GetRequiredService<ISagaStateStore<OrderState>>();
        var timeouts = sp.GetRequiredService<ISagaTimeoutStore>();

        await coordinator.DeliverAsync(new OrderPlaced("42"));
        Assert.Equal(1, (await states.LoadAsync("42", default))!.Starts);

        // Claiming one second ahead ensures the zero-delay timeout counts as due.
        var due = await timeouts.ClaimDueAsync(DateTimeOffset.UtcNow.AddSeconds(1), 10, default);
        var timeout = Assert.Single(due);
        // A claimed timeout is handed out only once.
        Assert.Empty(await timeouts.ClaimDueAsync(DateTimeOffset.UtcNow.AddSeconds(1), 10, default));

        await coordinator.DeliverTimeoutAsync(timeout);
        Assert.Null(await states.LoadAsync("42", default));

        // The redelivered starter after completion is ignored, and no new state appears.
        await coordinator.DeliverAsync(new OrderPlaced("42"));
        Assert.Null(await states.LoadAsync("42", default));
    }
}
