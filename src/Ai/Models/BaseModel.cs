/*
 * Abstract base for detectors tied to one AiModelType, holding the shared AiSettings; subclasses
 * supply Detect and OnnxWarmUp. WarmupModel reads the configured input size for its type, builds a
 * square dummy image of that size and runs Detect on it the configured number of times.
 */
using Compunet.YoloSharp.Data;
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Utils.Inspection;

namespace ObveTor.Core.Ai.Models;

public abstract class BaseModel
{
    protected readonly AiSettings AiSettings;

    protected BaseModel(AiModelType modelType, AiSettings aiSettings)
    {
        ModelType = modelType;
        AiSettings = aiSettings;
    }

    public AiModelType ModelType { get; init; }

    public abstract YoloResult<Detection>? Detect(byte[] imageBytes, PixelType pixelType, int width, int height,
        bool iscircle, double filterDiameter);

    public void WarmupModel()
    {
        var inputSize = AiSettings.GetModelParameter(ModelType).ModelInputSize;
        var dummy = YoloUtils.CreateDummyImageData(inputSize, inputSize);
        // Exceptions from Detect are swallowed, so a failing pass does not stop the remaining
        // passes; zero iterations skip warmup entirely.
        for (var i = 0; i < AiSettings.BaseFrame.WarmupIterations; i++)
            try
            {
                Detect(dummy, PixelType.Mono8, inputSize, inputSize, false, 0);
            }
            catch (Exception)
            {
            }
    }

    public abstract void OnnxWarmUp();
}
