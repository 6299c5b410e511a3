/*
 * Base for settings objects stored as JSON under the config directory. A subclass names its file,
 * Load fills the existing instance from that file, and Save writes the whole instance back. The
 * shared JsonSettings are also used for data files, so smart enums are written as their codes
 * everywhere.
 */
using Newtonsoft.Json;
using Raynova.Baselib.Enums.Core;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Module;

namespace Raynova.Baselib.Config;

/// <summary>
/// 配置基类：以 JSON 保存在 Config/&lt;FileName&gt;。
/// </summary>
public abstract class ConfigBase
{
    /// <summary>
    /// 配置与数据文件共用的 JSON 设置：智能枚举写作编码，集合整体替换。
    /// </summary>
    public static readonly JsonSerializerSettings JsonSettings = new()
    {
        Formatting = Formatting.Indented,
        ObjectCreationHandling = ObjectCreationHandling.Replace,
        Converters = { new BaseEnumJsonConverter() }
    };

    protected ConfigBase() { }

    protected ConfigBase(PathManager pathManager)
    {
        PathManager = pathManager;
    }

    /// <summary>
    /// 路径管理器
    /// </summary>
    [JsonIgnore]
    public PathManager PathManager { get; private set; }

    /// <summary>
    /// 配置文件名
    /// </summary>
    protected abstract string FileName { get; }

    /// <summary>
    /// 配置文件路径
    /// </summary>
    [JsonIgnore]
    public string FilePath => PathManager.GetConfigPath(FileName);

    /// <summary>
    /// 读取配置文件；文件不存在时保留默认值。
    /// </summary>
    public void Load()
    {
        if (!File.Exists(FilePath))
        {
            Logger.Warning($"配置文件 {FilePath} 不存在，使用默认值");
            return;
        }

        // PopulateObject overwrites only the properties present in the file and keeps defaults for
        // the rest. With Replace, a collection from the file replaces the default collection
        // instead of being appended to it.
        JsonConvert.PopulateObject(File.ReadAllText(FilePath), this, JsonSettings);
    }

    /// <summary>
    /// 写入配置文件
    /// </summary>
    public void Save()
    {
        // Creates the config directory if needed before writing.
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonConvert.SerializeObject(this, JsonSettings));
    }
}
