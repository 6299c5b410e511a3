namespace Raynova.Baselib.Model.Motion;

/// <summary>
/// 轴状态
/// </summary>
public class AxisStatus
{
    /// <summary>
    /// 轴号
    /// </summary>
    public int AxisId { get; set; }

    /// <summary>
    /// 当前位置（mm）
    /// </summary>
    public double Position { get; set; }

    /// <summary>
    /// 当前速度（mm/s）
    /// </summary>
    public double Speed { get; set; }

    /// <summary>
    /// 是否运动中
    /// </summary>
    public bool IsMoving { get; set; }

    /// <summary>
    /// 是否已回零
    /// </summary>
    public bool IsHomed { get; set; }

    /// <summary>
    /// 是否触发正限位
    /// </summary>
    public bool IsPositiveLimit { get; set; }

    /// <summary>
    /// 是否触发负限位
    /// </summary>
    public bool IsNegativeLimit { get; set; }

    /// <summary>
    /// 是否处于原点
    /// </summary>
    public bool IsOrigin { get; set; }

    /// <summary>
    /// 是否报警
    /// </summary>
    public bool IsAlarm { get; set; }

    /// <summary>
    /// 是否伺服使能
    /// </summary>
    public bool IsServoOn { get; set; }
}
