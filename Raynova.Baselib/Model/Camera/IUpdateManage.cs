namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 相机固件升级
/// </summary>
public interface IUpdateManage
{
    void LocalUpgrade(string filePath);

    /// <summary>
    /// 升级进度（%）
    /// </summary>
    int GetUpgradeProcess();
}
