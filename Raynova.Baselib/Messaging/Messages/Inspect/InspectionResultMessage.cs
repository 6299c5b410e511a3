using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Core;
using Raynova.Baselib.Model.Inspect;

namespace Raynova.Baselib.Messaging.Messages.Inspect;

/// <summary>
/// 孔位一面的检测结果消息
/// </summary>
public class InspectionResultMessage : MessageBase
{
    /// <summary>
    /// 检测结果消息
    /// </summary>
    /// <param name="result">该面的检测目标</param>
    public InspectionResultMessage(YoloResult<Detection> result)
    {
        Result = result;
    }

    /// <summary>
    /// 该面的检测目标
    /// </summary>
    public YoloResult<Detection> Result { get; }

    /// <summary>
    /// 工位id
    /// </summary>
    public int WorkstationId { get; set; }

    /// <summary>
    /// 托盘id
    /// </summary>
    public string TrayId { get; set; } = string.Empty;

    /// <summary>
    /// 孔位序号
    /// </summary>
    public int WorkpieceIndex { get; set; }

    /// <summary>
    /// 正反面
    /// </summary>
    public SurfaceType SurfaceType { get; set; }

    /// <summary>
    /// 推理所用的工件图像
    /// </summary>
    public byte[]? Image { get; set; }

    /// <summary>
    /// 图像宽
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// 图像高
    /// </summary>
    public int Height { get; set; }

    /// <summary>
    /// 像素格式
    /// </summary>
    public PixelType? PixelType { get; set; }

    /// <summary>
    /// 取图时间
    /// </summary>
    public TimeSpan TakePhoto { get; set; }

    /// <summary>
    /// 该面的孔位结果，结论与结果缓存同一规则
    /// </summary>
    public InspectionResult InspectionResult
    {
        get
        {
            var result = new InspectionResult(WorkstationId, TrayId, WorkpieceIndex);
            result.Append(SurfaceType, Result, TakePhoto);
            return result;
        }
    }
}
