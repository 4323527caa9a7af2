// Stand-in for the CMS: the site definition, display options, URL routing, asset folders and
// visitor groups.
using System.Globalization;
using EPiServer.Core;
using EPiServer.DataAccess;
using EPiServer.Security;
using EPiServer.Web;

namespace EPiServer.Web
{
    public class HostDefinition
    {
        public string Name { get; init; } = "";

        public CultureInfo? Language { get; init; }

        public bool UseSecureConnection { get; init; }
    }

    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new();

        public Guid Id { get; init; }

        public string Name { get; init; } = "";

        public Uri? SiteUrl { get; init; }

        public IList<HostDefinition> Hosts { get; init; } = new List<HostDefinition>();

        public ContentReference StartPage { get; init; } = ContentReference.EmptyReference;

        public ContentReference RootPage { get; init; } = ContentReference.EmptyReference;

        public ContentReference SiteAssetsRoot { get; init; } = ContentReference.EmptyReference;

        public ContentReference ContentAssetsRoot { get; init; } = ContentReference.EmptyReference;

        public ContentReference GlobalAssetsRoot { get; init; } = ContentReference.EmptyReference;
    }

    public interface ISiteDefinitionRepository
    {
        IEnumerable<SiteDefinition> List();
    }

    internal class SiteDefinitionRepository : ISiteDefinitionRepository
    {
        /// <summary>
        /// Lists only SiteDefinition.Current in this stub, whereas the CMS repository lists every
        /// site that is defined.
        /// </summary>
        public IEnumerable<SiteDefinition> List() => [SiteDefinition.Current];
    }

    public interface IRoutable
    {
        string RouteSegment { get; set; }
    }

    public class DisplayOption
    {
        public string Id { get; init; } = "";

        public string Name { get; init; } = "";

        public string Tag { get; init; } = "";
    }

    public class DisplayOptions : List<DisplayOption>
    {
    }
}

namespace EPiServer.Web.Routing
{
    /// <summary>
    /// Maps URLs to pages and back: "/" is the start page, each further segment a child's
    /// RouteSegment, and languages other than the master language start with "/{language}".
    /// </summary>
    public class UrlResolver
    {
        private readonly ContentStore _store;

        internal UrlResolver(ContentStore store) => _store = store;

        /// <summary>
        /// This stub ignores the URL's host and resolves the path from the start page of
        /// SiteDefinition.Current, while the CMS picks the site whose host definitions match the
        /// URL.
        /// </summary>
        public IContent? Route(UrlBuilder url)
        {
            var segments = url.Path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            var start = _store.Item(SiteDefinition.Current.StartPage.ID);
            var prefixed = segments.Length > 0 && start != null && start.Versions.Any(v => v.Language.Equals(segments[0], StringComparison.OrdinalIgnoreCase));
            var language = prefixed ? segments[0].ToLowerInvariant() : start?.MasterLanguage;
            var current = start == null ? null : _store.Load(start.Id, 0, language);
            foreach (var segment in segments.Skip(prefixed ? 1 : 0))
            {
                current = current == null
                    ? null
                    : _store.Children(current.ContentLink.ID)
                        .Select(c => _store.Load(c.Id, 0, language))
                        .FirstOrDefault(c => c is IRoutable r && r.RouteSegment.Equals(segment, StringComparison.OrdinalIgnoreCase));
            }

            return current;
        }

        public string GetUrl(ContentReference contentLink, string? language)
        {
            var start = SiteDefinition.Current.StartPage.ID;
            var master = _store.Item(start)?.MasterLanguage;
            var segments = new List<string>();
            for (var item = _store.Item(contentLink.ID); item?.Id != start; item = _store.Item(item.ParentId))
            {
                if (item == null || _store.Load(item.Id, 0, language) is not IRoutable routable)
                {
                    return "";
                }

                segments.Insert(0, routable.RouteSegment);
            }

            if (!string.IsNullOrEmpty(language) && language != master)
            {
                segments.Insert(0, language);
            }

            return "/" + string.Concat(segments.Select(s => s + "/"));
        }
    }
}

namespace EPiServer.Core
{
    /// <summary>
    /// Finds and creates the folders that hold the assets of one content item, below the site's
    /// content assets root.
    /// </summary>
    public class ContentAssetHelper
    {
        private readonly ContentStore _store;

        internal ContentAssetHelper(ContentStore store) => _store = store;

        public ContentAssetFolder? GetAssetFolder(ContentReference contentLink)
        {
            var owner = _store.Item(contentLink.ID);
            return owner == null
                ? null
                : _store.Children(SiteDefinition.Current.ContentAssetsRoot.ID)
                    .Select(i => _store.Load(i.Id, 0, null))
                    .OfType<ContentAssetFolder>()
                    .FirstOrDefault(f => f.ContentOwnerID == owner.Guid);
        }

        public ContentAssetFolder GetOrCreateAssetFolder(ContentReference contentLink)
        {
            var existing = GetAssetFolder(contentLink);
            if (existing != null)
            {
                return existing;
            }

            var owner = _store.Item(contentLink.ID) ?? throw new ContentNotFoundException($"Content with id {contentLink} was not found.");
            var folder = new ContentAssetFolder
            {
                Name = owner.Guid.ToString(),
                ParentLink = SiteDefinition.Current.ContentAssetsRoot,
                ContentGuid = Guid.NewGuid(),
                ContentOwnerID = owner.Guid,
                Language = CultureInfo.GetCultureInfo(owner.MasterLanguage)
            };
            _store.Save(folder, SaveAction.Publish, AccessLevel.NoAccess);
            return GetAssetFolder(contentLink)!;
        }
    }
}

namespace EPiServer.Personalization.VisitorGroups
{
    public class VisitorGroupCriterion
    {
        public string TypeName { get; init; } = "";

        public object? Settings { get; init; }
    }

    public class VisitorGroup
    {
        public Guid Id { get; init; }

        public string Name { get; init; } = "";

        public List<VisitorGroupCriterion>? Criteria { get; init; }
    }

    public interface IVisitorGroupRepository
    {
        IEnumerable<VisitorGroup> List();

        VisitorGroup? Load(Guid id);
    }

    internal class VisitorGroupRepository : IVisitorGroupRepository
    {
        private readonly List<VisitorGroup> _groups;

        public VisitorGroupRepository(List<VisitorGroup> groups) => _groups = groups;

        public IEnumerable<VisitorGroup> List() => _groups;

        public VisitorGroup? Load(Guid id) => _groups.FirstOrDefault(g => g.Id == id);
    }
}
