using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.IO;
using ValraVan.AI.Embeddings;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Microsoft.ML.Tokenizers;

namespace ValraVan.AI.Onnx;

/// <summary>
/// Configuration for sentence embeddings produced in-process by an ONNX model, with no server and no
/// network after the files exist.
/// </summary>
/// <remarks>
/// The paths are yours to supply - download a model yourself, e.g.
/// <c>https://huggingface.co/sentence-transformers/all-MiniLM-L6-v2</c> (one 22&#160;MB ONNX) together
/// with its <c>vocab.txt</c>; that model is 384 wide.
/// </remarks>
public sealed class OnnxEmbeddingOptions
{
    /// <summary>The configuration section name (<c>Embeddings:Onnx</c>).</summary>
    public const string SectionName = "Embeddings:Onnx";

    /// <summary>The conventional width of the reference model's output, for defaults and messages only:
    /// the dimension reported to the caller is always the model's own output, never this constant's.</summary>
    public const int DefaultDimension = 384;

    /// <summary>
    /// Why the configured model cannot be loaded, or <see langword="null"/> when the paths look loadable.
    /// The missing piece is named, which a generic "failed to initialise" is not.
    /// </summary>
    /// <param name="modelPath">The configured model path, possibly empty.</param>
    /// <param name="vocabPath">The configured vocabulary path, possibly empty.</param>
    public static string? UnavailableReason(string? modelPath, string? vocabPath)
    {
        // Unset keys are reported before any file check, so File.Exists below never sees an empty
        // path and one message names every missing key at once.
        var unset = new List<string>(2);
        if (string.IsNullOrWhiteSpace(modelPath))
        {
            unset.Add($"{SectionName}:ModelPath");
        }
        if (string.IsNullOrWhiteSpace(vocabPath))
        {
            unset.Add($"{SectionName}:VocabPath");
        }
        if (unset.Count > 0)
        {
            return $"no model is configured — {string.Join(" and ", unset)} {(unset.Count == 1 ? "is" : "are")} not set. "
                + $"Point {(unset.Count == 1 ? "it" : "them")} at a downloaded ONNX model and its vocabulary.";
        }

        var missing = new List<string>(2);
        if (!File.Exists(modelPath))
        {
            // The null-forgiving is backed by the early return above, since both paths are
            // non-blank here.
            missing.Add(modelPath!);
        }
        if (!File.Exists(vocabPath))
        {
            missing.Add(vocabPath!);
        }
        return missing.Count == 0
            ? null
            : $"the configured model file{(missing.Count == 1 ? " does" : "s do")} not exist — {string.Join(" and ", missing)}. "
                + $"Provision the download there (or point {SectionName}:ModelPath and {SectionName}:VocabPath at it) and restart this instance.";
    }

    /// <summary><inheritdoc cref="UnavailableReason(string, string)"/></summary>
    public string? UnavailableReason() => UnavailableReason(ModelPath, VocabPath);

    /// <summary>Path to the <c>.onnx</c> model file.</summary>
    [Required]
    public string ModelPath { get; set; } = string.Empty;

    /// <summary>Path to the model's WordPiece vocabulary (<c>vocab.txt</c> beside it).</summary>
    [Required]
    public string VocabPath { get; set; } = string.Empty;

    /// <summary>
    /// The model's name, reported through <c>GetModelName()</c> together with the output width. It does
    /// not select anything — the paths do — so it is named for the model actually deployed.
    /// </summary>
    [Required]
    [StringLength(200, MinimumLength = 1)]
    public string Model { get; set; } = "all-MiniLM-L6-v2";

    /// <summary>
    /// The maximum number of tokens passed to the model per text. Lowering it trades fidelity on long
    /// texts for memory; it must never exceed what the model can take.
    /// </summary>
    [Range(2, 512)]
    public int MaxTokens { get; set; } = 128;
}

/// <summary>
/// An ONNX-runtime implementation of the read-only <see cref="IEmbeddingService"/>, loaded once and run
/// in-process: no daemon, no socket, no cloud, after the files are in place.
/// </summary>
/// <remarks>
/// A wrong configuration stops the instance from starting rather than failing on the first query.
/// <para>
/// <b>Thread safety:</b> an <see cref="InferenceSession"/> is thread-safe and the WordPiece tokenizer is
/// read-only after construction, so one instance serves the whole application. The session owns native
/// memory and unmanaged runtime state, so <see cref="Dispose"/> is not optional.
/// </para>
/// </remarks>
public sealed class OnnxEmbeddingService : IEmbeddingService, IDisposable
{
    private const string InputIds = "input_ids";
    private const string AttentionMask = "attention_mask";
    private const string TokenTypeIds = "token_type_ids";

    private readonly InferenceSession _session;
    private readonly BertTokenizer _tokenizer;
    private readonly string _outputName;
    private readonly int _maxTokens;
    private readonly string _modelName;
    private readonly int _dimension;

    /// <exception cref="InvalidOperationException">
    /// The files do not form a model this backend can use: unreadable, or an output that is not token
    /// vectors. Surfaced in full at startup rather than on the first query.
    /// </exception>
    public OnnxEmbeddingService(OnnxEmbeddingOptions options)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.ModelPath);
        ArgumentException.ThrowIfNullOrWhiteSpace(options.VocabPath);
        // This repeats the Range lower bound for callers that construct options without running
        // data-annotation validation.
        ArgumentOutOfRangeException.ThrowIfLessThan(options.MaxTokens, 2);

        _maxTokens = options.MaxTokens;
        try
        {
            _session = new InferenceSession(options.ModelPath);
            _tokenizer = BertTokenizer.Create(options.VocabPath, new BertOptions
            {
                LowerCaseBeforeTokenization = true,
                RemoveNonSpacingMarks = true,
                IndividuallyTokenizeCjk = true,
            });
        }
        catch (Exception error) when (error is OnnxRuntimeException or IOException or UnauthorizedAccessException)
        {
            // The session is null if its own constructor threw. It is set if only the tokenizer
            // failed, and then it is released here because the half-built service is never
            // returned.
            _session?.Dispose();
            throw new InvalidOperationException(
                $"The embedding model at '{options.ModelPath}' could not be loaded.", error);
        }

        // The model's shape is read, never hard-coded: only `[batch, tokens, width]` is a valid output
        // for mean pooling, and anything else is refused before the first request.
        var (name, metadata) = _session.OutputMetadata.First();
        _outputName = name;
        var dimensions = metadata.Dimensions;
        // Only rank 3 is accepted, since Pool indexes [0, token, d]. A width the model leaves
        // symbolic reports as non-positive, and it is refused because no output length could be
        // sized from it.
        if (dimensions.Length != 3 || dimensions[2] <= 0)
        {
            _session.Dispose();
            throw new InvalidOperationException(
                $"The model's output is {string.Join('x', dimensions)}, which is not a token-vector shape.");
        }
        _dimension = dimensions[2];
        // Invariant formatting keeps the name stable across locales, for example
        // "all-MiniLM-L6-v2/384".
        _modelName = string.Create(CultureInfo.InvariantCulture, $"{options.Model}/{_dimension}");
    }

    /// <inheritdoc />
    public int GetEmbeddingDimension() => _dimension;

    /// <inheritdoc />
    public string GetModelName() => _modelName;

    /// <inheritdoc />
    public Task<float[]> GenerateEmbeddingAsync(string text, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(text);
        cancellationToken.ThrowIfCancellationRequested();
        // The work runs synchronously on the caller's thread, and the returned task is already
        // complete.
        return Task.FromResult(Embed(text));
    }

    /// <inheritdoc />
    public Task<List<float[]>> GenerateEmbeddingsAsync(List<string> texts, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(texts);
        var results = new List<float[]>(texts.Count);
        foreach (var text in texts)
        {
            // Cancellation is checked only between texts. A text already being embedded runs to
            // completion, and results produced so far are discarded when it throws.
            cancellationToken.ThrowIfCancellationRequested();
            results.Add(Embed(text));
        }
        return Task.FromResult(results);
    }

    private float[] Embed(string text)
    {
        // A genuinely blank text has no tokens, and it embeds to the zero vector.
        if (string.IsNullOrWhiteSpace(text))
        {
            // The result is the model's width, so callers always get vectors of one length even
            // for blank input.
            return new float[_dimension];
        }

        // The cap bounds the ids returned, so text beyond MaxTokens is dropped rather than
        // rejected. Normalisation follows the lower-casing and mark-stripping options set at
        // construction.
        var ids = _tokenizer.EncodeToIds(text, _maxTokens, out _, out _, considerPreTokenization: true, considerNormalization: true);
        // Text that is not blank can still normalise to nothing, and it takes the same zero-vector
        // path as blank text.
        if (ids.Count == 0)
        {
            return new float[_dimension];
        }

        var length = ids.Count;
        var inputIds = new long[length];
        var attention = new long[length];
        for (var i = 0; i < length; i++)
        {
            inputIds[i] = ids[i];
            // Every position is real input because one sequence is never padded, so the mask is
            // all ones.
            attention[i] = 1L;
        }

        var shape = new[] { 1, length };
        var inputs = new List<NamedOnnxValue>(3)
        {
            NamedOnnxValue.CreateFromTensor(InputIds, new DenseTensor<long>(inputIds, shape)),
            NamedOnnxValue.CreateFromTensor(AttentionMask, new DenseTensor<long>(attention, shape)),
            NamedOnnxValue.CreateFromTensor(TokenTypeIds, new DenseTensor<long>(new long[length], shape)),
        };

        using var results = _session.Run(inputs);
        // The output is selected by the name captured at construction, not by position, so extra
        // model outputs do not change which tensor is pooled.
        var output = results.First(r => r.Name == _outputName).AsTensor<float>();
        return Pool(output, length);
    }

    /// <summary>
    /// Mean pooling over the tokens that are actually there, then L2 normalisation: the operation a
    /// sentence-transformer applies, and the reason the output is length-comparable. No padding exists
    /// (the batch is one sequence), so no position is excluded.
    /// </summary>
    private float[] Pool(Tensor<float> tokenVectors, int length)
    {
        var sum = new float[_dimension];
        for (var token = 0; token < length; token++)
        {
            for (var d = 0; d < _dimension; d++)
            {
                sum[d] += tokenVectors[0, token, d];
            }
        }

        double magnitude = 0;
        for (var d = 0; d < _dimension; d++)
        {
            // Each sum becomes a mean here. For example, two tokens with values 1 and 3 in a
            // dimension give 2.
            sum[d] /= length;
            // Squares are summed in double to limit rounding across hundreds of components.
            magnitude += (double)sum[d] * sum[d];
        }
        // An all-zero mean would divide by zero and give NaN everywhere, so it is returned
        // unscaled as the zero vector.
        if (magnitude == 0)
        {
            return sum;
        }

        // Dividing by the length gives a unit vector. For example, [3, 4] has magnitude 5 and
        // becomes [0.6, 0.8], so dot products equal cosine similarity.
        var scale = (float)Math.Sqrt(magnitude);
        for (var d = 0; d < _dimension; d++)
        {
            sum[d] /= scale;
        }
        return sum;
    }

    /// <inheritdoc />
    public void Dispose() => _session.Dispose();
}
