/*
 * Serves all tray templates by reading traytemplates.json through the shared JSON store, so a
 * missing file gives an empty list.
 */
using Raynova.Baselib.Model.TrayInfo;

namespace ObveTor.DB.Service;

/// <summary>
/// 托盘模板服务：读取 Config/traytemplates.json
/// </summary>
public class TrayTemplateService(JsonStore store) : ITrayTemplateService
{
    public Task<List<TrayTemplate>> GetAllAsync() => store.ReadAllAsync<TrayTemplate>("traytemplates.json");
}
