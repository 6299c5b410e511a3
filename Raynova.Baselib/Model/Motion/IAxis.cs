namespace Raynova.Baselib.Model.Motion;

/// <summary>
/// 单轴接口
/// </summary>
public interface IAxis
{
    /// <summary>
    /// 绝对移动到指定位置
    /// </summary>
    /// <param name="position">目标位置（mm）</param>
    /// <param name="waitDone">是否等待运动结束</param>
    /// <param name="checkResult">运动指令失败时是否抛出异常</param>
    /// <returns>运动指令是否成功</returns>
    Task<bool> AbsoluteMove(double position, bool waitDone, bool checkResult);
}
