namespace Raynova.Baselib.Service;

/// <summary>
/// 加密器
/// </summary>
public class Encryptor : IEncryptor
{
}
