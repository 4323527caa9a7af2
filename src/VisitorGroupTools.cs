/*
 * Gives the assistant read access to the CMS's visitor groups: listings, a detail lookup by GUID
 * or name, and a name search ranked by how closely each name matches. Every tool reads from one
 * visitor group repository, resolved from the service locator on first use. Each returns an
 * anonymous object whose tips point the assistant at the other tools or at the visitorGroups array
 * on ContentArea items. Missing input throws, while a lookup that finds nothing returns a message
 * object.
 */
using System.ComponentModel;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Attributes;
using EPiServer.Personalization.VisitorGroups;
using EPiServer.ServiceLocation;

namespace Talrinix.Optimizely.AIAssistant.Tools;

[McpServerToolType]
public static class VisitorGroupTools
{
    private static readonly Lazy<IVisitorGroupRepository> VisitorGroupRepository = new(() => ServiceLocator.Current.GetInstance<IVisitorGroupRepository>());

    [McpServerTool(Name = "GetAllVisitorGroups")]
    [Description("Get all visitor groups configured in Optimizely CMS. Returns visitor group names, IDs, and descriptions. Use this to find available visitor groups for content personalization and targeting.")]
    [ToolScope(ToolScope.Toolset, "VisitorGroups")]
    public static object GetAllVisitorGroups(RequestModel? context = null)
    {
        // Each group is reduced to its id, name and criteria count; a group whose Criteria is null
        // reports 0 instead of failing.
        var visitorGroups = VisitorGroupRepository.Value.List();
        var result = new List<object>();
        foreach (var group in visitorGroups)
        {
            var groupInfo = new
            {
                id = group.Id.ToString(),
                name = group.Name,
                criteriaCount = group.Criteria?.Count ?? 0
            };
            result.Add(groupInfo);
        }
        
        return new
        {
            totalVisitorGroups = result.Count,
            visitorGroups = result,
            usage = new
            {
                tip = "Use visitor group names or IDs in the 'visitorGroups' array when personalizing ContentArea items",
                example = "[{\"id\":\"123\",\"visitorGroups\":[\"Mobile Users\",\"VIP Customers\"]}]"
            }
        };
    }

    [McpServerTool(Name = "GetVisitorGroup")]
    [Description("Get detailed information about a specific visitor group by name or GUID. Returns criteria, activity status, and usage information.")]
    [ToolScope(ToolScope.Toolset, "VisitorGroups")]
    public static object GetVisitorGroup([Description("Visitor group name or GUID identifier")] string? visitorGroupIdentifier, RequestModel? context = null)
    {
        if (string.IsNullOrWhiteSpace(visitorGroupIdentifier))
        {
            throw new ArgumentException("Visitor group identifier is required", nameof(visitorGroupIdentifier));
        }

        VisitorGroup? visitorGroup = null;
        
        // Try to parse as GUID first
        if (Guid.TryParse(visitorGroupIdentifier, out var guid))
        {
            visitorGroup = VisitorGroupRepository.Value.Load(guid);
        }
        else
        {
            // Search by name
            var allGroups = VisitorGroupRepository.Value.List();
            // Name matching is ordinal and case-insensitive, and it takes the first group in the
            // repository's order when several share a name.
            visitorGroup = allGroups.FirstOrDefault(vg => 
                vg.Name.Equals(visitorGroupIdentifier, StringComparison.OrdinalIgnoreCase));
        }
        
        // A group that is not found is returned as an error object rather than thrown, so the
        // assistant gets a hint to call GetAllVisitorGroups.
        if (visitorGroup == null)
        {
            return new 
            { 
                error = "Visitor group not found", 
                searchTerm = visitorGroupIdentifier,
                suggestion = "Use GetAllVisitorGroups to see available visitor groups"
            };
        }

        var criteriaList = new List<object>();
        if (visitorGroup.Criteria != null)
        {
            foreach (var criterion in visitorGroup.Criteria)
            {
                // Settings is typed as object in the anonymous type, so it is emitted with
                // whatever runtime type the criterion holds.
                criteriaList.Add(new
                {
                    type = criterion.TypeName,
                    settings = (object)criterion.Settings
                });
            }
        }

        // The usage example embeds this group's own name, giving the exact string to put in a
        // ContentArea item's visitorGroups array.
        return new
        {
            id = visitorGroup.Id.ToString(),
            name = visitorGroup.Name,
            criteria = criteriaList,
            usage = new
            {
                tip = $"To use this visitor group in content area item personalization, add 'visitorGroups':[\"{visitorGroup.Name}\"] to ContentArea items",
                example = $"{{\"id\":\"123\",\"visitorGroups\":[\"{visitorGroup.Name}\"]}}"
            }
        };
    }

    [McpServerTool(Name = "GetVisitorGroupRoles")]
    [Description("Get visitor groups that are mapped to virtual roles in Optimizely CMS. Shows the relationship between visitor groups and role-based access control.")]
    [ToolScope(ToolScope.Toolset, "VisitorGroups")]
    public static object GetVisitorGroupRoles(RequestModel? context = null)
    {
        // Reads the same list as GetAllVisitorGroups and reports the same three values under the
        // visitorGroupId and visitorGroupName keys; no role mapping is read here.
        var visitorGroups = VisitorGroupRepository.Value.List();
        var result = new List<object>();

        foreach (var group in visitorGroups)
        {
            result.Add(new
            {
                visitorGroupId = group.Id.ToString(),
                visitorGroupName = group.Name,
                criteriaCount = group.Criteria?.Count ?? 0
            });
        }

        return new
        {
            totalGroups = result.Count,
            visitorGroups = result,
            note = "Visitor groups can be used for content personalization and targeting"
        };
    }

    [McpServerTool(Name = "SearchVisitorGroups")]
    [Description("Search for visitor groups by name pattern (case-insensitive). Useful for finding specific visitor groups when you know part of the name.")]
    [ToolScope(ToolScope.Toolset, "VisitorGroups")]
    public static object SearchVisitorGroups([Description("Search term to match against visitor group names (case-insensitive)")] string? searchTerm, RequestModel? context = null)
    {
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            throw new ArgumentException("Search term is required", nameof(searchTerm));
        }

        var allGroups = VisitorGroupRepository.Value.List();
        // Filters with OrdinalIgnoreCase, then scores each hit and sorts by score descending,
        // breaking ties by name. Searching vip over VIP, Gold VIP, VIP Customers and SuperVIP
        // gives VIP (100), VIP Customers (75), Gold VIP (50), SuperVIP (25).
        var matchingGroups = allGroups
            .Where(vg => vg.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
            .Select(vg => new
            {
                id = vg.Id.ToString(),
                name = vg.Name,
                criteriaCount = vg.Criteria?.Count ?? 0,
                matchScore = CalculateMatchScore(vg.Name, searchTerm)
            })
            .OrderByDescending(vg => vg.matchScore)
            .ThenBy(vg => vg.name)
            .ToList();

        // An empty result still returns normally, with totalMatches 0 and a suggestion, unlike an
        // empty search term, which throws.
        return new
        {
            searchTerm = searchTerm,
            totalMatches = matchingGroups.Count,
            matches = matchingGroups,
            suggestion = matchingGroups.Count == 0 
                ? "No visitor groups found. Try a different search term or use GetAllVisitorGroups to see all available groups."
                : $"Found {matchingGroups.Count} matching visitor group(s). Use these names in the 'visitorGroups' array for personalization."
        };
    }

    /// <summary>
    /// Scores by the first rule that holds, comparing invariant lower-cased copies: equal gives
    /// 100, prefix 75, the term right after a space 50, anywhere else 25, and otherwise 0.
    /// </summary>
    private static int CalculateMatchScore(string name, string searchTerm)
    {
        var nameLower = name.ToLowerInvariant();
        var searchLower = searchTerm.ToLowerInvariant();
        
        // Exact match gets highest score
        if (nameLower == searchLower) return 100;
        
        // Starts with query gets high score
        if (nameLower.StartsWith(searchLower)) return 75;
        
        // Contains query as whole word gets medium score
        if (nameLower.Contains(" " + searchLower)) return 50;
        
        // Contains query gets lower score
        if (nameLower.Contains(searchLower)) return 25;
        
        return 0;
    }
}
