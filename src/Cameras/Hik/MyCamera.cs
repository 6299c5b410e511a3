namespace ObveTor.Core.Cameras.Hik;

/// <summary>
/// 海康相机参数节点的枚举值
/// </summary>
public static class MyCamera
{
    /// <summary>
    /// 采集模式。Acquisition mode
    /// </summary>
    public enum MV_CAM_ACQUISITION_MODE : uint
    {
        /// <summary>
        /// 单帧模式。Single frame mode
        /// </summary>
        MV_ACQ_MODE_SINGLE = 0,

        /// <summary>
        /// 多帧模式。Multi frame mode
        /// </summary>
        MV_ACQ_MODE_MUTLI = 1,

        /// <summary>
        /// 连续采集模式。Continuous mode
        /// </summary>
        MV_ACQ_MODE_CONTINUOUS = 2,
    }

    /// <summary>
    /// 自动曝光模式。Exposure auto mode
    /// </summary>
    public enum MV_CAM_EXPOSURE_AUTO_MODE : uint
    {
        /// <summary>
        /// 关闭。Off
        /// </summary>
        MV_EXPOSURE_AUTO_MODE_OFF = 0,

        /// <summary>
        /// 一次。Once
        /// </summary>
        MV_EXPOSURE_AUTO_MODE_ONCE = 1,

        /// <summary>
        /// 连续。Continuous
        /// </summary>
        MV_EXPOSURE_AUTO_MODE_CONTINUOUS = 2,
    }

    /// <summary>
    /// 触发模式。Trigger mode
    /// </summary>
    public enum MV_CAM_TRIGGER_MODE : uint
    {
        /// <summary>
        /// 关闭。Off
        /// </summary>
        MV_TRIGGER_MODE_OFF = 0,

        /// <summary>
        /// 打开。On
        /// </summary>
        MV_TRIGGER_MODE_ON = 1,
    }

    /// <summary>
    /// 触发源。Trigger source
    /// </summary>
    public enum MV_CAM_TRIGGER_SOURCE : uint
    {
        /// <summary>
        /// 线路0。Line0
        /// </summary>
        MV_TRIGGER_SOURCE_LINE0 = 0,

        /// <summary>
        /// 线路1。Line1
        /// </summary>
        MV_TRIGGER_SOURCE_LINE1 = 1,

        /// <summary>
        /// 线路2。Line2
        /// </summary>
        MV_TRIGGER_SOURCE_LINE2 = 2,

        /// <summary>
        /// 线路3。Line3
        /// </summary>
        MV_TRIGGER_SOURCE_LINE3 = 3,

        /// <summary>
        /// 软触发。Software
        /// </summary>
        MV_TRIGGER_SOURCE_SOFTWARE = 4,
    }
}
