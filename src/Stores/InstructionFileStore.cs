using System.Globalization;
using Microsoft.Extensions.Options;
using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Stores;

/// <summary>
/// The AI instructions in instruction files: the add-on's embedded ones and those in the folder
/// named by <see cref="AIAssistantOptions.InstructionsFolder"/>, which override embedded ones with
/// the same key. A file's path gives its key: <c>Category/Name.md</c>, or <c>Category/Name.language.md</c>.
/// </summary>
public class InstructionFileStore : IAIInstructionStore
{
    private const string ResourcePrefix = "Instructions/";

    private readonly IOptions<AIAssistantOptions> _options;

    public InstructionFileStore(IOptions<AIAssistantOptions> options) => _options = options;

    public IEnumerable<InstructionKey> GetAvailableInstructions() => Load().Values.Select(i => i.Key).ToList();

    public string? GetInstruction(InstructionKey key) => Load().GetValueOrDefault(Id(key)).Text;

    private Dictionary<string, (InstructionKey Key, string Text)> Load()
    {
        var instructions = new Dictionary<string, (InstructionKey Key, string Text)>(StringComparer.OrdinalIgnoreCase);
        var assembly = typeof(InstructionFileStore).Assembly;
        foreach (var resource in assembly.GetManifestResourceNames().Where(r => r.StartsWith(ResourcePrefix)))
        {
            using var reader = new StreamReader(assembly.GetManifestResourceStream(resource)!);
            Add(instructions, resource[ResourcePrefix.Length..], reader.ReadToEnd());
        }

        var folder = _options.Value.InstructionsFolder;
        if (!string.IsNullOrEmpty(folder))
        {
            folder = Path.Combine(AppContext.BaseDirectory, folder);
            foreach (var file in Directory.EnumerateDirectories(folder).SelectMany(d => Directory.EnumerateFiles(d, "*.md")))
            {
                Add(instructions, Path.GetRelativePath(folder, file), File.ReadAllText(file));
            }
        }
        return instructions;
    }

    /// <summary>
    /// Adds the instruction of the file at the path "Category/Name[.language].md", replacing one with the same key.
    /// </summary>
    private static void Add(Dictionary<string, (InstructionKey Key, string Text)> instructions, string path, string text)
    {
        var category = Path.GetDirectoryName(path);
        if (string.IsNullOrEmpty(category))
        {
            return;
        }
        var name = Path.GetFileNameWithoutExtension(path);
        var languageStart = name.LastIndexOf('.');
        var key = languageStart < 0
            ? new InstructionKey(category, name, null)
            : new InstructionKey(category, name[..languageStart], CultureInfo.GetCultureInfo(name[(languageStart + 1)..]));
        instructions[Id(key)] = (key, text);
    }

    private static string Id(InstructionKey key) => $"{key.Category}|{key.Name}|{key.Language?.Name}";
}
