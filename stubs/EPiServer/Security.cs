// Stand-in for the CMS: access levels, access control lists and the signed-in principal.
using System.Security.Principal;

namespace EPiServer.Security;

[Flags]
public enum AccessLevel
{
    NoAccess = 0,
    Read = 1,
    Create = 2,
    Edit = 4,
    Delete = 8,
    Publish = 16,
    Administer = 32,
    FullAccess = Read | Create | Edit | Delete | Publish | Administer
}

public interface IContentSecurityDescriptor
{
    bool HasAccess(IPrincipal principal, AccessLevel access);
}

/// <summary>
/// The access of users and roles ("Everyone" stands for all) to one content item.
/// </summary>
public class ContentAccessControlList : IContentSecurityDescriptor
{
    public const string Everyone = "Everyone";

    private readonly IReadOnlyDictionary<string, AccessLevel> _entries;

    public ContentAccessControlList(IReadOnlyDictionary<string, AccessLevel> entries) => _entries = entries;

    public bool HasAccess(IPrincipal principal, AccessLevel access)
    {
        var granted = _entries
            .Where(e => e.Key.Equals(Everyone, StringComparison.OrdinalIgnoreCase)
                        || e.Key.Equals(principal.Identity?.Name, StringComparison.OrdinalIgnoreCase)
                        || principal.IsInRole(e.Key))
            .Aggregate(AccessLevel.NoAccess, (all, e) => all | e.Value);
        return (granted & access) == access;
    }
}

public static class PrincipalInfo
{
    /// <summary>
    /// The signed-in user; the site JSON names it, and the host sets it at start.
    /// </summary>
    public static IPrincipal CurrentPrincipal { get; set; } = new GenericPrincipal(new GenericIdentity(""), []);

    /// <summary>
    /// Whether the signed-in user is an administrator: in the WebAdmins or Administrators role.
    /// </summary>
    public static bool HasAdminAccess => CurrentPrincipal.IsInRole("WebAdmins") || CurrentPrincipal.IsInRole("Administrators");
}
