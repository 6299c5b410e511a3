/*
 * Maps exposure auto mode between the Raynova ExposureAutoMode Code and MyCamera's
 * MV_CAM_EXPOSURE_AUTO_MODE. Off, Once and Continuous correspond one-to-one. Anything
 * unrecognised, in either direction, becomes Off, so these converters never throw on an unknown
 * value.
 */
using Raynova.Baselib.Enums.Optics;
using static ObveTor.Core.Cameras.Hik.MyCamera;

namespace ObveTor.Core.Extensions.Hik;

public static class MvCamExposureAutoModeExtensions
{
    /// <summary>
    /// A null exposureAutoMode throws NullReferenceException at Code. An unknown code such as
    /// "Auto" yields MV_EXPOSURE_AUTO_MODE_OFF rather than an error.
    /// </summary>
    public static MV_CAM_EXPOSURE_AUTO_MODE ToMv(this ExposureAutoMode exposureAutoMode)
    {
        return exposureAutoMode.Code switch
        {
            "Off"        => MV_CAM_EXPOSURE_AUTO_MODE.MV_EXPOSURE_AUTO_MODE_OFF,
            "Once"       => MV_CAM_EXPOSURE_AUTO_MODE.MV_EXPOSURE_AUTO_MODE_ONCE,
            "Continuous" => MV_CAM_EXPOSURE_AUTO_MODE.MV_EXPOSURE_AUTO_MODE_CONTINUOUS,
            _ => MV_CAM_EXPOSURE_AUTO_MODE.MV_EXPOSURE_AUTO_MODE_OFF
        };
    }

    public static ExposureAutoMode ToRaynova(this MV_CAM_EXPOSURE_AUTO_MODE mvExposureAutoMode)
    {
        return mvExposureAutoMode switch
        {
            MV_CAM_EXPOSURE_AUTO_MODE.MV_EXPOSURE_AUTO_MODE_OFF        => ExposureAutoMode.Off,
            MV_CAM_EXPOSURE_AUTO_MODE.MV_EXPOSURE_AUTO_MODE_ONCE       => ExposureAutoMode.Once,
            MV_CAM_EXPOSURE_AUTO_MODE.MV_EXPOSURE_AUTO_MODE_CONTINUOUS => ExposureAutoMode.Continuous,
            _ => ExposureAutoMode.Off
        };
    }
}
