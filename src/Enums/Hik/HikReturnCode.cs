using Raynova.Baselib.Enums.Core;

namespace ObveTor.Core.Enums.Hik;

/// <summary>
/// 海康 SDK 返回码
/// </summary>
public class HikReturnCode : BaseEnum
{
    public static readonly HikReturnCode Ok = new("Ok", 0, "成功");
    public static readonly HikReturnCode Handle = new("Handle", unchecked((int)0x80000000), "设备不存在或已释放");
    public static readonly HikReturnCode CallOrder = new("CallOrder", unchecked((int)0x80000003), "调用顺序错误");
    public static readonly HikReturnCode Parameter = new("Parameter", unchecked((int)0x80000004), "参数错误");
    public static readonly HikReturnCode NoData = new("NoData", unchecked((int)0x80000007), "超时无数据");
    public static readonly HikReturnCode Precondition = new("Precondition", unchecked((int)0x80000008), "当前状态不允许该操作");
    public static readonly HikReturnCode NodeType = new("NodeType", unchecked((int)0x80000103), "参数节点类型不符");
    public static readonly HikReturnCode NodeValue = new("NodeValue", unchecked((int)0x80000105), "参数值不在可选范围");
    public static readonly HikReturnCode NodeAccess = new("NodeAccess", unchecked((int)0x80000106), "参数节点不存在或不可访问");
    public static readonly HikReturnCode AccessDenied = new("AccessDenied", unchecked((int)0x80000203), "设备已被占用，无访问权限");

    private HikReturnCode(string code, int value, string desc) : base(code, value, desc) { }

    /// <summary>
    /// 返回码的说明文字，如 "[0x80000003]调用顺序错误"
    /// </summary>
    public static string ToErrorMessage(int code)
    {
        var returnCode = OfValue<HikReturnCode>(code);
        return $"[0x{code:X8}]{returnCode?.Desc ?? "未知错误"}";
    }
}
