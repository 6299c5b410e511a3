using ObveTor.Core.Ai.Service;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core;
using Raynova.Baselib.Model.TrayInfo;

namespace ObveTor.Core.Message.Service.Ai;

/// <summary>
/// 计算模板信息消息服务
/// </summary>
/// <param name="templateInfoService"></param>
public class CalculateTemplateSizeService(TemplateInfoService templateInfoService) : IMessageService
{
    /// <summary>
    /// 计算模板大小消息
    /// </summary>
    /// <param name="imageBytes">图片数据，传入mono8类型</param>
    /// <param name="width">图片宽</param>
    /// <param name="height">图片高</param>
    public TemplateInfo CalculateTemplateInfo(byte[] imageBytes, int width, int height)
    {
        // The pixel type is fixed to Mono8, so callers must pass single-channel 8-bit data whose
        // length is width times height.
        return templateInfoService.GetTemplateInfo(imageBytes,PixelType.Mono8, width, height);
    }
} 
