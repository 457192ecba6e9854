/*
 * Holds the screenplay rules for blocks, scenes and characters. Parse turns plain text into typed
 * blocks line by line, judging each line by its prefix, by its pattern and then by the kind of the
 * line before it. Text and WordCount work on block contents. Next picks the kind of a new block.
 * MoveScene and RenameCharacter change the given ProjectData in place.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace ValvoLor;

public static class ScreenplayRules
{
    public static string Text(BlockData block) =>
        string.Concat(block.Runs.Select(r => r.Text));

    /// <summary>
    /// Counts the starts of words. A word starts at a letter or digit, and apostrophes and hyphens
    /// continue a word only inside one, so "don't-stop" counts as 1. Empty text gives 0.
    /// </summary>
    public static int WordCount(string text)
    {
        int count = 0;
        bool inWord = false;
        foreach (char ch in text)
        {
            bool wordChar = char.IsLetterOrDigit(ch) || (inWord && ch is '\'' or '-' or '’');
            if (wordChar && !inWord) count++;
            inWord = wordChar;
        }
        return count;
    }

    /// <summary>
    /// The empty flag wins and gives Action. When atEnd is false the kind is kept. At the end,
    /// Character and Parenthetical lead to Dialogue, the listed kinds lead to Action, and any other
    /// kind repeats.
    /// </summary>
    public static BlockKind Next(BlockKind kind, bool atEnd, bool empty)
    {
        if (empty) return BlockKind.Action;
        return atEnd
            ? kind switch
            {
                BlockKind.Character or BlockKind.Parenthetical => BlockKind.Dialogue,
                BlockKind.Heading or BlockKind.Dialogue or BlockKind.Transition or BlockKind.Shot => BlockKind.Action,
                _ => kind
            }
            : kind;
    }

    /// <summary>
    /// A blank line resets the context to Action, so the next all-caps line can again be read as a
    /// character cue.
    /// </summary>
    public static List<BlockData> Parse(string source)
    {
        var items = new List<BlockData>();
        BlockKind previous = BlockKind.Action;
        // CRLF and lone CR are both turned into LF, so every line ending splits the same way.
        string[] lines = source.Replace("\r\n", "\n").Replace('\r', '\n').Split('\n');
        foreach (string raw in lines)
        {
            string trimmed = raw.Trim();
            if (string.IsNullOrWhiteSpace(trimmed))
            {
                previous = BlockKind.Action;
                continue;
            }

            BlockKind kind;
            string text = trimmed;
            // Matches an optional scene number such as "12A. " and then an interior/exterior
            // prefix. The prefix needs whitespace after it, so a bare prefix with no location
            // after it is not matched.
            if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^(?:\d+[A-Z]?[.\s]+)?(?:ИНТ\.?/НАТ\.?|НАТ\.?/ИНТ\.?|ИНТ\.?|НАТ\.?|INT\.?/EXT\.?|INT\.?|EXT\.?|I/E\.?)\s", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                kind = BlockKind.Heading;
            }
            else if (text.StartsWith('.') && !text.StartsWith(".."))
            {
                kind = BlockKind.Heading;
                text = text[1..];
            }
            else if (text.StartsWith('@'))
            {
                kind = BlockKind.Character;
                text = text[1..];
            }
            else if (text.StartsWith('!'))
            {
                kind = BlockKind.Action;
                text = text[1..];
            }
            else if (text.StartsWith('>'))
            {
                kind = BlockKind.Transition;
                text = text.Trim('>', ' ');
            }
            else if (text.StartsWith('(') && text.EndsWith(')'))
            {
                kind = BlockKind.Parenthetical;
            }
            else if (System.Text.RegularExpressions.Regex.IsMatch(text, @"^(?:CUT TO:|FADE (?:IN|OUT)[:.]?|DISSOLVE TO:|СКЛЕЙКА:|ЗАТЕМНЕНИЕ[.:]?)$", System.Text.RegularExpressions.RegexOptions.IgnoreCase))
            {
                kind = BlockKind.Transition;
            }
            else if (previous is BlockKind.Character or BlockKind.Parenthetical or BlockKind.Dialogue)
            {
                kind = BlockKind.Dialogue;
            }
            else if (text.Length <= 60 && text.Any(char.IsLetter) && text == text.ToUpperInvariant() && !text.EndsWith('.'))
            {
                kind = BlockKind.Character;
            }
            else
            {
                kind = BlockKind.Action;
            }

            items.Add(BlockData.TextBlock(kind, text));
            previous = kind;
        }
        // Empty input still yields one empty Action block.
        if (items.Count == 0) items.Add(BlockData.TextBlock(BlockKind.Action, ""));
        return items;
    }

    public static bool MoveScene(ProjectData project, string id, int target)
    {
        int source = project.Scenes.ToList().FindIndex(s => s.Id == id);
        if (source < 0) return false;
        // Clamps the target, so 99 with 5 scenes becomes 4. Returns false when the id is unknown
        // or the position does not change.
        target = Math.Clamp(target, 0, project.Scenes.Count - 1);
        if (source == target) return false;
        project.Scenes.Move(source, target);
        if (!project.SceneNumbersLocked)
            for (int i = 0; i < project.Scenes.Count; i++)
                project.Scenes[i].Number = (i + 1).ToString("00");
        return true;
    }

    /// <summary>
    /// Adds up scene lengths. With 2 and 3 minutes, 150 s returns the second scene. A time past the
    /// end returns the last scene. An empty list throws.
    /// </summary>
    public static SceneData SceneAt(ProjectData project, double seconds)
    {
        double offset = 0;
        foreach (SceneData scene in project.Scenes)
        {
            offset += scene.Minutes * 60;
            if (seconds < offset) return scene;
        }
        return project.Scenes.Last();
    }

    public static void RenameCharacter(ProjectData project, CharacterData character, string name)
    {
        string oldName = character.Name;
        name = name.Trim();
        // Both checks run before any change, so a rejected name leaves the project untouched.
        if (name.Length == 0) throw new InvalidDataException("Укажите имя персонажа.");
        if (project.Characters.Any(c => !ReferenceEquals(c, character) && c.Name.Equals(name, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidDataException("Персонаж с таким именем уже существует.");
        // Deleted scenes are renamed too.
        foreach (SceneData scene in project.Scenes.Concat(project.DeletedScenes))
        {
            foreach (BlockData block in scene.Blocks.Where(b => b.Kind == BlockKind.Character))
            {
                if (WriterAnalysis.SpeakerName(Text(block)).Equals(oldName, StringComparison.OrdinalIgnoreCase))
                {
                    string cue = Text(block).Trim();
                    int p = cue.IndexOf('(');
                    // Keeps the cue suffix from the first '(', so "ANNA (V.O.)" becomes "NEW
                    // (V.O.)". Otherwise it keeps a trailing "^". The runs are replaced by one
                    // plain run.
                    string extra = p >= 0 ? " " + cue[p..] :
                        cue.EndsWith('^') ? " ^" : "";
                    block.Runs = new List<RunData> { new() { Text = name.ToUpperInvariant() + extra } };
                }
            }
            foreach (var memory in new[] { scene.Production.KnowledgeByCharacter, scene.Production.CharacterStates })
                if (memory.Remove(oldName, out var value)) memory[name] = value;
        }
        foreach (CharacterRelationData relation in project.Relations)
        {
            if (relation.From.Equals(oldName, StringComparison.OrdinalIgnoreCase)) relation.From = name;
            if (relation.To.Equals(oldName, StringComparison.OrdinalIgnoreCase)) relation.To = name;
        }
        character.Name = name;
    }
}
