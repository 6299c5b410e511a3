/*
 * Predictor contract: detects on raw image bytes of a given pixel type and size, plus warm-up.
 */
using Compunet.YoloSharp.Data;

using Raynova.Baselib.Enums.Optics;

namespace ObveTor.Core.Ai.Predictor
{
	public interface IPredictor
	{
		YoloResult<Detection> Predict(byte[] imageBytes, PixelType pixelType, int width, int height, bool iscircle, double filterDiameter);
		void OnnxWarmUp(); // 预热推理
	}
}
