/*
 * Lists the capture purposes as BaseEnum instances with values 0 to 3: inspection, tray browsing,
 * template extraction and optical detection. Each carries only code, value and description.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.Optics;

/// <summary>
/// 采集目的，决定帧发成哪种取图消息
/// </summary>
public class CapturePurpose : BaseEnum
{
    public static readonly CapturePurpose Inspection = new("Inspection", 0, "检测");
    public static readonly CapturePurpose TrayBrowse = new("TrayBrowse", 1, "料盘浏览");
    public static readonly CapturePurpose TemplateExtract = new("TemplateExtract", 2, "模板提取");
    public static readonly CapturePurpose OpticalDetect = new("OpticalDetect", 3, "光学检测");

    private CapturePurpose(string code, int value, string desc) : base(code, value, desc) { }
}
