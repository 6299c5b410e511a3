/*
 * Two-valued smart enum for the inspected face of a workpiece; the codes Front and Back are what
 * JSON and code lookups use.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Common;

/// <summary>
/// 工件检测面：正面 / 反面
/// </summary>
public class SurfaceType : BaseEnum
{
    public static readonly SurfaceType Front = new("Front", 0, "正面");
    public static readonly SurfaceType Back = new("Back", 1, "反面");

    private SurfaceType(string code, int value, string desc) : base(code, value, desc) { }
}
