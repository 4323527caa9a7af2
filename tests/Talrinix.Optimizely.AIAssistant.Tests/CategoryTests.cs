/*
 * Exercises CategoryTools against the shared TestSite: listing, lookup and search of the category
 * tree, then adding, removing and replacing the categories of content 22, and the access checks on
 * those updates. Each tool result goes through TestSite.Json before its properties are read. The
 * update test writes only drafts, so later reads of the published 22 still see categories 3 and 7.
 * The principal swap is undone in a finally block because PrincipalInfo.CurrentPrincipal is shared
 * state.
 */
using System.Security.Principal;
using EPiServer.Security;
using Talrinix.Optimizely.AIAssistant.Tools;

namespace Talrinix.Optimizely.AIAssistant.Tests;

public class CategoryTests
{
    [Fact]
    public void CategoriesAreListedAndFoundByIdGuidAndName()
    {
        // The site has six categories, and the hierarchy view counts the same six.
        var all = TestSite.Json(CategoryTools.GetAllCategories());
        Assert.Equal(6, all.GetProperty("totalCategories").GetInt32());
        Assert.Equal(6, TestSite.Json(CategoryTools.GetCategoryHierarchy()).GetProperty("totalCategories").GetInt32());

        // One lookup accepts a numeric id, a GUID or a name; "news" finding News shows that the
        // name match ignores case.
        Assert.Equal("Products", TestSite.Json(CategoryTools.GetCategory("4")).GetProperty("name").GetString());
        Assert.Equal("Developers", TestSite.Json(CategoryTools.GetCategory("a1000000-0000-0000-0000-000000000006")).GetProperty("name").GetString());
        var news = TestSite.Json(CategoryTools.GetCategory("news"));
        Assert.Equal("Topics", news.GetProperty("parent").GetProperty("name").GetString());

        // A partial name matches, so "edit" finds Editors first.
        var search = TestSite.Json(CategoryTools.SearchCategories("edit"));
        Assert.Equal("Editors", search.GetProperty("matches")[0].GetProperty("name").GetString());

        // "root" stands for the top of the tree, whose children are Topics and Audience in that
        // order.
        var top = TestSite.Json(CategoryTools.GetCategoriesByParent("root"));
        Assert.Equal(["Topics", "Audience"], top.GetProperty("children").EnumerateArray().Select(c => c.GetProperty("name").GetString()));
        var children = TestSite.Json(CategoryTools.GetCategoriesByParent("Audience"));
        Assert.Equal(2, children.GetProperty("totalChildren").GetInt32());
    }

    [Fact]
    public void ContentCategoriesAreAddedReplacedAndRemoved()
    {
        // Content 22 starts with categories 3 and 7, which are News and Editors.
        var current = TestSite.Json(CategoryTools.GetContentCategories("22"));
        Assert.Equal([3, 7], current.GetProperty("categoryIds").EnumerateArray().Select(c => c.GetInt32()));

        // News is id 3 and is already present, so only Products (4) is added: newCount is 3, the
        // two existing plus one. The unknown Nope is reported per item instead of failing the
        // call.
        var added = TestSite.Json(CategoryTools.AddContentCategories("22", "[\"Products\", \"News\", \"Nope\"]"));
        Assert.Equal(3, added.GetProperty("newCount").GetInt32());
        Assert.Equal("Nope (Category 'Nope' not found)", added.GetProperty("failedCategories")[0].GetString());
        // A save over the published version stores a new draft; the published one is unchanged.
        var draft = added.GetProperty("commands")[0].GetProperty("payload").GetProperty("contentId");
        // The draft is addressed as "22_{workID}", the id form that selects that version.
        var saved = $"22_{draft.GetProperty("workID").GetInt32()}";
        Assert.Equal([3, 7, 4], TestSite.Json(CategoryTools.GetContentCategories(saved)).GetProperty("categoryIds").EnumerateArray().Select(c => c.GetInt32()));
        Assert.Equal(2, TestSite.Json(CategoryTools.GetContentCategories("22")).GetProperty("totalCategories").GetInt32());

        // Ids given as strings and GUIDs both work for removal: dropping 7 and Products (GUID
        // ending in 4) leaves only News.
        var removed = TestSite.Json(CategoryTools.RemoveContentCategories(saved, "[\"7\", \"a1000000-0000-0000-0000-000000000004\"]"));
        Assert.Equal(["News"], removed.GetProperty("categories").EnumerateArray().Select(c => c.GetString()));
        // Replacing News with Developers keeps the count at 1, as the message states.
        var replaced = TestSite.Json(CategoryTools.SetContentCategories(saved, "[\"Developers\"]"));
        Assert.Equal("Replaced all categories with: Developers. Content 'Careers' now has 1 categories (was 1).", replaced.GetProperty("text").GetString());
        // Plain JSON numbers are accepted too, and new categories are appended after the existing
        // Developers.
        var byNumber = TestSite.Json(CategoryTools.AddContentCategories(saved, "[4, \"News\"]"));
        Assert.Equal(["Developers", "Products", "News"], byNumber.GetProperty("categories").EnumerateArray().Select(c => c.GetString()));

        // An empty list, or one whose every name is unknown, throws instead of returning a result.
        var empty = Assert.Throws<Exception>(() => CategoryTools.SetContentCategories("22", "[]"));
        Assert.Contains("No categories provided", empty.Message);
        Assert.Throws<Exception>(() => CategoryTools.SetContentCategories("22", "[\"Nope\"]"));
    }

    [Fact]
    public void UpdatingCategoriesNeedsEditAccess()
    {
        // Content 14 refuses even the editor, and the refusal comes back as text starting with
        // "Access denied." rather than as an exception.
        var denied = TestSite.Json(CategoryTools.AddContentCategories("14", "[\"News\"]"));
        Assert.StartsWith("Access denied.", denied.GetProperty("text").GetString());

        // The editor principal is kept and put back in finally, so a failed assertion cannot leave
        // the other tests running as the visitor.
        var editor = PrincipalInfo.CurrentPrincipal;
        try
        {
            // A principal with no roles may not edit 22, which the editor could change above.
            PrincipalInfo.CurrentPrincipal = new GenericPrincipal(new GenericIdentity("visitor"), []);
            denied = TestSite.Json(CategoryTools.SetContentCategories("22", "[\"News\"]"));
            Assert.StartsWith("Access denied.", denied.GetProperty("text").GetString());
        }
        finally
        {
            PrincipalInfo.CurrentPrincipal = editor;
        }
    }
}
