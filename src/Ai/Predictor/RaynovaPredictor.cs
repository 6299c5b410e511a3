using System.Diagnostics;
using Compunet.YoloSharp.Data;
using Microsoft.ML.OnnxRuntime;
using ObveTor.Core.Ai.Postprocess;
using ObveTor.Core.Ai.Preprocess;
using ObveTor.Core.Ai.Preprocess.factory;
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Extensions.Images;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Utils.Inspection;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace ObveTor.Core.Ai.Predictor;

/// <summary>
/// Runs one model type with ONNX Runtime: preprocess (Mono8), inference, YOLO decoding. The model
/// file is loaded on first use, by the warm-up or else by the first prediction; a failed load is
/// tried again on the next use.
/// </summary>
public class RaynovaPredictor : IPredictor, IDisposable
{
    private readonly AiSettings _settings;
    private readonly AiModelType _modelType;
    private readonly DetectionFilter _detectionFilter;
    private readonly YoloPreprocessorProvider _preprocessorProvider;
    private readonly object _loadLock = new();

    private InferenceSession? _session;
    private YoloPostprecessor? _postprocessor;

    public RaynovaPredictor(AiSettings settings, AiModelType modelType, DetectionFilter detectionFilter,
        YoloPreprocessorProvider preprocessorProvider)
    {
        _settings = settings;
        _modelType = modelType;
        _detectionFilter = detectionFilter;
        _preprocessorProvider = preprocessorProvider;
    }

    /// <summary>
    /// Boxes come back in source-image pixels; iscircle selects ProcessEx (no tiny-dot filter).
    /// </summary>
    public YoloResult<Detection> Predict(byte[] imageBytes, PixelType pixelType, int width, int height, bool iscircle,
        double filterDiameter)
    {
        var session = EnsureSession();
        var stopwatch = Stopwatch.StartNew();

        // The preprocessors take Mono8, so a packed colour frame is turned to grey first.
        var mono = pixelType == PixelType.Mono8 ? imageBytes : ToMono8(imageBytes, pixelType, width, height);
        var preprocessor = _preprocessorProvider.Get(_modelType);
        var (tensor, letterbox) = preprocessor.Process(mono, width, height);
        var preprocessTime = stopwatch.Elapsed;

        stopwatch.Restart();
        var (output, shape) = Run(session, preprocessor, tensor);
        var inferenceTime = stopwatch.Elapsed;

        stopwatch.Restart();
        var postprocessor = GetPostprocessor(shape);
        var detections = iscircle
            ? postprocessor.ProcessEx(output, letterbox, filterDiameter)
            : postprocessor.Process(output, letterbox, filterDiameter);
        var postprocessTime = stopwatch.Elapsed;

        return new YoloResult<Detection>(detections.ToArray())
        {
            ImageSize = new Size(width, height),
            Speed = new SpeedResult(preprocessTime, inferenceTime, postprocessTime)
        };
    }

    /// <summary>
    /// Loads the model if needed and runs it once on a grey dummy frame; a failure is logged, not
    /// thrown, and the model is loaded again on the next use.
    /// </summary>
    public void OnnxWarmUp()
    {
        try
        {
            var session = EnsureSession();
            var preprocessor = _preprocessorProvider.Get(_modelType);
            var stopwatch = Stopwatch.StartNew();
            var dummy = YoloUtils.CreateDummyImageData(preprocessor.InputWidth, preprocessor.InputHeight);
            var (tensor, _) = preprocessor.Process(dummy, preprocessor.InputWidth, preprocessor.InputHeight);
            Run(session, preprocessor, tensor);
            Logger.Information($"模型 {_modelType.Code} 预热完成，推理 {stopwatch.Elapsed.TotalMilliseconds:F1}ms");
        }
        catch (Exception ex)
        {
            Logger.Error(ex, $"模型 {_modelType.Code} 预热失败");
        }
    }

    public void Dispose()
    {
        lock (_loadLock)
        {
            _session?.Dispose();
            _session = null;
        }
    }

    private InferenceSession EnsureSession()
    {
        lock (_loadLock)
        {
            if (_session != null)
                return _session;

            var path = _settings.GetModelPath(_modelType);
            if (!File.Exists(path))
                throw new FileNotFoundException($"模型文件不存在: {path}", path);

            _session = new InferenceSession(path);
            Logger.Information($"已加载模型 {_modelType.Code}: {path}");
            return _session;
        }
    }

    /// <summary>
    /// Feeds the tensor as [1, channels, height, width] and returns the first output with its shape.
    /// </summary>
    private static (float[] Output, long[] Shape) Run(InferenceSession session, IYoloPreprocess preprocessor,
        float[] tensor)
    {
        long[] inputShape = [1, preprocessor.Channels, preprocessor.InputHeight, preprocessor.InputWidth];
        using var input = OrtValue.CreateTensorValueFromMemory(tensor, inputShape);
        using var runOptions = new RunOptions();
        using var outputs = session.Run(runOptions, [session.InputNames[0]], [input], [session.OutputNames[0]]);
        var output = outputs[0];
        return (output.GetTensorDataAsSpan<float>().ToArray(), output.GetTensorTypeAndShape().Shape);
    }

    /// <summary>
    /// Built from the first output's shape. A middle axis of 5 to 7 is the features of the usual
    /// [1, features, anchors] export, which is transposed to anchor-major; any other output is
    /// [1, anchors, features] and already is.
    /// </summary>
    private YoloPostprecessor GetPostprocessor(long[] shape)
    {
        lock (_loadLock)
        {
            if (_postprocessor != null)
                return _postprocessor;

            var featuresFirst = shape[1] is >= 5 and <= 7;
            int[] dimensions = featuresFirst
                ? [(int)shape[0], (int)shape[1], (int)shape[2]]
                : [(int)shape[0], (int)shape[2], (int)shape[1]];
            var parameter = _settings.GetModelParameter(_modelType);
            _postprocessor = new YoloPostprecessor(parameter.Confidence, parameter.IoU, dimensions, featuresFirst,
                _modelType, _detectionFilter);
            return _postprocessor;
        }
    }

    private static byte[] ToMono8(byte[] imageBytes, PixelType pixelType, int width, int height)
    {
        using var image = imageBytes.ToImage<L8>(pixelType, width, height);
        var mono = new byte[width * height];
        image.CopyPixelDataTo(mono);
        return mono;
    }
}
