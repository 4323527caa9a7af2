using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.AI;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using ModelContextProtocol.Protocol;
using Talrinix.Optimizely.AIAssistant.Tools;

namespace Talrinix.Optimizely.AIAssistant.Host;

/// <summary>
/// What a CMS site does to run the add-on: the CMS with the site's content, the signed-in user
/// and the add-on's services; and the tools served over MCP.
/// </summary>
public static class SiteStartup
{
    public static IServiceCollection AddSite(this IServiceCollection services, IConfiguration configuration, string siteJsonPath)
    {
        services.AddCms(siteJsonPath, typeof(SiteStartup).Assembly);
        services.AddSingleton<IHttpContextAccessor>(new SignedInUser { HttpContext = new DefaultHttpContext { User = new(PrincipalInfo.CurrentPrincipal) } });
        services.AddSingleton<IChatClient, AIModel.StandInChatClient>();
        services.AddAIAssistant(configuration);
        return services;
    }

    /// <summary>
    /// Serves the add-on's tools, handing a failing tool's message back as the error text.
    /// </summary>
    public static IMcpServerBuilder AddAssistantTools(this IMcpServerBuilder builder) =>
        builder.WithToolsFromAssembly(typeof(BuiltinTools).Assembly)
            .WithRequestFilters(filters => filters.AddCallToolFilter(next => async (context, cancellationToken) =>
            {
                try
                {
                    return await next(context, cancellationToken);
                }
                catch (Exception ex)
                {
                    return new CallToolResult { IsError = true, Content = [new TextContentBlock { Text = ex.Message }] };
                }
            }));

    /// <summary>
    /// The HTTP context of the site's signed-in user, the same for every call (the framework's
    /// accessor keeps it per async flow).
    /// </summary>
    private sealed class SignedInUser : IHttpContextAccessor
    {
        public HttpContext? HttpContext { get; set; }
    }
}
