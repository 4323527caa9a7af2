// Stand-in for the CMS: a reference to a content item, "ID" or "ID_WorkID" for one version.
using EPiServer.Web;

namespace EPiServer.Core;

public class ContentReference : IEquatable<ContentReference>
{
    public ContentReference(string? contentReference)
    {
        if (string.IsNullOrEmpty(contentReference))
        {
            return;
        }

        var parts = contentReference.Split('_');
        // A third part, such as a content provider name in "5_12_provider", makes this stub throw
        // a FormatException, while the CMS accepts it.
        if (parts.Length > 2 || !int.TryParse(parts[0], out var id) || id < 0 ||
            (parts.Length == 2 && !int.TryParse(parts[1], out _)))
        {
            throw new FormatException($"'{contentReference}' is not a valid content reference.");
        }

        ID = id;
        WorkID = parts.Length == 2 ? int.Parse(parts[1]) : 0;
    }

    internal ContentReference(int id, int workId = 0)
    {
        ID = id;
        WorkID = workId;
    }

    public int ID { get; }

    public int WorkID { get; }

    public static ContentReference EmptyReference { get; } = new(0);

    public static ContentReference StartPage => SiteDefinition.Current.StartPage;

    public static ContentReference GlobalBlockFolder => SiteDefinition.Current.GlobalAssetsRoot;

    public static ContentReference SiteBlockFolder => SiteDefinition.Current.SiteAssetsRoot;

    public static bool IsNullOrEmpty(ContentReference? contentLink) => contentLink == null || contentLink.ID == 0;

    public ContentReference ToReferenceWithoutVersion() => new(ID);

    public override string ToString() => WorkID == 0 ? ID.ToString() : $"{ID}_{WorkID}";

    public bool Equals(ContentReference? other) => other is not null && other.ID == ID && other.WorkID == WorkID;

    public override bool Equals(object? obj) => Equals(obj as ContentReference);

    public override int GetHashCode() => HashCode.Combine(ID, WorkID);
}
