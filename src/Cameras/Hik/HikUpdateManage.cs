/*
 * Runs local firmware upgrade calls on an SDK device and reports progress. Non-Ok codes from the
 * SDK are logged and rethrown as exceptions.
 */
using ObveTor.Core.Enums.Hik;
using MvCameraControl;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Model.Camera;

namespace ObveTor.Core.Cameras.Hik;

/// <summary>
///     海康相机更新管理
/// </summary>
public class HikUpdateManage: IUpdateManage
{
    private readonly IDevice _device;
    /// <summary>
    ///     构造函数
    /// </summary>
    /// <param name="device">海康设备</param>
    public HikUpdateManage(IDevice device)
    {
        _device = device;
    }

    /// <summary>
    ///     本地升级
    /// </summary>
    public void LocalUpgrade(string filePath)
    {
        var nRet = _device.LocalUpgrade(filePath);
        if (nRet != HikReturnCode.Ok.Value)
        {
            Logger.Error("本地升级设备失败: " + HikReturnCode.ToErrorMessage(nRet));
            throw new Exception("本地升级设备失败: " + HikReturnCode.ToErrorMessage(nRet));
        }
    }

    /// <summary>
    ///     获取本地升级进度
    /// </summary>
    public int GetUpgradeProcess()
    {
        // Progress comes back through the out parameter only on success. A failed query throws, so
        // callers never see a stale value.
        var nRet = _device.GetUpgradeProcess(out var pnProcess);
        if (nRet != HikReturnCode.Ok.Value)
        {
            Logger.Error("获取本地升级设备进度失败: " + HikReturnCode.ToErrorMessage(nRet));
            throw new Exception("获取本地升级设备进度失败: " + HikReturnCode.ToErrorMessage(nRet));
        }

        // The SDK value is cast to int.
        return (int)pnProcess;
    }
}
