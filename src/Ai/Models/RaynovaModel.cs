/*
 * Detector that hands all work to a RaynovaPredictor created by the factory for the model type in
 * the constructor. Detect and OnnxWarmUp forward their arguments unchanged. Dispose disposes that
 * predictor, so the model owns it and should not be used afterwards.
 */
using Compunet.YoloSharp.Data;
using Microsoft.Extensions.DependencyInjection;
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Extensions.Images;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Utils;
using Raynova.Baselib.Utils.Inspection;
using ObveTor.Core.Ai.Factory;
using ObveTor.Core.Ai.Predictor;

namespace ObveTor.Core.Ai.Models;

public abstract class RaynovaModel : BaseModel, IDisposable
{
    private readonly RaynovaPredictor _predictor;

    protected RaynovaModel(AiModelType modelType, AiSettings aiSettings, IRaynovaPredictorFactory predictorFactory)
        : base(modelType, aiSettings)
    {
        _predictor = predictorFactory.Create(modelType);
    }

    public void Dispose() => _predictor.Dispose();

    public override YoloResult<Detection>? Detect(byte[] imageBytes, PixelType pixelType, int width, int height, bool iscircle, double filterDiameter)
        => _predictor.Predict(imageBytes, pixelType, width, height, iscircle, filterDiameter);

    public override void OnnxWarmUp() => _predictor.OnnxWarmUp();
}
