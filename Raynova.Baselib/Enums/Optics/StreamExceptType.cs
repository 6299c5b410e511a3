/*
 * Lists stream error kinds as BaseEnum instances. Value 0 marks an abnormal frame, which its
 * description says is dropped. Value 1 marks a full buffer, which its description says drops the
 * oldest frame.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 取流异常类型
/// </summary>
public class StreamExceptType : BaseEnum
{
    public static readonly StreamExceptType AbnormalImage = new("AbnormalImage", 0, "异常图像，该帧丢弃");
    public static readonly StreamExceptType ListOverflow = new("ListOverflow", 1, "缓存已满，最早的帧被丢弃");

    private StreamExceptType(string code, int value, string desc) : base(code, value, desc) { }
}
