/*
 * Translates the frame-grabbing strategy between the Raynova GrabStrategy, keyed by its Code
 * string, and the SDK StreamGrabStrategy enum. The two switches mirror each other over the same
 * four strategies. For any other input, both directions throw ArgumentException naming the
 * offending parameter instead of picking a fallback.
 */
using MvCameraControl;
using Raynova.Baselib.Enums.Optics;

namespace ObveTor.Core.Extensions.Hik;

public static class GrabStrategyExtensions
{
    /// <summary>
    /// 将 Raynova 的 <see cref="GrabStrategy"/> 枚举值转换为海康 SDK 的
    /// <see cref="StreamGrabStrategy"/> 枚举值。
    /// </summary>
    public static StreamGrabStrategy ToMv(this GrabStrategy dalrezaStrategy)
    {
        // Null is rejected up front, so callers get ArgumentNullException rather than a
        // NullReferenceException from reading Code.
        if (dalrezaStrategy is null)
            throw new ArgumentNullException(nameof(dalrezaStrategy), "GrabStrategy 不能为 null。");

        // The comparison is exact, so a code such as "oneByOne" or one with padding falls to the
        // default arm and throws.
        return dalrezaStrategy.Code switch
        {
            "OneByOne"           => StreamGrabStrategy.OneByOne,
            "LatestImagesOnly"   => StreamGrabStrategy.LatestImagesOnly,
            "LatestImages"       => StreamGrabStrategy.LatestImages,
            "UpcomingImage"      => StreamGrabStrategy.UpcomingImage,
            _ => throw new ArgumentException($"未知的取流策略代码: {dalrezaStrategy.Code}", nameof(dalrezaStrategy))
        };
    }

    /// <summary>
    /// 将海康 SDK 的 <see cref="StreamGrabStrategy"/> 枚举值转换为
    /// Raynova 的 <see cref="GrabStrategy"/> 枚举值。
    /// </summary>
    public static GrabStrategy ToRaynova(this StreamGrabStrategy mvStrategy)
    {
        // Unlike the acquisition and trigger converters, an unlisted SDK value here throws instead
        // of defaulting.
        return mvStrategy switch
        {
            StreamGrabStrategy.OneByOne           => GrabStrategy.OneByOne,
            StreamGrabStrategy.LatestImagesOnly   => GrabStrategy.LatestImagesOnly,
            StreamGrabStrategy.LatestImages       => GrabStrategy.LatestImages,
            StreamGrabStrategy.UpcomingImage      => GrabStrategy.UpcomingImage,
            _ => throw new ArgumentException($"未知的取流策略: {mvStrategy}", nameof(mvStrategy))
        };
    }
}
