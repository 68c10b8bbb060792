/*
 * Implements datasource actor use cases on top of IActorStore. Actors can be created from an
 * uploaded CSV or text file, rebuilt from a new file under a new id, renamed, or deleted together
 * with the actors that depend on them. The update, rename and delete use cases load through
 * ActorLookup.RequireAsync, make a changed copy with a with-expression and save it whole. The
 * in-memory store keys actors by Id, so saving an actor with an existing Id replaces the stored
 * one.
 */
using System.Collections.Concurrent;
using ValraVan.Application.Abstractions.UseCases;
using ValraVan.Application.Abstractions.UseCases.UploadCsvDatasource;
using ValraVan.Application.Abstractions.UseCases.UploadTxtDatasource;
using ValraVan.Application.UseCases.UploadCsvDatasource;
using ValraVan.Application.UseCases.UploadTxtDatasource;

namespace ValraVan.Application.UseCases
{
    /// <summary>In-process <see cref="IActorStore"/>.</summary>
    public sealed class InMemoryActorStore : IActorStore
    {
        /// <summary>
        /// Keys compare ordinally (case-sensitive). Contents live only as long as this store
        /// instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, UtilityActor> _actors = new(StringComparer.Ordinal);

        public Task<UtilityActor?> GetAsync(string id, CancellationToken ct = default)
            => Task.FromResult(_actors.TryGetValue(id, out var a) ? a : null);

        /// <summary>
        /// Returns a snapshot list, so callers can iterate it while the dictionary changes.
        /// </summary>
        public Task<IReadOnlyList<UtilityActor>> ListAsync(CancellationToken ct = default)
            => Task.FromResult<IReadOnlyList<UtilityActor>>(_actors.Values.ToList());

        public Task SaveAsync(UtilityActor actor, CancellationToken ct = default)
        {
            // Indexer assignment inserts or overwrites, so SaveAsync serves both create and
            // update.
            _actors[actor.Id] = actor;
            return Task.CompletedTask;
        }

        /// <summary>
        /// Returns false when the id was not present.
        /// </summary>
        public Task<bool> DeleteAsync(string id, CancellationToken ct = default)
            => Task.FromResult(_actors.TryRemove(id, out _));
    }

    internal static class ActorLookup
    {
        /// <summary>
        /// A blank id throws without calling the store, and an unknown id throws the same
        /// KeyNotFoundException.
        /// </summary>
        public static async Task<UtilityActor> RequireAsync(IActorStore store, string actorId, CancellationToken ct)
            => (string.IsNullOrWhiteSpace(actorId) ? null : await store.GetAsync(actorId, ct).ConfigureAwait(false))
               ?? throw new KeyNotFoundException($"No actor '{actorId}'.");

        /// <summary>The file's name without extension; an unnamed file is "datasource".</summary>
        public static string NameOf(string fileName)
            => Path.GetFileNameWithoutExtension(fileName) is { Length: > 0 } n ? n : "datasource";
    }
}

namespace ValraVan.Application.UseCases.CreateActor
{
    /// <summary>The actor as created (or looked up): identity, position and table shape.</summary>
    public sealed record CreateActorResponse(string Id, string Name, double X, double Y, IReadOnlyList<string> Columns, int RowCount)
    {
        /// <summary>
        /// RowCount counts data rows only; the header is already split off into Columns.
        /// </summary>
        public static CreateActorResponse From(UtilityActor a) => new(a.Id, a.Name, a.X, a.Y, a.Columns, a.Rows.Count);
    }

    /// <summary>Creates a datasource actor from an uploaded CSV or text file.</summary>
    public sealed class CreateActorUseCase(IActorStore store)
    {
        /// <summary>
        /// CSV actors store no text options; only text uploads keep them for later re-reads.
        /// </summary>
        public async Task<CreateActorResponse> ExecuteAsync(UploadCsvDatasourceRequest request, CancellationToken ct = default)
        {
            var table = await CsvDatasourceParser.ParseAsync(request.FileStream, ct).ConfigureAwait(false);
            return await SaveAsync(request.FileName, request.X, request.Y, "csv", null, table, ct).ConfigureAwait(false);
        }

        public async Task<CreateActorResponse> ExecuteAsync(UploadTxtDatasourceRequest request, CancellationToken ct = default)
        {
            // A missing format defaults to "lines". The options are stored on the actor so that
            // UpdateActorUseCase can parse the next file the same way.
            var options = new TxtDatasourceOptions(request.Format ?? "lines", request.CommentChar, request.HasHeader, request.TrimValues);
            var table = await TxtDatasourceParser.ParseAsync(request.FileStream, options, ct).ConfigureAwait(false);
            return await SaveAsync(request.FileName, request.X, request.Y, "txt", options, table, ct).ConfigureAwait(false);
        }

        private async Task<CreateActorResponse> SaveAsync(string fileName, double x, double y, string kind,
            TxtDatasourceOptions? options, DatasourceTable table, CancellationToken ct)
        {
            // Every created actor gets a fresh GUID id. Its name comes from the file name, e.g.
            // "sales.q1.csv" gives "sales.q1".
            var actor = new UtilityActor
            {
                Id = Guid.NewGuid().ToString(),
                Name = ActorLookup.NameOf(fileName),
                X = x,
                Y = y,
                SourceKind = kind,
                FileName = fileName,
                TxtOptions = options,
                Columns = table.Columns,
                Rows = table.Rows,
            };
            await store.SaveAsync(actor, ct).ConfigureAwait(false);
            return CreateActorResponse.From(actor);
        }
    }
}

namespace ValraVan.Application.UseCases.UpdateActor
{
    public sealed record UpdateActorRequest
    {
        public string ActorId { get; init; } = string.Empty;
        public Stream FileStream { get; init; } = Stream.Null;
        public string FileName { get; init; } = string.Empty;
    }

    /// <summary>The replacement actor's id and the id it replaced.</summary>
    public sealed record UpdateActorResponse(string Id, string PreviousId, string Name, IReadOnlyList<string> Columns, int RowCount);

    /// <summary>
    /// Re-reads an actor's datasource from a new file the way it was first read (CSV, or text with
    /// its stored options). The replacement keeps name and position under a new id; the old actor
    /// is removed and actors referencing it are left as they are.
    /// </summary>
    public sealed class UpdateActorUseCase(IActorStore store)
    {
        public async Task<UpdateActorResponse> ExecuteAsync(UpdateActorRequest request, CancellationToken ct = default)
        {
            // The old actor's SourceKind picks the parser; any value other than "txt" is read as
            // CSV.
            var old = await ActorLookup.RequireAsync(store, request.ActorId, ct).ConfigureAwait(false);
            // A text actor without stored options is read as plain lines, with no comment
            // character, no header and values trimmed.
            var table = old.SourceKind == "txt"
                ? await TxtDatasourceParser.ParseAsync(request.FileStream, old.TxtOptions ?? new TxtDatasourceOptions("lines", null, false, true), ct).ConfigureAwait(false)
                : await CsvDatasourceParser.ParseAsync(request.FileStream, ct).ConfigureAwait(false);
            // The copy keeps every property not set here, including Name, X, Y, SourceKind,
            // TxtOptions and References.
            var replacement = old with
            {
                Id = Guid.NewGuid().ToString(),
                FileName = request.FileName,
                Columns = table.Columns,
                Rows = table.Rows,
                UpdatedAt = DateTime.UtcNow,
            };
            // The replacement is saved before the old actor is deleted, so if saving throws, the
            // old actor is still stored.
            await store.SaveAsync(replacement, ct).ConfigureAwait(false);
            await store.DeleteAsync(old.Id, ct).ConfigureAwait(false);
            return new UpdateActorResponse(replacement.Id, old.Id, replacement.Name, replacement.Columns, replacement.Rows.Count);
        }
    }
}

namespace ValraVan.Application.UseCases.RenameActor
{
    public sealed record RenameActorRequestModel
    {
        public string ActorId { get; init; } = string.Empty;
        public string Name { get; init; } = string.Empty;
    }

    public sealed record RenameActorResponse(string Id, string Name);

    /// <summary>Renames an actor in place; its id does not change.</summary>
    public sealed class RenameActorUseCase(IActorStore store)
    {
        public async Task<RenameActorResponse> ExecuteAsync(RenameActorRequestModel request, CancellationToken ct = default)
        {
            // This is checked before the lookup, so a blank name fails with ArgumentException even
            // for an unknown actor.
            if (string.IsNullOrWhiteSpace(request.Name)) throw new ArgumentException("A name is required.", nameof(request));
            var actor = await ActorLookup.RequireAsync(store, request.ActorId, ct).ConfigureAwait(false);
            // The id is unchanged, so SaveAsync overwrites the stored actor.
            var renamed = actor with { Name = request.Name.Trim(), UpdatedAt = DateTime.UtcNow };
            await store.SaveAsync(renamed, ct).ConfigureAwait(false);
            return new RenameActorResponse(renamed.Id, renamed.Name);
        }
    }
}

namespace ValraVan.Application.UseCases.DeleteActor
{
    public sealed record DeleteActorRequest
    {
        public string ActorId { get; init; } = string.Empty;
    }

    /// <summary>The deleted actor and how many actors depending on it went with it.</summary>
    public sealed record DeleteActorResponse(string ActorId, int DeletedDependents);

    /// <summary>Deletes an actor and, transitively, every actor that references a deleted one.</summary>
    public sealed class DeleteActorUseCase(IActorStore store)
    {
        public async Task<DeleteActorResponse> ExecuteAsync(DeleteActorRequest request, CancellationToken ct = default)
        {
            var actor = await ActorLookup.RequireAsync(store, request.ActorId, ct).ConfigureAwait(false);
            var all = await store.ListAsync(ct).ConfigureAwait(false);
            var doomed = new HashSet<string>(StringComparer.Ordinal) { actor.Id };
            // Repeats passes until one adds nothing; each pass adds every actor that references an
            // id already in the set. Example: B references A and C references B. Deleting A adds
            // B, and C joins in the same pass or the next, depending on list order, giving 2
            // dependents.
            for (var grew = true; grew;)
            {
                grew = false;
                foreach (var a in all)
                    if (!doomed.Contains(a.Id) && a.References.Any(doomed.Contains))
                        grew = doomed.Add(a.Id) || grew;
            }
            foreach (var id in doomed)
                await store.DeleteAsync(id, ct).ConfigureAwait(false);
            // The requested actor itself is not counted among the dependents.
            return new DeleteActorResponse(actor.Id, doomed.Count - 1);
        }
    }
}
