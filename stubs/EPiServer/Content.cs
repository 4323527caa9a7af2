// Stand-in for the CMS: content items (pages, blocks, images, folders) and their property data.
using System.ComponentModel.DataAnnotations;
using System.Globalization;
using System.Reflection;
using EPiServer.Data.Entity;
using EPiServer.Web;

namespace EPiServer.Core;

public interface IContent
{
    ContentReference ContentLink { get; set; }

    ContentReference ParentLink { get; set; }

    string Name { get; set; }

    int ContentTypeID { get; set; }

    Guid ContentGuid { get; set; }

    IEnumerable<PropertyData> Property { get; }
}

public interface ILocalizable
{
    CultureInfo Language { get; set; }

    CultureInfo MasterLanguage { get; set; }

    IEnumerable<CultureInfo> ExistingLanguages { get; set; }
}

public interface IVersionable
{
    DateTime? StartPublish { get; set; }

    DateTime? StopPublish { get; set; }
}

public interface ICategorizable
{
    CategoryList Category { get; set; }
}

/// <summary>
/// The common base of the content classes a site derives its models from. Instances handed out by
/// the repository are marked read-only; CreateWritableClone gives a copy to edit and save.
/// </summary>
public abstract class ContentData : IContent, ILocalizable, IVersionable, IReadOnly
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    public ContentReference ParentLink { get; set; } = ContentReference.EmptyReference;

    public string Name { get; set; } = "";

    public int ContentTypeID { get; set; }

    public Guid ContentGuid { get; set; }

    public CultureInfo Language { get; set; } = CultureInfo.InvariantCulture;

    public CultureInfo MasterLanguage { get; set; } = CultureInfo.InvariantCulture;

    public IEnumerable<CultureInfo> ExistingLanguages { get; set; } = [];

    public DateTime? StartPublish { get; set; }

    public DateTime? StopPublish { get; set; }

    public bool IsReadOnly { get; private set; }

    /// <summary>
    /// The properties of the site's model class (those declared below the CMS base classes).
    /// </summary>
    public virtual IEnumerable<PropertyData> Property => ModelProperties(GetType()).Select(p => new PropertyData(this, p));

    internal static IEnumerable<PropertyInfo> ModelProperties(Type modelType) =>
        modelType.GetProperties(BindingFlags.Public | BindingFlags.Instance)
            .Where(p => p.CanRead && p.CanWrite && p.GetIndexParameters().Length == 0 &&
                        p.DeclaringType?.Assembly != typeof(ContentData).Assembly);

    public ContentData CreateWritableClone()
    {
        var clone = (ContentData)MemberwiseClone();
        clone.IsReadOnly = false;
        return clone;
    }

    internal void MakeReadOnly() => IsReadOnly = true;
}

public class PageData : ContentData, ICategorizable, IRoutable
{
    public string PageName
    {
        get => Name;
        set => Name = value;
    }

    public CategoryList Category { get; set; } = new();

    public string RouteSegment { get; set; } = "";

    public override IEnumerable<PropertyData> Property =>
        base.Property.Prepend(new PropertyData(this, typeof(PageData).GetProperty(nameof(PageName))!));
}

public class BlockData : ContentData
{
}

public class ImageData : ContentData
{
    public Blob? BinaryData { get; set; }

    public string MimeType { get; set; } = "";
}

public class ContentFolder : ContentData
{
}

/// <summary>
/// The folder holding the assets that belong to one content item.
/// </summary>
public class ContentAssetFolder : ContentFolder
{
    public Guid ContentOwnerID { get; set; }
}

/// <summary>
/// The stored bytes of a media item.
/// </summary>
public class Blob
{
    private readonly byte[] _data;

    public Blob(byte[] data) => _data = data;

    public Stream OpenRead() => new MemoryStream(_data, false);
}

public class PropertyData
{
    private readonly object _owner;
    private readonly PropertyInfo _property;

    internal PropertyData(object owner, PropertyInfo property)
    {
        _owner = owner;
        _property = property;
    }

    public string Name => _property.Name;

    public object? Value => _property.GetValue(_owner);

    public Type PropertyValueType => _property.PropertyType;

    public string TranslateDisplayName() => _property.GetCustomAttribute<DisplayAttribute>()?.Name ?? Name;
}

public class CategoryList : List<int>
{
}

public class XhtmlString
{
    private readonly string _html;

    public XhtmlString(string html) => _html = html ?? "";

    public override string ToString() => _html;
}

public class ContentArea
{
    public IList<ContentAreaItem> Items { get; } = new List<ContentAreaItem>();
}

public class ContentAreaItem
{
    public ContentReference ContentLink { get; set; } = ContentReference.EmptyReference;

    /// <summary>
    /// The display option tag the item is rendered with.
    /// </summary>
    public string? Tag { get; set; }

    /// <summary>
    /// The roles that may see the item; null or empty means everyone.
    /// </summary>
    public IList<string>? AllowedRoles { get; set; }
}

public class LanguageSelector
{
    public LanguageSelector(string languageBranch) => LanguageBranch = languageBranch;

    public string LanguageBranch { get; }
}

public class AccessDeniedException : Exception
{
    public AccessDeniedException(string message) : base(message)
    {
    }
}

public class ContentNotFoundException : Exception
{
    public ContentNotFoundException(string message) : base(message)
    {
    }
}

public enum VersionStatus
{
    NotCreated,
    Rejected,
    CheckedOut,
    CheckedIn,
    Published,
    PreviouslyPublished,
    DelayedPublish,
    AwaitingApproval
}

public enum PropertyDataType
{
    String
}

public static class ContentExtensions
{
    /// <summary>
    /// The model class the content was created from.
    /// </summary>
    public static Type GetOriginalType(this object content) => content.GetType();
}
