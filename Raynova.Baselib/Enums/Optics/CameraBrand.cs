/*
 * Holds the camera brands as BaseEnum instances; Hikrobot, value 0, is the only one.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 相机品牌，编码为设备报告的厂商名
/// </summary>
public class CameraBrand : BaseEnum
{
    public static readonly CameraBrand Hikrobot = new("Hikrobot", 0, "海康机器人");

    private CameraBrand(string code, int value, string desc) : base(code, value, desc) { }
}
