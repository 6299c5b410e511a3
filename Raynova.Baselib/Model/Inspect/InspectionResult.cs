/*
 * Collects YOLO detections for one workpiece position, keyed by surface, and derives one verdict
 * from every detection on every recorded surface. Append stores or replaces a surface and also
 * records it as the latest. ImageSize, TakePhoto and the ToYoloResult fallback read that latest
 * surface. StatusOf is static and ranks Ng over Unknown over Empty over Ok.
 */
using System.Collections.Concurrent;
using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Inspect;
using Raynova.Baselib.Enums.Tray;
using SixLabors.ImageSharp;

namespace Raynova.Baselib.Model.Inspect;

/// <summary>
/// 一个孔位的检测结果：正反面各自的检测目标，结论由两面的全部目标得出
/// </summary>
public class InspectionResult
{
    /// <summary>
    /// 各面的检测目标
    /// </summary>
    private readonly ConcurrentDictionary<SurfaceType, YoloResult<Detection>> _surfaces = new();

    /// <summary>
    /// 最近记录的一面
    /// </summary>
    private YoloResult<Detection>? _last;

    public InspectionResult(int workstationId, string trayId, int workpieceIndex)
    {
        WorkstationId = workstationId;
        TrayId = trayId;
        WorkpieceIndex = workpieceIndex;
    }

    /// <summary>
    /// 工位id
    /// </summary>
    public int WorkstationId { get; }

    /// <summary>
    /// 托盘id
    /// </summary>
    public string TrayId { get; }

    /// <summary>
    /// 孔位序号
    /// </summary>
    public int WorkpieceIndex { get; }

    /// <summary>
    /// 最近一面的取图时间
    /// </summary>
    public TimeSpan TakePhoto { get; private set; }

    /// <summary>
    /// 正反两面都已记录
    /// </summary>
    public bool IsCompleted => _surfaces.ContainsKey(SurfaceType.Front) && _surfaces.ContainsKey(SurfaceType.Back);

    /// <summary>
    /// 检测结论：任一目标为缺陷即 Ng，否则有未知即 Unknown，否则有空位即 Empty，否则 Ok
    /// </summary>
    public InspectStatus Status => StatusOf(_surfaces.Values.SelectMany(r => r));

    /// <summary>
    /// 最近记录一面的图像尺寸
    /// </summary>
    public Size ImageSize => _last?.ImageSize ?? Size.Empty;

    /// <summary>
    /// 记录一面的检测目标（同一面再次记录时覆盖）
    /// </summary>
    public void Append(SurfaceType surfaceType, YoloResult<Detection> detections, TimeSpan takePhoto)
    {
        // Recording the same surface again replaces its detections, so the verdict never mixes two
        // shots of one surface.
        _surfaces[surfaceType] = detections;
        // _last follows call order, not surface: after Front then Back, ImageSize and the fallback
        // use Back.
        _last = detections;
        TakePhoto = takePhoto;
    }

    /// <summary>
    /// 取该面的检测目标；该面尚未记录时取已记录的一面
    /// </summary>
    public YoloResult<Detection>? ToYoloResult(SurfaceType surfaceType)
    {
        // Returns null only before any Append. Otherwise, asking for an unrecorded surface returns
        // the latest recorded one, which belongs to the other surface.
        return _surfaces.TryGetValue(surfaceType, out var result) ? result : _last;
    }

    /// <summary>
    /// 由检测目标得出结论
    /// </summary>
    public static InspectStatus StatusOf(IEnumerable<Detection> detections)
    {
        // Starting at Ok means an empty detection list yields Ok.
        var status = InspectStatus.Ok;
        foreach (var detection in detections)
        {
            // A class that maps to no DefectType comes back null and counts as Unknown below.
            var type = DefectType.OfYolo(detection);
            if (type == DefectType.Empty)
            {
                // Empty only upgrades Ok, so an earlier Unknown is kept. Example: [Empty, Unknown,
                // Circle] goes Ok→Empty→Unknown, then Circle leaves Unknown.
                if (status == InspectStatus.Ok) status = InspectStatus.Empty;
            }
            else if (type == null || type == DefectType.Unknown)
            {
                if (status != InspectStatus.Ng) status = InspectStatus.Unknown;
            }
            else if (type != DefectType.Circle)
            {
                // Any type other than Empty, Unknown, null or Circle ends the scan at once with
                // Ng, without reading the remaining detections.
                return InspectStatus.Ng;
            }
        }

        return status;
    }
}
