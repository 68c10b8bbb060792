/*
 * Checks two embedding decorators against an in-process fake model that counts its calls. The
 * fallback should answer from a secondary only when the primary fails for a reason other than
 * cancellation. The cache should store a text's vector so that a repeat of the same text skips the
 * model. Both tests assert on the fake's call count, so where the fake counts a call matters.
 */
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.Caching.Memory;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using ValraVan.AI.Embeddings;

namespace ValraVan.Tests.AI;

public class EmbeddingServiceTests
{
    private sealed class FakeEmbeddings(string name, Func<string, float[]> embed) : IEmbeddingService
    {
        public int Calls { get; private set; }

        public Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default)
        {
            // Counted before the cancellation check, so a call made with a canceled token still
            // counts as a call.
            Calls++;
            cancellationToken.ThrowIfCancellationRequested();
            return Task.FromResult(embed(text));
        }

        public async Task<List<float[]>> GenerateEmbeddingsAsync(List<string> texts, CancellationToken cancellationToken = default)
        {
            var result = new List<float[]>();
            foreach (var t in texts) result.Add(await GenerateEmbeddingAsync(t, cancellationToken));
            return result;
        }

        public int GetEmbeddingDimension() => 2;
        public string GetModelName() => name;
    }

    [Fact]
    public async Task Fallback_answers_from_the_secondary_when_the_primary_fails_but_not_on_cancellation()
    {
        var primary = new FakeEmbeddings("p", _ => throw new HttpRequestException("down"));
        var secondary = new FakeEmbeddings("s", _ => [1f, 2f]);
        var service = new FallbackEmbeddingService(primary, secondary, NullLogger<FallbackEmbeddingService>.Instance);

        Assert.Equal(new[] { 1f, 2f }, await service.GenerateEmbeddingAsync("x"));

        await Assert.ThrowsAnyAsync<OperationCanceledException>(
            () => service.GenerateEmbeddingAsync("x", new CancellationToken(canceled: true)));
        // Only the first, uncanceled request reached the secondary; the canceled one surfaced as
        // OperationCanceledException instead of being answered by the fallback.
        Assert.Equal(1, secondary.Calls);
    }

    [Fact]
    public async Task Cached_embeddings_are_served_without_calling_the_model_again()
    {
        // Vectors are [text length, 0.5], so "hello" gives [5, 0.5] and texts of different lengths
        // give different vectors.
        var inner = new FakeEmbeddings("m", t => [t.Length, 0.5f]);
        IDistributedCache cache = new MemoryDistributedCache(Options.Create(new MemoryDistributedCacheOptions()));
        var service = new CachingEmbeddingService(inner, cache, Options.Create(new EmbeddingCacheOptions()),
            NullLogger<CachingEmbeddingService>.Instance);

        var first = await service.GenerateEmbeddingAsync("hello");
        var second = await service.GenerateEmbeddingAsync("hello");
        await service.GenerateEmbeddingAsync("other");

        Assert.Equal(new[] { 5f, 0.5f }, second);
        Assert.Equal(first, second);
        // One model call for "hello" and one for "other"; the second "hello" was served from the
        // cache.
        Assert.Equal(2, inner.Calls);
    }
}
