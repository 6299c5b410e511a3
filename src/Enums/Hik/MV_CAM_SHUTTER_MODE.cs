namespace ObveTor.Core.Enums.Hik
{
    /// <summary>
    /// 快门模式。Shutter mode
    /// </summary>
    public enum MV_CAM_SHUTTER_MODE : uint
    {
        /// <summary>
        /// 自动快门。Auto shutter
        /// </summary>
        MV_SHUTTER_MODE_AUTO = 0,

        /// <summary>
        /// 手动快门。Manual shutter
        /// </summary>
        MV_SHUTTER_MODE_MANUAL = 1,

        /// <summary>
        /// 慢速快门模式，90-95%大脚印。SlowLimit shutter,90-95%big footprint
        /// </summary>
        MV_SHUTTER_MODE_SLOW = 2,

        /// <summary>
        /// 快速快门模式，80-85%最快速度。FastLimit shutter,80-85% fastest speed
        /// </summary>
        MV_SHUTTER_MODE_FAST = 3,
    }
}
