using Raynova.Baselib.Messaging.Messages.Camera;

namespace Raynova.Baselib.Messaging.Messages.Optics;

/// <summary>
/// 料盘浏览取图消息
/// </summary>
public class TrayBrowsePhotoGrabbedMessage(int cameraId, byte[] image) : PhotoCapturedMessageBase(cameraId, image);
