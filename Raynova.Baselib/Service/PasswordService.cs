/*
 * Keeps an encryptor, the user dictionary and a super-user name for password handling.
 */
using Raynova.Baselib.Model.UserInfo;

namespace Raynova.Baselib.Service;

/// <summary>
/// 密码服务
/// </summary>
public class PasswordService
{
    private readonly IEncryptor _encryptor;

    /// <summary>
    /// The dictionary is stored by reference, so user changes made through it are seen by every
    /// holder of the same instance.
    /// </summary>
    private readonly Dictionary<string, User> _users;

    private readonly string _superUser;

    /// <param name="encryptor">加密器</param>
    /// <param name="users">用户集合，与 CommonSettings.Users 共用</param>
    /// <param name="superUser">超级用户名</param>
    public PasswordService(IEncryptor encryptor, Dictionary<string, User> users, string superUser)
    {
        _encryptor = encryptor;
        _users = users;
        _superUser = superUser;
    }
}
