/*
 * Contract that MessageDispatcher.Request resolves to answer one request with one response.
 */
namespace Raynova.Baselib.Messaging.Core.RequestResponse;

/// <summary>
/// 请求处理器：一个请求得到一个响应。
/// </summary>
public interface IRequestHandler<in TRequest, TResponse>
{
    Task<TResponse> Handle(TRequest request);
}
