/*
 * Translates between the storage abstraction and Qdrant's gRPC types: similarity metrics to
 * distances and back, and plain .NET objects to payload values and back. Each switch ends in a
 * fallback, so unknown metrics or distances become cosine and unrecognised objects become text
 * instead of throwing.
 */
using ValraVan.Storage.Abstractions;
using Qdrant.Client.Grpc;

namespace ValraVan.Storage.Qdrant;

internal static class QdrantPayloadMapper
{
    /// <summary>
    /// The four named metrics round-trip through MapDistanceToMetric. Any other enum value maps to
    /// cosine and so reads back as Cosine.
    /// </summary>
    public static Distance MapMetricToDistance(SimilarityMetric metric) => metric switch
    {
        SimilarityMetric.Cosine => Distance.Cosine,
        SimilarityMetric.Euclidean => Distance.Euclid,
        SimilarityMetric.DotProduct => Distance.Dot,
        SimilarityMetric.Manhattan => Distance.Manhattan,
        _ => Distance.Cosine
    };

    public static SimilarityMetric MapDistanceToMetric(Distance distance) => distance switch
    {
        Distance.Cosine => SimilarityMetric.Cosine,
        Distance.Euclid => SimilarityMetric.Euclidean,
        Distance.Dot => SimilarityMetric.DotProduct,
        Distance.Manhattan => SimilarityMetric.Manhattan,
        _ => SimilarityMetric.Cosine
    };

    /// <summary>
    /// int is widened to long and float to double. Anything else, for example the decimal 2.5m, is
    /// stored as its ToString text and reads back as a string, not a number.
    /// </summary>
    public static Value ConvertToValue(object obj) => obj switch
    {
        string s => new Value { StringValue = s },
        int i => new Value { IntegerValue = i },
        long l => new Value { IntegerValue = l },
        double d => new Value { DoubleValue = d },
        float f => new Value { DoubleValue = f },
        bool b => new Value { BoolValue = b },
        _ => new Value { StringValue = obj.ToString() ?? "" }
    };

    /// <summary>
    /// Integers come back as long even when written from int, so a payload stored from 5 returns a
    /// boxed 5L. Kinds such as null, struct or list fall back to the value's ToString text.
    /// </summary>
    public static object? ConvertFromValue(Value value) => value.KindCase switch
    {
        Value.KindOneofCase.StringValue => value.StringValue,
        Value.KindOneofCase.IntegerValue => value.IntegerValue,
        Value.KindOneofCase.DoubleValue => value.DoubleValue,
        Value.KindOneofCase.BoolValue => value.BoolValue,
        _ => value.ToString()
    };
}
