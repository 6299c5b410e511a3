/*
 * Factory contract that builds a RaynovaPredictor for a model type.
 */
using Raynova.Baselib.Enums.Inspect;

using ObveTor.Core.Ai.Predictor;

namespace ObveTor.Core.Ai.Factory
{
	public interface IRaynovaPredictorFactory
	{
		RaynovaPredictor Create(AiModelType modelType);
	}
}
