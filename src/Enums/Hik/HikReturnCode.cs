/*
 * Return codes of the Hikvision camera SDK as a BaseEnum, plus a formatter that turns any code
 * into hex with its description.
 */
using Raynova.Baselib.Enums.Core;

namespace ObveTor.Core.Enums.Hik;

/// <summary>
/// 海康 SDK 返回码
/// </summary>
public class HikReturnCode : BaseEnum
{
    public static readonly HikReturnCode Ok = new("Ok", 0, "成功");

    private HikReturnCode(string code, int value, string desc) : base(code, value, desc) { }

    /// <summary>
    /// 返回码的说明文字，如 "[0x00000000]成功"
    /// </summary>
    public static string ToErrorMessage(int code)
    {
        // When OfValue finds no matching instance, returnCode is null and the text falls back to
        // "未知错误"; X8 prints a negative code in two's complement, e.g. -1 gives "[0xFFFFFFFF]未知错误".
        var returnCode = OfValue<HikReturnCode>(code);
        return $"[0x{code:X8}]{returnCode?.Desc ?? "未知错误"}";
    }
}
