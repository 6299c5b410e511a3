/*
 * Defines the device axis types as BaseEnum instances; the lens axis, value 1, is the only one.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Motion;

/// <summary>
/// 设备轴类型
/// </summary>
public class DalrezaAxesType : BaseEnum
{
    /// <summary>
    /// 镜头轴（调节物距，用于对焦）
    /// </summary>
    public static readonly DalrezaAxesType Lens = new("Lens", 1, "镜头轴");

    /// <summary>
    /// Private, so the static field above is the only instance this type creates.
    /// </summary>
    private DalrezaAxesType(string code, int value, string desc) : base(code, value, desc)
    {
    }
}
