/*
 * Tests the editor's writing rules on small scenes built by the Script helper. The checks cover
 * the block kind Enter leads to, the splitting of pasted text, word counting, the promotion of
 * typed lines, heading and character hints, autocorrection, scene auto-format, the advisor's
 * warnings, and find and replace across the project, each by calling the engines directly with a
 * ProjectData.
 */
using ValvoLor;
using Xunit;
using K = ValvoLor.BlockKind;

namespace ValvoLor.Tests;

// Сценарий для тестов: сцены из пар (вид абзаца, текст).
internal static class Script
{
    /// <summary>
    /// Turns (kind, text) pairs into plain text blocks in the given order, so block indexes match
    /// the argument order.
    /// </summary>
    public static SceneData Scene(string title, params (BlockKind Kind, string Text)[] blocks) =>
        new() { Title = title, Blocks = blocks.Select(b => BlockData.TextBlock(b.Kind, b.Text)).ToList() };

    public static ProjectData Project(params SceneData[] scenes)
    {
        var project = new ProjectData { Title = "Проба" };
        foreach (var scene in scenes) project.Scenes.Add(scene);
        return project;
    }

    public static string[] Texts(SceneData scene) => scene.Blocks.Select(ScreenplayRules.Text).ToArray();
}

// Задача 8: писать сценарий блоками (ScreenplayRules, SmartScriptEngine.DetectSmartKind, как их зовёт редактор).
public class WritingTests
{
    [Fact]
    public void EnterAtTheEndOfABlockGoesToTheBlockThatFollowsIt()
    {
        // At the end of a non-empty block, Next follows screenplay order, Character or
        // Parenthetical to Dialogue and Dialogue or Heading to Action. Splitting a block in the
        // middle keeps its kind, and Enter on an empty block gives Action.
        Assert.Equal(K.Dialogue, ScreenplayRules.Next(K.Character, atEnd: true, empty: false));
        Assert.Equal(K.Dialogue, ScreenplayRules.Next(K.Parenthetical, true, false));
        Assert.Equal(K.Action, ScreenplayRules.Next(K.Dialogue, true, false));
        Assert.Equal(K.Action, ScreenplayRules.Next(K.Heading, true, false));
        Assert.Equal(K.Character, ScreenplayRules.Next(K.Character, atEnd: false, empty: false));
        Assert.Equal(K.Action, ScreenplayRules.Next(K.Character, true, empty: true));
    }

    [Fact]
    public void PastedTextIsSplitIntoBlockKinds()
    {
        // Blank lines separate paragraphs, and the lines after a name become Parenthetical and
        // Dialogue. The prefixes >, ., @ and ! force Transition, Heading, Character and Action and
        // are stripped from the text. Input holding only spaces still yields one Action block.
        var blocks = ScreenplayRules.Parse("2. ИНТ. КУХНЯ — ДЕНЬ\r\n\r\nАнна входит.\r\n\r\nАННА\n(тихо)\nГде все?\nНикого.\n\n> СКЛЕЙКА:\n.ПОДВАЛ\n@Боб\n!ТИШИНА");
        Assert.Equal(new[] { K.Heading, K.Action, K.Character, K.Parenthetical, K.Dialogue, K.Dialogue, K.Transition, K.Heading, K.Character, K.Action }, blocks.Select(b => b.Kind));
        Assert.Equal(new[] { "СКЛЕЙКА:", "ПОДВАЛ", "Боб", "ТИШИНА" }, blocks.Skip(6).Select(ScreenplayRules.Text));
        Assert.Equal(K.Action, Assert.Single(ScreenplayRules.Parse(" \n ")).Kind);
    }

    [Fact]
    public void WordsCountLettersAndDigitsWithInnerApostrophesAndHyphens()
    {
        // Words are runs of letters or digits that may contain an inner apostrophe or hyphen, so
        // the first line counts 5 words, while dashes, dots and a lone apostrophe count for
        // nothing.
        Assert.Equal(5, ScreenplayRules.WordCount("Кто-то don't — 42 раза, ok"));
        Assert.Equal(0, ScreenplayRules.WordCount(" — ... - '"));
    }

    [Fact]
    public void TypingPromotesOnlyObviousStructure()
    {
        var project = Script.Project(Script.Scene("1"));
        project.Characters.Add(new CharacterData { Name = "Анна" });
        // From Action, a line is promoted only by a clear form: a heading prefix in any case, a
        // trailing colon, a shot prefix, or a known character's name in capitals or with a colon.
        // An unknown name gives null, and inside dialogue a heading prefix is not promoted, though
        // a parenthesis is.
        Assert.Equal(K.Heading, SmartScriptEngine.DetectSmartKind("нат. двор", project, K.Action));
        Assert.Equal(K.Transition, SmartScriptEngine.DetectSmartKind("СКЛЕЙКА:", project, K.Action));
        Assert.Equal(K.Shot, SmartScriptEngine.DetectSmartKind("КРУПНО: рука", project, K.Action));
        Assert.Equal(K.Character, SmartScriptEngine.DetectSmartKind("АННА (ЗК)", project, K.Action));
        Assert.Equal(K.Character, SmartScriptEngine.DetectSmartKind("Анна:", project, K.Action));
        Assert.Null(SmartScriptEngine.DetectSmartKind("БОРИС", project, K.Action));
        Assert.Equal(K.Parenthetical, SmartScriptEngine.DetectSmartKind("(шёпотом)", project, K.Dialogue));
        Assert.Null(SmartScriptEngine.DetectSmartKind("нат. двор", project, K.Dialogue));
    }
}

// Задача 9: подсказки заголовка и персонажей, автозамена, автоформат сцены, советы (HeadingAssist, SmartScriptEngine, AutoCorrectEngine).
public class WritingHelpTests
{
    [Fact]
    public void HeadingHintsGoFromTypeToPlaceToTimeAndRememberUsedPlaces()
    {
        var project = Script.Project(Script.Scene("1", (K.Heading, "ИНТ. БИБЛИОТЕКА — НОЧЬ")));
        // A short prefix yields the heading types. A typed place offers itself with a dash, along
        // with places used earlier. A partial time completes the whole heading in capitals, in the
        // language typed, with the dash normalised.
        Assert.Equal(new[] { "ИНТ.", "ИНТ./НАТ." }, HeadingAssist.Suggest("ин", project).Select(s => s.Label));
        var places = HeadingAssist.Suggest("НАТ. Б", project);
        Assert.Equal(("Б", "НАТ. Б — "), (places[0].Label, places[0].Text));
        Assert.Contains(places, s => s.Text == "НАТ. БИБЛИОТЕКА — ");
        Assert.Equal(new[] { "НАТ. ДВОР — ДЕНЬ" }, HeadingAssist.Suggest("нат. двор - ДЕ", project).Select(s => s.Text));
        Assert.Equal("INT. ROOM — NIGHT", HeadingAssist.Suggest("INT. room - ni", project).Single().Text);
        // Parts drops the scene number, splits place and time on any dash and returns the type
        // without its final dot, all in capitals.
        Assert.Equal(("КУХНЯ", "ДЕНЬ", "ИНТ./НАТ"), HeadingAssist.Parts("12. инт./нат. кухня – день"));
    }

    [Fact]
    public void CharacterHintsPutTheSceneSpeakersFirstAndOfferExtensions()
    {
        var scene = Script.Scene("1", (K.Character, "БОРИС"), (K.Dialogue, "Да."));
        var project = Script.Project(scene);
        project.Characters.Add(new CharacterData { Name = "Белла", Role = "Соседка" });
        project.Characters.Add(new CharacterData { Name = "Борис" });
        var names = SmartScriptEngine.SuggestForKind(K.Character, "б", project, scene);
        // Speakers already in the scene come first, marked as such, then project characters with
        // their role. An exact full name yields no hints, and an opened parenthesis offers
        // extensions.
        Assert.Equal(new[] { ("БОРИС", "В этой сцене"), ("БЕЛЛА", "Соседка") }, names.Select(s => (s.Label, s.Detail)));
        Assert.Empty(SmartScriptEngine.SuggestForKind(K.Character, "БОРИС", project, scene));
        Assert.Equal(new[] { "БОРИС (ПО ТЕЛЕФОНУ)", "БОРИС (ПРОД.)" }, SmartScriptEngine.SuggestForKind(K.Character, "Борис (П", project, scene).Select(s => s.Text));
    }

    [Fact]
    public void AutocorrectFixesTyposAndKeepsCapitals()
    {
        // Known misspellings are fixed and the case follows the context: a sentence start
        // capitalises the result, a caps block writes it in capitals, and a word typed in capitals
        // is left alone.
        Assert.True(AutoCorrectEngine.TryCorrectWord("Тчо", false, false, out var word));
        Assert.Equal("Что", word);
        Assert.True(AutoCorrectEngine.TryCorrectWord("жызнь", startsSentence: true, capsBlock: false, out word));
        Assert.Equal("Жизнь", word);
        Assert.True(AutoCorrectEngine.TryCorrectWord("чяща", false, capsBlock: true, out word));
        Assert.Equal("ЧАЩА", word);
        Assert.False(AutoCorrectEngine.TryCorrectWord("ЖЫВОЙ", false, false, out _));
        // CorrectSentence also fixes spaces around punctuation, collapses double spaces and
        // capitalises after a full stop or !, while skipUppercase leaves a capitalised word
        // untouched.
        Assert.Equal("Он ушёл, что ли? Конечно. Нет! ВАСЯ", AutoCorrectEngine.CorrectSentence("Он ушёл ,тчо ли ? Конечно.  нет ! ВАСЯ", skipUppercase: true));
    }

    [Fact]
    public void SmartFormatTidiesTheSceneAndAddsNewSpeakers()
    {
        var scene = Script.Scene("Новая сцена", (K.Action, "инт. кухня - утро"), (K.Character, "вера:"), (K.Parenthetical, "( тихо )"), (K.Dialogue, "ну  жыли ,были"));
        var project = Script.Project(scene);
        // SmartFormatScene returns a pair, here (5, 1), whose second value matches the one
        // character added to the project. The heading is recognised and uppercased, and the scene
        // title is taken from it.
        Assert.Equal((5, 1), SmartScriptEngine.SmartFormatScene(scene, project));
        Assert.Equal(new[] { "ИНТ. КУХНЯ — УТРО", "ВЕРА", "(тихо)", "ну жили, были" }, Script.Texts(scene));
        Assert.Equal(K.Heading, scene.Blocks[0].Kind);
        Assert.Equal("Кухня — утро", scene.Title);
        Assert.Equal("Вера", Assert.Single(project.Characters).Name);
    }

    [Fact]
    public void AdvisorWarnsAboutMissingHeadingOrphanLinesRepeatsAndLookAlikeNames()
    {
        var scene = Script.Scene("1", (K.Dialogue, "Кто здесь?"), (K.Character, "МАРИНА"), (K.Dialogue, "Я."), (K.Character, "МАРИНА"), (K.Dialogue, "Снова я."),
            (K.Character, "МАРННА"), (K.Dialogue, "А?"));
        // The advisor reports dialogue before any speaker, one speaker twice in a row, names
        // missing from the project, and names one letter apart. A line after an action also counts
        // as having no speaker, and a tidy scene yields a single all-clear entry.
        var titles = SmartScriptEngine.AnalyzeSceneAndProject(Script.Project(scene), scene).Select(d => d.Title).ToArray();
        Assert.Contains("Нет заголовка сцены", titles);
        Assert.Contains("Реплика без персонажа", titles);
        Assert.Contains("Две реплики МАРИНА подряд", titles);
        Assert.Contains("Новые герои в тексте (2)", titles);
        Assert.Contains("Похожие имена: МАРИНА и МАРННА", titles);
        var afterAction = Script.Scene("3", (K.Heading, "ИНТ. ДОМ — ДЕНЬ"), (K.Character, "АННА"), (K.Dialogue, "Да."), (K.Action, "Пауза."), (K.Dialogue, "Кто это сказал?"));
        Assert.Contains("Реплика без персонажа", SmartScriptEngine.AnalyzeSceneAndProject(Script.Project(afterAction), afterAction).Select(d => d.Title));
        var clean = Script.Scene("2", (K.Heading, "ИНТ. ДОМ — ДЕНЬ"), (K.Action, "Тихо."));
        Assert.Equal("Ритм и структура в порядке", SmartScriptEngine.AnalyzeSceneAndProject(Script.Project(clean), clean).Single().Title);
    }
}

// Задача 10: найти и заменить по всему сценарию (ScriptSearch, как его зовёт панель поиска).
public class SearchTests
{
    private static ProjectData Sample() => Script.Project(
        Script.Scene("Первая", (K.Action, "Анна и анна. Аннами.")),
        Script.Scene("Вторая", (K.Character, "АННА"), (K.Dialogue, "Привет")));

    [Fact]
    public void FindHonoursCaseAndWholeWordAndPointsAtTheBlock()
    {
        var p = Sample();
        // The default search matches substrings in any case, so the longer word also counts and
        // gives 4 hits. Whole-word drops it, case-sensitive keeps only the lowercase match at
        // offset 7 with length 4, an empty query finds nothing, and limit caps the count.
        Assert.Equal(4, ScriptSearch.Find(p, "анна").Count);
        Assert.Equal(3, ScriptSearch.Find(p, "анна", wholeWord: true).Count);
        var hit = Assert.Single(ScriptSearch.Find(p, "анна", caseSensitive: true, wholeWord: true));
        Assert.Equal((p.Scenes[0].Id, 0, 7, 4), (hit.SceneId, hit.BlockIndex, hit.Start, hit.Length));
        Assert.Empty(ScriptSearch.Find(p, ""));
        Assert.Equal(2, ScriptSearch.Find(p, "а", limit: 2).Count);
    }

    [Fact]
    public void ReplaceAllAndReplaceOneKeepTheFormattingAroundTheMatch()
    {
        var p = Sample();
        p.Scenes[0].Blocks[0].Runs = [new RunData { Text = "Анна и ", Bold = true }, new RunData { Text = "анна. Аннами.", Italic = true }];
        // ReplaceAll counts three whole-word matches, including the speaker name in the other
        // scene, and keeps the italic flag on the text after the second match.
        Assert.Equal(3, ScriptSearch.ReplaceAll(p, "анна", "Вера", caseSensitive: false, wholeWord: true));
        Assert.Equal("Вера и Вера. Аннами.", ScreenplayRules.Text(p.Scenes[0].Blocks[0]));
        Assert.Equal(new bool?[] { null, null, true, true }, p.Scenes[0].Blocks[0].Runs.Select(r => r.Italic));
        Assert.Equal("Вера", ScreenplayRules.Text(p.Scenes[1].Blocks[0]));

        var hit = ScriptSearch.Find(p, "Аннами").Single();
        ScriptSearch.ReplaceOne(p, hit, "");
        Assert.Equal("Вера и Вера. .", ScreenplayRules.Text(p.Scenes[0].Blocks[0]));
        // ReplaceOne with empty text deletes the match, and a hit whose block index is out of
        // range throws InvalidDataException.
        Assert.Throws<InvalidDataException>(() => ScriptSearch.ReplaceOne(p, hit with { BlockIndex = 5 }, "x"));
    }
}
