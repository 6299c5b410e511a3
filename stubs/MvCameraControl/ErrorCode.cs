// Stand-in for the Hikrobot camera SDK (MvCameraControl): the return codes this stand-in gives.
namespace MvCameraControl;

/// <summary>
/// 返回码：0 成功，其余为错误
/// </summary>
internal static class ErrorCode
{
    public const int Ok = 0;
    /// <summary>设备不存在或已释放</summary>
    public const int Handle = unchecked((int)0x80000000);
    /// <summary>调用顺序错误（SDK 未初始化、设备未打开、未在取流）</summary>
    public const int CallOrder = unchecked((int)0x80000003);
    /// <summary>参数错误</summary>
    public const int Parameter = unchecked((int)0x80000004);
    /// <summary>超时无数据</summary>
    public const int NoData = unchecked((int)0x80000007);
    /// <summary>当前状态不允许（如非软触发时软触发）</summary>
    public const int Precondition = unchecked((int)0x80000008);
    /// <summary>节点类型不符</summary>
    public const int NodeType = unchecked((int)0x80000103);
    /// <summary>枚举项不存在</summary>
    public const int NodeValue = unchecked((int)0x80000105);
    /// <summary>节点不存在</summary>
    public const int NodeAccess = unchecked((int)0x80000106);
    /// <summary>设备已被占用</summary>
    public const int AccessDenied = unchecked((int)0x80000203);
}
