namespace Raynova.Baselib.Messaging.Core;

/// <summary>
/// 消息服务标记接口：MessageRegistrator.RegisterServices 注册实现它的具体类。
/// </summary>
public interface IMessageService;
