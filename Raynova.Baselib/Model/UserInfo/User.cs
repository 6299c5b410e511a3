namespace Raynova.Baselib.Model.UserInfo;

/// <summary>
/// 系统用户
/// </summary>
public class User
{
    /// <summary>
    /// 密码哈希
    /// </summary>
    public string PasswordHash { get; set; } = string.Empty;
}
