/*
 * Drives the built-in chat and create tools against the TestSite content tree. The tests cover
 * reading content and single properties, finding content by name, URL and parent, and listing
 * recent content. They also cover describing properties and types and creating pages and blocks.
 * Most tools return JSON text, which the helpers parse and pick apart by property name. Value
 * re-serializes a property's JSON value so that expected strings can be written compactly. Content
 * ids such as 6 (About us), 7 (News), 8 (Big launch) and 14 (a page the editor may not change)
 * come from the test site.
 */
using System.Text.Json;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.DependencyInjection;
using Talrinix.Optimizely.AIAssistant.Host.Models;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Services;
using Talrinix.Optimizely.AIAssistant.Tools;
using static Talrinix.Optimizely.AIAssistant.Tools.BuiltinCreateChatTools;
using static Talrinix.Optimizely.AIAssistant.Tools.BuiltinTools;

namespace Talrinix.Optimizely.AIAssistant.Tests;

public class ContentTests
{
    /// <summary>
    /// Evaluated only so that the test site's services exist before the static tools below run; the
    /// value is discarded.
    /// </summary>
    public ContentTests() => _ = TestSite.Services;

    private static JsonElement Parse(string json) => JsonDocument.Parse(json).RootElement;

    /// <summary>
    /// Tools return object; this casts the result to string, so it throws when a tool gives a
    /// non-string result.
    /// </summary>
    private static string Name(object? result) => Parse((string)result!).GetProperty("name").GetString()!;

    private static string[] Names(IEnumerable<string> items) => items.Select(Name).ToArray();

    /// <summary>
    /// Returns the first entry of the result's properties array whose name matches; First throws
    /// when none does.
    /// </summary>
    private static JsonElement Property(object result, string name) =>
        TestSite.Json(result).GetProperty("properties").EnumerateArray().First(p => p.GetProperty("name").GetString() == name);

    // A property's value is JSON text; compared compactly.
    private static string Value(object result, string name) => JsonSerializer.Serialize(Parse(Property(result, name).GetProperty("value").GetString()!));

    /// <summary>
    /// Looks up a content type's id by its model class, so the tests don't depend on the ids the
    /// site assigns. Throws if T is not registered.
    /// </summary>
    private static int TypeId<T>() => TestSite.Services.GetRequiredService<IContentTypeRepository>().List().First(t => t.ModelType == typeof(T)).ID;

    [Fact]
    public void GetContentByIdAndGetThisContentReadContentAndProperties()
    {
        // The whole content comes back as JSON, with the content area listed as items carrying an
        // id, a display tag and roles.
        var about = Parse((string)GetContentById("6")).GetProperty("properties");
        Assert.Equal("<p>We build <a href=\"/news/\">things</a>.</p>", about.GetProperty("MainBody").GetString());
        Assert.Equal("""[{"id":"10","tag":"half","roles":["WebEditors"]}]""", about.GetProperty("MainContentArea").GetRawText());
        // RequestModel.Lang picks the Swedish version, and IsHtml = false gives MainBody as plain
        // text without tags.
        Assert.Equal("Om oss", Name(GetContentById("6", null, new RequestModel { Lang = "sv" })));
        Assert.Equal("We build things.", GetContentById("6", "MainBody", new RequestModel { IsHtml = false }));
        // The property also matches by its display form "Main body", and an unknown name falls
        // back to the whole content.
        Assert.Equal("<p>We build <a href=\"/news/\">things</a>.</p>", GetContentById("6", "Main body"));
        Assert.Equal("About us", Name(GetContentById("6", "NoSuchProperty")));
        // "this" is resolved from RequestModel.ContentId. With any other text, GetThisContent
        // searches by name and returns a list of results instead of one.
        Assert.Equal("News", Name(GetContentById("this", null, new RequestModel { ContentId = "7" })));
        Assert.Equal("About us", Name(GetThisContent("this", new RequestModel { ContentId = "6" })));
        Assert.Equal(["Our team"], Names((IEnumerable<string>)GetThisContent("Our team", null!)));

        // InternalNote is an ignored property: it is left out of the text of the whole object and
        // gives an empty string when asked for by name.
        var page = new StandardPage { Heading = "Shown", InternalNote = "Secret" };
        Assert.DoesNotContain("Secret", AIHelperService.GetContentFromObject(page));
        Assert.Equal("", AIHelperService.GetContentFromObject(page, "InternalNote", true));
    }

    [Fact]
    public void LookupToolsFindContentByNameUrlAndParent()
    {
        // The match is on part of the name. Other pages may also contain "ou", so only these two
        // are compared.
        Assert.Equal(["About us", "Our team"], Names(GetContentByName("ou")).Where(n => n is "About us" or "Our team"));
        // With no match, the content in the request context (7, News) is returned.
        Assert.Equal(["News"], Names(GetContentByName("no such page", new RequestModel { ContentId = "7" })));
        // Both a site-relative path and an absolute URL on the site's host resolve, and an unknown
        // path gives null.
        Assert.Equal("About us", Name(FindByUrl("/about-us/")));
        Assert.Equal("Big launch", Name(FindByUrl("http://localhost:5000/news/big-launch/")));
        Assert.Null(FindByUrl("/no-such-page/"));

        // The parent can be given by id, by URL or by a partial name. Only the first children are
        // checked, in the order the tool returns them.
        var context = new RequestModel { ContentId = "5" };
        Assert.Equal(["About us", "News", "Terms", "Coming soon"], Names(GetChildContent("5", context)).Take(4));
        Assert.Equal("Big launch", Names(GetChildContent("/news/", context)).First());
        Assert.Equal(["Our team"], Names(GetChildContent("About", context)));
    }

    [Fact]
    public void GetLatestPublishedContentFiltersByDateTypeAndCount()
    {
        // Collects the distinct content type names of the results, sorted, so the checks don't
        // depend on how many items come back or in which order.
        string[] Types(string from, string type = "all", int max = 20) =>
            GetLatestPublishedContent(from, type, max).Select(s => Parse(s).GetProperty("contentType").GetString()!).Distinct().Order().ToArray();

        // The from argument takes a relative span such as "7days" or a date, and a date in the
        // future leaves nothing.
        Assert.Contains("ArticlePage", Types("7days"));
        Assert.Empty(Types("2099-01-01"));
        // The type filter takes a group (page, block, image) or a single type name, matched
        // regardless of case.
        Assert.Equal(["ArticlePage", "StandardPage"], Types("7days", "page"));
        Assert.Equal(["EditorialBlock", "TeaserBlock"], Types("7days", "block"));
        Assert.Equal(["ImageFile"], Types("7days", "image"));
        // Only one image was published within the span.
        Assert.Single(GetLatestPublishedContent("7days", "image"));
        Assert.Equal(["ArticlePage"], Types("7days", "articlepage"));
        // The last argument caps the number of results.
        Assert.Equal(2, GetLatestPublishedContent("7days", "all", 2).Count());
    }

    [Fact]
    public void GetContentPropertiesGivesValuesInstructionsSchemaAndState()
    {
        // Content 6 is published with no pending draft, and its URL is absolute, starting with the
        // site URL.
        var about = BuiltinChatTools.GetContentProperties("6");
        var json = TestSite.Json(about);
        Assert.False(json.GetProperty("isDraft").GetBoolean());
        Assert.True(json.GetProperty("isPublished").GetBoolean());
        Assert.Equal("http://localhost:5000/about-us/", json.GetProperty("url").GetString());
        // Values are JSON text: a string is quoted and the category list is an array of numbers.
        Assert.Equal("\"About us\"", Value(about, "Heading"));
        Assert.Equal("[3,7]", Value(about, "Category"));
        // Instructions and a JSON schema describe each property; the ignored InternalNote gets a
        // fixed notice as its instructions.
        Assert.EndsWith("allowedTypes: StandardPage,ArticlePage", Property(about, "RelatedPage").GetProperty("instructions").GetString());
        Assert.Equal("array", Parse(Property(about, "MainContentArea").GetProperty("jsonSchema").GetString()!).GetProperty("type").GetString());
        Assert.Equal("The property can not be read or updated", Property(about, "InternalNote").GetProperty("instructions").GetString());

        // Asking for content 8 with the second argument true gives its draft, and the heading is
        // read from that draft.
        var launch = BuiltinChatTools.GetContentProperties("8", true, "en");
        Assert.True(TestSite.Json(launch).GetProperty("isDraft").GetBoolean());
        Assert.Equal("\"The big launch\"", Value(launch, "Heading"));
        Assert.Equal("\"Company logo\"", Value(BuiltinChatImageTools.GetImageProperties("12")!, "AltText"));
    }

    [Fact]
    public void DiscoveryToolsListTypesLocationsAndSchema()
    {
        // Reads the technical names of the offered types from the data envelope these tools
        // return, sorted.
        static string[] Types(object result) => TestSite.Json(result).GetProperty("data").GetProperty("availableTypes").EnumerateArray()
            .Select(t => t.GetProperty("technicalName").GetString()!).Order().ToArray();

        Assert.Equal(["ArticlePage", "StandardPage"], Types(GetAvailablePageTypes("5")));
        // No page type may be created under 14.
        Assert.Empty(Types(GetAvailablePageTypes("14")));
        Assert.Equal(["EditorialBlock", "TeaserBlock"], Types(GetAvailableBlockTypes("2")));
        // The location and the search text narrow the block types down to TeaserBlock.
        Assert.Equal(["TeaserBlock"], Types(GetAvailableBlockTypes("6", "contentAssets", "teaser")));
        // Content 6 offers two storage locations, ids 2 and 6.
        var locations = TestSite.Json(GetAssetFolderInfo("6")).GetProperty("data").GetProperty("storageOptions");
        Assert.Equal(["2", "6"], locations.EnumerateArray().Select(l => l.GetProperty("locationId").GetString()));

        // Gets the schema of StandardPage below 5, keyed by property name. RelatedPage lists the
        // types it accepts, and InternalNote is flagged as ignored.
        var schema = TestSite.Json(GetContentTypeSchema(TypeId<StandardPage>(), "5")).GetProperty("data").GetProperty("properties")
            .EnumerateArray().ToDictionary(p => p.GetProperty("name").GetString()!);
        Assert.Equal("""["StandardPage","ArticlePage"]""", schema["RelatedPage"].GetProperty("allowedTypes").GetRawText());
        Assert.True(schema["InternalNote"].GetProperty("aiIgnored").GetBoolean());
        // StartPage may not be created below 5, which the tool reports as an error code rather
        // than as an exception.
        Assert.Equal("ContentTypeNotAllowed", TestSite.Json(GetContentTypeSchema(TypeId<StartPage>(), "5")).GetProperty("code").GetString());
    }

    [Fact]
    public void CreatePageAndCreateBlockSaveDraftsWithConvertedProperties()
    {
        // Properties are given as a JSON array of name and value pairs. The content area mixes a
        // bare id with an item object that has a tag.
        var page = TestSite.Json(CreatePage("9", TypeId<StandardPage>(), "Created page", "en", """
            [{"propertyName":"Heading","value":"Page by a test"},{"propertyName":"MainBody","value":"<p>Body</p>"},
             {"propertyName":"MainContentArea","value":["10",{"id":"11","tag":"full"}]},{"propertyName":"RelatedPage","value":"8"}]
            """));
        Assert.True(page.GetProperty("success").GetBoolean(), page.ToString());
        // The new page is saved as a draft, and its values read back unchanged, with the content
        // reference given as its id text.
        var draft = BuiltinChatTools.GetContentProperties(page.GetProperty("data").GetProperty("contentId").GetString()!);
        Assert.True(TestSite.Json(draft).GetProperty("isDraft").GetBoolean());
        Assert.Equal("\"Page by a test\"", Value(draft, "Heading"));
        Assert.Equal("<p>Body</p>", Parse(Property(draft, "MainBody").GetProperty("value").GetString()!).GetString());
        Assert.Equal("""["10",{"id":"11","tag":"full"}]""", Value(draft, "MainContentArea"));
        Assert.Equal("\"8\"", Value(draft, "RelatedPage"));

        // A block in contentAssets takes its Link as the number 6, which is stored and read back
        // as the string "6".
        var block = TestSite.Json(CreateBlock("9", TypeId<TeaserBlock>(), "Created block", "en", "contentAssets",
            """[{"propertyName":"Heading","value":"Block by a test"},{"propertyName":"Link","value":6}]"""));
        Assert.True(block.GetProperty("success").GetBoolean(), block.ToString());
        var blockDraft = BuiltinChatTools.GetContentProperties(block.GetProperty("data").GetProperty("contentId").GetString()!);
        Assert.Equal("\"Block by a test\"", Value(blockDraft, "Heading"));
        Assert.Equal("\"6\"", Value(blockDraft, "Link"));

        // Tries to create a StandardPage and returns the failure as "code: text".
        string Fails(string parent, string language, string json)
        {
            var result = TestSite.Json(CreatePage(parent, TypeId<StandardPage>(), "Refused page", language, json));
            return result.GetProperty("code").GetString() + ": " + result.GetProperty("text").GetString();
        }

        // An unknown property, a system property such as Name, a reference to a disallowed type, a
        // refused language and a parent the editor may not change each fail with their own code.
        Assert.Equal("InvalidProperty: Property 'NoSuchProperty' not found.", Fails("9", "en", """[{"propertyName":"NoSuchProperty","value":"x"}]"""));
        Assert.Equal("InvalidProperty: Cannot set system property 'Name'.", Fails("9", "en", """[{"propertyName":"Name","value":"x"}]"""));
        Assert.Contains("Content 10 is a TeaserBlock, which 'RelatedPage' does not allow", Fails("9", "en", """[{"propertyName":"RelatedPage","value":"10"}]"""));
        Assert.StartsWith("InvalidLanguage:", Fails("9", "de", "[]"));
        Assert.StartsWith("AccessDenied:", Fails("14", "en", "[]"));
        Assert.Equal("AccessDenied", TestSite.Json(CreateBlock("14", TypeId<TeaserBlock>(), "Refused block", "en", "contentAssets")).GetProperty("code").GetString());
    }
}
