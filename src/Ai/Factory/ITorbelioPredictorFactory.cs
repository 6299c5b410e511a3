using Torbelio.Baselib.Enums.Inspect;

using ObveTor.Core.Ai.Predictor;

namespace ObveTor.Core.Ai.Factory
{
	public interface ITorbelioPredictorFactory
	{
		/// <summary>
		/// Returns a new predictor on every call.
		/// </summary>
		TorbelioPredictor Create(AiModelType modelType);
	}
}
