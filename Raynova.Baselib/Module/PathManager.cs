namespace Raynova.Baselib.Module;

/// <summary>
/// 路径管理：配置在 Config/，模型在 Models/，图像在 SetImageConfig 给出的根目录。
/// </summary>
public class PathManager
{
    public PathManager(string rootFolder)
    {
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
        if (!string.IsNullOrWhiteSpace(imageRoot))
            ImageRoot = Path.Combine(RootFolder, imageRoot);
        if (!string.IsNullOrWhiteSpace(imageFormat))
            ImageFormat = imageFormat.TrimStart('.').ToLowerInvariant();
    }
}
