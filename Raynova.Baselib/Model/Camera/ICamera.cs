using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.RecipeInfo;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 相机
/// </summary>
public interface ICamera : IDisposable
{
    /// <summary>
    /// 相机序号（工位）
    /// </summary>
    int CameraId { get; }

    /// <summary>
    /// 访问模式，打开前设置
    /// </summary>
    CameraAccessMode AccessMode { get; set; }

    /// <summary>
    /// 已打开并完成初始参数设置
    /// </summary>
    bool IsReady { get; }

    /// <summary>
    /// 正在取流
    /// </summary>
    bool IsGrabbing { get; }

    /// <summary>
    /// 固件升级
    /// </summary>
    IUpdateManage UpdateManage { get; }

    Task<bool> OpenAsync();

    Task CloseAsync();

    /// <summary>
    /// 连续采集（浏览），帧按 purpose 发出
    /// </summary>
    Task StartBrowse(CapturePurpose purpose);

    /// <summary>
    /// 硬触发检测采集
    /// </summary>
    Task StartCaptureHard();

    /// <summary>
    /// 软触发检测采集
    /// </summary>
    Task StartCaptureSoft();

    Task StopGrabbingAsync();

    /// <summary>
    /// 软触发一次
    /// </summary>
    Task TriggerSoftware();

    /// <summary>
    /// 设置曝光时间（μs）
    /// </summary>
    Task SetExposureTime(long exposureTimeMiuS);

    Task ApplyRecipe(CameraRecipe cameraRecipe);

    /// <summary>
    /// 设置检测帧所属的托盘 id
    /// </summary>
    void RefreshTrayId(string trayId);

    Task ResetFrameCounter();

    Task<CameraParameter> ReadAllParameters();

    Task EventNotificationOn(string eventName);

    Task EventNotificationOff(string eventName);

    /// <summary>
    /// 主动取一帧，用完须 FreeImageBufferAsync
    /// </summary>
    Task<ICameraFrame> GetImageBufferAsync(int timeoutInMs);

    Task FreeImageBufferAsync(ICameraFrame frame);
}
