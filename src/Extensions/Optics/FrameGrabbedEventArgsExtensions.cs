/*
 * Builds a new FrameMetadata from a grabbed-frame event. Most fields come from args.CameraFrame,
 * the size and pixel type from its Image, and the capture purpose from the event itself. The
 * result has the shape that PhotoCapturedMessageExtensions.FromMetadata reads from.
 */
using Raynova.Baselib.Model.Camera;

namespace ObveTor.Core.Extensions.Optics;

public static class FrameGrabbedEventArgsExtensions
{
    public static FrameMetadata ToMetadata(this IFrameGrabbedEventArgs args)
    {
        // Only args itself is checked; a null CameraFrame or Image throws NullReferenceException
        // during initialisation.
        ArgumentNullException.ThrowIfNull(args);
        // Width and Height are narrowed in a checked context, so a dimension above int.MaxValue
        // throws OverflowException instead of wrapping to a negative number. Every other field is
        // copied as is.
        return new FrameMetadata
        {
            FrameNum = args.CameraFrame.FrameNum,
            DevTimeStamp = args.CameraFrame.DevTimeStamp,
            HostTimeStamp = args.CameraFrame.HostTimeStamp,
            FrameLen = args.CameraFrame.FrameLen,
            SecondCount = args.CameraFrame.SecondCount,
            CycleCount = args.CameraFrame.CycleCount,
            CycleOffset = args.CameraFrame.CycleOffset,
            Gain = args.CameraFrame.Gain,
            ExposureTime = args.CameraFrame.ExposureTime,
            AverageBrightness = args.CameraFrame.AverageBrightness,
            Red = args.CameraFrame.Red,
            Green = args.CameraFrame.Green,
            Blue = args.CameraFrame.Blue,
            FrameCount = args.CameraFrame.FrameCount,
            TriggerIndex = args.CameraFrame.TriggerIndex,
            Input = args.CameraFrame.Input,
            Output = args.CameraFrame.Output,
            OffsetX = args.CameraFrame.OffsetX,
            OffsetY = args.CameraFrame.OffsetY,
            LostPacket = args.CameraFrame.LostPacket,
            Width = checked((int)args.CameraFrame.Image.Width),
            Height = checked((int)args.CameraFrame.Image.Height),
            PixelType = args.CameraFrame.Image.PixelType,
            CapturePurpose = args.CapturePurpose
        };
    }
}
