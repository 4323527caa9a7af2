/*
 * Runs the assistant and quick-instruction stores through the chat tools and reads back what they
 * saved, along with the AI instruction files, which are served embedded or from a configured
 * folder. All tests share one service provider and its stores, so each test uses names with its
 * own prefix and filters listings by that prefix instead of expecting an empty store. Calls run as
 * the signed-in test user, editor. TestSite.AsAdmin wraps the calls that need the WebAdmins role,
 * such as changes to organization-wide records.
 */
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Talrinix.Optimizely.AIAssistant.Enums;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Stores;
using Talrinix.Optimizely.AIAssistant.Tools;

namespace Talrinix.Optimizely.AIAssistant.Tests;

public class StoreTests
{
    /// <summary>
    /// Resolved from the same provider the tools use, so records saved by a tool are visible here.
    /// </summary>
    private static AssistantStore Assistants => TestSite.Services.GetRequiredService<AssistantStore>();

    private static InstructionStore QuickInstructions => TestSite.Services.GetRequiredService<InstructionStore>();

    /// <summary>
    /// These tools report success and refusal alike in a text property, so failures are checked by
    /// their message rather than by an exception.
    /// </summary>
    private static string Text(object result) => TestSite.Json(result).GetProperty("text").GetString()!;

    [Fact]
    public void CreateAssistantSavesOrganizationAndPersonalAssistants()
    {
        Assert.Equal("Assistant 'Org helper' created successfully", Text(BuiltinChatTools.CreateAssistant("Org helper", "Shared", "Be kind")));
        // Creates a Personal assistant with sort order 3. No owner is passed; the next lines
        // expect the signed-in user as owner.
        BuiltinChatTools.CreateAssistant("Own helper", "Mine", "Be short", "Personal", 3);

        var shared = Assistants.GetByName("Org helper")!;
        // An organization assistant is saved with an empty username, meaning it has no owner.
        Assert.Equal(("Organization", "", "Be kind"), (shared.Type, shared.Username, shared.Instructions));
        var own = Assistants.GetByName("Own helper")!;
        Assert.Equal(("Personal", "editor", 3), (own.Type, own.Username, own.SortOrder));
    }

    [Fact]
    public void GetAssistantsListsSharedAndOwnSortedAndHidesOtherUsersPersonalOnes()
    {
        // These are created in the reverse of the expected order, so the listing order cannot come
        // from insertion; the sort orders 1000 and 1001 decide it.
        BuiltinChatTools.CreateAssistant("List second", "Shared", "Two", sortOrder: 1001);
        BuiltinChatTools.CreateAssistant("List first", "Mine", "One", "Personal", 1000);
        // Saved straight to the store to get a personal assistant owned by another user, since the
        // create tool assigns the signed-in user.
        Assistants.Save(new AssistantDTO { Name = "List hidden", ShortDescription = "Theirs", Instructions = "x", Type = "Personal", SortOrder = 1000, Username = "someone" });

        var names = TestSite.Json(BuiltinChatTools.GetAssistants()).GetProperty("assistants").EnumerateArray()
            .Select(a => a.GetProperty("name").GetString()).Where(n => n!.StartsWith("List ")).ToList();
        Assert.Equal(["List first", "List second"], names);
        // Another user's personal assistant can't be updated even though its name is known, and
        // the next line checks the record is unchanged.
        Assert.Contains("do not have permission", Text(BuiltinChatTools.UpdateAssistant("List hidden", instructions: "Mine now")));
        Assert.Equal("x", Assistants.GetByName("List hidden")!.Instructions);
    }

    [Fact]
    public void UpdateAssistantRenamesWithoutLeavingTheOldRecordAndSetsSortOrder()
    {
        BuiltinChatTools.CreateAssistant("Rename me", "Old", "Old prompt");

        // Renaming an organization assistant needs the admin role. The tool returns the updated
        // record under an assistant property.
        Assert.Equal("Renamed", TestSite.Json(TestSite.AsAdmin(() => BuiltinChatTools.UpdateAssistant("Rename me", "Renamed", sortOrder: 7))).GetProperty("assistant").GetProperty("name").GetString());
        // The old name must be gone: a rename replaces the record and does not leave a second one
        // beside it.
        Assert.Null(Assistants.GetByName("Rename me"));
        var renamed = Assert.Single(Assistants.GetAll(), a => a.Name == "Renamed");
        // Fields not passed to the update keep their values.
        Assert.Equal(("Old", "Old prompt", 7), (renamed.ShortDescription, renamed.Instructions, renamed.SortOrder));
    }

    [Fact]
    public void DuplicateAndInvalidValuesAreRefused()
    {
        BuiltinChatTools.CreateAssistant("Taken", "One", "One");
        BuiltinChatTools.CreateAssistant("Free", "Two", "Two");
        // A name clash is refused on create, and also when an update would rename onto an existing
        // name.
        Assert.Contains("already exists", Text(BuiltinChatTools.CreateAssistant("Taken", "Again", "Again")));
        Assert.Contains("already exists", Text(TestSite.AsAdmin(() => BuiltinChatTools.UpdateAssistant("Free", "Taken"))));
        // Type must be Organization or Personal; any other value is refused with this message.
        Assert.Equal("Type must be either 'Organization' or 'Personal'", Text(BuiltinChatTools.CreateAssistant("Team helper", "x", "x", "Team")));
        // The refused create did not add a second Taken record.
        Assert.Single(Assistants.GetAll(), a => a.Name == "Taken");

        // An unknown area or type is refused by message, and the next check shows that nothing was
        // saved.
        Assert.StartsWith("Invalid instruction area", Text(BuiltinChatTools.CreateQuickInstruction("Bad area", "x", "x", "Everywhere")));
        Assert.StartsWith("Invalid instruction type", Text(BuiltinChatTools.CreateQuickInstruction("Bad type", "x", "x", "Chat", "Team")));
        Assert.DoesNotContain(QuickInstructions.GetAll(), i => i.Name.StartsWith("Bad "));
    }

    [Fact]
    public void OnlyAdminsUpdateOrganizationAssistantsAndInstructions()
    {
        BuiltinChatTools.CreateAssistant("Shared prompt", "Shared", "Original");
        BuiltinChatTools.CreateQuickInstruction("Shared guide", "x", "Original");

        // Without the admin role, the signed-in user may not change organization records, even
        // ones they created.
        Assert.Contains("do not have permission", Text(BuiltinChatTools.UpdateAssistant("Shared prompt", instructions: "Changed")));
        Assert.Contains("do not have permission", Text(BuiltinChatTools.UpdateQuickInstruction("Shared guide", instruction: "Changed")));
        Assert.Equal("Original", Assistants.GetByName("Shared prompt")!.Instructions);
        Assert.Equal("Original", QuickInstructions.GetAll().Single(i => i.Name == "Shared guide").Instruction);

        // The same updates succeed when made under AsAdmin.
        TestSite.AsAdmin(() => BuiltinChatTools.UpdateAssistant("Shared prompt", instructions: "Changed"));
        TestSite.AsAdmin(() => BuiltinChatTools.UpdateQuickInstruction("Shared guide", instruction: "Changed"));
        Assert.Equal("Changed", Assistants.GetByName("Shared prompt")!.Instructions);
        Assert.Equal("Changed", QuickInstructions.GetAll().Single(i => i.Name == "Shared guide").Instruction);
    }

    [Fact]
    public void CreateQuickInstructionSavesAreaTypeAndOwner()
    {
        // Area Field and type Personal are passed as strings and stored as enum values, with the
        // signed-in user as owner.
        Assert.Equal("Quick instruction 'Tone' created successfully", Text(BuiltinChatTools.CreateQuickInstruction("Tone", "Voice", "Be warm", "Field", "Personal")));

        var saved = Assert.Single(QuickInstructions.GetAll(), i => i.Name == "Tone");
        Assert.Equal((InstructionArea.Field, InstructionType.Personal, "editor", "Be warm"), (saved.Area, saved.Type, saved.Username, saved.Instruction));
    }

    [Fact]
    public void GetQuickInstructionsForUsersShowsSharedAndOwnButNotOtherUsersPersonalOnes()
    {
        BuiltinChatTools.CreateQuickInstruction("Quick shared", "x", "Shared text");
        BuiltinChatTools.CreateQuickInstruction("Quick own", "x", "Own text", type: "Personal");
        // Saved directly so that another user owns it.
        QuickInstructions.Save(new InstructionsDTO { Name = "Quick theirs", ShortDescription = "x", Instruction = "Their text", Type = InstructionType.Personal, Username = "someone" });

        // The listing names the text property instructions, while the stored record calls it
        // Instruction.
        var listed = TestSite.Json(BuiltinChatTools.GetQuickInstructionsForUsers()).GetProperty("instructions").EnumerateArray()
            .Where(i => i.GetProperty("name").GetString()!.StartsWith("Quick ")).Select(i => i.GetProperty("instructions").GetString()).ToList();
        // The other user's personal instruction is left out. The signed-in user's own instruction
        // comes before the shared one.
        Assert.Equal(["Own text", "Shared text"], listed);
        Assert.Contains("do not have permission", Text(BuiltinChatTools.UpdateQuickInstruction("Quick theirs", instruction: "Mine now")));
        Assert.Equal("Their text", QuickInstructions.GetAll().Single(i => i.Name == "Quick theirs").Instruction);
    }

    [Fact]
    public void UpdateQuickInstructionChangesAreaAndNameInPlace()
    {
        BuiltinChatTools.CreateQuickInstruction("Area change", "x", "Text");
        BuiltinChatTools.CreateQuickInstruction("Area other", "x", "Text");

        // Renames and changes the area in one call. The next lines show that a single record
        // remains, now under the new name.
        Assert.Equal("Translation", TestSite.Json(TestSite.AsAdmin(() => BuiltinChatTools.UpdateQuickInstruction("Area change", "Area changed", area: "Translation"))).GetProperty("instruction").GetProperty("area").GetString());
        var saved = Assert.Single(QuickInstructions.GetAll(), i => i.Name.StartsWith("Area change"));
        Assert.Equal(("Area changed", InstructionArea.Translation), (saved.Name, saved.Area));
        // Validation still applies on update: a bad area, or a rename onto an existing name, is
        // refused.
        Assert.StartsWith("Invalid instruction area", Text(TestSite.AsAdmin(() => BuiltinChatTools.UpdateQuickInstruction("Area changed", area: "Everywhere"))));
        Assert.Contains("already exists", Text(TestSite.AsAdmin(() => BuiltinChatTools.UpdateQuickInstruction("Area changed", "Area other"))));
    }

    [Fact]
    public void GetAIInstructionsListsEmbeddedInstructionsFilteredByCategoryAndName()
    {
        // Ids have the form category|name|language, with an empty language part for a
        // language-neutral instruction.
        static List<string?> Ids(object result) => TestSite.Json(result).GetProperty("data").EnumerateArray().Select(i => i.GetProperty("id").GetString()).ToList();

        // With no arguments, every embedded instruction is listed: a neutral General Default and a
        // Swedish Translation Default.
        Assert.Equal(["General|Default|", "Translation|Default|sv"], Ids(BuiltinChatTools.GetAIInstructions()));
        // The category matches regardless of letter case.
        Assert.Equal(["Translation|Default|sv"], Ids(BuiltinChatTools.GetAIInstructions("translation")));
        // Category All with name filter Article finds nothing, and that gives an empty list rather
        // than an error.
        Assert.Empty(Ids(BuiltinChatTools.GetAIInstructions("All", "Article")));
        // An unknown category gives an error object with code InvalidCategory.
        Assert.Equal("InvalidCategory", TestSite.Json(BuiltinChatTools.GetAIInstructions("Blog")).GetProperty("code").GetString());
    }

    [Fact]
    public void GetAIInstructionLoadsByListedIdAndRejectsUnknownOrMalformedIds()
    {
        // Returns the error code, or null when the result has none.
        static string? Code(string id) => TestSite.Json(BuiltinChatTools.GetAIInstruction(id)).TryGetProperty("code", out var code) ? code.GetString() : null;

        var id = TestSite.Json(BuiltinChatTools.GetAIInstructions("Translation")).GetProperty("data")[0].GetProperty("id").GetString()!;
        var data = TestSite.Json(BuiltinChatTools.GetAIInstruction(id)).GetProperty("data");
        Assert.Equal("sv", data.GetProperty("language").GetString());
        Assert.Contains("Swedish", data.GetProperty("instruction").GetString());

        // A well-formed id with no matching instruction is not found. Translation Default exists
        // only in Swedish, so its neutral id fails as well.
        Assert.Equal("InstructionNotFound", Code("General|Missing|"));
        Assert.Equal("InstructionNotFound", Code("Translation|Default|"));
        // Malformed ids: two parts instead of three, an empty category, or a language part that is
        // not a valid language code.
        Assert.Equal("InvalidInstructionId", Code("General|Default"));
        Assert.Equal("InvalidInstructionId", Code("|Default|"));
        Assert.Equal("InvalidInstructionId", Code("General|Default|not a language!"));
    }

    [Fact]
    public void GetTranslationInstructionsGivesTheTargetLanguagesInstructions()
    {
        var swedish = TestSite.Json(BuiltinChatTools.GetTranslationInstructions("sv"));
        // Swedish has an embedded translation instruction and German has none. The missing case is
        // reported through hasInstructions, not as an error.
        Assert.True(swedish.GetProperty("hasInstructions").GetBoolean());
        Assert.StartsWith("Translating into Swedish", swedish.GetProperty("instructions").GetString());
        Assert.False(TestSite.Json(BuiltinChatTools.GetTranslationInstructions("de")).GetProperty("hasInstructions").GetBoolean());
        // An invalid language code is refused by message.
        Assert.StartsWith("Invalid language code", Text(BuiltinChatTools.GetTranslationInstructions("not a language!")));
    }

    [Fact]
    public void InstructionsFolderOverridesEmbeddedFilesAndGivesLanguageNeutralFallback()
    {
        // This is the shared options object the tools read. Changing it affects every later call
        // until the finally block resets it.
        var options = TestSite.Services.GetRequiredService<IOptions<AIAssistantOptions>>().Value;
        // The folder holds category folders with Name.md files for any language, or Name.lang.md
        // files for one language.
        var folder = Path.Combine(AppContext.BaseDirectory, "StoreTestInstructions");
        Directory.CreateDirectory(Path.Combine(folder, "General"));
        Directory.CreateDirectory(Path.Combine(folder, "Translation"));
        File.WriteAllText(Path.Combine(folder, "General", "Default.md"), "Site-wide rules");
        File.WriteAllText(Path.Combine(folder, "Translation", "Default.md"), "Any language");
        File.WriteAllText(Path.Combine(folder, "Translation", "Glossary.de.md"), "German terms");
        try
        {
            options.InstructionsFolder = "StoreTestInstructions";
            // The folder's General Default takes the place of the embedded one.
            Assert.Equal("Site-wide rules", TestSite.Json(BuiltinChatTools.GetAIInstruction("General|Default|")).GetProperty("data").GetProperty("instruction").GetString());
            // German has no Default of its own, so the neutral Default is used, followed by the
            // German-only Glossary, with a blank line between them.
            Assert.Equal("Any language\n\nGerman terms", TestSite.Json(BuiltinChatTools.GetTranslationInstructions("de")).GetProperty("instructions").GetString());
            // Swedish keeps its embedded Swedish Default, and the neutral folder Default is not
            // added beside it.
            var swedish = TestSite.Json(BuiltinChatTools.GetTranslationInstructions("sv")).GetProperty("instructions").GetString();
            Assert.StartsWith("Translating into Swedish", swedish);
            Assert.DoesNotContain("Any language", swedish);
        }
        finally
        {
            // The reset and the delete run even when an assertion fails, so later tests get the
            // embedded files again.
            options.InstructionsFolder = null;
            Directory.Delete(folder, true);
        }
    }
}
