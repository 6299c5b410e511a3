/*
 * Smart enum of message origins; only the Core value is declared.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Message;

/// <summary>
/// 消息来源
/// </summary>
public class MessageSource : BaseEnum
{
    public static readonly MessageSource Core = new("Core", 0, "核心");

    private MessageSource(string code, int value, string desc) : base(code, value, desc) { }
}
