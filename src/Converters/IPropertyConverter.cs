using System.Reflection;
using System.Text.Json;

namespace Talrinix.Optimizely.AIAssistant.Converters;

/// <summary>
/// Turns the JSON an assistant sends into a property value, and a value into JSON, and tells the
/// assistant how to write the value.
/// </summary>
public interface IPropertyConverter
{
    object? Convert(JsonElement value, PropertyInfo property);

    /// <summary>
    /// The value as JSON text.
    /// </summary>
    string ConvertValueToJson(object? value, JsonSerializerOptions options);

    string GetInstructions(PropertyInfo property);

    string? GetJsonSchema(PropertyInfo property);
}
