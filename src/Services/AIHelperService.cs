using System.Net;
using System.Reflection;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using EPiServer.Core;
using EPiServer.ServiceLocation;
using Talrinix.Optimizely.AIAssistant.Attributes;
using Talrinix.Optimizely.AIAssistant.Converters;

namespace Talrinix.Optimizely.AIAssistant.Services;

/// <summary>
/// Turns content, or one of its properties, into text for the assistant.
/// </summary>
public static class AIHelperService
{
    private static readonly Lazy<IPropertyConverterRegistry> ConverterRegistry = new(() => ServiceLocator.Current.GetInstance<IPropertyConverterRegistry>());

    // Html is written as it is (no \u003C escapes), so the assistant reads it as html.
    private static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web) { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    /// <summary>
    /// The content as JSON: id, name, type, language and the values of its readable properties
    /// (those not marked [AIIgnore], and not empty).
    /// </summary>
    public static string GetContentFromObject(IContent content)
    {
        var properties = new JsonObject();
        foreach (var (property, info) in ReadableProperties(content).Where(p => p.Property.Value != null))
        {
            properties[property.Name] = JsonNode.Parse(ToJson(property.Value, info));
        }

        return new JsonObject
        {
            ["id"] = content.ContentLink.ToString(),
            ["name"] = content.Name,
            ["type"] = content.GetOriginalType().Name,
            ["language"] = (content as ILocalizable)?.Language.Name,
            ["properties"] = properties
        }.ToJsonString(Options);
    }

    /// <summary>
    /// The value of the property named by its name or display name, as html or as plain text; empty
    /// when the content has no such readable property or it has no value.
    /// </summary>
    public static string GetContentFromObject(IContent content, string propertyName, bool isHtml)
    {
        var (property, info) = ReadableProperties(content).FirstOrDefault(p =>
            p.Property.Name.Equals(propertyName, StringComparison.OrdinalIgnoreCase) ||
            p.Property.TranslateDisplayName().Equals(propertyName, StringComparison.OrdinalIgnoreCase));
        var value = property?.Value switch
        {
            null => "",
            string text => text,
            XhtmlString html => html.ToString(),
            var other => ToJson(other, info)
        };
        return isHtml ? value : PlainText(value);
    }

    private static IEnumerable<(PropertyData Property, PropertyInfo Info)> ReadableProperties(IContent content) =>
        content.Property
            .Where(p => p.Name != "PageName")
            .Select(p => (Property: p, Info: content.GetType().GetProperty(p.Name)!))
            .Where(p => p.Info != null && p.Info.GetCustomAttribute<AIIgnore>() == null);

    private static string ToJson(object? value, PropertyInfo info) =>
        ConverterRegistry.Value.Resolve(info)?.ConvertValueToJson(value, Options) ?? JsonSerializer.Serialize(value, Options);

    /// <summary>
    /// The text of html: block ends and line breaks become new lines, other tags are dropped and
    /// entities decoded.
    /// </summary>
    private static string PlainText(string html) =>
        WebUtility.HtmlDecode(Regex.Replace(Regex.Replace(html, @"</(p|div|li|h[1-6])>|<br\s*/?>", "\n", RegexOptions.IgnoreCase), "<[^>]*>", "")).Trim();
}
