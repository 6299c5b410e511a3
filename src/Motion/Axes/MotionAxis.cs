/*
 * Moves one motion-card axis to an absolute position through MotionManager, using the axis number
 * and speed from its AxisPointSettings, and can wait for the move to end by polling the axis
 * status.
 */
using ObveTor.Core.manager;
using Raynova.Baselib.Config.Motion;
using Raynova.Baselib.Model.Motion;

namespace ObveTor.Core.Motion.Axes;

/// <summary>
/// 运控卡上的单轴，按轴参数设置中的轴号和速度经 MotionManager 运动
/// </summary>
public class MotionAxis : IAxis
{
    private readonly MotionManager _motionManager;
    private readonly AxisPointSettings _axisPoint;

    public MotionAxis(MotionManager motionManager, AxisPointSettings axisPoint)
    {
        _motionManager = motionManager;
        _axisPoint = axisPoint;
    }

    public async Task<bool> AbsoluteMove(double position, bool waitDone, bool checkResult)
    {
        var ok = _motionManager.MoveAxis(_axisPoint.AxisNo, position, _axisPoint.Speed);
        // A refused start throws when checkResult is set and otherwise returns false; in both
        // cases the wait loop is never reached.
        if (!ok)
        {
            if (checkResult)
                throw new InvalidOperationException($"轴 {_axisPoint.Info?.Desc}({_axisPoint.AxisNo}) 移动到 {position} 失败");
            return false;
        }

        // 轮询轴状态直到运动结束
        while (waitDone && _motionManager.GetAxisStatus(_axisPoint.AxisNo)?.IsMoving == true)
        {
            // Polls every 10 ms; a null status counts as not moving, so the loop also ends when no
            // status is available.
            await Task.Delay(10);
        }

        return true;
    }
}
