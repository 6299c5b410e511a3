using ObveTor.DB.Service;

using Raynova.Baselib.Enums.System;
using Raynova.Baselib.Model.RecipeInfo;
using Raynova.Baselib.Model.TrayInfo;

namespace ObveTor.Core.Manager;

public class RecipeManage(IRecipeService recipeService, ITrayTemplateService trayTemplateService)
{
    private List<Recipe> _recipes = [];
    private List<TrayTemplate> _trayTemplates = [];
    public IReadOnlyList<Recipe> Recipes => _recipes;
    public IReadOnlyList<TrayTemplate> TrayTemplates => _trayTemplates;

    /// <summary>
    /// The current recipe is taken from the cached list, so status changes made elsewhere show up
    /// only after a refresh. When several recipes are marked current, the first one wins.
    /// </summary>
    public Recipe? Current => _recipes.FirstOrDefault(r => r.Status == DocumentStatus.Current);

    public async Task LoadAsync()
    {
        // Each call replaces the whole list instead of merging into it, so readers still holding
        // the old list keep a consistent snapshot.
        _recipes = await recipeService.GetAllAsync();
        _trayTemplates = await trayTemplateService.GetAllAsync();
    }

    public async Task RefreshRecipesAsync()
    {
        _recipes = await recipeService.GetAllAsync();
    }

    public async Task RefreshTrayTemplateAsync()
    {
        _trayTemplates = await trayTemplateService.GetAllAsync();
    }
}
