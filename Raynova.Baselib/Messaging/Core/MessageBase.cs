namespace Raynova.Baselib.Messaging.Core;

/// <summary>
/// 消息基类
/// </summary>
public abstract class MessageBase
{
    /// <summary>
    /// 发送时间
    /// </summary>
    public DateTime SentTime { get; set; } = DateTime.Now;
}
