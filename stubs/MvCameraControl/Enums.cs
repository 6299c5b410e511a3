// Stand-in for the Hikrobot camera SDK (MvCameraControl): the enums its callers name.
namespace MvCameraControl;

/// <summary>
/// 传输层类型，可按位组合用于枚举设备
/// </summary>
[Flags]
public enum DeviceTLayerType : uint
{
    MvGigEDevice = 1 << 0,
    MvUsbDevice = 1 << 1,
    MvCameraLinkDevice = 1 << 2,
    MvGenTLCXPDevice = 1 << 3,
    MvGenTLXoFDevice = 1 << 4,
    MvVirGigEDevice = 1 << 5,
    MvVirUsbDevice = 1 << 6,
    MvGenTLGigEDevice = 1 << 7,
    MvGenTLCameraLinkDevice = 1 << 8,
}

/// <summary>
/// 设备访问模式；Monitor 只读，不占用设备
/// </summary>
public enum DeviceAccessMode
{
    MV_ACCESS_Undefined,
    MV_ACCESS_Exclusive,
    MV_ACCESS_ExclusiveWithSwitch,
    MV_ACCESS_Control,
    MV_ACCESS_ControlWithSwitch,
    MV_ACCESS_ControlSwitch,
    MV_ACCESS_Monitor,
}

/// <summary>
/// 主动取流（GetImageBuffer）的缓存策略
/// </summary>
public enum StreamGrabStrategy
{
    /// <summary>按到达顺序逐帧取，缓存为图像节点数</summary>
    OneByOne,
    /// <summary>只保留最新一帧</summary>
    LatestImagesOnly,
    /// <summary>保留最新的输出队列大小帧</summary>
    LatestImages,
    /// <summary>取调用之后到达的下一帧</summary>
    UpcomingImage,
}

/// <summary>
/// 取流异常类型
/// </summary>
public enum StreamExceptionType
{
    /// <summary>帧文件读不出，该帧丢弃</summary>
    AbnormalImage,
    /// <summary>取流缓存已满，最早的帧被丢弃</summary>
    ListOverflow,
}
