/*
 * Names the operations a camera can be asked to perform, as BaseEnum instances with values 0 to 4:
 * start browsing, start hard- or soft-triggered capture, stop grabbing, and fire one software
 * trigger.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 相机操作
/// </summary>
public class CameraOperation : BaseEnum
{
    public static readonly CameraOperation StartGrabbing = new("StartGrabbing", 0, "开启浏览");
    public static readonly CameraOperation StartCaptureTriggerHard = new("StartCaptureTriggerHard", 1, "硬触发采集");
    public static readonly CameraOperation StartCaptureTriggerSoft = new("StartCaptureTriggerSoft", 2, "软触发采集");
    public static readonly CameraOperation StopGrabbing = new("StopGrabbing", 3, "停止采集");
    public static readonly CameraOperation SoftTrigger = new("SoftTrigger", 4, "软触发一次");

    private CameraOperation(string code, int value, string desc) : base(code, value, desc) { }
}
