/*
 * Turns a flat YOLO output tensor into defect detections in original-image pixels.
 * DecodeDetections reads each anchor's box and best class score, drops low scores, runs class-wise
 * NMS in letterbox space through NmsInLetterboxSpace and ComputeIoU, maps only kept boxes back and
 * clamps them, then applies distance and size rules. Process also passes the result through the
 * DetectionFilter's tiny-detection removal for Dot; ProcessEx returns the decoded list as is. All
 * settings are fixed in the constructor, so one instance serves repeated calls.
 */
using Compunet.YoloSharp.Data;
using Compunet.YoloSharp.Metadata;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Extensions.Images;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Inspect;
using Raynova.Baselib.Utils.Inspection;
using SixLabors.ImageSharp;

namespace ObveTor.Core.Ai.Postprocess;


public class YoloPostprecessor : IYoloPostprecessor
{
    private readonly float _confidence;
    private readonly DetectionFilter _detectionFilter;
    /// <summary>
    /// Output tensor shape: index 1 is read as features per anchor and index 2 as the anchor count,
    /// so at least three entries are needed.
    /// </summary>
    private readonly int[] _dimensions;
    private readonly float _ioU;
    private readonly AiModelType _modelType;
    /// <summary>
    /// True when the tensor is feature-major and must be reordered so each anchor's features sit
    /// together.
    /// </summary>
    private readonly bool _needTranspose;

    public YoloPostprecessor(float confidence, float ioU, int[] outputDimensions, bool needTranspose,
        AiModelType modelType, DetectionFilter detectionFilter)
    {
        _detectionFilter = detectionFilter;
        _confidence = confidence;
        _ioU = ioU;
        _dimensions = outputDimensions;
        _needTranspose = needTranspose;
        _modelType = modelType;
    }

    public List<Detection> Process(float[] output, LetterboxInfo letterbox, double filterDiameter)
    {
        // Dot detections then go through ClearTinyDetect; ProcessEx skips that step.
        var detections = DecodeDetections(output, letterbox, filterDiameter);
        return _detectionFilter.ClearTinyDetect(detections, new HashSet<DefectType> { DefectType.Dot });
    }

    public List<Detection> ProcessEx(float[] output, LetterboxInfo letterbox, double filterDiameter)
    {
        // Null output is logged and gives an empty list instead of an exception.
        if (output == null)
        {
            Logger.Error("YOLO 输出为空");
            return [];
        }

        return DecodeDetections(output, letterbox, filterDiameter);
    }

    /// <summary>
    ///     直接在 Letterbox 坐标系中做 NMS，避免 TransformBack 逐框处理
    ///     坐标转换顺序：原图 -> Letterbox -> NMS -> TransformBack（仅输出的框做反变换）
    ///     兼容 7/6/5 维输出格式
    /// </summary>
    private List<Detection> DecodeDetections(float[] output, LetterboxInfo letterbox, double filterDiameter)
    {
        if (output == null)
        {
            Logger.Error("YOLO 输出为空（output == null），推理阶段可能失败");
            return [];
        }

        var numFeatures = _dimensions[1]; // 7, 6, or 5
        var numAnchors = _dimensions[2];
        // Any other feature count is logged and thrown, unlike a too-short output below, which
        // only returns an empty list.
        if (numFeatures != 7 && numFeatures != 5 && numFeatures != 6)
        {
            Logger.Error($"警告：意外的特征数，期望5/6/7，实际 {numFeatures}");
            throw new Exception($"警告：意外的特征数，期望5/6/7，实际{numFeatures}");
        }
        var totalElements = numFeatures * numAnchors;

        // Example: 7 features and 8400 anchors need at least 58800 values; any extra trailing
        // values are ignored.
        if (output.Length < totalElements)
        {
            Logger.Error($"输出太短: {output.Length} < {totalElements}");
            return [];
        }

        // After this, anchor i's features start at i * numFeatures, which the loop below relies
        // on.
        if (_needTranspose) output = YoloUtils.TransposeToAnchorMajor(output, numFeatures, numAnchors);

        var rawCandidates = new List<RawDetection>();

        for (var i = 0; i < numAnchors; i++)
        {
            var baseIdx = i * numFeatures;
            var xCenter = output[baseIdx];
            var yCenter = output[baseIdx + 1];
            var width = output[baseIdx + 2];
            var height = output[baseIdx + 3];

            // Starting from zero means an anchor whose class scores are all zero or negative
            // reports class 0 with score 0.
            var bestScore = 0f;
            var bestClassId = 0;

            switch (numFeatures)
            {
                // ===== 7 = cx,cy,w,h,s0,s1,s2，三路取最大分数 =====
                case 7:
                {
                    // Strict comparison keeps the lowest class index on a tie, e.g. scores 0.6,
                    // 0.6, 0.2 give class 0.
                    for (var k = 0; k < 3; k++)
                    {
                        var score = output[baseIdx + 4 + k];
                        if (score > bestScore)
                        {
                            bestScore = score;
                            bestClassId = k;
                        }
                    }
                    break;

                }
                // ===== YOLOv11 ONNX 格式：6 = cx,cy,w,h,cls0,cls1 =====
                case 6:
                {
                    // Same tie rule as the seven-feature case, over two class scores.
                    for (var k = 0; k < 2; k++)
                    {
                        var score = output[baseIdx + 4 + k];
                        if (!(score <= bestScore))
                        {
                            bestScore = score;
                            bestClassId = k;
                        }
                    }
                    break;

                }
                // ===== YOLOv11 ONNX 格式：5 = cx,cy,w,h,conf =====
                case 5:
                {
                    // Single-class output: the one value is the confidence and the class is always
                    // 0.
                    bestScore = output[baseIdx + 4];
                    bestClassId = 0;
                    break;
                }
            }

            // A score exactly equal to the threshold is kept.
            if (bestScore < _confidence) continue;
            // Corner form (X1, Y1, X2, Y2) lets IoU work directly on box edges.
            var (x, y, w, h) = RectangleExtensions.CenterToTopLeft((xCenter, yCenter, width, height));
            rawCandidates.Add(new RawDetection(x, y, x + w, y + h, bestScore, bestClassId));
        }

        // Suppression runs before TransformBack, so only surviving boxes are mapped to original
        // pixels.
        var filtered = NmsInLetterboxSpace(rawCandidates, _ioU);

        var results = new List<Detection>();
        foreach (var raw in filtered)
        {
            // 只对 NMS 后保留的框做 TransformBack
            var transformed = letterbox.TransformBack(raw.X1, raw.Y1, raw.X2, raw.Y2);
            // Negative origins are moved to 0 and width and height are capped so the right and
            // bottom edges stay within the original image size.
            var clampedX = Math.Max(0, transformed.X);
            var clampedY = Math.Max(0, transformed.Y);
            var clampedW = Math.Min(letterbox.OriginalWidth - clampedX, transformed.Width);
            var clampedH = Math.Min(letterbox.OriginalHeight - clampedY, transformed.Height);
            results.Add(new Detection
            {
                Name = new YoloName(raw.ClassId, DefectType.OfClassId(_modelType, raw.ClassId).Code),
                Confidence = raw.Confidence,
                Bounds = new Rectangle(clampedX, clampedY, clampedW, clampedH)
            });
        }

        var centerX = letterbox.OriginalWidth / 2.0; // 直接使用原图的值，确保和熔接中心一致
        var centerY = letterbox.OriginalHeight / 2.0;
        // A filter diameter under 10 counts as unset and 520 pixels is used instead.
        var usedDiameter = filterDiameter < 10 ? 520 : filterDiameter;
        // Squared distances are compared to avoid a square root: with the default on a 1000x1000
        // image, a box centred at (1100, 500) has distSq 360000 > 270400 and is dropped.
        var maxDist = usedDiameter * usedDiameter;
        var outliers = new List<Detection>();
        if (results.Count > 0)
            foreach (var item in results)
            {
                var objX = item.Bounds.X + item.Bounds.Width / 2.0;
                var objY = item.Bounds.Y + item.Bounds.Height / 2.0;
                var dx = objX - centerX;
                var dy = objY - centerY;
                var distSq = dx * dx + dy * dy;
                if (distSq > maxDist)
                {
                    Logger.Error($"点缺陷超出中心半径{usedDiameter}px，距离平方:{distSq:F2} 框坐标:{item.Bounds}");
                    outliers.Add(item);
                }
            }

        // Outliers are collected first and removed afterwards because the list cannot change while
        // it is enumerated.
        foreach (var item in outliers) results.Remove(item);
        // Class 0 boxes whose longer side is strictly between 8 and 11 pixels are removed only
        // when there are one to three of them; four or more are all kept.
        var pointDetects = results.FindAll(u => u.Name.Id == 0 &&
                                                 (Math.Max(u.Bounds.Width, u.Bounds.Height) > 8) &&
                                                 (Math.Max(u.Bounds.Width, u.Bounds.Height) < 11));
        if (pointDetects.Count > 0 && pointDetects.Count <= 3)
        {
            foreach (var detect in pointDetects)
            {
                Logger.Debug(
                    $"Point x:{detect.Bounds.X} y:{detect.Bounds.Y} width:{detect.Bounds.Width} height:{detect.Bounds.Height}");
            }

            Logger.Debug("Width点直径0.03~0.045mm 小于3次 OK");
            results.RemoveAll(u =>
                u.Name.Id == 0 && Math.Max(u.Bounds.Width, u.Bounds.Height) > 8 &&
                Math.Max(u.Bounds.Width, u.Bounds.Height) < 11);
        }

        // Class 1 boxes with squared diagonal below 30625, that is a diagonal under 175 pixels,
        // are always removed whatever their count.
        var lineDetects = results.FindAll(u =>
            u.Name.Id == 1 && (u.Bounds.Width * u.Bounds.Width + u.Bounds.Height * u.Bounds.Height) < 30625);
        if (lineDetects.Count > 0)
        {
            Logger.Debug("线长度0.40mm OK");
            results.RemoveAll(u =>
                u.Name.Id == 1 && (u.Bounds.Width * u.Bounds.Width + u.Bounds.Height * u.Bounds.Height) < 30625);
        }

        return results;
    }

    /// <summary>
    ///     类感知 NMS，工作在 Letterbox 坐标系（resize 前）。
    /// </summary>
    private static List<RawDetection> NmsInLetterboxSpace(List<RawDetection> boxes, float iouThresh,
        int maxPerClass = 0)
    {
        // Empty input returns at once without building class groups.
        if (boxes.Count == 0) return [];

        // 按 ClassId 分组，每组 Confidence 降序
        var result = new List<RawDetection>(boxes.Count / 4);
        var byClass = new Dictionary<int, List<RawDetection>>();
        foreach (var b in boxes)
        {
            if (!byClass.TryGetValue(b.ClassId, out var list))
            {
                list = new List<RawDetection>();
                byClass[b.ClassId] = list;
            }
            list.Add(b);
        }

        foreach (var kvp in byClass)
        {
            var classBoxes = kvp.Value;
            classBoxes.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));

            var n = classBoxes.Count;
            var suppressed = new bool[n];
            var kept = 0;

            for (var i = 0; i < n; i++)
            {
                if (suppressed[i]) continue;
                // A maxPerClass of 0, the value DecodeDetections uses, means no per-class cap.
                if (maxPerClass > 0 && kept >= maxPerClass) break;

                // 用 struct 拷贝当基准（24B，保证 i 指向的元素在 j 循环里不可变）
                var bi = classBoxes[i];
                result.Add(bi);
                kept++;

                for (var j = i + 1; j < n; j++)
                {
                    if (suppressed[j]) continue;
                    var bj = classBoxes[j];
                    // Only overlaps strictly above the threshold suppress, and a suppressed box
                    // never acts as a reference for later boxes.
                    if (ComputeIoU(in bi, in bj) > iouThresh)
                        suppressed[j] = true;
                }
            }
        }

        return result;
    }

    /// <summary>
    ///     列差值求交-优化版本
    /// </summary>
    private static float ComputeIoU(in RawDetection a, in RawDetection b)
    {
        // Example: (0,0,10,10) and (5,0,15,10) overlap 5 x 10 = 50 with union 150, giving about
        // 0.33.
        var x1 = Math.Max(a.X1, b.X1);
        var y1 = Math.Max(a.Y1, b.Y1);
        var x2 = Math.Min(a.X2, b.X2);
        var y2 = Math.Min(a.Y2, b.Y2);
        var inter = Math.Max(0f, x2 - x1) * Math.Max(0f, y2 - y1);
        var areaA = (a.X2 - a.X1) * (a.Y2 - a.Y1);
        var areaB = (b.X2 - b.X1) * (b.Y2 - b.Y1);
        // The tiny epsilon keeps zero-area pairs from dividing by zero; such pairs score 0.
        var union = areaA + areaB - inter + 1e-6f;
        return inter / union;
    }

    /// <summary>
    ///     内部 NMS 候选，完全在 Letterbox 坐标系
    /// </summary>
    private readonly record struct RawDetection(float X1, float Y1, float X2, float Y2, float Confidence, int ClassId);
}
