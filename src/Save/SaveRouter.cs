/*
 * Routes inspection results into a bounded in-memory save buffer and owns the background writer
 * that drains it. Submit runs on the publisher's thread: it filters and samples each result,
 * snapshots camera metadata and enqueues a SaveItem, and the SaveWorker created in the constructor
 * consumes the buffer on its own thread. Both read the current SaveBufferConfig through a lambda
 * over the volatile field, so ApplySettings reaches the worker on its next read. OnTraySwitch and
 * FlushForShutdown control draining at tray change and at shutdown.
 */
using ObveTor.Core.manager;
using Raynova.Baselib.Config.Common;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Enums;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Enums.Tray;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Model.Optics;
using Raynova.Baselib.Model.Save;
using Raynova.Baselib.Module;
using System;
using System.Threading;

namespace ObveTor.Core.Save;

/// <summary>
/// 保存统一路由器：事件方订阅UI响应之前调用 Submit（投递失败不卡UI）。
///
/// Enabled=false：Submit 直接返回；换盘时对缓冲的OK/全图排空，已入队项放行写盘。
/// </summary>
public sealed class SaveRouter : IDisposable
{
    private readonly OpticsSettings _opticsSettings;
    private readonly RecipeManage _recipeManage;
    private readonly SaveSettings _settings;

    // 可变配置读快照（热更新 = 原子换引用，读方无锁无渐变）
    private volatile SaveBufferConfig _cfg;

    private readonly ImageSaveBuffer _buffer;
    private readonly SaveWorker _worker;
    private int _disposed;

    public bool Enabled => _cfg.Enabled;

    private readonly Random _rng = new Random();

    public SaveRouter(OpticsSettings opticsSettings, RecipeManage recipeManage,
        SaveSettings settings, PathManager pathManager)
    {
        _opticsSettings = opticsSettings;
        _recipeManage = recipeManage;
        _settings = settings;
        _cfg = settings.ToBufferConfig();
        _buffer = new ImageSaveBuffer(_cfg.BytesBudget);
        // The worker receives a delegate instead of the config object, so it always reads whatever
        // snapshot _cfg holds at that moment.
        _worker = new SaveWorker(_buffer, () => _cfg, pathManager);
    }

    /// <summary>
    /// 用户改设置后立即换快照生效。
    /// </summary>
    public void ApplySettings()
    {
        _cfg = _settings.ToBufferConfig();
        // The snapshot is swapped first and the buffer budget is updated afterwards. The log
        // shifts the budget right by 20 bits, so 268435456 bytes is printed as 256MB.
        _buffer.SetBudget(_cfg.BytesBudget);
        Logger.Debug($"[SaveBuffer] 配置已热更新 Enabled={_cfg.Enabled} budget={_cfg.BytesBudget >> 20}MB " +
                     $"weight(Ng={_cfg.Ng.Weight},Ok={_cfg.Ok.Weight},Full={_cfg.Full.Weight})");
    }

    /// <summary>
    /// 采集法(图像+YOLO结果配对保存)入队。本方法为事件订阅方调用，严禁这里做编码/磁盘IO。
    /// 未启用、状态为空或概率采样未中时直接返回。
    /// </summary>
    public void Submit(InspectionResultMessage message)
    {
        try
        {
            if (!_cfg.Enabled) return;
            InspectStatus status = message.InspectionResult.Status;
            if (status == InspectStatus.Empty) return;

            // Any non-empty status other than Ng is saved as Ok, so Submit never produces the Full
            // category.
            SaveCategory category = status == InspectStatus.Ng ? SaveCategory.Ng : SaveCategory.Ok;
            var categoryConfig = _cfg[category];
            // A weight of 1.0 or more always passes. Otherwise an item is kept only when
            // NextDouble draws below the weight: with weight 0.25, a draw of 0.1 is kept and a
            // draw of 0.6 is dropped. A weight of 0 or less drops everything.
            if (categoryConfig.Weight < 1.0 && _rng.NextDouble() >= categoryConfig.Weight)
            {
                System.Threading.Interlocked.Increment(ref _buffer.Stats.WeightMissed[category.Index]);
                return; // 概率采样未中：见 Stats.WeightMissed，预期行为，非丢图
            }

            byte[]? image = message.Image;
            if (image == null || image.Length == 0) return;
            if (message.Result == null)
            {
                Logger.Error("[SaveRouter] 检测结果消息中的Yolo结果为空，跳过保存");
                return;
            }

            // 标定/exif 元数据此处捕获（入队瞬间快照）
            CameraMetaData metaData = _opticsSettings.GetCameraMetaData(message.WorkstationId);
            // When the current recipe has an entry for this workstation, its exposure time
            // overrides the one from the optics settings. A missing recipe or entry leaves the
            // settings value unchanged.
            if (_recipeManage.Current?.CameraRecipes.TryGetValue(message.WorkstationId, out var camRecipe) == true)
                metaData.ExposureTime = (double)camRecipe.ExposureTime;

            _buffer.TryEnqueue(new SaveItem
            {
                Category = category,
                Image = image,
                PixelType = message.PixelType ?? PixelType.Mono8,
                Width = message.Width,
                Height = message.Height,
                Timestamp = message.SentTime.Ticks,
                WorkstationId = message.WorkstationId,
                TrayId = message.TrayId,
                WorkpieceIndex = message.WorkpieceIndex,
                SurfaceType = message.SurfaceType,
                Status = status,
                Result = message.Result,
                MetaData = metaData,
            });
        }
        catch (Exception ex)
        {
            Logger.Error("[SaveRouter] Submit异常: " + ex.Message);
        }
    }

    /// <summary>换盘/停检：排空OK+全图缓冲，仅NG继续落盘。</summary>
    public void OnTraySwitch()
    {
        int drained = _buffer.DrainOthers();
        if (drained > 0)
            Logger.Debug($"[SaveBuffer] 换盘/停检：清空OK/全图缓冲 {drained} 条");
    }

    /// <summary>
    /// 应用退出：最多等 NG 清空（≤10s）→ 停写盘线程。
    /// 幂等（防止重复调用叠加双 Join）。
    /// </summary>
    public void FlushForShutdown()
    {
        // The exchange lets only the first caller proceed, so calling Dispose after
        // FlushForShutdown returns immediately.
        if (Interlocked.Exchange(ref _disposed, 1) == 1) return;
        _worker.FlushNgAndWait(10000);
        _worker.Dispose();
    }

    /// <summary>幂等释放。</summary>
    public void Dispose() => FlushForShutdown();
}
