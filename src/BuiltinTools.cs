using System.ComponentModel;
using System.Text.Json;
using Talrinix.Optimizely.AIAssistant.Attributes;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Services;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;

namespace Talrinix.Optimizely.AIAssistant.Tools;

/// <summary>
/// Provides built-in MCP server tools for interacting with Optimizely CMS content, including retrieval
/// of page and block data, search capabilities, and listings of recently updated content.
/// </summary>
/// <remarks>All methods are static and intended to be called within the context of an Optimizely CMS
/// application. These tools are suitable for use in scenarios such as AI-driven content generation, SEO optimization,
/// and content review. Ensure that the application has sufficient permissions to access the requested
/// content before invoking these methods.</remarks>
[McpServerToolType]
public static class BuiltinTools
{
    private static readonly Lazy<IPageCriteriaQueryService> PageCriteriaQueryService = new(() => ServiceLocator.Current.GetInstance<IPageCriteriaQueryService>());
    private static readonly Lazy<IContentLoader> ContentLoader = new(() => ServiceLocator.Current.GetInstance<IContentLoader>());
    private static readonly Lazy<UrlResolver> UrlResolver = new(() => ServiceLocator.Current.GetInstance<UrlResolver>());
    private static readonly Lazy<IContentSecurityRepository> ContentSecurityRepository = new(() => ServiceLocator.Current.GetInstance<IContentSecurityRepository>());

    /// <summary>
    /// Retrieves content metadata from the CMS by its unique identifier.
    /// </summary>
    /// <remarks>If <paramref name="contentid"/> is "this", the method returns metadata for the current content context. 
    /// If <paramref name="propertyname"/> is specified and found, its value is returned; otherwise, default metadata is
    /// returned.</remarks>
    /// <param name="contentid">The unique identifier of the content to retrieve. Use "this" to indicate the current content context.</param>
    /// <param name="propertyname">The name of a specific property to retrieve from the content. Optional; if not provided or the property does not exist,
    /// the function returns default content metadata.</param>
    /// <param name="context">The request context associated with the current operation. Provides additional information about the environment,
    /// such as language preferences or other optional attributes that may influence content retrieval.</param>
    /// <returns>An object containing metadata for the requested content. The returned value may be a value of the specified
    /// property, or a default metadata string representing the content if the property is not found.</returns>
    /// <exception cref="Exception">Thrown when the specified content cannot be found.</exception>
    [ToolScope(ToolScopes.Content, null)]
    [McpServerTool(Name = nameof(GetContentById)), Description("Get a json of the content from the CMS that can be used for Summerization, SEO and other purposes")]
    public static object GetContentById(
        [Description(@"The Content ID, may be a page id or block id (integer), use 'this' as a value if no integer is available")] string contentid,
        [Description(@"The property name on the CMS content. eg MainBody, Preamble, SEO title")] string? propertyname = null,
        RequestModel? context = null)
    {
        // Handle "this" parameter
        if (contentid?.ToLower() == "this")
        {
            return GetThisContent(contentid, context);
        }

        if (TryGetContentWithCulture(contentid, context?.Lang, out var content))
        {
            // Check if the user has sufficient rights to read the content
            CheckReadPermissions(content.ContentLink);

            if (!string.IsNullOrEmpty(propertyname))
            {
                var propertyvalue = AIHelperService.GetContentFromObject(content, propertyname, context?.IsHtml ?? true);
                if (!string.IsNullOrEmpty(propertyvalue))
                    return propertyvalue;
            }

            return AIHelperService.GetContentFromObject(content);
        }

        throw new Exception($"Could not find {contentid}");
    }

    /// <summary>
    /// Retrieves metadata for the current content or a specified content item by name.
    /// </summary>
    /// <remarks>This method enables discovery and inspection of content metadata, which can be useful for
    /// building dynamic navigation, sitemaps, or administrative tools. If the requested content is not found, an
    /// exception is thrown.</remarks>
    /// <param name="obj">The name of the description object to retrieve metadata for. Specify "this" to retrieve metadata for the
    /// current content, or provide the exact name of another description object. Cannot be null or empty unless
    /// retrieving the current content.</param>
    /// <param name="inputModel">The context of the current request, including information about the current content. This parameter cannot
    /// be null if retrieving metadata for the current content.</param>
    /// <returns>An object containing the metadata of the requested description object, formatted in accordance with content
    /// type conventions.</returns>
    /// <exception cref="Exception">Thrown if the requested description object cannot be found.</exception>
    [ToolScope(ToolScopes.Content, null)]
    [McpServerTool(Name = nameof(GetThisContent)), Description("Get a json of the content (properties) from the CMS that can be used for summarization, SEO and other purposes, example use 'summarize this page', or 'Create SEO title of this'. Use this function to get more context.")]
    public static object GetThisContent(
        [Description(@"Use title of an object or just 'this'")] string obj,
        RequestModel inputModel)
    {
        //If a name other than "this" is given, search by name
        if (!string.Equals(obj, "this", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrEmpty(obj))
        {
            return GetContentByName(obj);
        }

        if (inputModel != null && inputModel.ContentId != null && TryGetContentWithCulture(inputModel.ContentId, inputModel.Lang, out var content))
        {
            // Check if the user has sufficient rights to read the content
            CheckReadPermissions(content.ContentLink);

            return AIHelperService.GetContentFromObject(content);
        }

        throw new Exception($"Could not find {obj}");
    }

    /// <summary>
    /// Retrieves metadata for child content items either as direct children, specified by id, path, or name.
    /// </summary>
    /// <param name="obj">The identifier of the content to retrieve child content from. Can be an int, a URL path (e.g., "/about"), or a content name. Use 'this' to refer to the current content.</param>
    /// <param name="context">The context of the current request. Must have a valid ContentId set.</param>
    /// <returns>An enumerable collection of metadata for the child content items.</returns>
    [ToolScope(ToolScopes.ContentLookup, "ContentLookup")]
    [McpServerTool(Name = nameof(GetChildContent)), Description("Get child content from the CMS that can be used for listing, summarization, context and other purposes, example use 'summarize children pages' or 'List all child titles'")]
    public static IEnumerable<string> GetChildContent(
        [Description(@"Use title of an object or just 'this', an id (int), or a URL path (e.g., '/about', '/products/category')")] string obj,
        RequestModel context)
    {
        // Check if "obj" is an int (content id).
        var contextID = context.ContentId;
        if (obj != "this" && int.TryParse(obj, out int contentId))
        {
            contextID = contentId.ToString();
        }
        // Otherwise "obj" is a URL path or a content name.
        else if (obj != "this" && !string.IsNullOrEmpty(obj))
        {
            contextID = null;

            //Use URL resolver, if it is a url
            if (obj.StartsWith("/"))
            {
                var content = UrlResolver.Value.Route(new UrlBuilder(obj));
                if (content != null && !ContentReference.IsNullOrEmpty(content.ContentLink))
                    contextID = content.ContentLink.ID.ToString();
            }
            
            //If not resolved as a url, search by page name
            if (string.IsNullOrEmpty(contextID))
            {
                // Prepare the search parameters targeting the PageName.
                var startPage = ContentReference.StartPage;

                var criteria = new PropertyCriteriaCollection
                {
                    new PropertyCriteria
                    {
                        Name = "PageName",
                        Type = PropertyDataType.String,
                        Condition = EPiServer.Filters.CompareCondition.Like,
                        Value = obj
                    }
                };

                var pages = PageCriteriaQueryService.Value.FindPagesWithCriteria(startPage, criteria);

                if (!pages.Any())
                {
                    throw new Exception($"Could not find {obj}");
                }

                contextID = pages.FirstOrDefault()?.ContentLink.ID.ToString();
            }
        }

        var pageRef = new ContentReference(contextID);

        // Check if the user has sufficient rights to read the content
        CheckReadPermissions(pageRef);

        var children = ContentLoader.Value.GetChildren<IContent>(pageRef);

        // Return JSON for each readable child in the collection
        foreach (var currentContent in children.Where(CanAccessContent))
        {
            yield return AIHelperService.GetContentFromObject(currentContent);
        }
    }

    /// <summary>
    /// Checks if the user has sufficient rights to read the content.
    /// </summary>
    /// <exception cref="AccessDeniedException">Thrown if the user does not have read rights.</exception>
    public static void CheckReadPermissions(ContentReference pageRef)
    {
        EPiServer.Security.IContentSecurityDescriptor descriptor = ContentSecurityRepository.Value.Get(pageRef);

        // Check if the user has read rights
        if (!descriptor.HasAccess(EPiServer.Security.PrincipalInfo.CurrentPrincipal, EPiServer.Security.AccessLevel.Read))
        {
            throw new AccessDeniedException($"Access denied. You do not have permission to read this content with id {pageRef.ID}. Please contact your administrator if you need read rights.");
        }
    }

    /// <summary>
    /// Attempts to retrieve content by its unique reference and or specified language culture.
    /// </summary>
    /// <remarks>If no language culture is specified, the method retrieves the default version of the content.
    /// This method does not throw an exception if the content is not found; instead, it returns <see
    /// langword="false"/> and sets <paramref name="content"/> to <see langword="null"/>.</remarks>
    /// <param name="contentReference">The unique reference identifier of the content to retrieve. Must not be <see langword="null"/> or empty.</param>
    /// <param name="language">The language culture in which to retrieve the content, specified as an ISO 639-1 two-letter language code (for
    /// example, "en" for English or "sv" for Swedish). If null or empty, the default language is used.</param>
    /// <param name="content">When this method returns, contains the retrieved content item if the operation succeeds; otherwise, null. This
    /// parameter is passed uninitialized.</param>
    /// <returns>true if the content is successfully retrieved; otherwise, false.</returns>
    private static bool TryGetContentWithCulture(string contentReference, string? language, out IContent? content)
    {
        content = null;

        if (string.IsNullOrEmpty(contentReference))
            return false;

        System.Globalization.CultureInfo? culture = null;

        if (!string.IsNullOrEmpty(language))
        {
            culture = new System.Globalization.CultureInfo(language);
        }

        if (culture != null)
        {
            return ContentLoader.Value.TryGet(new ContentReference(contentReference), culture, out content);
        }

        return ContentLoader.Value.TryGet(new ContentReference(contentReference), out content);
    }

    /// <summary>
    /// Searches for CMS page content using a wildcard search on the name of the content.
    /// </summary>
    /// <returns>The content from the corresponding pages</returns>
    [ToolScope(ToolScopes.ContentLookup, "ContentLookup")]
    [McpServerTool(Name = nameof(GetContentByName)), Description("Search for content by name using a like search across all page types. Returns matching pages that contain the search term in their name.")]
    public static IEnumerable<string> GetContentByName([Description(@"The name or partial name to search for")] string name, RequestModel? context = null)
    {
        if (string.IsNullOrEmpty(name))
        {
            yield break;
        }

        // Prepare the search parameters targeting the PageName.
        var startPage = ContentReference.StartPage;

        var criteria = new PropertyCriteriaCollection
        {
            new PropertyCriteria
            {
                Name = "PageName",
                Type = PropertyDataType.String,
                Condition = EPiServer.Filters.CompareCondition.Like,
                Value = name
            }
        };

        var pages = PageCriteriaQueryService.Value.FindPagesWithCriteria(startPage, criteria);

        // Return pages or fallback to current content, need to do this since sometimes the AI tries to guess the name
        if (!pages.Any())
        {
            yield return GetThisContent("this", context) as string;
            yield break;
        }

        foreach (var page in pages)
        {
            yield return AIHelperService.GetContentFromObject(page);
        }
    }

    [ToolScope(ToolScopes.ContentLookup, "ContentLookup")]
    [McpServerTool(Name = "FindByUrl"), Description("Find content by URL. Resolves the URL to a content reference and returns the matching content.")]
    public static string? FindByUrl([Description(@"The URL of the content to find (can be relative or absolute)")] string url, RequestModel context = null)
    {
        if (string.IsNullOrEmpty(url))
        {
            return null;
        }

        try
        {
            // Use URL resolver to convert url to content reference
            var contentRef = UrlResolver.Value.Route(new UrlBuilder(url))?.ContentLink ?? ContentReference.EmptyReference;

            if (ContentReference.IsNullOrEmpty(contentRef))
            {
                return null;
            }

            // Retrieve the content using ContentLoader
            if (ContentLoader.Value.TryGet<IContent>(contentRef, out var content))
            {
                // Verify read permissions
                CheckReadPermissions(contentRef);

                return AIHelperService.GetContentFromObject(content);
            }

            return null;
        }
        catch (Exception ex)
        {
            return $"Error resolving URL: {ex.Message}";
        }
    }

    [ToolScope(ToolScopes.ContentLookup, "ContentLookup")]
    [McpServerTool(Name = "GetLatestPublishedContent"), Description("Get latest published pages, blocks, and images updated since a specific date. Returns a summary with name, content reference, and content type. Useful for finding recently updated content for review or analysis.")]
    public static IEnumerable<string> GetLatestPublishedContent(
        [Description(@"Filter from this date (format: YYYY-MM-DD or relative like '7days', '30days', '1month')")] string fromDate,
        [Description(@"Content type filter: 'page', 'block', 'image', or specific page type name (e.g., 'NewsPage', 'ArticlePage'). Use 'all' for all types.")] string contentType = "all",
        [Description(@"Maximum number of results to return (default: 20, max: 100)")] int maxResults = 20,
        RequestModel? context = null)
    {
        if (string.IsNullOrEmpty(fromDate))
        {
            yield break;
        }

        // Parse the date parameter
        DateTime filterDate = ParseDateParameter(fromDate);
        
        // Limit max results
        maxResults = Math.Min(maxResults, 100);

        // Collect all content from root content structure
        var allContent = new List<IContent>();
        
        // Start from root and collect all content recursively
        var startPage = ContentReference.StartPage;
        CollectAllContentRecursive(startPage, allContent);

        // Also search global block folder and site block folder explicitly
        CollectBlocksFromFolders(allContent);
        
        // Also search assets directories for images
        CollectImagesFromAssets(allContent);

        // Apply filtering by access and content type, then sort by save date descending; an item
        // found by more than one of the searches above is listed once
        var filteredContent = allContent.DistinctBy(c => c.ContentLink)
            .Where(c => CanAccessContent(c) && MatchesContentTypeFilter(c, contentType))
            .OrderByDescending(c => GetContentSaveDate(c))
            .Take(maxResults);

        foreach (var content in filteredContent)
        {
            var summary = CreateContentSummary(content, filterDate);
            if (!string.IsNullOrEmpty(summary))
            {
                yield return summary;
            }
        }
    }

    /// <summary>
    /// Recursively collects all content from the given root reference
    /// </summary>
    private static void CollectAllContentRecursive(ContentReference rootRef, List<IContent> collectedContent)
    {
        try
        {
            // Get all children of the current node
            var children = ContentLoader.Value.GetChildren<IContent>(rootRef);
            
            foreach (var child in children)
            {
                collectedContent.Add(child);
                
                // Recursively get children of the child
                if (!ContentReference.IsNullOrEmpty(child.ContentLink))
                {
                    CollectAllContentRecursive(child.ContentLink, collectedContent);
                }
            }
        }
        catch
        {
            // Skip if unable to access children
        }
    }

    /// <summary>
    /// Collects blocks from global and site block folders
    /// </summary>
    private static void CollectBlocksFromFolders(List<IContent> collectedContent)
    {
        var blockFolderRefs = new[]
        {
            ContentReference.GlobalBlockFolder,
            ContentReference.SiteBlockFolder
        }.Where(r => !ContentReference.IsNullOrEmpty(r)).Distinct();

        foreach (var folderRef in blockFolderRefs)
        {
            try
            {
                var descendantRefs = ContentLoader.Value.GetDescendents(folderRef);
                foreach (var blockRef in descendantRefs)
                {
                    try
                    {
                        if (ContentLoader.Value.TryGet<IContent>(blockRef, out var block))
                        {
                            collectedContent.Add(block);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Skip if folder doesn't exist or error occurs
            }
        }
    }

    /// <summary>
    /// Collects images from global and site assets directories
    /// </summary>
    private static void CollectImagesFromAssets(List<IContent> collectedContent)
    {
        var siteDefinition = SiteDefinition.Current;
        var assetsRootRefs = new[]
        {
            siteDefinition.GlobalAssetsRoot,
            siteDefinition.SiteAssetsRoot
        }.Where(r => !ContentReference.IsNullOrEmpty(r)).Distinct();

        foreach (var assetRootRef in assetsRootRefs)
        {
            try
            {
                var descendantRefs = ContentLoader.Value.GetDescendents(assetRootRef);
                foreach (var assetRef in descendantRefs)
                {
                    try
                    {
                        // Check if this is an image
                        if (ContentLoader.Value.TryGet<ImageData>(assetRef, out var image))
                        {
                            collectedContent.Add(image);
                        }
                    }
                    catch
                    {
                    }
                }
            }
            catch
            {
                // Skip if assets folder doesn't exist or error occurs
            }
        }
    }
    /// <summary>
    /// Checks if the current user has read access to the given content
    /// </summary>
    private static bool CanAccessContent(IContent content)
    {
        try
        {
            if (!ContentReference.IsNullOrEmpty(content?.ContentLink))
            {
                CheckReadPermissions(content.ContentLink);
                return true;
            }
            return false;
        }
        catch (AccessDeniedException)
        {
            return false;
        }
    }

    /// <summary>
    /// Gets the last save date of the content from its most recent version
    /// </summary>
    private static DateTime GetContentSaveDate(IContent content)
    {
        try
        {
            if (!ContentReference.IsNullOrEmpty(content?.ContentLink))
            {
                // Get more recent version if available
                var contentVersionRepository = ServiceLocator.Current.GetInstance<IContentVersionRepository>();

                var versions = contentVersionRepository.List(content.ContentLink);
                var latestVersion = versions.OrderByDescending(v => v.Saved).FirstOrDefault();

                return latestVersion?.Saved ?? DateTime.MinValue;
            }
        }
        catch
        {
            // Fall back to minimum date if unable to determine
        }

        return DateTime.MinValue;
    }

    /// <summary>
    /// Parses date parameter supporting multiple formats
    /// </summary>
    private static DateTime ParseDateParameter(string dateParam)
    {
        if (string.IsNullOrEmpty(dateParam))
        {
            return DateTime.Now.AddDays(-7); // Default to last 7 days
        }

        // Handle relative date formats
        if (dateParam.Contains("day"))
        {
            if (int.TryParse(dateParam.Replace("days", "").Replace("day", "").Trim(), out int days))
            {
                return DateTime.Now.AddDays(-days);
            }
        }

        if (dateParam.Contains("month"))
        {
            if (int.TryParse(dateParam.Replace("months", "").Replace("month", "").Trim(), out int months))
            {
                return DateTime.Now.AddMonths(-months);
            }
        }

        if (dateParam.Contains("week"))
        {
            if (int.TryParse(dateParam.Replace("weeks", "").Replace("week", "").Trim(), out int weeks))
            {
                return DateTime.Now.AddDays(-(weeks * 7));
            }
        }

        // Try parsing as a date
        if (DateTime.TryParse(dateParam, out DateTime parsedDate))
        {
            return parsedDate;
        }

        return DateTime.Now.AddDays(-7); // Default fallback
    }

    /// <summary>
    /// Checks if content matches the content type filter
    /// </summary>
    private static bool MatchesContentTypeFilter(IContent content, string contentTypeFilter)
    {
        if (string.IsNullOrEmpty(contentTypeFilter) || contentTypeFilter == "all")
        {
            return true;
        }

        var typeName = content.GetType().Name;
        return contentTypeFilter.ToLower() switch
        {
            "page" => content is PageData && content is not BlockData,
            "block" => content is BlockData && content is not ImageData,
            "image" => content is ImageData,
            _ => typeName.Equals(contentTypeFilter, StringComparison.OrdinalIgnoreCase)
        };
    }

    /// <summary>
    /// Creates a content summary with type and saved date information
    /// </summary>
    private static string? CreateContentSummary(IContent content, DateTime filterDate)
    {
        try
        {
            if (content == null || ContentReference.IsNullOrEmpty(content.ContentLink))
            {
                return null;
            }

            var typeName = content.GetType().Name;
            var name = content.Name ?? "Unknown";
            var saveDate = GetContentSaveDate(content);

            // Skip if saved before filter date
            if (saveDate < filterDate)
            {
                return null;
            }

            var summary = new
            {
                name = name,
                contentId = content.ContentLink.ID,
                contentType = typeName,
                contentTypeCategory = content is PageData && content is not BlockData ? "Page" : content is ImageData ? "Image" : "Block",
                lastChanged = saveDate.ToString("yyyy-MM-dd HH:mm:ss")
            };

            return JsonSerializer.Serialize(summary);
        }
        catch
        {
            return null;
        }
    }
}
