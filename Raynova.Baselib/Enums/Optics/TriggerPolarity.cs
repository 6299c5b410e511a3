/*
 * Lists which signal edge fires a trigger, as BaseEnum instances: rising edge with value 0 and
 * falling edge with value 1.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 触发极性
/// </summary>
public class TriggerPolarity : BaseEnum
{
    public static readonly TriggerPolarity RisingEdge = new("RisingEdge", 0, "上升沿");
    public static readonly TriggerPolarity FallingEdge = new("FallingEdge", 1, "下降沿");

    private TriggerPolarity(string code, int value, string desc) : base(code, value, desc) { }
}
