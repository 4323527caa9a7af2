// Stand-in for the CMS: loads a site from a JSON file, the stand-in for the CMS database, and
// registers the CMS's services the way the CMS's own start-up does.
using System.Globalization;
using System.Reflection;
using System.Security.Principal;
using System.Text.Json;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Personalization.VisitorGroups;
using EPiServer.Security;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace EPiServer.ServiceLocation;

public static class CmsServiceCollectionExtensions
{
    /// <summary>
    /// Loads the site JSON, with content of the model classes in the given assembly, sets the
    /// site definition and the signed-in principal, and registers the CMS's services.
    /// </summary>
    public static IServiceCollection AddCms(this IServiceCollection services, string siteJsonPath, Assembly modelAssembly)
    {
        // Content, languages, categories, visitor groups and the site definition all come from
        // this one JSON file in this stub. The CMS keeps these in its database.
        using var json = JsonDocument.Parse(File.ReadAllText(siteJsonPath));
        var site = json.RootElement;

        var contentTypes = new ContentTypeRepository(modelAssembly.GetTypes());
        var store = new ContentStore(contentTypes);
        foreach (var content in Array(site, "content"))
        {
            AddContent(store, contentTypes, modelAssembly, content, 0);
        }

        var siteInfo = site.GetProperty("site");
        // The site definition is set once for the whole process here. The CMS picks the site
        // definition for each request from the host it was called on.
        SiteDefinition.Current = new SiteDefinition
        {
            Id = Guid.Parse(siteInfo.GetProperty("id").GetString()!),
            Name = siteInfo.GetProperty("name").GetString()!,
            SiteUrl = new Uri(siteInfo.GetProperty("siteUrl").GetString()!),
            Hosts = Array(siteInfo, "hosts").Select(h => new HostDefinition
            {
                Name = h.GetProperty("name").GetString()!,
                Language = h.TryGetProperty("language", out var language) ? CultureInfo.GetCultureInfo(language.GetString()!) : null,
                UseSecureConnection = h.TryGetProperty("https", out var https) && https.GetBoolean()
            }).ToList(),
            RootPage = Reference(siteInfo, "rootPage"),
            StartPage = Reference(siteInfo, "startPage"),
            GlobalAssetsRoot = Reference(siteInfo, "globalAssetsRoot"),
            SiteAssetsRoot = Reference(siteInfo, "siteAssetsRoot"),
            ContentAssetsRoot = Reference(siteInfo, "contentAssetsRoot")
        };

        var user = site.GetProperty("user");
        // The signed-in user is fixed at start from the JSON and is the same for every caller. The
        // CMS takes the current user from each request's HTTP context.
        PrincipalInfo.CurrentPrincipal = new GenericPrincipal(
            new GenericIdentity(user.GetProperty("name").GetString()!, "site"),
            Array(user, "roles").Select(r => r.GetString()!).ToArray());

        var root = new Category { ID = 1, Name = "Root", Description = "", GUID = Guid.Empty };
        root.Categories = Array(site, "categories").Select(c => ReadCategory(c, root)).ToList();

        var displayOptions = new DisplayOptions();
        displayOptions.AddRange(Array(site, "displayOptions").Select(d => d.Deserialize<DisplayOption>(Web)!));

        services.AddSingleton<IContentTypeRepository>(contentTypes);
        services.AddSingleton(store);
        services.AddSingleton<IContentRepository>(store);
        services.AddSingleton<IContentLoader>(store);
        services.AddSingleton<IContentVersionRepository>(store);
        services.AddSingleton<IContentSecurityRepository>(store);
        services.AddSingleton<IPageCriteriaQueryService>(store);
        services.AddSingleton<ILanguageBranchRepository>(new LanguageBranchRepository(
            Array(site, "languages").Select(l => new LanguageBranch(CultureInfo.GetCultureInfo(l.GetString()!))).ToList()));
        services.AddSingleton(new CategoryRepository(root));
        services.AddSingleton<IVisitorGroupRepository>(new VisitorGroupRepository(
            Array(site, "visitorGroups").Select(g => g.Deserialize<VisitorGroup>(Web)!).ToList()));
        services.AddSingleton<IOptions<DisplayOptions>>(Options.Create(displayOptions));
        services.AddSingleton<ISiteDefinitionRepository>(new SiteDefinitionRepository());
        services.AddSingleton(new UrlResolver(store));
        services.AddSingleton(new ContentAssetHelper(store));
        services.AddSingleton(new ContentTypeAvailabilityService(contentTypes));
        return services;
    }

    private static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);

    private static IEnumerable<JsonElement> Array(JsonElement element, string name) =>
        element.TryGetProperty(name, out var array) ? array.EnumerateArray() : [];

    private static ContentReference Reference(JsonElement element, string name) =>
        element.TryGetProperty(name, out var id) ? new ContentReference(id.GetInt32()) : ContentReference.EmptyReference;

    private static Category ReadCategory(JsonElement element, Category parent)
    {
        var category = new Category
        {
            ID = element.GetProperty("id").GetInt32(),
            Name = element.GetProperty("name").GetString()!,
            Description = element.TryGetProperty("description", out var description) ? description.GetString()! : "",
            GUID = Guid.Parse(element.GetProperty("guid").GetString()!),
            Parent = parent
        };
        category.Categories = Array(element, "children").Select(c => ReadCategory(c, category)).ToList();
        return category;
    }

    /// <summary>
    /// Adds one content item, its versions in file order and then its children.
    /// </summary>
    private static void AddContent(ContentStore store, ContentTypeRepository contentTypes, Assembly modelAssembly, JsonElement element, int parentId)
    {
        var typeName = element.GetProperty("type").GetString()!;
        var modelType = modelAssembly.GetTypes().Concat(typeof(ContentData).Assembly.GetTypes())
            .FirstOrDefault(t => t.Name == typeName && t.IsSubclassOf(typeof(ContentData)))
            ?? throw new InvalidDataException($"Unknown content type '{typeName}'.");
        var versions = Array(element, "versions").ToList();
        var item = new ContentItem
        {
            Id = element.GetProperty("id").GetInt32(),
            ParentId = parentId,
            Guid = element.TryGetProperty("guid", out var guid) ? Guid.Parse(guid.GetString()!) : Guid.NewGuid(),
            MasterLanguage = versions[0].GetProperty("language").GetString()!,
            Acl = element.TryGetProperty("acl", out var acl)
                ? acl.EnumerateObject().ToDictionary(e => e.Name, e => Enum.Parse<AccessLevel>(e.Value.GetString()!), StringComparer.OrdinalIgnoreCase)
                : null
        };
        store.Add(item);

        foreach (var version in versions)
        {
            var content = (ContentData)Activator.CreateInstance(modelType)!;
            var language = version.GetProperty("language").GetString()!;
            var workId = store.NextWorkId();
            content.ContentLink = new ContentReference(item.Id, workId);
            content.ParentLink = new ContentReference(parentId);
            content.ContentGuid = item.Guid;
            content.ContentTypeID = contentTypes.Load(modelType)!.ID;
            content.Language = CultureInfo.GetCultureInfo(language);
            content.MasterLanguage = CultureInfo.GetCultureInfo(item.MasterLanguage);
            content.Name = version.GetProperty("name").GetString()!;
            content.StartPublish = version.TryGetProperty("startPublish", out var start) ? start.GetDateTime() : null;
            content.StopPublish = version.TryGetProperty("stopPublish", out var stop) ? stop.GetDateTime() : null;
            if (content is PageData page)
            {
                page.RouteSegment = version.TryGetProperty("segment", out var segment) ? segment.GetString()! : "";
                page.Category.AddRange(Array(version, "categories").Select(c => c.GetInt32()));
            }

            if (version.TryGetProperty("properties", out var properties))
            {
                foreach (var property in properties.EnumerateObject())
                {
                    var target = modelType.GetProperty(property.Name) ?? throw new InvalidDataException($"'{typeName}' has no property '{property.Name}'.");
                    target.SetValue(content, ReadValue(property.Value, target.PropertyType));
                }
            }

            item.Versions.Add(new StoredVersion
            {
                WorkId = workId,
                Language = language,
                Status = version.TryGetProperty("status", out var status) ? Enum.Parse<VersionStatus>(status.GetString()!) : VersionStatus.Published,
                Saved = version.TryGetProperty("saved", out var saved) ? saved.GetDateTime() : DateTime.Now,
                Data = content
            });
        }

        foreach (var child in Array(element, "children"))
        {
            AddContent(store, contentTypes, modelAssembly, child, item.Id);
        }
    }

    private static object? ReadValue(JsonElement value, Type type)
    {
        if (type == typeof(XhtmlString))
        {
            return new XhtmlString(value.GetString()!);
        }

        if (type == typeof(ContentReference))
        {
            return new ContentReference(value.ToString());
        }

        if (type == typeof(Blob))
        {
            return new Blob(value.GetBytesFromBase64());
        }

        if (type == typeof(ContentArea))
        {
            var area = new ContentArea();
            foreach (var entry in value.EnumerateArray())
            {
                var isObject = entry.ValueKind == JsonValueKind.Object;
                area.Items.Add(new ContentAreaItem
                {
                    ContentLink = new ContentReference((isObject ? entry.GetProperty("id") : entry).ToString()),
                    Tag = isObject && entry.TryGetProperty("tag", out var tag) ? tag.GetString() : null,
                    AllowedRoles = isObject ? Array(entry, "roles").Select(r => r.GetString()!).ToList() : null
                });
            }

            return area;
        }

        return value.Deserialize(type, Web);
    }
}
