/*
 * Maps the on/off trigger mode between Raynova's TriggerMode Code and MyCamera's
 * MV_CAM_TRIGGER_MODE. Unknown input in either direction resolves to Off instead of throwing. A
 * null TriggerMode throws NullReferenceException when Code is read.
 */
using Raynova.Baselib.Enums.Optics;
using static ObveTor.Core.Cameras.Hik.MyCamera;

namespace ObveTor.Core.Extensions.Hik;

public static class MvCamTriggerModeExtensions
{
    public static MV_CAM_TRIGGER_MODE ToMv(this TriggerMode triggerMode)
    {
        return triggerMode.Code switch
        {
            "Off" => MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_OFF,
            "On" => MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON,
            _ => MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_OFF
        };
    }

    public static TriggerMode ToRaynova(this MV_CAM_TRIGGER_MODE mvTriggerMode)
    {
        return mvTriggerMode switch
        {
            MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_OFF => TriggerMode.Off,
            MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON => TriggerMode.On,
            _ => TriggerMode.Off
        };
    }
}
