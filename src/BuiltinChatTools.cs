/*
 * Exposes a set of static chat tools that let an AI assistant read CMS site data, inspect content
 * and its version history, discover and load tool packs, read AI and translation instructions, and
 * manage assistants and quick instructions. Platform services are pulled from the service locator
 * through static Lazy fields, so nothing is resolved until a tool first touches it. The content
 * tools first turn a 'this' id into the id from the request context, then load the content, check
 * read access and shape an anonymous object for the caller to serialize. The tool-pack,
 * instruction and assistant tools catch exceptions and return an object with an error flag and
 * text, while the site and content tools let exceptions propagate. Ownership of personal records
 * is decided by comparing a stored username with the current HTTP user's name.
 */
using System.ComponentModel;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAnnotations;
using Talrinix.Optimizely.AIAssistant.Attributes;
using Talrinix.Optimizely.AIAssistant.Converters;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Services;
using Talrinix.Optimizely.AIAssistant.Stores;
using System.Linq;
using System.Reflection;
using System.Globalization;
using System.ComponentModel.DataAnnotations;

namespace Talrinix.Optimizely.AIAssistant.Tools
{
    /// <summary>
    /// Each public method below carries a tool attribute. Most also carry a ToolScope attribute,
    /// and a second string in it such as "SiteInfo" or "ContentDetails" puts the tool in that named
    /// group. ListAvailableToolPacks and LoadToolPack carry only the scope, and GetCurrentDateTime
    /// has no ToolScope attribute at all.
    /// </summary>
    [McpServerToolType]
    public static class BuiltinChatTools
    {

        /// <summary>
        /// Each service below is resolved from the global service locator on its first .Value
        /// access rather than when the type is initialized. Lazy&lt;T&gt; in its default mode
        /// resolves once across threads and caches either the instance or an exception thrown by
        /// the factory.
        /// </summary>
        private static readonly Lazy<EPiServer.IContentRepository> ContentRepository = new(() => ServiceLocator.Current.GetInstance<EPiServer.IContentRepository>());
        /// <summary>
        /// Used by GetContentProperties to load the content type, whose property definitions decide
        /// whether each property is language specific.
        /// </summary>
        private static readonly Lazy<IContentTypeRepository> ContentTypeRepository = new(() => ServiceLocator.Current.GetInstance<IContentTypeRepository>());
        /// <summary>
        /// Lists the version rows for GetIContentVersions, with or without a language filter.
        /// </summary>
        private static readonly Lazy<IContentVersionRepository> ContentVersionRepository = new(() => ServiceLocator.Current.GetInstance<IContentVersionRepository>());
        /// <summary>
        /// Builds the page URL in GetContentProperties; a relative result is then joined with the
        /// current site's host.
        /// </summary>
        private static readonly Lazy<UrlResolver> UrlResolverInstance = new(() => ServiceLocator.Current.GetInstance<UrlResolver>());
        /// <summary>
        /// Looked up once per reflected property; when it returns a converter, that converter
        /// replaces the default string value, instruction text and JSON schema for the property.
        /// </summary>
        private static readonly Lazy<IPropertyConverterRegistry> ConverterRegistry = new(() => ServiceLocator.Current.GetInstance<IPropertyConverterRegistry>());
        /// <summary>
        /// Supplies the enabled language branches listed by GetSiteLanguages.
        /// </summary>
        private static readonly Lazy<ILanguageBranchRepository> LanguageBranchRepository = new(() => ServiceLocator.Current.GetInstance<ILanguageBranchRepository>());
        /// <summary>
        /// Returns the translation instruction text for a target culture and an optional source
        /// culture.
        /// </summary>
        private static readonly Lazy<IAssistantInstructionsResolver> InstructionsResolverInstance = new(() => ServiceLocator.Current.GetInstance<IAssistantInstructionsResolver>());
        /// <summary>
        /// Holds assistants, which are looked up by name for duplicate checks and for updates.
        /// </summary>
        private static readonly Lazy<AssistantStore> AssistantStoreInstance = new(() => ServiceLocator.Current.GetInstance<AssistantStore>());
        /// <summary>
        /// Holds quick instructions; updates find a record by exact name over the result of GetAll.
        /// </summary>
        private static readonly Lazy<InstructionStore> InstructionStoreInstance = new(() => ServiceLocator.Current.GetInstance<InstructionStore>());
        /// <summary>
        /// Read only through TryGetAIInstructionStore, which turns a null or failing resolution
        /// into an error message instead of an exception.
        /// </summary>
        private static readonly Lazy<IAIInstructionStore> AIInstructionStoreInstance = new(() => ServiceLocator.Current.GetInstance<IAIInstructionStore>());
        /// <summary>
        /// Gives access to the current request's HttpContext so the signed-in user's name can be
        /// read for ownership.
        /// </summary>
        private static readonly Lazy<IHttpContextAccessor> HttpContextAccessorInstance = new(() => ServiceLocator.Current.GetInstance<IHttpContextAccessor>());
        /// <summary>
        /// Shared JSON options for category and converter output: camelCase names, indented text,
        /// and case-insensitive property matching when reading.
        /// </summary>
        private static readonly JsonSerializerOptions _serializerOptions = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Gets the current authenticated user's username from HttpContext.
        /// Returns empty string if no user is authenticated.
        /// </summary>
        private static string GetCurrentUsername()
        {
            // Any failure, including resolving the accessor outside a request, collapses to an
            // empty string, and that empty string is then stored or compared as the username.
            try
            {
                // Outside a request the accessor's HttpContext is null; each null-conditional step
                // then yields null and the ?? turns the result into an empty string.
                var httpContext = HttpContextAccessorInstance.Value?.HttpContext;
                return httpContext?.User?.Identity?.Name ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Lists every enabled language branch together with the names of its culture. The context
        /// parameter is accepted for a uniform tool signature but is not read.
        /// </summary>
        [McpServerTool(Name = "GetSiteLanguages")]
        [Description("Get all enabled languages configured for the CMS site. Returns information about available languages including culture codes, display names, and native names.")]
        [ToolScope(ToolScope.UserAPI, "SiteInfo")]
        public static object GetSiteLanguages(RequestModel context = null)
        {
            // Only enabled branches are requested, and isEnabled below repeats each branch's own
            // flag.
            var enabledLanguages = LanguageBranchRepository.Value.ListEnabled();

            var languages = new List<object>();
            foreach (var lang in enabledLanguages)
            {
                // The culture-derived names come from the .NET CultureInfo attached to the branch,
                // so their text depends on the runtime's culture data; name is the branch's own
                // code.
                var languageInfo = new
                {
                    name = lang.Name,                    // "en", "sv", "de", etc.
                    displayName = lang.Culture.DisplayName, // "English (United States)", "svenska (Sverige)"
                    englishName = lang.Culture.EnglishName, // "English (United States)", "Swedish (Sweden)"
                    nativeName = lang.Culture.NativeName,   // Native language name
                    twoLetterISOLanguageName = lang.Culture.TwoLetterISOLanguageName, // ISO 639-1: "en", "sv", "de"
                    threeLetterISOLanguageName = lang.Culture.ThreeLetterISOLanguageName, // ISO 639-2: "eng", "swe", "deu"
                    isEnabled = lang.Enabled
                };
                languages.Add(languageInfo);
            }

            // totalLanguages is the count of the list built above; a site with no enabled branches
            // gives 0 and an empty array.
            return new
            {
                totalLanguages = languages.Count,
                languages
            };
        }


        /// <summary>
        /// Describes the site definition for the current context: its id, name, start and root
        /// pages, asset roots, and host information from HelperService.GetSites.
        /// </summary>
        [McpServerTool(Name = "GetStartPage")]
        [Description("Gets the current start page from CMS site")]
        [ToolScope(ToolScope.UserAPI, "SiteInfo")]
        public static object GetStartPage(RequestModel context = null)
        {
            // Every field below comes from this site definition except hosts, which is fetched
            // separately with a null argument.
            var currentSite = SiteDefinition.Current;
            var data = new
            {
                siteId = currentSite.Id,
                startPage = currentSite.StartPage,
                rootPage = currentSite.RootPage,
                SiteName = currentSite.Name,
                siteAssetsRoot = currentSite.SiteAssetsRoot,
                contentAssetsRoot = currentSite.ContentAssetsRoot,
                globalAssetsRoot = currentSite.GlobalAssetsRoot,
                hosts = HelperService.GetSites(null)
            };

            return data;
        }

        /// <summary>
        /// Changes no content. It loads the requested version, checks read access, and returns a
        /// command named refreshContext that carries the version's reference and language.
        /// </summary>
        [McpServerTool(Name = "OpenContentVersion")]
        [Description("Opens a specific version of a CMS page or block in the UI editor. Use this to navigate to and edit a particular version.")]
        [ToolScope(ToolScope.UserAPI, "UITools")]
        public static object OpenContentVersion(
            [Description("The Content ID, may be a page id or block id (string), normally '{id}_{version}'. use 'this' as a value if no id/contentid is available")] string contentid,
            [Description("Language code for culture")] string language = null,
            RequestModel context = null)
        {
            // 'this' in any casing means the content currently open in the editor, taken from the
            // request context. If there is no context, the id becomes null and the check below
            // rejects it.
            if (contentid?.ToLower() == "this")
            {
                contentid = context?.ContentId;
            }

            if (string.IsNullOrEmpty(contentid))
            {
                // A plain Exception is thrown rather than an error object being returned, so the
                // caller of the tool receives the failure as an exception.
                throw new Exception("Content ID is required");
            }
            // Content, version row and culture all come from Helper.GetContentAndVersion. The text
            // below reads version.ContentLink.WorkID, so this path dereferences the returned
            // version.
            var (content, version, culture) = Helper.GetContentAndVersion(contentid, language, context);

            // Read access is checked on the loaded content's own link before anything is returned.
            BuiltinTools.CheckReadPermissions(content.ContentLink);

            // Use the actual version being returned, not the latest version
            return new 
            {
                type = "tool",
                text = $"Opening {content.Name} (version {version.ContentLink.WorkID})",
                commands = new[]
                {
                    new
                    {
                        // The language falls back from the resolved culture to the request
                        // context's language and finally to "en". For example, a null culture with
                        // context.Lang "sv" gives "sv", and with no context at all it gives "en".
                        name = "refreshContext",
                        payload = new
                        { 
                            contentId = version.ContentLink,
                            language = culture?.Name ?? context?.Lang ?? "en"
                        }
                    }
                }
            };
        }


        /// <summary>
        /// Returns a trimmed, newest-first list of version rows for one content item, along with
        /// the item's name and type.
        /// </summary>
        [McpServerTool(Name = "GetIContentVersions")]
        [Description("Get version history for a CMS page or block. Returns information about different versions including status, dates.")]
        [ToolScope(ToolScope.UserAPI, "ContentDetails")]
        public static object GetIContentVersions(
            [Description("The Content ID, may be a page id or block id (string), use 'this' as a value if no id/contentid is available")] string contentid,
            [Description("Language code for culture")] string language = null,
            [Description("Maximum number of versions to return, default 10")] int top = 10,
            RequestModel context = null)
        {
            // Same 'this' substitution as in OpenContentVersion, followed by the same rejection of
            // an empty id.
            if (contentid?.ToLower() == "this")
            {
                contentid = context?.ContentId;
            }

            if (string.IsNullOrEmpty(contentid))
            {
                throw new Exception("Content ID is required");
            }

            // The culture comes from the explicit language argument first and from the context
            // language second. An unknown culture name makes the CultureInfo constructor throw
            // CultureNotFoundException, which is not caught in this method.
            CultureInfo culture = null;
            if (!string.IsNullOrEmpty(language))
            {
                culture = new CultureInfo(language);
            }
            else if (!string.IsNullOrEmpty(context?.Lang))
            {
                culture = new CultureInfo(context.Lang);
            }

            // new ContentReference(string) parses the id text; a value such as "123_45" also
            // carries a work id, which matters for the lookups below.
            var reference = new ContentReference(contentid);
            // Read access is checked on the parsed reference before the content is loaded.
            BuiltinTools.CheckReadPermissions(reference);

            IContent content;
            if (culture != null)
            {
                // When a culture is known, the version part is stripped, so the repository chooses
                // the version for that language instead of the one named by a work id.
                if (!ContentRepository.Value.TryGet(reference.ToReferenceWithoutVersion(), culture, out content))
                {
                    throw new Exception($"Could not find content with ID: {contentid} for language '{culture.DisplayName}'");
                }
            }
            else
            {
                // Without a culture the reference is used as given, so a work id inside the id
                // selects that specific version.
                if (!ContentRepository.Value.TryGet(reference, out content))
                {
                    throw new Exception("Could not find content with ID: " + contentid);
                }
            }
            IEnumerable<ContentVersion> versions;

            // The version list is filtered by language only when the caller passed one explicitly.
            // A language taken from the context affects the content lookup above but not this
            // list.
            if (!string.IsNullOrEmpty(language))
            {
                versions = ContentVersionRepository.Value.List(reference, language);
            }
            else
            {
                versions = ContentVersionRepository.Value.List(reference);
            }

            // Newest saves come first, capped by top, and a zero or negative top falls back to 10.
            // For example, top = 3 with 8 versions returns the three latest saves, and top = -1
            // returns up to 10.
            var sortedVersions = versions.OrderByDescending(v => v.Saved).Take(top > 0 ? top : 10);

            var versionInfos = new List<object>();
            foreach (var version in sortedVersions)
            {
                // saved uses a fixed 24-hour pattern and formats the DateTime as it is stored,
                // with no time zone conversion.
                var versionInfo = new
                {
                    versionId = version.ContentLink.ID,
                    workId = version.ContentLink.WorkID,
                    contentLink = version.ContentLink.ToString(),
                    status = version.Status.ToString(),
                    statusDescription = GetStatusDescription(version.Status),
                    saved = version.Saved.ToString("yyyy-MM-dd HH:mm:ss"),
                    language = version.LanguageBranch,
                    name = version.Name,
                    isMasterLanguageBranch = version.IsMasterLanguageBranch
                };
                versionInfos.Add(versionInfo);
            }

            // contentType uses GetOriginalType, so a runtime proxy subclass reports its model
            // class name. language gives the two-letter code, or "all languages" when no culture
            // was chosen.
            return new
            {
                contentId = contentid,
                contentName = content.Name,
                contentType = content.GetOriginalType().Name,
                language = culture?.TwoLetterISOLanguageName ?? "all languages",
                totalVersionsReturned = versionInfos.Count,
                versions = versionInfos
            };
        }


        /// <summary>
        /// Describes the model's writable properties with type, instructions, optional JSON schema
        /// and, optionally, the current value, so that later updates can be shaped correctly.
        /// Synthetic entries for Name, URLSegment and Category are placed before the model's own
        /// properties.
        /// </summary>
        [McpServerTool(Name = "GetContentProperties")]
        [Description("Get all properties with metadata from a CMS page or block. Use this before updating content to understand available fields, types, and restrictions.")]
        [ToolScope(ToolScope.UserAPI, "ContentDetails")]
        public static object GetContentProperties([Description("The Content ID, may be a page id or block id (string), use 'this' as a value if no integer is available")] string contentid, [Description("Includes property values in response, default true, set false when you only need property meta.")] bool includeContent = true, [Description("Language code for culture")] string language = null, RequestModel context = null)
        {
            // Same 'this' substitution as in the other content tools.
            if (contentid?.ToLower() == "this")
            {
                contentid = context?.ContentId;
            }

            // Returns the content, the version row used for the draft and published flags and for
            // contentId, and the culture used for the URL and language fields.
            var (content, version, culture) = Helper.GetContentAndVersion(contentid, language, context);


            // Read access is checked on the loaded content's link before any property is read.
            BuiltinTools.CheckReadPermissions(content.ContentLink);

            // The content type is loaded by id so that its property definitions can tell which
            // properties are language specific.
            var contentType = ContentTypeRepository.Value.Load(content.ContentTypeID);

            // Check if this is a draft version
            var isDraft = version?.Status == VersionStatus.CheckedOut ||
            version?.Status == VersionStatus.CheckedIn ||
            version?.Status == VersionStatus.AwaitingApproval;

            // Check if this is a published version
            var isPublished = version?.Status == VersionStatus.Published ||
            version?.Status == VersionStatus.PreviouslyPublished;


            // The flags above are both false for statuses such as Rejected or DelayedPublish and
            // for a null version. Entries are collected here in output order: Name first, then
            // URLSegment and Category when they apply, then the model properties in the order
            // content.Property yields them.
            var propertyInfos = new List<object>();

            // Add Name as a special property
            propertyInfos.Add(new
            {
                name = "Name",
                displayName = "Name",
                description = "The name/title of the content. For images, this is the image title displayed in the media library.",
                shortName = "Name",
                type = "String",
                instructions = "Update with a descriptive name/title",
                isHtml = false,
                isCultureSpecific = false,
                allowedTypes = (List<string>)null,
                value = includeContent ? content.Name : null
            });

            // fullUrl and urlSegment stay null for content that is not routable, and also when URL
            // resolution throws, because the catch below swallows every exception.
            string fullUrl = null;
            string urlSegment = null;
            if (content is IRoutable routable)
            {
                try
                {

                    // The URL is resolved for the chosen culture's name; a null culture passes
                    // null as the language.
                    var url = UrlResolverInstance.Value.GetUrl(content.ContentLink, culture?.Name);
                    if (!string.IsNullOrEmpty(url))
                    {
                        // Check if URL is relative (doesn't start with http:// or https://)
                        var currentSite = HelperService.GetCurrentSiteWithFallback(culture);
                        // A URL that does not start with "http" is treated as relative and joined
                        // with the host found for the culture; the prefix test covers both http
                        // and https. When no host is found, the URL is kept exactly as the
                        // resolver returned it.
                        if (!string.IsNullOrEmpty(currentSite) && !url.StartsWith("http"))
                        {
                            fullUrl = HelperService.CombineUrls(currentSite, url);
                        }
                        else
                        {
                            // URL is already absolute
                            fullUrl = url;
                        }
                    }

                    // Get URL segment (only for pages with URLSegment property)
                    if (routable.RouteSegment != null)
                    {
                        // RouteSegment is read inside the same try, so a failure in URL resolution
                        // above also leaves urlSegment null.
                        urlSegment = routable.RouteSegment;
                    }
                }
                catch
                {
                }
            }

            // Add URL segment as a special property for routable content
            if (content is IRoutable && !string.IsNullOrEmpty(urlSegment))
            {
                // URLSegment is listed only when a non-empty segment was read, and unlike Name it
                // is flagged as culture specific.
                propertyInfos.Add(new
                {
                    name = "URLSegment",
                    displayName = "URL Segment",
                    description = "The URL-friendly segment for this page",
                    shortName = "URLSegment",
                    type = "String",
                    instructions = "Update with a URL-friendly string (lowercase, no spaces, only alphanumeric and hyphens)",
                    isHtml = false,
                    isCultureSpecific = true,
                    allowedTypes = (List<string>)null,
                    value = includeContent ? urlSegment : null
                });
            }

            // Add Category property if content supports categories
            if (content is ICategorizable categorizable)
            {
                // The Category property is taken from the ICategorizable interface by reflection,
                // so the converter registry can be asked for a converter in the same way as for
                // model properties.
                var categoryPropertyInfo = typeof(ICategorizable).GetProperty("Category");
                if (categoryPropertyInfo != null)
                {
                    // When a converter exists, it supplies the value, the instructions and the
                    // schema, and its instructions override the default text set just below.
                    var converter = ConverterRegistry.Value.Resolve(categoryPropertyInfo);
                    string categoryValue = null;
                    string categoryInstructions = "CategoryList: Provide a JSON array of category identifiers. Each identifier can be a category ID (integer), category name (string), or category GUID (string). Call GetAllCategories to see available categories.";
                    string categoryJsonSchema = null;
                    if (converter != null)
                    {
                        // The converter path serializes the categories even when includeContent is
                        // false; the value is still dropped from the output by the includeContent
                        // check on the entry.
                        categoryValue = converter.ConvertValueToJson(categorizable.Category, _serializerOptions).ToString();
                        categoryInstructions = converter.GetInstructions(categoryPropertyInfo);
                        categoryJsonSchema = converter.GetJsonSchema(categoryPropertyInfo);
                    }
                    else if (includeContent && categorizable.Category != null)
                    {
                        // Without a converter, the category list is serialized directly with the
                        // shared options, and jsonSchema stays null.
                        categoryValue = JsonSerializer.Serialize(categorizable.Category, _serializerOptions);
                    }

                    // Category is added only for content implementing ICategorizable, and it
                    // follows Name and URLSegment in the output.
                    propertyInfos.Add(new
                    {
                        name = "Category",
                        displayName = "Categories",
                        description = "Content categories for organization and filtering",
                        shortName = "Category",
                        type = "CategoryList",
                        instructions = categoryInstructions,
                        jsonSchema = categoryJsonSchema,
                        isHtml = false,
                        isCultureSpecific = false,
                        allowedTypes = (List<string>)null,
                        value = includeContent ? categoryValue : null
                    });
                }
            }

            // Add all regular properties
            foreach (var prop in content.Property)
            {
                // Null entries are skipped, as are PageTypeName and PageLink.
                if (prop == null || prop.Name == "PageTypeName" || prop.Name == "PageLink")
                {
                    continue;
                }
                // Find the PropertyInfo for this property
                var propertyInfo = content.GetType().GetProperty(prop.Name);
                // Only properties that exist as writable CLR properties on the runtime content
                // type are described. Properties with no typed model counterpart, and read-only
                // ones, never appear in the output.
                if (propertyInfo == null || !propertyInfo.CanWrite)
                {
                    continue;
                }
                // An AIIgnore property is still listed, but its default instructions say it cannot
                // be read or updated and its value is withheld. A converter found below still
                // replaces those instructions.
                var isAIIgnored = propertyInfo.GetCustomAttribute<AIIgnore>() != null;
                // Get Display attribute for nice name and help text
                var displayAttr = propertyInfo.GetCustomAttribute<DisplayAttribute>();
                // Get AIAssistant attribute for instructions
                var aiAttr = propertyInfo.GetCustomAttribute<AIAssistantAttribute>();

                // Get AllowedTypes attribute for validation
                List<string> allowedTypes = null;
                // Allowed types are reduced to short type names, which feed the ContentReference
                // and ContentArea instruction texts; an empty attribute list leaves allowedTypes
                // null.
                var allowedTypesAttr = propertyInfo.GetCustomAttribute<AllowedTypesAttribute>();
                if (allowedTypesAttr != null)
                {
                    var types = allowedTypesAttr.AllowedTypes;
                    if (types != null && types.Any())
                    {
                        allowedTypes = types.Select(t => t.Name).ToList();
                    }
                }

                // Determine if the property holds HTML
                var isHtml = prop.PropertyValueType.Name.Contains("Xhtml") || prop.PropertyValueType.Name.Contains("Html");
                // isHtml above is a substring test on the value type's name, so XhtmlString
                // counts. Language specificity starts as false and is taken from the content
                // type's property definition of the same name; a property with no definition keeps
                // false.
                var isLanguageSpecific = false;

                // Check if property is language-specific from content type
                if (contentType != null)
                {
                    // Definitions are matched by exact, case-sensitive name, and the first match
                    // wins.
                    var propertyDefinition = contentType.PropertyDefinitions?.FirstOrDefault(pd => pd.Name == prop.Name);
                    if (propertyDefinition != null)
                    {
                        isLanguageSpecific = propertyDefinition.LanguageSpecific;
                    }
                }
                // PageName is forced to language specific regardless of what its definition says.
                if (prop.Name == "PageName") //PageName doesn't inherit from translatable but it should
                {
                    isLanguageSpecific = true;
                }

                // Resolve converter for this property
                var converter = ConverterRegistry.Value.Resolve(propertyInfo);
                // The default value is the property value's ToString(), or null when the value is
                // null; a converter replaces it with JSON text below.
                string value = prop.Value?.ToString();


                // Get simple type name
                var typename = GetSimpleTypeName(prop.PropertyValueType);

                // Instruction text is chosen from the simple type name, as worked out in
                // GetPropertyInstructions.
                var instructions = GetPropertyInstructions(prop, typename, isAIIgnored, allowedTypes);
                string jsonSchema = null;

                // Serialize value using converter if available
                if (converter != null)
                {
                    // The converter's result is turned into text with ToString(), and this runs
                    // even when includeContent is false; the entry's value check drops it later.
                    value = converter.ConvertValueToJson(prop.Value, _serializerOptions).ToString();

                    // Generate instructions using converter
                    instructions = converter.GetInstructions(propertyInfo);

                    // Get JSON schema for AI specification
                    jsonSchema = converter.GetJsonSchema(propertyInfo);
                }

                // description joins the Display description and the assistant attribute's
                // instructions with a space and then trims, so it is an empty string when neither
                // is present. displayName falls back to the platform's translated display name.
                propertyInfos.Add(new
                {
                    name = prop.Name,
                    displayName = displayAttr?.Name ?? prop.TranslateDisplayName(),
                    description = $"{displayAttr?.Description} {aiAttr?.AssistantInstructions}".Trim(),
                    shortName = displayAttr?.ShortName,
                    type = typename,
                    instructions,
                    jsonSchema,
                    isHtml,
                    isCultureSpecific = isLanguageSpecific,
                    allowedTypes,
                    value = includeContent && !isAIIgnored ? value : null
                });
            }

            // contentId is the version row's link, so it can carry a work id, while contentGuid
            // and contentName come from the loaded content and language is the resolved culture's
            // two-letter code.
            return new
            {
                contentType = content.GetOriginalType().Name,
                contentId = version.ContentLink,
                languages = Helper.GetContentLanguages(content).Select(l => l.DisplayName),
                contentGuid = content.ContentGuid,
                contentName = content.Name,
                language = culture.TwoLetterISOLanguageName,
                isDraft,
                isPublished,
                url = fullUrl,
                urlSegment,
                properties = propertyInfos
            };
        }

        /// <summary>
        /// Gets the simple type name of a property value type, unwrapping nullable types.
        /// </summary>
        /// <param name="propertyValueType"></param>
        private static string GetSimpleTypeName(Type propertyValueType)
        {
            // Unwraps Nullable<T> by a name test. For example, typeof(int?) has the Name
            // "Nullable`1" and its generic argument gives "Int32". Any other type returns its Name
            // unchanged, so other generic types keep the backtick arity suffix.
            if (propertyValueType.Name.StartsWith("Nullable"))
            {
                var nullableType = propertyValueType.GetGenericArguments();
                if (nullableType.Length > 0)
                    return nullableType[0].Name;
            }
            return propertyValueType.Name;
        }

        /// <summary>
        /// Returns plain text even though the return type is object. The AIIgnore flag wins over
        /// everything, then the PageLink name check, and only then the type name.
        /// </summary>
        private static object GetPropertyInstructions(PropertyData prop, string type, bool isAIIgnored, List<string> allowedTypes)
        {
            if (isAIIgnored) return "The property can not be read or updated";
            if (prop.Name == "PageLink") return "The property does not allow update";

            switch (type)
            {
                // Example: allowedTypes ["ImageFile","VideoFile"] appends ", can only be updated
                // with allowedTypes: ImageFile,VideoFile", joined with a bare comma, unlike the
                // ContentArea text.
                case "ContentReference":
                    return "Update with contentId or contentLink (string value)"
                        + (allowedTypes != null && allowedTypes.Any()
                            ? ", can only be updated with allowedTypes: " + string.Join(",", allowedTypes)
                            : "");
                case "XhtmlString":
                    return "Update with a html formated string";
                // The ContentArea text describes both accepted shapes, plain ids and objects with
                // id, tag and roles, and appends the allowed types joined with ", ".
                case "ContentArea":
                    {
                        var instructions = "Update with array of content IDs (e.g., [\"123\", \"456\"]) or objects with id, tag, and roles for personalization " +
                            "(e.g., [{\"id\":\"123\",\"tag\":\"main\",\"roles\":[\"Authenticated\"]}])";
                        var allowedTypesNote = allowedTypes != null && allowedTypes.Any()
                            ? ", can only contain these types: " + string.Join(", ", allowedTypes) : "";
                        return instructions + allowedTypesNote + ". NOTE: Visitor groups are NOT supported - use roles instead. Use [] to clear.";
                    }
                case "Boolean":
                    return "Update with a string value \"true\" or \"false\"";
                // Any other type, including String and the numeric types, gets the generic string
                // instruction.
                default:
                    return "Update with a string";
            }
        }

        /// <summary>
        /// Maps each version status to a readable description for the version list; a value not
        /// listed falls back to the enum's name.
        /// </summary>
        private static string GetStatusDescription(VersionStatus status)
        {
            return status switch
            {
                VersionStatus.Published => "Currently published and visible to visitors",
                VersionStatus.NotCreated => "Not yet created",
                VersionStatus.CheckedOut => "Checked out for editing (draft)",
                VersionStatus.CheckedIn => "Checked in but not published (ready for review)",
                VersionStatus.Rejected => "Rejected and not published",
                VersionStatus.PreviouslyPublished => "Previously published but now replaced by a newer version",
                VersionStatus.DelayedPublish => "Scheduled for future publication",
                VersionStatus.AwaitingApproval => "Awaiting approval before publication",
                _ => status.ToString()
            };
        }

        /// <summary>
        /// Lists the tool packs in the UserAPI scope, with a summary text and a count that both
        /// come from the scanner's list.
        /// </summary>
        [McpServerTool(Name = "ListAvailableToolPacks")]
        [Description("***IMPORTANT: Call this FIRST*** when users ask about any specialized information. Lists all available tool packs. " +
            "Call this whenever you encounter an unknown domain or need tools that aren't currently loaded. " +
            "Available packs may include: ContentLookup (find content), ContentDetails (inspect content), Categories (taxonomy), " +
            "VisitorGroups (personalization), SiteInfo (site config), Image (image analysis), Update (content updates), " +
            "Publish (publishing), Create (content creation), UITools (UI navigation).")]
        [ToolScope(ToolScope.UserAPI)]
        public static object ListAvailableToolPacks(RequestModel context = null)
        {
            try
            {
                // The same UserAPI scope is passed to LoadToolPack below, so pack ids listed here
                // are looked up in the same scope when loaded.
                var packs = McpToolScanner.ListToolPacks(ToolScope.UserAPI);

                return new
                {
                    type = "tool",
                    text = $"Found {packs.Count} available tool packs. Use LoadToolPack tool to activate a specific pack.",
                    totalPacks = packs.Count,
                    toolPacks = packs
                };
            }
            catch (Exception ex)
            {
                // Any failure becomes an error object that carries the exception message.
                return new
                {
                    type = "tool",
                    text = "Error listing tool packs: " + ex.Message,
                    error = true
                };
            }
        }

        /// <summary>
        /// Loads one named pack through the scanner and returns its tool definitions both as names
        /// in the text and as full objects in a loadToolPack command.
        /// </summary>
        [McpServerTool(Name = "LoadToolPack")]
        [Description("Loads a specific tool pack into the current chat session, making its tools available for use. " +
            "Tool packs include: 'Image' (image analysis), 'Update' (content updates), 'Publish' (publishing operations), 'Create' (content creation). " +
            "After loading, the tools become available and pack-specific instructions are applied.")]
        [ToolScope(ToolScope.UserAPI)]
        public static object LoadToolPack(
            [Description("The package ID of the tool pack to load (e.g., 'Image', 'Update', 'Publish', 'Create')")] string packageId,
            RequestModel context = null)
        {
            // Null, empty and whitespace-only ids are rejected before the scanner is called.
            if (string.IsNullOrWhiteSpace(packageId))
            {
                return new
                {
                    type = "tool",
                    text = "Package ID is required. Use ListAvailableToolPacks to see available packs.",
                    error = true
                };
            }

            try
            {
                // Load the tools from the specified package
                var tools = McpToolScanner.LoadToolPack(packageId, ToolScope.UserAPI, requireApproval: true);

                // The scanner is called with requireApproval: true. An empty result, meaning an
                // unknown pack or a pack with no tools, is reported as an error with toolsLoaded
                // set to 0.
                if (!tools.Any())
                {
                    return new
                    {
                        type = "tool",
                        text = $"Tool pack '{packageId}' not found or contains no tools. Use ListAvailableToolPacks to see available packs.",
                        packageId,
                        toolsLoaded = 0,
                        error = true
                    };
                }

                // Entries with no function or an empty name are left out, so toolNames can be
                // shorter than toolsLoaded.
                var toolNames = tools.Select(t => t.Function?.Name).Where(n => !string.IsNullOrEmpty(n)).ToList();

                return new
                {
                    type = "tool",
                    text = $"Successfully loaded tool pack '{packageId}' with {tools.Count} tools: {string.Join(", ", toolNames)}. These tools are now available for use in this chat session.",
                    packageId,
                    toolsLoaded = tools.Count,
                    toolNames,
                    commands = new[]
                    {
                        new
                        {
                            // The command payload carries the complete tool objects returned by
                            // the scanner, not just their names.
                            name = "loadToolPack",
                            payload = new
                            {
                                packageId,
                                tools = tools
                            }
                        }
                    }
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    type = "tool",
                    text = $"Error loading tool pack '{packageId}': " + ex.Message,
                    packageId,
                    error = true
                };
            }
        }
        /// <summary>
        /// Returns the current UTC time in the pattern yyyy-MM-dd HH:mm:ss followed by the literal
        /// text UTC; no conversion to a local time is done here.
        /// </summary>
        [McpServerTool]
        [Description("Get current date and time in UTC, figure out from the language to convert to the right user time.")]
        public static string GetCurrentDateTime()
        {
            return DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss UTC");
        }


        /// <summary>
        /// Resolves the translation instruction text for a target culture and an optional source
        /// culture, and reports whether any text is configured.
        /// </summary>
        [McpServerTool(Name = "GetTranslationInstructions")]
        [Description("Gets the configured translation instructions for a specific target language. Use this before translating CMS content, including nested/sub blocks, and skip content that is already translated in the target language.")]
        [ToolScope(ToolScope.UserAPI, "AssistantInstructions")]
        public static object GetTranslationInstructions(
            [Description("The target language code (e.g., 'sv' for Swedish, 'en' for English, use the Site specific language codes in 'GetSiteLanguages' tool)")] string targetLanguage,
            [Description("The source language code. If not specified, the default language is used")] string sourceLanguage = null,
            RequestModel context = null)
        {
            // A missing target returns an error object rather than throwing.
            if (string.IsNullOrEmpty(targetLanguage))
            {
                return new
                {
                    type = "tool",
                    error = true,
                    text = "Target language code is required (e.g., 'sv', 'en', 'de')"
                };
            }

            try
            {
                // Parse target language culture
                var targetCulture = new CultureInfo(targetLanguage);

                // Parse source language culture if provided
                CultureInfo sourceCulture = null;
                // An invalid target code throws CultureNotFoundException from the constructor
                // above, which is caught at the end of the method. An invalid source code is
                // caught here instead, so the message names the source code.
                if (!string.IsNullOrEmpty(sourceLanguage))
                {
                    try
                    {
                        sourceCulture = new CultureInfo(sourceLanguage);
                    }
                    catch
                    {
                        return new
                        {
                            type = "tool",
                            error = true,
                            text = $"Invalid source language code: '{sourceLanguage}'"
                        };
                    }
                }

                // Resolve translation instructions
                var translationInstructions = InstructionsResolverInstance.Value.GetInstructionsForTranslations(
                    targetCulture,
                    sourceCulture);

                // Empty or null instruction text is not treated as an error; the tool answers with
                // hasInstructions set to false and default guidance.
                if (string.IsNullOrEmpty(translationInstructions))
                {
                    return new
                    {
                        type = "tool",
                        text = $"No specific translation instructions configured for language '{targetLanguage}'. Default translation guidelines apply.",
                        targetLanguage,
                        sourceLanguage = sourceLanguage ?? "default",
                        hasInstructions = false,
                        usageGuidance = "Translate main content and nested/sub blocks when present. Only translate properties that do not already have a translated value in the target language."
                    };
                }

                // sourceLanguage is echoed back as "default" when it was not given.
                return new
                {
                    type = "tool",
                    text = $"Translation instructions retrieved for language '{targetLanguage}'",
                    targetLanguage,
                    sourceLanguage = sourceLanguage ?? "default",
                    instructions = translationInstructions,
                    hasInstructions = true,
                    usageGuidance = "Apply these instructions to main content and nested/sub blocks. Preserve existing translations and only translate missing target-language values."
                };
            }
            catch (CultureNotFoundException)
            {
                // Only errors raised as CultureNotFoundException reach this branch; any other
                // failure falls through to the general catch below.
                return new
                {
                    type = "tool",
                    error = true,
                    text = $"Invalid language code: '{targetLanguage}'. Use valid culture codes (e.g., 'sv', 'en', 'de')"
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    type = "tool",
                    error = true,
                    text = "Error retrieving translation instructions: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Lists the keys held by the AI instruction store, filtered and sorted, each with a stable
        /// id that GetAIInstruction can parse back.
        /// </summary>
        [McpServerTool(Name = "GetAIInstructions")]
        [Description("Lists available AI instruction files from the configured instruction store (including embedded instruction resources). Use this before generation to discover which instruction IDs exist. These are AI behavior instructions, not UI quick-help texts.")]
        [ToolScope(ToolScope.UserAPI, "AssistantInstructions")]
        public static object GetAIInstructions(
            [Description("Optional category filter: All, Chat, ContentType, Field, Translation, General")] string category = null,
            [Description("Optional name filter (for example: CoursePage)")] string nameContains = null,
            RequestModel context = null)
        {
            try
            {
                // When the store cannot be resolved, the tool returns a coded error object instead
                // of throwing.
                if (!TryGetAIInstructionStore(out var store, out var storeError))
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InstructionStoreUnavailable",
                        text = storeError
                    };
                }

                // The category is validated ignoring case, and a blank value or "All" means no
                // filter. For example, "field" passes and later matches keys whose Category is
                // "Field".
                if (!string.IsNullOrWhiteSpace(category) && !category.Equals("All", StringComparison.OrdinalIgnoreCase) && !IsSupportedInstructionCategory(category))
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InvalidCategory",
                        text = "Invalid category. Valid values are: All, Chat, ContentType, Field, Translation, General."
                    };
                }

                // A null key list from the store is treated as empty.
                var keys = store.GetAvailableInstructions() ?? Enumerable.Empty<InstructionKey>();

                if (!string.IsNullOrWhiteSpace(category) && !category.Equals("All", StringComparison.OrdinalIgnoreCase))
                {
                    // These Where clauses are deferred LINQ, so the key list is enumerated only
                    // once, at the ToList call below.
                    keys = keys.Where(i => string.Equals(i.Category, category, StringComparison.OrdinalIgnoreCase));
                }

                if (!string.IsNullOrWhiteSpace(nameContains))
                {
                    // The name filter is a case-insensitive substring test, so "course" matches
                    // "CoursePage"; keys with a blank name are dropped.
                    keys = keys.Where(i => !string.IsNullOrWhiteSpace(i.Name) && i.Name.Contains(nameContains, StringComparison.OrdinalIgnoreCase));
                }

                // Null keys and keys missing a category or name are removed before sorting.
                // Sorting is by category, then name, then language name, and a key without a
                // language sorts as an empty string.
                var instructions = keys
                    .Where(i => i != null)
                    .Where(i => !string.IsNullOrWhiteSpace(i.Category) && !string.IsNullOrWhiteSpace(i.Name))
                    .OrderBy(i => i.Category)
                    .ThenBy(i => i.Name)
                    .ThenBy(i => i.Language?.Name ?? string.Empty)
                    .Select(i => new
                    {
                        id = BuildAIInstructionId(i),
                        type = i.Category,
                        category = i.Category,
                        name = i.Name,
                        language = i.Language?.Name,
                        description = BuildAIInstructionDescription(i),
                        whenToFetch = BuildAIInstructionWhenToFetch(i)
                    })
                    .ToList();

                // Returns the list as data, with a count in the text that reflects the filtered
                // result.
                return new
                {
                    type = "tool",
                    success = true,
                    text = $"Found {instructions.Count} AI instructions in the instruction store.",
                    usageGuidance = "In CMS chat: call GetAIInstruction(id) before writing, rewriting, translating, or generating content in the matching context.",
                    data = instructions
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "GetAIInstructionsFailed",
                    text = "Failed to list AI instructions: " + ex.Message
                };
            }
        }

        /// <summary>
        /// Returns the full text of one instruction, identified by an id in the form built by
        /// BuildAIInstructionId.
        /// </summary>
        [McpServerTool(Name = "GetAIInstruction")]
        [Description("Returns full AI instruction text by instruction ID from the instruction store. Call this when you have identified a relevant instruction from GetAIInstructions, especially for a matching page type, field, chat mode, or translation context.")]
        [ToolScope(ToolScope.UserAPI, "AssistantInstructions")]
        public static object GetAIInstruction(
            [Description("Instruction ID from GetAIInstructions (format: category|name|language, where language can be empty)")] string id,
            RequestModel context = null)
        {
            try
            {
                // A blank id is rejected before the store is touched.
                if (string.IsNullOrWhiteSpace(id))
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InvalidInput",
                        text = "Instruction ID is required. Use GetAIInstructions first to find valid IDs."
                    };
                }

                if (!TryGetAIInstructionStore(out var store, out var storeError))
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InstructionStoreUnavailable",
                        text = storeError
                    };
                }

                // The id is parsed only after a store is found, so a malformed id is reported only
                // when a store exists.
                if (!TryParseAIInstructionId(id, out var key, out var parseError))
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InvalidInstructionId",
                        text = parseError
                    };
                }

                // A blank stored value is reported as InstructionNotFound, the same as a missing
                // one.
                var instructionValue = store.GetInstruction(key);
                if (string.IsNullOrWhiteSpace(instructionValue))
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InstructionNotFound",
                        text = $"No AI instruction was found for id '{id}'. Run GetAIInstructions to refresh the list of available IDs."
                    };
                }

                // The returned id is rebuilt from the parsed key, so its escaping is normalized.
                // For example, an id given as "Field|Main Body|" comes back as
                // "Field|Main%20Body|".
                return new
                {
                    type = "tool",
                    success = true,
                    text = $"Loaded AI instruction '{key.Category}/{key.Name}'.",
                    data = new
                    {
                        id = BuildAIInstructionId(key),
                        type = key.Category,
                        category = key.Category,
                        name = key.Name,
                        language = key.Language?.Name,
                        description = BuildAIInstructionDescription(key),
                        whenToFetch = BuildAIInstructionWhenToFetch(key),
                        instruction = instructionValue
                    }
                };
            }
            catch (Exception ex)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "GetAIInstructionFailed",
                    text = "Failed to load AI instruction: " + ex.Message
                };
            }
        }
        #region AssistantManagement

        /// <summary>
        /// Creates a shared or personal assistant after checking the required fields, the type and
        /// that the name is unique.
        /// </summary>
        [McpServerTool(Name = "CreateAssistant")]
        [Description("Creates a new AI assistant - a specialized AI expert with custom instructions for specific tasks (e.g., 'SEO Expert', 'Translation Reviewer'). Assistants combine domain knowledge with custom system prompts to help editors with specialized work.")]
        [ToolScope(ToolScope.UserAPI, "AssistantManagement")]
        public static object CreateAssistant(
            [Description("The assistant's name/title (e.g., 'SEO Expert', 'Translation Reviewer', 'Content Quality Checker'). This should clearly identify the assistant's purpose.")] string name,
            [Description("Brief description of what this assistant specializes in (e.g., 'Optimizes titles, descriptions, and content for search engines').")] string shortDescription,
            [Description("Custom system prompt that defines the assistant's behavior, expertise, and how it should approach tasks. This is the core personality and knowledge base for the assistant.")] string instructions,
            [Description("Type of assistant: 'Organization' for shared assistants available to all users or 'Personal' for personal use only (default: Organization)")] string type = "Organization",
            [Description("Display order in the assistant list (0-based integer, default 0)")] int sortOrder = 0,
            RequestModel context = null)
        {
            // All three text fields must be non-empty; whitespace-only values pass these checks.
            if (string.IsNullOrEmpty(name))
            {
                return new { type = "tool", error = true, text = "Assistant name is required (e.g., 'SEO Expert', 'Brand Guardian')" };
            }

            if (string.IsNullOrEmpty(shortDescription))
            {
                return new { type = "tool", error = true, text = "Short description is required (e.g., 'Optimizes content for search engines')" };
            }

            if (string.IsNullOrEmpty(instructions))
            {
                return new { type = "tool", error = true, text = "Instructions/system prompt is required. This defines the assistant's expertise and behavior." };
            }

            // The type is matched case-sensitively, so "personal" is rejected.
            if (type != "Organization" && type != "Personal")
            {
                return new { type = "tool", error = true, text = "Type must be either 'Organization' or 'Personal'" };
            }

            try
            {
                // The lookup passes only the name, with no type or owner.
                var existingAssistant = AssistantStoreInstance.Value.GetByName(name);
                if (existingAssistant != null)
                {
                    return new { type = "tool", error = true, text = $"An assistant named '{name}' already exists. Use a different name or update the existing assistant." };
                }

                // Personal assistants record the current user as owner, and organization
                // assistants store an empty username.
                var assistant = new AssistantDTO
                {
                    Name = name,
                    ShortDescription = shortDescription,
                    Instructions = instructions,
                    Type = type,
                    SortOrder = sortOrder,
                    Username = type == "Personal" ? GetCurrentUsername() : ""
                };

                // Save runs only after every check above has passed, so a rejected request writes
                // nothing.
                AssistantStoreInstance.Value.Save(assistant);

                // The echoed assistant leaves out the instructions text.
                return new
                {
                    type = "tool",
                    text = $"Assistant '{name}' created successfully",
                    assistant = new
                    {
                        name = assistant.Name,
                        shortDescription = assistant.ShortDescription,
                        type = assistant.Type,
                        sortOrder = assistant.SortOrder
                    }
                };
            }
            catch (Exception ex)
            {
                return new { type = "tool", error = true, text = "Error creating assistant: " + ex.Message };
            }
        }

        /// <summary>
        /// Lists every organization assistant and the current user's personal ones, with their full
        /// instructions.
        /// </summary>
        [McpServerTool(Name = "GetAssistants")]
        [Description("Lists all available assistants including organization-level (shared) and user-specific personal assistants. Organization assistants are available to all users, personal assistants are only visible to their creator.")]
        [ToolScope(ToolScope.UserAPI, "AssistantManagement")]
        public static object GetAssistants(RequestModel context = null)
        {
            try
            {
                // The user name is read once and used for the whole filter.
                var currentUsername = GetCurrentUsername();
                // An assistant is visible when its type is "Organization" or its stored username
                // equals the current user's. The result is sorted by SortOrder, and LINQ's stable
                // sort keeps the store's order for ties.
                var assistants = AssistantStoreInstance.Value.GetAll()
                    .Where(a => a.Type == "Organization" || a.Username == currentUsername)
                    .OrderBy(a => a.SortOrder)
                    .Select(a => new
                    {
                        name = a.Name,
                        shortDescription = a.ShortDescription,
                        type = a.Type,
                        sortOrder = a.SortOrder,
                        instructions = a.Instructions,
                        isPersonal = a.Type == "Personal"
                    })
                    .ToList();

                return new
                {
                    type = "tool",
                    text = $"Found {assistants.Count} available assistants",
                    totalAssistants = assistants.Count,
                    assistants
                };
            }
            catch (Exception ex)
            {
                return new { type = "tool", error = true, text = "Error retrieving assistants: " + ex.Message };
            }
        }

        #endregion

        #region InstructionManagement

        /// <summary>
        /// Creates a quick instruction after checking the required fields and parsing the area and
        /// type into their enums.
        /// </summary>
        [McpServerTool(Name = "CreateQuickInstruction")]
        [Description("Creates a new quick instruction for a specific area. Quick instructions are used to customize AI behavior for different content areas.")]
        [ToolScope(ToolScope.UserAPI, "UserAPIInstructionsToolPack")]
        public static object CreateQuickInstruction(
            [Description("The name/title of the instruction")] string name,
            [Description("A short description of the instruction")] string shortDescription,
            [Description("The detailed instruction content")] string instruction,
            [Description("Instruction area: All, Chat (default: Chat)")] string area = "Chat",
            [Description("Instruction type: Organization or Personal (default: Organization)")] string type = "Organization",
            RequestModel context = null)
        {
            // Empty name, description or instruction text each return their own error;
            // whitespace-only values pass.
            if (string.IsNullOrEmpty(name))
            {
                return new { type = "tool", error = true, text = "Instruction name is required" };
            }

            if (string.IsNullOrEmpty(shortDescription))
            {
                return new { type = "tool", error = true, text = "Short description is required" };
            }

            if (string.IsNullOrEmpty(instruction))
            {
                return new { type = "tool", error = true, text = "Instruction content is required" };
            }

            try
            {
                // Enum.TryParse here is case-sensitive and also accepts numeric strings such as
                // "0", even ones that match no defined member.
                if (!Enum.TryParse<Enums.InstructionArea>(area, out var instructionArea))
                {
                    return new { type = "tool", error = true, text = $"Invalid instruction area: '{area}'. Valid values: All, Chat, Field, ContentType, Translation, General" };
                }

                if (!Enum.TryParse<Enums.InstructionType>(type, out var instructionType))
                {
                    return new { type = "tool", error = true, text = $"Invalid instruction type: '{type}'. Valid values: Organization, Personal" };
                }

                // The username is set only when the type argument is exactly the text "Personal";
                // otherwise an empty username is stored.
                var instructionDto = new InstructionsDTO
                {
                    Name = name,
                    ShortDescription = shortDescription,
                    Instruction = instruction,
                    Area = instructionArea,
                    Type = instructionType,
                    Username = type == "Personal" ? GetCurrentUsername() : ""
                };

                // Save runs only after every check above has passed, so a rejected request writes
                // nothing.
                InstructionStoreInstance.Value.Save(instructionDto);

                return new
                {
                    type = "tool",
                    text = $"Quick instruction '{name}' created successfully",
                    instruction = new
                    {
                        name = instructionDto.Name,
                        shortDescription = instructionDto.ShortDescription,
                        area = instructionDto.Area.ToString(),
                        type = instructionDto.Type.ToString()
                    }
                };
            }
            catch (Exception ex)
            {
                return new { type = "tool", error = true, text = "Error creating instruction: " + ex.Message };
            }
        }

        /// <summary>
        /// Lists every organization quick instruction and the current user's personal ones, sorted
        /// by name.
        /// </summary>
        [McpServerTool(Name = "GetQuickInstructionsForUsers")]
        [Description("Retrieves UI quick reference instructions for editors (NOT AI instructions). Lists help texts, guidelines, and workflow instructions for users. Includes organization-level and personal guides.")]
        [ToolScope(ToolScope.UserAPI, "UserAPIInstructionsToolPack")]
        public static object GetQuickInstructionsForUsers(RequestModel context = null)
        {
            try
            {
                var currentUsername = GetCurrentUsername();
                // The filter is the same ownership rule as in GetAssistants, but it compares the
                // Type enum instead of a string.
                var instructions = InstructionStoreInstance.Value.GetAll()
                    .Where(i => i.Type == Enums.InstructionType.Organization || i.Username == currentUsername);

                // Sorting is by name only. area in the result is a fixed "All" label, since no
                // area filter is applied.
                var result = instructions
                    .OrderBy(i => i.Name)
                    .Select(i => new
                    {
                        name = i.Name,
                        shortDescription = i.ShortDescription,
                        instructions = i.Instruction,
                        area = i.Area.ToString(),
                        type = i.Type.ToString(),
                        isPersonal = i.Type == Enums.InstructionType.Personal
                    })
                    .ToList();

                return new
                {
                    type = "tool",
                    text = $"Found {result.Count} quick instructions",
                    totalInstructions = result.Count,
                    area = "All",
                    instructions = result
                };
            }
            catch (Exception ex)
            {
                return new { type = "tool", error = true, text = "Error retrieving instructions: " + ex.Message };
            }
        }

        /// <summary>
        /// Updates the fields of one assistant found by its current name, after permission and
        /// name-conflict checks.
        /// </summary>
        [McpServerTool(Name = "UpdateAssistant")]
        [Description("Updates an existing AI assistant's name, description, instructions, or sort order. Can only update assistants you have permission to modify (creators can update personal assistants, admins can update organization assistants).")]
        [ToolScope(ToolScope.UserAPI, "AssistantManagement")]
        public static object UpdateAssistant(
            [Description("The current name of the assistant to update")] string currentName,
            [Description("The new name for the assistant (optional - leave empty to keep current name)")] string newName = null,
            [Description("The new short description (optional - leave empty to keep current description)")] string shortDescription = null,
            [Description("The new system prompt/instructions (optional - leave empty to keep current instructions)")] string instructions = null,
            [Description("The new sort order for display (optional - leave empty to keep current sort order)")] int? sortOrder = null,
            RequestModel context = null)
        {
            if (string.IsNullOrEmpty(currentName))
            {
                return new { type = "tool", error = true, text = "Current assistant name is required" };
            }

            try
            {
                // The assistant is looked up by its exact current name before any permission
                // check.
                var assistant = AssistantStoreInstance.Value.GetByName(currentName);
                if (assistant == null)
                {
                    return new { type = "tool", error = true, text = $"Assistant '{currentName}' not found" };
                }

                // A personal assistant can be changed only by the user stored as its owner, and an
                // organization assistant only by a user with admin access.
                var currentUsername = GetCurrentUsername();
                // Check permissions - personal assistants can only be updated by their creator
                if (assistant.Type == "Personal" && assistant.Username != currentUsername)
                {
                    return new { type = "tool", error = true, text = $"You do not have permission to update personal assistant '{currentName}'. Only the creator can modify it." };
                }

                // Organization assistants are shared, so only admins can update them
                if (assistant.Type == "Organization" && !EPiServer.Security.PrincipalInfo.HasAdminAccess)
                {
                    return new { type = "tool", error = true, text = $"You do not have permission to update organization assistant '{currentName}'. Only admins can modify it." };
                }

                // Check if new name conflicts with existing assistant
                if (!string.IsNullOrEmpty(newName) && newName != currentName)
                {
                    // Renaming to the same name skips this lookup; any other new name must not
                    // already be in use.
                    var existingWithNewName = AssistantStoreInstance.Value.GetByName(newName);
                    if (existingWithNewName != null)
                    {
                        return new { type = "tool", error = true, text = $"An assistant named '{newName}' already exists. Use a different name." };
                    }
                }

                // Apply updates
                assistant.Name = !string.IsNullOrEmpty(newName) ? newName : assistant.Name;
                // Null and empty strings both mean keep the current value, so a text field cannot
                // be cleared through this tool.
                assistant.ShortDescription = !string.IsNullOrEmpty(shortDescription) ? shortDescription : assistant.ShortDescription;
                assistant.Instructions = !string.IsNullOrEmpty(instructions) ? instructions : assistant.Instructions;

                // sortOrder is nullable, so 0 can be set explicitly while leaving it out keeps the
                // current order.
                if (sortOrder.HasValue)
                {
                    assistant.SortOrder = sortOrder.Value;
                }

                // Save runs only after all checks and assignments, so a rejected request writes
                // nothing.
                AssistantStoreInstance.Value.Save(assistant);

                // The text names the old name, while the nested object shows the values after the
                // update, including a new name.
                return new
                {
                    type = "tool",
                    text = $"Assistant '{currentName}' updated successfully",
                    assistant = new
                    {
                        name = assistant.Name,
                        shortDescription = assistant.ShortDescription,
                        type = assistant.Type,
                        sortOrder = assistant.SortOrder
                    }
                };
            }
            catch (Exception ex)
            {
                return new { type = "tool", error = true, text = "Error updating assistant: " + ex.Message };
            }
        }

        /// <summary>
        /// Updates one quick instruction found by its current name, with the same permission rules
        /// as UpdateAssistant.
        /// </summary>
        [McpServerTool(Name = "UpdateQuickInstruction")]
        [Description("Updates an existing quick instruction. Can only update instructions you have permission to modify (creators can update personal instructions, admins can update organization instructions).")]
        [ToolScope(ToolScope.UserAPI, "UserAPIInstructionsToolPack")]
        public static object UpdateQuickInstruction(
            [Description("The current name of the quick instruction to update")] string currentName,
            [Description("The new name for the instruction (optional - leave empty to keep current name)")] string newName = null,
            [Description("The new short description (optional - leave empty to keep current description)")] string shortDescription = null,
            [Description("The new instruction content (optional - leave empty to keep current content)")] string instruction = null,
            [Description("The area this instruction applies to: All, Chat (optional - leave empty to keep current area)")] string area = null,
            RequestModel context = null)
        {
            if (string.IsNullOrEmpty(currentName))
            {
                return new { type = "tool", error = true, text = "Current instruction name is required" };
            }

            try
            {
                // The whole store is loaded once and reused for both the lookup and the rename
                // check; the first record whose name matches exactly, case-sensitively, is the one
                // updated.
                var instructions = InstructionStoreInstance.Value.GetAll();
                var instructionDto = instructions.FirstOrDefault(i => i.Name == currentName);
                if (instructionDto == null)
                {
                    return new { type = "tool", error = true, text = $"Quick instruction '{currentName}' not found" };
                }

                var currentUsername = GetCurrentUsername();
                // Check permissions - personal instructions can only be updated by their creator
                if (instructionDto.Type == Enums.InstructionType.Personal && instructionDto.Username != currentUsername)
                {
                    return new { type = "tool", error = true, text = $"You do not have permission to update personal instruction '{currentName}'. Only the creator can modify it." };
                }

                // Organization instructions are shared, so only admins can update them
                if (instructionDto.Type == Enums.InstructionType.Organization && !EPiServer.Security.PrincipalInfo.HasAdminAccess)
                {
                    return new { type = "tool", error = true, text = $"You do not have permission to update organization instruction '{currentName}'. Only admins can modify it." };
                }

                // Check if new name conflicts with existing instruction
                if (!string.IsNullOrEmpty(newName) && newName != currentName)
                {
                    // The conflict check runs over the same list loaded above, so it compares
                    // against names as they were at load time.
                    var existingWithNewName = instructions.Any(i => i.Name == newName);
                    if (existingWithNewName)
                    {
                        return new { type = "tool", error = true, text = $"An instruction named '{newName}' already exists. Use a different name." };
                    }
                }

                // Apply updates
                instructionDto.Name = !string.IsNullOrEmpty(newName) ? newName : instructionDto.Name;
                instructionDto.ShortDescription = !string.IsNullOrEmpty(shortDescription) ? shortDescription : instructionDto.ShortDescription;
                instructionDto.Instruction = !string.IsNullOrEmpty(instruction) ? instruction : instructionDto.Instruction;

                // The area is parsed last, after the other fields are already assigned on the
                // in-memory object. An invalid area returns an error and Save is not reached.
                if (!string.IsNullOrEmpty(area))
                {
                    if (!Enum.TryParse<Enums.InstructionArea>(area, out var instructionArea))
                    {
                        return new { type = "tool", error = true, text = $"Invalid instruction area: '{area}'. Valid values: All, Chat, Field, ContentType, Translation, General" };
                    }
                    instructionDto.Area = instructionArea;
                }

                // Save runs only when every check and the optional area parse have succeeded.
                InstructionStoreInstance.Value.Save(instructionDto);

                return new
                {
                    type = "tool",
                    text = $"Quick instruction '{currentName}' updated successfully",
                    instruction = new
                    {
                        name = instructionDto.Name,
                        shortDescription = instructionDto.ShortDescription,
                        area = instructionDto.Area.ToString(),
                        type = instructionDto.Type.ToString()
                    }
                };
            }
            catch (Exception ex)
            {
                return new { type = "tool", error = true, text = "Error updating quick instruction: " + ex.Message };
            }
        }

        #endregion

        /// <summary>
        /// Both out values are reset first, so callers can read them on either branch.
        /// </summary>
        private static bool TryGetAIInstructionStore(out IAIInstructionStore store, out string errorMessage)
        {
            store = null;
            errorMessage = null;

            try
            {
                // Reading Value triggers resolution on first use. With the default Lazy mode a
                // failed resolution is cached, so later calls report the same failure through the
                // catch below.
                store = AIInstructionStoreInstance.Value;
                if (store == null)
                {
                    errorMessage = "No AI instruction store is registered. Register an instruction store before calling this tool.";
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                errorMessage = "AI instruction store is not available: " + ex.Message;
                return false;
            }
        }

        /// <summary>
        /// The supported categories are matched ignoring case; "All" is handled by the callers and
        /// is not in this list.
        /// </summary>
        private static bool IsSupportedInstructionCategory(string category)
        {
            if (string.IsNullOrWhiteSpace(category))
                return false;

            return string.Equals(category, "Chat", StringComparison.OrdinalIgnoreCase)
                || string.Equals(category, "ContentType", StringComparison.OrdinalIgnoreCase)
                || string.Equals(category, "Field", StringComparison.OrdinalIgnoreCase)
                || string.Equals(category, "Translation", StringComparison.OrdinalIgnoreCase)
                || string.Equals(category, "General", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Each part is percent-escaped, so a '|' inside a value becomes %7C and cannot break the
        /// three-part split. For example, Field, "Main Body" and sv give "Field|Main%20Body|sv",
        /// and a key without a language gives a trailing empty part, as in "Chat|Default|".
        /// </summary>
        private static string BuildAIInstructionId(InstructionKey key)
        {
            if (key == null)
                return string.Empty;

            var category = Uri.EscapeDataString(key.Category ?? string.Empty);
            var name = Uri.EscapeDataString(key.Name ?? string.Empty);
            var language = Uri.EscapeDataString(key.Language?.Name ?? string.Empty);

            return $"{category}|{name}|{language}";
        }

        /// <summary>
        /// Reverses BuildAIInstructionId, producing either a key or an error message and never
        /// throwing.
        /// </summary>
        private static bool TryParseAIInstructionId(string id, out InstructionKey key, out string errorMessage)
        {
            key = null;
            errorMessage = null;

            if (string.IsNullOrWhiteSpace(id))
            {
                errorMessage = "Instruction ID is required.";
                return false;
            }

            // Exactly three parts are required, so "Chat|Default" fails while "Chat|Default|"
            // passes with an empty language.
            var parts = id.Split('|');
            if (parts.Length != 3)
            {
                errorMessage = "Invalid instruction ID format. Expected format: category|name|language.";
                return false;
            }

            // The parts are unescaped in reverse of BuildAIInstructionId, so a round-tripped id
            // restores the original values.
            var category = Uri.UnescapeDataString(parts[0] ?? string.Empty);
            var name = Uri.UnescapeDataString(parts[1] ?? string.Empty);
            var languageValue = Uri.UnescapeDataString(parts[2] ?? string.Empty);

            // The category and name must be non-blank after unescaping; the language may be empty.
            if (string.IsNullOrWhiteSpace(category) || string.IsNullOrWhiteSpace(name))
            {
                errorMessage = "Invalid instruction ID. Category and name are required.";
                return false;
            }

            CultureInfo culture = null;
            if (!string.IsNullOrWhiteSpace(languageValue))
            {
                try
                {
                    // Any failure building the culture is reported with the language text instead
                    // of being thrown.
                    culture = new CultureInfo(languageValue);
                }
                catch
                {
                    errorMessage = $"Invalid language value in instruction ID: '{languageValue}'.";
                    return false;
                }
            }

            // An empty language part leaves the culture null in the key.
            key = new InstructionKey(category, name, culture);
            return true;
        }

        /// <summary>
        /// The text depends on the category, matched ignoring case; an unknown category gets a
        /// generic Category/Name form.
        /// </summary>
        private static string BuildAIInstructionDescription(InstructionKey key)
        {
            if (key == null)
                return string.Empty;

            if (string.Equals(key.Category, "ContentType", StringComparison.OrdinalIgnoreCase))
                return $"Instructions for page type {key.Name}.";

            if (string.Equals(key.Category, "Field", StringComparison.OrdinalIgnoreCase))
                return $"Instructions for field/property {key.Name}.";

            if (string.Equals(key.Category, "Chat", StringComparison.OrdinalIgnoreCase))
                return $"Instructions for chat mode {key.Name}.";

            if (string.Equals(key.Category, "Translation", StringComparison.OrdinalIgnoreCase))
                return $"Instructions for translation context {key.Name}.";

            if (string.Equals(key.Category, "General", StringComparison.OrdinalIgnoreCase))
                return $"General AI instructions ({key.Name}).";

            return $"AI instructions for {key.Category}/{key.Name}.";
        }

        /// <summary>
        /// The hint depends on the category, matched ignoring case. The Translation and General
        /// hints do not include the key's name.
        /// </summary>
        private static string BuildAIInstructionWhenToFetch(InstructionKey key)
        {
            if (key == null)
                return string.Empty;

            if (string.Equals(key.Category, "ContentType", StringComparison.OrdinalIgnoreCase))
                return $"Fetch this before creating, updating, or rewriting content for page type {key.Name}.";

            if (string.Equals(key.Category, "Field", StringComparison.OrdinalIgnoreCase))
                return $"Fetch this when working with the {key.Name} field/property.";

            if (string.Equals(key.Category, "Chat", StringComparison.OrdinalIgnoreCase))
                return $"Fetch this when the conversation uses chat mode {key.Name}.";

            if (string.Equals(key.Category, "Translation", StringComparison.OrdinalIgnoreCase))
                return "Fetch this before translating content to ensure translation rules are followed.";

            if (string.Equals(key.Category, "General", StringComparison.OrdinalIgnoreCase))
                return "Fetch this at the start of a content task to apply global AI behavior instructions.";

            return "Fetch this before generating AI output in the matching context.";
        }
    }
}
