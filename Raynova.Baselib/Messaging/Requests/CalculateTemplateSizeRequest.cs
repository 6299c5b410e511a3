/*
 * Request payload that gets a fresh 32-hex-digit id per instance, which a response can carry back
 * in CommonResponse.RequestId.
 */
namespace Raynova.Baselib.Messaging.Requests;

/// <summary>
/// 计算托盘模板尺寸请求：Mono8 图像及其宽高。
/// </summary>
public class CalculateTemplateSizeRequest
{
    public string RequestId { get; set; } = Guid.NewGuid().ToString("N");

    public byte[]? Image { get; set; }

    public int Width { get; set; }

    public int Height { get; set; }
}
