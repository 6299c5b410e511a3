/*
 * Fills an existing captured-photo message in place, copying a subset of the fields of a
 * FrameMetadata.
 */
using Raynova.Baselib.Messaging.Messages.Camera;
using Raynova.Baselib.Model.Camera;

namespace ObveTor.Core.Extensions.Optics;

public static class PhotoCapturedMessageExtensions
{
    /// <summary>
    /// Generic over any PhotoCapturedMessageBase subtype, so the caller keeps its concrete message
    /// type. Neither argument is checked for null.
    /// </summary>
    public static void FromMetadata<T>(this T msg, FrameMetadata metadata) where T :  PhotoCapturedMessageBase
    {
        msg.ExposureTime =  metadata.ExposureTime;
        msg.Gain =  metadata.Gain;
        msg.AverageBrightness =  metadata.AverageBrightness;
        msg.Width =  metadata.Width;
        msg.Height =  metadata.Height;
        // FrameLen is narrowed with a checked cast, so a length above int.MaxValue throws
        // OverflowException rather than truncating.
        msg.FrameLength =  checked((int)metadata.FrameLen);
        msg.PixelType = metadata.PixelType;
        msg.FrameNum = metadata.FrameNum;
        msg.TriggerIndex = metadata.TriggerIndex;
    }
}
