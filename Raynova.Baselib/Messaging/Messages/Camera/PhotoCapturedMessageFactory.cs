/*
 * Picks the concrete photo-captured message subclass for a capture purpose and passes the camera
 * id and image through unchanged.
 */
using Raynova.Baselib.Enums.Optics;
using Raynova.Baselib.Messaging.Messages.Inspect;
using Raynova.Baselib.Messaging.Messages.Optics;

namespace Raynova.Baselib.Messaging.Messages.Camera;

/// <summary>
/// 按采集目的创建取图消息
/// </summary>
public static class PhotoCapturedMessageFactory
{
    public static PhotoCapturedMessageBase Create(CapturePurpose purpose, int cameraId, byte[] image)
    {
        if (purpose == CapturePurpose.Inspection)
            return new InspectionTakePhotoGrabbedMessage(cameraId, image);
        if (purpose == CapturePurpose.TrayBrowse)
            return new TrayBrowsePhotoGrabbedMessage(cameraId, image);
        if (purpose == CapturePurpose.TemplateExtract)
            return new TemplateExtractPhotoGrabbedMessage(cameraId, image);
        if (purpose == CapturePurpose.OpticalDetect)
            return new OpticalDetectPhotoGrabbedMessage(cameraId, image);
        // A purpose outside these four, including any enum value added later, throws instead of
        // falling back to a default message.
        throw new ArgumentException($"不支持的采集目的: {purpose}", nameof(purpose));
    }
}
