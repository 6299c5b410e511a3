/*
 * Immutable bundle of the source size, the model input size and the letterbox mapping, passed by
 * value into one preprocessing call.
 */
namespace Raynova.Baselib.Model.Inspect;

/// <summary>
/// 一次 GPU 预处理调用的内核参数：源尺寸、模型输入尺寸与 letterbox。
/// </summary>
public readonly struct KernelContext(int srcWidth, int srcHeight, int dstWidth, int dstHeight, LetterboxInfo letterbox)
{
    public int SrcWidth { get; } = srcWidth;
    public int SrcHeight { get; } = srcHeight;
    public int DstWidth { get; } = dstWidth;
    public int DstHeight { get; } = dstHeight;
    public LetterboxInfo Letterbox { get; } = letterbox;
}
