/*
 * Finds the circular workpiece in a camera image and crops it to a square for later defect
 * detection. A bounds cache keyed by workpiece index is checked first; on a miss the front or back
 * circle model runs, and CircleCutProcessor chooses the circle and produces the crop. When no
 * circle is found, or anything throws, a circle of the manager's default diameter is cut from the
 * image centre. Bounds are cached only from front-surface detections, but the cache is read for
 * both surfaces. The returned detection's name and confidence tell callers which path produced the
 * crop.
 */
using ObveTor.Core.Ai.Models;
using ObveTor.Core.Ai.ModelProcess;
using ObveTor.Core.manager;
using Compunet.YoloSharp.Data;
using Compunet.YoloSharp.Metadata;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Utils.Images;
using SixLabors.ImageSharp;

namespace ObveTor.Core.Ai.Service;

public class RoiExtractorService
{
    private readonly CircleCutBackModel _circleCutBackModel;
    private readonly CircleCutFrontModel _circleCutFrontModel;
    private readonly CircleCutProcessor _circleCutProcessor;
    private readonly DetectionResultManager _detectionResultManager;

    public RoiExtractorService(
        CircleCutProcessor circleCutProcessor,
        DetectionResultManager detectionResultManager,
        CircleCutFrontModel circleCutFrontModel,
        CircleCutBackModel circleCutBackModel
    )
    {
        _circleCutProcessor = circleCutProcessor;
        _detectionResultManager = detectionResultManager;
        _circleCutFrontModel = circleCutFrontModel;
        _circleCutBackModel = circleCutBackModel;
    }

    public YoloResult<Detection> Extract(
        int cameraId,
        int workpieceIndex,
        byte[] imageBytes,
        PixelType pixelType,
        int width,
        int height,
        SurfaceType surfaceType,
        out int targetSize,
        out byte[] croppedImage,
        out double roiValue
    )
    {
        // The diameter is read from the manager on every call, so a changed setting applies to the
        // next image.
        var prefix = $"工位{cameraId}第{workpieceIndex}个工件的{surfaceType.Desc}";
        var defaultDiameter = _detectionResultManager.GetDiameter();
        // 默认裁剪区域是以图像中心为圆心，defaultDiameter 像素为直径的圆
        var defaultCrop = new Rectangle(
            (width - defaultDiameter) / 2,
            (height - defaultDiameter) / 2,
            defaultDiameter,
            defaultDiameter
        );
        // Set before the try so the out value is assigned even if GetROI throws.
        roiValue = 0;
        try
        {
            roiValue = _detectionResultManager.GetROI();
            // A cache hit skips inference completely; the returned detection gets confidence 1 and
            // a default Speed.
            var cachedBounds = _detectionResultManager.GetSlotBounds(workpieceIndex);
            if (cachedBounds != null)
            {
                Logger.Debug(
                    $"取到缓存的中心点位置 ({cachedBounds.Value.X}, {cachedBounds.Value.Y})",
                    prefix
                );
                // The cached width is used as the crop diameter, so cached bounds are expected to
                // be square.
                targetSize = cachedBounds.Value.Width;
                croppedImage = ImageCutUtils.CropCircle(
                    imageBytes,
                    pixelType,
                    width,
                    height,
                    Rectangle.Center(cachedBounds.Value),
                    targetSize
                );
                return new YoloResult<Detection>([
                    new Detection
                    {
                        Bounds = cachedBounds.Value,
                        Name = new YoloName(-1, DefectType.Circle.Code),
                        Confidence = 1f,
                    },
                ])
                {
                    ImageSize = new Size(targetSize, targetSize),
                    Speed = default,
                };
            }

            // 先推理
            YoloResult<Detection> detectResult;
            // Any surface other than Front goes to the back model.
            if (surfaceType == SurfaceType.Front)
            {
                detectResult = _circleCutFrontModel.Detect(
                    imageBytes,
                    pixelType,
                    width,
                    height,
                    true,
                    roiValue
                );
            }
            else
            {
                detectResult = _circleCutBackModel.Detect(
                    imageBytes,
                    pixelType,
                    width,
                    height,
                    true,
                    roiValue
                );
            }

            if (detectResult.Count >= 0)
            {
                Logger.Debug($"检测到 {detectResult.Count} 个圆或空位", prefix);
            }

            // 取圆
            var result = _circleCutProcessor.Process(
                imageBytes,
                pixelType,
                width,
                height,
                detectResult,
                out targetSize,
                out croppedImage
            );
            // A null result means no usable circle; the centre default crop is returned with
            // confidence 0 and the detection model's timing.
            if (result == null)
            {
                targetSize = defaultDiameter;
                croppedImage = ImageCutUtils.CropCircle(
                    imageBytes,
                    pixelType,
                    width,
                    height,
                    Rectangle.Center(defaultCrop),
                    targetSize
                );
                Logger.Warning($"未能找到中心圆，在图像中心区裁剪默认大小[{targetSize}]的圆", prefix);
                return new YoloResult<Detection>([
                    new Detection
                    {
                        Bounds = defaultCrop,
                        Name = new YoloName(-1, DefectType.Circle.Code),
                        Confidence = 0f,
                    },
                ])
                {
                    ImageSize = new Size(targetSize, targetSize),
                    Speed = detectResult.Speed,
                };
            }

            if (result.Count > 0)
            {
                Detection? circleDetection = null;
                // Only the first detection whose name maps to Circle is used; other detections are
                // left out of the returned result.
                foreach (var item in result)
                {
                    if (DefectType.OfCode<DefectType>(item.Name.Name) == DefectType.Circle)
                    {
                        circleDetection = item;
                        break;
                    }
                }

                if (circleDetection != null)
                {
                    var detBounds = circleDetection.Bounds;
                    targetSize = detBounds.Width;
                    // The crop is redone from the detection's centre and width, replacing the
                    // image the processor produced.
                    croppedImage = ImageCutUtils.CropCircle(
                        imageBytes,
                        pixelType,
                        width,
                        height,
                        Rectangle.Center(detBounds),
                        targetSize
                    );

                    if (surfaceType == SurfaceType.Front)
                    {
                        // Only front-surface bounds are cached, so a later back image with this
                        // index reuses the front position.
                        _detectionResultManager.AddSlotBounds(workpieceIndex, detBounds);
                    }

                    return new YoloResult<Detection>([circleDetection])
                    {
                        ImageSize = new Size(targetSize, targetSize),
                        Speed = detectResult.Speed,
                    };
                }
            }

            // Reached when the processor returned detections but none is a Circle; the processor's
            // result and out values are returned as they are.
            return result;
        }
        catch (Exception e)
        {
            Logger.Error($"提取中心圆失败: [{e.GetType().Name}] {e.Message}", prefix);
            targetSize = defaultDiameter;
            // If this crop throws too, the exception leaves Extract, because the catch block has
            // no handler of its own.
            croppedImage = ImageCutUtils.CropCircle(
                imageBytes,
                pixelType,
                width,
                height,
                Rectangle.Center(defaultCrop),
                targetSize
            );
            return new YoloResult<Detection>([
                new Detection
                {
                    Bounds = defaultCrop,
                    Name = new YoloName(-1, DefectType.Unknown.Code),
                    Confidence = 0f,
                },
            ])
            {
                // Unlike the other paths, ImageSize is the full source size, not the crop size.
                ImageSize = new Size(width, height),
                Speed = default,
            };
        }
    }

    /// <summary>
    /// Warms up both circle models, front first and then back.
    /// </summary>
    public void WarmupModel()
    {
        _circleCutFrontModel.WarmupModel();
        _circleCutBackModel.WarmupModel();
    }
}
