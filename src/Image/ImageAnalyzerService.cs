using EPiServer.Core;
using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Image;

// SKELETON: replaced by issue 7.
public class ImageAnalyzerService
{
    public Task<IList<RequestImageAttributeModel>?> GetImageAnalysisResult(ImageData image, IList<RequestImageAttributeModel> questions) => throw new NotImplementedException();
}
