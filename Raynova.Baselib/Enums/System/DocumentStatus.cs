/*
 * Holds document (recipe) statuses as BaseEnum instances; only Current, with value 1, is defined.
 */
using Raynova.Baselib.Enums.Core;

namespace Raynova.Baselib.Enums.System;

/// <summary>
/// 文档（配方）状态
/// </summary>
public class DocumentStatus : BaseEnum
{
    /// <summary>
    /// 当前使用中
    /// </summary>
    public static readonly DocumentStatus Current = new("Current", 1, "当前");

    private DocumentStatus(string code, int value, string desc) : base(code, value, desc) { }
}
