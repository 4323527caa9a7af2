/*
 * Exposes three assistant tools that act on CMS pages and blocks: one adds a language branch, one
 * publishes, unpublishes or schedules content, and one reports start and stop publish dates. Each
 * tool first swaps the literal 'this' for the content ID carried in the request context. It then
 * loads the content and its version through the shared helper, and throws when nothing is found.
 * Repository services are resolved once from the service locator and shared by all calls. The
 * write tools check the current user's access on the content before saving. Each successful write
 * returns text plus a refreshContext command naming the saved reference and language.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Text;
using Talrinix.Optimizely.AIAssistant.Attributes;
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using Talrinix.Optimizely.AIAssistant.Models;


namespace Talrinix.Optimizely.AIAssistant.Tools
{
    /// <summary>
    /// Holds one property assignment: a property name as text and a value kept untyped as object.
    /// </summary>
    internal class PropertyUpdate
    {
        [System.Text.Json.Serialization.JsonPropertyName("propertyName")] public string PropertyName { get; set; }
        [System.Text.Json.Serialization.JsonPropertyName("value")] public object Value { get; set; }
    }

    /// <summary>
    /// Groups the tools as static methods; the attributes on each method give the tool name, the
    /// write scope it needs and the description text for the tool and its parameters.
    /// </summary>
    [McpServerToolType]
    public static class BuiltinPublishChatTools
    {
        /// <summary>
        /// Each service is resolved from the service locator on first use, not when the class
        /// loads, and that single instance is then shared by every call; Lazy's default mode lets
        /// only one thread run the factory.
        /// </summary>
        private static readonly Lazy<IContentRepository> ContentRepository = new Lazy<IContentRepository>(() => ServiceLocator.Current.GetInstance<IContentRepository>());
        private static readonly Lazy<IContentVersionRepository> ContentVersionRepository = new Lazy<IContentVersionRepository>(() => ServiceLocator.Current.GetInstance<IContentVersionRepository>());
        private static readonly Lazy<IContentSecurityRepository> ContentSecurityRepository = new Lazy<IContentSecurityRepository>(() => ServiceLocator.Current.GetInstance<IContentSecurityRepository>());
        private static readonly Lazy<ILanguageBranchRepository> LanguageBranchRepository = new Lazy<ILanguageBranchRepository>(() => ServiceLocator.Current.GetInstance<ILanguageBranchRepository>());
        private static readonly Lazy<UrlResolver> UrlResolverInstance = new Lazy<UrlResolver>(() => ServiceLocator.Current.GetInstance<UrlResolver>());

        [McpServerTool(Name = "CreateLanguageVersion"),
        ToolScope(ToolScope.Write, "Create"),
        Description("Creates a new language version of a CMS page or block. Use this to create a language version before translating content. Always ask for permission before creating a language version!")]
        public static object CreateLanguageVersion(
            [Description("The Content ID, may be a page id or block id (string), use 'this' as a value if no id/contentid is available")] string contentid,
            [Description("Mandadory field, need the name of page or block when saved.")] string localizedName,
            [Description("The target language code (e.g., 'sv', 'en', 'de', 'fr')")] string targetLanguage,
            [Description("Optional: The source language code to copy from. If not provided, the master language will be used. Use language code.")] string sourceLanguage = null, RequestModel context = null)
        {
            // The match on 'this' ignores case, so 'This' also takes the request's content ID; a
            // null contentid stays null.
            if (contentid?.ToLower() == "this") contentid = context?.ContentId;
            
            // Validate target language
            if (string.IsNullOrEmpty(targetLanguage))
                throw new Exception("Target language must be specified");
            
            // Validate that target language is a valid culture
            CultureInfo targetCulture;
            try
            {
                // Parsing first turns a malformed code into a clear error before any repository
                // lookup is made.
                targetCulture = new CultureInfo(targetLanguage);
            }
            catch (CultureNotFoundException)
            {
                throw new Exception($"Invalid language code: '{targetLanguage}'");
            }
            
            // Verify that the target language is enabled
            var enabledBranches = LanguageBranchRepository.Value.ListEnabled();
            // Cultures must match exactly: with only 'sv-SE' enabled, a target of 'sv' fails here,
            // and the error lists every enabled culture, e.g. 'sv-SE', 'en'.
            if (!enabledBranches.Any(l => l.Culture.Equals(targetCulture)))
            {
                var availableLanguages = string.Join(", ", enabledBranches.Select(l => $"'{l.Culture.Name}'"));
                throw new Exception($"Language '{targetLanguage}' is not enabled in the system. Available languages: {availableLanguages}");
            }
            
            // Get source content (master or specified language)
            CultureInfo sourceCultureInfo = null;
            // The source language comes from the explicit argument first, then from the request's
            // current language; if both are empty, a null name is passed to the lookup.
            if (!string.IsNullOrEmpty(sourceLanguage))
            {
                try
                {
                    sourceCultureInfo = new CultureInfo(sourceLanguage);
                }
                catch (CultureNotFoundException)
                {
                    throw new Exception($"Invalid source language code: '{sourceLanguage}'");
                }
            }
            else if (!string.IsNullOrEmpty(context?.Lang))
            {
                sourceCultureInfo = new CultureInfo(context.Lang);
            }

            // Only the content is used from the helper's tuple; version and culture are discarded
            // because the branch is made from the unversioned reference below.
            var (sourceContent, _, _) = Helper.GetContentAndVersion(contentid, sourceCultureInfo?.Name, context);
            if (sourceContent == null)
            {
                var langInfo = sourceCultureInfo != null ? $" in language '{sourceCultureInfo.DisplayName}'" : "";
                throw new Exception($"Could not find source content with ID: {contentid}{langInfo}");
            }
            
            // Check if target language version already exists
            var existingLanguages = Helper.GetContentLanguages(sourceContent);
            // An existing target branch is reported as a normal tool answer rather than an error,
            // so the assistant can steer the editor to translation instead.
            if (existingLanguages.Any(l => l.Equals(targetCulture)))
            {
                return new { type = "tool", text = $"Language version '{targetCulture.DisplayName}' already exists for content '{sourceContent.Name}'. Use translation tools to update the existing content." };
            }
            
            // Rights are read for the reference built from the supplied ID string, and the user
            // needs the combined Create and Edit level on it.
            var contentRef = new ContentReference(contentid);
            var security = ContentSecurityRepository.Value.Get(contentRef);
            if (!security.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Create | AccessLevel.Edit))
            {
                return new { type = "tool", text = $"Access denied. You do not have permission to create language versions for content '{sourceContent.Name}'. Please contact your administrator." };
            }
            
            try
            {
                // Create language branch using LanguageBranchRepository
                var languageSelector = new LanguageSelector(targetCulture.Name);
                // ToReferenceWithoutVersion bases the new branch on the content item as a whole
                // instead of the particular version that was loaded.
                var newContent = ContentRepository.Value.CreateLanguageBranch<IContent>(sourceContent.ContentLink.ToReferenceWithoutVersion(), languageSelector);
                // Only the name is changed before saving; everything else stays as
                // CreateLanguageBranch returned it.
                newContent.Name = localizedName;
                // SkipValidation lets the branch save with just its name set even if required
                // fields are still empty; the returned reference is the one sent in refreshContext
                // so the editor view can switch to the new language.
                var contentLink = ContentRepository.Value.Save(newContent, EPiServer.DataAccess.SaveAction.ForceNewVersion | EPiServer.DataAccess.SaveAction.ForceCurrentVersion | EPiServer.DataAccess.SaveAction.SkipValidation, EPiServer.Security.AccessLevel.Edit);
                return new
                {
                    type = "tool",
                    text = $"Successfully created language version '{targetCulture.DisplayName}' for content '{sourceContent.Name}'. The new version is saved as a draft and ready for translation.",
                    commands = new[]
                    {
                        new { name = "refreshContext", payload = new { contentId = contentLink, language = targetCulture.Name } }
                    }
                };
            }
            catch (Exception ex)
            {
                // Any failure while creating or saving is rethrown with only the underlying
                // message kept in the new exception's text.
                throw new Exception($"Failed to create language version: {ex.Message}");
            }
        }

        [McpServerTool(Name = "PublishOrUnpublishContent"),
        ToolScope(ToolScope.Write, "Publish"),
        Description("Publishes or unpublishes a CMS page or block. Can schedule content for future publication. Can only process one content item at a time. Always ask for permission before publishing or unpublishing!")]
        public static object PublishOrUnpublishContent(
            [Description("CMS content identifier as a string. Accepted formats include a base content ID such as '295', or a specific content version such as '295_1314' where the part after '_' identifies the WorkID/version. When a versioned ID is supplied, publish or unpublish that exact version. Use 'this' only when no explicit content ID is available.")] string contentReference,
            [Description("Action to perform: 'publish' or 'unpublish'")] string action,
            [Description("Language code for culture")] string language = null,
            [Description("Optional: Schedule publish date/time in ISO 8601 format (e.g., '2024-12-31T10:00:00'). If provided, content will be scheduled for publication at this time.")] string scheduledPublishDate = null,
            RequestModel context = null)
        {
            // Same case-insensitive 'this' substitution as the other tools.
            if (contentReference?.ToLower() == "this") contentReference = context?.ContentId;
            
            // Convert URL to ContentReference if needed
            try
            {
                // A plain ID such as '295' parses as a relative URI that does not start with '/',
                // so it is left untouched; an absolute URL or a path like '/en/about/' is routed
                // to content. A null reference makes the Uri constructor throw, which the catch
                // below swallows.
                var uri = new Uri(contentReference, UriKind.RelativeOrAbsolute);
                if (uri.IsAbsoluteUri || contentReference.StartsWith("/"))
                {
                    var routedContent = UrlResolverInstance.Value.Route(new UrlBuilder(contentReference));
                    if (routedContent?.ContentLink != null && !ContentReference.IsNullOrEmpty(routedContent.ContentLink))
                    {
                        // The routed link is rewritten in the versioned form the lookup accepts,
                        // e.g. ID 295 with WorkID 1314 becomes '295_1314'.
                        contentReference = $"{routedContent.ContentLink.ID}_{routedContent.ContentLink.WorkID}";
                    }
                }
            }
            catch
            {
                // Not a valid URL, continue with original contentReference
            }
            
            // Action matching ignores case, so 'Publish' and 'UNPUBLISH' are accepted; anything
            // else, including empty or null, throws before content is loaded.
            if (string.IsNullOrEmpty(action) || 
                (!action.Equals("publish", StringComparison.OrdinalIgnoreCase) && 
                 !action.Equals("unpublish", StringComparison.OrdinalIgnoreCase)))
            {
                throw new Exception("Invalid action. Must be 'publish' or 'unpublish'");
            }
            var isPublish = action.Equals("publish", StringComparison.OrdinalIgnoreCase);
            
            // Parse scheduled publish date if provided
            DateTime? scheduledDate = null;
            if (!string.IsNullOrEmpty(scheduledPublishDate))
            {
                // A UTC marker or offset in the text is converted to local time, so
                // '2024-12-31T10:00:00Z' compares rightly with DateTime.Now below, while a value
                // without an offset is taken as local time.
                if (!DateTime.TryParse(scheduledPublishDate, CultureInfo.InvariantCulture, DateTimeStyles.None, out var parsedDate))
                {
                    throw new Exception($"Invalid scheduled publish date format. Expected ISO 8601 format (e.g., '2024-12-31T10:00:00'), got: '{scheduledPublishDate}'");
                }
                
                // The future check runs before any lookup and compares against local DateTime.Now,
                // so a past date fails even for an unpublish request.
                if (parsedDate <= DateTime.Now)
                {
                    throw new Exception($"Scheduled publish date must be in the future. Provided date: {parsedDate:yyyy-MM-dd HH:mm:ss}");
                }
                
                scheduledDate = parsedDate;
            }
            
            // The helper resolves content, version record and culture from the possibly versioned
            // reference and the language argument; only a null content is treated as not found.
            var (content, version, culture) = Helper.GetContentAndVersion(contentReference, language, context);
            if (content == null)
            {
                var langInfo = culture != null ? $" for language '{culture.DisplayName}'" : "";
                throw new Exception($"Could not find content with ID: {contentReference}{langInfo}. Maybe you don't have access or the content doesn't exist in this language");
            }
            
            // Check access rights
            var contentRef = new ContentReference(contentReference);
            // Security is read for a reference built from the same string used for the lookup, and
            // Publish rights are required for publish and unpublish alike.
            var security = ContentSecurityRepository.Value.Get(contentRef);
            if (!security.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Publish))
            {
                var langInfo = culture != null ? $" in language '{culture.DisplayName}'" : "";
                return new { type = "tool", text = $"Access denied. You do not have permission to publish/unpublish content '{content.Name}'{langInfo}. Please contact your administrator if you need publish rights." };
            }
            
            // Shared suffix for the result texts; it is empty when the helper returned no culture.
            var langName = culture != null ? $" in language '{culture.DisplayName}'" : "";
            
            // A version already in Published status is reported without saving, unless a date was
            // given, in which case the content is saved again with the new start time.
            if (isPublish)
            {
                // Check if already published (only if not scheduling)
                if (version != null && version.Status == VersionStatus.Published && !scheduledDate.HasValue)
                {
                    return new { type = "tool", text = $"Content '{content.Name}'{langName} is already published" };
                }
                
                // Get content for update (make it writable if read-only)
                var contentToUpdate = content;
                // Content returned by the repository can be read-only, and editing it needs a
                // writable clone; the dynamic call finds CreateWritableClone on the runtime type,
                // since IContent does not declare it.
                if (content is EPiServer.Data.Entity.IReadOnly readOnly && readOnly.IsReadOnly)
                {
                    // Create writable clone using dynamic invocation
                    contentToUpdate = ((dynamic)content).CreateWritableClone() as IContent;
                }
                
                // Set start publish date if scheduling
                if (scheduledDate.HasValue && contentToUpdate is IVersionable versionable)
                {
                    // StartPublish carries the parsed date, and SaveAction.Schedule stores the
                    // version to go live at that time instead of now. Content that is not
                    // IVersionable skips this block and is published at once, even when a date was
                    // given.
                    versionable.StartPublish = scheduledDate.Value;
                    contentRef = ContentRepository.Value.Save(contentToUpdate, EPiServer.DataAccess.SaveAction.Schedule, AccessLevel.Publish);
                    // The refresh language falls back from the resolved culture to the request's
                    // language, then to 'en'.
                    return new
                    {
                        type = "tool",
                        text = $"Successfully scheduled content '{content.Name}'{langName} for publication on {scheduledDate.Value:yyyy-MM-dd HH:mm:ss}",
                        commands = new[]
                        {
                            new { name = "refreshContext", payload = new { contentId = contentRef, language = culture?.Name ?? context?.Lang ?? "en" } }
                        }
                    };
                }
                else
                {
                    // An immediate publish saves the clone or the original content, requires
                    // Publish rights, and returns the saved reference for the refresh command.
                    contentRef = ContentRepository.Value.Save(contentToUpdate, EPiServer.DataAccess.SaveAction.Publish, AccessLevel.Publish);
                    return new
                    {
                        type = "tool",
                        text = $"Successfully published content '{content.Name}'{langName}",
                        commands = new[]
                        {
                            new { name = "refreshContext", payload = new { contentId = contentRef, language = culture?.Name ?? context?.Lang ?? "en" } }
                        }
                    };
                }
            }
            else
            {
                // Unpublish has no scheduled form here: a date is refused with an explanatory
                // answer rather than an exception.
                if (scheduledDate.HasValue)
                {
                    return new { type = "tool", text = "Cannot schedule unpublish with a date. Use 'publish' action with a scheduled date, or 'unpublish' without a date to unpublish immediately." };
                }
                
                // Unpublish immediately
                if (version == null || version.Status != VersionStatus.Published)
                {
                    // Only a version whose status is Published is unpublished; a missing version
                    // record also counts as not published, so nothing is saved.
                    return new { type = "tool", text = $"Content '{content.Name}'{langName} is not currently published" };
                }
                
                // Get content for update (make it writable if read-only)
                var contentToUpdate = content;
                // Same read-only handling as the publish path, since Save needs a writable object.
                if (content is EPiServer.Data.Entity.IReadOnly readOnly && readOnly.IsReadOnly)
                {
                    // Create writable clone using dynamic invocation
                    contentToUpdate = ((dynamic)content).CreateWritableClone() as IContent;
                }
                
                // SaveAction.Unpublish takes the content offline; the resulting reference is sent
                // back so the editor view can refresh.
                contentRef = ContentRepository.Value.Save(contentToUpdate, EPiServer.DataAccess.SaveAction.Unpublish, AccessLevel.Publish);
                return new
                {
                    type = "tool",
                    text = $"Successfully unpublished content '{content.Name}'{langName}",
                    commands = new[]
                    {
                        new { name = "refreshContext", payload = new { contentId = contentRef, language = culture?.Name ?? context?.Lang ?? "en" } }
                    }
                };
            }
        }
        
        [McpServerTool(Name = "CheckScheduledPublish"),
        ToolScope(ToolScope.Write, "Publish"),
        Description("Checks if content has a scheduled publish date and returns scheduling information. Use this to see when content is scheduled to be published.")]
        public static object CheckScheduledPublish(
            [Description("The Content ID, may be a page id or block id (string), use 'this' as a value if no id/contentid is available")] string contentid,
            [Description("Language code for culture")] string language = null,
            RequestModel context = null)
        {
            if (contentid?.ToLower() == "this") contentid = context?.ContentId;
            
            // Same lookup as the publish tool; afterwards only the content's own StartPublish and
            // StopPublish values are read, and nothing is saved.
            var (content, version, culture) = Helper.GetContentAndVersion(contentid, language, context);
            if (content == null)
            {
                var langInfo = culture != null ? $" for language '{culture.DisplayName}'" : "";
                throw new Exception($"Could not find content with ID: {contentid}{langInfo}. Maybe you don't have access or the content doesn't exist in this language");
            }
            
            var langName = culture != null ? $" in language '{culture.DisplayName}'" : "";
            
            // Check if content implements IVersionable (supports scheduling)
            if (content is IVersionable versionable)
            {
                // Both dates are nullable, and null means no date is set; the status falls back to
                // 'Unknown' when the helper returned no version record.
                var startPublish = versionable.StartPublish;
                var stopPublish = versionable.StopPublish;
                var status = version?.Status.ToString() ?? "Unknown";
                
                var result = new StringBuilder();
                result.AppendLine($"Content: '{content.Name}'{langName}");
                result.AppendLine($"Status: {status}");
                
                if (startPublish.HasValue)
                {
                    // Dates are compared with local DateTime.Now; e.g. a start 6 hours 30 minutes
                    // ahead prints 'in 6.5 hours', with one decimal place.
                    if (startPublish.Value > DateTime.Now)
                    {
                        result.AppendLine($"Scheduled to publish: {startPublish.Value:yyyy-MM-dd HH:mm:ss} (in {(startPublish.Value - DateTime.Now).TotalHours:F1} hours)");
                    }
                    else
                    {
                        result.AppendLine($"Start publish date: {startPublish.Value:yyyy-MM-dd HH:mm:ss} (already passed)");
                    }
                }
                else
                {
                    result.AppendLine($"No scheduled publish date set");
                }
                
                // Stop dates follow the same future or passed split as start dates, but without an
                // hours count.
                if (stopPublish.HasValue)
                {
                    if (stopPublish.Value > DateTime.Now)
                    {
                        result.AppendLine($"Scheduled to stop publishing: {stopPublish.Value:yyyy-MM-dd HH:mm:ss}");
                    }
                    else
                    {
                        result.AppendLine($"Stop publish date: {stopPublish.Value:yyyy-MM-dd HH:mm:ss} (already passed)");
                    }
                }
                else
                {
                    result.AppendLine($"No stop publish date set");
                }
                
                // Besides the readable text, the result carries separate fields:
                // hasScheduledPublish is true only for a start date still in the future, and both
                // dates use the 'yyyy-MM-dd HH:mm:ss' format or stay null.
                return new
                {
                    type = "tool",
                    text = result.ToString().TrimEnd(),
                    hasScheduledPublish = startPublish.HasValue && startPublish.Value > DateTime.Now,
                    startPublish = startPublish?.ToString("yyyy-MM-dd HH:mm:ss"),
                    stopPublish = stopPublish?.ToString("yyyy-MM-dd HH:mm:ss"),
                    status = status
                };
            }
            else
            {
                // Content without IVersionable has no publish dates to report, so only its status
                // is returned.
                return new { type = "tool", text = $"Content '{content.Name}'{langName} does not support scheduling (Status: {version?.Status.ToString() ?? "Unknown"})" };
            }
        }

    }
}
