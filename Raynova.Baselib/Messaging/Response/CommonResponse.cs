/*
 * Generic response envelope: a success flag fixed by the constructor argument, plus a text
 * message, an optional payload, the source and the id of the request it answers.
 */
using Raynova.Baselib.Enums.Message;

namespace Raynova.Baselib.Messaging.Response;

/// <summary>
/// 通用响应
/// </summary>
public class CommonResponse<T>(bool success)
{
    public bool Success { get; set; } = success;

    public string Message { get; set; } = string.Empty;

    public T? Data { get; set; }

    /// <summary>
    /// 响应来源
    /// </summary>
    public MessageSource Source { get; set; }

    /// <summary>
    /// 对应请求的编号
    /// </summary>
    public string RequestId { get; set; } = string.Empty;
}
