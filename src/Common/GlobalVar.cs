namespace ObveTor.Core.Common;

/// <summary>
/// 全局变量
/// </summary>
public class GlobalVar
{
}
