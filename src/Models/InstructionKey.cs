using System.Globalization;

namespace Talrinix.Optimizely.AIAssistant.Models;

/// <summary>
/// Identifies an AI instruction: its category, its name and, optionally, its language.
/// </summary>
public class InstructionKey
{
    public InstructionKey(string category, string name, CultureInfo? language)
    {
        Category = category;
        Name = name;
        Language = language;
    }

    public string Category { get; }

    public string Name { get; }

    public CultureInfo? Language { get; }
}
