/*
 * Wraps an SDK stream-exception event argument for the library's event interface. The SDK
 * exception kind is converted to StreamExceptType once, when the object is built.
 */
using System;
using MvCameraControl;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Model.Camera;
using ObveTor.Core.Extensions.Hik;

namespace ObveTor.Core.Cameras.Hik;

/// <summary>
///     海康取流异常的事件参数
/// </summary>
public class HikImageExceptionEventArgsEx : EventArgs, IImageExceptionEventArgsEx
{
    /// <summary>
    ///     构造
    /// </summary>
    /// <param name="exceptionEventArgs">海康取流异常的原始事件参数</param>
    public HikImageExceptionEventArgsEx(StreamExceptionEventArgs exceptionEventArgs)
    {
        // Only the converted kind is kept; the raw SDK arguments are not stored, so handlers
        // cannot reach them.
        StreamExcept = exceptionEventArgs.StreamException.ToRaynova();
    }

    /// <summary>
    ///     流异常信息
    /// </summary>
    public StreamExceptType StreamExcept { get; }
}
