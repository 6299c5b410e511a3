/*
 * Detection model contract: runs detection on a raw pixel buffer of given type and size, plus a
 * warm-up call.
 */
using Raynova.Baselib.Enums.Optics;

using Compunet.YoloSharp;
using Compunet.YoloSharp.Data;

namespace ObveTor.Core.Ai.Models
{
	public interface IModel
	{
		// 推理的主入口
		YoloResult<Detection> Detect(byte[] imageBytes, PixelType pixelType, int width, int height, bool iscircle, double filterDiameter);
		void WarmupModel(); // 预热
	}
}
