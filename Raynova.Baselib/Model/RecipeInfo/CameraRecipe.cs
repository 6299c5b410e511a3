namespace Raynova.Baselib.Model.RecipeInfo;

/// <summary>
/// 相机配方
/// </summary>
public class CameraRecipe
{
    /// <summary>
    /// 曝光时间（μs）
    /// </summary>
    public long ExposureTime { get; set; }

    /// <summary>
    /// 物距（mm）
    /// </summary>
    public double ObjectDistance { get; set; }
}
