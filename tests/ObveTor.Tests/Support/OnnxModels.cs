using Google.Protobuf;
using Onnx;

namespace ObveTor.Tests.Support;

/// <summary>
/// Tiny YOLO-shaped ONNX models made in code (IR 8, opset 13). Input "images" [1,3,S,S]; output
/// "output0" [1,F,A]: fixed square boxes of side <c>box</c> every <c>stride</c> pixels on a grid over the
/// input, each scored by the mean brightness under it (channel mean, then AveragePool). F is 5
/// (cx,cy,w,h,score), 6 or 7 (the score as class 0, the other classes 0). A bright disk whose
/// diameter is <c>box</c> (in model pixels), centred on a grid box, scores about 0.785; a box shifted
/// by half its side about 0.39. With <c>anchorMajor</c> the output is transposed to [1,A,F].
/// </summary>
public static class OnnxModels
{
    public static byte[] Grid(int inputSize, int box, int stride, int features, bool anchorMajor = false)
    {
        var cells = (inputSize - box) / stride + 1;
        var anchors = cells * cells;

        // Boxes in model pixels, feature-major: all cx, then all cy, w, h; anchor = row * cells + col.
        var boxes = new float[4 * anchors];
        for (var row = 0; row < cells; row++)
        for (var col = 0; col < cells; col++)
        {
            var a = row * cells + col;
            boxes[a] = col * stride + box / 2f;
            boxes[anchors + a] = row * stride + box / 2f;
            boxes[2 * anchors + a] = box;
            boxes[3 * anchors + a] = box;
        }

        var graph = new GraphProto { Name = "grid" };
        graph.Input.Add(Value("images", 1, 3, inputSize, inputSize));
        graph.Output.Add(anchorMajor ? Value("output0", 1, anchors, features) : Value("output0", 1, features, anchors));
        graph.Initializer.Add(Floats("boxes", boxes, 1, 4, anchors));
        graph.Initializer.Add(Longs("score_shape", 1, 1, anchors));
        graph.Node.Add(Node("ReduceMean", ["images"], ["gray"], Ints("axes", 1), Int("keepdims", 1)));
        graph.Node.Add(Node("AveragePool", ["gray"], ["pooled"], Ints("kernel_shape", box, box), Ints("strides", stride, stride)));
        graph.Node.Add(Node("Reshape", ["pooled", "score_shape"], ["scores"]));
        List<string> parts = ["boxes", "scores"];
        if (features > 5)
        {
            graph.Initializer.Add(Floats("other_classes", new float[(features - 5) * anchors], 1, features - 5, anchors));
            parts.Add("other_classes");
        }

        graph.Node.Add(Node("Concat", parts, [anchorMajor ? "features" : "output0"], Int("axis", 1)));
        if (anchorMajor)
            graph.Node.Add(Node("Transpose", ["features"], ["output0"], Ints("perm", 0, 2, 1)));

        var model = new ModelProto { IrVersion = 8, ProducerName = "ObveTor.Tests", Graph = graph };
        model.OpsetImport.Add(new OperatorSetIdProto { Domain = "", Version = 13 });
        return model.ToByteArray();
    }

    private static ValueInfoProto Value(string name, params long[] dims)
    {
        var shape = new TensorShapeProto();
        foreach (var d in dims)
            shape.Dim.Add(new TensorShapeProto.Types.Dimension { DimValue = d });
        return new ValueInfoProto
        {
            Name = name,
            Type = new TypeProto
            {
                TensorType = new TypeProto.Types.Tensor { ElemType = (int)TensorProto.Types.DataType.Float, Shape = shape }
            }
        };
    }

    private static TensorProto Floats(string name, float[] data, params long[] dims)
    {
        var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Float };
        tensor.Dims.Add(dims);
        tensor.FloatData.Add(data);
        return tensor;
    }

    private static TensorProto Longs(string name, params long[] data)
    {
        var tensor = new TensorProto { Name = name, DataType = (int)TensorProto.Types.DataType.Int64 };
        tensor.Dims.Add(data.Length);
        tensor.Int64Data.Add(data);
        return tensor;
    }

    private static NodeProto Node(string op, IEnumerable<string> inputs, IEnumerable<string> outputs,
        params AttributeProto[] attributes)
    {
        var node = new NodeProto { OpType = op, Name = op + "_" + string.Join("_", outputs) };
        node.Input.Add(inputs);
        node.Output.Add(outputs);
        node.Attribute.Add(attributes);
        return node;
    }

    private static AttributeProto Ints(string name, params long[] values)
    {
        var attribute = new AttributeProto { Name = name, Type = AttributeProto.Types.AttributeType.Ints };
        attribute.Ints.Add(values);
        return attribute;
    }

    private static AttributeProto Int(string name, long value) =>
        new() { Name = name, Type = AttributeProto.Types.AttributeType.Int, I = value };
}
