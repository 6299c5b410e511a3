/*
 * Holds the per-slot inspection results for one tray at one workstation, keyed by slot index in a
 * concurrent dictionary so that both faces of a slot end up in one InspectionResult. Append
 * creates the slot entry on first use, stamped with this tray's workstation and tray id, then adds
 * the surface's detections to it. Count and CompletedCount are recomputed from the dictionary on
 * every read.
 */
using System.Collections.Concurrent;
using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Common;

namespace Raynova.Baselib.Model.Inspect;

/// <summary>
/// 一个工位上一个托盘的检测结果，按孔位序号记录
/// </summary>
public class TrayInspectionResult
{
    /// <summary>
    /// 孔位序号到孔位结果
    /// </summary>
    private readonly ConcurrentDictionary<int, InspectionResult> _results = new();

    public TrayInspectionResult(int workstationId, string trayId)
    {
        WorkstationId = workstationId;
        TrayId = trayId;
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
    /// 已有结果的孔位数量
    /// </summary>
    public int Count => _results.Count;

    /// <summary>
    /// 正反面都已记录的孔位数量
    /// </summary>
    public int CompletedCount => _results.Values.Count(r => r.IsCompleted);

    /// <summary>
    /// 取孔位结果，没有时返回 null
    /// </summary>
    public InspectionResult? GetResult(int index)
    {
        return _results.TryGetValue(index, out var result) ? result : null;
    }

    /// <summary>
    /// 记录孔位一面的检测目标，返回该孔位结果
    /// </summary>
    public InspectionResult Append(YoloResult<Detection> detections, int workpieceIndex, SurfaceType surfaceType,
        TimeSpan takePhoto)
    {
        // GetOrAdd keeps only one InspectionResult per index even if two threads race on the same
        // new slot. The factory may run more than once, but only the stored instance is returned
        // and appended to.
        var result = _results.GetOrAdd(workpieceIndex, index => new InspectionResult(WorkstationId, TrayId, index));
        result.Append(surfaceType, detections, takePhoto);
        return result;
    }
}
