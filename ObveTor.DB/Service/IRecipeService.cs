using Raynova.Baselib.Model.RecipeInfo;

namespace ObveTor.DB.Service;

/// <summary>
/// 配方数据库服务
/// </summary>
public interface IRecipeService
{
    /// <summary>
    /// 读取全部配方
    /// </summary>
    Task<List<Recipe>> GetAllAsync();
}
