/*
 * Holds the lens brands as BaseEnum instances; Hikrobot is the only one and, unlike in
 * CameraBrand, has value 1.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 镜头品牌
/// </summary>
public class LensBrand : BaseEnum
{
    public static readonly LensBrand Hikrobot = new("Hikrobot", 1, "海康机器人");

    private LensBrand(string code, int value, string desc) : base(code, value, desc)
    {
    }
}
