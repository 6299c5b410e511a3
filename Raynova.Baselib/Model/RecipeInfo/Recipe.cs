using Raynova.Baselib.Enums.System;
using Raynova.Baselib.Model.TrayInfo;

namespace Raynova.Baselib.Model.RecipeInfo;

/// <summary>
/// 配方：各相机的拍照参数及所用托盘模板
/// </summary>
public class Recipe
{
    /// <summary>
    /// 配方编号
    /// </summary>
    public string Id { get; set; } = string.Empty;

    /// <summary>
    /// 配方状态，当前配方为 DocumentStatus.Current
    /// </summary>
    public DocumentStatus? Status { get; set; }

    /// <summary>
    /// 相机配方，键为相机编号
    /// </summary>
    public Dictionary<int, CameraRecipe> CameraRecipes { get; set; } = new();

    /// <summary>
    /// 托盘模板
    /// </summary>
    public TrayTemplate? TrayTemplate { get; set; }
}
