namespace Raynova.Baselib.Model.RecipeInfo;

/// <summary>
/// 光源配方
/// </summary>
public class LightRecipe
{
}
