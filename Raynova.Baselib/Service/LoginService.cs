using Raynova.Baselib.Model.UserInfo;

namespace Raynova.Baselib.Service;

/// <summary>
/// 登录服务
/// </summary>
public class LoginService
{
    private readonly IEncryptor _encryptor;

    private readonly Dictionary<string, User> _users;

    /// <param name="encryptor">加密器</param>
    /// <param name="users">用户集合，与 CommonSettings.Users 共用</param>
    public LoginService(IEncryptor encryptor, Dictionary<string, User> users)
    {
        _encryptor = encryptor;
        _users = users;
    }
}
