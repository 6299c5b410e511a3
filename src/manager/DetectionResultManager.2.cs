using System.Collections.Concurrent;

using Compunet.YoloSharp.Data;

using Raynova.Baselib.Config.Ai;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.System;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Messaging.Core.Broadcast;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Model.Inspect;
using Raynova.Baselib.Utils.Optics;

namespace ObveTor.Core.Manager;

/// <summary>
/// 检测结果管理类
/// </summary>
public class DetectionResultManager
{
    private readonly TelecentricLensCalibrator _calibrator;
    private readonly double _defaultDiameter;
    private readonly RecipeManage _recipeManage;
    /// <summary>
    /// Once every tray is complete this stays set, so IsAllCompleted keeps returning true until
    /// StartDetection clears it.
    /// </summary>
    private volatile bool _allCompletedLatched;

    private readonly InspectionResultCache _resultCache = new();
    /// <summary>
    /// The dictionary is used both as the global lock and as the map of per-workstation locks.
    /// AppendResult takes only the per-workstation lock, not the global one.
    /// </summary>
    private readonly ConcurrentDictionary<int, object> _workstationLocks = [];
    private volatile SystemState _inspectState = SystemState.Idle;
    private string _lastRecipeId = string.Empty;

    public ConcurrentDictionary<int, SixLabors.ImageSharp.Rectangle> SlotCenters { get; set; } = [];

    public DetectionResultManager(
        AiSettings aiSettings,
        RecipeManage recipeManage,
        TelecentricLensCalibrator calibrator
    )
    {
        _defaultDiameter = aiSettings.Detect.Diameter;
        _recipeManage = recipeManage;
        _calibrator = calibrator;
    }

    /// <summary>
    /// 工件处理数 （托盘的大小）
    /// </summary>
    private int WorkpieceCount => _recipeManage.Current?.TrayTemplate?.ValidSlotCount ?? 0;

    /// <summary>
    /// 工位对应的检测结果
    /// </summary>
    public IReadOnlyDictionary<int, TrayInspectionResult> TrayResults
    {
        get
        {
            // Returns the cache's own collection, so readers outside the lock can see it change.
            lock (_workstationLocks)
            {
                return _resultCache.TrayResults;
            }
        }
    }

    /// <summary>
    /// 托盘的数量
    /// </summary>
    public int TrayCount
    {
        get
        {
            lock (_workstationLocks)
            {
                return _resultCache.TrayCount;
            }
        }
    }

    #region 公开方法

    /// <summary>
    /// 开始检测
    /// </summary>
    /// <param name="workstationIds">工位 ID 列表</param>
    public void StartDetection(List<int> workstationIds)
    {
        lock (_workstationLocks)
        {
            _allCompletedLatched = false;
            _resultCache.Reset(workstationIds);
            // Slot bounds are kept across runs and cleared only when the active recipe's ID
            // changes; with no current recipe they stay as they are.
            if (_recipeManage.Current != null && _recipeManage.Current.Id != _lastRecipeId)
            {
                SlotCenters.Clear();
                _lastRecipeId = _recipeManage.Current.Id;
            }
        }

        // The state is set only after the cache is reset, so a result that arrives early is
        // rejected instead of landing in the old cache.
        _inspectState = SystemState.Running;
        Logger.Information("检测开始，状态已设置为正在检测");
    }

    /// <summary>
    /// 停止检测
    /// </summary>
    public void StopDetection(SystemOperation operation)
    {
        lock (_workstationLocks)
        {
            _resultCache.Clear();
        }
        
        // The results are cleared first; the new state then makes AppendResult reject any results
        // that arrive late.
        _inspectState = operation.State;
        Logger.Information($"检测{operation.Desc}：状态已设置为{_inspectState.Desc}，检测缓存已清空");
    }

    /// <summary>
    /// 添加检测结果
    /// </summary>
    public void AppendResult(
        YoloResult<Detection> detections, 
        int workstationId, 
        string trayId, 
        int workpieceIndex, 
        SurfaceType surfaceType,
        TimeSpan takePhoto
    )
    {
        var workstationLock = _workstationLocks.GetOrAdd(workstationId, _ => new object());

        lock (workstationLock)
        {
            if (_inspectState != SystemState.Running)
            {
                Logger.Information(
                    $"检测未开始，无法保存检测结果: 工位{workstationId}第 {workpieceIndex} 个工件的{surfaceType.Desc}");
                return;
            }
            
            // Results are accepted only for workstations that StartDetection reset.
            if (_resultCache.IsEmpty(workstationId))
            {
                Logger.Error($"工位{workstationId}上没有托盘");
                return;
            }
            
            var result = _resultCache.AppendResult(
                detections,
                workstationId,
                trayId,
                workpieceIndex,
                surfaceType,
                takePhoto);
            MessageDispatcher.Current.Send(new InspectionResultUiMessage(result));
            Logger.Debug($"向工位 {workstationId} 添加{surfaceType.Desc}检测结果，{_resultCache.GetById(workstationId).Count} / {WorkpieceCount}");
        }
    }

    /// <summary>
    /// 检查所有工位是否全部完成检测
    /// </summary>
    public bool IsAllCompleted()
    {
        lock (_workstationLocks)
        {
            if (_allCompletedLatched)
                return true;

            // An empty tray set is never treated as finished. With no current recipe, the expected
            // count is 0.
            if (_inspectState != SystemState.Running || _resultCache.TrayCount == 0)
                return false;

            var completed = _resultCache.IsAllCompleted(WorkpieceCount);
            if (completed)
                _allCompletedLatched = true;
            return completed;
        }
    }

    /// <summary>
    /// 检测结果
    /// </summary>
    public InspectionResult? Get(int workstationId, string trayId, int workpieceIndex)
    {
        lock (_workstationLocks)
        {
            var trayResult = _resultCache.GetById(workstationId);
            if (trayResult is null)
                return null;

            // A lookup with a stale tray ID returns null instead of the result from another tray.
            return trayResult.TrayId != trayId
                ? null
                : trayResult.GetResult(workpieceIndex);
        }
    }

    /// <summary>
    /// 获取当前产品类型的大小
    /// </summary>
    public int GetDiameter()
    {
        var diameter = _recipeManage.Current?.TrayTemplate?.Diameter ?? _defaultDiameter;
        // The diameter is converted to pixels and widened by a factor of 1.5. For example, 40 px
        // becomes 60, and the fractional part is truncated.
        return (int)(_calibrator.ToPixelSize(diameter) * 1.5);
    }

    /// <summary>
    /// 新增工件中心点
    /// </summary>
    public void AddSlotCenter(int slotIndex, SixLabors.ImageSharp.Rectangle bounds)
    {
        // The first bounds stored for a slot are kept, and later ones are ignored until the recipe
        // changes.
        SlotCenters.TryAdd(slotIndex, bounds);
    }

    /// <summary>
    /// 获取工件的矩形
    /// </summary>
    public SixLabors.ImageSharp.Rectangle? GetSlotBounds(int slotIndex)
    {
        return
            !SlotCenters.TryGetValue(slotIndex, out var bounds)
                ? null
                : bounds;
    }

    #endregion
}
