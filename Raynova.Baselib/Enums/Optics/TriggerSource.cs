using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 触发源
/// </summary>
public class TriggerSource : BaseEnum
{
    public static readonly TriggerSource Line0 = new("Line0", 0, "线路0");
    public static readonly TriggerSource Line1 = new("Line1", 1, "线路1");
    public static readonly TriggerSource Line2 = new("Line2", 2, "线路2");
    public static readonly TriggerSource Line3 = new("Line3", 3, "线路3");
    /// <summary>
    /// Software takes value 4, after the lines, so values 0 to 3 correspond to Line0 to Line3.
    /// </summary>
    public static readonly TriggerSource Software = new("Software", 4, "软触发");

    private TriggerSource(string code, int value, string desc) : base(code, value, desc) { }
}
