using Raynova.Baselib.Model.TrayInfo;

namespace ObveTor.DB.Service;

/// <summary>
/// 托盘模板数据库服务
/// </summary>
public interface ITrayTemplateService
{
    /// <summary>
    /// 读取全部托盘模板
    /// </summary>
    Task<List<TrayTemplate>> GetAllAsync();
}
