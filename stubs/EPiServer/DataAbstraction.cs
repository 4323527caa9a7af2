// Stand-in for the CMS: versions, languages, categories and content types, and their repositories.
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using EPiServer.Core;
using EPiServer.DataAnnotations;
using EPiServer.Security;

namespace EPiServer.DataAbstraction;

public class ContentVersion
{
    public ContentReference ContentLink { get; init; } = ContentReference.EmptyReference;

    public string LanguageBranch { get; init; } = "";

    public VersionStatus Status { get; init; }

    public DateTime Saved { get; init; }

    public string Name { get; init; } = "";

    public bool IsMasterLanguageBranch { get; init; }
}

public interface IContentVersionRepository
{
    /// <summary>
    /// All versions of the content, newest first.
    /// </summary>
    IEnumerable<ContentVersion> List(ContentReference contentLink);

    IEnumerable<ContentVersion> List(ContentReference contentLink, string languageBranch);
}

public interface IContentSecurityRepository
{
    /// <summary>
    /// The access list of the content, its own or else inherited from the nearest ancestor with one.
    /// </summary>
    IContentSecurityDescriptor Get(ContentReference contentLink);
}

public class LanguageBranch
{
    public LanguageBranch(CultureInfo culture, bool enabled = true)
    {
        Culture = culture;
        Enabled = enabled;
    }

    public string Name => Culture.Name;

    public bool Enabled { get; }

    public CultureInfo Culture { get; }
}

public interface ILanguageBranchRepository
{
    IList<LanguageBranch> ListEnabled();
}

internal class LanguageBranchRepository : ILanguageBranchRepository
{
    private readonly IList<LanguageBranch> _languages;

    public LanguageBranchRepository(IList<LanguageBranch> languages) => _languages = languages;

    public IList<LanguageBranch> ListEnabled() => _languages.Where(l => l.Enabled).ToList();
}

public class Category
{
    public int ID { get; init; }

    public string Name { get; init; } = "";

    public string Description { get; init; } = "";

    public Guid GUID { get; init; }

    public Category? Parent { get; init; }

    public List<Category>? Categories { get; set; }
}

public class CategoryRepository
{
    private readonly Category _root;

    public CategoryRepository(Category root) => _root = root;

    public Category GetRoot() => _root;

    public Category? Get(int id) => Find(_root, id);

    private static Category? Find(Category category, int id) =>
        category.ID == id ? category : category.Categories?.Select(c => Find(c, id)).FirstOrDefault(c => c != null);
}

/// <summary>
/// What a content type derives from: Page, Block, Image or Folder.
/// </summary>
public class ContentTypeBase
{
    public static readonly ContentTypeBase Page = new("Page");
    public static readonly ContentTypeBase Block = new("Block");
    public static readonly ContentTypeBase Image = new("Image");
    public static readonly ContentTypeBase Folder = new("Folder");

    private readonly string _name;

    private ContentTypeBase(string name) => _name = name;

    /// <summary>
    /// Anything that is not a page, block or image counts as Folder in this stub, including other
    /// media. The CMS also has bases such as Media and Video.
    /// </summary>
    internal static ContentTypeBase Of(Type modelType) =>
        typeof(PageData).IsAssignableFrom(modelType) ? Page
        : typeof(BlockData).IsAssignableFrom(modelType) ? Block
        : typeof(ImageData).IsAssignableFrom(modelType) ? Image
        : Folder;

    public override string ToString() => _name;
}

public class PropertyDefinitionType
{
    internal PropertyDefinitionType(Type type) => Name = (Nullable.GetUnderlyingType(type) ?? type).Name;

    public string Name { get; }
}

public class PropertyDefinition
{
    internal PropertyDefinition(PropertyInfo property)
    {
        Name = property.Name;
        Type = new PropertyDefinitionType(property.PropertyType);
        LanguageSpecific = property.GetCustomAttribute<CultureSpecificAttribute>() != null;
        Required = property.GetCustomAttribute<RequiredAttribute>() != null;
    }

    public string Name { get; }

    public PropertyDefinitionType? Type { get; }

    public bool LanguageSpecific { get; }

    public bool Required { get; }
}

/// <summary>
/// A content type, built from one of the site's model classes.
/// </summary>
public class ContentType
{
    internal ContentType(int id, Type modelType)
    {
        var attribute = modelType.GetCustomAttribute<ContentTypeAttribute>();
        ID = id;
        ModelType = modelType;
        Name = modelType.Name;
        DisplayName = attribute?.DisplayName ?? modelType.Name;
        Description = attribute?.Description;
        GUID = Guid.TryParse(attribute?.GUID, out var guid) ? guid : new Guid(MD5.HashData(Encoding.UTF8.GetBytes(modelType.FullName!)));
        IsAvailable = attribute?.AvailableInEditMode ?? true;
        Base = ContentTypeBase.Of(modelType);
        PropertyDefinitions = ContentData.ModelProperties(modelType).Select(p => new PropertyDefinition(p)).ToList();
    }

    public int ID { get; }

    public Guid GUID { get; }

    public string Name { get; }

    public string? DisplayName { get; }

    public string? Description { get; }

    public ContentTypeBase Base { get; }

    public Type? ModelType { get; }

    public IList<PropertyDefinition> PropertyDefinitions { get; }

    internal bool IsAvailable { get; }
}

public interface IContentTypeRepository
{
    ContentType? Load(int id);

    IEnumerable<ContentType> List();
}

internal class ContentTypeRepository : IContentTypeRepository
{
    /// <summary>
    /// Content type IDs are handed out here from 1 by position: ContentFolder gets 1,
    /// ContentAssetFolder gets 2 and the first site model in name order gets 3. This differs from
    /// the CMS, where content types and their IDs come from its database.
    /// </summary>
    private readonly List<ContentType> _types;

    /// <summary>
    /// The CMS's own folder types come first, then the site's models in name order.
    /// </summary>
    public ContentTypeRepository(IEnumerable<Type> modelTypes) =>
        _types = new[] { typeof(ContentFolder), typeof(ContentAssetFolder) }
            .Concat(modelTypes.Where(t => t.IsSubclassOf(typeof(ContentData)) && !t.IsAbstract && t.Assembly != typeof(ContentData).Assembly)
                .OrderBy(t => t.FullName, StringComparer.Ordinal))
            .Select((t, i) => new ContentType(i + 1, t))
            .ToList();

    public ContentType? Load(int id) => _types.FirstOrDefault(t => t.ID == id);

    public IEnumerable<ContentType> List() => _types;

    internal ContentType? Load(Type modelType) => _types.FirstOrDefault(t => t.ModelType == modelType);
}

public class ContentTypeAvailabilityService
{
    private readonly ContentTypeRepository _contentTypes;

    internal ContentTypeAvailabilityService(ContentTypeRepository contentTypes) => _contentTypes = contentTypes;

    /// <summary>
    /// The types that may be created below the content: the parent type's AvailableContentTypes
    /// rules apply, pages only go below pages, and types hidden from edit mode need includeInvisible.
    /// </summary>
    public IEnumerable<ContentType> ListAvailable(IContent content, bool includeInvisible, IPrincipal principal)
    {
        // The principal argument is ignored in this stub. The CMS also filters the list by the
        // user's access rights on each content type.
        var rules = content.GetType().GetCustomAttribute<AvailableContentTypesAttribute>();
        return _contentTypes.List().Where(t =>
            t.ModelType != null &&
            (includeInvisible || t.IsAvailable) &&
            (content is PageData || t.Base != ContentTypeBase.Page) &&
            (rules == null || rules.Include.Length == 0 || rules.Include.Any(i => i.IsAssignableFrom(t.ModelType))) &&
            (rules == null || !rules.Exclude.Any(e => e.IsAssignableFrom(t.ModelType))));
    }
}
