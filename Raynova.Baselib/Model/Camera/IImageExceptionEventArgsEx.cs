/*
 * Carries the kind of stream exception reported while grabbing.
 */
using Raynova.Baselib.Enums.Optics;

namespace Raynova.Baselib.Model.Camera;

/// <summary>
/// 取流异常的事件参数
/// </summary>
public interface IImageExceptionEventArgsEx
{
    StreamExceptType StreamExcept { get; }
}
