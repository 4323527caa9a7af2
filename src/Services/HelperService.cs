using System.Globalization;
using EPiServer.ServiceLocation;
using EPiServer.Web;

namespace Talrinix.Optimizely.AIAssistant.Services;

/// <summary>
/// Site and URL helpers for the tools.
/// </summary>
public static class HelperService
{
    /// <summary>
    /// The CMS sites with their base URLs and host URLs; with a language, only the hosts that serve
    /// it or serve every language.
    /// </summary>
    public static object GetSites(CultureInfo? language)
    {
        return ServiceLocator.Current.GetInstance<ISiteDefinitionRepository>().List()
            .Select(site => new
            {
                id = site.Id,
                name = site.Name,
                siteUrl = site.SiteUrl?.ToString(),
                hosts = site.Hosts
                    .Where(h => language == null || h.Language == null || h.Language.Equals(language))
                    .Select(h => new { url = HostUrl(h), language = h.Language?.Name })
                    .ToList()
            })
            .ToList();
    }

    /// <summary>
    /// The base URL of the current site for the language: the host mapped to that language, else
    /// the site URL.
    /// </summary>
    public static string GetCurrentSiteWithFallback(CultureInfo? language)
    {
        var site = SiteDefinition.Current;
        var host = language == null ? null : site.Hosts.FirstOrDefault(h => language.Equals(h.Language));
        return host != null ? HostUrl(host) : site.SiteUrl?.ToString() ?? "";
    }

    public static string CombineUrls(string baseUrl, string relativeUrl) => baseUrl.TrimEnd('/') + "/" + relativeUrl.TrimStart('/');

    private static string HostUrl(HostDefinition host) => (host.UseSecureConnection ? "https://" : "http://") + host.Name + "/";
}
