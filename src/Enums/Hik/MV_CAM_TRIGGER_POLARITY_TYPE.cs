namespace ObveTor.Core.Enums.Hik
{
    /// <summary>
    /// 外触发极性类型。Line trigger polarity
    /// </summary>
    public enum MV_CAM_TRIGGER_POLARITY_TYPE : uint
    {
        /// <summary>
        /// 上升沿触发，对应的电平为低电平。Trigger on rising edge, correspond to low level
        /// </summary>
        MV_TRIGGER_POLARITY_RISING = 0,

        /// <summary>
        /// 下降沿触发，对应的电平为高电平。Trigger on falling edge, correspond to high level
        /// </summary>
        MV_TRIGGER_POLARITY_FALLING = 1,

        /// <summary>
        /// 高电平触发。Trigger on high level
        /// </summary>
        MV_TRIGGER_POLARITY_HIGH = 2,

        /// <summary>
        /// 低电平触发。Trigger on low level
        /// </summary>
        MV_TRIGGER_POLARITY_LOW = 3,
    }
}
