using ObveTor.Core.Motion.Axes;
using ObveTor.Core.Motion.Drivers;

using Raynova.Baselib.Config.Motion;
using Raynova.Baselib.Model.Motion;

namespace ObveTor.Core.Manager;

/// <summary>
/// Every call before Initialize does nothing and returns false, NaN or null.
/// </summary>
public class MotionManager
{
    private IMotionCard? _motionCard;

    #region 方法

    /// <summary>
    /// 初始化运动控制卡
    /// </summary>
    public bool Initialize(MotionSettings settings)
    {
        // Each call creates a new card wrapper and does not dispose the one it replaces.
        _motionCard = new MCC_CppWrapper();
        return _motionCard.Initialize(settings);
    }

    /// <summary>
    /// 移动轴
    /// </summary>
    public bool MoveAxis(int axisNo, double pos, double speed)
    {
        return _motionCard?.MoveTo(axisNo, pos, speed) ?? false;
    }

    /// <summary>
    /// 轴回零
    /// </summary>
    public bool Home(int axisNo)
    {
        return _motionCard?.HomeAxis(axisNo) ?? false;
    }

    /// <summary>
    /// 获取位置
    /// </summary>
    public double GetPosition(int axisNo)
    {
        // NaN means no card is present; it is not a real position.
        return _motionCard?.GetPosition(axisNo) ?? double.NaN;
    }

    /// <summary>
    /// 停止轴
    /// </summary>
    public void Stop(int axisNo)
    {
        _motionCard?.StopAxis(axisNo);
    }

    /// <summary>
    /// 获取轴状态
    /// </summary>
    public AxisStatus? GetAxisStatus(int axisNo)
    {
        return _motionCard?.GetAxisStatus(axisNo);
    }

    /// <summary>
    /// 清理资源
    /// </summary>
    public void Dispose()
    {
        _motionCard?.Dispose();
    }

    #endregion
}
