/*
 * Writes each prompt to standard error as "[caption] text" and reports it as answered with true at
 * once.
 */
namespace Raynova.Baselib.Windows;

/// <summary>
/// 本程序没有窗口：提示框把标题和内容写到错误输出，并立即完成。
/// </summary>
public static class MessageBox
{
    public static Task<bool> Error(string text, string caption)
    {
        Console.Error.WriteLine($"[{caption}] {text}");
        return Task.FromResult(true);
    }
}
