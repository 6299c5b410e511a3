/*
 * Turns each grabbed inspection photo into an InspectionResultMessage for one workpiece position
 * of a tray. A position already recorded as empty reuses its stored result. Otherwise a detection
 * task is queued on DetectionManager, whose handler (registered in the constructor) runs
 * single-defect detection and writes the cropped workpiece image and its size back onto the task.
 * Inspect catches any exception and then sends an Unknown result so the position still reports.
 * InspectWithoutFallback runs the same flow but lets exceptions reach its caller.
 */
using ObveTor.Core.Ai.Manager;
using ObveTor.Core.Ai.Models;
using ObveTor.Core.Ai.Service;
using ObveTor.Core.manager;
using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Tray;
using Raynova.Baselib.Extensions.Ai;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Messaging.Core;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Model.Inspect;


namespace ObveTor.Core.Message.Service.Ai;

/// <summary>
/// 检测消息服务
/// </summary>
public class InspectionPhotoService : IMessageService
{
    private readonly SingleDefectDetectionService _singleDefectDetectionService;
    private readonly DetectionResultManager _detectionResultManager;
    private readonly DetectionManager _manager;
    private readonly object _lockObj = new();

    /// <summary>
    /// 检测消息服务
    /// </summary>
    /// <param name="singleDefectDetectionService"></param>
    /// <param name="detectionResultManager"></param>
    /// <param name="manager"></param>
    public InspectionPhotoService(
        SingleDefectDetectionService singleDefectDetectionService,
        DetectionResultManager detectionResultManager, DetectionManager manager)
    {
        _singleDefectDetectionService = singleDefectDetectionService;
        _detectionResultManager = detectionResultManager;
        _manager = manager;
        // 注册检测处理：推理并回填工件图像与目标尺寸
        _manager.SetDetectHandler(task =>
        {
            // Detection runs synchronously inside the handler. The two out values are copied onto
            // the task so that the caller of EnqueueAndWait can read them after its await.
            // Task.FromResult wraps the result because the handler must return a task.
            var result = _singleDefectDetectionService.Detect(task.CameraId, task.WorkpieceIndex, task.ImageBytes,
                task.PixelType, task.Width, task.Height, task.SurfaceType, out var workpieceImage, out var targetSize);
            task.WorkpieceImage = workpieceImage;
            task.TargetSize = targetSize;
            return Task.FromResult(result);
        });
    }

    /// <summary>
    /// 入口方法，兜底所有异常：不抛出，防止消息总线把异常当"处理失败"
    /// </summary>
    public async Task Inspect(InspectionTakePhotoGrabbedMessage message)
    {
        var image = message.Image;
        // This label is used in every log line and in the exception text.
        var detectObject = $"工位{message.CameraId}的第{message.WorkpieceIndex}个孔位";
        try
        {
            // Looks up the stored result for this camera, tray and position. Null means nothing is
            // recorded, which leads to the detection branch.
            var inspectionResult = _detectionResultManager.Get(message.CameraId, message.TrayId, message.WorkpieceIndex);

            // 该孔位响应未检测到模板或未检测到该工件（空位）：当前面为空位时复用该面已检测空位状态，
            // 跳过当前面推理；当前面非空位时直接送该面去推理
            YoloResult<Detection> yoloResult;
            byte[]? inferImage;
            int targetSize;
            // Only an Empty status takes the shortcut. Any other status, like a null lookup, sends
            // the image to detection.
            if (inspectionResult != null && inspectionResult.Status == InspectStatus.Empty)
            {
                // The stored result is converted as the Back surface whichever face this message
                // is for. Its image width becomes the square side reported as both Width and
                // Height.
                yoloResult = inspectionResult.ToYoloResult(SurfaceType.Back);
                targetSize = inspectionResult.ImageSize.Width;
                //空位不做推理不裁图，给空白兜底图保证前端不显示空白
                inferImage = new byte[inspectionResult.ImageSize.Width * inspectionResult.ImageSize.Height];
                // Names the opposite face for the log: a Front message logs Back as the empty
                // face, and a Back message logs Front.
                var emptiedFace = message.SurfaceType == SurfaceType.Front ? SurfaceType.Back : SurfaceType.Front;
                Logger.Debug($"{emptiedFace.Desc} 为空位，跳过推理，无对应面推理图像", detectObject);
            }
            else
            {
                var detectTask = new DetectTaskModel
                {
                    CameraId = message.CameraId,
                    WorkpieceIndex = message.WorkpieceIndex,
                    ImageBytes = image,
                    PixelType = message.PixelType,
                    Width = message.Width,
                    Height = message.Height,
                    SurfaceType=message.SurfaceType
                };
                // Waits until the queued task has been processed. WorkpieceImage and TargetSize
                // are read only after this await, since the detect handler sets them.
                yoloResult = await _manager.EnqueueAndWait(detectTask);
                inferImage = detectTask.WorkpieceImage;
                targetSize = detectTask.TargetSize;
                // A single detection classed as Empty marks the face as empty. This is only
                // logged, and the result is sent on like any other.
                if(yoloResult.Count==1 && DefectType.OfYolo(yoloResult[0])==DefectType.Empty)
                {
                    Logger.Debug($"{message.SurfaceType.Desc} 检测为空位", detectObject);
                }

            }

            // A missing crop is turned into an exception so that the catch below sends the Unknown
            // fallback instead.
            if (inferImage == null)
                throw new InvalidOperationException($"{detectObject} 推理返回图像为空");

            // Width and Height both take targetSize, so the image sent is treated as a square of
            // that side.
            var inspectionResultMessage = new InspectionResultMessage(yoloResult)
            {
                WorkstationId = message.CameraId,
                TrayId = message.TrayId,
                WorkpieceIndex = message.WorkpieceIndex,
                SurfaceType = message.SurfaceType,
                Image = inferImage,
                Width = targetSize,
                Height = targetSize,
                PixelType = message.PixelType,
                TakePhoto = message.TakePhotoTime
            };
            MessageDispatcher.Current.Send(inspectionResultMessage);
        }
        catch (Exception e)
        {
            Logger.Error(e, $"孔位检测异常 {detectObject}，补发Unknown结果兜底");
            // 必须补发InspectionResultMessage：WorkStationManager在收到
            // TakePhotoEndMessage后等各孔位结果到齐才报OK/NG，
            // 该孔位若卡死不补发则该工位永远不结束
            try
            {
                //解决找不到异常与空位收尾信息
                var diameter=_detectionResultManager.GetDiameter();
                // The fallback is one detection covering the whole diameter-sized square, with
                // class id -1, the Unknown defect code and zero confidence; its timings are zero
                // because no inference ran.
                var unknownDetection = new Compunet.YoloSharp.Data.Detection
                {
                    Bounds = new SixLabors.ImageSharp.Rectangle(0, 0, diameter, diameter),
                    Name = new Compunet.YoloSharp.Metadata.YoloName(-1, DefectType.Unknown.Code),
                    Confidence = 0f
                };
                var unknownYolo = new YoloResult<Detection>([unknownDetection])
                {
                    ImageSize = new SixLabors.ImageSharp.Size(diameter, diameter),
                    Speed = new Compunet.YoloSharp.Data.SpeedResult(
                        TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero)
                };
                // Uses the same addressing fields as a normal result, with a zero-filled
                // diameter-by-diameter image; for example, a diameter of 300 gives 90,000 bytes.
                var fallback = new InspectionResultMessage(unknownYolo)
                {
                    WorkstationId = message.CameraId,
                    TrayId = message.TrayId,
                    WorkpieceIndex = message.WorkpieceIndex,
                    SurfaceType = message.SurfaceType,
                    Image = new byte[diameter * diameter],
                    Width = diameter,
                    Height = diameter,
                    PixelType = message.PixelType,
                    TakePhoto = message.TakePhotoTime
                };
                MessageDispatcher.Current.Send(fallback);
            }
            catch (Exception ex)
            {
                // A failure while sending the fallback is only logged, so Inspect still returns
                // without throwing.
                Logger.Error(ex, $"孔位检测异常兜底发送失败 {detectObject}");
            }
        }
    }

    /// <summary>
    /// 检测方法，不兜底异常
    /// </summary>
    public async Task InspectWithoutFallback(InspectionTakePhotoGrabbedMessage message)
    {
        var image = message.Image;
        var detectObject = $"工位{message.CameraId}的第{message.WorkpieceIndex}个孔位";
        // Same lookup and branching as Inspect, but nothing here catches exceptions. A detection
        // or dispatch failure therefore propagates to the caller, and no fallback result is sent.
        var inspectionResult = _detectionResultManager.Get(message.CameraId, message.TrayId, message.WorkpieceIndex);

        YoloResult<Detection> yoloResult;
        byte[]? inferImage;
        int targetSize;
        if (inspectionResult != null && inspectionResult.Status == InspectStatus.Empty)
        {
            yoloResult = inspectionResult.ToYoloResult(SurfaceType.Back);
            targetSize = inspectionResult.ImageSize.Width;
            inferImage = new byte[inspectionResult.ImageSize.Width * inspectionResult.ImageSize.Height];
            var emptiedFace = message.SurfaceType == SurfaceType.Front ? SurfaceType.Back : SurfaceType.Front;
            Logger.Debug($"{emptiedFace.Desc} 为空位", detectObject);
        }
        else
        {
            var detectTask = new DetectTaskModel
            {
                CameraId = message.CameraId,
                WorkpieceIndex = message.WorkpieceIndex,
                ImageBytes = image,
                PixelType = message.PixelType,
                Width = message.Width,
                Height = message.Height,
                SurfaceType = message.SurfaceType
            };
            // As in Inspect, the crop and size are read from the task only after the await.
            yoloResult = await _manager.EnqueueAndWait(detectTask);
            inferImage = detectTask.WorkpieceImage;
            targetSize = detectTask.TargetSize;
            if (yoloResult.Count == 1 && DefectType.OfYolo(yoloResult[0]) == DefectType.Empty)
            {
                Logger.Debug($"{message.SurfaceType.Desc} 检测为空位", detectObject);
            }
        }

        var inspectionResultMessage = new InspectionResultMessage(yoloResult)
        {
            WorkstationId = message.CameraId,
            TrayId = message.TrayId,
            WorkpieceIndex = message.WorkpieceIndex,
            SurfaceType = message.SurfaceType,
            Image = inferImage,
            Width = targetSize,
            Height = targetSize,
            PixelType = message.PixelType,
            TakePhoto = message.TakePhotoTime
        };
        MessageDispatcher.Current.Send(inspectionResultMessage);
    }

}
