/*
 * Keeps one TrayInspectionResult per workstation id and routes each surface result to the tray at
 * that workstation. When an incoming tray id differs from the stored one, the tray is replaced and
 * the previous tray's results leave the cache. IsAllCompleted checks every stored tray against a
 * required count of positions with both surfaces recorded.
 */
using System.Collections.Concurrent;
using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Common;

namespace Raynova.Baselib.Model.Inspect;

/// <summary>
/// 检测结果缓存：每个工位一个托盘
/// </summary>
public class InspectionResultCache
{
    /// <summary>
    /// 工位id到托盘结果
    /// </summary>
    private readonly ConcurrentDictionary<int, TrayInspectionResult> _trayResults = new();

    /// <summary>
    /// 托盘结果
    /// </summary>
    public IReadOnlyDictionary<int, TrayInspectionResult> TrayResults => _trayResults;

    /// <summary>
    /// 托盘数量
    /// </summary>
    public int TrayCount => _trayResults.Count;

    /// <summary>
    /// 清空后为每个工位放一个空托盘
    /// </summary>
    public void Reset(IEnumerable<int> workstationIds)
    {
        _trayResults.Clear();
        foreach (var workstationId in workstationIds)
        {
            // Placeholder trays carry an empty id. The first AppendResult with a real id replaces
            // them, while an append with an empty id reuses them.
            _trayResults[workstationId] = new TrayInspectionResult(workstationId, string.Empty);
        }
    }

    /// <summary>
    /// 清空
    /// </summary>
    public void Clear() => _trayResults.Clear();

    /// <summary>
    /// 工位上没有托盘
    /// </summary>
    public bool IsEmpty(int workstationId) => !_trayResults.ContainsKey(workstationId);

    /// <summary>
    /// 取工位的托盘结果，没有时返回 null
    /// </summary>
    public TrayInspectionResult? GetById(int workstationId)
    {
        return _trayResults.TryGetValue(workstationId, out var tray) ? tray : null;
    }

    /// <summary>
    /// 在工位的托盘上记录孔位一面的检测目标；托盘id不同时该工位换成此id的新托盘。返回该孔位结果
    /// </summary>
    public InspectionResult AppendResult(YoloResult<Detection> detections, int workstationId, string trayId,
        int workpieceIndex, SurfaceType surfaceType, TimeSpan takePhoto)
    {
        // The delegates only choose or construct a tray, and the append happens afterwards on the
        // returned tray. This matters because ConcurrentDictionary.AddOrUpdate may invoke the
        // delegates more than once under contention.
        var tray = _trayResults.AddOrUpdate(workstationId,
            id => new TrayInspectionResult(id, trayId),
            (id, current) => current.TrayId == trayId ? current : new TrayInspectionResult(id, trayId));
        return tray.Append(detections, workpieceIndex, surfaceType, takePhoto);
    }

    /// <summary>
    /// 每个托盘都有不少于 workpieceCount 个正反面都已记录的孔位
    /// </summary>
    public bool IsAllCompleted(int workpieceCount)
    {
        // All returns true for an empty cache, so after Clear, or Reset with no ids, this reports
        // complete.
        return _trayResults.Values.All(tray => tray.CompletedCount >= workpieceCount);
    }
}
