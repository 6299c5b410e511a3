namespace Raynova.Baselib.Config.Common;

/// <summary>
/// 应用程序信息
/// </summary>
public class AppInfo
{
}
