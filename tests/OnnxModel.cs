namespace RobloShaders.Tests;

/// <summary>
/// Writes a one-node ONNX model (ReduceMean over the channel axis, opset 13) as protobuf bytes:
/// a real model that ONNX Runtime loads, standing in for the depth model that isn't shipped.
/// </summary>
static class OnnxModel
{
    public static void WriteChannelMean(string path, int h, int w)
    {
        byte[] Dims(params long[] dims) => Cat(dims.Select(d => Msg(1, Int(1, d))).ToArray());
        // ValueInfoProto { name, type { tensor_type { elem_type FLOAT, shape { dim... } } } }
        byte[] Value(string name, params long[] dims) => Cat(Str(1, name), Msg(2, Msg(1, Cat(Int(1, 1), Msg(2, Dims(dims))))));
        var node = Cat(Str(1, "x"), Str(2, "y"), Str(4, "ReduceMean"),
            Msg(5, Cat(Str(1, "axes"), Int(20, 7 /* INTS */), Int(8, 1))));
        var graph = Cat(Msg(1, node), Str(2, "depth"), Msg(11, Value("x", 1, 3, h, w)), Msg(12, Value("y", 1, 1, h, w)));
        File.WriteAllBytes(path, Cat(Int(1, 7 /* ir_version */), Msg(7, graph), Msg(8, Int(2, 13) /* opset */)));
    }

    static byte[] Varint(ulong v)
    {
        var b = new List<byte>();
        for (; v >= 0x80; v >>= 7) b.Add((byte)(v | 0x80));
        b.Add((byte)v);
        return b.ToArray();
    }
    static byte[] Int(int field, long v) => Cat(Varint((ulong)field << 3), Varint((ulong)v));
    static byte[] Msg(int field, byte[] body) => Cat(Varint((ulong)field << 3 | 2), Varint((ulong)body.Length), body);
    static byte[] Str(int field, string s) => Msg(field, System.Text.Encoding.UTF8.GetBytes(s));
    static byte[] Cat(params byte[][] parts) => parts.SelectMany(p => p).ToArray();
}
