/*
 * Fixes the shared predictor-backed model to AiModelType.TrayTemplateInfo, taking that type's
 * predictor from the factory and adding nothing else.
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

public class TemplateInfoModel : RaynovaModel, IModel
{
    public TemplateInfoModel(AiSettings aiSettings, IRaynovaPredictorFactory predictorFactory)
        : base(AiModelType.TrayTemplateInfo, aiSettings, predictorFactory) { }
}
