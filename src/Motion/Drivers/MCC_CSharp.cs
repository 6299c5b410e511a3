/*
 * Implements the motion card interface by forwarding each call, with the same axis number, to one
 * MccSdkWrapper created in the constructor, and returns the wrapper's result. Initialize must come
 * first: it keeps the settings and connects the wrapper. Dispose disconnects it.
 */
using ObveTor.Core.Motion.Axes;
using Raynova.Baselib.Config.Motion;
using Raynova.Baselib.Model.Motion;

namespace ObveTor.Core.Motion.Drivers;

/// <summary>
/// 基于 MccSdkWrapper 的 MCC 控制卡驱动实现
/// </summary>
public partial class MCC_CSharp : IMotionCard
{
    private readonly MccSdkWrapper _sdk;
    private MotionSettings _settings;

    public MCC_CSharp()
    {
        _sdk = new MccSdkWrapper();
    }

    public bool Initialize(MotionSettings settings)
    {
        _settings = settings;
        return _sdk.Connect(settings);
    }

    public bool HomeAxis(int axisNo)
    {
        return _sdk.Home(axisNo);
    }

    public bool MoveTo(int axisNo, double position, double speed)
    {
        return _sdk.MoveAbs(axisNo, position, speed);
    }

    public bool StopAxis(int axisNo)
    {
        return _sdk.Stop(axisNo);
    }

    public double GetPosition(int axisNo)
    {
        return _sdk.GetPosition(axisNo);
    }

    public AxisStatus GetAxisStatus(int axisNo)
    {
        // Builds the status snapshot from ten separate wrapper queries for the one axis, so its
        // fields are read one after another rather than at a single instant.
        return new AxisStatus
        {
            AxisId = axisNo,
            Position = _sdk.GetPosition(axisNo),
            Speed = _sdk.GetSpeed(axisNo),
            IsMoving = _sdk.IsMoving(axisNo),
            IsHomed = _sdk.IsHomed(axisNo),
            IsPositiveLimit = _sdk.IsPositiveLimit(axisNo),
            IsNegativeLimit = _sdk.IsNegativeLimit(axisNo),
            IsOrigin = _sdk.IsOrigin(axisNo),
            IsAlarm = _sdk.IsAlarm(axisNo),
            IsServoOn = _sdk.IsServoOn(axisNo)
        };
    }

    public void Dispose()
    {
        _sdk?.Disconnect();
    }
}
