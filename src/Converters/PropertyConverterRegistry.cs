using System.Reflection;

namespace Talrinix.Optimizely.AIAssistant.Converters;

// SKELETON: replaced by issue 4.
public class PropertyConverterRegistry : IPropertyConverterRegistry
{
    public IPropertyConverter? Resolve(PropertyInfo property) => throw new NotImplementedException();
}
