/*
 * Lets Newtonsoft.Json read and write any smart enum as its code string.
 */
using Newtonsoft.Json;

namespace Raynova.Baselib.Enums.Core;

/// <summary>
/// 智能枚举在 JSON 中写作其编码。
/// </summary>
public class BaseEnumJsonConverter : JsonConverter
{
    public override bool CanConvert(Type objectType) => typeof(BaseEnum).IsAssignableFrom(objectType);

    public override object? ReadJson(JsonReader reader, Type objectType, object? existingValue, JsonSerializer serializer)
    {
        if (reader.TokenType == JsonToken.Null)
            return null;
        var code = reader.Value?.ToString();
        // Calls OfCode for the concrete enum type through reflection. An unknown code throws
        // instead of yielding null, so a mistyped code in a JSON file fails the read.
        return typeof(BaseEnum).GetMethod(nameof(BaseEnum.OfCode))!.MakeGenericMethod(objectType)
                   .Invoke(null, [code])
               ?? throw new JsonSerializationException($"{objectType.Name} 没有编码 {code}");
    }

    public override void WriteJson(JsonWriter writer, object? value, JsonSerializer serializer)
    {
        // A null enum is written as JSON null.
        writer.WriteValue(((BaseEnum?)value)?.Code);
    }
}
