/*
 * Maps shutter mode between the Raynova ShutterMode and the Enums.Hik MV_CAM_SHUTTER_MODE, which
 * both signatures name by its qualified path. In the forward direction Global pairs with
 * MV_SHUTTER_MODE_AUTO and Rolling with MV_SHUTTER_MODE_MANUAL.
 */
using Raynova.Baselib.Enums.Optics;
using static ObveTor.Core.Cameras.Hik.MyCamera;

namespace ObveTor.Core.Extensions.Hik;

public static class MvCamShutterModeExtensions
{
    public static Enums.Hik.MV_CAM_SHUTTER_MODE ToMv(this ShutterMode shutterMode)
    {
        return shutterMode.Code switch
        {
            "Global" => Enums.Hik.MV_CAM_SHUTTER_MODE.MV_SHUTTER_MODE_AUTO,
            "Rolling" => Enums.Hik.MV_CAM_SHUTTER_MODE.MV_SHUTTER_MODE_MANUAL,
            _ => Enums.Hik.MV_CAM_SHUTTER_MODE.MV_SHUTTER_MODE_AUTO
        };
    }

    public static ShutterMode ToRaynova(this Enums.Hik.MV_CAM_SHUTTER_MODE mvShutterMode)
    {
        // Four SDK values fold onto two: SLOW joins MANUAL as Rolling, and FAST joins AUTO as
        // Global. Unlisted values default to Global. A round trip from FAST therefore goes to
        // Global and comes back as AUTO.
        return mvShutterMode switch
        {
            Enums.Hik.MV_CAM_SHUTTER_MODE.MV_SHUTTER_MODE_AUTO   => ShutterMode.Global,
            Enums.Hik.MV_CAM_SHUTTER_MODE.MV_SHUTTER_MODE_MANUAL => ShutterMode.Rolling,
            Enums.Hik.MV_CAM_SHUTTER_MODE.MV_SHUTTER_MODE_SLOW   => ShutterMode.Rolling,
            Enums.Hik.MV_CAM_SHUTTER_MODE.MV_SHUTTER_MODE_FAST   => ShutterMode.Global,
            _ => ShutterMode.Global
        };
    }
}
