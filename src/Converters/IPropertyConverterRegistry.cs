using System.Reflection;

namespace Talrinix.Optimizely.AIAssistant.Converters;

/// <summary>
/// Finds the converter for a content property's value type.
/// </summary>
public interface IPropertyConverterRegistry
{
    /// <summary>
    /// The converter for the property's type, or null when there is none.
    /// </summary>
    IPropertyConverter? Resolve(PropertyInfo property);
}
