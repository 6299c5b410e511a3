using Raynova.Baselib.Messaging.Core;
using Raynova.Baselib.Model.Inspect;

namespace Raynova.Baselib.Messaging.Messages.Inspect;

/// <summary>
/// 结果缓存记录一面后发给界面的孔位结果消息
/// </summary>
public class InspectionResultUiMessage : MessageBase
{
    /// <summary>
    /// 孔位结果消息
    /// </summary>
    /// <param name="result">记录后的孔位结果</param>
    public InspectionResultUiMessage(InspectionResult result)
    {
        Result = result;
    }

    /// <summary>
    /// 记录后的孔位结果
    /// </summary>
    public InspectionResult Result { get; }
}
