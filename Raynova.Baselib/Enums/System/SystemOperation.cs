/*
 * Defines system inspection operations as BaseEnum instances, each carrying the SystemState the
 * system enters afterwards. Stop leads to Idle and Pause leads to Paused.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.System;

/// <summary>
/// 系统检测操作，及操作后的状态
/// </summary>
public class SystemOperation : BaseEnum
{
    public static readonly SystemOperation Stop = new("Stop", 0, "停止", SystemState.Idle);

    public static readonly SystemOperation Pause = new("Pause", 1, "暂停", SystemState.Paused);

    private SystemOperation(string code, int value, string desc, SystemState state) : base(code, value, desc)
    {
        State = state;
    }

    /// <summary>
    /// 操作后的状态
    /// </summary>
    public SystemState State { get; }
}
