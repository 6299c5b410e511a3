/*
 * Lists the system inspection states as BaseEnum instances: idle 0, running 1, paused 2.
 * SystemOperation uses Idle and Paused as the results of its operations.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.System;

/// <summary>
/// 系统检测状态
/// </summary>
public class SystemState : BaseEnum
{
    public static readonly SystemState Idle = new("Idle", 0, "空闲");

    public static readonly SystemState Running = new("Running", 1, "正在检测");

    public static readonly SystemState Paused = new("Paused", 2, "暂停");

    private SystemState(string code, int value, string desc) : base(code, value, desc) { }
}
