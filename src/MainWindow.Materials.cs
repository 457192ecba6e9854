/*
 * Keeps the window's interface text translated, runs the six-slot story materials editor, and
 * moves the animated indicators and margin tag. LocalizeUi walks the logical tree and hands each
 * text-bearing property to LocalizeProperty, which remembers per element what it translated so
 * later passes start from the source text. The materials part shares _materialIndex (which slot is
 * edited) and _loadingMaterials (set while code fills the editor so change handlers skip writing
 * back). Typing saves straight into the project, and a one-shot timer delays the word and
 * character count. The motion part routes every slide through Glide, so disabled system animations
 * turn each move into an instant jump.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace ValvoLor
{
    public partial class MainWindow
    {
        /// <summary>
        /// Returns true at the first Cyrillic letter; an empty string gives false. Ё and ё sit
        /// outside the contiguous А..я range in Unicode, so they are tested separately.
        /// </summary>
        private static bool HasCyrillic(string text)
        {
            foreach (var character in text)
                if (character is >= 'А' and <= 'я' or 'Ё' or 'ё')
                    return true;
            return false;
        }

        /// <summary>
        /// Each element keeps, per property, a UiTextState with the untranslated Original and the
        /// Last value written. If the current text still equals Last, translation is redone from
        /// Original, so repeated passes never translate an already translated string. If the text
        /// differs from Last, the app has set new text since, and that becomes the new Original.
        /// Example: "A" is translated to "B" and Last is "B". A later pass sees "B" and translates
        /// "A" again. If code then sets "C", "C" becomes Original.
        /// </summary>
        private void LocalizeProperty(DependencyObject element, DependencyProperty property, bool allowComposed)
        {
            // Bound values come from their source and are left alone. Non-string values, such as
            // Content holding a control, and empty strings are skipped.
            if (BindingOperations.IsDataBound(element, property)) return;
            if (element.GetValue(property) is not string current || current.Length == 0) return;
            var memory = TranslationMemory.GetValue(
                element,
                _ => new Dictionary<DependencyProperty, UiTextState>());
            if (!memory.TryGetValue(property, out var state)) memory[property] = state = new UiTextState { Original = current, Last = current };
            else if (current != state.Last) state.Original = current;
            var translated = TranslateUi(state.Original, allowComposed);
            // SetCurrentValue changes the value without replacing its value source. Writing only
            // on a difference avoids needless change notifications.
            if (translated != current) element.SetCurrentValue(property, translated);
            state.Last = translated;
        }

        /// <summary>
        /// Walks the logical tree from root. Composed translation is allowed only when the root is
        /// StatsContent, and only for TextBlock text.
        /// </summary>
        private void LocalizeUi(DependencyObject root)
        {
            // Reference comparison stops an element from being handled twice when it is reachable
            // both as an item and as a logical child.
            var visited = new HashSet<DependencyObject>(ReferenceEqualityComparer.Instance);
            var allowComposed = ReferenceEquals(root, StatsContent);
            void Visit(DependencyObject element)
            {
                // Text boxes and flow documents hold user-edited text, so they and their subtrees
                // are not translated.
                if (!visited.Add(element) || element is TextBoxBase || element is FlowDocument) return;
                if (element is TextBlock) LocalizeProperty(element, TextBlock.TextProperty, allowComposed);
                if (element is HeaderedItemsControl) LocalizeProperty(element, HeaderedItemsControl.HeaderProperty, false);
                if (element is HeaderedContentControl) LocalizeProperty(element, HeaderedContentControl.HeaderProperty, false);
                if (element is ContentControl) LocalizeProperty(element, ContentControl.ContentProperty, false);
                if (element is FrameworkElement) LocalizeProperty(element, FrameworkElement.ToolTipProperty, false);
                if (element is Window) LocalizeProperty(element, Window.TitleProperty, false);
                // Items are walked only when declared directly; items produced from an ItemsSource
                // are not visited through Items.
                if (element is ItemsControl itemsControl && itemsControl.ItemsSource == null)
                    foreach (var item in itemsControl.Items)
                        if (item is DependencyObject dependencyItem) Visit(dependencyItem);
                foreach (var child in LogicalTreeHelper.GetChildren(element))
                    if (child is DependencyObject dependencyChild) Visit(dependencyChild);
            }
            Visit(root);
        }

        private void RenderMaterials()
        {
            // Hooks run once: each timer tick stops the timer, so it fires once per restart, and
            // closing the window stops any pending tick.
            if (!_materialCountInitialized)
            {
                _materialCountInitialized = true;
                _materialCountTimer.Tick += (_, _) =>
                {
                    _materialCountTimer.Stop();
                    if (!_closing) UpdateMaterialCount();
                };
                Closed += (_, _) => _materialCountTimer.Stop();
            }
            if (MaterialChoice.ItemsSource == null)
            {
                // The flag makes MaterialChoice_Changed ignore the selection set here.
                _loadingMaterials = true;
                MaterialChoice.ItemsSource = StoryMaterialService.Titles;
                MaterialChoice.SelectedIndex = _materialIndex;
                _loadingMaterials = false;
            }
            // The editor reloads only when the project object itself has been replaced, not on
            // every render.
            if (!ReferenceEquals(_materialsProject, _project))
            {
                _materialsProject = _project;
                LoadMaterial();
            }
            UpdateMaterialCount();
        }

        private void MaterialChoice_Changed(object sender, SelectionChangedEventArgs e)
        {
            // A negative index means the selection was cleared; nothing is loaded.
            if (_loading || _loadingMaterials || MaterialChoice.SelectedIndex < 0) return;
            // Both calls run before _materialIndex changes, while the previous material is still
            // current.
            CaptureCurrent();
            RecordHistory();
            _materialIndex = MaterialChoice.SelectedIndex;
            LoadMaterial();
        }

        private void LoadMaterial()
        {
            _loadingMaterials = true;
            try
            {
                // Setting IsUndoEnabled to false clears the editor's undo stack, so Ctrl+Z cannot
                // bring back text from a different material.
                MaterialEditor.IsUndoEnabled = false;
                MaterialEditor.Text = _project.Materials.Get(_materialIndex);
                MaterialEditor.IsUndoEnabled = true;
                MaterialEditor.CaretIndex = 0;
                MaterialEditor.ScrollToHome();
                MaterialHint.Text = StoryMaterialService.Hints[_materialIndex];
                // The scene-outline button appears only for slot 3.
                OutlineFromScenesButton.Visibility = _materialIndex == 3 ? Visibility.Visible : Visibility.Collapsed;
                MaterialEditor.ToolTip = StoryMaterialService.Titles[_materialIndex];
            }
            finally { _loadingMaterials = false; }
            // The finally block clears the flag even if a lookup such as Hints throws.
            UpdateMaterialCount();
        }

        private void MaterialEditor_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Also guards the case where the event arrives before the named editor field is set.
            if (_loading || _loadingMaterials || MaterialEditor == null) return;
            // Every keystroke is written to the project at once. Only the count is delayed:
            // restarting the timer postpones the tick until typing pauses.
            _project.Materials.Set(_materialIndex, MaterialEditor.Text);
            MarkDirty(false);
            _materialCountTimer.Stop();
            _materialCountTimer.Start();
        }

        private void UpdateMaterialCount()
        {
            if (MaterialCount == null) return;
            var current = _project.Materials.Get(_materialIndex);
            // Slots 0 to 5 count as filled unless blank or whitespace-only. Example: text in slots
            // 0 and 2 only gives 2 of 6.
            var filled = Enumerable.Range(0, 6).Count(i => !string.IsNullOrWhiteSpace(_project.Materials.Get(i)));
            MaterialCount.Text = $"{ScreenplayRules.WordCount(current):N0} слов · {current.Length:N0} символов · заполнено {filled} из 6 материалов";
        }

        /// <summary>
        /// Asks only when the editor holds non-blank text; otherwise replacement goes ahead without
        /// a dialog.
        /// </summary>
        private bool ConfirmMaterialReplace() =>
            string.IsNullOrWhiteSpace(MaterialEditor.Text) ||
            ShowModernDialog("Заменить материал?", $"Текущий текст «{StoryMaterialService.Titles[_materialIndex]}» будет заменён. Изменение можно отменить через Ctrl+Z в редакторе.",
                MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes;

        private void ReplaceMaterial(string value)
        {
            CaptureCurrent();
            RecordHistory();
            // Replacing through the selection, not by assigning Text, makes the change an edit
            // that Ctrl+Z can undo, as the dialog says. TextChanged then stores it, because
            // _loadingMaterials is false.
            MaterialEditor.SelectAll();
            MaterialEditor.SelectedText = value;
            MaterialEditor.CaretIndex = 0;
            MaterialEditor.Focus();
        }

        private void MaterialTemplate_Click(object sender, RoutedEventArgs e)
        {
            if (ConfirmMaterialReplace()) ReplaceMaterial(StoryMaterialService.Templates[_materialIndex]);
        }

        private void OutlineFromScenes_Click(object sender, RoutedEventArgs e)
        {
            if (!ConfirmMaterialReplace()) return;
            CaptureCurrent();
            // Each scene becomes "number. title", then its summary or a placeholder, with blank
            // lines between scenes. Example: scene 2 "Night" with an empty summary yields "2.
            // Night" followed by the placeholder.
            ReplaceMaterial(string.Join("\n\n", _project.Scenes.Select(static s =>
                $"{s.Number}. {s.Title}\n{(s.Summary.Length > 0 ? s.Summary : "[Краткое содержание сцены]")}")));
        }

        private void MaterialImport_Click(object sender, RoutedEventArgs e)
        {
            var picker = new Microsoft.Win32.OpenFileDialog { Title = "Импорт в «" + StoryMaterialService.Titles[_materialIndex] + "»", Filter = "Текст и Markdown (*.txt;*.md)|*.txt;*.md" };
            if (picker.ShowDialog(this) != true) return;
            RunSafely("Импорт материала", () =>
            {
                // 8388608 bytes is 8 × 1024 × 1024. The size is checked before reading, and
                // confirmation is asked only after the file has been read.
                if (new FileInfo(picker.FileName).Length > 8388608) throw new InvalidDataException("Материал превышает 8 МБ.");
                var text = File.ReadAllText(picker.FileName, Encoding.UTF8);
                if (ConfirmMaterialReplace()) ReplaceMaterial(text);
            });
        }

        private void MaterialExport_Click(object sender, RoutedEventArgs e)
        {
            var picker = new Microsoft.Win32.SaveFileDialog
            {
                Title = "Экспорт материалов истории",
                FileName = CleanName(_project.Title) + " — " + StoryMaterialService.Titles[_materialIndex],
                DefaultExt = ".txt",
                Filter = "Текущий материал · TXT|*.txt|Текущий материал · Markdown|*.md|Все материалы · TXT|*.txt|Все материалы · Markdown|*.md"
            };
            if (picker.ShowDialog(this) != true) return;
            // FilterIndex is 1-based. Filters 1 and 2 export the current slot and 3 and 4 pass
            // null for all slots; even indexes choose Markdown. Example: 3 exports all materials
            // as TXT.
            RunSafely("Экспорт материала", () => ProjectStorage.AtomicWrite(picker.FileName,
                StoryMaterialService.Export(_project, picker.FilterIndex <= 2 ? _materialIndex : null, picker.FilterIndex % 2 == 0)));
        }

        private void InitializeMotion()
        {
            // Handlers are attached once, whatever the number of calls.
            if (_motionInitialized) return;
            _motionInitialized = true;
            if (InspectorTabHost != null) InspectorTabHost.SizeChanged += (_, _) => MoveInspectorTabIndicator(false);
            if (RailNavHost != null) RailNavHost.SizeChanged += (_, _) => MoveRailIndicator(CurrentNavButton(), false);
            if (ScriptEditor != null)
            {
                ScriptEditor.LostKeyboardFocus += (_, _) =>
                {
                    if (BlockMarginTag != null) BlockMarginTag.Opacity = BlockMarginBar.Opacity = 0;
                };
                ScriptEditor.GotKeyboardFocus += (_, _) => QueueBlockMarginTag(GetKind(ScriptEditor.CaretPosition?.Paragraph));
            }
            // Placement waits for Loaded dispatcher priority so buttons have measured sizes; size
            // changes later reposition without animation.
            Loaded += (_, _) => Dispatcher.BeginInvoke(DispatcherPriority.Loaded,
                new Action(() => { MoveRailIndicator(CurrentNavButton(), false); MoveInspectorTabIndicator(false); }));
        }

        /// <summary>
        /// Missing named buttons are dropped; CurrentNavButton matches Tag text to _view and
        /// returns null when nothing matches.
        /// </summary>
        private Button[] NavButtons() => new[] { NavEditor, NavBoard, NavStoryboard, NavCharacters,
            NavMaterials, NavNotes, NavStats, NavAI, NavSearch }
            .Where(b => b != null).ToArray();

        private Button CurrentNavButton() =>
            NavButtons().FirstOrDefault(b => b.Tag?.ToString() == _view);

        // Один путь для всех скольжений интерфейса — чтобы «выключить анимации»
        // было одной проверкой, а не россыпью по коду.
        private static void Glide(DependencyObject target, DependencyProperty property,
            double to, int ms, bool animate)
        {
            // Targets that cannot be animated are ignored silently.
            if (target is not Animatable anim) return;
            if (!animate || !SystemParameters.MenuAnimation)
            {
                // A running animation would keep overriding SetValue, so it is removed before the
                // value is set directly.
                anim.BeginAnimation(property, null);
                target.SetValue(property, to);
                return;
            }
            anim.BeginAnimation(property, new DoubleAnimation
            {
                To = to,
                Duration = TimeSpan.FromMilliseconds(ms),
                EasingFunction = GlideEase,
            });
        }

        private void MoveRailIndicator(Button button, bool animate)
        {
            if (RailIndicator == null || RailNavHost == null || RailIndicatorShift == null) return;
            // The rail indicator hides when there is no button, the button is hidden, or it has
            // not been measured yet.
            if (button == null || !button.IsVisible || button.ActualHeight <= 0)
            {
                RailIndicator.Opacity = 0;
                return;
            }
            var point = button.TranslatePoint(new Point(), RailNavHost);
            RailIndicator.Width = button.ActualWidth;
            RailIndicator.Height = button.ActualHeight;
            // An indicator below half opacity was hidden, so it jumps into place instead of
            // sliding from a stale position.
            var firstPlacement = RailIndicator.Opacity < 0.5;
            RailIndicator.Opacity = 1;
            Glide(RailIndicatorShift, TranslateTransform.XProperty, point.X, 320, animate && !firstPlacement);
            Glide(RailIndicatorShift, TranslateTransform.YProperty, point.Y, 320, animate && !firstPlacement);
        }

        // Индикатор — тот же приём, что у рейла: перемещается трансформом,
        // не перерисовывая подложку.
        private void MoveInspectorTabIndicator(bool animate)
        {
            if (InspectorTabHost == null || InspectorTabIndicator == null || InspectorTabShift == null) return;
            // The host is split into three equal tabs. Example: width 300 and tab 2 give a
            // 100-wide indicator at X 200.
            var slot = InspectorTabHost.ActualWidth / 3;
            if (slot <= 0) return;
            InspectorTabIndicator.Width = Math.Max(0, slot);
            InspectorTabIndicator.Height = Math.Max(0, InspectorTabHost.ActualHeight);
            Glide(InspectorTabShift, TranslateTransform.XProperty, slot * Math.Clamp(_inspectorTab, 0, 2), 300, animate);
        }

        // Вход в окно — короткий отклик: плоскость чуть встаёт из глубины.
        private static void AnimateWindowEntrance(Window window)
        {
            if (!SystemParameters.MenuAnimation) return;
            if (window.Content is not FrameworkElement surface) return;
            // The content starts at 97% scale and 10 units lower, then eases to identity over 320
            // ms, scaling about its centre. Any existing RenderTransform is replaced.
            var scale = new ScaleTransform(0.97, 0.97);
            var shift = new TranslateTransform(0, 10);
            var lift = new TransformGroup();
            lift.Children.Add(scale);
            lift.Children.Add(shift);
            surface.RenderTransformOrigin = new Point(0.5, 0.5);
            surface.RenderTransform = lift;
            var easing = new QuinticEase { EasingMode = EasingMode.EaseOut };
            var duration = TimeSpan.FromMilliseconds(320);
            scale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.97, 1, duration) { EasingFunction = easing });
            scale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.97, 1, duration) { EasingFunction = easing });
            shift.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(10, 0, duration) { EasingFunction = easing });
        }

        private void QueueBlockMarginTag(BlockKind kind)
        {
            // The latest kind is always stored. Calls made while an update is pending add no
            // second callback, so several caret moves before rendering produce one update with the
            // last kind.
            _blockTagKind = kind;
            if (_blockTagQueued || BlockMarginTag == null || !IsLoaded) return;
            _blockTagQueued = true;
            Dispatcher.BeginInvoke(DispatcherPriority.Render, new Action(() =>
            {
                _blockTagQueued = false;
                UpdateBlockMarginTag();
            }));
        }

        // Метка полей с именем типа блока, слева от полосы.
        // Метка ездит трансформом.
        private void UpdateBlockMarginTag()
        {
            if (BlockMarginTag == null || BlockMarginBar == null ||
                ScriptEditor?.CaretPosition == null) return;
            // The tag and bar hide during loading, in other views, below 70% zoom, without editor
            // focus, or in typewriter mode.
            if (_loading || _view != "Editor" || _zoom < 0.7 ||
                !ScriptEditor.IsKeyboardFocusWithin || _settings.Typewriter)
            {
                BlockMarginTag.Opacity = BlockMarginBar.Opacity = 0;
                return;
            }
            // An InvalidOperationException anywhere in positioning leaves the tag and bar as they
            // were.
            try
            {
                var paragraph = ScriptEditor.CaretPosition.Paragraph;
                if (paragraph == null ||
                    !TryParagraphBounds(paragraph, paragraph, out var top, out var height, out var lineHeight)) return;
                var point = new Point(0, top);

                // Example: zoom 1 gives page 144, a 114-wide tag, and a bar 128 from the left;
                // zoom 0.7 gives a 70.8-wide tag.
                var page = 144 * _zoom;
                var tagWidth = Math.Max(30, page - 30);
                BlockMarginTag.Width = tagWidth;
                BlockMarginTag.Margin = new Thickness(8, 0, 0, 0);
                BlockMarginBar.Margin = new Thickness(8 + tagWidth + 6, 0, 0, 0);
                BlockMarginTag.Text = _blockTagKind switch
                {
                    BlockKind.Heading => "Место действия",
                    BlockKind.Character => "Персонаж",
                    BlockKind.Dialogue => "Диалог",
                    BlockKind.Parenthetical => "Ремарка",
                    BlockKind.Transition => "Переход",
                    BlockKind.Shot => "План / кадр",
                    _ => "Действие",
                };
                // Метка — в своей высоте макета (13pt), центрирована по строке.
                var tagTop = point.Y + Math.Max(0, (lineHeight - 13) / 2);
                // Полоса сходит с краёв на несколько пунктов.
                var insetV = Math.Min(4, Math.Max(0, (lineHeight - 14) / 2));
                var barTop = point.Y + insetV;
                var barHeight = Math.Max(14, height - insetV * 2);
                var firstPlacement = BlockMarginTag.Opacity < 0.5;
                Glide(BlockMarginShift, TranslateTransform.YProperty, tagTop, 260, !firstPlacement);
                Glide(BlockMarginBarShift, TranslateTransform.YProperty, barTop, 260, !firstPlacement);
                if (!firstPlacement && SystemParameters.MenuAnimation)
                {
                    // Height — свойство макета, поэтому анимируется сама высота, а не трансформ.
                    BlockMarginBar.BeginAnimation(FrameworkElement.HeightProperty,
                        new DoubleAnimation { To = barHeight, Duration = TimeSpan.FromMilliseconds(220),
                            EasingFunction = GlideEase });
                }
                else
                {
                    // The animated height is cleared first, otherwise it would hide the local
                    // Height value.
                    BlockMarginBar.BeginAnimation(FrameworkElement.HeightProperty, null);
                    BlockMarginBar.Height = barHeight;
                }
                BlockMarginTag.Opacity = BlockMarginBar.Opacity = 1;
            }
            catch (InvalidOperationException) { }
        }
    }
}
