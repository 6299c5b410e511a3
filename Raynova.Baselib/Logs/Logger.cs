/*
 * Gives static logging methods that forward to Serilog's global Log.Logger, which is read on every
 * call. A later reassignment of Log.Logger takes effect at once, and calls made before it is
 * configured go to Serilog's default silent logger.
 */
using Serilog;

namespace Raynova.Baselib.Logs;

/// <summary>
/// 日志静态入口，写入 Serilog 的全局 Log.Logger。
/// </summary>
public static class Logger
{
    /// <summary>
    /// The message is passed to Serilog as a message template, so any braces in it are read as
    /// property placeholders.
    /// </summary>
    public static void Debug(string message) => Log.Logger.Debug(message);

    /// <summary>
    /// 带前缀的日志，前缀为空时与单参数重载相同。
    /// </summary>
    public static void Debug(string message, string prefix) => Log.Logger.Debug(Prefixed(message, prefix));

    public static void Information(string message) => Log.Logger.Information(message);

    public static void Warning(string message) => Log.Logger.Warning(message);

    public static void Warning(string message, string prefix) => Log.Logger.Warning(Prefixed(message, prefix));

    public static void Error(string message) => Log.Logger.Error(message);

    /// <summary>
    /// Serilog fills the first placeholder of the template with propertyValue, e.g. 'open failed
    /// {Path}' with a path value.
    /// </summary>
    public static void Error(string messageTemplate, object? propertyValue) =>
        Log.Logger.Error(messageTemplate, propertyValue);

    public static void Error(Exception exception, string message) => Log.Logger.Error(exception, message);

    /// <summary>
    /// A null or empty prefix returns the message unchanged. Otherwise a single space joins them,
    /// e.g. prefix '[Cam1]' and message 'open' give '[Cam1] open'.
    /// </summary>
    private static string Prefixed(string message, string prefix) =>
        string.IsNullOrEmpty(prefix) ? message : $"{prefix} {message}";
}
