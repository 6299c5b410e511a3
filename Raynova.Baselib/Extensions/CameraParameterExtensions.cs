/*
 * Formats a CameraParameter as multi-line text, one labelled line per setting with its unit where
 * one applies, joined by the platform newline.
 */
using Raynova.Baselib.Model.Camera;

namespace Raynova.Baselib.Extensions;

public static class CameraParameterExtensions
{
    /// <summary>
    /// 每个参数一行的说明文字，未读到的枚举值写作"-"
    /// </summary>
    public static string ToDetailString(this CameraParameter p)
    {
        // Enum-typed settings print their Desc and fall back to '-' when null. Every other value
        // is interpolated directly, with no null fallback and with the current culture's
        // formatting.
        return string.Join(Environment.NewLine,
            $"采集帧率: {p.AcquisitionFrameRate} fps",
            $"信噪比: {p.Snr}",
            $"曝光时间: {p.ExposureTime} μs",
            $"增益: {p.Gain}",
            $"自动曝光: {p.ExposureAutoMode?.Desc ?? "-"}",
            $"触发模式: {p.TriggerMode?.Desc ?? "-"}",
            $"触发源: {p.TriggerSource?.Desc ?? "-"}",
            $"触发极性: {p.TriggerPolarity?.Desc ?? "-"}",
            $"触发滤波: {p.TriggerFilter} μs",
            $"触发延时: {p.TriggerDelay} μs",
            $"像素格式: {p.PixelType?.Desc ?? "-"}",
            $"采集模式: {p.AcquisitionMode?.Desc ?? "-"}",
            $"网络包大小: {p.PackageSize}",
            $"心跳超时: {p.HeartbeatTimeout} ms",
            $"宽: {p.Width}",
            $"高: {p.Height}");
    }
}
