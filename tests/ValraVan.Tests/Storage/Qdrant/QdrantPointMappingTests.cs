/*
 * Converts a VectorRecord to a Qdrant point and back through a hand-built RetrievedPoint. It
 * checks that the UUID id, the vector values and a payload of string, integer, double and boolean
 * values survive the trip.
 */
using Qdrant.Client.Grpc;
using ValraVan.Storage.Abstractions;
using ValraVan.Storage.Qdrant;

namespace ValraVan.Tests.Storage.Qdrant;

public class QdrantPointMappingTests
{
    [Fact]
    public void A_record_maps_to_a_point_and_back_with_its_id_vector_and_payload()
    {
        var record = new VectorRecord
        {
            Id = "8a3c3f5e-6c2b-4e7e-9d5a-0c1f2e3d4b5a",
            Vector = new[] { 0.25f, -1f, 3f },
            Metadata = new Dictionary<string, object> { ["key"] = "exp-1", ["count"] = 5, ["score"] = 0.5, ["pinned"] = true }
        };

        var point = QdrantPointOperations.ToPoint(record);
        // An id shaped like a GUID is carried in the point's Uuid field.
        Assert.Equal(record.Id, point.Id.Uuid);

        // The server answers with the stored vector as a dense output and the payload as sent.
        var retrieved = new RetrievedPoint
        {
            Id = point.Id,
            Vectors = new VectorsOutput { Vector = new VectorOutput { Dense = new DenseVector { Data = { record.Vector } } } }
        };
        retrieved.Payload.Add(point.Payload);

        var back = QdrantPointOperations.ToRecord(retrieved);
        Assert.Equal(record.Id, back.Id);
        Assert.Equal(record.Vector, back.Vector);
        Assert.Equal("exp-1", back.Metadata["key"]);
        // The int 5 comes back as a long, so payload integers widen to 64-bit on the way back.
        Assert.Equal(5L, back.Metadata["count"]);
        Assert.Equal(0.5, back.Metadata["score"]);
        Assert.Equal(true, back.Metadata["pinned"]);
    }
}
