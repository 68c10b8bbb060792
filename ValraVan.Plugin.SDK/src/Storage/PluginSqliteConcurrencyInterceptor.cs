using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace ValraVan.Plugin.SDK.Storage;

/// <summary>
/// Advances each modified entity's <c>xmin</c> concurrency token, which on PostgreSQL the
/// database advances itself.
/// </summary>
/// <remarks>
/// SQLite has no such system column, so the model maps it to an integer that is advanced here,
/// before each save, from the value the entity was loaded with. Only a modified entity is
/// advanced; an unmodified row keeps its token.
/// </remarks>
public sealed class PluginSqliteConcurrencyInterceptor : SaveChangesInterceptor
{
    private const string TokenName = "xmin";

    /// <summary>
    /// Runs before EF builds the UPDATE, so the advanced token is written by the same statement
    /// while the loaded value goes into its WHERE clause. A concurrent writer who already advanced
    /// the row makes the update match no rows.
    /// </summary>
    public override InterceptionResult<int> SavingChanges(DbContextEventData eventData, InterceptionResult<int> result)
    {
        ArgumentNullException.ThrowIfNull(eventData);

        Advance(eventData.Context);

        return base.SavingChanges(eventData, result);
    }

    public override ValueTask<InterceptionResult<int>> SavingChangesAsync(
        DbContextEventData eventData,
        InterceptionResult<int> result,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(eventData);

        Advance(eventData.Context);

        return base.SavingChangesAsync(eventData, result, cancellationToken);
    }

    private static void Advance(DbContext? context)
    {
        if (context is null)
        {
            return;
        }

        foreach (var entry in context.ChangeTracker.Entries())
        {
            // Added and deleted entries keep whatever token they have.
            if (entry.State != EntityState.Modified || entry.Metadata.FindProperty(TokenName) is null)
            {
                continue;
            }

            var property = entry.Property(TokenName);
            // Works from the original value, so a current value set by the caller is overwritten.
            property.CurrentValue = Next(property.OriginalValue);
        }
    }

    /// <summary>
    /// Arithmetic is unchecked by default, so a uint at 4294967295 wraps to 0.
    /// </summary>
    private static object? Next(object? original) => original switch
    {
        uint value => value + 1u,
        int value => value + 1,
        long value => value + 1L,
        ulong value => value + 1UL,

        // A token of any other type is left as it is: there is no way to know what value
        // that type wants next.
        _ => original
    };
}
