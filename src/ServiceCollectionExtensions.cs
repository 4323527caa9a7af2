/*
 * Registers the add-on's stores, instruction resolver, converter registry and image analyzer as
 * singletons, and binds AIAssistantOptions. The container must also hold an IChatClient, because
 * ImageAnalyzerService takes one in its constructor.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Talrinix.Optimizely.AIAssistant.Converters;
using Talrinix.Optimizely.AIAssistant.Image;
using Talrinix.Optimizely.AIAssistant.Stores;

namespace Talrinix.Optimizely.AIAssistant;

public static class ServiceCollectionExtensions
{
    /// <summary>
    /// Registers the add-on's services that its tools resolve, with the settings of the
    /// configuration's "AIAssistant" section.
    /// </summary>
    public static IServiceCollection AddAIAssistant(this IServiceCollection services, IConfiguration configuration)
    {
        // Consumers read the bound values through IOptions<AIAssistantOptions>.
        services.Configure<AIAssistantOptions>(configuration.GetSection(AIAssistantOptions.SectionName));
        services.AddSingleton<AssistantStore>();
        services.AddSingleton<InstructionStore>();
        services.AddSingleton<IAIInstructionStore, InstructionFileStore>();
        services.AddSingleton<IAssistantInstructionsResolver, AssistantInstructionsResolver>();
        // AIHelperService fetches this registry through the service locator and keeps the first
        // instance it gets.
        services.AddSingleton<IPropertyConverterRegistry, PropertyConverterRegistry>();
        services.AddSingleton<ImageAnalyzerService>();
        return services;
    }
}
