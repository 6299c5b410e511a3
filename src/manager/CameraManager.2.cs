using ObveTor.Core.Factory;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.RecipeInfo;
using Raynova.Baselib.Windows;

namespace ObveTor.Core.Manager;

/// <summary>
/// 相机管理类
/// </summary>
public class CameraManager : IDisposable
{
    #region 属性字段

    /// <summary>
    /// Shared with the detection side; StartInspectAsync resets its numbering before any camera
    /// starts capturing.
    /// </summary>
    private readonly CaptureSequenceManager _captureSequenceManager;
    private readonly ICameraFactory _factory;

    private readonly OpticsSettings _opticsSettings;
    private readonly RecipeManage _recipeManage;
    private readonly ISdkSystem _sdk;
    private bool _disposed;
    /// <summary>
    /// Starts empty, so every bulk method does nothing until Initialize has filled it from the
    /// factory.
    /// </summary>
    private Dictionary<int, ICamera> _cameras = [];

    #endregion

    #region 构造函数

    public CameraManager(
        OpticsSettings opticsSettings,
        RecipeManage recipeManage,
        ICameraFactory factory,
        ISdkSystem sdk,
        CaptureSequenceManager captureSequenceManager
    )
    {
        _opticsSettings = opticsSettings;
        // Optics settings are stored without a null check, so a null value only fails later when
        // StartInspectAsync reads the trigger mode.
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _recipeManage = recipeManage ?? throw new ArgumentNullException(nameof(recipeManage));
        _sdk = sdk ?? throw new ArgumentNullException(nameof(sdk));
        _captureSequenceManager = captureSequenceManager ?? throw new ArgumentNullException(nameof(captureSequenceManager));
    }

    #endregion

    /// <summary>
    /// 当前配方的相机配方
    /// </summary>
    private IReadOnlyDictionary<int, CameraRecipe> CameraRecipes =>
        _recipeManage.Current?.CameraRecipes ?? new Dictionary<int, CameraRecipe>();

    /// <summary>
    /// 是否已初始化
    /// </summary>
    private bool IsInitialized { get; set; }

    #region 方法

    /// <summary>
    /// 通过ID获取相机
    /// </summary>
    public ICamera? this[int id] => _cameras.GetValueOrDefault(id);

    #region 公开方法

    /// <summary>
    /// 释放相机资源
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 检查相机是否准备就绪
    /// </summary>
    public bool IsReady(int cameraId)
    {
        // 检查状态
        if (!IsInitialized)
        {
            Logger.Information("相机管理器还未初始化");
            return false;
        }

        // 检查对象
        var camera = this[cameraId];
        if (camera == null)
        {
            Logger.Warning($"相机 {cameraId} 没找到");
            return false;
        }

        // 检查相机
        if (camera.IsReady)
            return true;

        Logger.Warning($"相机 {cameraId} 尚未准备就绪");
        return false;
    }

    /// <summary>
    /// 系统初始化
    /// </summary>
    public void Initialize()
    {
        // A failure here is logged and shown but not rethrown, leaving IsInitialized false, so
        // IsReady reports false for every camera.
        try
        {
            _sdk.Initialize();
            _cameras = _factory.CreateCameras();
            IsInitialized = true;
        }
        catch (Exception ex)
        {
            Logger.Error($"初始化相机失败:{ex.Message}");
            MessageBox.Error("初始化相机失败", "错误");
        }
    }

    /// <summary>
    /// 批量连接相机
    /// </summary>
    public async Task OpenAllAsync()
    {
        // Each camera is opened on its own, so one failure is logged and the rest still get
        // opened.
        foreach (var camera in _cameras.Values)
            try
            {
                await camera.OpenAsync();
            }
            catch (Exception)
            {
                Logger.Error($"相机 {camera.CameraId} 连接失败");
            }
    }

    /// <summary>
    /// 批量关闭相机
    /// </summary>
    public async Task CloseAllAsync()
    {
        foreach (var camera in _cameras.Values)
            try
            {
                await camera.CloseAsync();
                Logger.Debug($"相机 {camera.CameraId} 已关闭");
            }
            catch (Exception)
            {
                Logger.Error($"相机 {camera.CameraId} 关闭失败");
            }
    }

    /// <summary>
    /// 开始检测
    /// </summary>
    public async Task StartInspectAsync()
    {
        // Sequence numbers are reset for every camera key, including cameras that later fail to
        // start, so capture numbers begin at zero for this run.
        _captureSequenceManager.Initialize(_cameras.Keys);

        // 配置相机并启动抓像
        foreach (var camera in _cameras.Values)
            try
            {
                // A missing camera recipe stops the whole loop, so the cameras after it are never
                // configured, while those already started keep capturing.
                if (!CameraRecipes.TryGetValue(camera.CameraId, out var cameraRecipe))
                {
                    _ = await MessageBox.Error($"相机 {camera.CameraId} 没有对应的配方", "系统错误");
                    return;
                }

                await camera.ApplyRecipe(cameraRecipe);
                // Every camera gets its own fresh tray ID on each start, so IDs from the previous
                // run are never reused.
                camera.RefreshTrayId(Guid.NewGuid().ToString("N"));
                // The recipe is applied and the frame counter cleared before capture starts, so
                // the first frame is taken under the new settings and counted from the start.
                await camera.ResetFrameCounter();
                if (_opticsSettings.Camera.IsHardTrigger)
                    await camera.StartCaptureHard();
                else
                    await camera.StartCaptureSoft();
                Logger.Debug($"相机 {camera.CameraId} 启动检测成功");
            }
            catch (Exception)
            {
                Logger.Error($"相机 {camera.CameraId} 启动检测失败");
            }
    }

    /// <summary>
    /// 发送停止检测指令
    /// </summary>
    public async Task StopInspectAsync()
    {
        foreach (var camera in _cameras.Values)
            try
            {
                // The tray ID is cleared before grabbing stops, so the frames still coming in no
                // longer carry the finished tray's ID.
                camera.RefreshTrayId(string.Empty);
                await camera.StopGrabbingAsync();
                Logger.Debug($"相机 {camera.CameraId} 停止检测成功");
            }
            catch (Exception)
            {
                Logger.Error($"相机 {camera.CameraId} 停止检测失败");
            }
    }

    /// <summary>
    /// 释放资源
    /// </summary>
    ~CameraManager()
    {
        Dispose(false);
    }

    /// <summary>
    /// 释放资源实现
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
        if (_disposed)
            return;

        // The cameras and the SDK are released only on an explicit Dispose; when the finalizer
        // runs, it only marks the object as disposed.
        if (disposing)
        {
            // 释放光学相机
            foreach (var camera in _cameras.Values)
                try
                {
                    camera.Dispose();
                    Logger.Debug($"相机 {camera.CameraId} 已完全释放");
                }
                catch (Exception)
                {
                    Logger.Error($"相机 {camera.CameraId} 释放失败");
                }

            // 清空光学相机
            _cameras.Clear();

            // 释放相机SDK
            try
            {
                _sdk.SdkFinalize();
                Logger.Debug("相机 SDK 已反初始化");
            }
            catch (Exception)
            {
                Logger.Error("反初始化 SDK 失败");
            }
        }

        _disposed = true;
        Logger.Information("光学资源已完全释放");
    }

    /// <summary>
    /// 光学资源异步释放（触发器专用）
    /// </summary>
    public async Task ShutdownAsync()
    {
        // Shares the disposed flag with Dispose, so whichever one runs first is the only one that
        // releases anything.
        if (_disposed)
            return;

        try
        {
            Logger.Information("系统清理相机资源开始...");

            // 异步停止所有相机
            await StopInspectAsync();
            // Grabbing is stopped, then connections are closed, then the objects are disposed, and
            // the SDK is finalized only after all cameras are released.
            await CloseAllAsync();

            // 释放光学相机
            foreach (var camera in _cameras.Values)
            {
                camera.Dispose();
                Logger.Debug($"相机 {camera.CameraId} 已完全释放");
            }

            // 清空光学相机
            _cameras.Clear();

            // 释放相机SDK
            _sdk.SdkFinalize();
            Logger.Debug("相机 SDK 清理完成");
        }
        catch (Exception)
        {
            Logger.Error("Shutdown 异步释放光学资源失败");
        }
        finally
        {
            // Set even after a failure, so a later Dispose will not try to release a half-released
            // camera or SDK again.
            _disposed = true;
            Logger.Information("光学资源已完全释放");
        }
    }

    #endregion

    #endregion
}
