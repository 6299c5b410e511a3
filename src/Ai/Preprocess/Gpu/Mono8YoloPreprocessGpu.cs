/*
 * Binds the generic GPU preprocessor to the mono8_to_yolo_letterbox kernel and to
 * Mono8YoloGpuContext, with one context per calling thread. Process forwards to the current
 * thread's context. The warmup image is a model-size, one-byte-per-pixel image filled with the pad
 * value.
 */
using System;
using Raynova.Baselib.Model.Inspect;
using Silk.NET.OpenCL;
using ObveTor.Core.Utils;

namespace ObveTor.Core.Ai.Preprocess.Gpu
{
    public sealed class Mono8YoloPreprocessGpu(int inputWidth, int inputHeight, float[] mean, float[] std, float normalizeScale = 0.003921569f, float padValue = 114, bool keepAspectRatio = true)
        :YoloPreprocessGpuBase<Mono8YoloGpuContext>(
            inputWidth,
            inputHeight,
            mean,
            std,
            normalizeScale,
            padValue,
            keepAspectRatio,
            "mono8_to_yolo_letterbox",
            (openCl, program, kernelName)
                => new Mono8YoloGpuContext(
                    openCl,
                    program,
                    kernelName,
                    inputWidth,
                    inputHeight,
                    mean,
                    std,
                    padValue,
                    keepAspectRatio))
    {
        public override (float[] Tensor, LetterboxInfo Letterbox) Process(byte[] image, int width, int height)
        {
            // Checked here and checked again in the context.
            ArgumentNullException.ThrowIfNull(image);

            return Context.Process(
                image,
                width,
                height);
        }
        protected override byte[] CreateWarmupImage()
        {
            // One byte per pixel at the model input size, which matches the size check in Process.
            var img =
                new byte[InputWidth * InputHeight];

            Array.Fill(
                img,
                (byte)PadValue);

            return img;
        }
    }
}
