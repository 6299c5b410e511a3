/*
 * Lists the automatic exposure modes off, once and continuous as BaseEnum instances with values 0,
 * 1 and 2, created only here.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 自动曝光模式
/// </summary>
public class ExposureAutoMode : BaseEnum
{
    public static readonly ExposureAutoMode Off = new("Off", 0, "关闭");
    public static readonly ExposureAutoMode Once = new("Once", 1, "单次");
    public static readonly ExposureAutoMode Continuous = new("Continuous", 2, "连续");

    private ExposureAutoMode(string code, int value, string desc) : base(code, value, desc) { }
}
