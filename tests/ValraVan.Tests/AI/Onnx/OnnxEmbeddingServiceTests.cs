/*
 * Builds a real ONNX model in memory whose output looks up a fixed vector for each token id, and
 * writes it with a seven-token vocabulary into a per-test temp folder. The embedding service is
 * then checked against vectors computed by hand. Because each token's vector is known, the
 * expected embedding is the length-normalised mean over every token, [CLS] and [SEP] included.
 * Other tests cover blank input, models the service must refuse, and the reason given when files
 * are missing.
 */
using ValraVan.AI.Onnx;

namespace ValraVan.Tests.AI.Onnx;

public sealed class OnnxEmbeddingServiceTests : IDisposable
{
    // One token per line, the plain BERT vocab.txt form; a token's id is its line number.
    private static readonly string[] Vocab = ["[PAD]", "[UNK]", "[CLS]", "[SEP]", "[MASK]", "hello", "world"];

    // Row i is the vector of token id i (width 3).
    private static readonly float[] Table =
    [
        0, 0, 0,  1, 1, 1,  1, 0, 0,  0, 1, 0,  0, 0, 0,  2, 0, 4,  0, 6, 0,
    ];

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder, which Dispose
    /// removes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("onnx-test").FullName;

    public void Dispose() => Directory.Delete(_dir, recursive: true);

    /// <summary>
    /// Writes both files at fixed names and returns options pointing at them; calling it again
    /// overwrites the previous model.
    /// </summary>
    private OnnxEmbeddingOptions Write(byte[] model)
    {
        var options = new OnnxEmbeddingOptions
        {
            ModelPath = Path.Combine(_dir, "model.onnx"),
            VocabPath = Path.Combine(_dir, "vocab.txt"),
            Model = "tiny",
        };
        File.WriteAllBytes(options.ModelPath, model);
        File.WriteAllLines(options.VocabPath, Vocab);
        return options;
    }

    [Theory]
    [InlineData("hello world", new[] { 2, 5, 6, 3 })]
    [InlineData("HELLO", new[] { 2, 5, 3 })]      // lower-cased before tokenization
    [InlineData("héllo", new[] { 2, 5, 3 })]      // non-spacing marks removed
    [InlineData("hello zebra", new[] { 2, 5, 1, 3 })]
    public async Task Embedding_is_the_normalised_mean_of_the_token_vectors(string text, int[] ids)
    {
        using var service = new OnnxEmbeddingService(Write(TinyOnnxModel.Gather(Table, 7, 3)));

        var vector = await service.GenerateEmbeddingAsync(text);

        // For "hello world", ids 2, 5, 6, 3 pick rows [1,0,0], [2,0,4], [0,6,0] and [0,1,0], whose
        // mean is [0.75, 1.75, 1]; dividing by its length, about 2.15, gives the expected vector.
        var mean = Enumerable.Range(0, 3).Select(d => ids.Average(id => Table[id * 3 + d])).ToArray();
        var norm = Math.Sqrt(mean.Sum(x => x * x));
        Assert.Equal(3, service.GetEmbeddingDimension());
        Assert.Equal("tiny/3", service.GetModelName());
        Assert.Equal(mean.Select(x => (float)(x / norm)), vector, (a, b) => Math.Abs(a - b) < 1e-5);
    }

    [Fact]
    public async Task Blank_texts_embed_to_zero_vectors_of_the_model_width()
    {
        using var service = new OnnxEmbeddingService(Write(TinyOnnxModel.Gather(Table, 7, 3)));

        var vectors = await service.GenerateEmbeddingsAsync(["", "  ", "world"]);

        Assert.Equal([0f, 0f, 0f], vectors[0]);
        Assert.Equal([0f, 0f, 0f], vectors[1]);
        // Only "world" has tokens, so only its vector has unit length; the blank texts, with
        // nothing to average, stay all zeros.
        Assert.Equal(1.0, Math.Sqrt(vectors[2].Sum(x => (double)x * x)), 5);
    }

    /// <summary>
    /// A one-dimensional table makes the model's output [batch, seq] with no vector width, and
    /// plain text bytes are not a model at all; each case is paired with text the error message
    /// must contain.
    /// </summary>
    public static TheoryData<byte[], string> UnusableModels => new()
    {
        { TinyOnnxModel.Gather([0, 1, 2, 3, 4, 5, 6], 7), "not a token-vector shape" }, // output [batch, seq]
        { "not a model"u8.ToArray(), "could not be loaded" },
    };

    [Theory]
    [MemberData(nameof(UnusableModels))]
    public void An_unusable_model_is_refused_at_construction(byte[] model, string message)
    {
        var error = Assert.Throws<InvalidOperationException>(() => new OnnxEmbeddingService(Write(model)));
        Assert.Contains(message, error.Message);
    }

    [Fact]
    public void Unavailable_reason_names_what_is_missing()
    {
        var options = Write(TinyOnnxModel.Gather(Table, 7, 3));

        Assert.Null(options.UnavailableReason());
        Assert.Contains("Embeddings:Onnx:ModelPath and Embeddings:Onnx:VocabPath are not set",
            OnnxEmbeddingOptions.UnavailableReason(null, " "));
        var missing = Path.Combine(_dir, "gone.onnx");
        // Only the missing model file is named; the vocab file exists, so its path must not appear
        // in the reason.
        var reason = OnnxEmbeddingOptions.UnavailableReason(missing, options.VocabPath)!;
        Assert.Contains(missing, reason);
        Assert.DoesNotContain(options.VocabPath, reason);
    }
}
