using Raynova.Baselib.Enums.Optics;
using static ObveTor.Core.Cameras.Hik.MyCamera;

namespace ObveTor.Core.Extensions.Hik;

public static class MvCamTriggerSourceExtensions
{
    public static MV_CAM_TRIGGER_SOURCE ToMv(this TriggerSource source)
    {
        // With the SOFTWARE fallback, an unexpected code such as "Line4" selects the software
        // source instead of raising an error. A null source throws NullReferenceException at Code.
        return source.Code switch
        {
            "Line0"    => MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE0,
            "Line1"    => MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE1,
            "Line2"    => MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE2,
            "Line3"    => MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE3,
            "Software" => MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE,
            _ => MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE
        };
    }

    public static TriggerSource ToRaynova(this MV_CAM_TRIGGER_SOURCE hikSource)
    {
        return hikSource switch
        {
            MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE0    => TriggerSource.Line0,
            MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE1    => TriggerSource.Line1,
            MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE2    => TriggerSource.Line2,
            MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_LINE3    => TriggerSource.Line3,
            MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE => TriggerSource.Software,
            _ => TriggerSource.Software
        };
    }
}
