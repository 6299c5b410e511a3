/*
 * Sets up GPU BGR preprocessing for YOLO by giving the shared GPU base the kernel name and a
 * factory that builds a BgrYoloGpuContext from the same size, normalization, pad and aspect
 * settings. Process forwards each frame to that context. The warmup image is a pad-filled BGR
 * frame at the model input size.
 */
using ObveTor.Core.Utils;
using Raynova.Baselib.Model.Inspect;

namespace ObveTor.Core.Ai.Preprocess.Gpu;

public sealed class BgrYoloPreprocessGpu : YoloPreprocessGpuBase<BgrYoloGpuContext>
{
    public BgrYoloPreprocessGpu(
        int inputWidth,
        int inputHeight,
        float[] mean,
        float[] std,
        float normalizeScale = 1 / 255f,
        float padValue = 114f,
        bool keepAspectRatio = true
    )
        : base(
            inputWidth,
            inputHeight,
            mean,
            std,
            normalizeScale,
            padValue,
            keepAspectRatio,
            kernelName: "bgr_to_yolo_letterbox",
            contextFactory: (openCl, program, kernelName) =>
                new BgrYoloGpuContext(
                    openCl,
                    program,
                    kernelName,
                    inputWidth,
                    inputHeight,
                    mean,
                    std,
                    padValue,
                    keepAspectRatio
                )
        ) { }

    public override (float[] Tensor, LetterboxInfo Letterbox) Process(
        byte[] image,
        int width,
        int height
    )
    {
        ObjectDisposedException.ThrowIf(false, this);
        ArgumentNullException.ThrowIfNull(image);

        // Returns whatever the context returns, including its tensor array and letterbox geometry.
        return Context.Process(image, width, height);
    }

    protected override byte[] CreateWarmupImage()
    {
        // Uses the model input size, so warmup runs through the same kernel with a frame that
        // already matches the output dimensions.
        var image = new byte[InputWidth * InputHeight * 3];

        // PadValue is cast to a byte, e.g. the default 114f fills every byte with 114.
        Array.Fill(image, (byte)PadValue);

        return image;
    }
}
