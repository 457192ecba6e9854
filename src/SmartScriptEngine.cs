/*
 * Turns a screenplay editor's typed text into structure and advice: regexes plus HeadingAssist and
 * WriterAnalysis decide when a short Action or Dialogue paragraph should become another block
 * kind, and SuggestForKind offers autocomplete entries for the block kind being typed.
 * SmartFormatScene and SyncMissingCharacters change the SceneData and ProjectData passed in,
 * rewriting block runs, placeholder titles and the character directory. AnalyzeSceneAndProject
 * only reads; it runs scene checks, then AnalyzeSceneCraft, then AnalyzeNameTypos. It adds a
 * single "Good" item only when none of them reported anything. The only shared state is the
 * read-only regexes and the CommonWords set.
 */
using System.Text.RegularExpressions;

namespace ValvoLor;

/// <summary>
/// Pragmatic screenwriting assistance that stays close to normal writing behavior: transitions,
/// speaker names, suggestions and diagnostics.
/// </summary>
public static class SmartScriptEngine
{
    /// <summary>
    /// Anchored at both ends, so the whole trimmed line must be exactly one marker; IgnoreCase lets
    /// "cut to:" match, and the optional [.:] means "FADE OUT", "FADE OUT." and "FADE OUT:" all
    /// match.
    /// </summary>
    private static readonly Regex TransitionPattern = new(
        @"^(?:CUT TO:|SMASH CUT TO:|MATCH CUT TO:|DISSOLVE TO:|FADE IN:|FADE OUT[.:]?|" +
        @"СКЛЕЙКА:|ЗАТЕМНЕНИЕ[.:]?|ЗТМ[.:]?|ИЗ ЗАТЕМНЕНИЯ:|ПЕРЕХОД К:|ВЫТЕСНЕНИЕ:|ФЛЭШБЕК:|КОНЕЦ СЦЕНЫ[.:]?|КОНЕЦ ФИЛЬМА[.:]?)$",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    /// <summary>
    /// Anchored only at the start and eating trailing spaces, so a marker followed by a description
    /// still matches, e.g. "КРУПНО: руки героя".
    /// </summary>
    private static readonly Regex ShotPattern = new(
        @"^(?:КРУПНО:|КРУПНЫЙ ПЛАН:|СРЕДНИЙ ПЛАН:|ОБЩИЙ ПЛАН:|ДЕТАЛЬ:|МАКРО:|ВСТАВКА:|НА ЭКРАНЕ:|POV:|ТОЧКА ЗРЕНИЯ:|ANGLE ON:|CLOSE ON:|INSERT:|WIDE SHOT:)\s*",
        RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);

    /// <summary>
    /// The transition test trims both ends, while the shot test trims only the start because text
    /// may follow the marker; both need a non-null string.
    /// </summary>
    public static bool IsTransition(string text) => TransitionPattern.IsMatch(text.Trim());
    public static bool IsShot(string text) => ShotPattern.IsMatch(text.TrimStart());

    /// <summary>
    /// Detects obvious structural elements while typing without turning the editor into a rigid form:
    /// uppercase heading, transition, known speaker line and DIALOGUE parenthetical.
    /// Only runs on short paragraphs and returns null when nothing deserves promotion.
    /// </summary>
    public static BlockKind? DetectSmartKind(string text, ProjectData project, BlockKind currentKind)
    {
        // Both the length limit and the later checks use the trimmed text, so surrounding spaces
        // never push a line over 120 characters.
        string t = text.Trim();
        if (t.Length == 0 || t.Length > 120) return null;

        // Only Action paragraphs are promoted to these kinds, and the checks run in priority
        // order: a line matching the heading test becomes a Heading even if it would also match a
        // transition or shot.
        if (currentKind == BlockKind.Action)
        {
            if (HeadingAssist.IsHeading(t)) return BlockKind.Heading;
            if (IsTransition(t)) return BlockKind.Transition;
            if (IsShot(t)) return BlockKind.Shot;
            // A whole bracketed line of 3 to 80 characters, such as "(пауза)", is treated as a
            // parenthetical.
            if (t.StartsWith('(') && t.EndsWith(')') && t.Length is >= 3 and <= 80) return BlockKind.Parenthetical;

            // Trailing colons are stripped before extracting the name. Promotion also needs at
            // most 50 characters, an all-uppercase line or a trailing colon, and a project
            // character with that name ignoring case, so unknown uppercase words stay Action.
            string speakerCandidate = WriterAnalysis.SpeakerName(t.TrimEnd(':'));
            if (t.Length <= 50 && (t == t.ToUpperInvariant() || t.EndsWith(':')) &&
                speakerCandidate.Length > 0 &&
                project.Characters.Any(c => c.Name.Equals(speakerCandidate, StringComparison.OrdinalIgnoreCase)))
                return BlockKind.Character;
        }
        else if (currentKind == BlockKind.Dialogue && t.StartsWith('(') && t.EndsWith(')') && t.Length <= 80 && !t.Contains('\n'))
        {
            // Inside dialogue there is no minimum length, so even "()" qualifies, but multi-line
            // text does not.
            return BlockKind.Parenthetical;
        }
        // Any other current kind, or a paragraph matching nothing, is left alone; nothing is ever
        // demoted back to Action.
        return null;
    }

    public static string? SuggestDerivedSceneTitle(string headingText)
    {
        // If Parts yields location "КУХНЯ" and time "НОЧЬ", the result is "Кухня — ночь"; with no
        // time only "Кухня" is returned, and with no location, null.
        var (location, time, _) = HeadingAssist.Parts(headingText);
        if (string.IsNullOrWhiteSpace(location)) return null;
        string shortLocation = CultureTitle(location);
        return string.IsNullOrWhiteSpace(time) ? shortLocation : $"{shortLocation} — {time.ToLowerInvariant()}";
    }

    #region Autocomplete — while typing

    /// <summary>
    /// Lowercases everything and capitalizes only the first character, so "АННА МАРИЯ" becomes
    /// "Анна мария"; blank input gives "".
    /// </summary>
    private static string CultureTitle(string upper)
    {
        if (string.IsNullOrWhiteSpace(upper)) return "";
        string lower = upper.Trim().ToLowerInvariant();
        return char.ToUpperInvariant(lower[0]) + lower[1..];
    }

    /// <summary>
    /// Heading suggestions come wholly from HeadingAssist. Every other branch matches against the
    /// start-trimmed text and its uppercase copy, and kinds without a branch get an empty array.
    /// </summary>
    public static IReadOnlyList<HeadingSuggestion> SuggestForKind(BlockKind kind, string text, ProjectData project, SceneData? currentScene)
    {
        if (kind == BlockKind.Heading) return HeadingAssist.Suggest(text, project);

        string t = text.TrimStart();
        string upper = t.ToUpperInvariant();

        if (kind == BlockKind.Character)
        {
            int idx = t.LastIndexOf('(');
            // A last "(" with no ")" after it means a speaker extension is being typed. For "анна
            // (з", baseName is "АННА" and typedExt is "З", which keeps "(ЗК)" and yields "АННА
            // (ЗК)".
            if (idx >= 0 && !t[idx..].Contains(')'))
            {
                string baseName = t[..idx].Trim().ToUpperInvariant();
                string typedExt = t[(idx + 1)..].Trim().ToUpperInvariant();
                return new[] {
                    ("(ЗК)", "За кадром / Voice Over"),          ("(ГЗК)", "Голос за кадром"),
                    ("(ПО ТЕЛЕФОНУ)", "Реплика по телефону"),    ("(ПРОД.)", "Продолжение реплики"),
                    ("(НА ЭКРАНЕ)", "Голос из экрана / ТВ"),     ("(V.O.)", "Voice Over"),
                    ("(O.S.)", "Off Screen"),                    ("(CONT'D)", "Continued")
                }.Where(e => typedExt.Length == 0 || e.Item1.Trim(new[] {'(', ')'}).StartsWith(typedExt, StringComparison.OrdinalIgnoreCase))
                 .Select(e => new HeadingSuggestion(baseName + " " + e.Item1, baseName + " " + e.Item1, e.Item2, "Ремарка персонажа")).ToArray();
            }

            // Speakers already in the current scene are reversed before Distinct, so the most
            // recent speaker is kept first and heads the list.
            string[] sceneSpeakers = currentScene == null ? [] : currentScene.Blocks.Where(b => b.Kind == BlockKind.Character)
                .Select(b => WriterAnalysis.SpeakerName(ScreenplayRules.Text(b))).Where(n => n.Length > 0).Reverse().Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            // Scene speakers come before the directory, and duplicates are merged ignoring case. A
            // name is kept only if it extends the typed prefix without equalling it, so a fully
            // typed name offers nothing. At most 8 are returned, and empty input lists the first
            // 8.
            var names = sceneSpeakers.Concat(project.Characters.Select(c => c.Name.ToUpperInvariant()))
                .Where(n => !string.IsNullOrWhiteSpace(n)).Distinct(StringComparer.OrdinalIgnoreCase)
                .Where(n => upper.Length == 0 || (n.StartsWith(upper, StringComparison.OrdinalIgnoreCase) && !n.Equals(upper, StringComparison.OrdinalIgnoreCase)))
                .Take(8).ToList();
            return names.Select(n => {
                string? role = project.Characters.FirstOrDefault(c => c.Name.Equals(n, StringComparison.OrdinalIgnoreCase))?.Role;
                // The label marks names from this scene and appends the directory role when one
                // exists; names only in the directory show their role or a generic label.
                string meta = sceneSpeakers.Contains(n, StringComparer.OrdinalIgnoreCase)
                    ? (string.IsNullOrWhiteSpace(role) ? "В этой сцене" : "В этой сцене · " + role)
                    : (string.IsNullOrWhiteSpace(role) ? "Персонаж проекта" : role);
                return new HeadingSuggestion(n, n, meta, "Персонаж");
            }).ToArray();
        }

        if (kind == BlockKind.Transition)
        {
            // Same prefix-but-not-equal filter as for names, e.g. "СК" offers "СКЛЕЙКА:" but
            // "СКЛЕЙКА:" itself offers nothing.
            return new[] {
                ("СКЛЕЙКА:", "Мгновенный монтажный переход"),   ("ЗАТЕМНЕНИЕ.", "Плавный уход в темноту"),
                ("ИЗ ЗАТЕМНЕНИЯ:", "Появление изображения из темноты"), ("ПЕРЕХОД К:", "Переход к следующей сцене"),
                ("ФЛЭШБЕК:", "Переход к воспоминанию"),          ("CUT TO:", "Классическая склейка (EN)"),
                ("DISSOLVE TO:", "Наплыв (EN)"),                 ("FADE OUT.", "Затемнение (EN)")
            }.Where(t => upper.Length == 0 || (t.Item1.StartsWith(upper, StringComparison.OrdinalIgnoreCase) && !t.Item1.Equals(upper, StringComparison.OrdinalIgnoreCase)))
             .Select(t => new HeadingSuggestion(t.Item1, t.Item1, t.Item2, "Переход")).ToArray();
        }

        if (kind == BlockKind.Shot)
        {
            // Once the typed text already starts with a marker (e.g. "КРУПНО: лицо"), that marker
            // is hidden. The inserted text keeps its trailing space while the displayed label is
            // trimmed.
            return new[] {
                ("КРУПНО: ", "Крупный план объекта или лица"), ("ДЕТАЛЬ: ", "Акцент на важной детали"),
                ("ОБЩИЙ ПЛАН: ", "Широкий план локации"),      ("СРЕДНИЙ ПЛАН: ", "План по пояс"),
                ("POV: ", "Камера глазами персонажа"),         ("ВСТАВКА: ", "Короткий врезной кадр / текст"),
                ("НА ЭКРАНЕ: ", "Изображение на мониторе или телефоне")
            }.Where(s => upper.Length == 0 || (s.Item1.StartsWith(upper, StringComparison.OrdinalIgnoreCase) && !upper.StartsWith(s.Item1.Trim(), StringComparison.OrdinalIgnoreCase)))
             .Select(s => new HeadingSuggestion(s.Item1.Trim(), s.Item1, s.Item2, "План / кадр")).ToArray();
        }

        if (kind == BlockKind.Parenthetical)
        {
            // Brackets and spaces are stripped and the rest lowercased before matching, so "(па"
            // offers "(пауза)" and a complete "(пауза)" offers nothing.
            string cleaned = t.Trim('(', ')', ' ').ToLowerInvariant();
            return new[] {
                ("(тихо)", "Снижение интонации"),               ("(пауза)", "Короткая заминка в речи"),
                ("(усмехаясь)", "Ироничная подача"),            ("(в сторону)", "Реплика не для собеседника"),
                ("(по телефону)", "Разговор по связи"),         ("(перебивая)", "Вклинивание в чужую реплику"),
                ("(шепотом)", "Едва слышно"),                   ("(сдерживая эмоции)", "Внутреннее напряжение")
            }.Where(r => cleaned.Length == 0 || (r.Item1.Trim(['(', ')']).StartsWith(cleaned, StringComparison.OrdinalIgnoreCase) && !r.Item1.Trim(['(', ')']).Equals(cleaned, StringComparison.OrdinalIgnoreCase)))
             .Select(r => new HeadingSuggestion(r.Item1, r.Item1, r.Item2, "Ремарка")).ToArray();
        }

        // Action and Dialogue get no suggestions.
        return [];
    }
    #endregion

    /// <summary>
    /// Normalizes the formatting of every block in a scene and adds speakers missing from the
    /// project character directory.
    /// </summary>
    public static (int fixedBlocks, int addedCharacters) SmartFormatScene(SceneData scene, ProjectData project)
    {
        // The first count covers reclassified blocks and rewritten texts, and the second covers
        // new directory entries; scene blocks, the scene title and project.Characters are all
        // changed in place.
        int fixedBlocks = 0, addedCharacters = 0;

        for (int i = 0; i < scene.Blocks.Count; i++)
        {
            var b = scene.Blocks[i];
            string t = ScreenplayRules.Text(b);
            // Trims and collapses runs of spaces or tabs. The untrimmed original t is kept for
            // comparison, so blocks whose text is already correct are neither rewritten nor
            // counted, and blank blocks are skipped entirely.
            string trimmed = Regex.Replace(t.Trim(), @"[ \t]{2,}", " ");
            if (trimmed.Length == 0) continue;

            if (b.Kind == BlockKind.Action)
            {
                // Reclassification happens before the switch, so a promoted block is then
                // formatted under its new kind and can add two to fixedBlocks.
                var smartKind = DetectSmartKind(trimmed, project, BlockKind.Action);
                if (smartKind != null) { b.Kind = smartKind.Value; fixedBlocks++; }
            }

            switch (b.Kind)
            {
                case BlockKind.Heading:
                    // Uppercases and normalizes a spaced hyphen, en dash or em dash to " — ", e.g.
                    // "инт. кухня - ночь" becomes "ИНТ. КУХНЯ — НОЧЬ"; a rewrite replaces all runs
                    // with one plain run.
                    string upper = Regex.Replace(trimmed.ToUpperInvariant(), @"\s+[-–—]\s+", " — ");
                    if (upper != t) { b.Runs = [new RunData { Text = upper }]; fixedBlocks++; }
                    // Only the three placeholder titles are replaced, using the normalized
                    // heading, so titles the writer chose are kept.
                    if (scene.Title is "Новая сцена" or "Первая сцена" or "Без названия")
                        if (SuggestDerivedSceneTitle(upper) is { Length: > 0 } generated) scene.Title = generated;
                    break;
                case BlockKind.Character:
                    // Drops trailing colons and uppercases, so "Анна:" is stored as "АННА".
                    string heroUpper = trimmed.TrimEnd(':').ToUpperInvariant();
                    if (heroUpper != t) { b.Runs = [new RunData { Text = heroUpper }]; fixedBlocks++; }
                    string speaker = WriterAnalysis.SpeakerName(heroUpper);
                    // The directory check ignores case, so a speaker appearing in several blocks
                    // is added only once; the stored name is title-cased.
                    if (speaker.Length > 0 && !project.Characters.Any(c => c.Name.Equals(speaker, StringComparison.OrdinalIgnoreCase)))
                    {
                        project.Characters.Add(new CharacterData { Name = CultureTitle(speaker), Role = "Персонаж", Description = $"Добавлен автоматически из сцены {scene.Number}." });
                        addedCharacters++;
                    }
                    break;
                case BlockKind.Transition or BlockKind.Shot:
                    // The whole line is uppercased, including any description after a shot marker.
                    string upperLine = trimmed.ToUpperInvariant();
                    if (upperLine != t) { b.Runs = [new RunData { Text = upperLine }]; fixedBlocks++; }
                    break;
                case BlockKind.Parenthetical:
                    // The brackets are removed so only the inner words are corrected, then the
                    // text is wrapped again.
                    string inner = AutoCorrectEngine.CorrectSentence(trimmed.Trim('(', ')', ' '));
                    string parenthetical = "(" + inner + ")";
                    if (parenthetical != t) { b.Runs = [new RunData { Text = parenthetical }]; fixedBlocks++; }
                    break;
                case BlockKind.Action or BlockKind.Dialogue:
                    // Action and dialogue text is corrected with uppercase words skipped.
                    string corrected = AutoCorrectEngine.CorrectSentence(trimmed, skipUppercase: true);
                    if (corrected != t) { b.Runs = [new RunData { Text = corrected }]; fixedBlocks++; }
                    break;
            }
        }
        return (fixedBlocks, addedCharacters);
    }

    /// <summary>Adds every speaker found in scenes to the project character directory.</summary>
    public static int SyncMissingCharacters(ProjectData project)
    {
        int added = 0;
        // HashSet.Add returns false for names already present, so each new speaker is added once
        // across the project. The description names the first scene in scene order where the
        // speaker appears. Names of one character or less are ignored.
        var existing = project.Characters.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        foreach (var scene in project.Scenes)
            foreach (var block in scene.Blocks.Where(b => b.Kind == BlockKind.Character))
            {
                string name = WriterAnalysis.SpeakerName(ScreenplayRules.Text(block));
                if (name.Length <= 1 || !existing.Add(name)) continue;
                project.Characters.Add(new CharacterData
                {
                    Name = CultureTitle(name), Role = "Персонаж",
                    Description = $"Появляется в сцене {scene.Number} («{scene.Title}»)."
                });
                added++;
            }
        return added;
    }

    /// <summary>Actionable writing and continuity notes; never rewrites the script automatically.</summary>
    public static IReadOnlyList<SmartDiagnosticItem> AnalyzeSceneAndProject(ProjectData project, SceneData? currentScene)
    {
        // Each item carries a title, a message, a severity string, and optionally a scene id and
        // block index; project-level notes omit the scene and block.
        var list = new List<SmartDiagnosticItem>();

        if (currentScene != null)
        {
            var headings = currentScene.Blocks.Where(b => b.Kind == BlockKind.Heading && !string.IsNullOrWhiteSpace(ScreenplayRules.Text(b))).ToList();
            if (headings.Count == 0)
                list.Add(new SmartDiagnosticItem("Нет заголовка сцены", "Начните сцену с ИНТ. или НАТ., чтобы указать локацию и время суток.", "Warn", currentScene.Id, 0));
            else
            {
                // Only the first non-empty heading is checked for location and time.
                var (location, time, _) = HeadingAssist.Parts(ScreenplayRules.Text(headings[0]));
                if (string.IsNullOrWhiteSpace(location))
                    list.Add(new SmartDiagnosticItem("Не указана локация", "Добавьте название места действия после ИНТ./НАТ.", "Warn", currentScene.Id, 0));
                if (string.IsNullOrWhiteSpace(time))
                    list.Add(new SmartDiagnosticItem("Не указано время суток", "Добавьте через тире ДЕНЬ, НОЧЬ, УТРО или ВЕЧЕР.", "Info", currentScene.Id, 0));
            }
            int actionWords = 0, dialogueWords = 0;
            // A Character block sets the pending speaker, and Parenthetical and Dialogue blocks
            // keep it. Action, Shot and any other kind clear it, so dialogue following an action
            // without a new name line is reported.
            string pendingSpeaker = "";
            for (int i = 0; i < currentScene.Blocks.Count; i++)
            {
                var b = currentScene.Blocks[i];
                string t = ScreenplayRules.Text(b).Trim();
                int words = ScreenplayRules.WordCount(t);

                if (b.Kind is BlockKind.Action or BlockKind.Shot)
                {
                    actionWords += words;
                    pendingSpeaker = "";
                    // Action and Shot blocks over 85 words get a readability note at their block
                    // index.
                    if (words > 85) list.Add(new SmartDiagnosticItem($"Плотное описание ({words} слов)", "Длинный блок действия труднее читать на площадке. Разбейте его на 2–3 визуальных кадра.", "Info", currentScene.Id, i));
                }
                else if (b.Kind == BlockKind.Character)
                    pendingSpeaker = WriterAnalysis.SpeakerName(t);
                else if (b.Kind == BlockKind.Dialogue)
                {
                    dialogueWords += words;
                    if (words > 0 && string.IsNullOrEmpty(pendingSpeaker)) list.Add(new SmartDiagnosticItem("Реплика без персонажа", "Перед блоком диалога отсутствует имя говорящего героя.", "Warn", currentScene.Id, i));
                    // This note appears for any dialogue block over 60 words, even one with no
                    // pending speaker.
                    if (words > 60) list.Add(new SmartDiagnosticItem($"Длинный монолог ({words} слов)", "Герой " + pendingSpeaker + " говорит непрерывно более 60 слов. Подумайте о ремарке или ответной реакции.", "Info", currentScene.Id, i));
                }
                else if (b.Kind != BlockKind.Parenthetical) pendingSpeaker = "";
            }
            // The checks are exclusive, so at most one balance note is added. For 90 dialogue and
            // 10 action words, the total is 100 and 90*100/100 = 90, which is above 85. Totals
            // under 80 never get the ratio note.
            int total = actionWords + dialogueWords;
            if (total == 0) list.Add(new SmartDiagnosticItem("Пустая сцена", "Добавьте действие или диалог, чтобы рассчитать хронометраж.", "Info", currentScene.Id));
            else if (total >= 80 && dialogueWords * 100 / total > 85) list.Add(new SmartDiagnosticItem("Высокая доля диалога (>85%)", "Сцена состоит почти только из разговора. Добавьте пластику или действие в пространстве.", "Info", currentScene.Id));
            else if (total >= 140 && dialogueWords == 0) list.Add(new SmartDiagnosticItem("Длинная сцена без диалогов", $"В сцене {actionWords} слов действия без реплик — убедитесь, что ритм удерживает внимание.", "Info", currentScene.Id));
        }

        var existingChars = project.Characters.Select(c => c.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Scans every scene, not only the current one, and shows at most five of the missing
        // names.
        var detectedNames = project.Scenes.SelectMany(s => s.Blocks).Where(b => b.Kind == BlockKind.Character)
            .Select(b => WriterAnalysis.SpeakerName(ScreenplayRules.Text(b))).Where(n => n.Length > 1 && !existingChars.Contains(n))
            .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
        if (detectedNames.Length > 0)
            list.Add(new SmartDiagnosticItem($"Новые герои в тексте ({detectedNames.Length})", "В репликах есть персонажи, не добавленные в раздел «Герои»: " + string.Join(", ", detectedNames.Take(5)), "Action"));

        if (currentScene != null) AnalyzeSceneCraft(project, currentScene, list);
        AnalyzeNameTypos(project, list);

        // Added only when no earlier check, craft check or name check reported anything.
        if (list.Count == 0)
            list.Add(new SmartDiagnosticItem("Ритм и структура в порядке", "Заголовок, баланс действия и диалогов, а также привязка реплик не вызывают замечаний.", "Good"));

        return list;
    }

    #region Craft & consistency

    /// <summary>
    /// One pass over the blocks tracks the last speaker, their block index and whether dialogue
    /// followed them, and counts long words in Action and Shot text. It then compares this scene's
    /// length with the project median.
    /// </summary>
    private static void AnalyzeSceneCraft(ProjectData project, SceneData scene, List<SmartDiagnosticItem> list)
    {
        // speaker talking twice in a row without anything happening between
        string last = "";
        int lastBlockIndex = -1;
        bool dialogueSinceLast = false;
        var wordCounts = new Dictionary<string, (int count, int block)>(StringComparer.OrdinalIgnoreCase);

        for (int i = 0; i < scene.Blocks.Count; i++)
        {
            var b = scene.Blocks[i];
            string t = ScreenplayRules.Text(b).Trim();
            // Empty blocks are skipped here and do not reset the speaker tracking, but
            // OnlyDialogueBetween still sees them, so an empty Action block between two speakers
            // suppresses the note.
            if (t.Length == 0) continue;
            switch (b.Kind)
            {
                case BlockKind.Character:
                    string speaker = WriterAnalysis.SpeakerName(t);
                    bool continued = t.Contains("(ПРОД.)", StringComparison.OrdinalIgnoreCase) || t.Contains("(CONT'D)", StringComparison.OrdinalIgnoreCase);
                    // Reports the same speaker twice in a row only when dialogue followed the
                    // first, the second has no (ПРОД.) or (CONT'D) mark, and nothing but Dialogue
                    // or Parenthetical blocks lies between them.
                    if (speaker.Length > 0 && lastBlockIndex >= 0 && dialogueSinceLast && !continued && speaker.Equals(last, StringComparison.OrdinalIgnoreCase) && OnlyDialogueBetween(scene, lastBlockIndex, i))
                        list.Add(new SmartDiagnosticItem($"Две реплики {speaker} подряд", "Один и тот же герой говорит дважды без чужой реплики или действия между ними. Объедините реплики или добавьте (ПРОД.).", "Info", scene.Id, i));
                    last = speaker;
                    lastBlockIndex = i;
                    dialogueSinceLast = false;
                    break;
                case BlockKind.Dialogue:
                    dialogueSinceLast = true;
                    break;
                case BlockKind.Parenthetical:
                    int words = ScreenplayRules.WordCount(t);
                    // Parentheticals over 12 words are reported.
                    if (words > 12) list.Add(new SmartDiagnosticItem($"Длинная ремарка ({words} слов)", "Ремарка в диалоге — короткая подсказка актёру. Длинное описание лучше вынести в блок действия.", "Info", scene.Id, i));
                    break;
                case BlockKind.Action:
                case BlockKind.Shot:
                    // Matches a letter followed by at least five letters or hyphens, so words
                    // shorter than six characters are never counted. The dictionary keeps the
                    // count and the first block index, which the note points to.
                    foreach (Match m in Regex.Matches(t, @"[\p{L}][\p{L}\-]{5,}"))
                    {
                        string w = m.Value.ToLowerInvariant();
                        if (CommonWords.Contains(w)) continue;
                        wordCounts[w] = wordCounts.TryGetValue(w, out var prev) ? (prev.count + 1, prev.block) : (1, i);
                    }
                    // Action or Shot blocks break speaker continuity, as does any kind not handled
                    // above.
                    last = "";
                    lastBlockIndex = -1;
                    break;
                default:
                    last = "";
                    lastBlockIndex = -1;
                    break;
            }
        }

        // Picks the most repeated word with at least four uses; the default pair has a null Key
        // when none qualifies.
        var worstWord = wordCounts.Where(p => p.Value.count >= 4).OrderByDescending(p => p.Value.count).FirstOrDefault();
        if (worstWord.Key != null)
            list.Add(new SmartDiagnosticItem($"Повтор слова «{worstWord.Key}» ({worstWord.Value.count} {Times(worstWord.Value.count)})", "Одно и то же слово часто встречается в описаниях этой сцены. Попробуйте синоним или перестройте фразу.", "Info", scene.Id, worstWord.Value.block));

        // The median covers all scenes with body words, including this one, and needs at least
        // five of them; the index Length/2 takes the upper middle. For counts
        // [100,150,200,300,900], the median is 200, and a 900-word scene clears both 400 and 600.
        var otherSceneWords = project.Scenes.Select(SceneBodyWords).Where(w => w > 0).OrderBy(w => w).ToArray();
        int thisSceneWords = SceneBodyWords(scene);
        if (otherSceneWords.Length >= 5 && thisSceneWords > 0)
        {
            int median = otherSceneWords[otherSceneWords.Length / 2];
            if (median > 0 && thisSceneWords >= 400 && thisSceneWords > median * 3)
                list.Add(new SmartDiagnosticItem("Сцена заметно длиннее остальных", $"Здесь {thisSceneWords} слов при обычных {median} для сцены этого сценария. Проверьте, не разделить ли её на две.", "Info", scene.Id));
        }
    }

    /// <summary>
    /// Russian count form: 2, 3, 4, 22 give "раза"; 1, 5, 12, 13, 14 give "раз".
    /// </summary>
    private static string Times(int n)
    {
        int m = n % 10;
        return (m == 2 || m == 3 || m == 4) && (n % 100 < 12 || n % 100 > 14) ? "раза" : "раз";
    }

    /// <summary>
    /// Both bounds are exclusive; adjacent indexes return true.
    /// </summary>
    private static bool OnlyDialogueBetween(SceneData scene, int from, int to)
    {
        for (int i = from + 1; i < to; i++)
            if (scene.Blocks[i].Kind is not (BlockKind.Dialogue or BlockKind.Parenthetical)) return false;
        return true;
    }

    /// <summary>
    /// Headings, parentheticals and character names are not counted as body words.
    /// </summary>
    private static int SceneBodyWords(SceneData scene) => scene.Blocks
        .Where(b => b.Kind is BlockKind.Action or BlockKind.Dialogue or BlockKind.Shot)
        .Sum(b => ScreenplayRules.WordCount(ScreenplayRules.Text(b)));

    /// <summary>Finds character names that look like misspellings of another name with the same/nearby letters.</summary>
    private static void AnalyzeNameTypos(ProjectData project, List<SmartDiagnosticItem> list)
    {
        // Uppercases names and drops those under four characters before counting occurrences, so
        // case variants are merged; with fewer than two distinct names there is nothing to
        // compare.
        var counts = project.Scenes.SelectMany(s => s.Blocks).Where(b => b.Kind == BlockKind.Character)
            .Select(b => WriterAnalysis.SpeakerName(ScreenplayRules.Text(b)).ToUpperInvariant()).Where(n => n.Length >= 4)
            .GroupBy(n => n).ToDictionary(g => g.Key, g => g.Count());
        if (counts.Count < 2) return;

        // The comparison is limited to the 60 most frequent names and stops after three reports.
        var names = counts.Keys.OrderByDescending(n => counts[n]).Take(60).ToArray();
        int reported = 0;
        for (int i = 0; i < names.Length && reported < 3; i++)
            for (int j = i + 1; j < names.Length && reported < 3; j++)
            {
                // Names differing in length by more than one are skipped, which NearlySame relies
                // on.
                if (Math.Abs(names[i].Length - names[j].Length) > 1) continue;
                if (!NearlySame(names[i], names[j])) continue;
                // The less frequent name is treated as the likely typo; on equal counts the later
                // name in the sorted array is chosen.
                string rare = counts[names[i]] < counts[names[j]] ? names[i] : names[j];
                string common = rare == names[i] ? names[j] : names[i];
                list.Add(new SmartDiagnosticItem($"Похожие имена: {common} и {rare}", $"Возможно, это опечатка: {common} встречается {counts[common]} {Times(counts[common])}, {rare} — {counts[rare]} {Times(counts[rare])}. Если это разные герои, всё в порядке.", "Warn"));
                reported++;
            }
    }

    /// <summary>Same length and a single differing letter, transposition or extra/missing letter.</summary>
    private static bool NearlySame(string x, string y)
    {
        // Identical strings are not typos of each other.
        if (x == y) return false;
        if (x.Length == y.Length)
        {
            int diff = 0, firstDiff = -1;
            for (int i = 0; i < x.Length; i++) if (x[i] != y[i]) { if (diff++ == 0) firstDiff = i; }
            if (diff == 1) return true;
            // Two differences count only when they are an adjacent swap, e.g. "ИВАН" and "ИАВН";
            // the second difference is then necessarily at firstDiff + 1.
            if (diff == 2 && firstDiff + 1 < x.Length && x[firstDiff] == y[firstDiff + 1] && x[firstDiff + 1] == y[firstDiff]) return true;
            return false;
        }
        // When lengths differ (by one, per the caller), the longer string may skip one character,
        // e.g. "АННА" against "АНА". A leftover extra final character still passes.
        string shorter = x.Length < y.Length ? x : y, longer = x.Length < y.Length ? y : x;
        int s = 0, l = 0; bool usedSkip = false;
        while (s < shorter.Length && l < longer.Length)
        {
            if (shorter[s] == longer[l]) { s++; l++; }
            else { if (usedSkip) return false; usedSkip = true; l++; }
        }
        return true;
    }

    /// <summary>
    /// Frequent words excluded from the repeat count; matching ignores case.
    /// </summary>
    private static readonly HashSet<string> CommonWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "который", "которая", "которые", "которое", "потому", "только", "сейчас", "теперь", "может", "снова", "очень", "чтобы", "когда", "тогда", "где-то", "что-то", "кто-то", "немного", "своей", "своим", "свою", "своих", "этого", "этому", "этой", "между", "перед", "после", "через"
    };

    #endregion
}
