namespace Talrinix.Optimizely.AIAssistant.Models;

/// <summary>
/// One question about an image, and the answer once it is analyzed.
/// </summary>
public class RequestImageAttributeModel
{
    public int id { get; set; }

    public string? question { get; set; }

    public string? languageCode { get; set; }

    public string? answer { get; set; }
}
