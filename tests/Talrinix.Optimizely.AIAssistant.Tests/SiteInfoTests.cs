/*
 * Checks the site-information tools against the fixed test site: its enabled languages, its start
 * page and hosts, its registered display options and its visitor groups. Each test calls a tool
 * and turns the result into JSON through TestSite.Json, then reads camel-case properties, so the
 * assertions depend on the web-default naming that the serializer applies.
 */
using Talrinix.Optimizely.AIAssistant.Tools;

namespace Talrinix.Optimizely.AIAssistant.Tests;

public class SiteInfoTests
{
    [Fact]
    public void GetSiteLanguagesListsTheEnabledLanguages()
    {
        var result = TestSite.Json(BuiltinChatTools.GetSiteLanguages());
        Assert.Equal(2, result.GetProperty("totalLanguages").GetInt32());
        // The expected order is en then sv, so this checks the order of the languages as well as
        // which ones appear.
        Assert.Equal(["en", "sv"], result.GetProperty("languages").EnumerateArray().Select(l => l.GetProperty("name").GetString()));
    }

    [Fact]
    public void GetStartPageGivesTheSiteWithItsHosts()
    {
        var result = TestSite.Json(BuiltinChatTools.GetStartPage());
        Assert.Equal(5, result.GetProperty("startPage").GetProperty("id").GetInt32());
        Assert.Equal(2, result.GetProperty("globalAssetsRoot").GetProperty("id").GetInt32());
        var hosts = result.GetProperty("hosts")[0].GetProperty("hosts");
        // The host URLs sit in the first entry of the hosts array, one URL per host, and this is
        // their expected order.
        Assert.Equal(["http://localhost:5000/", "http://sv.localhost:5000/"], hosts.EnumerateArray().Select(h => h.GetProperty("url").GetString()));
    }

    [Fact]
    public void GetAvailableDisplayOptionsListsTheRegisteredOptions()
    {
        var result = TestSite.Json(DisplayOptionTools.GetAvailableDisplayOptions());
        Assert.Equal(2, result.GetProperty("totalDisplayOptions").GetInt32());
        Assert.Equal("half", result.GetProperty("displayOptions")[1].GetProperty("tag").GetString());
    }

    [Fact]
    public void VisitorGroupsAreListedFoundAndRanked()
    {
        var all = TestSite.Json(VisitorGroupTools.GetAllVisitorGroups());
        Assert.Equal(2, all.GetProperty("totalVisitorGroups").GetInt32());
        Assert.Equal(2, all.GetProperty("visitorGroups")[1].GetProperty("criteriaCount").GetInt32());

        var roles = TestSite.Json(VisitorGroupTools.GetVisitorGroupRoles());
        Assert.Equal("Mobile Users", roles.GetProperty("visitorGroups")[0].GetProperty("visitorGroupName").GetString());

        // The lookup takes a name in any letter case or a GUID string. An unknown value comes back
        // as an error property rather than as an exception.
        var byName = TestSite.Json(VisitorGroupTools.GetVisitorGroup("mobile users"));
        Assert.Equal("DeviceCriterion", byName.GetProperty("criteria")[0].GetProperty("type").GetString());
        Assert.Equal("Mobile", byName.GetProperty("criteria")[0].GetProperty("settings").GetProperty("device").GetString());
        var byGuid = TestSite.Json(VisitorGroupTools.GetVisitorGroup("b2000000-0000-0000-0000-000000000002"));
        Assert.Equal("VIP Customers", byGuid.GetProperty("name").GetString());
        var unknown = TestSite.Json(VisitorGroupTools.GetVisitorGroup("Nobody"));
        Assert.Equal("Visitor group not found", unknown.GetProperty("error").GetString());

        // Both groups contain "u" and come back in this order, with scores 50 and 25.
        var search = TestSite.Json(VisitorGroupTools.SearchVisitorGroups("u"));
        Assert.Equal(["Mobile Users", "VIP Customers"], search.GetProperty("matches").EnumerateArray().Select(m => m.GetProperty("name").GetString()));
        Assert.Equal([50, 25], search.GetProperty("matches").EnumerateArray().Select(m => m.GetProperty("matchScore").GetInt32()));
        // A whitespace-only term throws ArgumentException, unlike GetVisitorGroup, which returns
        // an error object.
        Assert.Throws<ArgumentException>(() => VisitorGroupTools.SearchVisitorGroups(" "));
    }
}
