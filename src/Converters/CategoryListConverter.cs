/*
 * Turns a JSON array of category IDs, GUIDs or names into a CategoryList of IDs. It reads the
 * whole category tree once per call and keeps each matched ID only once. An unknown key fails the
 * whole update with an ArgumentException.
 */
using System.Reflection;
using System.Text.Json;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;

namespace Talrinix.Optimizely.AIAssistant.Converters;

/// <summary>
/// Categories given by ID, name or GUID, resolved through the CMS's category repository; the value
/// is written as the array of category IDs.
/// </summary>
public class CategoryListConverter : PropertyConverter
{
    protected override object? ConvertValue(JsonElement value, PropertyInfo property)
    {
        if (value.ValueKind != JsonValueKind.Array)
        {
            throw new ArgumentException($"Expected an array of category IDs, names or GUIDs, got {value.GetRawText()}.");
        }

        // The tree is flattened depth-first, parents before children, so every entry is matched in
        // memory against one list.
        var categories = All(ServiceLocator.Current.GetInstance<CategoryRepository>().GetRoot()).ToList();
        var list = new CategoryList();
        foreach (var entry in value.EnumerateArray())
        {
            var key = entry.ToString();
            // A key is tried as an int, then as a GUID, then as a case-insensitive name. For
            // example "5" only ever matches ID 5, never a category named "5". A name shared by two
            // categories picks the first in depth-first order.
            var category = int.TryParse(key, out var id) ? categories.FirstOrDefault(c => c.ID == id)
                : Guid.TryParse(key, out var guid) ? categories.FirstOrDefault(c => c.GUID == guid)
                : categories.FirstOrDefault(c => c.Name.Equals(key, StringComparison.OrdinalIgnoreCase));
            if (category == null)
            {
                throw new ArgumentException($"Category '{key}' was not found. Call GetAllCategories to see available categories.");
            }

            // For example ["News", 12], where News has ID 12, stores 12 once, in first-seen order.
            if (!list.Contains(category.ID))
            {
                list.Add(category.ID);
            }
        }

        return list;
    }

    protected override string Instructions(PropertyInfo property) =>
        "CategoryList: Provide a JSON array of category identifiers. Each identifier can be a category ID (integer), category name (string), or category GUID (string). Call GetAllCategories to see available categories.";

    public override string? GetJsonSchema(PropertyInfo property) => """{"type":"array","items":{"type":["integer","string"]}}""";

    /// <summary>
    /// Every category below the root, the root itself excluded.
    /// </summary>
    private static IEnumerable<Category> All(Category parent) => (parent.Categories ?? []).SelectMany(c => All(c).Prepend(c));
}
