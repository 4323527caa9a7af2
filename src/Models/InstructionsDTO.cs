namespace Talrinix.Optimizely.AIAssistant.Models;

/// <summary>
/// A quick instruction for editors, for one area of the assistant.
/// </summary>
public class InstructionsDTO
{
    /// <summary>
    /// The record's identity in the Dynamic Data Store; empty until it is first saved.
    /// </summary>
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string ShortDescription { get; set; } = "";

    public string Instruction { get; set; } = "";

    public Enums.InstructionArea Area { get; set; }

    public Enums.InstructionType Type { get; set; }

    public string Username { get; set; } = "";
}
