/*
 * Builds the daily writing report and delivers it three ways: as a WPF sheet in a browsable tool
 * window, as a printed page, and as a saved HTML file. LoadReport gathers a day's summary and its
 * Monday-to-Sunday week into ReportData. BuildReportSheet then stacks the header, the eight
 * punch-card figures from ReportCells, the DayChart and WeekChart canvases, a project table and
 * notes. The window and the printer both use BuildReportSheet, so screen and paper look the same.
 * SaveReportHtml writes the same figures as plain tables.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Shapes;

namespace ValvoLor;

public partial class MainWindow
{
	/// <summary>Builds the paper the report is painted on, on screen and on the printed page alike.</summary>
	private Border BuildReportSheet(ReportData data, double width)
	{
		// Every brush is frozen through Frozen. A frozen WPF brush is immutable, skips change
		// tracking and can be shared by every element on the sheet.
		Brush ink = Frozen(Color.FromRgb(21, 23, 31));
		Brush muted = Frozen(Color.FromRgb(93, 100, 117));
		Brush line = Frozen(Color.FromRgb(227, 229, 236));

		// The theme's lilac, kept hot for the bars and faded for the area under the line.
		Color accent = (ThemeBrush("PrimaryFill") as SolidColorBrush)?.Color ?? Color.FromRgb(91, 91, 214);
		Brush accentBrush = Frozen(accent);
		// Alpha 92 of 255 makes the soft accent about 36% opaque. It is used for the activity
		// strip and the unselected week bars.
		Brush accentSoft = Frozen(Color.FromArgb(92, accent.R, accent.G, accent.B));
		Brush removedBrush = Frozen(Color.FromRgb(184, 189, 202));
		FontFamily mono = new("Consolas, Courier New");

		TextBlock Section(string text)
		{
			TextBlock t = MakeText(TranslateUi(text), 13, ink, bold: true);
			t.Margin = new Thickness(0, 28, 0, 10);
			return t;
		}

		WorkdaySummary day = data.Day;
		// The width left for the charts is the sheet width minus the 40-pixel left and right
		// padding set on the sheet below.
		double contentWidth = width - 80;

		StackPanel stack = new();

		DockPanel top = new();
		TextBlock date = MakeText(day.Day.ToDateTime(TimeOnly.MinValue).ToString("d MMMM yyyy, dddd", ReportCulture), 13, muted);
		DockPanel.SetDock(date, Dock.Right);
		date.VerticalAlignment = VerticalAlignment.Center;
		top.Children.Add(date);
		top.Children.Add(MakeText(TranslateUi("ЕЖЕДНЕВНЫЙ ОТЧЁТ"), 15, ink, bold: true, family: new FontFamily("Courier New")));
		stack.Children.Add(top);

		TextBlock kicker = MakeText(TranslateUi("Рабочий день сценариста · ValvoLor"), 12, muted);
		kicker.Margin = new Thickness(0, 2, 0, 18);
		stack.Children.Add(kicker);

		// An empty day gets only the header, this explanation and the footer. No cards, charts,
		// tables or notes are added.
		if (day.IsEmpty)
		{
			TextBlock empty = MakeText(TranslateUi("В этот день ValvoLor не записал работы. Отчёт заполняется сам, пока вы пишете: каждую минуту отмечается время за текстом и сколько слов прибавилось или ушло."), 14, muted);
			empty.LineHeight = 22;
			empty.Margin = new Thickness(0, 30, 0, 30);
			empty.MaxWidth = 560;
			empty.HorizontalAlignment = HorizontalAlignment.Left;
			stack.Children.Add(empty);
		}
		else
		{
			// Punch-card row: when the day started, stopped, how long it lasted, how much it wrote.
			Grid cards = new();
			// The card grid is four columns by two rows, sized to the eight cells that ReportCells
			// returns.
			for (int i = 0; i < 4; i++)
			{
				cards.ColumnDefinitions.Add(new ColumnDefinition());
			}
			cards.RowDefinitions.Add(new RowDefinition());
			cards.RowDefinitions.Add(new RowDefinition());

			(string Label, string Value)[] cells = ReportCells(day);

			for (int i = 0; i < cells.Length; i++)
			{
				StackPanel cell = new() { Margin = new Thickness(12, 9, 12, 10) };
				cell.Children.Add(MakeText(TranslateUi(cells[i].Label), 11.5, muted));
				TextBlock value = MakeText(cells[i].Value, 19, ink, bold: true, family: mono);
				value.Margin = new Thickness(0, 3, 0, 0);
				cell.Children.Add(value);

				Border box = new()
				{
					Child = cell,
					BorderBrush = line,
					BorderThickness = new Thickness(i % 4 == 0 ? 1 : 0, i < 4 ? 1 : 0, 1, 1),
				};
				// Cells 0–3 fill row 0 and cells 4–7 fill row 1.
				Grid.SetColumn(box, i % 4);
				Grid.SetRow(box, i / 4);
				cards.Children.Add(box);
			}
			stack.Children.Add(cards);

			// Activity by quarter of an hour, across the span of the day.
			stack.Children.Add(Section("День по четверть часа: добавленные слова"));
			stack.Children.Add(DayChart(day, contentWidth, ink, muted, line, accentBrush, accentSoft, removedBrush, mono));

			// Week: bars for each day, the selected one set apart.
			stack.Children.Add(Section("Неделя"));
			stack.Children.Add(WeekChart(data.Week, day.Day, contentWidth, ink, muted, line, accentBrush, accentSoft, mono));

			// Per-project breakdown for the day.
			stack.Children.Add(Section("Проекты"));
			Grid table = new();
			// Adds one auto-height table row at grid row id. The first cell is left-aligned in the
			// normal font, and the three figure cells are right-aligned in the monospace font.
			// Header rows use smaller muted text.
			void Row(int id, string a, string b, string c, string d, bool header)
			{
				table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
				string[] cellsText = { a, b, c, d };
				for (int i = 0; i < 4; i++)
				{
					TextBlock t = MakeText(cellsText[i], 13, header ? muted : ink, family: i == 0 ? null : mono);
					if (header)
					{
						t.FontSize = 11.5;
					}
					t.TextAlignment = i == 0 ? TextAlignment.Left : TextAlignment.Right;
					Border box = new()
					{
						Child = t,
						Padding = new Thickness(0, 7, i == 3 ? 0 : 4, 7),
						BorderBrush = line,
						BorderThickness = new Thickness(0, 0, 0, 1),
					};
					Grid.SetRow(box, id);
					Grid.SetColumn(box, i);
					table.Children.Add(box);
				}
			}
			// The project name takes all the remaining width, and the three figure columns are a
			// fixed 130 pixels each.
			table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			for (int i = 0; i < 3; i++)
			{
				table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(130) });
			}
			Row(0, TranslateUi("Проект"), TranslateUi("Активно"), TranslateUi("Слов +"), TranslateUi("Слов −"), header: true);
			// Data rows start at 1 because row 0 holds the header.
			int line2 = 1;
			foreach (WorkProject project in day.Projects)
			{
				Row(line2++, project.Name, WorkdayLog.Duration(project.Active), "+" + project.Added.ToString("N0", ReportCulture), "−" + project.Removed.ToString("N0", ReportCulture), header: false);
			}
			stack.Children.Add(table);

			// Short editorial notes drawn from the aggregate.
			stack.Children.Add(Section("Заметки дня"));
			List<string> notes = new();
			// A negative BestHour means there is no best hour, so the note is skipped.
			if (day.BestHour >= 0)
			{
				// The end hour wraps with % 24, so a best hour of 23 reads 23:00–00:00.
				notes.Add(TranslateUi("Самый продуктивный час") + ": " + $"{day.BestHour:00}:00–{(day.BestHour + 1) % 24:00}:00");
			}
			if (day.Breaks.Count > 0)
			{
				// The length comes from Max. The start comes from sorting by length and taking the
				// first break; OrderByDescending is stable, so on a tie the earliest-listed break
				// of that length is shown.
				notes.Add(TranslateUi("Самый долгий перерыв") + ": " + WorkdayLog.Duration(day.Breaks.Max(b => b.Length)) + ", " + TranslateUi("начался в") + " " + WorkdayLog.Clock(day.Breaks.OrderByDescending(b => b.Length).First().Start));
			}
			notes.Add(TranslateUi("Сессий фокуса") + ": " + day.FocusSessions + " · " + TranslateUi("передышек") + ": " + day.Meditations + " · " + TranslateUi("экспортов") + ": " + day.Exports + " · " + TranslateUi("сохранений") + ": " + day.Saves);
			// Span is passed to Duration like the minute counts, so 240 is four hours at the desk.
			// The nudge appears only when the day also had no breaks and no meditations.
			if (day.Span >= 240 && day.Meditations == 0 && day.Breaks.Count == 0)
			{
				notes.Add(TranslateUi("Больше четырёх часов без перерыва — в следующий раз попробуйте передышку (Ctrl+Shift+M)."));
			}
			foreach (string note in notes)
			{
				TextBlock t = MakeText("— " + note, 13, ink);
				t.Margin = new Thickness(0, 0, 0, 6);
				stack.Children.Add(t);
			}
		}

		TextBlock footer = MakeText(TranslateUi("Учитываются только время и число слов — текст сценария в отчёт не попадает."), 11, muted);
		footer.Margin = new Thickness(0, 26, 0, 0);
		stack.Children.Add(footer);

		// Its 40-pixel side padding is what contentWidth above subtracts.
		Border sheet = new()
		{
			Width = width,
			Background = Brushes.White,
			Child = stack,
			Padding = new Thickness(40, 34, 40, 30),
			CornerRadius = new CornerRadius(4),
			BorderBrush = Frozen(Color.FromArgb(26, 0, 0, 0)),
			BorderThickness = new Thickness(1),
		};
		return sheet;
	}

	/// <summary>The day's punch card: the same eight figures on the sheet and in the saved HTML.</summary>
	private static (string Label, string Value)[] ReportCells(WorkdaySummary day) =>
	[
		("Начало", WorkdayLog.Clock(day.First)),
		("Конец", WorkdayLog.Clock(day.Last + 1)),
		("За столом", WorkdayLog.Duration(day.Span)),
		("Активно", WorkdayLog.Duration(day.ActiveMinutes)),
		("Слов добавлено", "+" + day.Added.ToString("N0", ReportCulture)),
		("Слов убрано", "−" + day.Removed.ToString("N0", ReportCulture)),
		("Итог за день", (day.Net >= 0 ? "+" : "−") + Math.Abs(day.Net).ToString("N0", ReportCulture)),
		("Перерывы", day.Breaks.Count + " · " + WorkdayLog.Duration(day.Breaks.Sum(b => b.Length))),
	];

	/// <summary>Ctrl+Shift+R: the report window, today first; ← → browse the days.</summary>
	private void ShowWorkdayReport()
	{
		// The viewer holds the window, the title and the scroll area so its handlers can refill
		// the report. The → and Today buttons are also kept on the viewer, unlike the other
		// buttons.
		Window window = NewToolWindow("Отчёт за рабочий день", 1000, 820);
		ReportViewer viewer = new() { owner = this, window = window, dayTitle = UiText("", 15, bold: true), scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto } };
		Button Tool(string text, RoutedEventHandler click)
		{
			Button button = new() { Content = TranslateUi(text), Height = 34, Padding = new Thickness(12, 0, 12, 0), Margin = new Thickness(0, 0, 8, 0) };
			button.Click += click;
			return button;
		}
		StackPanel days = new() { Orientation = Orientation.Horizontal };
		days.Children.Add(Tool("←", viewer.OnPrevious));
		days.Children.Add(viewer.next = Tool("→", viewer.OnNext));
		days.Children.Add(viewer.today = Tool("Сегодня", viewer.OnToday));
		StackPanel actions = new() { Orientation = Orientation.Horizontal };
		actions.Children.Add(Tool("Обновить", viewer.OnReload));
		actions.Children.Add(Tool("Сохранить HTML", viewer.OnSaveHtml));
		actions.Children.Add(Tool("Печать", viewer.OnPrint));
		DockPanel bar = new() { Margin = new Thickness(28, 18, 28, 10) };
		DockPanel.SetDock(days, Dock.Left);
		DockPanel.SetDock(actions, Dock.Right);
		// The day buttons dock left and the actions dock right. The title is added last, so the
		// DockPanel gives it the space left in the middle.
		bar.Children.Add(days);
		bar.Children.Add(actions);
		viewer.dayTitle.VerticalAlignment = VerticalAlignment.Center;
		viewer.dayTitle.TextAlignment = TextAlignment.Center;
		bar.Children.Add(viewer.dayTitle);
		viewer.scroll.SetResourceReference(Control.BackgroundProperty, "EditorBackdrop");
		DockPanel root = new();
		DockPanel.SetDock(bar, Dock.Top);
		root.Children.Add(bar);
		root.Children.Add(viewer.scroll);
		window.Content = root;
		// PreviewKeyDown lets the viewer see arrow keys before the focused button or scroll viewer
		// handles them.
		window.PreviewKeyDown += viewer.OnKeyDown;
		// Today's report is loaded into the viewer before the window is shown, so the window never
		// opens empty.
		viewer.Show(DateOnly.FromDateTime(DateTime.Now), false);
		window.Show();
	}

	/// <summary>The day's summary and its week (Monday to Sunday); today comes from the record in memory.</summary>
	private ReportData LoadReport(DateOnly day)
	{
		// A day that matches the in-memory _workday, compared by its yyyy-MM-dd string, is
		// summarised from memory. This way today's unsaved minutes count. Any other day is read
		// through WorkdayLog.Load.
		WorkdaySummary Of(DateOnly d) => WorkdayLog.Summarize(_workday != null && _workday.Date == d.ToString("yyyy-MM-dd") ? _workday : WorkdayLog.Load(d));
		// DayOfWeek counts Sunday as 0, so (value + 6) % 7 gives days since Monday. Wednesday (3)
		// steps back 2 days and Sunday (0) steps back 6.
		DateOnly monday = day.AddDays(-(((int)day.DayOfWeek + 6) % 7));
		return new ReportData(Of(day), Enumerable.Range(0, 7).Select(i => Of(monday.AddDays(i))).ToArray());
	}

	/// <summary>The report as a plain HTML page: the day's figures, the week and the projects.</summary>
	private void SaveReportHtml(ReportData data, Window owner)
	{
		WorkdaySummary day = data.Day;
		Microsoft.Win32.SaveFileDialog dialog = new() { Filter = "HTML|*.html", FileName = "ValvoLor-" + day.Day.ToString("yyyy-MM-dd") + ".html" };
		// If the dialog is cancelled or closed, nothing is written.
		if (dialog.ShowDialog(owner) != true)
		{
			return;
		}
		RunSafely("Сохранение отчёта", () =>
		{
			System.Text.StringBuilder html = new("<!doctype html><html><head><meta charset=\"utf-8\"><title>ValvoLor</title><style>"
				+ "body{font-family:'Segoe UI',sans-serif;color:#15171F;max-width:860px;margin:40px auto}table{border-collapse:collapse;width:100%;margin-bottom:24px}"
				+ "th,td{padding:6px 10px;border-bottom:1px solid #E3E5EC;text-align:right}th:first-child,td:first-child{text-align:left}th{color:#5D6475;font-weight:normal}"
				+ "</style></head><body>");
			html.Append("<h1>").Append(HtmlText(TranslateUi("Ежедневный отчёт"))).Append("</h1><p>")
				.Append(HtmlText(day.Day.ToDateTime(TimeOnly.MinValue).ToString("d MMMM yyyy, dddd", ReportCulture))).Append("</p>");
			// The header row's <tr> is opened with the table. Each data row closes the previous
			// row and opens its own, and the final </tr> closes the last one, so the tags balance
			// even with no rows.
			void Table(string title, string[] head, IEnumerable<string[]> rows)
			{
				html.Append("<h2>").Append(HtmlText(TranslateUi(title))).Append("</h2><table><tr>");
				foreach (string cell in head)
				{
					html.Append("<th>").Append(HtmlText(TranslateUi(cell))).Append("</th>");
				}
				foreach (string[] row in rows)
				{
					html.Append("</tr><tr>");
					foreach (string cell in row)
					{
						html.Append("<td>").Append(HtmlText(cell)).Append("</td>");
					}
				}
				html.Append("</tr></table>");
			}
			// The day table has two blank header cells; its rows are the same eight punch-card
			// pairs shown on the sheet.
			Table("День", ["", ""], ReportCells(day).Select(c => new[] { TranslateUi(c.Label), c.Value }));
			Table("Неделя", ["День", "Активно", "Слов +", "Слов −"], data.Week.Select(d => new[] { d.Day.ToDateTime(TimeOnly.MinValue).ToString("ddd d MMMM", ReportCulture), WorkdayLog.Duration(d.ActiveMinutes), "+" + d.Added.ToString("N0", ReportCulture), "−" + d.Removed.ToString("N0", ReportCulture) }));
			Table("Проекты", ["Проект", "Активно", "Слов +", "Слов −"], day.Projects.Select(p => new[] { p.Name, WorkdayLog.Duration(p.Active), "+" + p.Added.ToString("N0", ReportCulture), "−" + p.Removed.ToString("N0", ReportCulture) }));
			html.Append("<p>").Append(HtmlText(TranslateUi("Учитываются только время и число слов — текст сценария в отчёт не попадает."))).Append("</p></body></html>");
			// Encoding.UTF8 writes a byte-order mark, and the page also declares utf-8 in its meta
			// tag.
			File.WriteAllText(dialog.FileName, html.ToString(), System.Text.Encoding.UTF8);
		});
	}

	/// <summary>Formats text with the invariant culture for anything the report keeps in its model.</summary>
	private static string Inv(FormattableString text) => FormattableString.Invariant(text);

	private static SolidColorBrush Frozen(Color c)
	{
		SolidColorBrush brush = new(c);
		brush.Freeze();
		return brush;
	}

	/// <summary>
	/// Rounds a maximum up to 1, 2, 2.5, 5 or 10 times a power of ten, for chart axes. For 37 the
	/// magnitude is 10 and the steps give 10, 20, 25, then 50. Zero or negative input yields 10, so
	/// a chart never divides by zero.
	/// </summary>
	private static double NiceMax(double value)
	{
		if (value <= 0)
		{
			return 10;
		}
		double magnitude = Math.Pow(10, Math.Floor(Math.Log10(value)));
		foreach (double step in new[] { 1.0, 2, 2.5, 5, 10 })
		{
			if (step * magnitude >= value)
			{
				return step * magnitude;
			}
		}
		return 10 * magnitude;
	}

	/// <summary>Per-quarter-hour word counts across the day the writer started and stopped.</summary>
	private FrameworkElement DayChart(WorkdaySummary s, double width, Brush ink, Brush muted, Brush line, Brush accent, Brush accentSoft, Brush removed, FontFamily mono)
	{
		// The window runs from the hour of the first minute to the end of the hour holding the
		// last minute.
		int fromHour = s.First / 60;
		int toHour = s.Last / 60 + 1;
		// Windows shorter than six hours are widened to the right first, capped at 24. If that is
		// still too short, they are widened to the left. For example, 21:30–23:20 gives 21–24, too
		// short even after the capped widening, so the start moves back to 18.
		if (toHour - fromHour < 6)
		{
			toHour = Math.Min(24, fromHour + 6);
		}
		if (toHour - fromHour < 6)
		{
			fromHour = Math.Max(0, toHour - 6);
		}

		int fromMin = fromHour * 60;
		int toMin = toHour * 60;
		double left = 44;
		double chartWidth = width - left;
		// unit is pixels per minute across the plotting area, which lies right of the 44-pixel
		// label gutter.
		double unit = chartWidth / (toMin - fromMin);

		// DefaultIfEmpty keeps Max from throwing when the day has no slots.
		double maxAdded = NiceMax(s.Slots.Select(t => (double)t.Added).DefaultIfEmpty(0).Max());
		const double barTop = 0;
		const double barHeight = 150;
		const double baseline = barTop + barHeight;

		Canvas canvas = new()
		{
			Width = width,
			Height = baseline + 52,
		};

		// Horizontal gridlines at 0, half and max.
		for (int i = 0; i <= 2; i++)
		{
			double value = maxAdded * i / 2;
			double y = baseline - barHeight * i / 2;
			canvas.Children.Add(new Line { X1 = left, X2 = width, Y1 = y, Y2 = y, Stroke = line, StrokeThickness = 1 });
			TextBlock label = new()
			{
				Text = value.ToString("N0", ReportCulture),
				FontSize = 10.5,
				Foreground = muted,
				FontFamily = mono,
				Width = 36,
				TextAlignment = TextAlignment.Right,
			};
			Canvas.SetLeft(label, 0);
			// Shifting up 8 pixels centres each label roughly on its gridline.
			Canvas.SetTop(label, y - 8);
			canvas.Children.Add(label);
		}

		// step is the pixel width of one quarter-hour. Bars are 2 pixels narrower and offset by 1,
		// which leaves a gap between neighbours.
		double step = unit * 15;
		foreach (WorkSlot slot in s.Slots)
		{
			// Slots starting outside the chart window are not drawn.
			if (slot.Start < fromMin || slot.Start >= toMin)
			{
				continue;
			}

			double x = left + (slot.Start - fromMin) * unit + 1;
			// Any slot with added words is at least 2 pixels tall so that it stays visible. Slots
			// with none are flat.
			double height = slot.Added <= 0 ? 0 : Math.Max(2, barHeight * slot.Added / maxAdded);
			int minutes = slot.Start;

			// The transparent full-height border makes the whole column hit-testable, so the
			// cell's tooltip appears even above a short or empty bar.
			Border hover = new()
			{
				Width = Math.Max(2, step - 2),
				Height = barHeight,
				Background = Brushes.Transparent,
			};

			Border bar = new()
			{
				Width = Math.Max(2, step - 2),
				Height = height,
				Background = accent,
				CornerRadius = new CornerRadius(Math.Min(3, (step - 2) / 2), Math.Min(3, (step - 2) / 2), 0, 0),
				VerticalAlignment = VerticalAlignment.Bottom,
			};
			// The bar ignores the mouse, so hovering lands on the cell and its tooltip.
			bar.IsHitTestVisible = false;

			Grid cell = new()
			{
				ToolTip = WorkdayLog.Clock(minutes) + "–" + WorkdayLog.Clock(minutes + 15) + "\n" + "+" + slot.Added + " · −" + slot.Removed + " " + TranslateUi("слов") + "\n" + TranslateUi("активно") + " " + slot.Active + " " + TranslateUi("мин"),
			};
			cell.Children.Add(hover);
			cell.Children.Add(bar);
			Canvas.SetLeft(cell, x);
			Canvas.SetTop(cell, barTop);
			canvas.Children.Add(cell);
		}

		// Baseline and the activity strip below it.
		double strip = baseline + 8;
		// The grey track for the activity strip sits 8 pixels below the baseline. Children[^1] is
		// the rectangle just added.
		canvas.Children.Add(new Rectangle { Width = chartWidth, Height = 8, Fill = Frozen(Color.FromRgb(241, 242, 246)), RadiusX = 2, RadiusY = 2, });
		Canvas.SetLeft(canvas.Children[^1], left);
		Canvas.SetTop(canvas.Children[^1], strip);

		// Minutes on which the writer was active, marked on that strip so that
		// pauses and stretches of work are visible even without a word written.
		WorkDay workday = _workday != null && _workday.Date == s.Day.ToString("yyyy-MM-dd") ? _workday : WorkdayLog.Load(s.Day);
		List<int> active = workday.Minutes.Where(m => m.A).Select(m => m.M).OrderBy(m => m).ToList();
		// Active minutes are merged into runs wherever consecutive minutes are at most 2 apart.
		// For example, 600, 601, 603, 607 gives a run 600–603 and a lone 607.
		for (int i = 0; i < active.Count;)
		{
			int run = i;
			while (run + 1 < active.Count && active[run + 1] - active[run] <= 2)
			{
				run++;
			}
			double x = left + (active[i] - fromMin) * unit;
			// A run covers its last minute inclusively, so 600–603 is 4 minutes wide. Even a
			// single minute gets at least 2 pixels.
			double width2 = Math.Max(2, (active[run] - active[i] + 1) * unit);
			Rectangle strand = new()
			{
				Width = width2,
				Height = 8,
				Fill = accentSoft,
				RadiusX = 2,
				RadiusY = 2,
				ToolTip = TranslateUi("За работой") + " " + WorkdayLog.Clock(active[i]) + "–" + WorkdayLog.Clock(active[run] + 1),
			};
			Canvas.SetLeft(strand, x);
			Canvas.SetTop(strand, strip);
			canvas.Children.Add(strand);
			i = run + 1;
		}
		TextBlock stripLabel = new()
		{
			Text = TranslateUi("работа"),
			FontSize = 10,
			Foreground = muted,
			Width = 36,
			TextAlignment = TextAlignment.Right,
		};
		Canvas.SetLeft(stripLabel, 0);
		Canvas.SetTop(stripLabel, strip - 3);
		canvas.Children.Add(stripLabel);

		// Hour labels, every second hour when the day is long.
		int step2 = toMin - fromMin > 720 ? 2 : 1;
		for (int h = fromHour; h <= toHour; h += step2)
		{
			double x = left + (h * 60 - fromMin) * unit;
			TextBlock label2 = new()
			{
				Text = (h % 24).ToString("00") + ":00",
				FontSize = 10.5,
				Foreground = muted,
				FontFamily = mono,
			};
			// Labels are roughly centred on their hour but clamped so the first and last stay
			// inside the canvas.
			Canvas.SetLeft(label2, Math.Min(width - 34, Math.Max(left - 2, x - 16)));
			Canvas.SetTop(label2, strip + 8 + 8);
			canvas.Children.Add(label2);
		}

		return canvas;
	}

	/// <summary>Each day of the week as a labelled column; the selected one stands apart.</summary>
	private FrameworkElement WeekChart(IReadOnlyList<WorkdaySummary> week, DateOnly selected, double width, Brush ink, Brush muted, Brush line, Brush accent, Brush accentSoft, FontFamily mono)
	{
		const double barArea = 110;
		const double barHeight = 3;

		// Every bar shares one rounded-up scale, so days compare fairly.
		double maxAdded = NiceMax(week.Select(d => (double)d.Added).DefaultIfEmpty(0).Max());

		Grid grid = new()
		{
			Width = width,
		};

		foreach (WorkdaySummary _ in week)
		{
			grid.ColumnDefinitions.Add(new ColumnDefinition());
		}

		for (int i = 0; i < week.Count; i++)
		{
			WorkdaySummary d = week[i];
			// The selected day gets the full accent colour and semi-bold text; the other days are
			// muted.
			bool isSelected = d.Day == selected;

			StackPanel panel = new()
			{
				Margin = new Thickness(6, 0, 6, 0),
			};

			TextBlock added = new()
			{
				Text = d.Added > 0 ? "+" + d.Added.ToString("N0", ReportCulture) : "—",
				FontSize = 11.5,
				FontFamily = mono,
				Foreground = isSelected ? ink : muted,
				HorizontalAlignment = HorizontalAlignment.Center,
				FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
			};
			panel.Children.Add(added);

			Grid plot = new()
			{
				Height = barArea,
				Margin = new Thickness(0, 4, 0, 0),
			};

			plot.Children.Add(new Border { Height = 1, VerticalAlignment = VerticalAlignment.Bottom, Background = line });

			// A day with any added words gets at least 3 pixels of bar. A day with none gets no
			// bar, only the 1-pixel base line.
			double barHeightActual = d.Added > 0 ? Math.Max(barHeight, barArea * d.Added / maxAdded) : 0;
			Border bar = new()
			{
				Height = barHeightActual,
				MaxWidth = 56,
				VerticalAlignment = VerticalAlignment.Bottom,
				Background = isSelected ? accent : accentSoft,
				CornerRadius = new CornerRadius(4, 4, 0, 0),
			};
			plot.Children.Add(bar);

			panel.Children.Add(plot);

			panel.Children.Add(new TextBlock
			{
				Text = d.Day.ToDateTime(TimeOnly.MinValue).ToString("ddd d", ReportCulture),
				FontSize = 11.5,
				Foreground = isSelected ? ink : muted,
				HorizontalAlignment = HorizontalAlignment.Center,
				Margin = new Thickness(0, 6, 0, 0),
				FontWeight = isSelected ? FontWeights.SemiBold : FontWeights.Normal,
			});

			panel.Children.Add(new TextBlock
			{
				Text = d.ActiveMinutes > 0 ? WorkdayLog.Duration(d.ActiveMinutes) : "",
				FontSize = 10.5,
				Foreground = muted,
				HorizontalAlignment = HorizontalAlignment.Center,
			});

			panel.ToolTip = d.Day.ToDateTime(TimeOnly.MinValue).ToString("d MMMM", ReportCulture) + "\n" + "+" + d.Added + " · −" + d.Removed + " " + TranslateUi("слов") + "\n" + TranslateUi("активно") + " " + WorkdayLog.Duration(d.ActiveMinutes);
			// A transparent background makes the whole column hit-testable, so its tooltip shows
			// anywhere over it.
			panel.Background = Brushes.Transparent;

			Grid.SetColumn(panel, i);
			grid.Children.Add(panel);
		}

		return grid;
	}

	/// <summary>Lays the report out as a paper sheet and sends it to the printer the user picks.</summary>
	private void PrintReport(ReportData data)
	{
		RunSafely("Печать", () =>
		{
			PrintDialog dialog = new();
			if (dialog.ShowDialog() != true)
			{
				return;
			}

			// The sheet is 40 pixels narrower than the printable area, to match the 20-pixel
			// offset used below, and never narrower than 400.
			double pageWidth = Math.Max(400, dialog.PrintableAreaWidth - 40);
			Border sheet = BuildReportSheet(data, pageWidth);
			// The thin outline that frames the sheet on screen is dropped for paper.
			sheet.BorderThickness = new Thickness(0);

			// The sheet is not in any window, so layout must be run by hand. An infinite height
			// lets it take its natural height, and it is then placed 20 pixels in from the corner
			// before PrintVisual renders it.
			sheet.Measure(new Size(pageWidth, double.PositiveInfinity));
			sheet.Arrange(new Rect(new Point(20, 20), sheet.DesiredSize));
			sheet.UpdateLayout();
			dialog.PrintVisual(sheet, TranslateUi("Отчёт за рабочий день") + " " + data.Day.Day.ToString("yyyy-MM-dd"));
		});
	}
}
