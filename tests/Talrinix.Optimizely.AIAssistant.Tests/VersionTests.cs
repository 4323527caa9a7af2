/*
 * Covers how a content version is chosen from an id, a versioned reference, a URL or the editor's
 * request context. Also covers the tools that list, open, translate, publish and schedule
 * versions. Helper.GetContentAndVersion is the shared resolver: it returns the content, the chosen
 * version and the culture, and the tool tests depend on its choices. The content ids used here (6,
 * 8, 14, 15, 20, 21) come from the test site. Tests that publish or add languages change that
 * content for the rest of the run, because every test shares one site.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using Microsoft.Extensions.DependencyInjection;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Tools;

namespace Talrinix.Optimizely.AIAssistant.Tests;

public class VersionTests
{
    /// <summary>
    /// Lists every version of one content item in all languages, in the order the repository
    /// returns them.
    /// </summary>
    private static List<ContentVersion> Versions(string id) =>
        TestSite.Services.GetRequiredService<IContentVersionRepository>().List(new ContentReference(id)).ToList();

    /// <summary>
    /// Takes a versioned reference such as 20_5 and looks up that version among the item's versions
    /// by its full reference. Returns the version's status name.
    /// </summary>
    private static string Status(string reference) =>
        Versions(reference.Split('_')[0]).Single(v => v.ContentLink.ToString() == reference).Status.ToString();

    [Fact]
    public void GetContentAndVersionChoosesTheVersion()
    {
        var versions = Versions("6");
        var english = versions.Single(v => v.LanguageBranch == "en");

        // An id alone: the master language's version, the content at it and its language.
        var (content, version, culture) = Helper.GetContentAndVersion("6", null, null);
        Assert.Equal("About us", content!.Name);
        Assert.Equal((english.ContentLink, english.ContentLink), (version!.ContentLink, content.ContentLink));
        Assert.Equal("en", culture!.Name);

        // The request's language loads the content in it and picks that language's version, as a
        // language argument does; the content is reloaded at the version.
        (content, _, culture) = Helper.GetContentAndVersion("6", null, new RequestModel { Lang = "sv" });
        Assert.Equal(("Om oss", "sv"), (content!.Name, culture!.Name));
        (content, version, _) = Helper.GetContentAndVersion("6", null, new RequestModel { Lang = "en" });
        // A request language of en gives the English version, the same as an id alone.
        Assert.Equal((english.ContentLink, english.ContentLink), (version!.ContentLink, content!.ContentLink));
        (content, version, _) = Helper.GetContentAndVersion("6", "sv", new RequestModel { Lang = "en" });
        // An explicit language argument wins over the request's language.
        Assert.Equal(("Om oss", "sv"), (content!.Name, version!.LanguageBranch));
        // The content link equals the version link, so the content returned is that version.
        Assert.Equal(version.ContentLink, content.ContentLink);

        // An id with a work id, and a URL, name the version.
        (content, version, _) = Helper.GetContentAndVersion(english.ContentLink.ToString(), null, null);
        // A reference with a work id picks exactly that version.
        Assert.Equal(english.ContentLink, version!.ContentLink);
        (content, version, culture) = Helper.GetContentAndVersion("http://localhost:5000/sv/om-oss/", "sv", null);
        Assert.Equal(("Om oss", "sv"), (content!.Name, culture!.Name));

        // A work id that is not listed falls back to the first listed version, with the content at it.
        (content, version, _) = Helper.GetContentAndVersion("6_99999", "sv", null);
        // versions[0] is expected whatever its language, even though sv was asked for.
        Assert.Equal(versions[0].ContentLink, version!.ContentLink);
        Assert.Equal(version.ContentLink, content!.ContentLink);

        // A missing id throws a plain Exception whose message uses the culture's display name.
        var missing = Assert.Throws<Exception>(() => Helper.GetContentAndVersion("999", "sv", null));
        Assert.StartsWith("Could not find content with ID: 999 for language 'Swedish'", missing.Message);
        // A null id raises ArgumentNullException instead of the missing-content message.
        Assert.Throws<ArgumentNullException>(() => Helper.GetContentAndVersion(null, null, null));
    }

    [Fact]
    public void OpenContentVersionOpensTheChosenVersion()
    {
        // The English URL path with language sv still opens content 6 in Swedish.
        var result = TestSite.Json(BuiltinChatTools.OpenContentVersion("/about-us/", "sv"));
        Assert.StartsWith("Opening Om oss (version ", result.GetProperty("text").GetString());
        // The client command carries the content reference and the language to open.
        var payload = result.GetProperty("commands")[0].GetProperty("payload");
        Assert.Equal(6, payload.GetProperty("contentId").GetProperty("id").GetInt32());
        Assert.Equal("sv", payload.GetProperty("language").GetString());

        // The request context names content 8 as the current content.
        var context = new RequestModel { ContentId = "8" };
        Assert.Equal("Big launch", Helper.GetContentAndVersion("8", null, context).content!.Name);
        // The word this stands for the request's content.
        Assert.Contains("Big launch", TestSite.Json(BuiltinChatTools.OpenContentVersion("this", null, context)).GetProperty("text").GetString());
    }

    [Fact]
    public void GetIContentVersionsListsNewestFirst()
    {
        var all = TestSite.Json(BuiltinChatTools.GetIContentVersions("8"));
        // Newest first: the checked-out draft comes before the published version.
        Assert.Equal(["CheckedOut", "Published"], all.GetProperty("versions").EnumerateArray().Select(v => v.GetProperty("status").GetString()));
        Assert.Equal("ArticlePage", all.GetProperty("contentType").GetString());

        var swedish = TestSite.Json(BuiltinChatTools.GetIContentVersions("6", "sv"));
        Assert.Equal("Om oss", swedish.GetProperty("contentName").GetString());
        // A language argument limits the list to that language branch.
        Assert.Equal(["sv"], swedish.GetProperty("versions").EnumerateArray().Select(v => v.GetProperty("language").GetString()));

        var first = Versions("8").Last().ContentLink.ToString();
        // A versioned reference is accepted, and the third argument caps the number of versions
        // returned.
        var one = TestSite.Json(BuiltinChatTools.GetIContentVersions(first, null, 1));
        Assert.Equal(1, one.GetProperty("totalVersionsReturned").GetInt32());
        // Content 15 in Swedish cannot be resolved, and the tool throws instead of returning an
        // error object.
        Assert.Throws<Exception>(() => BuiltinChatTools.GetIContentVersions("15", "sv"));
    }

    [Fact]
    public void CreateLanguageVersionAddsADraftBranch()
    {
        var result = TestSite.Json(BuiltinPublishChatTools.CreateLanguageVersion("21", "Evenemang", "sv"));
        Assert.Equal("Successfully created language version 'Swedish' for content 'Events'. The new version is saved as a draft and ready for translation.", result.GetProperty("text").GetString());
        var branch = Versions("21").Single(v => v.LanguageBranch == "sv");
        // The new branch is a checked-out draft and is not the master language.
        Assert.Equal(("Evenemang", VersionStatus.CheckedOut, false), (branch.Name, branch.Status, branch.IsMasterLanguageBranch));

        // Repeating the call returns a message and does not create a second branch.
        var again = TestSite.Json(BuiltinPublishChatTools.CreateLanguageVersion("21", "Evenemang", "sv"));
        Assert.Equal("Language version 'Swedish' already exists for content 'Events'. Use translation tools to update the existing content.", again.GetProperty("text").GetString());
        // A language that is not enabled throws, whereas access denial on content 14 comes back as
        // text.
        Assert.StartsWith("Language 'de' is not enabled", Assert.Throws<Exception>(() => BuiltinPublishChatTools.CreateLanguageVersion("21", "x", "de")).Message);
        Assert.StartsWith("Access denied.", TestSite.Json(BuiltinPublishChatTools.CreateLanguageVersion("14", "Villkor", "sv")).GetProperty("text").GetString());
    }

    [Fact]
    public void PublishUnpublishAndSchedule()
    {
        // versions[0] is taken as the draft and versions[1] as the published version of content
        // 20.
        var versions = Versions("20");
        var (draft, published) = (versions[0].ContentLink.ToString(), versions[1].ContentLink.ToString());

        var result = TestSite.Json(BuiltinPublishChatTools.PublishOrUnpublishContent(draft, "publish"));
        Assert.Equal("Successfully published content 'Press release' in language 'English'", result.GetProperty("text").GetString());
        // Publishing the draft moves the earlier published version to PreviouslyPublished.
        Assert.Equal(("Published", "PreviouslyPublished"), (Status(draft), Status(published)));
        // A second publish is reported as already done, not repeated.
        Assert.EndsWith("is already published", TestSite.Json(BuiltinPublishChatTools.PublishOrUnpublishContent(draft, "publish")).GetProperty("text").GetString());

        // Unpublishing by bare id acts on the current published version, which is the former
        // draft.
        TestSite.Json(BuiltinPublishChatTools.PublishOrUnpublishContent("20", "unpublish"));
        Assert.Equal("PreviouslyPublished", Status(draft));
        Assert.EndsWith("is not currently published", TestSite.Json(BuiltinPublishChatTools.PublishOrUnpublishContent(draft, "unpublish")).GetProperty("text").GetString());

        // Three days ahead at 10:00 with whole seconds, so the sortable s format round-trips and
        // the message text can be matched exactly.
        var date = DateTime.Now.AddDays(3).Date.AddHours(10);
        // The action matches regardless of letter case.
        result = TestSite.Json(BuiltinPublishChatTools.PublishOrUnpublishContent(draft, "Publish", null, date.ToString("s")));
        Assert.EndsWith($"for publication on {date:yyyy-MM-dd HH:mm:ss}", result.GetProperty("text").GetString());
        var scheduled = result.GetProperty("commands")[0].GetProperty("payload").GetProperty("contentId");
        // Scheduling produces a version whose work id comes from the command payload, and that
        // versioned reference is then checked.
        var check = TestSite.Json(BuiltinPublishChatTools.CheckScheduledPublish($"20_{scheduled.GetProperty("workID").GetInt32()}"));
        Assert.True(check.GetProperty("hasScheduledPublish").GetBoolean());
        Assert.Equal(("DelayedPublish", date.ToString("yyyy-MM-dd HH:mm:ss")), (check.GetProperty("status").GetString(), check.GetProperty("startPublish").GetString()));

        // A past date throws, and so does any action other than publish or unpublish; access
        // denial is returned as text instead.
        Assert.StartsWith("Scheduled publish date must be in the future", Assert.Throws<Exception>(() => BuiltinPublishChatTools.PublishOrUnpublishContent("20", "publish", null, "2020-01-01T10:00:00")).Message);
        Assert.Equal("Invalid action. Must be 'publish' or 'unpublish'", Assert.Throws<Exception>(() => BuiltinPublishChatTools.PublishOrUnpublishContent("20", "delete")).Message);
        Assert.StartsWith("Access denied.", TestSite.Json(BuiltinPublishChatTools.PublishOrUnpublishContent("14", "unpublish")).GetProperty("text").GetString());
    }
}
