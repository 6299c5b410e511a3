using ObveTor.Core.Motion.Axes;
using ObveTor.Core.Motion.Drivers;
using Raynova.Baselib.Config.Motion;
using Raynova.Baselib.Model.Motion;

namespace ObveTor.Core.manager;

/// <summary>
/// 运动控制管理器
/// </summary>
public class MotionManager
{
    private IMotionCard? _motionCard;

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="settings">电机参数</param>
    /// <returns></returns>
    public bool Initialize(MotionSettings settings)
    {
        // Each call creates a new card wrapper; the previous one is disposed first.
        _motionCard?.Dispose();
        _motionCard = new MCC_CSharp();
        return _motionCard.Initialize(settings);
    }

    /// <summary>
    /// 移动轴
    /// </summary>
    public bool MoveAxis(int axisNo, double pos, double speed)
    {
        // Returns false when Initialize was never called, as well as when the move fails.
        return _motionCard?.MoveTo(axisNo, pos, speed) == true;
    }

    /// <summary>
    /// 判断轴是否回零
    /// </summary>
    /// <param name="axisNo"></param>
    /// <returns></returns>
    public bool Home(int axisNo)
    {
        return _motionCard?.HomeAxis(axisNo) == true;
    }

    /// <summary>
    /// 获取轴坐标
    /// </summary>
    /// <param name="axisNo"></param>
    /// <returns></returns>
    public double GetPosition(int axisNo)
    {
        // NaN signals that the card is not initialized; it is not a valid position.
        return _motionCard?.GetPosition(axisNo) ?? double.NaN;
    }
    

    /// <summary>
    /// 停止轴
    /// </summary>
    /// <param name="axisNo"></param>
    public void Stop(int axisNo)
    {
        _motionCard?.StopAxis(axisNo);
    }

    /// <summary>
    /// 获取轴状态
    /// </summary>
    /// <returns></returns>
    public AxisStatus? GetAxisStatus(int axisNo)
    {
        return _motionCard?.GetAxisStatus(axisNo);
    }
    
    /// <summary>
    /// 释放
    /// </summary>
    public void Dispose()
    {
        _motionCard?.Dispose();
    }
}
