/*
 * Lists the acquisition transport layers as BaseEnum instances with values 0 to 5. Several codes
 * differ from their field names in case, e.g. field Usb3V has code USB3V and field Xof has code
 * XOF.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 采集传输层类型
/// </summary>
public class TransportLayerType : BaseEnum
{
    public static readonly TransportLayerType GigE = new("GigE", 0, "千兆网");
    public static readonly TransportLayerType Usb3V = new("USB3V", 1, "USB3 Vision");
    public static readonly TransportLayerType CameraLink = new("CameraLink", 2, "Camera Link");
    public static readonly TransportLayerType Cxp = new("CXP", 3, "CoaXPress");
    public static readonly TransportLayerType Xof = new("XOF", 4, "光纤");
    public static readonly TransportLayerType Ieee1394 = new("IEEE1394", 5, "IEEE 1394");

    private TransportLayerType(string code, int value, string desc) : base(code, value, desc) { }
}
