/*
 * Translates the camera SDK's stream exception kinds into the program's own enum, matching each by
 * name.
 */
using MvCameraControl;
using Raynova.Baselib.Enums.Optics;

namespace ObveTor.Core.Extensions.Hik;

public static class StreamExceptionExtensions
{
    /// <summary>
    /// 将海康 SDK 的 <see cref="StreamExceptionType"/> 转换为 Raynova 的 <see cref="StreamExceptType"/>。
    /// </summary>
    public static StreamExceptType ToRaynova(this StreamExceptionType streamException)
    {
        // Any other value, such as an undefined cast integer, throws ArgumentException instead of
        // getting a default.
        return streamException switch
        {
            StreamExceptionType.AbnormalImage => StreamExceptType.AbnormalImage,
            StreamExceptionType.ListOverflow => StreamExceptType.ListOverflow,
            _ => throw new ArgumentException($"不支持的取流异常: {streamException}")
        };
    }
}
