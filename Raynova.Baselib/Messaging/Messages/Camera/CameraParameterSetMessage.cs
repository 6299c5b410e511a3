using Raynova.Baselib.Messaging.Core;

namespace Raynova.Baselib.Messaging.Messages.Camera;

/// <summary>
/// 相机参数设置消息；曝光时间为 ParameterName "ExposureTime"，Value 为 long（μs）
/// </summary>
public class CameraParameterSetMessage : MessageBase
{
    /// <param name="cameraId">相机编号</param>
    /// <param name="parameterName">参数名</param>
    /// <param name="value">参数值</param>
    public CameraParameterSetMessage(int cameraId, string parameterName, object value)
    {
        CameraId = cameraId;
        ParameterName = parameterName;
        Value = value;
    }

    /// <summary>
    /// 相机编号
    /// </summary>
    public int CameraId { get; }

    /// <summary>
    /// 参数名
    /// </summary>
    public string ParameterName { get; }

    /// <summary>
    /// 参数值
    /// </summary>
    public object Value { get; }
}
