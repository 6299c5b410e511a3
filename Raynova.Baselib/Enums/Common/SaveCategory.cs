using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Common;

/// <summary>
/// 保存类别：NG / OK / 全图
/// </summary>
public class SaveCategory : BaseEnum
{
    public static readonly SaveCategory Ng = new("Ng", 0, "NG图");
    public static readonly SaveCategory Ok = new("Ok", 1, "OK图");
    public static readonly SaveCategory Full = new("Full", 2, "全图");

    private SaveCategory(string code, int value, string desc) : base(code, value, desc) { }

    /// <summary>
    /// 统计数组下标：0 NG，1 OK，2 全图
    /// </summary>
    public int Index => Value;
}
