/*
 * Lists the acquisition modes single frame, multi frame and continuous as BaseEnum instances with
 * values 0 to 2, created only through the private constructor.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 采集模式
/// </summary>
public class AcquisitionMode : BaseEnum
{
    public static readonly AcquisitionMode SingleFrame = new("SingleFrame", 0, "单帧");
    public static readonly AcquisitionMode MultiFrame = new("MultiFrame", 1, "多帧");
    public static readonly AcquisitionMode Continuous = new("Continuous", 2, "连续");

    private AcquisitionMode(string code, int value, string desc) : base(code, value, desc) { }
}
