/*
 * Exposes the CMS category tree, and the categories assigned to pages and blocks, as static tool
 * methods that return anonymous objects for serialization. The read tools walk the tree from the
 * repository root using small recursive helpers that flatten it, nest it, count it, or find a node
 * by name or GUID. Category identifiers are always tried in a fixed order: integer ID, then GUID,
 * then name. The three write tools all funnel into one routine. It resolves the content, checks
 * edit access, makes a writable clone, merges the resolved IDs according to the mode, saves, and
 * returns a refreshContext command that carries the saved reference.
 */
using System.ComponentModel;
using System.Globalization;
using EPiServer;
using EPiServer.Core;
using EPiServer.Data.Entity;
using EPiServer.DataAbstraction;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Talrinix.Optimizely.AIAssistant.Attributes;
using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Tools;

/// <summary>
/// The class holds no state except the lazily resolved category repository, so every tool call
/// reads the current tree from that repository.
/// </summary>
[McpServerToolType]
public static class CategoryTools
{
    /// <summary>
    /// Resolved from the service locator on first use and then reused for the life of the process;
    /// Lazy's default thread-safe mode runs the factory only once, even when first calls arrive
    /// concurrently.
    /// </summary>
    private static readonly Lazy<CategoryRepository> CategoryRepositoryInstance =
        new(() => ServiceLocator.Current.GetInstance<CategoryRepository>());

    /// <summary>
    /// Returns every category below the root as a flat, depth-first list. Each entry carries its
    /// depth and parent, so the hierarchy can be rebuilt from the list alone.
    /// </summary>
    [McpServerTool(Name = "GetAllCategories")]
    [Description("Get all categories configured in Optimizely CMS. Returns category names, IDs, descriptions, and hierarchy. Use this to find available categories for content organization, tagging, and filtering.")]
    [ToolScope(ToolScope.Backoffice, "Categories")]
    public static object GetAllCategories(
        RequestModel? context = null)
    {
        // The root itself is never included; only its descendants are listed.
        var rootCategory = CategoryRepositoryInstance.Value.GetRoot();
        var categoryList = new List<object>();

        // A missing root or missing child collection leaves the list empty, so the tool reports a
        // total of zero instead of failing.
        if (rootCategory?.Categories != null)
        {
            // Top-level categories start at level 0.
            BuildCategoryList(rootCategory.Categories, categoryList, 0);
        }

        // totalCategories is the flat list length, so it includes nested categories.
        return new
        {
            totalCategories = categoryList.Count,
            categories = categoryList,
            usage = new
            {
                tip = "Use category IDs, names, or GUIDs in CategoryList properties to organize content",
                example = "[\"News\", \"Events\"] or [1, 2, 3] or [\"12345678-1234-1234-1234-123456789abc\"]"
            }
        };
    }

    /// <summary>
    /// Looks up one category and reports its parent, its immediate children and ready-made ways to
    /// reference it.
    /// </summary>
    [McpServerTool(Name = "GetCategory")]
    [Description("Get detailed information about a specific category by name, ID (integer), or GUID. Returns category details, parent information, child categories, and usage tips.")]
    [ToolScope(ToolScope.Backoffice, "Categories")]
    public static object GetCategory(
        [Description("Category identifier: name (e.g., 'News'), ID (e.g., 1), or GUID")]
        string categoryIdentifier,
        RequestModel? context = null)
    {
        // A blank identifier is rejected with an exception rather than returned as an error
        // object.
        if (string.IsNullOrWhiteSpace(categoryIdentifier))
        {
            throw new ArgumentException("Category identifier is required", nameof(categoryIdentifier));
        }

        // A numeric string is treated as an ID; otherwise a GUID string is searched for through
        // the whole tree. If either lookup yields null, the code falls back to a name search. For
        // example, if "7" finds no category with ID 7 and the repository returns null, a category
        // literally named "7" can still be found by name.
        Category? category = null;

        // Try to parse as integer (ID)
        if (int.TryParse(categoryIdentifier, out var categoryId))
        {
            category = CategoryRepositoryInstance.Value.Get(categoryId);
        }
        // Try to parse as GUID
        else if (Guid.TryParse(categoryIdentifier, out var categoryGuid))
        {
            var root = CategoryRepositoryInstance.Value.GetRoot();
            category = FindCategoryByGuid(root.Categories, categoryGuid);
        }

        // If not found by ID or GUID, try by name
        if (category == null)
        {
            // Runs for plain names and also as the fallback after a failed ID or GUID lookup. The
            // match is case-insensitive, and the first match in depth-first order wins.
            var root = CategoryRepositoryInstance.Value.GetRoot();
            category = FindCategoryByName(root.Categories, categoryIdentifier);
        }

        // Not found is returned as an error object rather than thrown, so the assistant gets a
        // suggestion it can act on.
        if (category == null)
        {
            return new
            {
                error = "Category not found",
                searchTerm = categoryIdentifier,
                suggestion = "Use GetAllCategories to see available categories"
            };
        }

        // childCategories lists only immediate children; an absent child collection becomes an
        // empty list, never null.
        return new
        {
            id = category.ID,
            name = category.Name,
            description = category.Description,
            guid = category.GUID,
            parent = category.Parent != null ? new
            {
                id = category.Parent.ID,
                name = category.Parent.Name
            } : null,
            childCategories = category.Categories?.Cast<Category>().Select(c => new
            {
                id = c.ID,
                name = c.Name,
                guid = c.GUID
            }).Cast<object>().ToList() ?? new List<object>(),
            usage = new
            {
                tip = "To use this category in CategoryList properties, use ID (" + category.ID + "), name (\"" + category.Name + "\"), or GUID (\"" + category.GUID + "\")",
                example = $"[{category.ID}] or [\"{category.Name}\"] or [\"{category.GUID}\"]"
            }
        };
    }

    /// <summary>
    /// Matches a case-insensitive substring against every category in the tree, not only top-level
    /// ones.
    /// </summary>
    [McpServerTool(Name = "SearchCategories")]
    [Description("Search for categories by name pattern (case-insensitive). Useful for finding specific categories when you know part of the name.")]
    [ToolScope(ToolScope.Backoffice, "Categories")]
    public static object SearchCategories(
        [Description("Search term to match against category names (case-insensitive)")]
        string searchTerm,
        RequestModel? context = null)
    {
        // A blank term would match every name, so it is rejected up front.
        if (string.IsNullOrWhiteSpace(searchTerm))
        {
            throw new ArgumentException("Search term is required", nameof(searchTerm));
        }

        // Flattens the whole tree first so the substring filter also sees nested categories.
        var root = CategoryRepositoryInstance.Value.GetRoot();
        var allCategories = new List<Category>();
        CollectAllCategories(root.Categories, allCategories);

        // Results are ranked by CalculateMatchScore, with ties sorted by name. For the term
        // "news", "News" scores 100, "News Archive" 80 and "Local News" 50, and they are listed in
        // that order.
        var matchingCategories = allCategories
            .Where(c => c.Name.Contains(searchTerm, StringComparison.OrdinalIgnoreCase))
            .Select(c => new
            {
                id = c.ID,
                name = c.Name,
                description = c.Description,
                guid = c.GUID,
                parent = c.Parent != null ? new { id = c.Parent.ID, name = c.Parent.Name } : null,
                matchScore = CalculateMatchScore(c.Name, searchTerm)
            })
            .OrderByDescending(c => c.matchScore)
            .ThenBy(c => c.name)
            .ToList();

        // The suggestion switches between singular and plural: one match yields "categor" plus
        // "y", and three yield "categories".
        return new
        {
            searchTerm = searchTerm,
            totalMatches = matchingCategories.Count,
            matches = matchingCategories,
            suggestion = matchingCategories.Count > 0 
                ? $"Found {matchingCategories.Count} matching categor{(matchingCategories.Count == 1 ? "y" : "ies")}. Use these IDs, names, or GUIDs in CategoryList properties."
                : "No categories found. Try a different search term or use GetAllCategories to see all available categories."
        };
    }

    /// <summary>
    /// Returns the same categories as GetAllCategories, but nested children-under-parent instead of
    /// with level numbers.
    /// </summary>
    [McpServerTool(Name = "GetCategoryHierarchy")]
    [Description("Get the complete category hierarchy as a tree structure showing parent-child relationships. Useful for understanding the category organization structure in the CMS.")]
    [ToolScope(ToolScope.Backoffice, "Categories")]
    public static object GetCategoryHierarchy(
        RequestModel? context = null)
    {
        var rootCategory = CategoryRepositoryInstance.Value.GetRoot();
        var hierarchy = BuildCategoryTree(rootCategory.Categories);

        // The total comes from CountCategories, because the length of the top-level list alone
        // would miss nested categories.
        return new
        {
            totalCategories = CountCategories(rootCategory.Categories),
            categoryTree = hierarchy,
            usage = new
            {
                tip = "Use category IDs or names in CategoryList properties. Child categories can be used independently of their parents.",
                example = "[\"Parent Category\", \"Child Category\"] or [1, 5, 10]"
            }
        };
    }

    /// <summary>
    /// A read-only view of the categories on one content item, so unlike the update tools it
    /// performs no edit-access check.
    /// </summary>
    [McpServerTool(Name = "GetContentCategories")]
    [Description("Get categories assigned to a specific CMS page or block. Use this to find what categories are assigned to attached content or when user asks about categories of a page. Returns category IDs, names, descriptions, and GUIDs.")]
    [ToolScope(ToolScope.Backoffice, "Categories")]
    public static object GetContentCategories(
        [Description("Content identifier: content ID (e.g., '123'), content reference (e.g., '123_456'), or 'this' for attached content")]
        string contentIdentifier,
        [Description("Language code (optional, e.g., 'en', 'sv')")]
        string? language = null,
        RequestModel? context = null)
    {
        if (string.IsNullOrWhiteSpace(contentIdentifier))
        {
            throw new ArgumentException("Content identifier is required", nameof(contentIdentifier));
        }

        // Resolve "this" to actual content ID from context
        if (contentIdentifier.Equals("this", StringComparison.OrdinalIgnoreCase))
        {
            // "this", in any casing, stands for the content attached to the request. It needs a
            // context that carries a content ID; without one the call throws rather than guessing.
            if (string.IsNullOrEmpty(context?.ContentId))
            {
                throw new ArgumentException("No content is attached. Use a specific content ID instead of 'this'.");
            }
            contentIdentifier = context.ContentId;
        }

        // Get content repository
        var contentRepo = ServiceLocator.Current.GetInstance<IContentRepository>();
        // ContentReference parses the identifier, so "123" addresses content 123 and "123_456"
        // addresses content 123 with work ID 456.
        var contentReference = new ContentReference(contentIdentifier);

        IContent content;
        // With a language, the item is loaded in that culture, and an unknown culture name throws
        // from the CultureInfo constructor before any lookup. Without a language, the overload
        // that takes no culture is used.
        if (!string.IsNullOrEmpty(language))
        {
            var culture = new CultureInfo(language);
            if (!contentRepo.TryGet<IContent>(contentReference, culture, out content))
            {
                throw new Exception($"Could not find content with ID '{contentIdentifier}' for language '{language}'");
            }
        }
        else
        {
            if (!contentRepo.TryGet<IContent>(contentReference, out content))
            {
                throw new Exception($"Could not find content with ID '{contentIdentifier}'");
            }
        }

        // Check if content is categorizable
        if (content is not ICategorizable categorizableContent)
        {
            // hasCategories is false only here, meaning the content type cannot hold categories at
            // all.
            return new
            {
                contentId = contentIdentifier,
                contentName = content.Name,
                contentType = content.GetType().Name,
                hasCategories = false,
                message = "This content type does not support categories (does not implement ICategorizable)"
            };
        }

        // Check if content has any categories
        if (categorizableContent.Category == null || !categorizableContent.Category.Any())
        {
            // hasCategories stays true with zero categories, so the flag reports support for
            // categories, not whether any are assigned.
            return new
            {
                contentId = contentIdentifier,
                contentName = content.Name,
                contentType = content.GetType().Name,
                hasCategories = true,
                totalCategories = 0,
                categories = Array.Empty<object>(),
                message = "No categories are assigned to this content"
            };
        }

        // Get category repository to fetch category details
        var categoryList = new List<object>();

        // The content's category list holds integer IDs. Each is looked up on its own so that one
        // bad ID does not fail the whole result.
        foreach (var categoryId in categorizableContent.Category)
        {
            try
            {
                // A null result drops the ID silently, while an exception adds a placeholder
                // flagged error = true. In both cases the raw ID still appears in categoryIds.
                var category = CategoryRepositoryInstance.Value.Get(categoryId);
                if (category != null)
                {
                    categoryList.Add(new
                    {
                        id = category.ID,
                        name = category.Name,
                        description = category.Description,
                        guid = category.GUID,
                        parent = category.Parent != null ? new
                        {
                            id = category.Parent.ID,
                            name = category.Parent.Name
                        } : null
                    });
                }
            }
            catch
            {
                // If category not found, include basic info
                categoryList.Add(new
                {
                    id = categoryId,
                    name = "Unknown",
                    description = "Category not found",
                    error = true
                });
            }
        }

        // categoryIds is the stored list as is, so it can contain IDs with no entry in categories.
        // categoryNames reads the anonymous entries by reflection. Regular entries have no error
        // property, so the lookup yields null and they are kept; placeholders report error as true
        // and are dropped.
        return new
        {
            contentId = contentIdentifier,
            contentName = content.Name,
            contentType = content.GetType().Name,
            hasCategories = true,
            totalCategories = categoryList.Count,
            categories = categoryList,
            categoryIds = categorizableContent.Category.ToList(),
            usage = new
            {
                tip = "These are the categories currently assigned to this content",
                categoryNames = categoryList.Where(c => (bool?)c.GetType().GetProperty("error")?.GetValue(c) != true)
                    .Select(c => c.GetType().GetProperty("name")?.GetValue(c)?.ToString())
                    .ToList()
            }
        };
    }

    /// <summary>
    /// Lists only the direct children of one parent; hasChildren tells the caller whether a child
    /// can be drilled into further.
    /// </summary>
    [McpServerTool(Name = "GetCategoriesByParent")]
    [Description("Get child categories of a specific parent category by parent name, ID, or GUID. Returns all immediate child categories under the specified parent.")]
    [ToolScope(ToolScope.Backoffice, "Categories")]
    public static object GetCategoriesByParent(
        [Description("Parent category identifier: name, ID (integer), or GUID. Use 'root' to get top-level categories.")]
        string parentIdentifier,
        RequestModel? context = null)
    {
        if (string.IsNullOrWhiteSpace(parentIdentifier))
        {
            throw new ArgumentException("Parent identifier is required", nameof(parentIdentifier));
        }

        Category? parentCategory = null;

        // Handle 'root' special case
        if (parentIdentifier.Equals("root", StringComparison.OrdinalIgnoreCase))
        {
            // "root" is checked before any parsing, so the repository root becomes the parent and
            // its direct children are the top-level categories.
            parentCategory = CategoryRepositoryInstance.Value.GetRoot();
        }
        // Try to parse as integer (ID)
        else if (int.TryParse(parentIdentifier, out var categoryId))
        {
            // ID and GUID lookups behave as in GetCategory: a null result falls through to the
            // name search below.
            parentCategory = CategoryRepositoryInstance.Value.Get(categoryId);
        }
        // Try to parse as GUID
        else if (Guid.TryParse(parentIdentifier, out var categoryGuid))
        {
            var root = CategoryRepositoryInstance.Value.GetRoot();
            parentCategory = FindCategoryByGuid(root.Categories, categoryGuid);
        }

        // If not found by ID or GUID, try by name
        if (parentCategory == null)
        {
            var root = CategoryRepositoryInstance.Value.GetRoot();
            parentCategory = FindCategoryByName(root.Categories, parentIdentifier);
        }

        if (parentCategory == null)
        {
            return new
            {
                error = "Parent category not found",
                searchTerm = parentIdentifier,
                suggestion = "Use GetAllCategories or GetCategoryHierarchy to see available categories"
            };
        }

        var childCategories = new List<object>();
        
        // A parent with no child collection yields zero children rather than an error.
        if (parentCategory.Categories != null)
        {
            childCategories = parentCategory.Categories.Cast<Category>().Select(c => new
            {
                id = c.ID,
                name = c.Name,
                description = c.Description,
                guid = c.GUID,
                hasChildren = c.Categories != null && c.Categories.Any()
            }).Cast<object>().ToList();
        }

        // For "root", the reported parent is the repository root's own ID and name.
        return new
        {
            parent = new
            {
                id = parentCategory.ID,
                name = parentCategory.Name
            },
            totalChildren = childCategories.Count,
            children = childCategories
        };
    }

    /// <summary>
    /// Recursively builds a customized category list with hierarchy information.
    /// </summary>
    private static void BuildCategoryList(IEnumerable<Category> categories, List<object> categoryList, int level)
    {
        // Walks the tree in pre-order, adding each category before its children, so a parent
        // always precedes its descendants. For News with child Local, followed by Events, the list
        // is News (0), Local (1), Events (0).
        foreach (var category in categories)
        {
            categoryList.Add(new
            {
                id = category.ID,
                name = category.Name,
                description = category.Description,
                guid = category.GUID,
                level = level,
                hasChildren = category.Categories != null && category.Categories.Any(),
                parent = category.Parent != null ? new { id = category.Parent.ID, name = category.Parent.Name } : null
            });

            // Recursively process child categories
            if (category.Categories != null && category.Categories.Any())
            {
                // Level grows by one per step down, and everything appends to the one shared list,
                // which keeps the order depth-first.
                BuildCategoryList(category.Categories, categoryList, level + 1);
            }
        }
    }

    /// <summary>
    /// Builds a tree structure of categories.
    /// </summary>
    private static List<object> BuildCategoryTree(IEnumerable<Category> categories)
    {
        // Returns one list per level, and each parent holds its children's list under "children".
        var result = new List<object>();

        foreach (var category in categories)
        {
            // Uses a dictionary rather than an anonymous type so the "children" key can be omitted
            // entirely for leaves. A null description becomes an empty string.
            var categoryObject = new Dictionary<string, object?>
            {
                ["id"] = category.ID,
                ["name"] = category.Name,
                ["description"] = category.Description ?? string.Empty,
                ["guid"] = category.GUID
            };

            // Add children if any
            if (category.Categories != null && category.Categories.Any())
            {
                categoryObject["children"] = BuildCategoryTree(category.Categories);
            }

            result.Add(categoryObject);
        }

        return result;
    }

    /// <summary>
    /// Recursively collects all categories in a flat list.
    /// </summary>
    private static void CollectAllCategories(IEnumerable<Category> categories, List<Category> result)
    {
        // Uses the same pre-order walk as BuildCategoryList but collects the Category objects
        // themselves, so callers can filter and project them.
        foreach (var category in categories)
        {
            result.Add(category);

            if (category.Categories != null && category.Categories.Any())
            {
                CollectAllCategories(category.Categories, result);
            }
        }
    }

    /// <summary>
    /// Finds a category by name (case-insensitive, recursive search).
    /// </summary>
    private static Category? FindCategoryByName(IEnumerable<Category> categories, string name)
    {
        // Each parent is checked before its children, and one sibling's whole subtree before the
        // next sibling. With duplicate names, the first one in that order is returned.
        foreach (var category in categories)
        {
            if (category.Name.Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return category;
            }

            // A match found deeper down returns immediately; a null result lets the loop continue
            // with the next sibling.
            if (category.Categories != null && category.Categories.Any())
            {
                var found = FindCategoryByName(category.Categories, name);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Finds a category by GUID (recursive search).
    /// </summary>
    private static Category? FindCategoryByGuid(IEnumerable<Category> categories, Guid guid)
    {
        // Uses the same traversal order as the name search, with exact GUID equality.
        foreach (var category in categories)
        {
            if (category.GUID == guid)
            {
                return category;
            }

            if (category.Categories != null && category.Categories.Any())
            {
                var found = FindCategoryByGuid(category.Categories, guid);
                if (found != null)
                {
                    return found;
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Calculates a match score for search results.
    /// Exact matches score highest, then starts-with, then contains.
    /// </summary>
    private static int CalculateMatchScore(string name, string searchTerm)
    {
        // Both strings are lowercased with invariant rules so the comparisons below ignore case.
        // The checks run from strongest to weakest and return on the first hit: equal gives 100,
        // prefix gives 80, substring gives 50, and anything else gives 10. For the name "Events"
        // and the term "EVE", "events" starts with "eve", so the score is 80.
        var lowerName = name.ToLowerInvariant();
        var lowerSearch = searchTerm.ToLowerInvariant();

        if (lowerName == lowerSearch) return 100;
        if (lowerName.StartsWith(lowerSearch)) return 80;
        if (lowerName.Contains(lowerSearch)) return 50;
        
        return 10;
    }

    /// <summary>
    /// Counts total number of categories including nested ones.
    /// </summary>
    private static int CountCategories(IEnumerable<Category> categories)
    {
        // Counts this level's categories, then adds each subtree's count. Two top-level
        // categories, one of which has three children, give 2 + 3 = 5.
        int count = categories.Count();
        
        foreach (var category in categories)
        {
            if (category.Categories != null && category.Categories.Any())
            {
                count += CountCategories(category.Categories);
            }
        }
        
        return count;
    }

    /// <summary>
    /// Replace mode: the resolved categories become the full set, and any existing category not
    /// named is dropped.
    /// </summary>
    [McpServerTool(Name = "SetContentCategories")]
    [Description("Replace all categories on a CMS page or block with a new set of categories. This removes existing categories and sets the specified ones. Always ask user permission before updating! Category identifiers can be names, IDs, or GUIDs.")]
    [ToolScope(ToolScope.Backoffice, "Update")]
    public static object? SetContentCategories(
        [Description("Content identifier: content ID, content reference, or 'this' for attached content")]
        string contentIdentifier,
        [Description("Array of category identifiers (names, IDs, or GUIDs), e.g., [\"News\", \"Featured\"] or [1, 2, 3]")]
        string categoriesJson,
        [Description("Language code (optional, e.g., 'en', 'sv')")]
        string? language = null,
        RequestModel? context = null)
    {
        // The three write tools differ only in the mode they pass here.
        return UpdateContentCategories(contentIdentifier, categoriesJson, CategoryUpdateMode.Replace, language, context);
    }

    /// <summary>
    /// Add mode: existing categories are kept and the resolved ones are merged in without
    /// duplicates.
    /// </summary>
    [McpServerTool(Name = "AddContentCategories")]
    [Description("Add categories to a CMS page or block while keeping existing categories. Always ask user permission before updating! Category identifiers can be names, IDs, or GUIDs.")]
    [ToolScope(ToolScope.Backoffice, "Update")]
    public static object? AddContentCategories(
        [Description("Content identifier: content ID, content reference, or 'this' for attached content")]
        string contentIdentifier,
        [Description("Array of category identifiers to add (names, IDs, or GUIDs), e.g., [\"News\"] or [1, 2]")]
        string categoriesJson,
        [Description("Language code (optional, e.g., 'en', 'sv')")]
        string? language = null,
        RequestModel? context = null)
    {
        return UpdateContentCategories(contentIdentifier, categoriesJson, CategoryUpdateMode.Add, language, context);
    }

    /// <summary>
    /// Remove mode: only the resolved categories are taken out, and identifiers that are not
    /// assigned are ignored.
    /// </summary>
    [McpServerTool(Name = "RemoveContentCategories")]
    [Description("Remove specific categories from a CMS page or block while keeping other categories. Always ask user permission before updating! Category identifiers can be names, IDs, or GUIDs.")]
    [ToolScope(ToolScope.Backoffice, "Update")]
    public static object? RemoveContentCategories(
        [Description("Content identifier: content ID, content reference, or 'this' for attached content")]
        string contentIdentifier,
        [Description("Array of category identifiers to remove (names, IDs, or GUIDs), e.g., [\"News\"] or [1, 2]")]
        string categoriesJson,
        [Description("Language code (optional, e.g., 'en', 'sv')")]
        string? language = null,
        RequestModel? context = null)
    {
        return UpdateContentCategories(contentIdentifier, categoriesJson, CategoryUpdateMode.Remove, language, context);
    }

    /// <summary>
    /// Selects how the resolved IDs are combined with the content's existing categories.
    /// </summary>
    private enum CategoryUpdateMode
    {
        Replace,
        Add,
        Remove
    }

    /// <summary>
    /// Internal implementation for updating categories based on mode.
    /// </summary>
    private static object? UpdateContentCategories(
        string contentIdentifier,
        string categoriesJson,
        CategoryUpdateMode mode,
        string? language,
        RequestModel? context)
    {
        // Both arguments are checked before any repository or security access.
        if (string.IsNullOrWhiteSpace(contentIdentifier))
        {
            throw new ArgumentException("Content identifier is required", nameof(contentIdentifier));
        }

        if (string.IsNullOrWhiteSpace(categoriesJson))
        {
            throw new ArgumentException("Categories JSON is required", nameof(categoriesJson));
        }

        // Resolve "this" to actual content ID from context
        if (contentIdentifier.Equals("this", StringComparison.OrdinalIgnoreCase))
        {
            // "this" is resolved from the request context exactly as in GetContentCategories.
            if (string.IsNullOrEmpty(context?.ContentId))
            {
                throw new ArgumentException("No content is attached. Use a specific content ID instead of 'this'.");
            }
            contentIdentifier = context.ContentId;
        }

        // Parse categories JSON
        List<string> categoryIdentifiers;
        try
        {
            // The input must be a JSON array of strings or numbers, such as ["News", 5]; a number
            // is taken as its text. A null literal or an empty array both count as no categories.
            categoryIdentifiers = System.Text.Json.JsonSerializer.Deserialize<List<System.Text.Json.JsonElement>>(categoriesJson)?
                .Select(c => c.ValueKind == System.Text.Json.JsonValueKind.Number ? c.GetRawText() : c.GetString()!).ToList() ?? [];
            
            if (categoryIdentifiers.Count == 0)
            {
                throw new Exception("No categories provided");
            }
        }
        catch (Exception ex)
        {
            // Everything thrown inside the try, including the empty-list case, is rethrown with
            // the expected format in the message. An empty array therefore reports as an invalid
            // format, with "No categories provided" as the detail.
            throw new Exception($"Invalid categories JSON format. Expected format: [\"News\", \"Featured\"] or [1, 2, 3]. Error: {ex.Message}");
        }

        // Get content repository
        var contentRepo = ServiceLocator.Current.GetInstance<IContentRepository>();

        // Check edit permissions
        var securityRepository = ServiceLocator.Current.GetInstance<IContentSecurityRepository>();
        // Access is checked against the reference alone, before the content is loaded, so the
        // language argument plays no part in the check.
        var contentReference = new ContentReference(contentIdentifier);
        var readOnlySecurity = securityRepository.Get(contentReference);

        // A user without edit rights gets a tool message rather than an exception, and nothing is
        // loaded or changed.
        if (!readOnlySecurity.HasAccess(PrincipalInfo.CurrentPrincipal, AccessLevel.Edit))
        {
            return new
            {
                type = "tool",
                text = "Access denied. You do not have permission to edit this content. Please contact your administrator if you need edit rights."
            };
        }

        // Handle language-specific versioning
        IContent content;
        if (!string.IsNullOrEmpty(language))
        {
            var culture = new CultureInfo(language);
            if (!contentRepo.TryGet<IContent>(contentReference, culture, out content))
            {
                throw new Exception($"Could not find content with ID '{contentIdentifier}' for language '{language}'");
            }
        }
        else
        {
            if (!contentRepo.TryGet<IContent>(contentReference, out content))
            {
                throw new Exception($"Could not find content with ID '{contentIdentifier}'");
            }
        }

        // Check if content is categorizable
        if (content is not ICategorizable categorizableContent)
        {
            return new
            {
                type = "tool",
                text = $"Cannot update categories: Content '{content.Name}' does not support categories (does not implement ICategorizable)"
            };
        }

        // Create editable version
        var editableContent = content;
        // Content from the repository may be a read-only instance, and a writable clone is needed
        // before its category list can be replaced. The dynamic cast binds CreateWritableClone at
        // run time on the concrete type.
        if (content is IReadOnly readOnlyContent && readOnlyContent.IsReadOnly)
        {
            editableContent = ((dynamic)readOnlyContent).CreateWritableClone() as IContent;
        }

        // If the clone is not IContent, the as-cast yields null and this check throws; it also
        // confirms the clone still exposes a category property.
        if (editableContent is not ICategorizable writableCategorizable)
        {
            throw new Exception("Unable to get writable categorizable content");
        }

        // Resolve all category identifiers to IDs
        var resolvedCategoryIds = new List<int>();
        var failedIdentifiers = new List<string>();

        // Each identifier is resolved on its own, and failures are collected with their reason
        // instead of aborting, so a partly valid list is still applied.
        foreach (var identifier in categoryIdentifiers)
        {
            try
            {
                var categoryId = ResolveCategoryIdentifier(identifier);
                // Only positive IDs are used; a non-positive result is recorded as not found.
                if (categoryId > 0)
                {
                    resolvedCategoryIds.Add(categoryId);
                }
                else
                {
                    failedIdentifiers.Add(identifier + " (not found)");
                }
            }
            catch (Exception ex)
            {
                // The exception message becomes the reason, for example "Sports (Category 'Sports'
                // not found)".
                failedIdentifiers.Add(identifier + " (" + ex.Message + ")");
            }
        }

        // With nothing resolved, Replace and Add throw before any change is made. Remove continues
        // and saves the existing categories, less any duplicates.
        if (resolvedCategoryIds.Count == 0 && mode != CategoryUpdateMode.Remove)
        {
            throw new Exception($"No valid categories found. Failed: {string.Join(", ", failedIdentifiers)}");
        }

        // Get existing categories
        var existingCategories = writableCategorizable.Category?.ToList() ?? [];
        // oldCount is taken before the mode is applied and feeds the "was N" part of the message.
        var oldCount = existingCategories.Count;

        // Apply mode-specific logic
        List<int> finalCategoryIds;
        string operation;

        switch (mode)
        {
            // Replace keeps the resolved order and any duplicates: ["News", "1"], where News has
            // ID 1, gives [1, 1].
            case CategoryUpdateMode.Replace:
                finalCategoryIds = resolvedCategoryIds;
                operation = "Replaced all categories with";
                break;

            case CategoryUpdateMode.Add:
                // Union keeps the existing IDs first, then adds new ones not already present:
                // existing [3, 5] plus [5, 7] gives [3, 5, 7].
                finalCategoryIds = existingCategories.Union(resolvedCategoryIds).ToList();
                operation = "Added categories";
                break;

            case CategoryUpdateMode.Remove:
                // Except drops every listed ID and also removes duplicates: existing [3, 5, 3]
                // minus [5, 7] gives [3], and 7, which was not assigned, is ignored.
                finalCategoryIds = existingCategories.Except(resolvedCategoryIds).ToList();
                operation = "Removed categories";
                break;

            default:
                throw new ArgumentException("Invalid update mode");
        }

        // Update categories
        var newCategoryList = new CategoryList();
        // A new CategoryList is built from the final IDs and assigned in place of the old one.
        foreach (var id in finalCategoryIds)
        {
            newCategoryList.Add(id);
        }
        writableCategorizable.Category = newCategoryList;

        // Save content
        try
        {
            // Saves the clone with edit as the required access level; the returned reference is
            // what the refresh command points to.
            var savedRef = contentRepo.Save(editableContent, EPiServer.DataAccess.SaveAction.Default, AccessLevel.Edit);

            // Get category names for response
            var categoryNames = new List<string>();
            // Names are looked up again after saving, for the message only. IDs whose lookup fails
            // or returns null are left out, so the name list can be shorter than newCount.
            foreach (var id in finalCategoryIds)
            {
                try
                {
                    var category = CategoryRepositoryInstance.Value.Get(id);
                    if (category != null)
                    {
                        categoryNames.Add(category.Name);
                    }
                }
                catch
                {
                    // Ignore category lookup errors
                }
            }

            var languageNote = !string.IsNullOrEmpty(language) ? $" in language '{language}'" : "";
            // For example: "Added categories: News, Events. Content 'Start' now has 2 categories
            // (was 1)." Unresolved identifiers are appended after this.
            var message = $"{operation}: {string.Join(", ", categoryNames)}. " +
                         $"Content '{editableContent.Name}'{languageNote} now has {finalCategoryIds.Count} categories (was {oldCount}).";
            
            if (failedIdentifiers.Count > 0)
            {
                message += $" Failed to resolve: {string.Join(", ", failedIdentifiers)}";
            }

            // The refreshContext command tells the assistant to reload the saved content. Its
            // language is the argument if given, otherwise the request's language, otherwise "en".
            return new
            {
                type = "tool",
                text = message,
                previousCount = oldCount,
                newCount = finalCategoryIds.Count,
                categories = categoryNames,
                failedCategories = failedIdentifiers,
                commands = new[] { new { name = "refreshContext", payload = new { contentId = savedRef, language = language ?? context?.Lang ?? "en" } } }
            };
        }
        catch (Exception ex)
        {
            // Only failures from the save and the message building reach this handler, and they
            // are rewrapped with a save prefix; earlier errors propagate with their own messages.
            throw new Exception($"Failed to save content: {ex.Message}");
        }
    }

    /// <summary>
    /// Resolves a category identifier (name, ID, or GUID) to a category ID.
    /// </summary>
    private static int ResolveCategoryIdentifier(string identifier)
    {
        // Unlike GetCategory, a numeric or GUID string that matches nothing throws at once instead
        // of falling back to a name search. A category whose name parses as a number or a GUID
        // therefore cannot be resolved by that name here.
        if (string.IsNullOrWhiteSpace(identifier))
        {
            throw new ArgumentException("Category identifier cannot be empty");
        }

        // Try to parse as integer (ID)
        if (int.TryParse(identifier, out var categoryId))
        {
            // The ID returned is the one read from the found category, not the parsed input.
            var category = CategoryRepositoryInstance.Value.Get(categoryId);
            if (category != null)
            {
                return category.ID;
            }
            throw new Exception($"Category with ID {categoryId} not found");
        }

        // Try to parse as GUID
        if (Guid.TryParse(identifier, out var categoryGuid))
        {
            // The GUID is searched for through the whole tree, since only integer IDs have a
            // direct repository lookup here.
            var root = CategoryRepositoryInstance.Value.GetRoot();
            var category = FindCategoryByGuid(root.Categories, categoryGuid);
            if (category != null)
            {
                return category.ID;
            }
            throw new Exception($"Category with GUID {categoryGuid} not found");
        }

        // Try by name (exact match, case-insensitive)
        var rootForName = CategoryRepositoryInstance.Value.GetRoot();
        // The name must match in full, ignoring case, so "New" does not match "News".
        var byName = FindCategoryByName(rootForName.Categories, identifier);
        if (byName != null)
        {
            return byName.ID;
        }

        // This message, like the others thrown here, becomes the reason shown in the caller's
        // failed list.
        throw new Exception($"Category '{identifier}' not found");
    }
}
