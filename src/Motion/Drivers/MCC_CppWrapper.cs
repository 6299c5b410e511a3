using System.Runtime.InteropServices;
using ObveTor.Core.Motion.Axes;

namespace ObveTor.Core.Motion.Drivers;

/// <summary>
/// MCC 控制卡 C++ DLL 封装
/// </summary>
public partial class MCC_CppWrapper : IMotionCard
{
    [DllImport("MCCDriver.dll", CharSet = CharSet.Unicode)]
    private static extern int MCC_Init(string config);

    /// <summary>
    /// 初始化控制卡
    /// </summary>
    /// <param name="configPath">配置文件路径</param>
    /// <returns>是否成功</returns>
    public bool Initialize(string configPath)
    {
        // The native call signals success by returning 0.
        return MCC_Init(configPath) == 0;
    }
}
