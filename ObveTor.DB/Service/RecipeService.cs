/*
 * Serves all recipes by reading recipes.json through the shared JSON store, so the result is empty
 * when that file is absent.
 */
using Raynova.Baselib.Model.RecipeInfo;

namespace ObveTor.DB.Service;

/// <summary>
/// 配方服务：读取 Config/recipes.json
/// </summary>
public class RecipeService(JsonStore store) : IRecipeService
{
    public Task<List<Recipe>> GetAllAsync() => store.ReadAllAsync<Recipe>("recipes.json");
}
