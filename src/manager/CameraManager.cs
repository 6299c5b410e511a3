/*
 * Owns the station's cameras. Initialize starts the SDK and fills the id-to-camera map from the
 * factory; open, start, stop and close then act on every camera in that map, one at a time.
 * Starting first requires every camera to have a recipe in the current recipe, then applies the
 * recipe, gives a new tray id, resets the frame count and starts hard or soft capture. Per-camera
 * failures are logged and the loop moves on. ShutdownAsync stops, closes, disposes and finalizes
 * the SDK in that order; Dispose only disposes the cameras and finalizes the SDK.
 */
using ObveTor.Core.Factory;
using Raynova.Baselib.Config.Optics;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;
using Raynova.Baselib.Model.RecipeInfo;
using Raynova.Baselib.Windows;

namespace ObveTor.Core.manager;

/// <summary>
/// 光学管理器 - 管理相机
/// </summary>
public class CameraManager : IDisposable
{
    #region 变量与属性

    /// <summary>
    /// 光学参数
    /// </summary>
    private readonly OpticsSettings _opticsSettings;

    /// <summary>
    /// 光学工厂
    /// </summary>
    private readonly ICameraFactory _factory;

    /// <summary>
    /// 相机集合
    /// </summary>
    private Dictionary<int, ICamera> _cameras = new();

    /// <summary>
    /// 配方管理
    /// </summary>
    private readonly RecipeManage _recipeManage;

    /// <summary>
    /// 当前配方的相机配方集合
    /// </summary>
    private IReadOnlyDictionary<int, CameraRecipe> CameraRecipes =>
        _recipeManage.Current?.CameraRecipes ?? new Dictionary<int, CameraRecipe>();

    /// <summary>
    /// SDK
    /// </summary>
    private readonly ISdkSystem _sdk;

    /// <summary>
    /// Given the camera ids at the start of each inspection run.
    /// </summary>
    private readonly CaptureSequenceManager _captureSequenceManager;

    /// <summary>
    /// 是否初始化
    /// </summary>
    private bool IsInitialized { get; set; } = false;

    /// <summary>
    /// 获取指定id的相机实例
    /// </summary>
    /// <param name="id"></param>
    public ICamera? this[int id] => _cameras.GetValueOrDefault(id);

    /// <summary>
    /// 是否已释放
    /// </summary>
    private bool _disposed = false;
    #endregion

    #region 公开方法

    /// <summary>
    /// 构造函数
    /// </summary>
    /// <param name="opticsSettings">光学设置</param>
    /// <param name="recipeManage">配方管理</param>
    /// <param name="factory">相机工厂</param>
    /// <param name="sdk">相机SDK系统</param>
    public CameraManager(OpticsSettings opticsSettings,
        RecipeManage recipeManage,
        ICameraFactory factory,
        ISdkSystem sdk, // 注入工厂
        CaptureSequenceManager captureSequenceManager)
    {
        _opticsSettings = opticsSettings;
        _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        _recipeManage = recipeManage ?? throw new ArgumentNullException(nameof(recipeManage));
        _sdk = sdk ?? throw new ArgumentNullException(nameof(sdk));
        _captureSequenceManager = captureSequenceManager ?? throw new ArgumentNullException(nameof(captureSequenceManager));
    }

    /// <summary>
    /// 释放
    /// </summary>
    public void Dispose()
    {
        Dispose(true);
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// 判断指定编号相机是否准备就绪
    /// </summary>
    /// <param name="cameraId">相机编号</param>
    /// <returns></returns>
    public bool IsReady(int cameraId)
    {
        // IsInitialized is set only after the factory returns, so a failed Initialize makes every
        // readiness check false. An empty camera map still counts as initialized.
        if (!IsInitialized)
        {
            Logger.Information("相机管理器还未初始化");
            return false;
        }
        
        // The indexer returns null for an id the factory did not create.
        var camera = this[cameraId];
        if (camera == null)
        {
            Logger.Warning($"相机 {cameraId} 没找到");
            return false;
        }

        if (camera.IsReady)
        {
            return true;
        }

        Logger.Warning($"相机 {cameraId} 尚未准备就绪");
        return false;
    }

    /// <summary>
    /// 初始化光学资源
    /// </summary>
    public void Initialize()
    {
        try
        {
            // The SDK is initialized before the factory lists devices. If either step throws,
            // _cameras keeps its previous contents and IsInitialized is not set.
            _sdk.Initialize();
            _cameras = _factory.CreateCameras();
            IsInitialized = true;
        }
        catch (Exception ex)
        {
            Logger.Error("初始化相机失败:" + ex.Message);
            MessageBox.Error("初始化相机失败", "错误");
        }
    }

    /// <summary>
    /// 打开所有相机
    /// </summary>
    public async Task OpenAllAsync()
    {
        // Cameras are opened one after another. A failure is logged without its exception detail
        // and the rest are still opened.
        foreach (var camera in _cameras.Values)
        {
            try
            {
                await camera.OpenAsync();
            }
            catch (Exception)
            {
                Logger.Error($"相机 {camera.CameraId} 连接失败");
            }
        }
    }

    /// <summary>
    /// 关闭光学器件
    /// </summary>
    public async Task CloseAllAsync()
    {
        foreach (var camera in _cameras.Values)
        {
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
    }

    /// <summary>
    /// 启动所有相机的检测（开始拉流）
    /// </summary>
    public async Task StartInspectAsync()
    {
        // Runs before the recipe check, so the sequence is set up even when the start returns
        // early below.
        _captureSequenceManager.Initialize(_cameras.Keys);

        foreach (var camera in _cameras.Values)
        {
            // A camera without a recipe in the current recipe returns before any camera starts, so
            // the run is never left half-started.
            if (!CameraRecipes.ContainsKey(camera.CameraId))
            {
                await MessageBox.Error($"相机 {camera.CameraId} 没有对应的配方", "系统错误");
                return;
            }
        }

        // CameraRecipes is read again from the current recipe on each access, so it reflects the
        // recipe selected at this moment.
        foreach (var camera in _cameras.Values)
        {
            try
            {
                // 当前配方
                var currentRecipe = CameraRecipes[camera.CameraId];

                // The recipe is applied before the tray id is refreshed, the frame counter is
                // reset and capture starts, so frames are counted under the new settings.
                await camera.ApplyRecipe(currentRecipe);

                //重置倒计时
                camera.RefreshTrayId(Guid.NewGuid().ToString("N"));

                // 相机计数归0
                await camera.ResetFrameCounter();

                //开始取图
                if (_opticsSettings.Camera.IsHardTrigger)
                {
                    // The trigger mode comes from settings and is the same for every camera.
                    await camera.StartCaptureHard();
                }
                else
                {
                    await camera.StartCaptureSoft();
                }

                Logger.Debug($"相机 {camera.CameraId} 启动检测成功");
            }
            catch (Exception)
            {
                // A camera that fails here does not undo the cameras already started before it.
                Logger.Error($"相机 {camera.CameraId} 启动检测失败");
            }
        }
    }

    /// <summary>
    /// 停止所有相机的检测
    /// </summary>
    public async Task StopInspectAsync()
    {
        // Each camera gets an empty tray id before its grabbing stops. A failure on one camera
        // leaves the others to be stopped.
        foreach (var camera in _cameras.Values)
        {
            try
            {
                //激活倒计时
                camera.RefreshTrayId(string.Empty);

                //停止取图
                await camera.StopGrabbingAsync();

                Logger.Debug($"相机 {camera.CameraId} 停止检测成功");
            }
            catch (Exception)
            {
                Logger.Error($"相机 {camera.CameraId} 停止检测失败");
            }
        }
    }

    /// <summary>
    /// 同步释放资源
    /// </summary>
    ~CameraManager()
    {
        // Passing false skips camera and SDK release, so a finalizer run only sets the flag and
        // logs.
        Dispose(false);
    }

    /// <summary>
    /// 释放资源,专业版
    /// </summary>
    /// <param name="disposing"></param>
    protected virtual void Dispose(bool disposing)
    {
        // The flag makes a second Dispose, or a Dispose after ShutdownAsync, do nothing.
        if (_disposed)
            return;

        if (disposing)
        {
            // 释放相机资源
            foreach (var camera in _cameras.Values)
            {
                try
                {
                    // Each camera has its own try, so one failing Dispose does not block the
                    // others or the SDK finalize.
                    camera.Dispose();

                    Logger.Debug($"相机 {camera.CameraId} 已完全释放");
                }
                catch (Exception)
                {
                    Logger.Error($"相机 {camera.CameraId} 释放失败");
                }
            }

            // Clearing the map means later loops and the indexer see no cameras.
            _cameras.Clear();
            // 释放SDK资源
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
    /// 清理资源，专业版
    /// </summary>
    public async Task ShutdownAsync()
    {
        // After Dispose has run, ShutdownAsync does nothing, since the cameras and SDK are already
        // released.
        if (_disposed)
            return;

        try
        {
            Logger.Information("系统清理相机资源开始...");

            //停止检测
            await StopInspectAsync();

            //断开相机
            await CloseAllAsync();
            
            // 释放相机资源
            foreach (var camera in _cameras.Values)
            {
                // Here one camera throwing jumps to the catch, so the remaining cameras and the
                // SDK finalize are skipped. The finally block still marks the manager as disposed.
                camera.Dispose();

                Logger.Debug($"相机 {camera.CameraId} 已完全释放");
            }

            _cameras.Clear();

            // 释放SDK资源
            _sdk.SdkFinalize();
            Logger.Debug("相机 SDK 清理完成");
        }
        catch (Exception)
        {
            Logger.Error("Shutdown 异步释放光学资源失败");
        }
        finally
        {
            // 标记为已释放
            _disposed = true;
            // Runs on both success and failure, so the manager is treated as released either way.
            Logger.Information("光学资源已完全释放");
        }
    }

    #endregion
}
