/*
 * Builds a new RaynovaPredictor on each Create call, handing it the requested model type plus the
 * settings, detection filter and preprocessor provider given at construction, so every predictor
 * it creates shares those three objects.
 */
using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Enums.Inspect;

using ObveTor.Core.Ai.Postprocess;
using ObveTor.Core.Ai.Predictor;
using ObveTor.Core.Ai.Preprocess.factory;

namespace ObveTor.Core.Ai.Factory
{
	public class RaynovaPredictorFactory(AiSettings settings, DetectionFilter detectionFilter, YoloPreprocessorProvider preprocessorProvider) : IRaynovaPredictorFactory
	{
		private readonly AiSettings settings = settings;
		private readonly DetectionFilter detectionFilter = detectionFilter;
		private readonly YoloPreprocessorProvider preprocessorProvider = preprocessorProvider;

		public RaynovaPredictor Create(AiModelType modelType)
		{
			return new RaynovaPredictor(settings, modelType, detectionFilter, preprocessorProvider);
		}
	}
}
