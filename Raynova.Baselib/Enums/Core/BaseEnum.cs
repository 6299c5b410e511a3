/*
 * Base for smart enums. Each subclass declares its values as public static readonly fields, and
 * lookups by code or value scan them in declaration order. The reflected list is built once per
 * type and cached, so every later lookup reuses it.
 */
using System.Collections.Concurrent;
using System.Reflection;

namespace Raynova.Baselib.Enums.Core;

/// <summary>
/// 智能枚举基类：每个枚举类以静态实例列出取值，按编码或数值查找。
/// </summary>
public abstract class BaseEnum
{
    /// <summary>
    /// Per-type cache of the reflected instances, shared across threads.
    /// </summary>
    private static readonly ConcurrentDictionary<Type, BaseEnum[]> Catalogue = new();

    protected BaseEnum(string code, int value, string desc)
    {
        Code = code;
        Value = value;
        Desc = desc;
    }

    /// <summary>
    /// 编码
    /// </summary>
    public string Code { get; }

    /// <summary>
    /// 数值
    /// </summary>
    public int Value { get; }

    /// <summary>
    /// 描述
    /// </summary>
    public string Desc { get; }

    /// <summary>
    /// 枚举类 T 的全部静态实例，按声明顺序。
    /// </summary>
    public static IReadOnlyList<T> GetAll<T>() where T : BaseEnum
    {
        // Only public static fields declared on the type itself, whose field type is that enum
        // type, are collected. A new list is returned on each call, so callers cannot change the
        // cache.
        return Catalogue.GetOrAdd(typeof(T), type => type
                .GetFields(BindingFlags.Public | BindingFlags.Static | BindingFlags.DeclaredOnly)
                .Where(f => type.IsAssignableFrom(f.FieldType))
                .Select(f => (BaseEnum)f.GetValue(null)!)
                .ToArray())
            .Cast<T>()
            .ToList();
    }

    /// <summary>
    /// 按编码查找，找不到返回 null。
    /// </summary>
    public static T? OfCode<T>(string? code) where T : BaseEnum
    {
        // The code match is exact and case sensitive; if two values share a code, the first
        // declared wins.
        return GetAll<T>().FirstOrDefault(e => e.Code == code);
    }

    /// <summary>
    /// 按数值查找，找不到返回 null。
    /// </summary>
    public static T? OfValue<T>(int value) where T : BaseEnum
    {
        return GetAll<T>().FirstOrDefault(e => e.Value == value);
    }

    public override string ToString() => Code;
}
