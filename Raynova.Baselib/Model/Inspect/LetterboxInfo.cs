/*
 * Computes how an original image maps into a model input and maps detected boxes back. Calculate
 * either scales both axes by the smaller ratio and centres the result with padding, or stretches
 * each axis on its own with no padding. TransformBack reverses either mapping by removing the
 * padding and dividing by the per-axis scale.
 */
using SixLabors.ImageSharp;

namespace Raynova.Baselib.Model.Inspect;

/// <summary>
/// 原图到模型输入的 letterbox 映射：等比缩放后居中，四周以填充值补齐。
/// </summary>
public sealed class LetterboxInfo
{
    /// <summary>
    /// 垂直方向的缩放比例（不保持宽高比时与 Scale 不同）
    /// </summary>
    private readonly float _scaleY;

    private LetterboxInfo(int originalWidth, int originalHeight, int outputSize, float scale, float scaleY,
        int resizeWidth, int resizeHeight, int padLeft, int padTop)
    {
        OriginalWidth = originalWidth;
        OriginalHeight = originalHeight;
        OutputSize = outputSize;
        Scale = scale;
        _scaleY = scaleY;
        ResizeWidth = resizeWidth;
        ResizeHeight = resizeHeight;
        PadLeft = padLeft;
        PadTop = padTop;
    }

    /// <summary>
    /// 原图宽
    /// </summary>
    public int OriginalWidth { get; }

    /// <summary>
    /// 原图高
    /// </summary>
    public int OriginalHeight { get; }

    /// <summary>
    /// 模型输入边长（正方形输入；非正方形时取较长边）
    /// </summary>
    public int OutputSize { get; }

    /// <summary>
    /// 缩放比例：模型输入像素 / 原图像素（不保持宽高比时为水平比例）
    /// </summary>
    public float Scale { get; }

    /// <summary>
    /// 缩放后图像宽
    /// </summary>
    public int ResizeWidth { get; }

    /// <summary>
    /// 缩放后图像高
    /// </summary>
    public int ResizeHeight { get; }

    /// <summary>
    /// 左侧填充像素
    /// </summary>
    public int PadLeft { get; }

    /// <summary>
    /// 顶部填充像素
    /// </summary>
    public int PadTop { get; }

    /// <summary>
    /// 正方形模型输入的 letterbox
    /// </summary>
    public static LetterboxInfo Calculate(int width, int height, int modelInputSize, bool keepAspectRatio)
    {
        // Passes the same side length as width and height, so OutputSize equals modelInputSize.
        return Calculate(width, height, modelInputSize, modelInputSize, keepAspectRatio);
    }

    /// <summary>
    /// 保持宽高比时按较小的比例等比缩放并居中；否则拉伸铺满，无填充。
    /// </summary>
    public static LetterboxInfo Calculate(int width, int height, int inputWidth, int inputHeight, bool keepAspectRatio)
    {
        // OutputSize only records the longer input side; the scaling below uses inputWidth and
        // inputHeight separately.
        var outputSize = Math.Max(inputWidth, inputHeight);
        if (!keepAspectRatio)
        {
            // Stretch case: 1280x960 into 640x640 gives Scale 0.5 and _scaleY about 0.667, a
            // resized size equal to the input, and no padding.
            return new LetterboxInfo(width, height, outputSize, (float)inputWidth / width, (float)inputHeight / height,
                inputWidth, inputHeight, 0, 0);
        }

        // Example: 1280x960 into 640x640 gives scale min(0.5, 0.667) = 0.5, a resized size of
        // 640x480, PadLeft 0 and PadTop 80.
        var scale = Math.Min((float)inputWidth / width, (float)inputHeight / height);
        // Math.Min stops rounding from pushing the resized size past the input, so the padding
        // computed below is never negative.
        var resizeWidth = Math.Min(inputWidth, (int)Math.Round(width * scale));
        var resizeHeight = Math.Min(inputHeight, (int)Math.Round(height * scale));
        // Integer division floors the padding, so an odd leftover pixel ends up on the right or
        // bottom.
        return new LetterboxInfo(width, height, outputSize, scale, scale, resizeWidth, resizeHeight,
            (inputWidth - resizeWidth) / 2, (inputHeight - resizeHeight) / 2);
    }

    /// <summary>
    /// 把模型输入坐标系中的框（左上、右下角）变换回原图坐标系，取整到像素。
    /// </summary>
    public Rectangle TransformBack(float x1, float y1, float x2, float y2)
    {
        // With the example above, model-space y = 80 maps to (80 - 80) / 0.5 = 0 and x = 320 maps
        // to 640. Results are not clamped, so box edges lying in the padding map to negative or
        // out-of-range coordinates.
        var left = (int)Math.Round((x1 - PadLeft) / Scale);
        var top = (int)Math.Round((y1 - PadTop) / _scaleY);
        var right = (int)Math.Round((x2 - PadLeft) / Scale);
        var bottom = (int)Math.Round((y2 - PadTop) / _scaleY);
        // Width and height come from the rounded corners, so they can differ by one from the
        // scaled, unrounded box size.
        return new Rectangle(left, top, right - left, bottom - top);
    }
}
