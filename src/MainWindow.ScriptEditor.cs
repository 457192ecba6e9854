/*
 * Script editor commands for scene bookmarks and for completing character names at the caret. Both
 * edits first call CaptureCurrent and then RecordHistory, change the project, and then call
 * MarkDirty.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace ValvoLor;

public partial class MainWindow
{
    private void Bookmark_Click(object sender, RoutedEventArgs e)
    {
        if (_current == null)
            return;
        CaptureCurrent();
        RecordHistory();
        // The flag flips only after CaptureCurrent and RecordHistory, the same order the
        // completion click uses.
        _current.Bookmarked = !_current.Bookmarked;
        MarkDirty(true);
        RefreshVisuals();
    }

    private void NextBookmark_Click(object sender, RoutedEventArgs e)
    {
        // The search starts after the current scene and wraps around. With five scenes and the
        // current one at index 2, the order is 3, 4, 0, 1, 2, so the current scene is found only
        // when no other scene is bookmarked.
        var start = _current == null ? 0 : _project.Scenes.IndexOf(_current) + 1;
        var next = _project.Scenes.Skip(start).Concat(_project.Scenes.Take(start)).FirstOrDefault(s => s.Bookmarked);
        if (next == null)
        {
            Info("Отметьте сцену закладкой: Сценарий → Закладка.");
            return;
        }
        SelectScene(next);
    }

    private void CharacterCompletion()
    {
        var paragraph = ScriptEditor.CaretPosition.Paragraph;
        if (paragraph == null)
            return;
        // The prefix is the trimmed text from the paragraph start to the caret; an empty prefix
        // matches every name.
        var prefix = new TextRange(paragraph.ContentStart, ScriptEditor.CaretPosition).Text.Trim();
        // Candidates come from the character list plus speaker names in Character blocks. They are
        // deduplicated ignoring case, keeping the first spelling, and at most 15 are shown.
        var names = _project.Characters.Select(c => c.Name)
            .Concat(_project.Scenes.SelectMany(SceneCharacters))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Where(n => n.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
            .Take(15).ToList();
        if (names.Count == 0)
        {
            Info("Нет совпадений. Добавьте персонажа или начните вводить другое имя.");
            return;
        }
        var menu = new ContextMenu { PlacementTarget = ScriptEditor, Placement = System.Windows.Controls.Primitives.PlacementMode.RelativePoint };
        // The menu is offset relative to the editor by the caret rectangle, so it opens just below
        // the caret.
        var caretRect = ScriptEditor.CaretPosition.GetCharacterRect(LogicalDirection.Forward);
        menu.HorizontalOffset = caretRect.X;
        menu.VerticalOffset = caretRect.Bottom;
        foreach (var name in names)
        {
            var item = new MenuItem { Header = name };
            item.Click += (_, _) =>
            {
                CaptureCurrent();
                RecordHistory();
                // The whole paragraph captured when the menu opened is replaced with the
                // upper-cased name and restyled as a Character block, and the caret moves to its
                // end.
                new TextRange(paragraph.ContentStart, paragraph.ContentEnd).Text = name.ToUpperInvariant();
                StyleParagraph(paragraph, BlockKind.Character, _zoom);
                ScriptEditor.CaretPosition = paragraph.ContentEnd;
                ScriptEditor.Focus();
                MarkDirty(true);
            };
            menu.Items.Add(item);
        }
        menu.IsOpen = true;
    }

    /// <summary>
    /// Speaker names from a scene's Character blocks; empty names are dropped.
    /// </summary>
    private static IEnumerable<string> SceneCharacters(SceneData scene) =>
        scene.Blocks.Where(b => b.Kind == BlockKind.Character)
            .Select(b => WriterAnalysis.SpeakerName(ScreenplayRules.Text(b)))
            .Where(name => name.Length > 0);
}
