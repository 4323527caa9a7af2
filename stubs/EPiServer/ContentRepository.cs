// Stand-in for the CMS: the content database, held in memory. Each item keeps its versions per
// language; the site JSON fills it at start.
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.DataAccess;
using EPiServer.Filters;
using EPiServer.Security;

namespace EPiServer
{
    public interface IContentLoader
    {
        /// <summary>
        /// Loads a version by "ID_WorkID", else the published version in the master language, or
        /// its newest version if none is published.
        /// </summary>
        bool TryGet<T>(ContentReference contentLink, [MaybeNullWhen(false)] out T content) where T : IContent;

        /// <summary>
        /// As TryGet without a language, but in the given language (false where the item has no
        /// version in it).
        /// </summary>
        bool TryGet<T>(ContentReference contentLink, CultureInfo language, [MaybeNullWhen(false)] out T content) where T : IContent;

        IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent;

        IEnumerable<ContentReference> GetDescendents(ContentReference contentLink);
    }

    public interface IContentRepository : IContentLoader
    {
        T CreateLanguageBranch<T>(ContentReference contentLink, LanguageSelector languageSelector) where T : IContent;

        T GetDefault<T>(ContentReference parentLink, int contentTypeID, CultureInfo language) where T : IContent;

        /// <summary>
        /// Stores the content, after checking that the current principal has the given access to
        /// it (to its parent, for new content), and returns the saved version's reference.
        /// </summary>
        ContentReference Save(IContent content, SaveAction action, AccessLevel access);
    }

    public class UrlBuilder
    {
        public UrlBuilder(string url)
        {
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && uri.Scheme.StartsWith("http"))
            {
                // Host here is the URI authority, so a port stays in it as "host:port"; the CMS's
                // UrlBuilder, like UriBuilder, keeps the port in a separate Port property.
                Host = uri.Authority;
                Path = uri.AbsolutePath;
            }
            else
            {
                Path = url.Split('?', '#')[0];
            }
        }

        public string? Host { get; }

        public string Path { get; }
    }

    public class PropertyCriteria
    {
        public string Name { get; set; } = "";

        public PropertyDataType Type { get; set; }

        public CompareCondition Condition { get; set; }

        public string Value { get; set; } = "";
    }

    public class PropertyCriteriaCollection : List<PropertyCriteria>
    {
    }

    public interface IPageCriteriaQueryService
    {
        /// <summary>
        /// The published pages below the given page that the current principal may read and that
        /// meet every criterion.
        /// </summary>
        IEnumerable<PageData> FindPagesWithCriteria(ContentReference pageLink, PropertyCriteriaCollection criterias);
    }
}

namespace EPiServer.Core
{
    internal class StoredVersion
    {
        public int WorkId { get; init; }

        public string Language { get; init; } = "";

        public VersionStatus Status { get; set; }

        public DateTime Saved { get; set; }

        public ContentData Data { get; set; } = null!;
    }

    internal class ContentItem
    {
        public int Id { get; init; }

        public int ParentId { get; init; }

        public Guid Guid { get; init; }

        public string MasterLanguage { get; init; } = "";

        public IReadOnlyDictionary<string, AccessLevel>? Acl { get; set; }

        public List<StoredVersion> Versions { get; } = new();
    }

    internal class ContentStore : IContentRepository, IContentVersionRepository, IContentSecurityRepository, IPageCriteriaQueryService
    {
        private readonly Dictionary<int, ContentItem> _items = new();
        private readonly ContentTypeRepository _contentTypes;
        private int _lastWorkId;

        public ContentStore(ContentTypeRepository contentTypes) => _contentTypes = contentTypes;

        internal IEnumerable<ContentItem> Children(int id) => _items.Values.Where(i => i.ParentId == id);

        internal ContentItem? Item(int id) => _items.GetValueOrDefault(id);

        internal void Add(ContentItem item) => _items.Add(item.Id, item);

        internal int NextWorkId() => ++_lastWorkId;

        /// <summary>
        /// A read-only copy of a version: the one named by workId, else the published one in the
        /// language (the master language when none is given), else the newest in it.
        /// </summary>
        internal ContentData? Load(int id, int workId, string? language)
        {
            if (!_items.TryGetValue(id, out var item))
            {
                return null;
            }

            StoredVersion? version;
            if (workId != 0)
            {
                version = item.Versions.FirstOrDefault(v => v.WorkId == workId);
            }
            else
            {
                var inLanguage = item.Versions.Where(v => v.Language == (language ?? item.MasterLanguage)).ToList();
                version = inLanguage.FirstOrDefault(v => v.Status == VersionStatus.Published) ?? Newest(inLanguage).FirstOrDefault();
            }

            if (version == null)
            {
                return null;
            }

            var content = version.Data.CreateWritableClone();
            content.ContentLink = new ContentReference(id, workId == 0 && version.Status == VersionStatus.Published ? 0 : version.WorkId);
            content.ExistingLanguages = item.Versions.Select(v => v.Language).Distinct()
                .OrderBy(l => l != item.MasterLanguage).Select(CultureInfo.GetCultureInfo).ToList();
            content.MakeReadOnly();
            return content;
        }

        /// <summary>
        /// Without a language this stub always loads the master language, while the CMS loads the
        /// current content language and falls back from there.
        /// </summary>
        public bool TryGet<T>(ContentReference contentLink, [MaybeNullWhen(false)] out T content) where T : IContent =>
            Found(Load(contentLink.ID, contentLink.WorkID, null), out content);

        public bool TryGet<T>(ContentReference contentLink, CultureInfo language, [MaybeNullWhen(false)] out T content) where T : IContent =>
            Found(Load(contentLink.ID, contentLink.WorkID, language.Name), out content);

        private static bool Found<T>(ContentData? loaded, [MaybeNullWhen(false)] out T content)
        {
            if (loaded is T typed)
            {
                content = typed;
                return true;
            }

            content = default;
            return false;
        }

        public IEnumerable<T> GetChildren<T>(ContentReference contentLink) where T : IContent =>
            Children(contentLink.ID).Select(i => Load(i.Id, 0, null)).OfType<T>().ToList();

        public IEnumerable<ContentReference> GetDescendents(ContentReference contentLink) =>
            Children(contentLink.ID).SelectMany(i => GetDescendents(new ContentReference(i.Id)).Prepend(new ContentReference(i.Id))).ToList();

        public T CreateLanguageBranch<T>(ContentReference contentLink, LanguageSelector languageSelector) where T : IContent
        {
            var master = Load(contentLink.ID, 0, null) ?? throw new ContentNotFoundException($"Content with id {contentLink} was not found.");
            var branch = master.CreateWritableClone();
            branch.ContentLink = contentLink.ToReferenceWithoutVersion();
            branch.Language = CultureInfo.GetCultureInfo(languageSelector.LanguageBranch);
            branch.StartPublish = null;
            branch.StopPublish = null;
            return (T)(IContent)branch;
        }

        public T GetDefault<T>(ContentReference parentLink, int contentTypeID, CultureInfo language) where T : IContent
        {
            var contentType = _contentTypes.Load(contentTypeID) ?? throw new ArgumentException($"Content type {contentTypeID} does not exist.");
            var content = (ContentData)Activator.CreateInstance(contentType.ModelType!)!;
            content.ParentLink = parentLink;
            content.ContentTypeID = contentTypeID;
            content.ContentGuid = Guid.NewGuid();
            content.Language = language;
            content.MasterLanguage = language;
            content.ExistingLanguages = [language];
            return (T)(IContent)content;
        }

        public ContentReference Save(IContent content, SaveAction action, AccessLevel access)
        {
            var data = (ContentData)content;
            var language = data.Language.Name;
            ContentItem item;
            StoredVersion? target = null;
            if (ContentReference.IsNullOrEmpty(data.ContentLink))
            {
                var parent = Item(data.ParentLink.ID) ?? throw new ContentNotFoundException($"The parent {data.ParentLink} was not found.");
                CheckAccess(parent.Id, access);
                item = new ContentItem { Id = _items.Keys.Max() + 1, ParentId = parent.Id, Guid = data.ContentGuid, MasterLanguage = language };
                Add(item);
            }
            else
            {
                item = Item(data.ContentLink.ID) ?? throw new ContentNotFoundException($"Content with id {data.ContentLink} was not found.");
                CheckAccess(item.Id, access);
                var inLanguage = item.Versions.Where(v => v.Language == language).ToList();
                target = data.ContentLink.WorkID != 0
                    ? item.Versions.FirstOrDefault(v => v.WorkId == data.ContentLink.WorkID)
                    : inLanguage.FirstOrDefault(v => v.Status == VersionStatus.Published) ?? Newest(inLanguage).FirstOrDefault();
            }

            // This stub ignores SkipValidation and ForceCurrentVersion. The CMS validates content
            // before saving unless SkipValidation is set. With ForceCurrentVersion, the CMS saves
            // over the current version instead of adding a new one.
            var mainAction = action & SaveAction.ActionMask;
            var wasPublished = target?.Status is VersionStatus.Published or VersionStatus.PreviouslyPublished;
            // Saving over a published version keeps it and stores a new version, except when
            // publishing or unpublishing that version itself.
            if (target == null || action.HasFlag(SaveAction.ForceNewVersion) ||
                (wasPublished && mainAction is not (SaveAction.Publish or SaveAction.Unpublish)))
            {
                target = new StoredVersion { WorkId = NextWorkId(), Language = language };
                item.Versions.Add(target);
            }

            var stored = data.CreateWritableClone();
            stored.ContentLink = new ContentReference(item.Id, target.WorkId);
            stored.ParentLink = new ContentReference(item.ParentId);
            stored.ContentGuid = item.Guid;
            stored.ContentTypeID = _contentTypes.Load(data.GetType())?.ID ?? data.ContentTypeID;
            stored.MasterLanguage = CultureInfo.GetCultureInfo(item.MasterLanguage);
            target.Data = stored;
            target.Saved = DateTime.Now;
            target.Status = mainAction switch
            {
                SaveAction.Publish => VersionStatus.Published,
                SaveAction.Schedule => VersionStatus.DelayedPublish,
                SaveAction.Unpublish => VersionStatus.PreviouslyPublished,
                _ when action.HasFlag(SaveAction.DelayedPublish) => VersionStatus.DelayedPublish,
                _ => VersionStatus.CheckedOut
            };

            if (mainAction == SaveAction.Publish)
            {
                foreach (var other in item.Versions.Where(v => v != target && v.Language == language && v.Status == VersionStatus.Published))
                {
                    other.Status = VersionStatus.PreviouslyPublished;
                }

                stored.StartPublish ??= DateTime.Now;
                stored.StopPublish = null;
            }
            else if (mainAction == SaveAction.Unpublish)
            {
                stored.StopPublish = DateTime.Now;
            }

            data.ContentLink = stored.ContentLink;
            return stored.ContentLink;
        }

        private void CheckAccess(int id, AccessLevel access)
        {
            if (access != AccessLevel.NoAccess && !Get(new ContentReference(id)).HasAccess(PrincipalInfo.CurrentPrincipal, access))
            {
                throw new AccessDeniedException($"Access denied: {access} access to content {id} is required.");
            }
        }

        private static IEnumerable<StoredVersion> Newest(IEnumerable<StoredVersion> versions) =>
            versions.OrderByDescending(v => v.Saved).ThenByDescending(v => v.WorkId);

        public IEnumerable<ContentVersion> List(ContentReference contentLink) => ListVersions(contentLink, null);

        public IEnumerable<ContentVersion> List(ContentReference contentLink, string languageBranch) => ListVersions(contentLink, languageBranch);

        private List<ContentVersion> ListVersions(ContentReference contentLink, string? language)
        {
            var item = Item(contentLink.ID);
            if (item == null)
            {
                return new List<ContentVersion>();
            }

            return Newest(item.Versions.Where(v => language == null || v.Language == language))
                .Select(v => new ContentVersion
                {
                    ContentLink = new ContentReference(item.Id, v.WorkId),
                    LanguageBranch = v.Language,
                    Status = v.Status,
                    Saved = v.Saved,
                    Name = v.Data.Name,
                    IsMasterLanguageBranch = v.Language == item.MasterLanguage
                })
                .ToList();
        }

        public IContentSecurityDescriptor Get(ContentReference contentLink)
        {
            var item = Item(contentLink.ID) ?? throw new ContentNotFoundException($"Content with id {contentLink} was not found.");
            while (item.Acl == null && Item(item.ParentId) is { } parent)
            {
                item = parent;
            }

            return new ContentAccessControlList(item.Acl ?? new Dictionary<string, AccessLevel> { [ContentAccessControlList.Everyone] = AccessLevel.FullAccess });
        }

        public IEnumerable<PageData> FindPagesWithCriteria(ContentReference pageLink, PropertyCriteriaCollection criterias) =>
            GetDescendents(pageLink)
                .Select(r => Load(r.ID, 0, null))
                .OfType<PageData>()
                .Where(p => p.ContentLink.WorkID == 0)
                .Where(p => Get(p.ContentLink).HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Read))
                .Where(p => criterias.All(c => Matches(p, c)))
                .ToList();

        private static bool Matches(PageData page, PropertyCriteria criteria)
        {
            var value = page.Property.FirstOrDefault(p => p.Name == criteria.Name)?.Value?.ToString() ?? "";
            return criteria.Condition switch
            {
                CompareCondition.Like => value.Contains(criteria.Value, StringComparison.OrdinalIgnoreCase),
                _ => false
            };
        }
    }
}
