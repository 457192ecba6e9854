/*
 * Tests for scene handling: duplicating, moving and renumbering scenes, runtime estimates, the
 * incremental timing cache, automatic act assignment, the timeline map, renaming characters,
 * syncing speakers into the cast, and exporting story materials. Each test builds a small project
 * with Script helpers and checks the results of the public calls. Runtime rows from
 * RuntimeEstimate.Build feed both SceneIndexAt and TimelineMap, so the timing and timeline checks
 * rely on the same per-scene seconds.
 */
using ValvoLor;
using Xunit;
using K = ValvoLor.BlockKind;

namespace ValvoLor.Tests;

// Задачи 13–16: сцены, инспектор, доска, таймлайн (ProjectStorage.Duplicate, ScreenplayRules.MoveScene, RuntimeEstimate,
// TimingCache, StoryStructure, TimelineMap — как их зовут список сцен, инспектор, доска и таймлайн).
public class ScenesTests
{
    /// <summary>
    /// Builds a text of count copies of word, used to hit exact word counts for timing.
    /// </summary>
    private static string Words(int count, string word) => string.Join(' ', Enumerable.Repeat(word, count));

    [Fact]
    public void ADuplicateIsAnIndependentCopyAndMovingRenumbersUnlessNumbersAreLocked()
    {
        var p = Script.Project(Script.Scene("Кухня", (K.Heading, "ИНТ. КУХНЯ — ДЕНЬ"), (K.Action, "Пар.")), Script.Scene("Двор"), Script.Scene("Сад"));
        var copy = ProjectStorage.Duplicate(p.Scenes[0]);
        // Editing the copy's run must leave the original's text as it was, which shows the blocks
        // are not shared.
        copy.Blocks[1].Runs[0].Text = "Дым.";
        Assert.Equal(("Кухня — копия", "Пар."), (copy.Title, ScreenplayRules.Text(p.Scenes[0].Blocks[1])));
        Assert.NotEqual(p.Scenes[0].Id, copy.Id);
        p.Scenes.Insert(1, copy);

        // The target index 99 is past the end, and the scene still moves to the last place and
        // returns true. Unknown ids and negative indexes return false.
        Assert.True(ScreenplayRules.MoveScene(p, p.Scenes[0].Id, 99));
        Assert.Equal(new[] { "Кухня — копия", "Двор", "Сад", "Кухня" }, p.Scenes.Select(s => s.Title));
        Assert.Equal(new[] { "01", "02", "03", "04" }, p.Scenes.Select(s => s.Number));
        Assert.False(ScreenplayRules.MoveScene(p, "нет такой", 0));
        Assert.False(ScreenplayRules.MoveScene(p, p.Scenes[0].Id, -5));

        p.SceneNumbersLocked = true;
        // Locked numbers travel with their scenes instead of being reassigned, so the moved scene
        // keeps "04" at the front.
        Assert.True(ScreenplayRules.MoveScene(p, p.Scenes[3].Id, 0));
        Assert.Equal(new[] { "04", "01", "02", "03" }, p.Scenes.Select(s => s.Number));
    }

    [Fact]
    public void RuntimeComesFromDialogueAndActionWordsUnlessSetByHand()
    {
        var scene = Script.Scene("1", (K.Heading, "ИНТ. ДОМ — ДЕНЬ"), (K.Character, "АННА"), (K.Dialogue, Words(70, "да")), (K.Parenthetical, "(тихо)"),
            (K.Dialogue, Words(70, "нет")), (K.Action, Words(180, "шаг")), (K.Dialogue, ""));
        var p = Script.Project(scene, Script.Scene("2"));
        var rows = RuntimeEstimate.Build(p);
        // As the timing-cache test shows, the 180 action words take 60 s. The remaining 61.4 s
        // come from the 140 dialogue words and the cue pauses. The empty dialogue block adds no
        // words.
        Assert.Equal((121.4, false, 140, 180), (rows[0].Seconds, rows[0].Manual, rows[0].DialogueWords, rows[0].ActionWords));
        // The empty second scene starts where the first one ends and lasts 0 s.
        Assert.Equal((121.4, 0d), (rows[1].Start, rows[1].Seconds));

        scene.RuntimeOverrideSeconds = 30;
        var manual = RuntimeEstimate.Build(p)[0];
        // A hand-set runtime replaces Seconds, but the automatic figure stays available in
        // EstimatedSeconds.
        Assert.Equal((30d, true, 121.4), (manual.Seconds, manual.Manual, manual.EstimatedSeconds));
        p.Timing.Automatic = false;
        // With automatic timing off, the empty scene reports a manual 120 s.
        Assert.Equal((true, 120d), (RuntimeEstimate.Build(p)[1].Manual, RuntimeEstimate.Build(p)[1].Seconds));
        // 121.4 s rounds down to 02:01, and an hour gains an hours field.
        Assert.Equal(("02:01", "01:00:00"), (RuntimeEstimate.Clock(121.4), RuntimeEstimate.Clock(3600)));
    }

    [Fact]
    public void TheTimingCacheRecountsOnlyScenesWhoseBlocksChanged()
    {
        var p = Script.Project(Script.Scene("1", (K.Action, "раз два")), Script.Scene("2", (K.Action, "три")));
        var cache = new TimingCache();
        cache.Build(p);
        // The second Build reuses both counted scenes, so the counter stays at 2.
        cache.Build(p);
        Assert.Equal(2, cache.CountedScenes);
        // Replacing the Blocks list is detected without Invalidate: 180 action words give 60 s.
        p.Scenes[1].Blocks = [BlockData.TextBlock(K.Action, Words(180, "шаг"))];
        Assert.Equal(60, cache.Build(p)[1].Seconds);
        // Editing text inside an existing run is not detected on its own, so Invalidate is needed.
        // The counter then ends at 2 + 1 + 1 = 4.
        p.Scenes[0].Blocks[0].Runs[0].Text = Words(90, "шаг");
        cache.Invalidate(p.Scenes[0].Id);
        Assert.Equal(30, cache.Build(p)[0].Seconds);
        Assert.Equal(4, cache.CountedScenes);
    }

    [Fact]
    public void ActsAreAssignedByRuntimeShareOnlyToAnUnplannedScript()
    {
        var p = Script.Project(Script.Scene("1", (K.Action, Words(45, "а"))), Script.Scene("2", (K.Action, Words(45, "б"))),
            Script.Scene("3", (K.Action, Words(45, "в"))), Script.Scene("4", (K.Action, Words(180, "г"))));
        Assert.True(StoryStructure.AssignActs(p));
        Assert.Equal(new[] { 0, 0, 1, 1 }, p.Scenes.Select(s => s.Phase));
        // Once phases are set, a second call changes nothing and returns false. A project with
        // only empty scenes is also left alone.
        Assert.False(StoryStructure.AssignActs(p));
        Assert.False(StoryStructure.AssignActs(Script.Project(Script.Scene("1"), Script.Scene("2"))));
    }

    [Fact]
    public void TheTimelineMapsTimeToPositionsAndBackAndFindsTheSceneAtThePlayhead()
    {
        var p = Script.Project(Script.Scene("1", (K.Action, Words(180, "а"))), Script.Scene("2", (K.Action, Words(540, "б"))));
        var rows = RuntimeEstimate.Build(p);
        // Scene one covers 0–60 s, and time 60 belongs to scene two. Any time past the end maps to
        // the last scene.
        Assert.Equal(new[] { 0, 1, 1 }, new[] { 59.9, 60, 1e6 }.Select(t => RuntimeEstimate.SceneIndexAt(rows, t)));

        var map = new TimelineMap(rows, 1000, 1);
        Assert.Equal(240, map.Total);
        // XAt and TimeAt must invert each other to six decimals across the 240 s total.
        foreach (var seconds in new[] { 0, 30, 150, 240 }) Assert.Equal(seconds, map.TimeAt(map.XAt(seconds)), 6);
        // Insertion points are counted between slots: 0 at the left edge, 1 just past slot 1's X,
        // and 2 at the full width.
        Assert.Equal((0, 1, 2), (map.InsertionAt(0), map.InsertionAt(map.Slots[1].X + 1), map.InsertionAt(map.Width)));

        // "01:05:30" parses as 3600 + 300 + 30 = 3930 s, and a comma is accepted as the decimal
        // separator.
        Assert.True(TimelineMap.TryTime("01:05:30", out var time));
        Assert.Equal(3930, time);
        Assert.True(TimelineMap.TryTime("1,5", out time));
        Assert.Equal(1.5, time);
        // A minutes field of 75 is rejected, and so is a fraction on a field other than the last.
        Assert.False(TimelineMap.TryTime("1:75", out _));
        Assert.False(TimelineMap.TryTime("1.5:00", out _));
        Assert.False(TimelineMap.TryTime("abc", out _));
    }
}

// Задача 17: персонажи — переименовать везде в тексте, подтянуть говорящих из реплик (ScreenplayRules.RenameCharacter, SmartScriptEngine.SyncMissingCharacters).
public class CastTests
{
    [Fact]
    public void RenamingACharacterRewritesCuesRelationsAndSceneMemory()
    {
        // Cues differ in case and suffix, and one cue is the longer name АННАБЕЛЬ, so the test can
        // check that only whole-name cues are renamed.
        var scene = Script.Scene("1", (K.Character, "анна (ЗК)"), (K.Dialogue, "Анна здесь."), (K.Character, "АННА ^"), (K.Character, "АННАБЕЛЬ"));
        scene.Production.KnowledgeByCharacter["Анна"] = "знает про ключ";
        var p = Script.Project(scene);
        var anna = new CharacterData { Name = "Анна" };
        p.Characters.AddRange([anna, new CharacterData { Name = "Боря" }]);
        p.Relations.Add(new CharacterRelationData { From = "АННА", To = "Боря" });

        // The new name is trimmed. Cues are rewritten in upper case with their "(ЗК)" and "^"
        // suffixes kept, and dialogue text is left as it was.
        ScreenplayRules.RenameCharacter(p, anna, "  Вера ");
        Assert.Equal(new[] { "ВЕРА (ЗК)", "Анна здесь.", "ВЕРА ^", "АННАБЕЛЬ" }, Script.Texts(scene));
        Assert.Equal(("Вера", "Вера", "знает про ключ"), (anna.Name, p.Relations[0].From, scene.Production.KnowledgeByCharacter["вера"]));
        // A name that matches another character regardless of case, or a blank name, throws and
        // leaves the current name unchanged.
        Assert.Throws<InvalidDataException>(() => ScreenplayRules.RenameCharacter(p, anna, "БОРЯ"));
        Assert.Throws<InvalidDataException>(() => ScreenplayRules.RenameCharacter(p, anna, " "));
        Assert.Equal("Вера", anna.Name);
    }

    [Fact]
    public void SyncAddsEachNewSpeakerOnceWithATitleCaseName()
    {
        var p = Script.Project(Script.Scene("Кухня", (K.Character, "ОЛЕГ (ПРОД.)"), (K.Character, "олег"), (K.Character, "Я"), (K.Character, "БОРЯ")));
        p.Characters.Add(new CharacterData { Name = "Боря" });
        // "ОЛЕГ (ПРОД.)" and "олег" collapse into one new character, "Олег". "Я" is skipped, and
        // БОРЯ already exists, so exactly one is added.
        Assert.Equal(1, SmartScriptEngine.SyncMissingCharacters(p));
        Assert.Equal(("Олег", "Персонаж"), (p.Characters[1].Name, p.Characters[1].Role));
        Assert.Equal(0, SmartScriptEngine.SyncMissingCharacters(p));
    }
}

// Задача 18: материалы истории — шаблоны и экспорт в TXT/MD (StoryMaterialService, как его зовёт вкладка «Материалы»).
public class MaterialsTests
{
    [Fact]
    public void ExportGivesTheChosenSectionOrEveryFilledOneAsTextOrMarkdown()
    {
        var p = Script.Project(Script.Scene("1"));
        // Sections are addressed by index: 0 is the logline and 5 is the author's statement.
        p.Materials.Set(0, "Когда гаснет свет…");
        p.Materials.Set(5, "Личное.");

        // A null section exports every filled section under Markdown headings, after the project
        // title. Unfilled sections are left out.
        var all = StoryMaterialService.Export(p, null, markdown: true);
        Assert.Equal(new[] { "# Проба", "## Логлайн", "Когда гаснет свет…", "## Авторское заявление", "Личное." }, all.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
        // A chosen section is exported even when it is empty: plain text with only the title and
        // the section name.
        var one = StoryMaterialService.Export(p, 1, markdown: false);
        Assert.Equal(new[] { "Проба", "Синопсис" }, one.Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries));
    }
}
