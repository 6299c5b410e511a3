/*
 * Offers connect, home, move, stop and per-axis status calls. The commands only write a line to
 * the console and report success, and the status getters return fixed or axis-derived values.
 */
using Raynova.Baselib.Config.Motion;

namespace ObveTor.Core.Motion.Drivers;

/// <summary>
/// MCC SDK 封装
/// 注意：此示例中实现为模拟代码（stub），实际开发中需要引入真实的 MCC 动态链接库
/// </summary>
public class MccSdkWrapper
{
    private MotionSettings _settings;

    public bool Connect(MotionSettings settings)
    {
        _settings = settings;
        return true;
    }

    public void Disconnect()
    {
        Console.WriteLine("[MCC SDK] Disconnecting");
    }

    public bool Home(int axisId)
    {
        Console.WriteLine($"[MCC SDK] Homing axis {axisId}");
        return true;
    }

    public bool MoveAbs(int axisId, double pos, double speed)
    {
        Console.WriteLine($"[MCC SDK] Move axis {axisId} to {pos} mm at {speed} mm/s");
        return true;
    }

    public bool Stop(int axisId)
    {
        Console.WriteLine($"[MCC SDK] Stop axis {axisId}");
        return true;
    }

    /// <summary>
    /// The position is offset by the axis number, e.g. axis 2 reads 125.45.
    /// </summary>
    public double GetPosition(int axisId)
    {
        // Simulated position response
        return 123.45 + axisId;
    }

    public double GetSpeed(int axisId) => 50.0;
    public bool IsMoving(int axisId) => false;
    public bool IsHomed(int axisId) => true;
    public bool IsPositiveLimit(int axisId) => false;
    public bool IsNegativeLimit(int axisId) => false;
    /// <summary>
    /// Even axis numbers report the origin as active, e.g. axis 4 gives true and axis 3 gives
    /// false.
    /// </summary>
    public bool IsOrigin(int axisId) => (axisId % 2) == 0; // Alternate origins for demo
    public bool IsAlarm(int axisId) => false;
    public bool IsServoOn(int axisId) => true;
}
