/*
 * Builds parts of the main window's interface in code: the Tip of the Day flyout with its unread
 * dot, shared section headers and chips, and the Storyboard page that lists scenes with suggested
 * text frames. ShowTipFlyout stamps today's tip as seen, then builds a popup whose arrows move the
 * shared _flyoutTip index around the Tips array and whose "Все советы" link passes the position on
 * to the tips window. RenderStoryboard clears and rebuilds its host on every call, showing scenes
 * up to _storyboardLimit and raising that limit through a button that renders again. SuggestFrames
 * derives each scene's frames from its block kinds alone.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace ValvoLor;

public partial class MainWindow
{
  /// <summary>
  /// Compares the stored LastTipDay with Today, so the dot clears as soon as the flyout stamps the
  /// day and comes back once Today moves past the stored value.
  /// </summary>
  private void UpdateTipsDot()
  {
    // The dot marks "a new Tip of the Day is waiting" - hidden once today's tip was opened.
    if (TipsDot == null)
      return;
    TipsDot.Visibility = _settings.LastTipDay == Today ? Visibility.Collapsed : Visibility.Visible;
    // The tooltip reads the dot's Visibility, so it must be set after the line above; TipsButton
    // gets its own null check because only TipsDot was guarded.
    if (TipsButton != null)
      TipsButton.ToolTip = TranslateUi(TipsDot.Visibility == Visibility.Visible ? "Совет дня — новый" : "Совет дня");
  }

  // "Совет дня": a small flyout anchored under the tips button: a card with the title, rotating the
  // day's tip in place via the arrows, and a "Все советы" link. Light-dismiss on outside click.
  private void TipsButton_Click(object sender, RoutedEventArgs e) => ShowTipFlyout();

  private void ShowTipFlyout()
  {
    // A click while the flyout is open acts as a toggle: it closes the flyout and returns without
    // rebuilding it or stamping the day again.
    if (_tipPopup?.IsOpen == true)
    {
      _tipPopup.IsOpen = false;
      return;
    }
    // The day is stamped and saved before anything is built, so the dot clears even if the flyout
    // is dismissed at once; UpdateTipsDot then reads the new value.
    _settings.LastTipDay = Today;
    _settings.Save();
    UpdateTipsDot();
    // _flyoutTip is a field rather than a local so that show(), both arrow handlers and the "Все
    // советы" link share one position.
    _flyoutTip = TipOfTheDay();
    var title = UiText(TranslateUi("Совет дня"), 12.5, bold: true);
    title.SetResourceReference(TextBlock.ForegroundProperty, "Accent");
    // The date culture follows the UI language: "kk" and "en" map to their cultures, and any other
    // value falls back to ru-RU.
    var date = UiText(DateTime.Today.ToString("d MMMM", System.Globalization.CultureInfo.GetCultureInfo(_settings.UiLanguage switch { "kk" => "kk-KZ", "en" => "en-US", _ => "ru-RU" })), 12, muted: true);
    var head = new DockPanel();
    // The last DockPanel child fills the remaining space, so the date is docked right and added
    // first, and the title takes what is left.
    DockPanel.SetDock(date, Dock.Right);
    head.Children.Add(date);
    head.Children.Add(title);
    // The category and counter start empty because show() fills them on every change of tip.
    var category = UiText("", 11.5, muted: true, bold: true);
    category.Margin = new Thickness(0, 12, 0, 0);
    var text = new TextBlock
    {
      FontSize = 16,
      LineHeight = 24,
      TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 4, 0, 0),
      FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI")
    };
    text.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");

    // A local helper that builds both icon-only arrow buttons with the same style, size and
    // translated tooltip.
    Button arrow(string glyph, string tip)
    {
      var b = new Button
      {
        Style = (Style)FindResource("TitleButton"),
        Content = new TextBlock
        {
          Text = glyph,
          FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
          FontSize = 10,
          HorizontalAlignment = HorizontalAlignment.Center,
          VerticalAlignment = VerticalAlignment.Center
        },
        Width = 28,
        Height = 28,
        ToolTip = TranslateUi(tip)
      };
      return b;
    }

    var prev = arrow("\uE76B", "Предыдущий совет");
    var next = arrow("\uE76C", "Следующий совет");
    var count = UiText("", 11.5, muted: true);
    count.VerticalAlignment = VerticalAlignment.Center;
    count.Margin = new Thickness(4, 0, 0, 0);
    count.FontFamily = new FontFamily("Segoe UI Variable Small, Segoe UI");
    // "Все советы" as a quiet link-style button.
    var all = new Button
    {
      Content = TranslateUi("Все советы"),
      Padding = new Thickness(10, 5, 10, 5),
      BorderThickness = new Thickness(0),
      Background = Brushes.Transparent,
      FontSize = 12.5,
      FontWeight = FontWeights.SemiBold,
      VerticalAlignment = VerticalAlignment.Center
    };
    all.SetResourceReference(Control.ForegroundProperty, "Accent");
    // Footer: "Все советы" docked right, prev/next + counter fill the rest.
    var footer = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
    DockPanel.SetDock(all, Dock.Right);
    footer.Children.Add(all);
    var navRow = new StackPanel { Orientation = Orientation.Horizontal };
    navRow.Children.Add(prev);
    navRow.Children.Add(next);
    navRow.Children.Add(count);
    footer.Children.Add(navRow);
    var content = new StackPanel();
    content.Children.Add(head);
    content.Children.Add(category);
    content.Children.Add(text);
    content.Children.Add(footer);

    // Rewrites the three text blocks from the current _flyoutTip. It runs once before opening and
    // after every arrow click, so the card is updated in place rather than rebuilt.
    void show()
    {
      var tip = Tips[_flyoutTip];
      category.Text = TranslateUi(tip.Section);
      text.Text = TranslateUi(tip.Text);
      count.Text = $"{_flyoutTip + 1} / {Tips.Length}";
    }

    prev.Click += (_, _) =>
    {
      // Adding Tips.Length before subtracting keeps the index non-negative: at 0 with 10 tips, (0
      // + 10 - 1) % 10 = 9 wraps to the last tip.
      _flyoutTip = (_flyoutTip + Tips.Length - 1) % Tips.Length;
      show();
    };
    next.Click += (_, _) =>
    {
      // Wraps forward the same way: at 9 with 10 tips, 10 % 10 = 0 returns to the first tip.
      _flyoutTip = (_flyoutTip + 1) % Tips.Length;
      show();
    };

    // Focusable lets card.Focus() at the end move keyboard focus into the popup, so its
    // PreviewKeyDown can see Escape; a null FocusVisualStyle hides the focus rectangle.
    var card = new Border
    {
      Width = 360,
      Padding = new Thickness(18, 14, 12, 12),
      CornerRadius = new CornerRadius(14),
      BorderThickness = new Thickness(1),
      Margin = new Thickness(14, 4, 14, 18),
      Child = content,
      Focusable = true,
      FocusVisualStyle = null,
      Effect = new DropShadowEffect { BlurRadius = 24, ShadowDepth = 6, Direction = 270, Opacity = 0.18 }
    };
    card.SetResourceReference(Border.BackgroundProperty, "Surface");
    card.SetResourceReference(Border.BorderBrushProperty, "Line");
    UseTextFont(card);

    // StaysOpen = false gives the light dismiss on an outside click. AllowsTransparency lets the
    // rounded corners and shadow draw over the window. The -300 offset shifts the 360-wide card
    // left so it hangs under the button.
    var popup = new Popup
    {
      PlacementTarget = TipsButton,
      Placement = PlacementMode.Bottom,
      StaysOpen = false,
      AllowsTransparency = true,
      PopupAnimation = PopupAnimation.Fade,
      HorizontalOffset = -300,
      VerticalOffset = 2,
      Child = card
    };
    // Escape closes the popup and puts focus back on the tips button; Handled stops the key from
    // going further.
    popup.PreviewKeyDown += (_, key) =>
    {
      if (key.Key == Key.Escape)
      {
        popup.IsOpen = false;
        TipsButton.Focus();
        key.Handled = true;
      }
    };
    all.Click += (_, _) =>
    {
      // Sets the window's cursor one step behind the flyout's tip, wrapping the same way: at 0
      // with 10 tips it becomes 9.
      _tipCursor = (_flyoutTip - 1 + Tips.Length) % Tips.Length;
      ShowTipsWindow();
      popup.IsOpen = false;
    };
    // Every way of closing the popup (light dismiss, Escape or the link) returns focus to the tips
    // button.
    popup.Closed += (_, _) => TipsButton.Focus();

    // The text is filled before LocalizeUi walks the card. _tipPopup is stored before opening so
    // the next button click can find the open popup and close it.
    show();
    LocalizeUi(card);
    _tipPopup = popup;
    popup.IsOpen = true;
    card.Focus();
  }

  /// Pin the body text font, size, weight, style and colour on a root element built in code.
  private static void UseTextFont(FrameworkElement root)
  {
    // Attached TextElement values set on the root are inherited by the text inside it; the
    // foreground is a resource reference, so it follows theme changes.
    TextElement.SetFontFamily(root, new FontFamily("Segoe UI Variable Text, Segoe UI"));
    TextElement.SetFontSize(root, 14);
    TextElement.SetFontWeight(root, FontWeights.Normal);
    TextElement.SetFontStyle(root, FontStyles.Normal);
    root.SetResourceReference(TextElement.ForegroundProperty, "PrimaryText");
  }

  /// <summary>
  /// ConfigureAwait(true) resumes on the UI thread, which UpdateAccountButton needs; the button is
  /// updated only when RefreshAsync returns true.
  /// </summary>
  private async Task RefreshAuthConfigAsync()
  {
    // Swallow network/decode errors so the UI stays usable offline.
    try
    {
      if (await AuthConfig.RefreshAsync().ConfigureAwait(true))
        UpdateAccountButton();
    }
    catch (Exception e) when (e is HttpRequestException or TaskCanceledException or OperationCanceledException or System.IO.IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
    {
      // Offline, slow, or bad response: nothing to update.
    }
  }

  // The small chip shown next to section titles.
  private static Border Chip(string text, string background = "AccentSoft", string foreground = "Accent")
  {
    // The colours are passed as resource keys rather than brushes, so SetResourceReference keeps
    // the chip in step with the theme; the default is the accent pair.
    var border = new Border
    {
      Child = new TextBlock { Text = text, FontSize = 11.5, FontWeight = FontWeights.SemiBold },
      CornerRadius = new CornerRadius(9),
      Padding = new Thickness(9, 2, 9, 3),
      VerticalAlignment = VerticalAlignment.Center
    };
    border.SetResourceReference(Border.BackgroundProperty, background);
    ((TextBlock)border.Child).SetResourceReference(TextBlock.ForegroundProperty, foreground);
    return border;
  }

  // A workspace section header: display title, theme chip, one line on what this section is for.
  private StackPanel SectionHeader(string title, string chip, string lede)
  {
    // Title, chip and lede are all translated here; the lede wraps and is capped at 760 wide so
    // long lines stay readable.
    var panel = new StackPanel { Margin = new Thickness(0, 0, 0, 18) };
    var titleRow = new StackPanel { Orientation = Orientation.Horizontal };
    var heading = UiText(TranslateUi(title), 26, bold: true);
    heading.FontFamily = new FontFamily("Segoe UI Variable Display, Segoe UI");
    titleRow.Children.Add(heading);
    var badge = Chip(TranslateUi(chip));
    badge.Margin = new Thickness(12, 4, 0, 0);
    titleRow.Children.Add(badge);
    panel.Children.Add(titleRow);
    var description = UiText(TranslateUi(lede), 13.5, muted: true);
    description.TextWrapping = TextWrapping.Wrap;
    description.LineHeight = 21;
    description.MaxWidth = 760;
    description.HorizontalAlignment = HorizontalAlignment.Left;
    description.Margin = new Thickness(0, 6, 0, 0);
    panel.Children.Add(description);
    return panel;
  }

  // ---- Storyboard ----
  // Suggested frames per scene, built from the screenplay text alone: a wide shot from the heading,
  // a medium shot from action, close-ups on dialogue. Frames are text cards for now.
  public static List<(string Plan, string Description)> SuggestFrames(SceneData scene, int max = 4)
  {
    // Walks the blocks in order and adds at most one frame per block. lastSpeaker links a
    // Character block to the Dialogue that follows it, and it is cleared after use, so a second
    // Dialogue block without a new Character block adds no frame. Other block kinds add nothing.
    var frames = new List<(string Plan, string Description)>();
    string? lastSpeaker = null;
    foreach (var block in scene.Blocks)
    {
      var text = ScreenplayRules.Text(block).Trim();
      // Blocks that are empty after trimming are skipped without resetting lastSpeaker.
      if (text.Length == 0)
        continue;
      switch (block.Kind)
      {
        case BlockKind.Heading:
          // A heading becomes a wide shot of the place plus the lowercased time: where "КУХНЯ" and
          // time "НОЧЬ" give "КУХНЯ, ночь". If no place is parsed, the whole heading text is used.
          var (where, time, _) = HeadingAssist.Parts(text);
          frames.Add(("Общий план", where.Length > 0 ? where + (time.Length > 0 ? ", " + time.ToLowerInvariant() : "") : text));
          break;
        case BlockKind.Shot:
          frames.Add(("План", text));
          break;
        case BlockKind.Action:
          // The first sentence runs up to the first ". ", "! ", "? " or newline, and that
          // separator is dropped; if splitting yields nothing, the whole text is kept. It is then
          // cut to 110 characters plus an ellipsis.
          var firstSentence = text.Split(new[] { ". ", "! ", "? ", "\n" }, StringSplitOptions.RemoveEmptyEntries).FirstOrDefault()?.Trim() ?? text;
          frames.Add(("Средний план", firstSentence.Length > 110 ? firstSentence.Substring(0, 110) + "…" : firstSentence));
          break;
        case BlockKind.Character:
          lastSpeaker = WriterAnalysis.SpeakerName(text);
          break;
        case BlockKind.Dialogue:
          if (lastSpeaker != null)
          {
            // The dialogue quote is cut to 80 characters plus an ellipsis.
            var line = text.Length > 80 ? text.Substring(0, 80) + "…" : text;
            frames.Add(("Крупный план", $"{lastSpeaker}: «{line}»"));
            lastSpeaker = null;
          }
          break;
      }
      // Checked after each block; since a block adds at most one frame, the list never grows past
      // max.
      if (frames.Count >= max)
        break;
    }
    // A scene with no usable blocks still gets one generic frame carrying its title, so every row
    // has at least one card.
    if (frames.Count == 0)
      frames.Add(("Кадр", scene.Title));
    return frames;
  }

  private void RenderStoryboard()
  {
    if (StoryboardHost == null)
      return;
    // Each call rebuilds the whole page; the "more" button relies on this by calling it again with
    // a higher limit.
    StoryboardHost.Children.Clear();
    StoryboardHost.Children.Add(SectionHeader("Раскадровка", "Первая версия",
      "Каждая сцена — ряд кадров. Пока ValvoLor предлагает кадры по тексту: общий план из заголовка, действие, крупные планы на репликах. Скоро в каждый кадр можно будет нарисовать набросок или вставить картинку."));
    // Scenes with no entry in the timings show a duration of 0 through the TryGetValue fallback
    // below.
    var timings = Timings().ToDictionary(t => t.SceneId, t => t.Seconds);
    int shown = 0;
    foreach (var scene in _project!.Scenes)
    {
      // shown counts the rows built, and after the loop it decides whether to offer the remaining
      // scenes.
      if (shown >= _storyboardLimit)
        break;
      shown++;
      var row = new Grid { Margin = new Thickness(0, 0, 0, 14) };
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(210) });
      row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
      var meta = new DockPanel { Margin = new Thickness(0, 4, 18, 0) };
      var accent = new Border { Width = 4, CornerRadius = new CornerRadius(2), Margin = new Thickness(0, 2, 12, 2) };
      // The scene's own card colour wins. Otherwise the phase, clamped to 0..3, picks the act
      // colour key, so phases outside that range use the first or last colour.
      var cardAccent = CardBrush(scene.CardColor);
      if (cardAccent != null)
        accent.Background = cardAccent;
      else
        accent.SetResourceReference(Border.BackgroundProperty, ActColorKeys[Math.Clamp(scene.Phase, 0, 3)]);
      DockPanel.SetDock(accent, Dock.Left);
      meta.Children.Add(accent);
      var metaStack = new StackPanel();
      var num = UiText($"{scene.Number} · {TranslateUi(PhaseNames[Math.Clamp(scene.Phase, 0, 3)])}", 11.5, muted: true, bold: true);
      metaStack.Children.Add(num);
      var title = UiText(scene.Title, 14, bold: true);
      title.TextWrapping = TextWrapping.Wrap;
      title.Margin = new Thickness(0, 3, 0, 0);
      metaStack.Children.Add(title);
      var duration = UiText("≈ " + RuntimeEstimate.Clock(timings.TryGetValue(scene.Id, out var s) ? s : 0), 12, muted: true);
      duration.Margin = new Thickness(0, 4, 0, 0);
      metaStack.Children.Add(duration);
      var open = new Button
      {
        Content = TranslateUi("Открыть сцену"),
        Padding = new Thickness(0, 6, 0, 0),
        BorderThickness = new Thickness(0),
        Background = Brushes.Transparent,
        HorizontalAlignment = HorizontalAlignment.Left,
        FontSize = 12
      };
      open.SetResourceReference(Control.ForegroundProperty, "Accent");
      // The captured scene lets the click select that scene and switch to the Editor page.
      var target = scene;
      open.Click += (_, _) => { SelectScene(target); Navigate("Editor"); };
      metaStack.Children.Add(open);
      meta.Children.Add(metaStack);
      row.Children.Add(meta);

      var frames = new WrapPanel();
      int i = 0;
      foreach (var (plan, desc) in SuggestFrames(scene))
      {
        // Frames are numbered from 1 within each scene.
        i++;
        var frame = new StackPanel { Width = 196, Margin = new Thickness(0, 0, 12, 10) };
        var pic = new Border { Height = 110, CornerRadius = new CornerRadius(10), BorderThickness = new Thickness(1) };
        pic.SetResourceReference(Border.BackgroundProperty, "SurfaceSubtle");
        pic.SetResourceReference(Border.BorderBrushProperty, "Line");
        var picStack = new Grid();
        var label = UiText(TranslateUi("Кадр") + " " + i.ToString() + " · " + TranslateUi(plan), 11, muted: true, bold: true);
        label.Margin = new Thickness(10, 8, 10, 0);
        label.VerticalAlignment = VerticalAlignment.Top;
        picStack.Children.Add(label);
        var placeholder = new TextBlock { Text = "\uE722", FontFamily = new FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"), FontSize = 26, Opacity = 0.35, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 12, 0, 0) };
        placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Muted");
        picStack.Children.Add(placeholder);
        pic.Child = picStack;
        pic.ToolTip = TranslateUi("Скоро: набросок или картинка для кадра");
        frame.Children.Add(pic);
        var caption = UiText(desc, 12);
        caption.TextWrapping = TextWrapping.Wrap;
        // The caption is clipped to a height of 34 and ends in an ellipsis, so long descriptions
        // don't stretch the frame.
        caption.MaxHeight = 34;
        caption.TextTrimming = TextTrimming.CharacterEllipsis;
        caption.Margin = new Thickness(2, 6, 2, 0);
        frame.Children.Add(caption);
        frames.Children.Add(frame);
      }
      // Frames go in the star column; the meta panel stays in the fixed 210-wide column 0 by
      // default.
      Grid.SetColumn(frames, 1);
      row.Children.Add(frames);

      var card = UiCard(row, 16);
      card.Margin = new Thickness(0, 0, 0, 12);
      StoryboardHost.Children.Add(card);
    }
    if (_project.Scenes.Count > shown)
    {
      // The label shows how many scenes are left: with 100 scenes and a limit of 40 it reads
      // "(60)". A click raises the limit to 80 and renders the page again.
      var more = UiButton(TranslateUi("Показать ещё сцены") + $" ({_project.Scenes.Count - shown})", () => { _storyboardLimit += 40; RenderStoryboard(); });
      more.HorizontalAlignment = HorizontalAlignment.Left;
      StoryboardHost.Children.Add(more);
    }
    // Localizing and animating run only after every row has been added, so they cover the whole
    // rebuilt page.
    LocalizeUi(StoryboardHost);
    AnimateChildrenIn(StoryboardHost);
  }
}
