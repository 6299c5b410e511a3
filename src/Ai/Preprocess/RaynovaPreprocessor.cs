/*
 * Turns a raw camera frame into a normalized float tensor plus the letterbox geometry the caller
 * needs to map results back. Mono8 frames go straight to the GPU normalizer, which does the
 * scaling itself. Bgr8Packed and Rgb8Packed frames are first sampled by nearest neighbour and
 * converted to grey on the CPU into a modelInputSize square, which the GPU then normalizes at that
 * size. The returned tensor is the normalizer's per-thread buffer.
 */
using ObveTor.Core.Ai.Normalizer;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.Inspect;

namespace ObveTor.Core.Ai.Preprocess;

public interface IRaynovaPreprocessor
{
    (float[] tensor, LetterboxInfo letterbox) Process(byte[] imageBytes, PixelType pixelType, int width, int height);
}

/// <summary>
/// Raynova 推理管线的图像预处理器，接受来自相机帧的原始 <see cref="byte"/> 数组。
/// </summary>
/// <remarks>
/// <para>
/// 像素布局根据 <see cref="PixelType"/> 而定：
/// </para>
/// <list type="bullet">
/// <item><see cref="PixelType.Mono8"/> — 每个字节一个灰度像素，stride 等于图像宽度</item>
/// <item><see cref="PixelType.Bgr8Packed"/> — 交错 BGR，每通道 8 位，3 字节/像素</item>
/// <item><see cref="PixelType.Rgb8Packed"/> — 交错 RGB，每通道 8 位，3 字节/像素</item>
/// </list>
/// </remarks>
public class RaynovaPreprocessorGpu : IRaynovaPreprocessor
{
    private readonly bool _keepAspectRatio;
    private readonly int _modelInputSize;
    /// <summary>
    /// Created with the default pad value of 114.
    /// </summary>
    private readonly NormalizerGpu _normalizerGpu;

    public RaynovaPreprocessorGpu(int modelInputSize, bool keepAspectRatio, float[] mean, float[] std)
    {
        _modelInputSize = modelInputSize;
        _keepAspectRatio = keepAspectRatio;
        _normalizerGpu = new NormalizerGpu(modelInputSize, mean, std, keepAspectRatio);
    }
    
    public (float[] tensor, LetterboxInfo letterbox) Process(byte[] imageBytes, PixelType pixelType, int width, int height)
    {
        if (pixelType == PixelType.Mono8)
        {
            // Only a minimum length is checked here. NormalizerGpu.Convert then requires exactly
            // width*height bytes, so a longer Mono8 buffer is still rejected there.
            if (imageBytes == null || imageBytes.Length < width * height)
            {
                throw new ArgumentException($"Mono8 data length mismatch: got {imageBytes?.Length ?? 0}, expected at least {width * height}");
            }
        }
        else if (pixelType == PixelType.Bgr8Packed || pixelType == PixelType.Rgb8Packed)
        {
            if (imageBytes == null || imageBytes.Length < width * height * 3)
            {
                throw new ArgumentException($"Packed RGB/BGR data length mismatch: got {imageBytes?.Length ?? 0}, expected at least {width * height * 3}");
            }
        }

        // The letterbox is computed for every pixel type, including unsupported ones, before such
        // a type is rejected below.
        var letterboxInfo = LetterboxInfo.Calculate(width, height, _modelInputSize, _keepAspectRatio);

        float[] tensorData;
        if (pixelType == PixelType.Mono8)
        {
            // GPU 路径：优先使用 GPU，内部会根据 _keepAspectRatio 决定是否使用 letterbox
            tensorData = _normalizerGpu.Convert(imageBytes, width, height);
        }
        else if (pixelType == PixelType.Bgr8Packed || pixelType == PixelType.Rgb8Packed)
        {
            // BGR8/RGB8 路径：先在 CPU 上 letterbox 缩放为 Mono8，再交给 GPU 归一化
            var monoResized = new byte[_modelInputSize * _modelInputSize];
            // The sampled square is passed on with width and height both equal to modelInputSize.
            LetterboxSampleBgrToMono(imageBytes, width, height, monoResized, letterboxInfo, pixelType == PixelType.Rgb8Packed);
            tensorData = _normalizerGpu.Convert(monoResized, _modelInputSize, _modelInputSize);
        }
        else
        {
            throw new NotSupportedException($"Unsupported pixel type: {pixelType}");
        }

        return (tensorData, letterboxInfo);
    }

    /// <summary>
    /// 以最近邻采样低成本 letterbox 缩放，输出灰度。
    /// </summary>
    private static unsafe void LetterboxSampleBgrToMono(
        byte[] src, int srcW, int srcH,
        byte[] dst,
        LetterboxInfo info,
        bool isRgb)
    {
        ArgumentNullException.ThrowIfNull(src);
        ArgumentNullException.ThrowIfNull(dst);

        // Output pixels in the padding band map to source coordinates outside the image and are
        // clamped to the nearest edge pixel. The border therefore repeats edge values rather than
        // a fixed pad colour.
        if (dst.Length < info.OutputSize * info.OutputSize)
        {
            throw new ArgumentException($"目标尺寸[{dst.Length}] 小于输出尺寸[{info.OutputSize * info.OutputSize}]");
        }

        if (src.Length < srcW * srcH * 3)
        {
            throw new ArgumentException("src length too small for BGR/RGB data");
        }

        float invScale = 1.0f / info.Scale;
        int padLeft = info.PadLeft;
        int padTop = info.PadTop;
        int dstSize = info.OutputSize;
        // RGB8 的红、蓝字节与 BGR8 位置相反
        int blue = isRgb ? 2 : 0;
        int red = 2 - blue;

        fixed (byte* pSrc = src)
        fixed (byte* pDst = dst)
        {
            // Source row indices are computed once per output row, at 4 stack bytes each. With
            // Scale 0.5 and PadTop 140, output row 140 maps to source row 0, and row 499 maps to
            // (499-140)*2 = 718.
            int* srcRows = stackalloc int[dstSize];

            for (int dy = 0; dy < dstSize; dy++)
            {
                int srcY = (int)Math.Floor((dy - padTop) * invScale);
                srcRows[dy] = Math.Clamp(srcY, 0, srcH - 1);
            }

            for (int dy = 0; dy < dstSize; dy++)
            {
                byte* rowSrc = pSrc + srcRows[dy] * srcW * 3;
                byte* rowDst = pDst + dy * dstSize;

                for (int dx = 0; dx < dstSize; dx++)
                {
                    // Columns use truncation, not Floor, so small negative values round toward
                    // zero. The unsigned comparison below catches negative and too-large indices
                    // in one test.
                    int sx = (int)((dx - padLeft) * invScale);

                    if ((uint)sx >= (uint)srcW)
                    {
                        sx = (sx < 0) ? 0 : (srcW - 1);
                    }

                    byte* px = rowSrc + sx * 3;

                    int b = px[blue];
                    int g = px[1];
                    int r = px[red];

                    // The integer weights sum to 256, so the shift divides by 256 and the result
                    // fits a byte: pure white gives 255*256>>8 = 255.
                    rowDst[dx] = (byte)((r * 77 + g * 150 + b * 29) >> 8);
                }
            }
        }
    }
}
