using System.Reflection;
using System.Text.Json;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.ServiceLocation;
using Talrinix.Optimizely.AIAssistant.Attributes;

namespace Talrinix.Optimizely.AIAssistant.Converters;

/// <summary>
/// The part all converters share: refusing [AIIgnore] properties, null handling, plain JSON output
/// and the AllowedTypes rule for properties that point at content.
/// </summary>
public abstract class PropertyConverter : IPropertyConverter
{
    private const string IgnoredText = "The property can not be read or updated";

    public object? Convert(JsonElement value, PropertyInfo property)
    {
        if (property.GetCustomAttribute<AIIgnore>() != null)
        {
            throw new InvalidOperationException($"{IgnoredText}: '{property.Name}'.");
        }

        if (value.ValueKind is JsonValueKind.Null or JsonValueKind.Undefined)
        {
            return property.PropertyType.IsValueType && Nullable.GetUnderlyingType(property.PropertyType) == null
                ? throw new ArgumentException($"'{property.Name}' needs a value.")
                : null;
        }

        return ConvertValue(value, property);
    }

    public string ConvertValueToJson(object? value, JsonSerializerOptions options) =>
        JsonSerializer.Serialize(value == null ? null : ToJsonValue(value), options);

    public string GetInstructions(PropertyInfo property) =>
        property.GetCustomAttribute<AIIgnore>() != null ? IgnoredText : Instructions(property);

    public abstract string? GetJsonSchema(PropertyInfo property);

    /// <summary>
    /// Converts a value that is not JSON null.
    /// </summary>
    protected abstract object? ConvertValue(JsonElement value, PropertyInfo property);

    protected abstract string Instructions(PropertyInfo property);

    /// <summary>
    /// The object serialized as the value's JSON; the value itself unless overridden.
    /// </summary>
    protected virtual object? ToJsonValue(object value) => value;

    /// <summary>
    /// The names of the property's [AllowedTypes], or null when it has none.
    /// </summary>
    protected static string[]? AllowedTypeNames(PropertyInfo property) =>
        property.GetCustomAttribute<AllowedTypesAttribute>()?.AllowedTypes is { Length: > 0 } types ? types.Select(t => t.Name).ToArray() : null;

    /// <summary>
    /// Parses a content ID (a string or number, "123" or "123_456"), and checks that the content
    /// exists and is of a type the property's [AllowedTypes] allows.
    /// </summary>
    protected static ContentReference ContentReferenceOf(JsonElement id, PropertyInfo property)
    {
        var text = id.ValueKind is JsonValueKind.String or JsonValueKind.Number
            ? id.ToString()
            : throw new ArgumentException($"Expected a content ID, got {id.GetRawText()}.");
        var reference = new ContentReference(text);
        if (!ServiceLocator.Current.GetInstance<IContentLoader>().TryGet<IContent>(reference, out var content))
        {
            throw new ArgumentException($"Could not find content with ID: {text}.");
        }

        var allowed = property.GetCustomAttribute<AllowedTypesAttribute>()?.AllowedTypes;
        if (allowed is { Length: > 0 } && !allowed.Any(t => t.IsInstanceOfType(content)))
        {
            throw new ArgumentException($"Content {text} is a {content.GetOriginalType().Name}, which '{property.Name}' does not allow. Allowed types: {string.Join(", ", allowed.Select(t => t.Name))}.");
        }

        return reference;
    }
}
