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
using SixLabors.ImageSharp;

namespace ObveTor.Core.manager;

/// <summary>
/// 光学检测管理器
/// </summary>
public class DetectionResultManager
{
    /// <summary>
    /// 结果缓存
    /// </summary>
    private readonly InspectionResultCache _resultCache = new();

    /// <summary>
    /// 每个工位的锁句柄（防止并发冲突）（无锁集合）
    /// </summary>
    private readonly ConcurrentDictionary<int, object> _workstationLocks = new();

    /// <summary>
    /// 检测状态
    /// </summary>
    private volatile SystemState _inspectState = SystemState.Idle;

    /// <summary>
    /// 全部完成标记（锁存）
    /// </summary>
    private volatile bool _allCompletedLatched;

    /// <summary>
    /// 上一次使用的配方id
    /// </summary>
    private string _lastRecipeId = string.Empty;

    /// <summary>
    /// 检测配方参数
    /// </summary>
    private readonly RecipeManage _recipeManage;

    /// <summary>
    /// 标定器
    /// </summary>
    private readonly TelecentricLensCalibrator _calibrator;

    /// <summary>
    /// 缺省药片直径
    /// </summary>
    private readonly double _defaultDiameter;

    /// <summary>
    /// 穴位序号到穴位区域的映射
    /// </summary>
    public ConcurrentDictionary<int, Rectangle> SlotBounds { get; set; } = new();

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="aiSettings"></param>
    /// <param name="recipeManage"></param>
    /// <param name="calibrator"></param>
    public DetectionResultManager(AiSettings aiSettings, RecipeManage recipeManage, TelecentricLensCalibrator calibrator)
    {
        _defaultDiameter = aiSettings.Detect.Diameter;
        _recipeManage = recipeManage;
        _calibrator = calibrator;
    }

    /// <summary>
    /// 当前配方规定的工位数量
    /// </summary>
    private int WorkpieceCount => _recipeManage.Current?.TrayTemplate?.ValidSlotCount ?? 0;

    /// <summary>
    /// 托盘结果
    /// </summary>
    public IReadOnlyDictionary<int, TrayInspectionResult> TrayResults
    {
        get
        {
            // The dictionary itself is used as the global lock for reset, clear and summary reads;
            // per-workstation writes take it too, before their value's lock, so a reset or clear
            // never runs during an append.
            lock (_workstationLocks)
            {
                // The cache's dictionary is returned as is; the lock covers only the read of the
                // reference, not later enumeration.
                return _resultCache.TrayResults;
            }
        }
    }

    /// <summary>
    /// 当前托盘数量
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

    /// <summary>
    /// 开始检测，清空结果
    /// </summary>
    public void StartDetection(List<int> workstationIds)
    {
        lock (_workstationLocks)
        {
            // The completion latch is cleared together with the cache reset so a new run cannot
            // report the previous run as finished.
            _allCompletedLatched = false;
            _resultCache.Reset(workstationIds);
            // Slot bounds are kept across runs of the same recipe and cleared only when the
            // current recipe id changes; with no current recipe they are kept.
            if (_recipeManage.Current != null &&
                _recipeManage.Current.Id != _lastRecipeId)
            {
                SlotBounds.Clear();
                _lastRecipeId = _recipeManage.Current.Id;
            }
        }

        // State is set Running only after the cache is reset, so results that arrive earlier are
        // dropped as not started.
        _inspectState = SystemState.Running;
        Logger.Information("检测开始，状态已设置为正在检测");
    }

    /// <summary>
    /// 结束检测，清空结果
    /// </summary>
    public void StopDetection(SystemOperation  operation)
    {
        lock (_workstationLocks)
        {
            _resultCache.Clear();
        }

        // The resulting state comes from the operation, for example a stop or a pause, and is
        // reported in the log.
        _inspectState = operation.State;
        Logger.Information($"检测{operation.Desc}：状态已设置为{_inspectState.Desc}，检测缓存已清空");
    }

    /// <summary>
    /// 追加光学检测结果到指定工位
    /// </summary>
    /// <param name="detections">检测结果</param>
    /// <param name="workstationId">工位id</param>
    /// <param name="trayId">托盘id</param>
    /// <param name="workpieceIndex">物料id</param>
    /// <param name="surfaceType">正反面</param>
    /// <param name="takePhoto">取图时间</param>
    public void AppendResult(YoloResult<Detection> detections, int workstationId, string trayId,
        int workpieceIndex, SurfaceType surfaceType, TimeSpan takePhoto)
    {
        // 工位锁
        var gate = _workstationLocks.GetOrAdd(workstationId, _ => new object());

        // The global lock keeps StartDetection and StopDetection out while the result is appended.
        lock (_workstationLocks)
        lock (gate) // 当前工位的锁
        {
            //系统状态必须为检测，写入状态为正在检测
            if (_inspectState != SystemState.Running)
            {
                Logger.Information(
                    $"检测未开始，无法保存检测结果: 工位{workstationId}第 {workpieceIndex} 个工件的{surfaceType.Desc}");
                return;
            }

            // Results are accepted only for workstations passed to StartDetection.
            if (_resultCache.IsEmpty(workstationId))
            {
                Logger.Error($"工位{workstationId}上没有托盘");
                return;
            }

            var inspectionResult = _resultCache.AppendResult(detections, workstationId, trayId, workpieceIndex,
                surfaceType, takePhoto);
            MessageDispatcher.Current.Send(new InspectionResultUiMessage(inspectionResult));

            Logger.Debug($"向工位 {workstationId} 添加{surfaceType.Desc}检测结果，" +
                         $"{_resultCache.GetById(workstationId).Count} / {WorkpieceCount}");
        }
    }

    /// <summary>
    /// 判断是否全部完成
    /// </summary>
    /// <returns></returns>
    public bool IsAllCompleted()
    {
        lock (_workstationLocks)
        {
            // Once completion is seen it stays true until the next StartDetection, even if the
            // state changes meanwhile.
            if (_allCompletedLatched)
            {
                return true;
            }

            // 判断状态
            if (_inspectState != SystemState.Running || _resultCache.TrayCount == 0)
            {
                return false;
            }

            // WorkpieceCount is 0 when no recipe or tray template is current.
            var completed = _resultCache.IsAllCompleted(WorkpieceCount);
            if (completed)
            {
                _allCompletedLatched = true;
            }

            return completed;
        }
    }

    /// <summary>
    /// 获取指定工位的结果
    /// </summary>
    /// <param name="workstationId"></param>
    /// <param name="trayId"></param>
    /// <param name="workpieceIndex"></param>
    /// <returns></returns>
    public InspectionResult? Get(int workstationId, string trayId, int workpieceIndex)
    {
        lock (_workstationLocks)
        {
            var tray = _resultCache.GetById(workstationId);
            if (tray == null)
            {
                return null;
            }
            
            // A result is returned only when the tray id matches, so a late query for an earlier
            // tray on the same workstation yields null.
            return tray.TrayId != trayId ? null : tray.GetResult(workpieceIndex);
        }
    }

    /// <summary>
    /// 将药片直径转换成像素值
    /// </summary>
    /// <returns></returns>
    public int GetDiameter()
    {
        // 将公差带去除像素级噪点
        return (int)(_calibrator.ToPixelSize(_recipeManage.Current?.TrayTemplate?.Diameter ?? _defaultDiameter) * 1.5);
    }

    /// <summary>
    /// 获取倒数第2穴孔圆心距离倒数第1穴孔圆心的距离
    /// </summary>
    /// <returns></returns>
    public double GetROI()
    {
        // 取2排的第一个穴位和倒数第二个穴位的距离的算数平均再减去半个药片，得到药片圆心的距离
        var diameter = 520.0;
        // 520 is used when no template exists and for any model not listed below.
        if (_recipeManage.Current?.TrayTemplate == null)
        {
            return diameter;
        }

        switch (_recipeManage.Current.TrayTemplate.Model)
        {
            case "5009AL1":
                diameter = 247.5;
                break;
            case "5009AL2":
                diameter = 233;
                break;
            case "5009AL3":
                diameter = 260.5;
                break;
            case "5009AL4":
                diameter = 469.5;
                break;
            case "5009AL5":
                diameter = 655.5;
                break;
        }

        return diameter;
    }

    /// <summary>
    /// 增加圆心
    /// </summary>
    public void AddSlotBounds(int slotIndex, Rectangle bounds) => SlotBounds.TryAdd(slotIndex, bounds);

    /// <summary>
    /// 获取圆心
    /// </summary>
    public Rectangle? GetSlotBounds( int slotIndex)
    {
        if (!SlotBounds.TryGetValue(slotIndex, out var bounds))
        {
            return null;
        }

        return bounds;
    }
}
