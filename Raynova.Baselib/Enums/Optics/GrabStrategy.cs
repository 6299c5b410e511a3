/*
 * Lists four frame grabbing strategies as BaseEnum instances with values 0 to 3: one by one, only
 * the newest frame, the newest several frames, and waiting for the next frame.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 取流策略
/// </summary>
public class GrabStrategy : BaseEnum
{
    public static readonly GrabStrategy OneByOne = new("OneByOne", 0, "逐帧");
    public static readonly GrabStrategy LatestImagesOnly = new("LatestImagesOnly", 1, "仅最新一帧");
    public static readonly GrabStrategy LatestImages = new("LatestImages", 2, "最新若干帧");
    public static readonly GrabStrategy UpcomingImage = new("UpcomingImage", 3, "等待下一帧");

    private GrabStrategy(string code, int value, string desc) : base(code, value, desc) { }
}
