/*
 * Converts a scene to editable text and back. Draft writes each block on its own line with a
 * one-character kind prefix, and Apply splits edited text on blank lines to rebuild blocks. Apply
 * also reuses an original block object wherever the block at the same position keeps its text and
 * kind, so inserting a block makes every later one a new object.
 */
using System.Text;
using System.Text.RegularExpressions;

namespace ValvoLor;

/// <summary>Сцену переводят в текст с префиксом на блок и принимают обратно тот же формат;
/// неизменённые блоки сохраняют свою идентичность.</summary>
public static class RewriteService
{
    public static string Draft(SceneData scene)
    {
        var sb = new StringBuilder();
        foreach (var b in scene.Blocks)
        {
            // Blank lines separate paragraphs for Apply, so dialogue and parentheticals stay in
            // their character's paragraph.
            if (sb.Length > 0 && b.Kind is not (BlockKind.Dialogue or BlockKind.Parenthetical)) sb.AppendLine();
            sb.Append(b.Kind switch
            {
                BlockKind.Heading => ".", BlockKind.Character => "@",
                BlockKind.Transition => ">", BlockKind.Action or BlockKind.Shot => "!", _ => ""
            });
            sb.AppendLine(ScreenplayRules.Text(b));
        }
        return sb.ToString().TrimEnd();
    }

    public static List<BlockData> Apply(SceneData scene, string text)
    {
        // Unedited text returns a new list holding the same block objects and skips parsing.
        if (text.TrimEnd() == Draft(scene)) return scene.Blocks.ToList();
        var paras = new List<BlockData>();
        // Line endings are normalized so CRLF and CR input split too; a separating line may hold
        // spaces or tabs.
        foreach (var raw in Regex.Split(text.Replace("\r\n", "\n").Replace('\r', '\n').Trim(), @"\n\s*\n"))
        {
            if (raw.Length == 0) continue;
            // Shot is written with '!', so it comes back as Action, which the identity check
            // accepts.
            if (raw[0] is '!' or '.' or '>')
                paras.Add(BlockData.TextBlock(raw[0] == '!' ? BlockKind.Action : raw[0] == '.' ? BlockKind.Heading : BlockKind.Transition, raw[1..]));
            else
                foreach (var b in ScreenplayRules.Parse(raw))
                {
                    // Parsed Action or Dialogue joins the previous block of the same kind with a
                    // newline.
                    if (paras.Count > 0 && b.Kind is BlockKind.Action or BlockKind.Dialogue && paras[^1].Kind == b.Kind)
                        paras[^1].Runs[0].Text += "\n" + ScreenplayRules.Text(b);
                    else paras.Add(b);
                }
        }
        // Неизменённый блок сохраняет свою идентичность.
        for (int i = 0; i < Math.Min(paras.Count, scene.Blocks.Count); i++)
            if (ScreenplayRules.Text(paras[i]) == ScreenplayRules.Text(scene.Blocks[i]) &&
                (paras[i].Kind == scene.Blocks[i].Kind || paras[i].Kind == BlockKind.Action && scene.Blocks[i].Kind == BlockKind.Shot))
                paras[i] = scene.Blocks[i];
        // Empty text yields one empty Action block, never an empty list.
        return paras.Count > 0 ? paras : new List<BlockData> { BlockData.TextBlock(BlockKind.Action, "") };
    }
}
