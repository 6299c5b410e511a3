using Raynova.Baselib.Model.RecipeInfo;

namespace Raynova.Baselib.Config.Optics;

/// <summary>
/// 光源参数设置
/// </summary>
public class LightParameterSettings
{
    /// <summary>
    /// 获取指定相机的默认光源配方
    /// </summary>
    /// <param name="cameraId">相机序号</param>
    public LightRecipe GetDefaultRecipe(int cameraId)
    {
        return new LightRecipe();
    }

    /// <summary>
    /// 克隆光源参数
    /// </summary>
    public LightParameterSettings Clone()
    {
        return (LightParameterSettings)MemberwiseClone();
    }
}
