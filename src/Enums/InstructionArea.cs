/*
 * Areas and sharing kinds recorded on InstructionsDTO records.
 */
namespace Talrinix.Optimizely.AIAssistant.Enums;

public enum InstructionArea
{
    All,
    Chat,
    Field,
    ContentType,
    Translation,
    General
}

public enum InstructionType
{
    Organization,
    Personal
}
