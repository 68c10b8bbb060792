using Dispatch.IO;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace Dispatch.IO.Inbox.EfCore;

/// <summary>
/// Registers the EF Core inbox store.
/// </summary>
public static class InboxServiceCollectionExtensions
{
    /// <summary>
    /// Registers <see cref="IInboxStore"/> over the already registered <typeparamref name="TContext"/>,
    /// whose model must apply <see cref="InboxEntityConfiguration"/>. Receiving then joins the
    /// context's unit of work.
    /// </summary>
    public static IServiceCollection AddDispatchInbox<TContext>(this IServiceCollection services)
        where TContext : DbContext
    {
        ArgumentNullException.ThrowIfNull(services);
        services.TryAddScoped<IInboxStore>(sp => new EfCoreInboxStore(
            sp.GetRequiredService<TContext>(),
            sp.GetService<TimeProvider>()));
        return services;
    }
}
