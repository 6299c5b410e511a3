using ObveTor.DB.Service;
using Raynova.Baselib.Enums.System;
using Raynova.Baselib.Model.RecipeInfo;
using Raynova.Baselib.Model.TrayInfo;

namespace ObveTor.Core.manager;

/// <summary>
/// 配方管理
/// </summary>
public class RecipeManage
{
    /// <summary>
    /// 配方数据库服务
    /// </summary>
    private readonly IRecipeService _recipeService;

    /// <summary>
    /// 托盘模板数据库服务
    /// </summary>
    private readonly ITrayTemplateService _trayTemplateService;

    /// <summary>
    /// 配方集合
    /// </summary>
    private List<Recipe> _recipes = [];

    /// <summary>
    /// 模板集合
    /// </summary>
    private List<TrayTemplate> _trayTemplates = [];

    /// <summary>
    /// 初始化
    /// </summary>
    /// <param name="recipeService">配方数据库服务</param>
    /// <param name="trayTemplateService">托盘模板数据库服务</param>
    public RecipeManage(IRecipeService recipeService, ITrayTemplateService trayTemplateService)
    {
        _recipeService = recipeService;
        _trayTemplateService = trayTemplateService;
    }

    /// <summary>
    /// 配方集合
    /// </summary>
    public IReadOnlyList<Recipe> Recipes => _recipes;

    /// <summary>
    /// 模板集合
    /// </summary>
    public IReadOnlyList<TrayTemplate> TrayTemplates => _trayTemplates;

    /// <summary>
    /// 当前配方
    /// </summary>
    public Recipe? Current => _recipes.FirstOrDefault(r => r.Status == DocumentStatus.Current);

    /// <summary>
    /// 加载所有配方和模板
    /// </summary>
    public async Task LoadAsync()
    {
        // Recipes and templates are loaded one after the other and each list is replaced as a
        // whole, so readers see either the old list or the new one.
        _recipes = await _recipeService.GetAllAsync();
        _trayTemplates = await _trayTemplateService.GetAllAsync();
    }

    /// <summary>
    /// 强制刷新配方缓存
    /// </summary>
    public async Task RefreshRecipesAsync()
    {
        // Only recipes are reloaded; templates keep their cached list.
        _recipes = await _recipeService.GetAllAsync();
    }

    /// <summary>
    /// 强制刷新模板缓存
    /// </summary>
    public async Task RefreshTrayTemplateAsync()
    {
        _trayTemplates = await _trayTemplateService.GetAllAsync();
    }
}
