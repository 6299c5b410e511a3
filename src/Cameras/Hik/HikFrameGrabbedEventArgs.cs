using System;
using MvCameraControl;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.Camera;

namespace ObveTor.Core.Cameras.Hik;

/// <summary>
///     海康取流存储结构体的事件参数
/// </summary>
public class HikFrameGrabbedEventArgs : EventArgs, IFrameGrabbedEventArgs
{
    /// <summary>
    ///     构造函数
    /// </summary>
    /// <param name="grabbedEventArgs">海康取流事件参数</param>
    /// <param name="capturePurpose">目的</param>
    public HikFrameGrabbedEventArgs(FrameGrabbedEventArgs grabbedEventArgs, CapturePurpose capturePurpose)
    {
        // The frame is wrapped at construction, so the event args hold the SDK frame that was
        // current when the callback ran.
        CameraFrame = new HikCameraFrame(grabbedEventArgs.FrameOut);
        // Purpose is captured by value here, so a later purpose change does not alter frames that
        // are already queued.
        CapturePurpose = capturePurpose;
    }

    /// <summary>
    ///     获取取流存储结构体
    /// </summary>
    public ICameraFrame CameraFrame { get; }
    
    /// <summary>
    /// 抓取意图
    /// </summary>
    public CapturePurpose CapturePurpose { get; }
}
