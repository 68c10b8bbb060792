/*
 * Hand-encodes the protobuf bytes of an ONNX model from nested length-prefixed fields, so tests
 * can load a real model without shipping a model file. Gather builds the pieces from the inside
 * out: tensor, node, input and output descriptions, graph, then model. Each piece is fully encoded
 * before its parent wraps it.
 */
using System.Text;

namespace ValraVan.Tests.AI.Onnx;

/// <summary>
/// Writes a one-node ONNX model (protobuf) as bytes: <c>out = Gather(table, input_ids)</c>, with the
/// BERT inputs <c>input_ids</c>, <c>attention_mask</c>, <c>token_type_ids</c> (int64 [batch, seq]).
/// A 2-D table gives the [batch, seq, width] output a sentence embedder has.
/// </summary>
internal static class TinyOnnxModel
{
    public static byte[] Gather(float[] table, params long[] tableDims)
    {
        var raw = table.SelectMany(BitConverter.GetBytes).ToArray();
        var tensor = Cat([.. tableDims.Select(d => F(1, d)), F(2, 1), F(8, "table"), F(9, raw)]);
        var node = Cat(F(1, "table"), F(1, "input_ids"), F(2, "out"), F(4, "Gather"));
        // The output keeps the table's trailing dimensions after the symbolic batch and seq: dims
        // (7, 3) give [batch, seq, 3], while (7) gives [batch, seq].
        object[] outShape = ["batch", "seq", .. tableDims.Skip(1).Cast<object>()];
        var graph = Cat(
            F(1, node), F(2, "tiny"), F(5, tensor),
            F(11, Value("input_ids", 7, "batch", "seq")),
            F(11, Value("attention_mask", 7, "batch", "seq")),
            F(11, Value("token_type_ids", 7, "batch", "seq")),
            F(12, Value("out", 1, outShape)));
        return Cat(F(1, 8), F(8, F(2, 13)), F(7, graph));
    }

    private static byte[] Value(string name, long elemType, params object[] dims)
    {
        // Strings become named dimensions and numbers become fixed ones, each in its own repeated
        // entry.
        var shape = Cat([.. dims.Select(d => F(1, d is string p ? F(2, p) : F(1, (long)d)))]);
        return Cat(F(1, name), F(2, F(1, Cat(F(1, elemType), F(2, shape)))));
    }

    private static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();

    /// <summary>
    /// The key is the field number shifted left three bits, with wire type 0 for a varint; the
    /// byte-array overload sets wire type 2 and writes the length before the bytes.
    /// </summary>
    private static byte[] F(int field, long value) => Cat(Varint((ulong)(field << 3)), Varint((ulong)value));

    private static byte[] F(int field, string value) => F(field, Encoding.UTF8.GetBytes(value));

    private static byte[] F(int field, byte[] message) =>
        Cat(Varint((ulong)(field << 3 | 2)), Varint((ulong)message.Length), message);

    /// <summary>
    /// Seven bits per byte, lowest first, with the high bit set while more bytes follow: 300
    /// becomes 0xAC 0x02. Zero still writes one byte because the loop body runs at least once.
    /// </summary>
    private static byte[] Varint(ulong value)
    {
        var bytes = new List<byte>();
        do
        {
            var b = (byte)(value & 0x7F);
            value >>= 7;
            bytes.Add(value == 0 ? b : (byte)(b | 0x80));
        } while (value != 0);
        return [.. bytes];
    }
}
