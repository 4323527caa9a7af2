/*
 * Converters for scalar types: strings, html, booleans, numbers and dates. Each accepts a few
 * lenient JSON forms and otherwise throws an ArgumentException quoting the raw JSON. The base
 * class handles null before ConvertValue is called.
 */
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;
using EPiServer.Core;

namespace Talrinix.Optimizely.AIAssistant.Converters;

public class StringConverter : PropertyConverter
{
    /// <summary>
    /// Numbers and booleans are kept as their raw JSON text, so 42 becomes "42" and true becomes
    /// "true".
    /// </summary>
    protected override object? ConvertValue(JsonElement value, PropertyInfo property) => value.ValueKind switch
    {
        JsonValueKind.String => value.GetString(),
        JsonValueKind.Object or JsonValueKind.Array => throw new ArgumentException($"Expected a string, got {value.GetRawText()}."),
        _ => value.GetRawText()
    };

    protected override string Instructions(PropertyInfo property) => "Update with a string";

    public override string? GetJsonSchema(PropertyInfo property) => """{"type":"string"}""";
}

public class XhtmlStringConverter : PropertyConverter
{
    /// <summary>
    /// Only a JSON string is accepted, and its html is wrapped unchanged.
    /// </summary>
    protected override object? ConvertValue(JsonElement value, PropertyInfo property) => value.ValueKind == JsonValueKind.String
        ? new XhtmlString(value.GetString()!)
        : throw new ArgumentException($"Expected an html string, got {value.GetRawText()}.");

    /// <summary>
    /// Read back as the html text, not as an object.
    /// </summary>
    protected override object? ToJsonValue(object value) => value.ToString();

    protected override string Instructions(PropertyInfo property) => "Update with a html formated string";

    public override string? GetJsonSchema(PropertyInfo property) => """{"type":"string","contentMediaType":"text/html"}""";
}

public class BooleanConverter : PropertyConverter
{
    /// <summary>
    /// Accepts JSON true/false, and any string bool.TryParse takes, which ignores case, so "TRUE"
    /// works.
    /// </summary>
    protected override object? ConvertValue(JsonElement value, PropertyInfo property) => value.ValueKind switch
    {
        JsonValueKind.True or JsonValueKind.False => value.GetBoolean(),
        JsonValueKind.String when bool.TryParse(value.GetString(), out var parsed) => parsed,
        _ => throw new ArgumentException($"Expected \"true\" or \"false\", got {value.GetRawText()}.")
    };

    protected override string Instructions(PropertyInfo property) => "Update with a string value \"true\" or \"false\"";

    public override string? GetJsonSchema(PropertyInfo property) => """{"enum":[true,false,"true","false"]}""";
}

/// <summary>
/// Whole and decimal numbers (int, long, float, double, decimal), as JSON numbers or numeric strings.
/// </summary>
public class NumberConverter : PropertyConverter
{
    /// <summary>
    /// This setting lets a numeric string such as "42" convert like the number 42.
    /// </summary>
    private static readonly JsonSerializerOptions Options = new() { NumberHandling = JsonNumberHandling.AllowReadingFromString };

    protected override object? ConvertValue(JsonElement value, PropertyInfo property)
    {
        try
        {
            // Deserializes into the non-nullable target, int for int?. So 3.5 given for an int
            // throws JsonException and becomes the message below.
            return value.Deserialize(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType, Options);
        }
        catch (JsonException)
        {
            throw new ArgumentException($"Expected a {(IsWhole(property) ? "whole number" : "number")}, got {value.GetRawText()}.");
        }
    }

    protected override string Instructions(PropertyInfo property) => IsWhole(property) ? "Update with a whole number" : "Update with a number";

    public override string? GetJsonSchema(PropertyInfo property) => IsWhole(property) ? """{"type":"integer"}""" : """{"type":"number"}""";

    /// <summary>
    /// int and long count as whole numbers. float, double and decimal get the plain number schema.
    /// </summary>
    private static bool IsWhole(PropertyInfo property) =>
        (Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType) is var t && (t == typeof(int) || t == typeof(long));
}

public class DateTimeConverter : PropertyConverter
{
    /// <summary>
    /// With RoundtripKind, a trailing "Z" gives a Utc DateTime and no suffix gives Unspecified.
    /// Non-string JSON is refused.
    /// </summary>
    protected override object? ConvertValue(JsonElement value, PropertyInfo property) =>
        value.ValueKind == JsonValueKind.String && DateTime.TryParse(value.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var date)
            ? date
            : throw new ArgumentException($"Expected a date and time such as \"2026-05-01T09:00:00\", got {value.GetRawText()}.");

    protected override string Instructions(PropertyInfo property) => "Update with a date and time in ISO 8601 format (e.g. \"2026-05-01T09:00:00\")";

    public override string? GetJsonSchema(PropertyInfo property) => """{"type":"string","format":"date-time"}""";
}
