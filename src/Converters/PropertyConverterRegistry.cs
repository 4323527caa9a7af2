/*
 * Maps a property's type to one shared converter. A property of type int? is looked up as int.
 * Types not in the map give null, and AIHelperService then falls back to plain JSON serialization.
 */
using System.Reflection;
using EPiServer.Core;

namespace Talrinix.Optimizely.AIAssistant.Converters;

/// <summary>
/// Finds the converter by the property's value type (a Nullable's underlying type for value types).
/// </summary>
public class PropertyConverterRegistry : IPropertyConverterRegistry
{
    /// <summary>
    /// One instance serves all five numeric types, since NumberConverter reads the target type from
    /// the property.
    /// </summary>
    private static readonly NumberConverter Number = new();

    private readonly Dictionary<Type, IPropertyConverter> _converters = new()
    {
        [typeof(string)] = new StringConverter(),
        [typeof(XhtmlString)] = new XhtmlStringConverter(),
        [typeof(ContentReference)] = new ContentReferenceConverter(),
        [typeof(ContentArea)] = new ContentAreaConverter(),
        [typeof(CategoryList)] = new CategoryListConverter(),
        [typeof(bool)] = new BooleanConverter(),
        [typeof(DateTime)] = new DateTimeConverter(),
        [typeof(int)] = Number,
        [typeof(long)] = Number,
        [typeof(float)] = Number,
        [typeof(double)] = Number,
        [typeof(decimal)] = Number
    };

    /// <summary>
    /// The lookup needs an exact type, so a subclass of a mapped type finds no converter.
    /// </summary>
    public IPropertyConverter? Resolve(PropertyInfo property) =>
        _converters.GetValueOrDefault(Nullable.GetUnderlyingType(property.PropertyType) ?? property.PropertyType);
}
