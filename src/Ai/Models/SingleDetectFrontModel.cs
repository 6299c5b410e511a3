/*
 * Gets its predictor from the factory for that type at construction and adds no behaviour beyond
 * the base pipeline.
 */
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Enums.Inspect;
using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Utils;
using Raynova.Baselib.Utils.Inspection;
using ReactiveUI;
using ObveTor.Core.Ai.Factory;

namespace ObveTor.Core.Ai.Models;

/// <summary>
/// Binds the shared predictor pipeline to the DalrezaSingleDetectFront model type.
/// </summary>
public class SingleDetectFrontModel : RaynovaModel, IModel
{
    public SingleDetectFrontModel(AiSettings aiSettings, IRaynovaPredictorFactory predictorFactory)
        : base(AiModelType.DalrezaSingleDetectFront, aiSettings, predictorFactory) { }
}
