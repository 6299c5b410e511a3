/*
 * Resolves every file location from one root folder. Config and model paths are fixed subfolders
 * of the root. Image paths hang off ImageRoot and ImageFormat, which default to "Images" and "png"
 * and can be replaced by SetImageConfig, so images saved afterwards follow the new settings.
 * Snapshot paths create their folder and avoid existing files. Saving-image paths are only built,
 * with a date folder from the local clock.
 */
using Raynova.Baselib.Enums.Common;

namespace Raynova.Baselib.Module;

/// <summary>
/// 路径管理：配置在 Config/，模型在 Models/，图像在 SetImageConfig 给出的根目录。
/// </summary>
public class PathManager
{
    public PathManager(string rootFolder)
    {
        // GetFullPath fixes the root at construction, so a relative root is resolved against the
        // working directory at that moment rather than on each later call.
        RootFolder = Path.GetFullPath(rootFolder);
        ImageRoot = Path.Combine(RootFolder, "Images");
    }

    /// <summary>
    /// 程序根目录
    /// </summary>
    public string RootFolder { get; }

    /// <summary>
    /// 图像根目录
    /// </summary>
    public string ImageRoot { get; private set; }

    /// <summary>
    /// 图像格式（扩展名，不带点）
    /// </summary>
    public string ImageFormat { get; private set; } = "png";

    public string GetConfigPath(string fileName) => Path.Combine(RootFolder, "Config", fileName);

    public string GetModelPath(string fileName) => Path.Combine(RootFolder, "Models", fileName);

    /// <summary>
    /// 设置图像根目录与格式；相对目录以程序根目录为基准。
    /// </summary>
    public void SetImageConfig(string imageRoot, string imageFormat)
    {
        // Blank values leave the current setting unchanged. Path.Combine returns imageRoot itself
        // when it is rooted, so an absolute directory replaces the root rather than being nested
        // under it.
        if (!string.IsNullOrWhiteSpace(imageRoot))
            ImageRoot = Path.Combine(RootFolder, imageRoot);
        // Example: ".JPG" becomes "jpg", matching the dot the path builders add.
        if (!string.IsNullOrWhiteSpace(imageFormat))
            ImageFormat = imageFormat.TrimStart('.').ToLowerInvariant();
    }

    /// <summary>
    /// 生成新的截图文件路径：&lt;ImageRoot&gt;/Snapshot/Camera&lt;id&gt;/&lt;yyyyMMdd_HHmmss_fff&gt;.&lt;ImageFormat&gt;，
    /// 同名文件已存在时加序号，不会覆盖之前的截图。
    /// </summary>
    public string GenerateSnapshotPath(int cameraId)
    {
        var folder = Path.Combine(ImageRoot, "Snapshot", $"Camera{cameraId}");
        Directory.CreateDirectory(folder);
        var name = DateTime.Now.ToString("yyyyMMdd_HHmmss_fff");
        var path = Path.Combine(folder, $"{name}.{ImageFormat}");
        // Two snapshots in the same millisecond get name.ext, then name_1.ext, then name_2.ext.
        // This check-then-return is not atomic across concurrent callers.
        for (var n = 1; File.Exists(path); n++)
            path = Path.Combine(folder, $"{name}_{n}.{ImageFormat}");
        return path;
    }

    /// <summary>
    /// 检测图保存路径：&lt;ImageRoot&gt;/SavingImage/&lt;yyyyMMdd&gt;/&lt;产品(托盘号)&gt;/&lt;工位&gt;/&lt;检测面&gt;/&lt;穴位&gt;[_d].&lt;ImageFormat&gt;，
    /// 标注图以 _d 结尾。只拼路径，不建目录。
    /// </summary>
    public string GetSavingImagePath(int workstation, string trayId, int index, SurfaceType surface, bool needLabel)
    {
        // An empty or null tray id groups images under "NoTray".
        var product = string.IsNullOrEmpty(trayId) ? "NoTray" : trayId;
        var file = needLabel ? $"{index}_d.{ImageFormat}" : $"{index}.{ImageFormat}";
        // The date folder uses the time of this call, not of capture, so a call just after
        // midnight lands in the next day's folder.
        return Path.Combine(ImageRoot, "SavingImage", DateTime.Now.ToString("yyyyMMdd"), product,
            workstation.ToString(), surface.Code, file);
    }
}
