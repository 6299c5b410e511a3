/*
 * Reads a JSON array file from the config directory into a list; a missing file is logged as a
 * warning and read as an empty list.
 */
using Newtonsoft.Json;
using Raynova.Baselib.Config;
using Raynova.Baselib.Logs;
using Raynova.Baselib.Module;

namespace ObveTor.DB.Service;

/// <summary>
/// 数据存储：每类文档一个 JSON 数组文件，放在配置目录 Config/ 下，与设置文件并列。
/// </summary>
public class JsonStore(PathManager pathManager)
{
    /// <summary>
    /// 读取文件中的全部文档；文件不存在时为空集合。
    /// </summary>
    public async Task<List<T>> ReadAllAsync<T>(string fileName)
    {
        var path = pathManager.GetConfigPath(fileName);
        if (!File.Exists(path))
        {
            Logger.Warning($"数据文件 {path} 不存在");
            return [];
        }

        // Uses the shared config JSON settings, so smart enums are read from their codes; a file
        // holding JSON null also gives an empty list.
        return JsonConvert.DeserializeObject<List<T>>(await File.ReadAllTextAsync(path), ConfigBase.JsonSettings) ?? [];
    }
}
