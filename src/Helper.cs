/*
 * Turns a loose identifier into the content item and the content version to act on. The identifier
 * may be a plain id, an id with a work id suffix such as 123_456, or an absolute or site-relative
 * URL. GetContentAndVersion turns URLs into an id_workid string and picks a culture. It then loads
 * the content and chooses a version from the repository's version list, reloading the content when
 * the two differ. GetContentLanguages supplies the fallback culture.
 */
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Tools;

public static class Helper
{
    private static readonly Lazy<IContentRepository> ContentRepository = new(() => ServiceLocator.Current.GetInstance<IContentRepository>());
    private static readonly Lazy<IContentVersionRepository> ContentVersionRepository = new(() => ServiceLocator.Current.GetInstance<IContentVersionRepository>());
    private static readonly Lazy<UrlResolver> UrlResolver = new(() => ServiceLocator.Current.GetInstance<UrlResolver>());

    public static (IContent? content, ContentVersion? version, CultureInfo? versionCulture) GetContentAndVersion(string? contentReference, string? language, RequestModel? context)
    {
        if (contentReference == null)
        {
            throw new ArgumentNullException(nameof(contentReference), "You need to find a content reference to the content first. and provide it.");
        }


        // Check if contentReference is an absolute or relative URL and convert to content reference
        try
        {
            // First, check if it's a valid URI (absolute or relative)
            var isUri = Uri.TryCreate(contentReference, UriKind.RelativeOrAbsolute, out var uri);

            // Strings such as 123 or 123_4 also parse as relative URIs, so only absolute URIs and
            // paths starting with / are routed. For example, /about/ routing to content 42 with
            // WorkID 0 becomes 42_0.
            if (isUri && (uri!.IsAbsoluteUri || contentReference.StartsWith("/")))
            {
                // It's a URL (absolute http(s)://domain/path or relative /path), try to resolve it
                var resolvedContent = UrlResolver.Value.Route(new UrlBuilder(contentReference));
                if (resolvedContent?.ContentLink != null && !ContentReference.IsNullOrEmpty(resolvedContent.ContentLink))
                {
                    contentReference = resolvedContent.ContentLink.ID + "_" + resolvedContent.ContentLink.WorkID.ToString();
                }
            }
        }
        catch
        {
            // If URL resolution fails, continue with the original content reference
        }

        var workid = 0;
        // Only the text after the last underscore counts as a work id: 123_456 gives 456, while
        // 123 or an unparsable suffix leaves it at 0.
        if (contentReference.Contains("_"))
        {
            _ = int.TryParse(contentReference.Split('_').LastOrDefault(), out workid);
        }

        CultureInfo? versionCulture = null;


        // The explicit language wins over the request's Lang.
        if (!string.IsNullOrEmpty(language))
        {
            versionCulture = new CultureInfo(language);
        }
        else if (!string.IsNullOrEmpty(context?.Lang))
        {
            versionCulture = new CultureInfo(context.Lang);
        }


        var found = false;
        IContent content;
        if (versionCulture != null)
        {
            // With a culture, the version suffix is dropped so the repository returns the item in
            // that language; the exact version is chosen further down.
            found = ContentRepository.Value.TryGet(new ContentReference(contentReference).ToReferenceWithoutVersion(), versionCulture, out content);
        }
        else
        {

            found = ContentRepository.Value.TryGet(new ContentReference(contentReference), out content);

            // If nothing was found, content is null and GetContentLanguages returns an empty list,
            // which leaves versionCulture null for the error message below.
            versionCulture = GetContentLanguages(content).FirstOrDefault();
        }


        if (!found)
        {
            var langErr = versionCulture != null ? $" for language '{versionCulture.DisplayName}'" : "";
            throw new Exception($"Could not find content with ID: {contentReference}{langErr}. Maybe you don't have access or the content doesn't exist in this language");
        }

        var versions = ContentVersionRepository.Value.List(content.ContentLink);

        var version = versions.FirstOrDefault(v => v.ContentLink.WorkID == workid);

        // Switches to a version in the chosen culture in two cases: when no work id was given
        // and the match has no language branch, or when a language was given and the match is in
        // another one. For example, 123 with language sv gives workid 0; if no listed version has
        // WorkID 0, version is null and the first sv version is taken.
        if (((workid == 0) && string.IsNullOrEmpty(version?.LanguageBranch)) || (!string.IsNullOrEmpty(language) && (!string.IsNullOrEmpty(version?.LanguageBranch) && (version?.LanguageBranch != language))))
        {
            version = versions.FirstOrDefault(v => v.LanguageBranch == versionCulture?.Name);
        }

        // As a last resort, takes the first listed version, so version is null only when the
        // repository lists none.
        if (version == null)
        {
            version = versions.FirstOrDefault();
        }

        // Reloads the content at the chosen version's link so that the returned content matches
        // the returned version.
        if (content.ContentLink.WorkID != version?.ContentLink.WorkID && version?.ContentLink != null)
        {
            ContentRepository.Value.TryGet(version?.ContentLink, out content);
        }

        return (content, version, versionCulture);
    }


    /// <summary>
    /// Returns an empty list, never null, for null content or for content that is not ILocalizable.
    /// </summary>
    public static IList<CultureInfo> GetContentLanguages(IContent content)
    {
        if (content == null)
        {
            return new List<CultureInfo>();
        }

        var languages = new List<CultureInfo>();

        if (content is ILocalizable localizable)
        {
            foreach (var lang in localizable.ExistingLanguages)
            {
                languages.Add(lang);
            }
        }

        return languages;
    }

    public static IList<CultureInfo> GetContentLanguages(string contentid)
    {
        // Any version suffix on the id is ignored; a missing or inaccessible item throws instead
        // of giving an empty list.
        if (!ContentRepository.Value.TryGet(new ContentReference(contentid).ToReferenceWithoutVersion(), out IContent? content))
        {
            throw new Exception($"Could not find content with ID: {contentid}. Maybe you don't have access or the content doesn't exist.");
        }

        return GetContentLanguages(content);
    }
}
