using Compunet.YoloSharp.Data;
using System.Globalization;

namespace Raynova.Baselib.Extensions.Ai;

/// <summary>
/// YOLO 结果保存扩展
/// </summary>
public static class YoloResultSaveExtensions
{
    /// <summary>
    /// 把检测结果写在图像旁（同名 .txt），每个检测一行：类别号 名称 置信度 X Y 宽 高。
    /// </summary>
    /// <param name="result">检测结果</param>
    /// <param name="imagePath">图像路径</param>
    public static void Save(this YoloResult<Detection> result, string imagePath)
    {
        var lines = result.Select(d => string.Format(CultureInfo.InvariantCulture, "{0} {1} {2:0.####} {3} {4} {5} {6}",
            d.Name.Id, d.Name.Name, d.Confidence, d.Bounds.X, d.Bounds.Y, d.Bounds.Width, d.Bounds.Height));
        File.WriteAllLines(Path.ChangeExtension(imagePath, ".txt"), lines);
    }
}
