/*
 * Holds the settings shared by the YOLO preprocessors: input size, per-channel mean and std,
 * normalization scale, pad value and whether aspect ratio is kept. The constructor validates mean
 * and std first and then stores them. Subclasses provide Process, and CalculateLetterbox applies
 * the stored input size and aspect setting to a source size.
 */
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Model.Inspect;
using Raynova.Baselib.Utils;

namespace ObveTor.Core.Ai.Preprocess;

public abstract class YoloPreprocessBase : IYoloPreprocess
{
    protected readonly float[] Mean;
    protected readonly float NormalizeScale;
    protected readonly bool KeepAspectRatio;
    protected readonly float[] Std;
    protected readonly float PadValue;

    protected YoloPreprocessBase(
        int inputWidth,
        int inputHeight,
        float[] mean,
        float[] std,
        float normalizeScale,
        float padValue,
        bool keepAspectRatio
    )
    {
        // Validation runs before any field is set, so an invalid mean or std throws before
        // anything is stored.
        ValidateNormalize(mean, std);
        InputWidth = inputWidth;
        InputHeight = inputHeight;
        // The arrays are stored by reference, so the caller's array and this field are the same
        // object.
        Mean = mean;
        Std = std;
        NormalizeScale = normalizeScale;
        PadValue = padValue;
        KeepAspectRatio = keepAspectRatio;
    }

    public int InputWidth { get; }
    public int InputHeight { get; }
    /// <summary>
    /// Virtual so a subclass can report a different channel count; the default matches BGR/RGB
    /// input.
    /// </summary>
    public virtual int Channels => 3;

    public virtual TensorLayout Layout => TensorLayout.Chw;

    public abstract (float[] Tensor, LetterboxInfo Letterbox) Process(
        byte[] image,
        int width,
        int height
    );

    /// <summary>
    /// Null arrays raise ArgumentNullException, and any length other than 3 raises
    /// ArgumentException.
    /// </summary>
    protected static void ValidateNormalize(float[] mean, float[] std)
    {
        ArgumentNullException.ThrowIfNull(mean);
        ArgumentNullException.ThrowIfNull(std);

        if (mean.Length != 3)
            throw new ArgumentException("mean length must be 3");

        if (std.Length != 3)
            throw new ArgumentException("std length must be 3");
    }

    protected LetterboxInfo CalculateLetterbox(int width, int height)
    {
        return LetterboxInfo.Calculate(width, height, InputWidth, InputHeight, KeepAspectRatio);
    }
}
