using Raynova.Baselib.Messaging.Messages.Camera;

namespace Raynova.Baselib.Messaging.Messages.Optics;

/// <summary>
/// 模板提取取图消息
/// </summary>
public class TemplateExtractPhotoGrabbedMessage(int cameraId, byte[] image) : PhotoCapturedMessageBase(cameraId, image);
