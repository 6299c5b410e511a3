/*
 * Runs two-stage inspection of one workpiece: RoiExtractorService cuts out the circular workpiece,
 * and the front or back defect model then runs on that square crop. Only the first ROI detection
 * decides whether the second stage runs; Circle or Unknown leads to defect detection, while Empty
 * returns the ROI result as it is. Failures are logged and turned into a single Unknown detection
 * covering the crop. Hashing and hex-dump helpers plus a front-model test entry are also provided.
 */
using System.Security.Cryptography;
using ObveTor.Core.Ai.Models;
using ObveTor.Core.manager;
using Compunet.YoloSharp.Data;
using Compunet.YoloSharp.Metadata;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Extensions.Ai;
using Raynova.Baselib.Logs;
using SixLabors.ImageSharp;

namespace ObveTor.Core.Ai.Service;

public class SingleDefectDetectionService
{
    private readonly int _defaultDiameter;
    private readonly RoiExtractorService _roiExtractorService;
    private readonly SingleDetectBackModel _singleDetectBackModel;
    private readonly SingleDetectFrontModel _singleDetectFrontModel;

    public SingleDefectDetectionService(
        RoiExtractorService roiExtractorService,
        DetectionResultManager detectionResultManager,
        SingleDetectFrontModel singleDetectFrontModel,
        SingleDetectBackModel singleDetectBackModel
    )
    {
        _roiExtractorService = roiExtractorService;
        // The default diameter is read once here, so later changes in the manager are not seen by
        // this service.
        _defaultDiameter = detectionResultManager.GetDiameter();
        _singleDetectFrontModel = singleDetectFrontModel;
        _singleDetectBackModel = singleDetectBackModel;
    }

    public YoloResult<Detection> Detect(
        int cameraId,
        int workpieceIndex,
        byte[] imageBytes,
        PixelType pixelType,
        int width,
        int height,
        SurfaceType surfaceType,
        out byte[] workpieceImage,
        out int targetSize
    )
    {
        var prefix = $"工位{cameraId}第{workpieceIndex}个工件的{surfaceType.Desc}";
        // Both out values are set before the try so the catch block can return with them assigned.
        targetSize = _defaultDiameter;
        workpieceImage = [];
        try
        {
            Logger.Debug($"开始：{prefix} targetSize:{targetSize}", "");

            // 使用 Circle 模型提取中心圆 ROI
            var roi = 0d;
            var detectedResult = _roiExtractorService.Extract(
                cameraId,
                workpieceIndex,
                imageBytes,
                pixelType,
                width,
                height,
                surfaceType,
                out targetSize,
                out workpieceImage,
                out roi
            );
            // An empty ROI result is treated as Unknown, which still leads to defect detection on
            // the default crop.
            var defectType =
                detectedResult.Count > 0 ? DefectType.OfYolo(detectedResult[0]) : DefectType.Unknown;
            if (defectType == DefectType.Circle || defectType == DefectType.Unknown)
            {
                if (surfaceType == SurfaceType.Front)
                {
                    // The crop is square, so targetSize serves as both width and height.
                    detectedResult = _singleDetectFrontModel.Detect(
                        workpieceImage,
                        pixelType,
                        targetSize,
                        targetSize,
                        false,
                        roi
                    );
                }
                else if (surfaceType == SurfaceType.Back)
                {
                    detectedResult = _singleDetectBackModel.Detect(
                        workpieceImage,
                        pixelType,
                        targetSize,
                        targetSize,
                        false,
                        roi
                    );
                }
            }
            else if (defectType == DefectType.Empty)
            {
                Logger.Debug($"检测到空位", prefix);
            }

            // If the surface is neither Front nor Back, the ROI result is returned even for a
            // Circle.
            return detectedResult;
        }
        catch (Exception e)
        {
            Logger.Error($"缺陷检测失败: {e.Message}", prefix);
            var result = new YoloResult<Detection>([
                new Detection
                {
                    // The fallback covers the full crop, using whatever targetSize held when the
                    // exception happened.
                    Bounds = new Rectangle(0, 0, targetSize, targetSize),
                    Name = new YoloName(-1, DefectType.Unknown.Code),
                    Confidence = 0f,
                },
            ])
            {
                ImageSize = new Size(targetSize, targetSize),
                Speed = new SpeedResult(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero),
            };
            Logger.Debug($"检测报错时结果：\n{result.ToSummaryString()}", prefix);
            return result;
        }
        finally
        {
            // Runs on both the normal and the error return, after the result has been built.
            Logger.Debug($"返回：{prefix}", "");
        }
    }

    public YoloResult<Detection> DetectTest(byte[] imageBytes, PixelType pixelType, int targetSize)
    {
        // Zero or negative sizes fall back to the default diameter, e.g. 0 becomes the configured
        // diameter.
        if (targetSize <= 0)
        {
            targetSize = _defaultDiameter;
        }

        try
        {
            // Always uses the front model with an roi of 0, whatever surface the image shows.
            return _singleDetectFrontModel.Detect(
                imageBytes,
                pixelType,
                targetSize,
                targetSize,
                false,
                0
            );
        }
        catch (Exception e)
        {
            Logger.Error($"缺陷检测失败: {e.Message}", nameof(DetectTest));
            return new YoloResult<Detection>([
                new Detection
                {
                    Bounds = new Rectangle(0, 0, targetSize, targetSize),
                    Name = new YoloName(-1, DefectType.Unknown.Code),
                    Confidence = 0f,
                },
            ])
            {
                ImageSize = new Size(targetSize, targetSize),
                Speed = new SpeedResult(TimeSpan.Zero, TimeSpan.Zero, TimeSpan.Zero),
            };
        }
    }

    public static void SaveRawImageToText(byte[] imageRawData, string saveTxtPath)
    {
        // Writes hyphen-separated uppercase hex pairs, e.g. bytes 0x0A, 0xFF become "0A-FF".
        var rawdata = BitConverter.ToString(imageRawData);
        File.WriteAllText(saveTxtPath, rawdata);
    }

    public static string GetSha256Hash(byte[] data)
    {
        // Null and empty input both return an empty string instead of a hash.
        if (data == null || data.Length == 0)
            return string.Empty;
        using var sha256 = SHA256.Create();
        var hashValue = sha256.ComputeHash(data);
        // Dashes are removed and the hex lowercased, giving 64 characters for the 32-byte digest.
        return BitConverter.ToString(hashValue).Replace("-", "").ToLower();
    }

    public void WarmupModel()
    {
        // Only the front model gets OnnxWarmUp in addition to WarmupModel.
        _singleDetectFrontModel.OnnxWarmUp();
        _singleDetectFrontModel.WarmupModel();
        _singleDetectBackModel.WarmupModel();
    }
}
