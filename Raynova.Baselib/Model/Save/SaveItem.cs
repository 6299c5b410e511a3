using Compunet.YoloSharp.Data;
using Raynova.Baselib.Enums.Common;
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Enums.Tray;
using Raynova.Baselib.Model.Optics;

namespace Raynova.Baselib.Model.Save;

/// <summary>
/// 保存缓冲中的一项：一张检测图及其结果
/// </summary>
public class SaveItem
{
    /// <summary>
    /// 保存类别
    /// </summary>
    public SaveCategory Category { get; init; }

    /// <summary>
    /// 原始像素数据
    /// </summary>
    public byte[] Image { get; init; }

    /// <summary>
    /// 像素格式
    /// </summary>
    public PixelType PixelType { get; init; }

    public int Width { get; init; }

    public int Height { get; init; }

    /// <summary>
    /// 时间戳（Ticks）
    /// </summary>
    public long Timestamp { get; init; }

    /// <summary>
    /// 工位（相机）编号
    /// </summary>
    public int WorkstationId { get; init; }

    /// <summary>
    /// 托盘号
    /// </summary>
    public string TrayId { get; init; }

    /// <summary>
    /// 穴位序号
    /// </summary>
    public int WorkpieceIndex { get; init; }

    /// <summary>
    /// 检测面
    /// </summary>
    public SurfaceType SurfaceType { get; init; }

    /// <summary>
    /// 检测结论
    /// </summary>
    public InspectStatus Status { get; init; }

    /// <summary>
    /// YOLO 检测结果
    /// </summary>
    public YoloResult<Detection> Result { get; init; }

    /// <summary>
    /// 相机元数据（入队时的快照）
    /// </summary>
    public CameraMetaData MetaData { get; init; }

    /// <summary>
    /// 占用缓冲的字节数（图像数据长度）
    /// </summary>
    public long Bytes => Image?.Length ?? 0;
}
