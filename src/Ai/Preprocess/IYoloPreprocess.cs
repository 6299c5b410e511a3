/*
 * Preprocessing contract exposing the model's input size, tensor layout and channel count, and
 * turning an image into a float tensor with letterbox data.
 */
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Model.Inspect;

namespace ObveTor.Core.Ai.Preprocess
{
	public interface IYoloPreprocess // 将输入像素与模型的需求映射
	{
		int InputWidth { get; }
		int InputHeight { get; }
		TensorLayout Layout { get; }
		int Channels { get; }
		(float[] Tensor, LetterboxInfo Letterbox) Process(byte[] image, int width, int height);
	}
}
