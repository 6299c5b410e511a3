// Stand-in for the Hikrobot camera SDK (MvCameraControl): the return codes this stand-in gives,
// numbered by the stand-in itself.
namespace MvCameraControl;

/// <summary>
/// 返回码：0 成功，其余为错误
/// </summary>
internal static class ErrorCode
{
    public const int Ok = 0;
    /// <summary>设备不存在或已释放</summary>
    public const int Handle = 1;
    /// <summary>调用顺序错误（SDK 未初始化、设备未打开、未在取流）</summary>
    public const int CallOrder = 2;
    /// <summary>参数错误</summary>
    public const int Parameter = 3;
    /// <summary>超时无数据</summary>
    public const int NoData = 4;
    /// <summary>当前状态不允许（如非软触发时软触发）</summary>
    public const int Precondition = 5;
    /// <summary>节点类型不符</summary>
    public const int NodeType = 6;
    /// <summary>枚举项不存在</summary>
    public const int NodeValue = 7;
    /// <summary>节点不存在</summary>
    public const int NodeAccess = 8;
    /// <summary>设备已被占用</summary>
    public const int AccessDenied = 9;
}
