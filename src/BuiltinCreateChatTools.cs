/*
 * Exposes chat tools that let an assistant find out where content can be created and then create
 * it as an unpublished draft. The discovery tools (GetAvailablePageTypes, GetAvailableBlockTypes,
 * GetAssetFolderInfo, GetContentTypeSchema) and the creation tools (CreatePage, CreateBlock) all
 * resolve their target through ResolveParentContent and check the current principal's access on
 * it. They also filter types through the same private page and block listings, so a type offered
 * during discovery is the same type creation accepts. Creation then checks the language against
 * the enabled branches, builds a default instance, applies JSON property values through registered
 * converters and saves a checked-out version. Every tool returns an anonymous object with type,
 * success, code and text, and turns exceptions into a failed result instead of throwing. Services
 * are resolved lazily from the service locator into static fields that all calls share.
 */
using EPiServer;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAnnotations;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using EPiServer.Web.Routing;
using Talrinix.Optimizely.AIAssistant.Attributes;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Stores;
using EPiServer.Web;
using Talrinix.Optimizely.AIAssistant.Configuration.Models;
using System.ComponentModel;
using System.Globalization;
using System.Reflection;
using System.Text.Json;
using Microsoft.AspNetCore.Http;
using System.Security.Principal;
using Talrinix.Optimizely.AIAssistant.Converters;

namespace Talrinix.Optimizely.AIAssistant.Tools;

/// <summary>
/// Chat-specific tools for creating content in the Optimizely CMS.
/// These tools are designed to be used conversationally, allowing users to ask about
/// available content types and create pages/blocks through chat commands.
/// </summary>
[McpServerToolType]
public static class BuiltinCreateChatTools
{
    /// <summary>
    /// Reads the name of the signed-in identity from the current HTTP context. It returns an empty
    /// string, never null, when there is no accessor result, no context, no user or no identity,
    /// and also when resolving the accessor or reading the context throws.
    /// </summary>
    private static string GetCurrentUsername()
    {
        try
        {
            var httpContext = HttpContextAccessorInstance.Value?.HttpContext;
            return httpContext?.User?.Identity?.Name ?? "";
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// Resolves the parent, accepting 'this' for the content in the request context, and requires
    /// Read access on it before delegating to the private overload that lists page types. Read
    /// access is enough to pass this method. The private overload, however, returns an empty list
    /// unless the principal also has Create and Edit on the parent, so a read-only user gets
    /// success with a count of 0 rather than an error.
    /// </summary>
    [McpServerTool(Name = "GetAvailablePageTypes")]
    [Description("Returns a list of CMS page types that the current user can create under the specified parent page. Use query to filter types by name. Returns typeId, type GUID, technical name, display name, description, and group for each available type.")]
    [ToolScope(ToolScope.AIChat, "Create")]
    public static object GetAvailablePageTypes(
        [Description("The parent page ID (string) where the new page will be created, use 'this' as a value if no id is available")]
        string parentContentId,
        [Description("Optional filter to search by type name, display name or description")]
        string? query = null,
        RequestModel? context = null)
    {
        try
        {
            // Only the content is used here and the version and culture parts of the tuple are
            // discarded. A null result covers an empty ID, a 'this' that the context cannot
            // resolve, and any failure during lookup.
            var (parentContent, _, _) = ResolveParentContent(parentContentId, context);

            if (parentContent == null)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidParent",
                    text = "The specified parent page could not be found. Please provide a valid parent page ID."
                };
            }

            // The check runs against the resolved content's access list for the current principal,
            // not against the user name taken from the HTTP context.
            var parentSecurity = ContentSecurityRepository.Value.Get(parentContent.ContentLink);
            var hasAccess = parentSecurity.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Read);

            if (!hasAccess)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "NotFoundOrAccessDenied",
                    text = "Access denied to the parent page. Please contact your administrator if you need read access."
                };
            }

            // Overload resolution picks the private (IContent, string?) method here. The query
            // filter is applied inside it, so the count in the text below already reflects the
            // filter.
            var availableTypes = GetAvailablePageTypes(parentContent, query);

            return new
            {
                type = "tool",
                success = true,
                text = $"Found {availableTypes.Count} available page types under '{parentContent.Name}'.",
                data = new
                {
                    parentId = parentContent.ContentLink.ID.ToString(),
                    parentName = parentContent.Name,
                    availableTypes = availableTypes
                }
            };
        }
        catch (Exception ex)
        {
            // Any exception, including one thrown by the security or type services, is reported
            // with the InvalidParent code and the exception message, so the code alone does not
            // show which step failed.
            return new
            {
                type = "tool",
                success = false,
                code = "InvalidParent",
                text = "Error: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Checks the location word, resolves the given ID, checks Read access on it and lists block
    /// types through the private overload. Both location values resolve the ID the same way and
    /// only change the not-found text. For 'contentAssets' the ID is the owning page or block, and
    /// its asset folder is not looked up by this method.
    /// </summary>
    [McpServerTool(Name = "GetAvailableBlockTypes")]
    [Description("Returns a list of CMS block types that can be created in a location. For 'folder' location, pass the asset folder ID (use global library ID for shared blocks). For 'contentAssets' location, pass the page/block ID where you want 'for this page' blocks (asset folder will auto-create). Call GetAssetFolderInfo() first to understand location options.")]
    [ToolScope(ToolScope.AIChat, "Create")]
    public static object GetAvailableBlockTypes(
        [Description("For 'folder': asset folder ID or global library ID. For 'contentAssets': the page/block ID (asset folder will auto-create)")]
        string parentContentId,
        [Description("'folder' for global/shared blocks, 'contentAssets' for page/block-specific blocks (auto-creates asset folder)")]
        string location = "folder",
        [Description("Optional filter to search by type name, display name or description")]
        string? query = null,
        RequestModel? context = null)
    {
        try
        {
            // The comparison is exact and case-sensitive, so 'Folder' or 'contentassets' are
            // rejected with InvalidInput before any lookup.
            if (location != "folder" && location != "contentAssets")
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidInput",
                    text = $"Invalid location '{location}'. Must be 'folder' or 'contentAssets'."
                };
            }

            IContent? parentContent;

            if (location == "contentAssets")
            {
                // Parent is a page/block - for contentAssets, we need the parent content itself
                var (ownerContent, _, _) = ResolveParentContent(parentContentId, context);
                if (ownerContent == null)
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InvalidParent",
                        text = "The specified owner content could not be found."
                    };
                }

                // For contentAssets, use the parent content itself (not its assets folder)
                parentContent = ownerContent;
            }
            else // location == "folder"
            {
                // For folder, parentContentId should be an asset folder ID
                var (folderContent, _, _) = ResolveParentContent(parentContentId, context);
                if (folderContent == null)
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InvalidParent",
                        text = "The specified folder could not be found."
                    };
                }

                parentContent = folderContent;
            }

            // Check access
            var parentSecurity = ContentSecurityRepository.Value.Get(parentContent.ContentLink);
            // Read access lets the call through, but the private overload skips every block type
            // unless Create and Edit are also granted, so the list can be empty even on success.
            var hasAccess = parentSecurity.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Read);

            if (!hasAccess)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "NotFoundOrAccessDenied",
                    text = "Access denied. Please contact your administrator."
                };
            }

            // The result echoes the location word unchanged, so the caller can pass the same pair
            // to CreateBlock.
            var availableTypes = GetAvailableBlockTypes(parentContent, query);

            return new
            {
                type = "tool",
                success = true,
                text = $"Found {availableTypes.Count} available block types.",
                data = new
                {
                    parentId = parentContent.ContentLink.ID.ToString(),
                    location = location,
                    availableTypes = availableTypes
                }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                type = "tool",
                success = false,
                code = "InvalidParent",
                text = "Error: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Builds the list of storage options for new blocks. The global asset library is always the
    /// first entry and is marked as the default. A second, local entry is added only when contentId
    /// is not blank and resolves to content. Failures while building the local entry are swallowed,
    /// so the call still succeeds with the global entry alone; other failures reach the outer catch
    /// with the Error code.
    /// </summary>
    [McpServerTool(Name = "GetAssetFolderInfo")]
    [Description("Returns information about where blocks can be created: either in a local asset folder 'for this page/block' or in the global asset library. Call this before creating blocks to understand the available storage options and whether an asset folder will need to be created.")]
    [ToolScope(ToolScope.AIChat, "Create")]
    public static object GetAssetFolderInfo(
        [Description("The page or block ID (use 'this' for current context) to check asset folder options for, or null for global library only")]
        string? contentId = null,
        RequestModel? context = null)
    {
        try
        {
            // Dictionaries are used instead of anonymous types so the two options can carry
            // different keys: only the local option has ownerContentId, folderExists and
            // folderPath.
            var locations = new List<Dictionary<string, object?>>();

            // Option 1: Global asset library (always available)
            var globalFolder = new Dictionary<string, object?>
            {
                ["locationId"] = SiteDefinition.Current.GlobalAssetsRoot.ID.ToString(),
                ["locationName"] = "Global Asset Library",
                ["locationType"] = "folder",
                ["description"] = "Blocks stored in the global library are available across all pages and are managed centrally. Use location='folder' with this ID.",
                ["autoCreatesFolder"] = false,
                ["parentageScope"] = "global",
                ["isDefault"] = true
            };
            locations.Add(globalFolder);

            // Option 2: Page/block's local asset folder (if content is provided)
            if (!string.IsNullOrWhiteSpace(contentId))
            {
                try
                {
                    // 'this' resolves through the request context as it does in the other tools. A
                    // null result silently drops the local option.
                    var (content, _, _) = ResolveParentContent(contentId, context);
                    if (content != null)
                    {
                        // Check if asset folder exists
                        var assetFolderId = ContentReference.EmptyReference;
                        // GetAssetFolder only looks up an existing folder. Any exception leaves
                        // assetFolderId as the empty reference, so the option is reported as not
                        // yet created.
                        try
                        {
                            var folder = ContentAssetHelperInstance.Value.GetAssetFolder(content.ContentLink);
                            if (folder != null)
                            {
                                assetFolderId = folder.ContentLink;
                            }
                        }
                        catch { /* Folder doesn't exist yet, will be created when needed */ }

                        // The folder counts as existing only when a folder came back with a
                        // non-zero ID. The empty reference has ID 0, so a missing folder or a
                        // failed lookup gives false.
                        var folderExists = assetFolderId != null && assetFolderId.ID != 0;

                        // locationId is the owner's ID, not the asset folder's, because
                        // CreateBlock with location 'contentAssets' expects the owner ID and finds
                        // or creates the folder itself. folderPath holds the folder ID when the
                        // folder exists, for example '57', and a placeholder text otherwise.
                        var contentFolder = new Dictionary<string, object?>
                        {
                            ["locationId"] = content.ContentLink.ID.ToString(),
                            ["locationName"] = $"Assets for '{content.Name}' (local)",
                            ["locationType"] = "contentAssets",
                            ["ownerContentId"] = content.ContentLink.ID.ToString(),
                            ["ownerContentName"] = content.Name,
                            ["description"] = "Blocks stored here are associated with this page/block only. An asset folder will be automatically created if it doesn't exist.",
                            ["folderExists"] = folderExists,
                            ["folderPath"] = folderExists ? assetFolderId!.ID.ToString() : "[will be auto-created]",
                            ["autoCreatesFolder"] = true,
                            ["parentageScope"] = "local",
                            ["isDefault"] = false
                        };
                        locations.Add(contentFolder);
                    }
                }
                catch { /* Content not found or access denied, skip this option */ }
            }

            // The recommendations are fixed strings returned on every successful call, whatever
            // options were found.
            return new
            {
                type = "tool",
                success = true,
                text = "Block storage location options.",
                data = new
                {
                    storageOptions = locations,
                    recommendations = new object[]
                    {
                        "For blocks used on multiple pages: Use location='folder' with Global Asset Library ID",
                        "For blocks used on one page only (\"for this page\"): Use location='contentAssets' with the page ID - asset folder will be created automatically",
                        "When calling CreateBlock(), use the same location and parentContentId that you selected here"
                    }
                }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                type = "tool",
                success = false,
                code = "Error",
                text = "Error retrieving asset folder info: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Describes the editable properties of a content type so the assistant knows what to fill in
    /// for CreatePage or CreateBlock. It checks, in order, that the type loads, that the parent
    /// resolves, that the principal can read the parent, and that the type appears in the listing
    /// the create tools use. Only after all four checks pass are the property definitions read. The
    /// page or block listing is chosen from the type's own base, not from any argument.
    /// </summary>
    [McpServerTool(Name = "GetContentTypeSchema")]
    [Description("Returns the property schema for a specific content type, including property names, types, constraints, and default values. This allows AI to understand what properties can be set when creating content.")]
    [ToolScope(ToolScope.AIChat, "Create")]
    public static object GetContentTypeSchema(
        [Description("The content type ID to fetch schema for")]
        int contentTypeId,
        [Description("The parent location ID (string) where content will be created, needed for availability checks")]
        string parentContentId,
        [Description("The placement location: 'folder' for asset folder, 'contentAssets' for page/block's local assets (ignored for pages)")]
        string location = "folder",
        [Description("Language code (e.g., 'sv', 'en'). If not specified, the master language is used")]
        string? language = null,
        RequestModel? context = null)
    {
        try
        {
            var contentType = ContentTypeRepository.Value.Load(contentTypeId);
            if (contentType == null)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "NotFoundOrAccessDenied",
                    text = "Content type not found."
                };
            }

            var (parentContent, _, _) = ResolveParentContent(parentContentId, context);
            if (parentContent == null)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidParent",
                    text = "Parent location not found."
                };
            }

            var parentSecurity = ContentSecurityRepository.Value.Get(parentContent.ContentLink);
            var hasAccess = parentSecurity.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Read);

            if (!hasAccess)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "NotFoundOrAccessDenied",
                    text = "Access denied to parent location."
                };
            }

            // Verify the content type is available for this parent
            var availableTypes = IsBlockType(contentType)
                ? GetAvailableBlockTypes(parentContent, null)
                : GetAvailablePageTypes(parentContent, null);
            // The listing holds anonymous objects, so the ID is read through dynamic and both
            // sides are compared as strings. For example, a listed contentTypeId of 42 matches the
            // argument 42 as '42' == '42'. When the principal lacks Create and Edit on the parent
            // the listing is empty, so every type fails here.
            var isAvailable = availableTypes.Any(t => ((dynamic)t).contentTypeId.ToString() == contentTypeId.ToString());

            if (!isAvailable)
            {
                // The rejection lists what is allowed, for example 'Available types: Article (ID:
                // 42), News (ID: 43)', so the assistant can choose again without another call. An
                // empty listing gives a fixed sentence instead.
                var availableTypeNames = string.Join(", ", availableTypes.Select(t => $"{((dynamic)t).displayName} (ID: {((dynamic)t).contentTypeId})"));
                var typesHint = string.IsNullOrWhiteSpace(availableTypeNames)
                    ? "No content types are available for creation at this location."
                    : $"Available types: {availableTypeNames}";

                return new
                {
                    type = "tool",
                    success = false,
                    code = "ContentTypeNotAllowed",
                    text = $"Content type '{contentType.DisplayName}' (ID: {contentTypeId}) is not available for creation at the selected location. {typesHint}"
                };
            }

            var properties = new List<object>();

            var culture = language != null ? new CultureInfo(language) : null;

            // Each definition passes two gates before it is described: it must not be a system
            // property, and the model class must have a public instance property of the same name.
            // Properties without a CLR counterpart are left out of the schema entirely.
            foreach (var propertyDef in contentType.PropertyDefinitions)
            {
                if (IsSystemProperty(propertyDef.Name))
                {
                    continue;
                }

                // When ModelType is null every property is skipped and the schema returns an empty
                // list. The name lookup is case-sensitive because no IgnoreCase flag is passed.
                var clrProperty = contentType.ModelType?.GetProperty(propertyDef.Name, BindingFlags.Public | BindingFlags.Instance);
                if (clrProperty == null)
                {
                    continue;
                }

                // Properties marked AIIgnore are still listed, but they are flagged as both
                // readOnly and aiIgnored so the assistant can leave them out.
                var aiIgnore = clrProperty.GetCustomAttribute<AIIgnore>();
                var isAiIgnored = aiIgnore != null;

                // The Display attribute's Name and Description replace the raw property name. When
                // the attribute is missing, the description is an empty string.
                var displayAttribute = clrProperty.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>();
                var displayName = displayAttribute?.Name ?? propertyDef.Name;
                var displayDescription = displayAttribute?.Description ?? "";

                var aiAssistantAttr = clrProperty.GetCustomAttribute<AIAssistantAttribute>();

                List<string>? allowedTypes = null;
                // Only the simple class names of the allowed types are reported, so a restriction
                // to a class named TeaserBlock appears as 'TeaserBlock'. An attribute with a null
                // or empty list adds no allowedTypes key.
                var allowedTypesAttr = clrProperty.GetCustomAttribute<AllowedTypesAttribute>();
                if (allowedTypesAttr != null)
                {
                    var allowedTypeArray = allowedTypesAttr.AllowedTypes;
                    if (allowedTypeArray != null && allowedTypeArray.Any())
                    {
                        allowedTypes = allowedTypeArray.Select(t => t.Name).ToList();
                    }
                }

                // Both checks are needed because Contains is case-sensitive: 'XhtmlString'
                // contains 'Xhtml' but not 'Html'. A null Type gives false rather than an
                // exception.
                var isHtmlProperty = propertyDef.Type?.Name.Contains("Xhtml") == true ||
                                       propertyDef.Type?.Name.Contains("Html") == true;

                var propInfo = new Dictionary<string, object?>
                {
                    ["name"] = propertyDef.Name,
                    ["displayName"] = displayName,
                    ["description"] = displayDescription,
                    ["type"] = propertyDef.Type?.Name ?? "Unknown",
                    ["required"] = propertyDef.Required,
                    ["readOnly"] = isAiIgnored,
                    ["languageSpecific"] = propertyDef.LanguageSpecific,
                    ["isHtml"] = isHtmlProperty,
                    ["aiIgnored"] = isAiIgnored
                };

                if (allowedTypes != null && allowedTypes.Any())
                {
                    propInfo["allowedTypes"] = allowedTypes;
                }

                if (aiAssistantAttr != null && !string.IsNullOrEmpty(aiAssistantAttr.AssistantInstructions))
                {
                    propInfo["assistantInstructions"] = aiAssistantAttr.AssistantInstructions;
                }

                // Try to infer the CLR type name via the property's Type metadata, if available.
                try
                {
                    // clrTypeName is the CMS property type name, not the type of the model's CLR
                    // property. A missing Type defaults to 'String', which GetClrTypeDescription
                    // maps to 'text'.
                    var typeName = propertyDef.Type?.Name ?? "String";
                    propInfo["clrTypeName"] = typeName;
                    propInfo["clrType"] = GetClrTypeDescription(typeName);
                }
                catch
                {
                    // ignore
                }

                properties.Add(propInfo);
            }

            // A successful result has no text field. baseType uses the same PageData/BlockData
            // mapping as the listings.
            return new
            {
                type = "tool",
                success = true,
                data = new
                {
                    contentTypeId = contentType.ID,
                    displayName = contentType.DisplayName,
                    description = contentType.Description ?? "",
                    baseType = GetBaseTypeName(contentType),
                    properties = properties
                }
            };
        }
        catch (Exception ex)
        {
            return new
            {
                type = "tool",
                success = false,
                code = "InvalidInput",
                text = "Error loading schema: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Creates a page in stages, each of which returns its own code on failure: input checks, the
    /// enabled-language check, parent resolution, Create and Edit access on the parent, type load,
    /// availability among the parent's page types, the default instance, property values, then the
    /// save. Nothing is stored before the final Save, so a failure at any earlier stage leaves no
    /// content behind. The page is saved as a checked-out new version and is not published here.
    /// </summary>
    [McpServerTool(Name = "CreatePage")]
    [Description("Creates a page of an existing CMS page type under the specified parent and saves it as an unpublished draft. Use GetAvailablePageTypes and GetContentTypeSchema to discover valid types and properties. Only create content when the user has requested or approved it. This tool does not publish content.")]
    [ToolScope(ToolScope.AIChat, "Create")]
    public static object CreatePage(
        [Description("The parent page ID where the new page will be created, use 'this' to create under the current page")]
        string parentContentId,
        [Description("The content type ID of the page to create (e.g., 42)")]
        int contentTypeId,
        [Description("The name/title of the new page")]
        string name,
        [Description("Language code (e.g., 'sv', 'en')")]
        string language,
        [Description("Optional JSON with property values: [{\"propertyName\":\"Heading\",\"value\":\"My Heading\"},{\"propertyName\":\"MainBody\",\"value\":\"Content\"}]")]
        string? propertiesJson = null,
        RequestModel? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidInput",
                    text = "Page name is required."
                };
            }

            if (string.IsNullOrWhiteSpace(language))
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidInput",
                    text = "Language code is required."
                };
            }

            // Name and language are checked for blank input first, so a missing language gets
            // InvalidInput. A code that is not blank but unknown or disabled gets InvalidLanguage
            // through ValidateLanguage.
            var culture = ValidateLanguage(language);
            if (culture == null)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidLanguage",
                    text = $"Language '{language}' is not enabled in the system."
                };
            }

            var (parentContent, _, _) = ResolveParentContent(parentContentId, context);
            if (parentContent == null)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidParent",
                    text = "Parent page not found."
                };
            }

            var parentSecurity = ContentSecurityRepository.Value.Get(parentContent.ContentLink);
            // Creating requires both Create and Edit on the parent, which is stricter than the
            // Read check in the discovery tools. The draft is also saved with Edit access below.
            var hasAccess = parentSecurity.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Create | AccessLevel.Edit);

            if (!hasAccess)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "AccessDenied",
                    text = "Access denied. You do not have permission to create and edit content at the selected location. Please contact your administrator."
                };
            }

            var contentType = ContentTypeRepository.Value.Load(contentTypeId);
            if (contentType == null)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "NotFoundOrAccessDenied",
                    text = "Content type not found."
                };
            }

            // Availability is checked again against the same listing the assistant saw. A type ID
            // taken from elsewhere, or one that belongs under another parent, is rejected with
            // ContentTypeNotAllowed even if the type exists.
            var availableTypes = GetAvailablePageTypes(parentContent, null);
            var isAllowed = availableTypes.Any(t => ((dynamic)t).contentTypeId.ToString() == contentTypeId.ToString());

            if (!isAllowed)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "ContentTypeNotAllowed",
                    text = "Content type is not available for creation at this location."
                };
            }

            IContent newPage;
            try
            {
                // GetDefault builds an unsaved instance under the parent, in the requested
                // culture, with the type's default values. A failure to build it is reported as
                // ValidationFailed.
                newPage = ContentRepository.Value.GetDefault<IContent>(
                    parentContent.ContentLink,
                    contentTypeId,
                    culture);
            }
            catch (Exception ex)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "ValidationFailed",
                    text = "Could not create instance of content type: " + ex.Message
                };
            }

            // The name is set before the JSON values are applied. 'Name' counts as a system
            // property, so the JSON can never overwrite it.
            newPage.Name = name;

            var updatedProperties = new List<string>();
            if (!string.IsNullOrWhiteSpace(propertiesJson))
            {
                // Conversion stops at the first bad entry. Values already applied remain only on
                // this in-memory instance, which is dropped because the method returns before
                // saving.
                var propertyResult = ConvertPropertiesJsonToValues(newPage, propertiesJson, culture);
                if (propertyResult.Error)
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InvalidProperty",
                        text = propertyResult.Message
                    };
                }

                updatedProperties = propertyResult.UpdatedProperties;
            }

            try
            {
                // CheckOut together with ForceNewVersion stores a new checked-out draft version,
                // and AccessLevel.Edit makes the repository check Edit rights for the save. The
                // returned reference is what the refreshContext command carries.
                var savedLink = ContentRepository.Value.Save(newPage, EPiServer.DataAccess.SaveAction.CheckOut | EPiServer.DataAccess.SaveAction.ForceNewVersion, AccessLevel.Edit);

                // contentReference joins the ID and the work ID with an underscore, so ID 120 and
                // work ID 345 give '120_345'. The status 'CheckedOut' and published false match
                // the save action used.
                return new
                {
                    type = "tool",
                    success = true,
                    text = $"Page '{name}' created and saved as a draft.",
                    data = new
                    {
                        contentId = newPage.ContentLink.ID.ToString(),
                        contentReference = newPage.ContentLink.ID.ToString() + "_" + newPage.ContentLink.WorkID.ToString(),
                        parentContentId = parentContent.ContentLink.ID.ToString(),
                        contentTypeId = contentTypeId,
                        kind = "page",
                        name = newPage.Name,
                        language = culture.Name,
                        status = "CheckedOut",
                        published = false,
                        updatedProperties = updatedProperties
                    },

                    commands = new[]
                    {
                        new
                        {
                            // The refreshContext command carries the saved reference and the culture
                            // name, for example 'sv', so the caller can reload the newly saved draft.
                            name = "refreshContext",
                            payload = new
                            {
                                contentId = savedLink,
                                language = culture.Name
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
                    success = false,
                    code = "SaveFailed",
                    text = "Failed to save page: " + ex.Message
                };
            }
        }
        catch (Exception ex)
        {
            // This outer catch covers failures outside the save stage, such as an access or type
            // lookup that throws, and reports them with the SaveFailed code as well.
            return new
            {
                type = "tool",
                success = false,
                code = "SaveFailed",
                text = "Error: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Follows the same stages as CreatePage but first decides where the block is stored. For
    /// 'folder', the resolved content itself is the storage parent. For 'contentAssets', the
    /// resolved content is the owner, and its asset folder is found or created. Access and
    /// availability are always checked against the resolved content, while the instance is created
    /// under storageFolder.
    /// </summary>
    [McpServerTool(Name = "CreateBlock")]
    [Description("Creates a standalone CMS block in an asset folder or a page/block's local assets and saves it as a draft. For shared blocks: use location='folder' with global library ID. For 'for this page' blocks: use location='contentAssets' with the page/block ID (asset folder auto-creates). Use GetAssetFolderInfo() and GetAvailableBlockTypes() first to determine the right location and see available block types.")]
    [ToolScope(ToolScope.AIChat, "Create")]
    public static object CreateBlock(
        [Description("For 'folder': asset folder ID or global library ID. For 'contentAssets': page/block ID (asset folder auto-creates)")]
        string parentContentId,
        [Description("The content type ID of the block to create")]
        int contentTypeId,
        [Description("The name of the new block")]
        string name,
        [Description("Language code (e.g., 'sv', 'en')")]
        string language,
        [Description("'folder' for global/shared blocks, 'contentAssets' for page/block-specific blocks (auto-creates asset folder)")]
        string location = "folder",
        [Description("Optional JSON with property values")]
        string? propertiesJson = null,
        RequestModel? context = null)
    {
        try
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidInput",
                    text = "Block name is required."
                };
            }

            if (string.IsNullOrWhiteSpace(language))
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidInput",
                    text = "Language code is required."
                };
            }

            if (location != "folder" && location != "contentAssets")
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidInput",
                    text = $"Invalid location '{location}'. Must be 'folder' or 'contentAssets'."
                };
            }

            var culture = ValidateLanguage(language);
            if (culture == null)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "InvalidLanguage",
                    text = $"Language '{language}' is not enabled in the system."
                };
            }

            // storageFolder is the parent passed to GetDefault, and parentContent is the content
            // checked for access and availability. The two are the same for 'folder' and differ
            // for 'contentAssets'.
            ContentReference storageFolder = ContentReference.EmptyReference;
            IContent? parentContent = null;

            if (location == "contentAssets")
            {
                var (ownerContent, _, _) = ResolveParentContent(parentContentId, context);
                if (ownerContent == null)
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InvalidParent",
                        text = "Owner content not found."
                    };
                }

                parentContent = ownerContent;

                try
                {
                    // An exception, or a null folder, leaves storageFolder as the empty reference,
                    // and the steps below continue with it.
                    var assetFolder = ContentAssetHelperInstance.Value.GetOrCreateAssetFolder(ownerContent.ContentLink);
                    storageFolder = assetFolder?.ContentLink ?? ContentReference.EmptyReference;
                }
                catch { /* ignore */ }
            }
            else
            {
                var (folderContent, _, _) = ResolveParentContent(parentContentId, context);
                if (folderContent == null)
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InvalidParent",
                        text = "Folder not found."
                    };
                }

                parentContent = folderContent;
                storageFolder = folderContent.ContentLink;
            }

            var parentSecurity = ContentSecurityRepository.Value.Get(parentContent.ContentLink);
            // For 'contentAssets' the access check is made on the owning content, not on its asset
            // folder.
            var hasAccess = parentSecurity.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Create | AccessLevel.Edit);

            if (!hasAccess)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "AccessDenied",
                    text = "Access denied. You do not have permission to create and edit content at the selected location."
                };
            }

            var contentType = ContentTypeRepository.Value.Load(contentTypeId);
            if (contentType == null)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "NotFoundOrAccessDenied",
                    text = "Content type not found."
                };
            }

            // The block listing does not depend on location, so the same block types are accepted
            // for both locations at a given content item.
            var availableTypes = GetAvailableBlockTypes(parentContent, null);
            var isAllowed = availableTypes.Any(t => ((dynamic)t).contentTypeId.ToString() == contentTypeId.ToString());

            if (!isAllowed)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "ContentTypeNotAllowed",
                    text = "Content type is not available for creation at this location."
                };
            }

            IContent newBlock;
            try
            {
                newBlock = ContentRepository.Value.GetDefault<IContent>(
                    storageFolder,
                    contentTypeId,
                    culture);
            }
            catch (Exception ex)
            {
                return new
                {
                    type = "tool",
                    success = false,
                    code = "ValidationFailed",
                    text = "Could not create instance: " + ex.Message
                };
            }

            newBlock.Name = name;

            var updatedProperties = new List<string>();
            if (!string.IsNullOrWhiteSpace(propertiesJson))
            {
                var propertyResult = ConvertPropertiesJsonToValues(newBlock, propertiesJson, culture);
                if (propertyResult.Error)
                {
                    return new
                    {
                        type = "tool",
                        success = false,
                        code = "InvalidProperty",
                        text = propertyResult.Message
                    };
                }

                updatedProperties = propertyResult.UpdatedProperties;
            }

            try
            {
                // Uses the same save mode as CreatePage: a checked-out new version, with Edit
                // rights checked.
                var savedLink = ContentRepository.Value.Save(newBlock, EPiServer.DataAccess.SaveAction.CheckOut | EPiServer.DataAccess.SaveAction.ForceNewVersion, AccessLevel.Edit);

                // assetFolderId is the storage parent's ID, which for 'folder' is the folder
                // itself, and it is null only when storageFolder stayed empty. addedToContentArea
                // is always false because the block is created on its own.
                return new
                {
                    type = "tool",
                    success = true,
                    text = $"Block '{name}' created and saved as a draft.",
                    data = new
                    {
                        contentId = newBlock.ContentLink.ID.ToString(),
                        contentReference = newBlock.ContentLink.ID.ToString() + "_" + newBlock.ContentLink.WorkID.ToString(),
                        location = location,
                        assetFolderId = !ContentReference.IsNullOrEmpty(storageFolder) ? storageFolder.ID.ToString() : null,
                        contentTypeId = contentTypeId,
                        kind = "block",
                        name = newBlock.Name,
                        language = culture.Name,
                        status = "CheckedOut",
                        published = false,
                        addedToContentArea = false,
                        updatedProperties = updatedProperties
                    },
                    commands = new[]
                    {
                        new
                        {
                            name = "refreshContext",
                            payload = new
                            {
                                contentId = savedLink,
                                language = culture.Name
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
                    success = false,
                    code = "SaveFailed",
                    text = "Failed to save block: " + ex.Message
                };
            }
        }
        catch (Exception ex)
        {
            return new
            {
                type = "tool",
                success = false,
                code = "SaveFailed",
                text = "Error: " + ex.Message
            };
        }
    }

    /// <summary>
    /// Turns a tool's content ID argument into content, version and culture. The word 'this', in
    /// any letter case, is replaced by the content ID from the request context. An empty result,
    /// including 'this' with no context, returns three nulls. The lookup itself is passed to
    /// Helper.GetContentAndVersion with the context language. Any exception it throws also becomes
    /// three nulls, so callers only need a null check.
    /// </summary>
    private static (IContent?, ContentVersion?, CultureInfo?) ResolveParentContent(string? contentId, RequestModel? context)
    {
        // If contentId is "this", resolve to the context's current content ID
        if (contentId?.ToLower() == "this")
        {
            contentId = context?.ContentId;
        }

        // If contentId is still null or empty, return null (will be caught by caller as InvalidParent)
        if (string.IsNullOrEmpty(contentId))
        {
            return (null, null, null);
        }

        try
        {
            return Helper.GetContentAndVersion(
                contentId,
                context?.Lang,
                context);
        }
        catch
        {
            return (null, null, null);
        }
    }

    /// <summary>
    /// Lists the page types the CMS allows under the parent for the current principal, using
    /// ContentTypeAvailabilityService so that the types' own availability rules apply and invisible
    /// types are excluded. It returns an empty list when the principal lacks Create and Edit on the
    /// parent. Types that are not pages, and types whose technical name starts with 'Sys' in any
    /// letter case, are dropped before the optional query filter runs.
    /// </summary>
    private static List<object> GetAvailablePageTypes(IContent parentContent, string? query)
    {
        var types = new List<object>();

        // The public tools already return InvalidParent before they could call this with null.
        if (parentContent == null)
        {
            return types;
        }

        var principal = PrincipalInfo.CurrentPrincipal;

        var parentSecurity = ContentSecurityRepository.Value.Get(parentContent.ContentLink);
        if (!parentSecurity.HasAccess(principal, AccessLevel.Create | AccessLevel.Edit))
        {
            return types;
        }

        var availableTypes = ContentTypeAvailability.Value.ListAvailable(
            parentContent,
            includeInvisible: false,
            principal: principal);

        // skipped records a reason for each dropped type. It is not part of the returned list.
        var skipped = new List<string>();

        foreach (var contentType in availableTypes)
        {
            if (!IsPageType(contentType))
            {
                skipped.Add($"'{contentType.DisplayName}' skipped: not a page type");
                continue;
            }

            // Skip system types (names starting with 'Sys')
            if (contentType.Name.StartsWith("Sys", StringComparison.OrdinalIgnoreCase))
            {
                skipped.Add($"'{contentType.DisplayName}' skipped: system type (starts with 'Sys')");
                continue;
            }

            // The query is a case-insensitive substring test on the technical name, display name
            // or description. For example, 'art' keeps a type named 'ArticlePage' and also one
            // whose description contains 'article'. A blank query keeps every type.
            if (!string.IsNullOrWhiteSpace(query))
            {
                var lowerQuery = query.ToLowerInvariant();
                var matchesName = contentType.Name.ToLowerInvariant().Contains(lowerQuery);
                var matchesDisplayName = contentType.DisplayName?.ToLowerInvariant().Contains(lowerQuery) ?? false;
                var matchesDescription = contentType.Description?.ToLowerInvariant().Contains(lowerQuery) ?? false;

                if (!matchesName && !matchesDisplayName && !matchesDescription)
                {
                    skipped.Add($"'{contentType.DisplayName}' skipped: doesn't match query '{query}'");
                    continue;
                }
            }

            // Each entry is an anonymous object whose contentTypeId and displayName members
            // callers read through dynamic, so those member names must not change.
            types.Add(new
            {
                contentTypeId = contentType.ID,
                typeGuid = contentType.GUID,
                technicalName = contentType.Name,
                displayName = contentType.DisplayName,
                description = contentType.Description ?? "",
                baseType = GetBaseTypeName(contentType),
                kind = "page"
            });
        }

        return types;
    }

    /// <summary>
    /// Unlike the page listing, this takes every content type in the repository that maps to
    /// BlockData and does not call the availability service. Its only gate is Create and Edit on
    /// the given content. That check runs once per block type and gives the same result each time,
    /// so without those rights the list is empty.
    /// </summary>
    private static List<object> GetAvailableBlockTypes(IContent parentContent, string? query)
    {
        var types = new List<object>();

        var contentTypes = ContentTypeRepository.Value.List();

        foreach (var contentType in contentTypes)
        {
            if (!IsBlockType(contentType))
            {
                continue;
            }

            var parentSecurity = ContentSecurityRepository.Value.Get(parentContent.ContentLink);
            if (!parentSecurity.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Create | AccessLevel.Edit))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                var lowerQuery = query.ToLowerInvariant();
                // Name is null-guarded here, so a type without a technical name can only match
                // through its display name or description.
                var matchesName = contentType.Name?.ToLowerInvariant().Contains(lowerQuery) ?? false;
                var matchesDisplayName = contentType.DisplayName?.ToLowerInvariant().Contains(lowerQuery) ?? false;
                var matchesDescription = contentType.Description?.ToLowerInvariant().Contains(lowerQuery) ?? false;

                if (!matchesName && !matchesDisplayName && !matchesDescription)
                {
                    continue;
                }
            }

            // Entries have the same shape as the page listing, except that kind is 'block'.
            types.Add(new
            {
                contentTypeId = contentType.ID,
                typeGuid = contentType.GUID,
                technicalName = contentType.Name,
                displayName = contentType.DisplayName,
                description = contentType.Description ?? "",
                baseType = GetBaseTypeName(contentType),
                kind = "block"
            });
        }

        return types;
    }

    /// <summary>
    /// Each service is resolved from the service locator on first use, and that same instance is
    /// then reused by every call. Lazy's default thread-safe mode creates it only once even when
    /// first calls run concurrently.
    /// </summary>
    private static readonly Lazy<ContentTypeAvailabilityService> ContentTypeAvailability = new(() => ServiceLocator.Current.GetInstance<ContentTypeAvailabilityService>());
    private static readonly Lazy<IContentRepository> ContentRepository = new(() => ServiceLocator.Current.GetInstance<IContentRepository>());
    private static readonly Lazy<IContentTypeRepository> ContentTypeRepository = new(() => ServiceLocator.Current.GetInstance<IContentTypeRepository>());
    private static readonly Lazy<IContentVersionRepository> ContentVersionRepository = new(() => ServiceLocator.Current.GetInstance<IContentVersionRepository>());
    private static readonly Lazy<IContentSecurityRepository> ContentSecurityRepository = new(() => ServiceLocator.Current.GetInstance<IContentSecurityRepository>());
    private static readonly Lazy<ILanguageBranchRepository> LanguageBranchRepository = new(() => ServiceLocator.Current.GetInstance<ILanguageBranchRepository>());
    private static readonly Lazy<UrlResolver> UrlResolverInstance = new(() => ServiceLocator.Current.GetInstance<UrlResolver>());
    private static readonly Lazy<IPropertyConverterRegistry> ConverterRegistry = new(() => ServiceLocator.Current.GetInstance<IPropertyConverterRegistry>());
    private static readonly Lazy<ContentAssetHelper> ContentAssetHelperInstance = new(() => ServiceLocator.Current.GetInstance<ContentAssetHelper>());
    private static readonly Lazy<IAssistantInstructionsResolver> InstructionsResolverInstance = new(() => ServiceLocator.Current.GetInstance<IAssistantInstructionsResolver>());
    private static readonly Lazy<AssistantStore> AssistantStoreInstance = new(() => ServiceLocator.Current.GetInstance<AssistantStore>());
    private static readonly Lazy<InstructionStore> InstructionStoreInstance = new(() => ServiceLocator.Current.GetInstance<InstructionStore>());
    private static readonly Lazy<Microsoft.AspNetCore.Http.IHttpContextAccessor> HttpContextAccessorInstance = new(() => ServiceLocator.Current.GetInstance<Microsoft.AspNetCore.Http.IHttpContextAccessor>());
    private static readonly JsonSerializerOptions _serializerOptions = new() { PropertyNamingPolicy = JsonNamingPolicy.CamelCase, WriteIndented = true, PropertyNameCaseInsensitive = true };

    /// <summary>
    /// Maps a type's base to a coarse label by substring. Any base whose text contains 'Page'
    /// becomes 'PageData', any base containing 'Block' becomes 'BlockData', and any other base is
    /// returned as its own text. The Page test runs first, so a text containing both words maps to
    /// PageData. A base that throws when read gives 'Unknown'.
    /// </summary>
    private static string GetBaseTypeName(ContentType contentType)
    {
        try
        {
            var baseTypeString = contentType.Base.ToString();
            if (baseTypeString.Contains("Page", StringComparison.OrdinalIgnoreCase)) return "PageData";
            if (baseTypeString.Contains("Block", StringComparison.OrdinalIgnoreCase)) return "BlockData";
            return baseTypeString;
        }
        catch
        {
            return "Unknown";
        }
    }

    /// <summary>
    /// A type counts as a page only when its base maps to 'PageData'. A null type or a null base
    /// gives false without calling the mapper.
    /// </summary>
    private static bool IsPageType(ContentType? contentType)
    {
        if (contentType == null || contentType.Base == null)
            return false;

        try
        {
            var baseTypeName = GetBaseTypeName(contentType);
            return baseTypeName.Equals("PageData", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// This is the 'BlockData' counterpart of IsPageType. It decides both which listing
    /// GetContentTypeSchema uses and which types the block listing keeps.
    /// </summary>
    private static bool IsBlockType(ContentType? contentType)
    {
        if (contentType == null || contentType.Base == null)
            return false;

        try
        {
            var baseTypeName = GetBaseTypeName(contentType);
            return baseTypeName.Equals("BlockData", StringComparison.OrdinalIgnoreCase);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Lists the types whose base text equals the given base's text, so it matches one exact base
    /// rather than a substring label. It applies the same Create and Edit check on the parent and
    /// the same query filter as the other listings. kind is 'page' for PageData and 'block' for
    /// every other base.
    /// </summary>
    private static List<object> GetAvailableContentTypes(IContent parentContent, ContentTypeBase contentTypeBase, string? query)
    {
        var types = new List<object>();
        var contentTypes = ContentTypeRepository.Value.List();

        foreach (var contentType in contentTypes)
        {
            // A base that throws when read or converted to text skips that type instead of failing
            // the whole listing.
            try
            {
                // Compare against string to avoid ContentTypeBase enum mapping issues
                if (contentType.Base.ToString() != contentTypeBase.ToString()) continue;
            }
            catch { continue; }

            var parentSecurity = ContentSecurityRepository.Value.Get(parentContent.ContentLink);
            if (!parentSecurity.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Create | AccessLevel.Edit))
            {
                continue;
            }

            if (!string.IsNullOrWhiteSpace(query))
            {
                var lowerQuery = query.ToLowerInvariant();
                var matchesName = contentType.Name.ToLowerInvariant().Contains(lowerQuery);
                var matchesDisplayName = contentType.DisplayName.ToLowerInvariant().Contains(lowerQuery);
                var matchesDescription = contentType.Description?.ToLowerInvariant().Contains(lowerQuery) ?? false;

                if (!matchesName && !matchesDisplayName && !matchesDescription)
                {
                    continue;
                }
            }

            var baseTypeName = GetBaseTypeName(contentType);
            var group = baseTypeName.Equals("PageData", StringComparison.OrdinalIgnoreCase) ? "page" : "block";

            types.Add(new
            {
                contentTypeId = contentType.ID,
                typeGuid = contentType.GUID,
                technicalName = contentType.Name,
                displayName = contentType.DisplayName,
                description = contentType.Description ?? "",
                baseType = baseTypeName,
                kind = group
            });
        }

        return types;
    }

    /// <summary>
    /// Accepts a code only if it names a culture and that culture is among the enabled language
    /// branches. The comparison is by culture, so 'en-GB' is rejected when only 'en' is enabled.
    /// Blank input, a name CultureInfo rejects, or a failing branch lookup all give null, and the
    /// create tools report a null as InvalidLanguage.
    /// </summary>
    private static CultureInfo? ValidateLanguage(string? languageCode)
    {
        if (string.IsNullOrWhiteSpace(languageCode))
        {
            return null;
        }

        try
        {
            var culture = new CultureInfo(languageCode);
            var enabledLanguages = LanguageBranchRepository.Value.ListEnabled();

            if (enabledLanguages.Any(l => l.Culture.Equals(culture)))
            {
                return culture;
            }

            return null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Applies a JSON array of updates to the in-memory content and reports which property names
    /// were set. It stops at the first system property, unknown property, missing converter or
    /// conversion error and returns Error true with a message naming that property. The list then
    /// holds only the names applied before the failure. An empty or null array counts as success
    /// with nothing updated.
    /// </summary>
    private static (bool Error, string Message, List<string> UpdatedProperties) ConvertPropertiesJsonToValues(
        IContent content,
        string propertiesJson,
        CultureInfo culture)
    {
        var updatedProperties = new List<string>();

        try
        {
            // Uses the serializer's default options, so how JSON member names bind depends on
            // PropertyUpdate itself. Input that is not a valid array reaches the outer catch as
            // 'Invalid properties JSON'.
            var updates = JsonSerializer.Deserialize<List<PropertyUpdate>>(propertiesJson);
            if (updates == null || !updates.Any())
                return (false, "", updatedProperties);

            foreach (var update in updates)
            {
                // Block direct setting of system properties
                if (IsSystemProperty(update.PropertyName))
                {
                    // System properties, including Name, are refused outright rather than skipped,
                    // so a single such entry fails the whole request.
                    return (true, $"Cannot set system property '{update.PropertyName}'.", updatedProperties);
                }

                // Both the CMS property and the model's CLR property are required, because the
                // value is written through the CLR setter.
                var (propertyData, clrProperty) = GetPropertyByName(content, update.PropertyName);

                if (propertyData == null || clrProperty == null)
                {
                    return (true, $"Property '{update.PropertyName}' not found.", updatedProperties);
                }

                try
                {
                    // The registry picks a converter for the CLR property. The update value is
                    // serialized back to a JsonElement, so every converter receives JSON input.
                    var converter = ConverterRegistry.Value.Resolve(clrProperty);
                    if (converter != null)
                    {
                        try
                        {
                            var jsonElement = System.Text.Json.JsonSerializer.SerializeToElement(update.Value);
                            var convertedValue = converter.Convert(jsonElement, clrProperty);
                            clrProperty.SetValue(content, convertedValue);
                            updatedProperties.Add(update.PropertyName);
                        }
                        catch (Exception convEx)
                        {
                            return (true, $"Could not convert value for property '{update.PropertyName}': {convEx.Message}", updatedProperties);
                        }
                    }
                    else
                    {
                        // Backward-compatible simple conversions
                        if (update.Value is string strValue && clrProperty.PropertyType == typeof(string))
                        {
                            clrProperty.SetValue(content, strValue);
                            updatedProperties.Add(update.PropertyName);
                        }
                        else if (update.Value == null)
                        {
                            clrProperty.SetValue(content, null);
                            updatedProperties.Add(update.PropertyName);
                        }
                        else
                        {
                            return (true, $"No converter available for property '{update.PropertyName}' of type {clrProperty.PropertyType.Name}.", updatedProperties);
                        }
                    }
                }
                catch (Exception propEx)
                {
                    // Exceptions from resolving a converter or from the setter are reported with
                    // the name of the property that caused them.
                    return (true, $"Error setting property '{update.PropertyName}': {propEx.Message}", updatedProperties);
                }
            }

            return (false, "", updatedProperties);
        }
        catch (Exception ex)
        {
            return (true, "Invalid properties JSON: " + ex.Message, updatedProperties);
        }
    }

    /// <summary>
    /// A case-insensitive membership test against a fixed list of CMS-managed names, so 'name' and
    /// 'NAME' both count as system. It hides these names from the schema and refuses them in
    /// property JSON, which keeps the two tools consistent.
    /// </summary>
    private static bool IsSystemProperty(string propertyName)
    {
        string[] systemProperties = new[]
        {
            "ContentLink", "ContentGuid", "ParentLink", "ContentTypeID",
            "ACL", "Status", "CreatedBy", "CreatedDate", "ChangedBy", "ChangedDate",
            "PublishedDate", "SortOrder", "AvailableLanguages", "ExistingLanguages", "MasterLanguageBranch", "Name"
        };

        return systemProperties.Contains(propertyName, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Finds a property first by CMS name, ignoring case, and pairs it with the CLR property of the
    /// given name. If no CMS property matches, it walks the CMS properties and compares the given
    /// text with the Display attribute's Name or ShortName on each one's CLR property. For example,
    /// 'Main body' finds MainBody when that property declares a Display Name of 'Main body'. A
    /// blank name returns two nulls.
    /// </summary>
    private static (PropertyData? Property, PropertyInfo? CLRProperty) GetPropertyByName(IContent content, string propertyName)
    {
        if (string.IsNullOrWhiteSpace(propertyName))
            return (null, null);

        // First try exact CMS property name match
        var property = content.Property
            .FirstOrDefault(p => string.Equals(p.Name, propertyName, StringComparison.OrdinalIgnoreCase));

        // GetProperty without IgnoreCase is case-sensitive, so the CLR half can be null even when
        // the CMS name matched. The caller then reports the property as not found.
        var clrProperty = content.GetType()
            .GetProperty(propertyName, BindingFlags.Public | BindingFlags.Instance);

        if (property != null)
            return (property, clrProperty);

        // Fallback: match against display name or any Display attribute names on CLR properties
        foreach (var p in content.Property)
        {
            // In the fallback, the CLR property is looked up by the CMS property's own name, so a
            // match on a display name always returns a pair that belongs together.
            clrProperty = content.GetType()
                .GetProperty(p.Name, BindingFlags.Public | BindingFlags.Instance);

            if (clrProperty == null)
                continue;

            var displayAttr = clrProperty.GetCustomAttribute<System.ComponentModel.DataAnnotations.DisplayAttribute>();
            if (displayAttr != null)
            {
                if (!string.IsNullOrEmpty(displayAttr.Name) && string.Equals(displayAttr.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    return (p, clrProperty);

                if (!string.IsNullOrEmpty(displayAttr.ShortName) && string.Equals(displayAttr.ShortName, propertyName, StringComparison.OrdinalIgnoreCase))
                    return (p, clrProperty);
            }
        }

        return (null, null);
    }

    /// <summary>
    /// Maps a type name to a simple label for the assistant. It takes a string as it is, or reads
    /// the name from an object's Name or ToString. 'String' and 'Boolean' are exact matches that
    /// ignore case. The remaining tests are case-sensitive substring checks run in order, so
    /// 'Int32' gives 'integer', 'FloatNumber' gives 'number' and 'ContentReferenceList' gives
    /// 'contentReference'. Names that match nothing, such as 'XhtmlString', come back unchanged.
    /// </summary>
    private static string GetClrTypeDescription(object clrType)
    {
        if (clrType == null)
            return "unknown";

        var typeName = clrType switch
        {
            string s => s,
            _ => (string)(((dynamic)clrType).Name?.ToString() ?? ((dynamic)clrType).ToString())
        };

        if (typeName.Equals("String", StringComparison.OrdinalIgnoreCase)) return "text";
        if (typeName.Equals("Boolean", StringComparison.OrdinalIgnoreCase)) return "boolean";
        // This substring test runs before the later ones, so any name containing 'Int' is labelled
        // integer first.
        if (typeName.Contains("Int")) return "integer";
        if (typeName.Contains("Decimal") || typeName.Contains("Double") || typeName.Contains("Float")) return "number";
        if (typeName.Contains("DateTime")) return "datetime";
        if (typeName.Contains("ContentReference")) return "contentReference";
        if (typeName.Contains("ContentArea")) return "contentArea";

        return typeName;
    }
}
