/*
 * Converters for properties that point at content: a single ContentReference and a ContentArea.
 * Both parse IDs through the base ContentReferenceOf, so each ID must load and be of a type the
 * property's [AllowedTypes] allows. Reading writes values back in the same shapes the input takes,
 * so a read value can be sent again as an update.
 */
using System.Reflection;
using System.Text.Json;
using EPiServer.Core;

namespace Talrinix.Optimizely.AIAssistant.Converters;

public class ContentReferenceConverter : PropertyConverter
{
    /// <summary>
    /// An empty string clears the reference (null) instead of failing to parse. JSON null is
    /// handled by the base Convert before this point.
    /// </summary>
    protected override object? ConvertValue(JsonElement value, PropertyInfo property) =>
        value.ValueKind == JsonValueKind.String && string.IsNullOrEmpty(value.GetString()) ? null : ContentReferenceOf(value, property);

    /// <summary>
    /// Written as the reference's text, for example "123" or "123_456".
    /// </summary>
    protected override object? ToJsonValue(object value) => value.ToString();

    protected override string Instructions(PropertyInfo property) =>
        "Update with contentId or contentLink (string value)"
        + (AllowedTypeNames(property) is { } allowed ? ", can only be updated with allowedTypes: " + string.Join(",", allowed) : "");

    /// <summary>
    /// Matches the forms ContentReferenceOf parses: digits, optionally followed by an underscore
    /// and more digits.
    /// </summary>
    public override string? GetJsonSchema(PropertyInfo property) => """{"type":"string","pattern":"^[0-9]+(_[0-9]+)?$"}""";
}

/// <summary>
/// A content area: an array of content IDs, or of {id, tag, roles} objects for items with a
/// display option tag or limited to roles.
/// </summary>
public class ContentAreaConverter : PropertyConverter
{
    protected override object? ConvertValue(JsonElement value, PropertyInfo property)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new ArgumentException($"Expected an array of content IDs, got {value.GetRawText()}.");
        }

        // The new area replaces every old item, so [] gives an empty area and clears it.
        var area = new ContentArea();
        foreach (var entry in value.EnumerateArray())
        {
            var isObject = entry.ValueKind == JsonValueKind.Object;
            // A plain entry is the ID itself. An object without "id" fails the whole update.
            var id = !isObject ? entry : entry.TryGetProperty("id", out var given) ? given : throw new ArgumentException($"The item {entry.GetRawText()} has no id.");
            area.Items.Add(new ContentAreaItem
            {
                ContentLink = ContentReferenceOf(id, property),
                Tag = isObject && entry.TryGetProperty("tag", out var tag) && tag.ValueKind != JsonValueKind.Null ? tag.GetString() : null,
                AllowedRoles = isObject && entry.TryGetProperty("roles", out var roles) && roles.ValueKind == JsonValueKind.Array
                    ? roles.EnumerateArray().Select(r => r.GetString()!).ToList()
                    : null
            });
        }

        return area;
    }

    /// <summary>
    /// The items as the input takes them: a plain ID, or an object when there is a tag or roles.
    /// </summary>
    protected override object? ToJsonValue(object value) => ((ContentArea)value).Items.Select(i =>
    {
        // For example, item 7 with no tag and no roles becomes "7". With tag "main" it becomes
        // {"id":"7","tag":"main"}. An empty roles list counts as none.
        if (i.Tag == null && i.AllowedRoles is not { Count: > 0 })
        {
            return (object)i.ContentLink.ToString();
        }

        var item = new Dictionary<string, object> { ["id"] = i.ContentLink.ToString() };
        if (i.Tag != null)
        {
            item["tag"] = i.Tag;
        }

        if (i.AllowedRoles is { Count: > 0 })
        {
            item["roles"] = i.AllowedRoles;
        }

        return item;
    });

    protected override string Instructions(PropertyInfo property) =>
        "Update with array of content IDs (e.g., [\"123\", \"456\"]) or objects with id, tag, and roles for personalization " +
        "(e.g., [{\"id\":\"123\",\"tag\":\"main\",\"roles\":[\"Authenticated\"]}])" +
        (AllowedTypeNames(property) is { } allowed ? ", can only contain these types: " + string.Join(", ", allowed) : "") +
        ". NOTE: Visitor groups are NOT supported - use roles instead. Use [] to clear.";

    public override string? GetJsonSchema(PropertyInfo property) =>
        """{"type":"array","items":{"anyOf":[{"type":"string"},{"type":"object","properties":{"id":{"type":"string"},"tag":{"type":"string"},"roles":{"type":"array","items":{"type":"string"}}},"required":["id"]}]}}""";
}
