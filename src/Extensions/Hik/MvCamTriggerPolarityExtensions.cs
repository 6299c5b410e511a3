/*
 * Maps trigger edge polarity between Raynova's TriggerPolarity Code and the Enums.Hik
 * MV_CAM_TRIGGER_POLARITY_TYPE. No static using of MyCamera is needed, because the SDK enum is
 * named through its Enums.Hik path.
 */
using Raynova.Baselib.Enums.Optics;

namespace ObveTor.Core.Extensions.Hik;

public static class MvCamTriggerPolarityExtensions
{
    public static Enums.Hik.MV_CAM_TRIGGER_POLARITY_TYPE ToMv(this TriggerPolarity polarity)
    {
        // Only "RisingEdge" and "FallingEdge" are recognised. Any other code, and in reverse any
        // other enum value, defaults to the rising edge. A null polarity throws at Code.
        return polarity.Code switch
        {
            "RisingEdge"  => Enums.Hik.MV_CAM_TRIGGER_POLARITY_TYPE.MV_TRIGGER_POLARITY_RISING,
            "FallingEdge" => Enums.Hik.MV_CAM_TRIGGER_POLARITY_TYPE.MV_TRIGGER_POLARITY_FALLING,
            _ => Enums.Hik.MV_CAM_TRIGGER_POLARITY_TYPE.MV_TRIGGER_POLARITY_RISING
        };
    }

    public static TriggerPolarity ToRaynova(this Enums.Hik.MV_CAM_TRIGGER_POLARITY_TYPE hikPolarity)
    {
        return hikPolarity switch
        {
            Enums.Hik.MV_CAM_TRIGGER_POLARITY_TYPE.MV_TRIGGER_POLARITY_RISING  => TriggerPolarity.RisingEdge,
            Enums.Hik.MV_CAM_TRIGGER_POLARITY_TYPE.MV_TRIGGER_POLARITY_FALLING => TriggerPolarity.FallingEdge,
            _ => TriggerPolarity.RisingEdge
        };
    }
}
