using Raynova.Baselib.Messaging.Messages.Camera;

namespace Raynova.Baselib.Messaging.Messages.Optics;

/// <summary>
/// 光学检测取图消息
/// </summary>
public class OpticalDetectPhotoGrabbedMessage(int cameraId, byte[] image) : PhotoCapturedMessageBase(cameraId, image);
