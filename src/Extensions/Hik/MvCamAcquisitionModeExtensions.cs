/*
 * Maps acquisition mode between the Raynova AcquisitionMode Code and the MV_CAM_ACQUISITION_MODE
 * enum nested in MyCamera, which the static using brings into scope. Neither direction throws on
 * unknown input: both fall back to continuous acquisition.
 */
using Raynova.Baselib.Enums.Optics;
using static ObveTor.Core.Cameras.Hik.MyCamera;

namespace ObveTor.Core.Extensions.Hik;

public static class MvCamAcquisitionModeExtensions
{
    /// <summary>
    /// There is no null check, so a null mode throws NullReferenceException at mode.Code.
    /// "MultiFrame" maps to MV_ACQ_MODE_MUTLI.
    /// </summary>
    public static MV_CAM_ACQUISITION_MODE ToMv(this AcquisitionMode mode)
    {
        return mode.Code switch
        {
            "SingleFrame" => MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_SINGLE,
            "MultiFrame"  => MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_MUTLI,
            "Continuous"  => MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_CONTINUOUS,
            _ => MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_CONTINUOUS
        };
    }

    public static AcquisitionMode ToRaynova(this MV_CAM_ACQUISITION_MODE mode)
    {
        return mode switch
        {
            MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_SINGLE => AcquisitionMode.SingleFrame,
            MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_MUTLI => AcquisitionMode.MultiFrame,
            MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_CONTINUOUS => AcquisitionMode.Continuous,
            _ => AcquisitionMode.Continuous
        };
    }
}
