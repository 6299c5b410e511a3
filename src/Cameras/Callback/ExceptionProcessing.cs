using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;

namespace ObveTor.Core.Cameras.Callback;

/// <summary>
/// 相机异常处理器
/// 注册到 IImageGrabber.ImageExceptionWithArgs 事件
/// </summary>
public class ExceptionProcessing(int cameraId) : IDisposable
{
    private int _cameraId = cameraId;

    /// <summary>
    /// This flag only short-circuits a second Dispose call. OnStreamException does not check it, so
    /// it still logs after disposal.
    /// </summary>
    private bool _disposed;

    /// <summary>
    /// 释放资源（实现 IDisposable）
    /// 应在相机停止采集或关闭时调用
    /// </summary>
    public void Dispose()
    {
        // 防止重复 Dispose
        if (_disposed)
            return;

        // 标记已释放
        _disposed = true;
    }

    /// <summary>
    /// 流异常事件处理
    /// 注册到 IImageGrabber.ImageExceptionWithArgs 事件
    /// </summary>
    public void OnStreamException(object sender, IImageExceptionEventArgsEx e)
    {
        // 1. 日志记录
        Logger.Error($"相机{_cameraId}流异常发生: {e.StreamExcept.Desc}");
    }
}
