namespace Raynova.Baselib.Messaging.Core.Broadcast;

/// <summary>
/// 广播消息处理器：总线上每条 T 消息交给 Handle。
/// </summary>
public interface IAsyncMessageHandler<in T>
{
    Task Handle(T message);
}
