/*
 * Checks the property converters that turn JSON values into CMS property values and back. Each
 * test resolves the converter for a model property through the registry taken from
 * TestSite.Services and feeds it a parsed JSON element. Failures are exceptions, and their
 * messages are compared. The cases cover content areas, content references, scalar types, category
 * lists and properties marked as ignored.
 */
using System.Reflection;
using System.Text.Json;
using EPiServer.Core;
using Microsoft.Extensions.DependencyInjection;
using Talrinix.Optimizely.AIAssistant.Converters;
using Talrinix.Optimizely.AIAssistant.Host.Models;

namespace Talrinix.Optimizely.AIAssistant.Tests;

public class ConverterTests
{
    /// <summary>
    /// Resolved once for the class; every converter below comes from this one registry.
    /// </summary>
    private static readonly IPropertyConverterRegistry Registry = TestSite.Services.GetRequiredService<IPropertyConverterRegistry>();

    private static PropertyInfo Info<T>(string name) => typeof(T).GetProperty(name)!;

    /// <summary>
    /// The property is looked up twice: once to pick the converter and once as the target it
    /// converts for. Resolve is assumed to find a converter.
    /// </summary>
    private static object? Convert<T>(string name, string json) => Registry.Resolve(Info<T>(name))!.Convert(JsonDocument.Parse(json).RootElement, Info<T>(name));

    /// <summary>
    /// ThrowsAny accepts any exception type, so only the message is checked.
    /// </summary>
    private static string Error<T>(string name, string json) => Assert.ThrowsAny<Exception>(() => Convert<T>(name, json)).Message;

    [Fact]
    public void ContentAreaTakesIdsAndItemObjectsOfAllowedTypesOnly()
    {
        // Items may be id strings, bare numbers or objects with id, tag and roles.
        var area = (ContentArea)Convert<StartPage>("MainContentArea", """["10", 11, {"id":"13","tag":"half","roles":["WebEditors"]}]""")!;
        Assert.Equal(["10", "11", "13"], area.Items.Select(i => i.ContentLink.ToString()));
        Assert.Equal("half", area.Items[2].Tag);
        Assert.Equal(["WebEditors"], area.Items[2].AllowedRoles!);
        // Writing back gives each id as a string, including 11, which was sent as a number, and an
        // object for the item that has a tag and roles.
        Assert.Equal("""["10","11",{"id":"13","tag":"half","roles":["WebEditors"]}]""", Registry.Resolve(Info<StartPage>("MainContentArea"))!.ConvertValueToJson(area, JsonSerializerOptions.Default));

        // Content 6 is a StandardPage, which is not one of the two block types the area allows;
        // the instructions name the same list.
        Assert.Contains("Content 6 is a StandardPage, which 'MainContentArea' does not allow. Allowed types: TeaserBlock, EditorialBlock", Error<StartPage>("MainContentArea", """["10","6"]"""));
        // An item object needs an id, every id must exist, and the value must be a JSON array.
        Assert.Contains("has no id", Error<StartPage>("MainContentArea", """[{"tag":"half"}]"""));
        Assert.Contains("Could not find content with ID: 999", Error<StartPage>("MainContentArea", """["999"]"""));
        Assert.Contains("Expected an array", Error<StartPage>("MainContentArea", "\"10\""));
        Assert.Contains("can only contain these types: TeaserBlock, EditorialBlock.", Registry.Resolve(Info<StartPage>("MainContentArea"))!.GetInstructions(Info<StartPage>("MainContentArea")));
    }

    [Fact]
    public void ContentReferenceChecksFormatExistenceAndAllowedTypes()
    {
        // An empty string clears the reference to null. Content 13 exists but is of a type
        // RelatedPage refuses, while "about-us" is not a reference at all.
        Assert.Equal("8", Convert<StandardPage>("RelatedPage", "\"8\"")!.ToString());
        Assert.Null(Convert<StandardPage>("RelatedPage", "\"\""));
        Assert.Contains("does not allow", Error<StandardPage>("RelatedPage", "\"13\""));
        Assert.Contains("not a valid content reference", Error<StandardPage>("RelatedPage", "\"about-us\""));
        Assert.Contains("Could not find content", Error<TeaserBlock>("Link", "\"999\""));
    }

    [Fact]
    public void ScalarConvertersParseOrExplain()
    {
        // BinaryData has no converter, so Resolve gives null.
        Assert.Null(Registry.Resolve(Info<ImageFile>(nameof(ImageFile.BinaryData))));
        Assert.Equal("<p>x</p>", Convert<StandardPage>("MainBody", "\"<p>x</p>\"")!.ToString());
        // Booleans and whole numbers arrive as strings and are parsed. Null is refused for the
        // bool but gives null for the date.
        Assert.Equal(true, Convert<StandardPage>("HideFromNavigation", "\"true\""));
        Assert.Contains("Expected \"true\" or \"false\"", Error<StandardPage>("HideFromNavigation", "\"yes\""));
        Assert.Contains("needs a value", Error<StandardPage>("HideFromNavigation", "null"));
        Assert.Equal(4, Convert<ArticlePage>("ReadingMinutes", "\"4\""));
        // 3.5 is rejected rather than rounded.
        Assert.Contains("Expected a whole number", Error<ArticlePage>("ReadingMinutes", "3.5"));
        Assert.Equal(new DateTime(2026, 5, 1), Convert<ArticlePage>("ArticleDate", "\"2026-05-01\""));
        Assert.Null(Convert<ArticlePage>("ArticleDate", "null"));
        Assert.Contains("Expected a date", Error<ArticlePage>("ArticleDate", "\"soon\""));
    }

    [Fact]
    public void CategoryListResolvesIdsNamesAndGuidsButNotTheRoot()
    {
        // Category is found through the ICategorizable interface rather than through a page class.
        var category = typeof(ICategorizable).GetProperty(nameof(ICategorizable.Category))!;
        var converter = Registry.Resolve(category)!;
        // The input mixes a number, a name in another case, a GUID and an id given as a string.
        // The repeated 3 is dropped, so the list is 3, 7, 4.
        var list = (CategoryList)converter.Convert(JsonDocument.Parse("""[3, "editors", "a1000000-0000-0000-0000-000000000004", "3"]""").RootElement, category)!;
        Assert.Equal([3, 7, 4], list);
        // The list is written back as a JSON array of numbers.
        Assert.Equal("[3,7,4]", converter.ConvertValueToJson(list, JsonSerializerOptions.Default));
        // Unknown names and ids fail, and so does the root given by name.
        foreach (var unknown in new[] { "[\"Sports\"]", "[1]", "[\"Root\"]", "[99]" })
        {
            Assert.Contains("was not found", Assert.ThrowsAny<Exception>(() => converter.Convert(JsonDocument.Parse(unknown).RootElement, category)).Message);
        }
    }

    [Fact]
    public void IgnoredPropertiesCanNeitherBeReadNorUpdated()
    {
        // InternalNote's converter refuses both directions: its instructions say so, and
        // converting any value throws.
        var note = Info<StandardPage>(nameof(StandardPage.InternalNote));
        Assert.Equal("The property can not be read or updated", Registry.Resolve(note)!.GetInstructions(note));
        Assert.Contains("can not be read or updated", Error<StandardPage>(nameof(StandardPage.InternalNote), "\"x\""));
    }
}
