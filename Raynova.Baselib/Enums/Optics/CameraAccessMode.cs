/*
 * Lists four camera access modes as BaseEnum instances: values 0 and 2 are exclusive and control
 * access, and the odd values 1 and 3 are their variants whose descriptions say they can be taken
 * over.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 相机访问模式
/// </summary>
public class CameraAccessMode : BaseEnum
{
    public static readonly CameraAccessMode Exclusive = new("Exclusive", 0, "独占");
    public static readonly CameraAccessMode ExclusiveWithSwitch = new("ExclusiveWithSwitch", 1, "可被抢占的独占");
    public static readonly CameraAccessMode Control = new("Control", 2, "控制");
    public static readonly CameraAccessMode ControlWithSwitch = new("ControlWithSwitch", 3, "可被抢占的控制");

    private CameraAccessMode(string code, int value, string desc) : base(code, value, desc) { }
}
