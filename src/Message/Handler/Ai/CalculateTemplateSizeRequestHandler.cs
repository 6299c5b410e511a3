/*
 * Answers a template-size request by passing the image, width and height to the service and
 * returning the result in a response tagged with the request id. The response starts unsuccessful.
 * Any exception, including a missing image, is caught and its text is stored in Message, so the
 * returned task never faults.
 */
using ObveTor.Core.Message.Service.Ai;
using Raynova.Baselib.Enums.Message;
using Raynova.Baselib.Messaging.Core.RequestResponse;
using Raynova.Baselib.Messaging.Requests;
using Raynova.Baselib.Messaging.Response;
using Raynova.Baselib.Model.TrayInfo;

namespace ObveTor.Core.Message.Handler.Ai;

/// <summary>
/// 计算模板尺寸请求处理器
/// </summary>
public class CalculateTemplateSizeRequestHandler : IRequestHandler<CalculateTemplateSizeRequest, CommonResponse<object>>
{
    private readonly CalculateTemplateSizeService _service;

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="service">计算模板尺寸服务</param>
    public CalculateTemplateSizeRequestHandler(CalculateTemplateSizeService service)
    {
        _service = service;
    }

    /// <summary>
    /// 处理计算模板尺寸请求
    /// </summary>
    /// <param name="request">计算模板尺寸请求</param>
    /// <returns>计算结果响应</returns>
    public Task<CommonResponse<object>> Handle(CalculateTemplateSizeRequest request)
    {
        // Starting with false means every exception path returns Success false with Data unset.
        var response = new CommonResponse<object>(false)
        {
            Source = MessageSource.Core,
            RequestId = request.RequestId
        };
        try
        {
            if (request.Image == null)
            {
                // Thrown into the local catch, so a missing image is reported the same way as a
                // service failure.
                throw new Exception("图像为空");
            }

            var result = _service.CalculateTemplateInfo(request.Image, request.Width, request.Height);
            response.Data = result;
            response.Success = true;
        }
        catch (Exception ex)
        {
            response.Message = $"[SetCurrentRecipe] Exception: {ex}";
        }

        // The work is synchronous, so the result is wrapped in a completed task.
        return Task.FromResult(response);
    }
}
