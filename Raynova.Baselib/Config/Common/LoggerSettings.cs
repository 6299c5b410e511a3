namespace Raynova.Baselib.Config.Common;

/// <summary>
/// 日志记录设置
/// </summary>
public class LoggerSettings
{
}
