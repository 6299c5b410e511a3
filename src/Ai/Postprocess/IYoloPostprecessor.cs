/*
 * Postprocessing contract turning a model's flat float output into detections, given letterbox
 * data and a diameter filter; Process and ProcessEx share that signature.
 */
using Compunet.YoloSharp.Data;

using Raynova.Baselib.Model.Inspect;

using System.Collections.Generic;

namespace ObveTor.Core.Ai.Postprocess
{
	public interface IYoloPostprecessor
	{
		// letterbox用于从缩放后的图像的坐标系还原到原始图像的坐标系框坐标
		List<Detection> Process(float[] output, LetterboxInfo letterbox, double filterDiameter);
		List<Detection> ProcessEx(float[] output, LetterboxInfo letterbox, double filterDiameter);
	}
}
