/*
 * Holds the main window's shared state and the handlers behind its account button. Static tables
 * are built once when the type initializes. They pair Russian interface text with Kazakh and
 * English forms (Labels, SocialLabels, and Words with its precompiled WordPatterns), and they
 * describe export formats, script templates, tips, breathing patterns and color palettes. Instance
 * fields hold the mutable state used across the window. Static initializers run in the order
 * written, so any table derived from another must stay below its source. Account handling starts
 * at AccountButton_Click, which either opens sign-in or builds a fresh menu from Account.Current;
 * UpdateAccountButton first aligns collaboration, cloud and social polling with the sign-in state
 * and then redraws the button.
 */
using System.Globalization;
using System.Media;
using System.Net.Http;
using System.Printing;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.TextFormatting;
using System.Windows.Shapes;
using System.Windows.Controls.Primitives;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Button = System.Windows.Controls.Button;
using ColorConverter = System.Windows.Media.ColorConverter;
using ComboBox = System.Windows.Controls.ComboBox;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DataFormats = System.Windows.DataFormats;
using DataObject = System.Windows.DataObject;
using Keyboard = System.Windows.Input.Keyboard;
using MessageBox = System.Windows.MessageBox;
using Mouse = System.Windows.Input.Mouse;
using Orientation = System.Windows.Controls.Orientation;
using UserControl = System.Windows.Controls.UserControl;
using Panel = System.Windows.Controls.Panel;
using RichTextBox = System.Windows.Controls.RichTextBox;
using RadioButton = System.Windows.Controls.RadioButton;
using TextBox = System.Windows.Controls.TextBox;
using TextDataFormat = System.Windows.TextDataFormat;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using ListViewItem = System.Windows.Controls.ListViewItem;
using MenuItem = System.Windows.Controls.MenuItem;
using Clipboard = System.Windows.Clipboard;
using Cursors = System.Windows.Input.Cursors;
using PixelFormat = System.Windows.Media.PixelFormat;
using PixelFormats = System.Windows.Media.PixelFormats;
using Point = System.Windows.Point;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using ToolTip = System.Windows.Controls.ToolTip;

namespace ValvoLor;

public partial class MainWindow : Window
{
    /// <summary>
    /// A compile-time constant: the compiler copies its value into every place that reads it, so
    /// changing it needs those callers rebuilt.
    /// </summary>
    private const string PrivacyUrl = "https://privacy.example/privacy.html";
    /// <summary>
    /// Static, so one brush is shared by every MainWindow instance instead of being built per
    /// window. Color.FromRgb always sets alpha to 255, so this color is fully opaque.
    /// </summary>
    private static readonly SolidColorBrush Gold = Frozen(Color.FromRgb(0xF2, 0xC1, 0x4E));
    /// <summary>
    /// Null while no account window is referenced. A Window kept in this field stays reachable for
    /// the garbage collector until the field is cleared, even after that window has closed.
    /// </summary>
    private Window? _accountWindow;
    private bool _avatarHooked;
    private AccountProfileInfo? _profile;
    private string? _profileError;
    private bool _profileLoading;
    private StackPanel? _accountList;
    /// <summary>
    /// Has the same AiUsage type as _aiUsage below, but the two fields are independent. Assigning
    /// one does not change the other unless both are given the same object.
    /// </summary>
    private AiUsage? _accountAi;
    /// <summary>
    /// Has the same CloudDrive.Space type that CloudDrive.UsageAsync returns in FillCloudItemAsync,
    /// so such a result can be stored here as it is. Null means no usage result is held.
    /// </summary>
    private CloudDrive.Space? _accountCloud;
    /// <summary>
    /// A nullable value type, so "none" is a separate state from every AiKind value. Code tells
    /// them apart with HasValue or a comparison with null.
    /// </summary>
    private AiKind? _aiRunning;
    /// <summary>
    /// A non-nullable DateTime reads as DateTime.MinValue until it is first assigned. Any elapsed
    /// time measured against it before then comes out enormous rather than zero.
    /// </summary>
    private DateTime _aiStarted;
    private AiUsage? _aiUsage;
    private bool _aiUsageLoading;
    private AiResult? _aiShown;
    private string? _aiError;
    /// <summary>
    /// A DispatcherTimer raises Tick on the dispatcher thread it was created on, so its handler can
    /// touch elements such as _aiElapsed directly without Dispatcher.Invoke. It keeps firing until
    /// Stop is called.
    /// </summary>
    private DispatcherTimer? _aiTick;
    private TextBlock? _aiElapsed;
    private const int AiKeep = 12;

    /// <summary>
    /// Six (Key, Title, Detail) triples. Key is a hyphenated identifier, and Title and Detail are
    /// dotted keys rather than display text, so unlike the Russian strings elsewhere in this file
    /// they have no entries in Labels. Detail is declared nullable even though every entry here
    /// fills it, so code reading Detail must still allow null.
    /// </summary>
    private static readonly (string Key, string Title, string? Detail)[] AiTopics =
    [
        ("grammar", "diag.grammar.title", "help.ai.grammar.detail"),
        ("proper-names", "diag.properNames.title", "help.ai.proper.detail"),
        ("dashboard", "diag.table.title", "help.ai.board.detail"),
        ("pacing", "diag.pacing.title", "help.ai.pacing.detail"),
        ("live-coaching", "diag.liveCoaching.title", "help.ai.live.detail"),
        ("describe", "diag.describe.title", "help.ai.describe.detail"),
    ];

    private bool _editorFullscreen;
    private bool _fullscreenDockDimmed;
    /// <summary>
    /// WindowState.Normal is the enum's zero value, so this field reads as Normal if it is used
    /// before being assigned. _editorFullscreen and _fullscreenDockDimmed above both start false.
    /// </summary>
    private WindowState _stateBeforeFullscreen;
    private CloudJob? _cloudPending;
    /// <summary>
    /// Ticks from this DispatcherTimer arrive on the UI thread one at a time and never run in
    /// parallel with other UI-thread code. An async tick handler can still yield at each await and
    /// let a later tick start before it finishes.
    /// </summary>
    private DispatcherTimer? _cloudTimer;
    private bool _cloudBusy;
    private bool _cloudWarned;
    /// <summary>
    /// TimeSpan cannot be const, hence static readonly, evaluated once at type initialization.
    /// CloudDelay is 5 seconds and CloudRetry is 60 seconds, a ratio of twelve to one.
    /// </summary>
    private static readonly TimeSpan CloudDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CloudRetry = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Null means no live collaboration session. UpdateAccountButton compares exactly this nullness
    /// with Account.SignedIn to decide whether to start or stop a session.
    /// </summary>
    private CollabSession? _collab;
    /// <summary>
    /// Another UI-thread DispatcherTimer. Like _cloudTimer, its ticks are serialized with all other
    /// dispatcher work but can interleave at awaits.
    /// </summary>
    private DispatcherTimer? _collabTimer;
    private bool _collabBusy;
    private string? _collabScene;
    private bool _collabReloading;
    /// <summary>
    /// The pill is kept as three separate references (border, text and button), so each one can be
    /// reached directly. All three are null until created.
    /// </summary>
    private Border? _collabPill;
    private TextBlock? _collabPillText;
    private Button? _collabPillButton;
    /// <summary>
    /// Eight hex color strings, not brushes. They must be parsed, for example through the
    /// ColorConverter aliased at the top, before they can paint anything. A valid index runs from 0
    /// to 7.
    /// </summary>
    private static readonly string[] CollabColors = ["#3B8FF0", "#E05A95", "#2FA37A", "#D98A2E", "#8B67E6", "#1E9B9B", "#CC5A4A", "#6277B8"];
    /// <summary>
    /// Three minutes as a TimeSpan. Compare it against other TimeSpan values or DateTime
    /// differences, not against raw tick counts.
    /// </summary>
    private static readonly TimeSpan CollabIdle = TimeSpan.FromMinutes(3);
    /// <summary>
    /// Both spellings are stored in lower case. Matching them against typed text, which may be
    /// capitalized, needs a case-insensitive comparison.
    /// </summary>
    private static readonly string[] BrownieWords = ["брауни", "brownie"];
    /// <summary>
    /// With the default string comparer, dictionary keys match ordinally and case-sensitively, so
    /// "#d9b08c" and "#D9B08C" would become two separate entries. As a plain static Dictionary it
    /// is shared by every window, and Dictionary does not support concurrent writes from several
    /// threads.
    /// </summary>
    private static readonly Dictionary<string, Brush> BrushCache = new(); // до полей ниже: HexBrush читает кэш
    /// <summary>
    /// These four brushes are computed once, in the order written, and shared by every window.
    /// Recoloring them needs only the hex strings in these four lines.
    /// </summary>
    private static readonly Brush BrownieBody = HexBrush("#D9B08C");
    private static readonly Brush BrownieCrust = HexBrush("#8B5A2B");
    private static readonly Brush BrownieNut = HexBrush("#3E2A14");
    private static readonly Brush BrownieCard = HexBrush("#2A2522");
    /// <summary>
    /// Three groups of three formats each. The tuple items are unnamed, so code reaches them as
    /// Item1 and Item2, as ExportExtensions does. Every group title and format description here is
    /// also a key in Labels. The order of groups and formats sets the order of ExportExtensions.
    /// </summary>
    private static readonly (string, ExportFormat[])[] ExportGroups =
    [
        ("Читать и печатать", [new("PDF", ".pdf", "PDF", "Страницы как при печати"), new("Веб-страница", ".html", "HTML", "Откроется в любом браузере"), new("Текст", ".txt", "TXT", "Без оформления")]),
        ("Редактировать", [new("Word", ".docx", "DOCX", "Word и Google Документы"), new("OpenDocument", ".odt", "ODT", "LibreOffice"), new("RTF", ".rtf", "RTF", "Любой редактор")]),
        ("Другие программы", [new("Final Draft", ".fdx", "FDX", "Сценарный формат"), new("Fountain", ".fountain", "Fountain", "Разметка сценария"), new("Markdown", ".md", "MD", "Заметки и вики")]),
    ];
    /// <summary>
    /// Nullable, so "no stamp held" is a distinct state from DateTime.MinValue.
    /// </summary>
    private DateTime? _fileStamp;
    private const bool _focusMode = false;
    private bool _historyRestore;
    private bool _fatalShutdown;
    /// <summary>
    /// An opacity between 0 and 1. At 0.22, whatever it is applied to stays visible at 22 percent.
    /// </summary>
    private const double FocusChromeDimmedOpacity = 0.22;
    /// <summary>
    /// Plain counts. The millisecond window below is typed long, so it compares directly with long
    /// fields such as _focusLastKeyTick without a cast.
    /// </summary>
    private const int FocusBurstKeys = 4;
    private const long FocusBurstWindowMs = 1500L;
    /// <summary>
    /// Sixty seconds, written as a double so it compares directly with double accumulators such as
    /// _focusActiveSeconds.
    /// </summary>
    private const double FocusIdleSeconds = 60d;
    /// <summary>
    /// Five ascending word counts, from 150 to 1000. A valid index runs from 0 to 4.
    /// </summary>
    private static readonly int[] FocusGoalChoices = [150, 300, 500, 750, 1000];
    /// <summary>
    /// Kept separate from _fullscreenDockDimmed, so one dimmed state can be on while the other is
    /// off.
    /// </summary>
    private bool _focusChromeDimmed;
    private long _focusLastKeyTick;
    /// <summary>
    /// _focusSessionStart and _focusLastTick read as DateTime.MinValue until set.
    /// _focusActiveSeconds is a double, so fractions of a second add up without being rounded to
    /// whole seconds.
    /// </summary>
    private DateTime _focusSessionStart;
    private DateTime _focusLastTick;
    private double _focusActiveSeconds;
    private int _focusSessionBaseWords;
    /// <summary>
    /// A signed int, so it can hold a negative change as well as a positive one.
    /// </summary>
    private int _focusLastDelta;
    private bool _focusGoalReached;
    private bool _focusSessionInitialized;
    private bool _focusSessionRunning;
    /// <summary>
    /// ConditionalWeakTable holds its keys weakly. When a DependencyObject is garbage-collected,
    /// its entry and inner dictionary go with it, so translated elements need no explicit removal.
    /// The table is static and spans all windows. Each element gets its own map from
    /// DependencyProperty to UiTextState, so one element can keep separate state for several
    /// properties. ConditionalWeakTable is itself safe for concurrent access.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, UiTextState>> TranslationMemory = new();
    // Интерфейс написан по-русски; казахский и английский — для меню, панели разделов и кнопок.
    private static readonly Dictionary<string, (string Kk, string En)> Labels = new()
    {
        ["Файл"] = ("Файл", "File"), ["Правка"] = ("Түзету", "Edit"), ["Вид"] = ("Көрініс", "View"), ["Проект"] = ("Жоба", "Project"),
        ["Сцена"] = ("Сахна", "Scene"), ["Инструменты"] = ("Құралдар", "Tools"), ["Справка"] = ("Анықтама", "Help"),
        ["Команда"] = ("Команда", "Team"), ["Переименовать проект"] = ("Жобаның атын өзгерту", "Rename project"), ["Свернуть"] = ("Кішірейту", "Minimize"),
        ["Развернуть"] = ("Үлкейту", "Maximize"), ["Обновление"] = ("Жаңарту", "Update"),
        ["Сценарий"] = ("Сценарий", "Script"), ["Доска"] = ("Тақта", "Board"), ["Персонажи"] = ("Кейіпкерлер", "Characters"),
        ["Герои"] = ("Кейіпкерлер", "Characters"), ["Статистика"] = ("Статистика", "Statistics"), ["Материалы"] = ("Материалдар", "Materials"),
        ["Заметки"] = ("Жазбалар", "Notes"), ["Раскадровка"] = ("Раскадровка", "Storyboard"), ["Инспектор"] = ("Инспектор", "Inspector"),
        ["Текст"] = ("Мәтін", "Text"), ["ИИ"] = ("ЖИ", "AI"), ["Заметки проекта"] = ("Жоба жазбалары", "Project notes"),
        ["+ Сцена"] = ("+ Сахна", "+ Scene"), ["Поиск по карточкам"] = ("Карточкалардан іздеу", "Search cards"), ["+ Персонаж"] = ("+ Кейіпкер", "+ Character"),
        ["Собрать из текста"] = ("Мәтіннен жинау", "Collect from text"), ["Новый персонаж"] = ("Жаңа кейіпкер", "New character"), ["Шаблон"] = ("Үлгі", "Template"),
        ["Поэпизодник из сцен"] = ("Сахналардан эпизодтық жоспар", "Outline from scenes"), ["Экспорт статистики…"] = ("Статистиканы экспорттау…", "Export statistics…"),
        ["Скрыть инспектор"] = ("Инспекторды жасыру", "Hide inspector"), ["Карточка"] = ("Карточка", "Card"), ["Название"] = ("Атауы", "Title"),
        ["Кратко"] = ("Қысқаша", "Summary"), ["Акт"] = ("Акт", "Act"), ["Статус"] = ("Күйі", "Status"), ["Черновик"] = ("Нобай", "Draft"),
        ["На правку"] = ("Түзетуге", "To revise"), ["Цвет"] = ("Түс", "Color"), ["Задать время…"] = ("Уақытты орнату…", "Set time…"), ["Авто"] = ("Авто", "Auto"),
        ["Форматировать"] = ("Пішімдеу", "Format"), ["Собрать героев"] = ("Кейіпкерлерді жинау", "Collect characters"),
        ["Свернуть таймлайн"] = ("Таймлайнды жию", "Collapse timeline"), ["Уменьшить масштаб таймлайна"] = ("Таймлайнды кішірейту", "Zoom timeline out"),
        ["Увеличить масштаб таймлайна"] = ("Таймлайнды үлкейту", "Zoom timeline in"), ["Вписать"] = ("Сыйғызу", "Fit"), ["◂ Сцена"] = ("◂ Сахна", "◂ Scene"),
        ["Сдвинуть сцену раньше"] = ("Сахнаны ертерек жылжыту", "Move scene earlier"), ["Сцена ▸"] = ("Сахна ▸", "Scene ▸"),
        ["Сдвинуть сцену позже"] = ("Сахнаны кейінірек жылжыту", "Move scene later"), ["Воспроизвести (Пробел)"] = ("Ойнату (Бос орын)", "Play (Space)"),
        ["Стоп"] = ("Тоқтату", "Stop"), ["Перейти к времени"] = ("Уақытқа өту", "Go to time"),
        ["Фильтр сцен"] = ("Сахна сүзгісі", "Filter scenes"), ["Цвет карточки…"] = ("Карточка түсі…", "Card color…"), ["Выше"] = ("Жоғары", "Up"),
        ["Ниже"] = ("Төмен", "Down"), ["Дублировать"] = ("Көшірмесін жасау", "Duplicate"),
        ["Поиск"] = ("Іздеу", "Search"), ["Найти"] = ("Табу", "Find"), ["Заменить"] = ("Ауыстыру", "Replace"),
        ["Заменить на"] = ("Неге ауыстыру", "Replace with"), ["Заменить все"] = ("Барлығын ауыстыру", "Replace all"),
        ["С учётом регистра"] = ("Регистрді ескеру", "Match case"), ["Слово целиком"] = ("Тұтас сөз", "Whole word"),
        ["Поиск и замена"] = ("Іздеу және ауыстыру", "Find and replace"), ["Место действия"] = ("Оқиға орны", "Scene heading"),
        ["Действие"] = ("Әрекет", "Action"), ["Персонаж"] = ("Кейіпкер", "Character"), ["Диалог"] = ("Диалог", "Dialogue"),
        ["Ремарка"] = ("Ремарка", "Parenthetical"), ["Переход"] = ("Өту", "Transition"), ["План / кадр"] = ("Жоспар / кадр", "Shot"),
        ["Отменить (Ctrl+Z)"] = ("Болдырмау (Ctrl+Z)", "Undo (Ctrl+Z)"), ["Повторить (Ctrl+Y)"] = ("Қайталау (Ctrl+Y)", "Redo (Ctrl+Y)"),
        ["Предыдущая сцена"] = ("Алдыңғы сахна", "Previous scene"), ["Следующая сцена"] = ("Келесі сахна", "Next scene"), ["Персонаж ▾"] = ("Кейіпкер ▾", "Character ▾"),
        ["Ж"] = ("Ж", "B"), ["Жирный (Ctrl+B)"] = ("Жуан (Ctrl+B)", "Bold (Ctrl+B)"), ["К"] = ("К", "I"), ["Курсив (Ctrl+I)"] = ("Көлбеу (Ctrl+I)", "Italic (Ctrl+I)"),
        ["Ч"] = ("А", "U"), ["Подчёркнутый (Ctrl+U)"] = ("Асты сызылған (Ctrl+U)", "Underline (Ctrl+U)"), ["Формат"] = ("Пішім", "Format"),
        ["Умное форматирование сцены"] = ("Сахнаны ақылды пішімдеу", "Smart-format the scene"), ["Сцена…"] = ("Сахна…", "Scene…"),
        ["Свойства сцены"] = ("Сахна қасиеттері", "Scene properties"),
        ["Новый проект"] = ("Жаңа жоба", "New project"), ["Открыть…"] = ("Ашу…", "Open…"), ["Открыть"] = ("Ашу", "Open"),
        ["Недавние проекты"] = ("Соңғы жобалар", "Recent projects"), ["Сохранить"] = ("Сақтау", "Save"),
        ["Сохранить как…"] = ("Басқаша сақтау…", "Save as…"), ["История версий…"] = ("Нұсқалар тарихы…", "Version history…"),
        ["Титульный лист…"] = ("Титул парағы…", "Title page…"), ["Экспорт…"] = ("Экспорт…", "Export…"), ["Экспорт"] = ("Экспорт", "Export"),
        ["Экспорт в"] = ("Экспорт:", "Export to"), ["Экспорт в PDF…"] = ("PDF-ке экспорт…", "Export to PDF…"),
        ["Экспорт в текст…"] = ("Мәтінге экспорт…", "Export to text…"), ["Экспорт в FDX…"] = ("FDX-ке экспорт…", "Export to FDX…"),
        ["Импорт…"] = ("Импорт…", "Import…"), ["Импорт"] = ("Импорт", "Import"), ["Предпросмотр"] = ("Алдын ала қарау", "Preview"),
        ["Импорт из файла…"] = ("Файлдан импорттау…", "Import from file…"), ["Сохранить версию"] = ("Нұсқаны сақтау", "Save version"),
        ["Присоединиться по коду…"] = ("Код бойынша қосылу…", "Join by code…"),
        ["Печать…"] = ("Басып шығару…", "Print…"), ["Выход"] = ("Шығу", "Exit"), ["Отменить"] = ("Болдырмау", "Undo"),
        ["Повторить"] = ("Қайталау", "Redo"), ["Вырезать"] = ("Қию", "Cut"), ["Копировать"] = ("Көшіру", "Copy"), ["Вставить"] = ("Қою", "Paste"),
        ["Автоисправление"] = ("Автотүзету", "Autocorrect"), ["Крупнее"] = ("Үлкенірек", "Larger"), ["Мельче"] = ("Кішірек", "Smaller"),
        ["Удалить"] = ("Жою", "Delete"), ["Новая сцена"] = ("Жаңа сахна", "New scene"), ["Удалить сцену"] = ("Сахнаны жою", "Delete scene"),
        ["Умное форматирование"] = ("Ақылды пішімдеу", "Smart formatting"), ["Собрать персонажей"] = ("Кейіпкерлерді жинау", "Collect characters"),
        ["Дублировать сцену"] = ("Сахнаның көшірмесін жасау", "Duplicate scene"), ["Объединить со следующей"] = ("Келесісімен біріктіру", "Merge with next"),
        ["Закладка"] = ("Бетбелгі", "Bookmark"), ["Следующая закладка"] = ("Келесі бетбелгі", "Next bookmark"),
        ["Свойства сцены…"] = ("Сахна қасиеттері…", "Scene properties…"), ["Тип блока"] = ("Блок түрі", "Block type"),
        ["Перейти к сцене…"] = ("Сахнаға өту…", "Go to scene…"), ["Режим фокуса"] = ("Фокус режимі", "Focus mode"),
        ["Полный экран"] = ("Толық экран", "Full screen"), ["Медитация"] = ("Медитация", "Meditation"),
        ["Полный экран (F11)"] = ("Толық экран (F11)", "Full screen (F11)"), ["Выйти из полного экрана"] = ("Толық экраннан шығу", "Exit full screen"),
        ["Ещё ▾"] = ("Тағы ▾", "More ▾"), ["Сменить тип блока"] = ("Блок түрін ауыстыру", "Change block type"), ["Масштаб"] = ("Масштаб", "Zoom"),
        ["По ширине"] = ("Ені бойынша", "Fit width"), ["Звук клавиш"] = ("Перне дыбысы", "Key sounds"),
        ["Выйти из режима фокуса"] = ("Фокус режимінен шығу", "Exit focus mode"), ["Пора сделать перерыв"] = ("Үзіліс жасайтын уақыт", "Time for a break"),
        ["Отчёт за день"] = ("Күндік есеп", "Daily report"), ["Заблокировать экран"] = ("Экранды құлыптау", "Lock screen"),
        ["Защита паролем…"] = ("Құпиясөзбен қорғау…", "Password protection…"), ["Защита сценария"] = ("Сценарийді қорғау", "Script protection"),
        ["Палитра команд"] = ("Пәрмендер палитрасы", "Command palette"), ["Настройки"] = ("Баптаулар", "Settings"),
        ["Советник сцены"] = ("Сахна кеңесшісі", "Scene advisor"), ["Новый персонаж…"] = ("Жаңа кейіпкер…", "New character…"),
        ["Настройки…"] = ("Баптаулар…", "Settings…"), ["Проверить обновления"] = ("Жаңартуларды тексеру", "Check for updates"),
        ["Проверить обновления…"] = ("Жаңартуларды тексеру…", "Check for updates…"),
        ["Сообщить об ошибке…"] = ("Қате туралы хабарлау…", "Report a bug…"), ["О программе"] = ("Бағдарлама туралы", "About"),
        ["Открыть журнал"] = ("Журналды ашу", "Open log"),
        ["Тариф…"] = ("Тариф…", "Plan…"), ["Облако…"] = ("Бұлт…", "Cloud…"), ["Совместная работа…"] = ("Бірлескен жұмыс…", "Collaboration…"),
        ["Чат проекта…"] = ("Жоба чаты…", "Project chat…"), ["Метки…"] = ("Белгілер…", "Marks…"), ["Войти"] = ("Кіру", "Sign in"),
        ["Друзья…"] = ("Достар…", "Friends…"), ["Выделить цветом"] = ("Түспен белгілеу", "Highlight"), ["Убрать мою метку"] = ("Менің белгімді алып тастау", "Remove my mark"),
        ["Войти…"] = ("Кіру…", "Sign in…"), ["Выйти"] = ("Шығу", "Sign out"), ["Закрыть"] = ("Жабу", "Close"), ["Отмена"] = ("Бас тарту", "Cancel"),
        ["Готово"] = ("Дайын", "Done"), ["Да"] = ("Иә", "Yes"), ["Нет"] = ("Жоқ", "No"), ["Позже"] = ("Кейінірек", "Later"),
        ["Сохранено"] = ("Сақталды", "Saved"), ["Советы"] = ("Кеңестер", "Tips"), ["Совет"] = ("Кеңес", "Tip"),
        ["Совет дня"] = ("Күн кеңесі", "Tip of the day"), ["Ещё совет"] = ("Тағы кеңес", "Another tip"), ["Обновления"] = ("Жаңартулар", "Updates"),
        ["Скачать и установить"] = ("Жүктеп орнату", "Download and install"), ["Оформление"] = ("Безендіру", "Appearance"),
        ["Письмо"] = ("Жазу", "Writing"), ["Фокус"] = ("Фокус", "Focus"), ["Хронометраж"] = ("Хронометраж", "Timing"),
        ["Файлы"] = ("Файлдар", "Files"), ["Аккаунт"] = ("Аккаунт", "Account"), ["Безопасность"] = ("Қауіпсіздік", "Safety"),
        ["Клавиши"] = ("Пернелер", "Shortcuts"), ["Тема"] = ("Тақырып", "Theme"), ["Язык интерфейса"] = ("Интерфейс тілі", "Interface language"),
        // Стартовый экран
        ["Проект открыт"] = ("Жоба ашық", "Project is open"),
        ["Этот проект сейчас открыт в ValvoLor. Закройте его или откройте другой проект, затем удалите."] = ("Бұл жоба қазір ValvoLor-да ашық. Оны жабыңыз немесе басқа жобаны ашыңыз, содан кейін жойыңыз.", "This project is currently open in ValvoLor. Close it or open another project, then delete it."),
        ["Удалить проект?"] = ("Жобаны жою керек пе?", "Delete project?"), ["Удалить в Корзину"] = ("Себетке жою", "Move to Recycle Bin"),
        ["Только убрать из списка"] = ("Тек тізімнен алып тастау", "Only remove from the list"), ["Не удалось удалить"] = ("Жою мүмкін болмады", "Could not delete"),
        ["Чистый лист"] = ("Таза парақ", "Blank page"), ["1 сцена"] = ("1 сахна", "1 scene"),
        ["Одна пустая сцена — структура появится по ходу работы."] = ("Бір бос сахна — құрылым жұмыс барысында пайда болады.", "One empty scene — the structure will take shape as you work."),
        ["Короткий метр"] = ("Қысқаметражды фильм", "Short film"), ["6 сцен · 3 акта"] = ("6 сахна · 3 акт", "6 scenes · 3 acts"),
        ["Компактная история на 10–20 минут: завязка, развитие, развязка."] = ("10–20 минуттық ықшам оқиға: басталуы, дамуы, шешімі.", "A compact 10–20 minute story: setup, development, resolution."),
        ["Полный метр"] = ("Толықметражды фильм", "Feature film"), ["12 сцен · 3 акта"] = ("12 сахна · 3 акт", "12 scenes · 3 acts"),
        ["Классическая трёхактная структура для фильма на 90–120 минут."] = ("90–120 минуттық фильмге арналған классикалық үш актілі құрылым.", "Classic three-act structure for a 90–120 minute film."),
        ["Серия"] = ("Серия", "Episode"), ["8 сцен · 3 акта"] = ("8 сахна · 3 акт", "8 scenes · 3 acts"),
        ["Эпизод сериала: открытие, развитие линий и крючок в финале."] = ("Сериал эпизоды: ашылуы, желілердің дамуы және финалдағы ілмек.", "A series episode: opening, developing storylines and a hook at the end."),
        ["Открыть локальный проект"] = ("Жергілікті жобаны ашу", "Open local project"), ["Скачать с облака"] = ("Бұлттан жүктеу", "Download from cloud"),
        ["Демо-сценарий"] = ("Демо-сценарий", "Demo script"),
        ["Правый клик по проекту открывает дополнительные действия."] = ("Қосымша әрекеттер үшін жобаны тінтуірдің оң жағымен басыңыз.", "Right-click a project to open more actions."),
        ["Здесь появятся ваши сценарии"] = ("Сценарийлеріңіз осында пайда болады", "Your scripts will appear here"),
        ["Создайте новый сценарий или откройте файл .valvolor — он сразу окажется в этом списке."] = ("Жаңа сценарий жасаңыз немесе .valvolor файлын ашыңыз — ол бірден осы тізімге түседі.", "Create a new script or open a .valvolor file — it will appear in this list right away."),
        ["Защищён"] = ("Қорғалған", "Protected"), ["Показать в папке"] = ("Қалтада көрсету", "Show in folder"),
        ["Убрать из списка"] = ("Тізімнен алып тастау", "Remove from list"), ["Удалить в Корзину…"] = ("Себетке жою…", "Move to Recycle Bin…"),
        ["Удалить проект или убрать из списка (Delete)"] = ("Жобаны жою немесе тізімнен алып тастау (Delete)", "Delete project or remove from list (Delete)"),
        ["Вчера"] = ("Кеше", "Yesterday"), ["Введите название сценария."] = ("Сценарий атауын енгізіңіз.", "Enter the script title."),
        ["Новый сценарий"] = ("Жаңа сценарий", "New script"), ["С чего начнём?"] = ("Неден бастаймыз?", "Where shall we start?"),
        ["Название и автор попадут на титульную страницу. Всё можно поменять потом."] = ("Атауы мен авторы титул бетіне шығады. Бәрін кейін өзгертуге болады.", "The title and author will go on the title page. You can change everything later."),
        ["Например: Последний автобус"] = ("Мысалы: Соңғы автобус", "For example: The Last Bus"), ["Имя и фамилия"] = ("Аты-жөні", "First and last name"),
        ["Формат листа"] = ("Парақ пішімі", "Paper size"), ["A4 · Европа, СНГ"] = ("A4 · Еуропа, ТМД", "A4 · Europe, CIS"),
        ["Титульная страница"] = ("Титул беті", "Title page"),
        ["Название, автор и дата первой редакции — первым листом в PDF."] = ("Атауы, авторы және бірінші редакция күні — PDF-тегі бірінші парақта.", "Title, author and first draft date — as the first page in PDF."),
        ["Структура"] = ("Құрылым", "Structure"),
        ["Стартовые сцены по актам. Их можно переименовать, удалить или добавить новые."] = ("Актілер бойынша бастапқы сахналар. Олардың атын өзгертуге, жоюға немесе жаңаларын қосуға болады.", "Starter scenes by act. You can rename them, delete them or add new ones."),
        ["Enter — создать, Esc — закрыть."] = ("Enter — жасау, Esc — жабу.", "Enter — create, Esc — close."), ["Создать сценарий"] = ("Сценарий жасау", "Create script"),
        // Первый запуск и приветствие
        ["Добро пожаловать в ValvoLor"] = ("ValvoLor-ға қош келдіңіз", "Welcome to ValvoLor"), ["Назад"] = ("Артқа", "Back"), ["Далее"] = ("Әрі қарай", "Next"),
        ["Редактор сценариев: формат страницы, сцены, хронометраж и статистика — в одном окне. Три коротких шага — и можно писать."] = ("Сценарий редакторы: бет пішімі, сахналар, хронометраж және статистика — бір терезеде. Үш қысқа қадам — және жазуға болады.", "Script editor: page format, scenes, timing and statistics — in one window. Three short steps — and you can start writing."),
        ["Что нового в"] = ("Нұсқа жаңалықтары", "What's new in"), ["Предыдущая версия:"] = ("Алдыңғы нұсқа:", "Previous version:"),
        ["Как вам удобнее?"] = ("Сізге қалай ыңғайлы?", "What suits you best?"),
        ["Выбор применяется сразу. Всё это можно поменять позже в Настройках."] = ("Таңдау бірден қолданылады. Мұның бәрін кейін Баптауларда өзгертуге болады.", "Your choice applies immediately. You can change all of this later in Settings."),
        ["Русский"] = ("Орысша", "Russian"), ["Язык по умолчанию"] = ("Әдепкі тіл", "Default language"), ["Қазақша"] = ("Қазақша", "Kazakh"),
        ["Қазақ тілі"] = ("Қазақ тілі", "Kazakh language"), ["Светлая"] = ("Ашық", "Light"), ["Тёмная"] = ("Қараңғы", "Dark"), ["Индиго"] = ("Индиго", "Indigo"),
        ["Терракотовый"] = ("Терракота", "Terracotta"), ["Янтарный"] = ("Кәріптас", "Amber"), ["Мятный"] = ("Жалбыз", "Mint"), ["Рубиновый"] = ("Лағыл", "Ruby"),
        ["Графитовый"] = ("Графит", "Graphite"), ["ИНТ. КВАРТИРА — НОЧЬ"] = ("ИНТ. ПӘТЕР — ТҮН", "INT. APARTMENT — NIGHT"),
        ["Пустая страница. Курсор мигает."] = ("Бос бет. Курсор жыпылықтайды.", "A blank page. The cursor blinks."), ["АВТОР"] = ("АВТОР", "AUTHOR"),
        ["(себе под нос)"] = ("(күбірлеп)", "(to himself)"), ["Ладно. Первая сцена."] = ("Жарайды. Бірінші сахна.", "Okay. Scene one."),
        ["Пишите — формат за ValvoLor"] = ("Жаза беріңіз — пішім ValvoLor-дың міндеті", "You write — ValvoLor handles the format"),
        ["Начните строку с «инт.» или «нат.» — получится заголовок сцены. После имени героя Enter ведёт к реплике, после реплики — обратно к действию."] = ("Жолды «инт.» немесе «нат.» деп бастаңыз — сахна тақырыбы шығады. Кейіпкер атынан кейін Enter репликаға өткізеді, репликадан кейін — қайтадан әрекетке.", "Start a line with “int.” or “ext.” — you get a scene heading. After a character's name Enter leads to the dialogue line, after the line — back to action."),
        ["сменить тип блока"] = ("блок түрін ауыстыру", "change block type"), ["следующий блок по смыслу"] = ("мағынасы бойынша келесі блок", "next logical block"),
        ["выбрать тип блока сразу"] = ("блок түрін бірден таңдау", "pick a block type directly"),
        ["подсказки имён и мест"] = ("есімдер мен орындар бойынша ұсыныстар", "name and location suggestions"), ["режим фокуса"] = ("фокус режимі", "focus mode"),
        ["полноэкранный редактор"] = ("толық экранды редактор", "full-screen editor"), ["Всё готово. Пишем?"] = ("Бәрі дайын. Жазамыз ба?", "All set. Shall we write?"),
        ["Последнее: цель на одну сессию фокуса. ValvoLor посчитает новые слова и только активное время, а когда цель будет выполнена — отметит это."] = ("Соңғысы: бір фокус сессиясына арналған мақсат. ValvoLor жаңа сөздерді және тек белсенді уақытты санайды, ал мақсат орындалғанда — оны белгілейді.", "One last thing: a goal for one focus session. ValvoLor counts new words and only active time, and when the goal is reached — marks it."),
        ["Цель сессии фокуса"] = ("Фокус сессиясының мақсаты", "Focus session goal"), ["просто писать"] = ("жай ғана жазу", "just write"), ["Звук"] = ("Дыбыс", "Sound"),
        ["Звук печатной машинки в режиме фокуса"] = ("Фокус режиміндегі жазу машинкасының дыбысы", "Typewriter sound in focus mode"),
        ["Всё это можно поменять позже в Настройках, а F1 откроет горячие клавиши. Что нового в каждой версии — в окне «О программе»."] = ("Мұның бәрін кейін Баптауларда өзгертуге болады, ал F1 жылдам пернелерді ашады. Әр нұсқадағы жаңалықтар — «Бағдарлама туралы» терезесінде.", "You can change all of this later in Settings, and F1 opens the keyboard shortcuts. What's new in each version — in the “About” window."),
        ["редактор сценариев"] = ("сценарий редакторы", "screenplay editor"), ["Загружаем рабочее место…"] = ("Жұмыс орны жүктелуде…", "Loading your workspace…"),
        // Окно настроек
        ["Поиск настроек"] = ("Баптауларды іздеу", "Search settings"),
        ["Тема, цвет акцента, язык и панели окна."] = ("Тақырып, акцент түсі, тіл және терезе панельдері.", "Theme, accent color, language and window panels."),
        ["Подсказки, автоформат, орфография и лист."] = ("Ұсыныстар, автопішім, емле және парақ.", "Suggestions, autoformat, spelling and page."),
        ["Режим фокуса, цель сессии и передышки."] = ("Фокус режимі, сессия мақсаты және үзілістер.", "Focus mode, session goal and breaks."),
        ["Как считается время сцен этого проекта."] = ("Осы жобадағы сахналардың уақыты қалай есептеледі.", "How scene time is calculated in this project."),
        ["Новые проекты, автосохранение и восстановление."] = ("Жаңа жобалар, автосақтау және қалпына келтіру.", "New projects, autosave and recovery."),
        ["Вход, облако и тариф."] = ("Кіру, бұлт және тариф.", "Sign-in, cloud and plan."),
        ["Защита сценария, автоблокировка и обновления."] = ("Сценарийді қорғау, автоқұлыптау және жаңартулар.", "Script protection, auto-lock and updates."),
        ["Сочетания клавиш ValvoLor."] = ("ValvoLor пернелер тіркесімдері.", "ValvoLor keyboard shortcuts."), ["Ввод сценария"] = ("Сценарий енгізу", "Script input"),
        ["Подсказки ИНТ./НАТ., мест, героев и ремарок"] = ("ИНТ./НАТ., орындар, кейіпкерлер және ремаркалар ұсыныстары", "Suggestions for INT./EXT., locations, characters and parentheticals"),
        ["Tab или Enter принимает подсказку, Ctrl+Пробел открывает список."] = ("Tab немесе Enter ұсынысты қабылдайды, Ctrl+Бос орын тізімді ашады.", "Tab or Enter accepts a suggestion, Ctrl+Space opens the list."),
        ["Автоформат: тип блока, тире и «ёлочки»"] = ("Автопішім: блок түрі, сызықша және «тырнақшалар»", "Autoformat: block type, dashes and “guillemets”"),
        ["«--» становится «—», прямые кавычки — «ёлочками», ремарка получает скобки."] = ("«--» «—» болып өзгереді, түзу тырнақшалар — «бұрыштық» тырнақшаларға, ремарка жақшаға алынады.", "“--” becomes “—”, straight quotes — “guillemets”, a parenthetical gets parentheses."),
        ["Умный Enter"] = ("Ақылды Enter", "Smart Enter"),
        ["Заголовок → действие → персонаж → диалог; новые герои добавляются сами."] = ("Тақырып → әрекет → кейіпкер → диалог; жаңа кейіпкерлер өздігінен қосылады.", "Heading → action → character → dialogue; new characters are added automatically."),
        ["Язык"] = ("Тіл", "Language"), ["Исправлять опечатки при вводе"] = ("Теру кезінде қателерді түзету", "Fix typos while typing"),
        ["Перестановки букв, жи/ши, ча/ща и строчная буква в начале предложения."] = ("Ауысқан әріптер, жи/ши, ча/ща және сөйлем басындағы кіші әріп.", "Swapped letters, zhi/shi, cha/shcha and a lowercase letter at the start of a sentence."),
        ["Проверка орфографии Windows"] = ("Windows емлесін тексеру", "Windows spell check"),
        ["Подчёркивает слова, которых нет в словаре Windows."] = ("Windows сөздігінде жоқ сөздердің астын сызады.", "Underlines words that are not in the Windows dictionary."),
        ["Страница"] = ("Бет", "Page"), ["Вписывать страницу по ширине окна"] = ("Бетті терезе еніне сыйғызу", "Fit the page to the window width"),
        ["Масштаб листа"] = ("Парақ масштабы", "Page zoom"), ["Когда вписывание выключено."] = ("Сыйғызу өшірулі болғанда.", "When fitting is off."),
        ["Обновлять открытый предпросмотр"] = ("Ашық алдын ала қарауды жаңарту", "Refresh the open preview"),
        ["После паузы в наборе."] = ("Терудегі үзілістен кейін.", "After a pause in typing."), ["Цель проекта"] = ("Жоба мақсаты", "Project goal"),
        ["Полоска в строке состояния."] = ("Күй жолағындағы жолақ.", "A progress bar in the status bar."), ["слов"] = ("сөз", "words"),
        ["Строка набора в центре, остальной текст приглушён. Ctrl+Shift+T."] = ("Теріліп жатқан жол ортада, қалған мәтін күңгірттелген. Ctrl+Shift+T.", "The typing line stays in the center, the rest of the text is dimmed. Ctrl+Shift+T."),
        ["Звук печатной машинки"] = ("Жазу машинкасының дыбысы", "Typewriter sound"), ["Только в режиме фокуса."] = ("Тек фокус режимінде.", "Only in focus mode."),
        ["Цель сессии"] = ("Сессия мақсаты", "Session goal"),
        ["ValvoLor отметит, когда цель выполнена."] = ("Мақсат орындалғанда ValvoLor белгілейді.", "ValvoLor will mark when the goal is reached."),
        ["Без цели"] = ("Мақсатсыз", "No goal"),
        ["Предлагать передышку после 50 минут работы"] = ("50 минут жұмыстан кейін үзіліс ұсыну", "Suggest a break after 50 minutes of work"),
        ["Тихое предложение внизу листа: минута дыхания или «позже»."] = ("Парақтың төменгі жағындағы байсалды ұсыныс: бір минут тыныс алу немесе «кейінірек».", "A quiet prompt at the bottom of the page: a minute of breathing or “later”."),
        ["Ритм дыхания"] = ("Тыныс алу ырғағы", "Breathing rhythm"), ["Длительность медитации"] = ("Медитация ұзақтығы", "Meditation length"),
        ["Режим медитации"] = ("Медитация режимі", "Meditation mode"),
        ["Ctrl+Shift+M в любой момент."] = ("Ctrl+Shift+M кез келген уақытта.", "Ctrl+Shift+M at any time."), ["Начать"] = ("Бастау", "Start"),
        ["Расчёт времени"] = ("Уақытты есептеу", "Time calculation"),
        ["Считать время сцен по тексту"] = ("Сахналардың уақытын мәтін бойынша есептеу", "Calculate scene time from the text"),
        ["Ручное время сцены всегда главнее."] = ("Сахнаның қолмен қойылған уақыты әрқашан басым.", "A scene's manual time always takes priority."),
        ["Темп диалога"] = ("Диалог қарқыны", "Dialogue pace"), ["слов/мин"] = ("сөз/мин", "words/min"), ["Темп действия"] = ("Әрекет қарқыны", "Action pace"),
        ["Пауза на смену реплики"] = ("Реплика ауысқандағы үзіліс", "Pause between lines"), ["с"] = ("с", "s"),
        ["Сцену можно растянуть или сжать прямо на таймлайне либо задать время в инспекторе. «По тексту» возвращает расчёт."] = ("Сахнаны тікелей таймлайнда созуға не қысуға немесе инспекторда уақытын қоюға болады. «Мәтін бойынша» есептеуді қайтарады.", "You can stretch or shrink a scene right on the timeline or set its time in the inspector. “From text” restores the calculation."),
        ["Новые проекты"] = ("Жаңа жобалар", "New projects"), ["Подставляется в титульную страницу."] = ("Титул парағына қойылады.", "Filled in on the title page."),
        ["Формат бумаги"] = ("Қағаз пішімі", "Paper size"), ["Сохранение"] = ("Сақтау", "Saving"), ["Автосохранение"] = ("Автосақтау", "Autosave"),
        ["После первого сохранения (Ctrl+S): по таймеру, при переходе в другую программу, перед сном и выключением компьютера."] = ("Алғашқы сақтаудан кейін (Ctrl+S): таймер бойынша, басқа бағдарламаға ауысқанда, компьютер ұйқы режиміне өтер және өшер алдында.", "After the first save (Ctrl+S): on a timer, when you switch to another program, before the computer sleeps or shuts down."),
        ["Интервал автосохранения"] = ("Автосақтау аралығы", "Autosave interval"), ["Снимок восстановления"] = ("Қалпына келтіру көшірмесі", "Recovery snapshot"),
        ["На случай сбоя — не чаще этого интервала."] = ("Ақау болған жағдайға — осы аралықтан жиі емес.", "In case of a crash — no more often than this interval."),
        ["Защита от случайного изменения"] = ("Кездейсоқ өзгертуден қорғау", "Protection from accidental changes"),
        ["Пароль и шифрование, «только чтение», водяной знак при экспорте."] = ("Құпиясөз және шифрлау, «тек оқу», экспорттағы су белгісі.", "Password and encryption, “read only”, watermark on export."),
        ["Автоблокировка экрана"] = ("Экранды автоқұлыптау", "Automatic screen lock"),
        ["Для сценариев с паролем: после паузы и при блокировке Windows (Win+L)."] = ("Құпиясөзі бар сценарийлер үшін: үзілістен кейін және Windows құлыпталғанда (Win+L).", "For password-protected scripts: after a pause and when Windows is locked (Win+L)."),
        ["Выкл."] = ("Өшірулі", "Off"), ["Подпись программы в порядке."] = ("Бағдарлама қолтаңбасы дұрыс.", "The program signature is valid."),
        ["Файлы программы изменены после установки — переустановите с downloads.example, если не меняли их сами."] = ("Бағдарлама файлдары орнатудан кейін өзгертілген — егер оларды өзіңіз өзгертпесеңіз, downloads.example сайтынан қайта орнатыңыз.", "The program files were changed after installation — reinstall from downloads.example if you did not change them yourself."),
        ["Файлы программы не изменены после установки."] = ("Бағдарлама файлдары орнатудан кейін өзгертілмеген.", "The program files have not been changed since installation."),
        ["Проверка файлов"] = ("Файлдарды тексеру", "File check"),
        ["Проверять обновления при запуске"] = ("Іске қосқанда жаңартуларды тексеру", "Check for updates at startup"),
        ["Не чаще раза в день, без всплывающих окон — только значок вверху окна."] = ("Күніне бір реттен жиі емес, қалқымалы терезелерсіз — тек терезенің жоғарғы жағындағы белгіше.", "No more than once a day, without pop-ups — only an icon at the top of the window."),
        ["Последняя проверка"] = ("Соңғы тексеру", "Last check"), ["Проверить сейчас"] = ("Қазір тексеру", "Check now"),
        ["Файл и команды"] = ("Файл және пәрмендер", "File and commands"),
        ["Палитра команд: найти любое действие"] = ("Пәрмендер палитрасы: кез келген әрекетті табу", "Command palette: find any action"),
        ["Сохранить / сохранить как"] = ("Сақтау / басқаша сақтау", "Save / save as"), ["Новый проект / открыть"] = ("Жаңа жоба / ашу", "New project / open"),
        ["Предпросмотр / экспорт"] = ("Алдын ала қарау / экспорт", "Preview / export"),
        ["Поиск / поиск и замена"] = ("Іздеу / іздеу және ауыстыру", "Find / find and replace"), ["Отменить / повторить"] = ("Болдырмау / қайталау", "Undo / redo"),
        ["Текст сценария"] = ("Сценарий мәтіні", "Script text"), ["Тип текущего блока"] = ("Ағымдағы блок түрі", "Current block type"),
        ["Следующий / предыдущий тип блока"] = ("Келесі / алдыңғы блок түрі", "Next / previous block type"),
        ["Новый блок по правилам / перенос строки"] = ("Ережелер бойынша жаңа блок / жолды тасымалдау", "New block by the rules / line break"),
        ["Ctrl + Пробел"] = ("Ctrl + Бос орын", "Ctrl + Space"), ["Подсказки для блока"] = ("Блокқа арналған ұсыныстар", "Suggestions for the block"),
        ["Переместить абзац"] = ("Абзацты жылжыту", "Move paragraph"), ["Автоформат сцены"] = ("Сахнаны автопішімдеу", "Auto-format scene"),
        ["Сцены и таймлайн"] = ("Сахналар және таймлайн", "Scenes and timeline"),
        ["Новая сцена после текущей"] = ("Ағымдағыдан кейін жаңа сахна", "New scene after the current one"),
        ["Следующая / предыдущая сцена"] = ("Келесі / алдыңғы сахна", "Next / previous scene"), ["Переместить сцену"] = ("Сахнаны жылжыту", "Move scene"),
        ["Переход к сцене / закладка"] = ("Сахнаға өту / бетбелгі", "Go to scene / bookmark"),
        ["Пробел на таймлайне"] = ("Таймлайндағы бос орын", "Space on the timeline"), ["Воспроизведение"] = ("Ойнату", "Playback"),
        ["Фокус, защита, отчёты"] = ("Фокус, қорғау, есептер", "Focus, protection, reports"), ["Полный экран / выход"] = ("Толық экран / шығу", "Full screen / exit"),
        ["Ничего не нашлось. Попробуйте другое слово — например «тема», «звук» или «пароль»."] = ("Ештеңе табылмады. Басқа сөзді байқап көріңіз — мысалы, «тақырып», «дыбыс» немесе «құпиясөз».", "Nothing found. Try another word — for example “theme”, “sound” or “password”."),
        ["Лист сценария всегда белый — так вёрстка совпадает с печатью."] = ("Сценарий парағы әрқашан ақ — осылайша беттеу басып шығарумен сәйкес келеді.", "The script page is always white — so the layout matches the printout."),
        ["Кнопки, выделение, таймлайн и метки."] = ("Түймелер, ерекшелеу, таймлайн және белгілер.", "Buttons, selection, timeline and marks."),
        ["Interface language · Интерфейс тілі. Текст сценария не меняется."] = ("Interface language · Интерфейс тілі. Сценарий мәтіні өзгермейді.", "Interface language. The script text does not change."),
        ["Таймлайн внизу окна"] = ("Терезенің төменгі жағындағы таймлайн", "Timeline at the bottom of the window"),
        ["Карта актов и сцен с перетаскиванием и живым хронометражем."] = ("Сүйреп жылжытуы мен тірі хронометражы бар актілер мен сахналар картасы.", "A map of acts and scenes with drag and drop and live timing."),
        ["Инспектор справа"] = ("Оң жақтағы инспектор", "Inspector on the right"),
        ["Сцена, умный разбор и заметки — на широком экране."] = ("Сахна, ақылды талдау және жазбалар — кең экранда.", "Scene, smart analysis and notes — on a wide screen."),
        ["Заставка при запуске"] = ("Іске қосылғандағы заставка", "Splash screen at startup"),
        ["Баннер ValvoLor с номером версии, пока программа загружается."] = ("Бағдарлама жүктеліп жатқанда нұсқа нөмірі бар ValvoLor баннері.", "ValvoLor banner with the version number while the program loads."),
        ["Цвет акцента"] = ("Акцент түсі", "Accent color"), ["Автор по умолчанию"] = ("Әдепкі автор", "Default author"), ["Допустимо"] = ("Рұқсат етілген", "Allowed"),
        ["Включено"] = ("Қосулы", "On"), ["Выключено"] = ("Өшірулі", "Off"),
        // Аккаунт, вход, тариф и Pro
        ["Мой аккаунт"] = ("Менің аккаунтым", "My account"),
        ["Фото или анимированная аватарка, имя, подписка, компьютеры, удаление аккаунта."] = ("Фото немесе анимациялы аватар, аты, жазылым, компьютерлер, аккаунтты жою.", "Photo or animated avatar, name, subscription, computers, account deletion."),
        ["Бесплатная версия"] = ("Тегін нұсқа", "Free version"), ["Тариф и лимиты…"] = ("Тариф және лимиттер…", "Plan and limits…"),
        ["Мой аккаунт…"] = ("Менің аккаунтым…", "My account…"), ["Выйти из аккаунта"] = ("Аккаунттан шығу", "Sign out of account"),
        ["ValvoLor забудет аккаунт на этом компьютере. Сценарии и настройки останутся на месте, а ValvoLor Pro вернётся, когда вы снова войдёте."] = ("ValvoLor бұл компьютердегі аккаунтты ұмытады. Сценарийлер мен баптаулар орнында қалады, ал ValvoLor Pro сіз қайта кіргенде оралады.", "ValvoLor will forget the account on this computer. Scripts and settings will stay in place, and ValvoLor Pro will come back when you sign in again."),
        ["ValvoLor Pro навсегда"] = ("ValvoLor Pro мәңгіге", "ValvoLor Pro forever"), ["ValvoLor Pro до"] = ("ValvoLor Pro мерзімі", "ValvoLor Pro until"),
        ["Войти через Google или Apple"] = ("Google немесе Apple арқылы кіру", "Sign in with Google or Apple"), ["вход через"] = ("кіру тәсілі", "signed in with"),
        ["Вы не вошли. Войдите через Google или Apple — это нужно для ValvoLor Pro."] = ("Сіз кірмегенсіз. Google немесе Apple арқылы кіріңіз — бұл ValvoLor Pro үшін қажет.", "You are not signed in. Sign in with Google or Apple — it is needed for ValvoLor Pro."),
        ["Вход через Google и Apple появится, когда его подключат в этой сборке. Без аккаунта ValvoLor работает полностью."] = ("Google және Apple арқылы кіру осы жинақта қосылғанда пайда болады. Аккаунтсыз да ValvoLor толық жұмыс істейді.", "Sign-in with Google and Apple will appear once it is enabled in this build. Without an account ValvoLor works fully."),
        ["Сменить фото"] = ("Фотоны ауыстыру", "Change photo"), ["в ValvoLor с"] = ("ValvoLor-ға қосылған", "in ValvoLor since"),
        ["Сменить фото…"] = ("Фотоны ауыстыру…", "Change photo…"), ["Добавить фото…"] = ("Фото қосу…", "Add photo…"), ["Подвинуть…"] = ("Жылжыту…", "Reposition…"),
        ["Убрать фото"] = ("Фотоны алып тастау", "Remove photo"), ["Анимировать"] = ("Анимациялау", "Animate"),
        ["Пока показано то, что известно на этом компьютере."] = ("Әзірге осы компьютерге белгілі деректер ғана көрсетілген.", "For now, showing what is known on this computer."),
        ["Как вас называть"] = ("Сізді қалай атаймыз", "What should we call you"), ["Имя сохранено"] = ("Аты сақталды", "Name saved"),
        ["Вернуть имя из"] = ("Атты қайтару", "Restore name from"),
        ["Так вас видят соавторы и поддержка ValvoLor. Вход через Google или Apple его больше не меняет."] = ("Сізді бірлескен авторлар мен ValvoLor қолдау қызметі осылай көреді. Google немесе Apple арқылы кіру оны енді өзгертпейді.", "This is how co-authors and ValvoLor support see you. Signing in with Google or Apple no longer changes it."),
        ["Pro на месяц"] = ("Бір айға Pro", "Pro for a month"), ["Pro на год"] = ("Бір жылға Pro", "Pro for a year"), ["Pro навсегда"] = ("Мәңгілік Pro", "Lifetime Pro"),
        ["Студенческий год"] = ("Студенттік жыл", "Student year"), ["Без изменения тарифа"] = ("Тарифті өзгертпей", "No plan change"),
        ["ValvoLor Pro навсегда — продлевать ничего не нужно."] = ("ValvoLor Pro мәңгілікке — ештеңені ұзартудың қажеті жоқ.", "ValvoLor Pro for life — nothing to renew."),
        ["осталось"] = ("қалғаны", "remaining"),
        ["Бесплатный тариф: до 3 сценариев, 10 экспортов в месяц, облако на 50 МБ."] = ("Тегін тариф: 3 сценарийге дейін, айына 10 экспорт, 50 МБ бұлт.", "Free plan: up to 3 scripts, 10 exports a month, 50 MB of cloud."),
        ["Автопродления нет: ничего не спишется само. Продлить можно заранее — новый срок прибавится к оставшемуся."] = ("Автоұзарту жоқ: ештеңе өздігінен есептен шығарылмайды. Алдын ала ұзартуға болады — жаңа мерзім қалған мерзімге қосылады.", "No auto-renewal: nothing is charged automatically. You can renew early — the new period is added to the time remaining."),
        ["Спасибо, что поддерживаете ValvoLor."] = ("ValvoLor-ды қолдағаныңызға рақмет.", "Thank you for supporting ValvoLor."),
        ["Pro — без ограничений, соавторство, ИИ-анализ и облако на 500 МБ."] = ("Pro — шектеусіз, бірлескен авторлық, ЖИ-талдау және 500 МБ бұлт.", "Pro — no limits, co-writing, AI analysis and 500 MB of cloud."),
        ["Заявка отправлена"] = ("Өтінім жіберілді", "Request sent"), ["Мы напишем на"] = ("Біз мына мекенжайға жазамыз", "We will write to"),
        ["— Pro включится сразу после оплаты, перезапускать ничего не нужно."] = ("— Pro төлемнен кейін бірден қосылады, ештеңені қайта іске қосудың қажеті жоқ.", "— Pro turns on right after payment, no restart needed."),
        ["Изменить заявку…"] = ("Өтінімді өзгерту…", "Edit request…"), ["Отменить заявку"] = ("Өтінімнен бас тарту", "Cancel request"),
        ["Продлить Pro…"] = ("Pro-ны ұзарту…", "Renew Pro…"), ["Оформить Pro…"] = ("Pro рәсімдеу…", "Get Pro…"), ["Оплаты"] = ("Төлемдер", "Payments"),
        ["Оплата прямо в программе появится в январе 2027."] = ("Бағдарламаның ішінде төлеу 2027 жылғы қаңтарда пайда болады.", "In-app payment will arrive in January 2027."),
        ["Подписка"] = ("Жазылым", "Subscription"), ["ИИ-анализ в этом месяце:"] = ("Осы айдағы ЖИ-талдау:", "AI analysis this month:"),
        ["На сервере"] = ("Серверде", "On the server"),
        ["Список появится, когда загрузится профиль."] = ("Профиль жүктелгенде тізім пайда болады.", "The list will appear once the profile loads."),
        ["Других компьютеров нет."] = ("Басқа компьютерлер жоқ.", "No other computers."), ["этот компьютер"] = ("осы компьютер", "this computer"),
        ["был в сети"] = ("соңғы рет желіде", "last seen"), ["Выйти на всех остальных"] = ("Қалған барлық компьютерлерден шығу", "Sign out everywhere else"),
        ["Компьютеры"] = ("Компьютерлер", "Computers"),
        ["Где выполнен вход в этот аккаунт."] = ("Осы аккаунтқа кірілген компьютерлер.", "Where this account is signed in."),
        ["Удалить аккаунт…"] = ("Аккаунтты жою…", "Delete account…"), ["Удалить аккаунт"] = ("Аккаунтты жою", "Delete account"),
        ["Аккаунт, облако, аватарка и друзья будут удалены с сервера безвозвратно. Сценарии на этом компьютере останутся."] = ("Аккаунт, бұлт, аватар және достар серверден біржола жойылады. Осы компьютердегі сценарийлер сақталып қалады.", "Your account, cloud, avatar and friends will be permanently deleted from the server. Scripts on this computer will stay."),
        ["Удаление аккаунта"] = ("Аккаунтты жою", "Account deletion"), ["Отменить удаление нельзя."] = ("Жоюды болдырмау мүмкін емес.", "Deletion cannot be undone."),
        ["Заявка на ValvoLor Pro"] = ("ValvoLor Pro-ға өтінім", "ValvoLor Pro request"), ["Срок"] = ("Мерзім", "Period"),
        ["Как с вами связаться"] = ("Сізбен қалай байланысуға болады", "How to contact you"),
        ["Комментарий (необязательно)"] = ("Түсініктеме (міндетті емес)", "Comment (optional)"), ["Отправить заявку"] = ("Өтінім жіберу", "Send request"),
        ["Фото для аккаунта"] = ("Аккаунтқа арналған фото", "Photo for your account"),
        ["Подойдёт картинка PNG, JPEG или GIF."] = ("PNG, JPEG немесе GIF суреті жарайды.", "A PNG, JPEG or GIF image will do."),
        ["Не удалось прочитать картинку."] = ("Суретті оқу мүмкін болмады.", "Could not read the image."), ["Фото аккаунта"] = ("Аккаунт фотосы", "Account photo"),
        ["Другое фото…"] = ("Басқа фото…", "Another photo…"),
        ["Перетащите фото мышью, масштаб — колёсиком или ползунком."] = ("Фотоны тінтуірмен сүйреңіз, масштабты — дөңгелекпен немесе жүгірткімен.", "Drag the photo with the mouse, zoom — with the wheel or the slider."),
        ["Скоро заработает"] = ("Жақында іске қосылады", "Coming soon"), ["Войдите ещё раз"] = ("Қайта кіріңіз", "Sign in again"),
        ["Последний шаг"] = ("Соңғы қадам", "Last step"), ["Войдите в ValvoLor"] = ("ValvoLor-ға кіріңіз", "Sign in to ValvoLor"),
        ["Теперь аккаунт хранится на сервере SelvaRel и переносит ValvoLor Pro на любой ваш компьютер. Войдите ещё раз — это нужно сделать один раз."] = ("Енді аккаунт SelvaRel серверінде сақталады және ValvoLor Pro-ны сіздің кез келген компьютеріңізге көшіреді. Қайта кіріңіз — мұны бір рет қана істеу керек.", "Your account is now stored on the SelvaRel server and carries ValvoLor Pro to any of your computers. Sign in again — you only need to do this once."),
        ["Аккаунт сохранит ваш тариф и пригодится для ValvoLor Pro. Сценарии по-прежнему хранятся только на этом компьютере."] = ("Аккаунт тарифіңізді сақтайды және ValvoLor Pro үшін қажет болады. Сценарийлер бұрынғыдай тек осы компьютерде сақталады.", "Your account keeps your plan and is needed for ValvoLor Pro. Scripts are still stored only on this computer."),
        ["Продолжить с Google"] = ("Google арқылы жалғастыру", "Continue with Google"), ["Продолжить с Apple"] = ("Apple арқылы жалғастыру", "Continue with Apple"),
        ["Месяц ValvoLor Pro бесплатно — первым"] = ("ValvoLor Pro бір ай тегін — алғашқы", "A month of ValvoLor Pro free — for the first"),
        ["Осталось"] = ("Қалғаны", "Remaining"),
        ["Не получилось связаться с selvarel.kz. Войти можно позже — кнопка вверху окна. Программа полностью работает и без аккаунта."] = ("selvarel.kz-пен байланысу мүмкін болмады. Кейінірек кіруге болады — батырма терезенің жоғарғы жағында. Бағдарлама аккаунтсыз да толық жұмыс істейді.", "Could not reach selvarel.kz. You can sign in later — the button is at the top of the window. The program works fully without an account."),
        ["ValvoLor получит только имя и e-mail. Вход откроется в браузере — пароль вы вводите на странице Google или Apple, не в программе."] = ("ValvoLor тек атыңыз бен e-mail-ды алады. Кіру браузерде ашылады — құпиясөзді бағдарламада емес, Google немесе Apple бетінде енгізесіз.", "ValvoLor gets only your name and e-mail. Sign-in opens in the browser — you enter your password on the Google or Apple page, not in the program."),
        ["Политика конфиденциальности"] = ("Құпиялылық саясаты", "Privacy policy"), ["Продолжить без входа"] = ("Кірмей жалғастыру", "Continue without signing in"),
        ["Не сейчас"] = ("Қазір емес", "Not now"),
        ["Войти можно позже — кнопка «Войти» вверху окна."] = ("Кейінірек кіруге болады — «Кіру» батырмасы терезенің жоғарғы жағында.", "You can sign in later — the “Sign in” button is at the top of the window."),
        ["Вход в ValvoLor"] = ("ValvoLor-ға кіру", "Sign in to ValvoLor"), ["сейчас"] = ("қазір", "just now"), ["мин назад"] = ("мин бұрын", "min ago"),
        ["ч назад"] = ("сағ бұрын", "h ago"), ["назад"] = ("бұрын", "ago"), ["Тарифы Pro…"] = ("Pro тарифтері…", "Pro plans…"),
        ["Проверить тариф"] = ("Тарифті тексеру", "Check plan"), ["Сохраняем…"] = ("Сақталуда…", "Saving…"),
        ["Анимированная аватарка сохранена"] = ("Анимациялық аватар сақталды", "Animated avatar saved"), ["Аватарка сохранена"] = ("Аватар сақталды", "Avatar saved"),
        ["Не удалось подготовить картинку:"] = ("Суретті дайындау мүмкін болмады:", "Couldn't prepare the image:"),
        ["Подключаемся к accounts.example…"] = ("accounts.example сайтына қосылудамыз…", "Connecting to accounts.example…"),
        ["Вход через"] = ("Кіру қызметі", "Sign in with"),
        ["Мы открыли страницу входа в браузере. Завершите вход там — ValvoLor подхватит его сам."] = ("Біз браузерде кіру бетін аштық. Кіруді сонда аяқтаңыз — ValvoLor оны өзі қабылдайды.", "We opened the sign-in page in your browser. Finish signing in there — ValvoLor will pick it up on its own."),
        ["Месяц ValvoLor Pro будет включён в ближайшее время. Программа подхватит его сама — перезапускать ничего не нужно."] = ("ValvoLor Pro-ның бір айы жақын арада қосылады. Бағдарлама оны өзі қабылдайды — ештеңені қайта іске қосудың қажеті жоқ.", "A month of ValvoLor Pro will be activated shortly. The app will pick it up on its own — no need to restart anything."),
        ["Не удалось открыть браузер. Проверьте, что в Windows выбран браузер по умолчанию."] = ("Браузерді ашу мүмкін болмады. Windows жүйесінде әдепкі браузер таңдалғанын тексеріңіз.", "Couldn't open the browser. Check that a default browser is set in Windows."),
        ["Нет связи с сервером входа. Проверьте интернет и попробуйте ещё раз."] = ("Кіру серверімен байланыс жоқ. Интернетті тексеріп, қайталап көріңіз.", "No connection to the sign-in server. Check your internet connection and try again."),
        ["место"] = ("орын", "spot"), ["места"] = ("орын", "spots"), ["мест"] = ("орын", "spots"), ["день"] = ("күн", "day"), ["дня"] = ("күн", "days"),
        ["дней"] = ("күн", "days"),
        ["Войдите в аккаунт, чтобы проверить тариф."] = ("Тарифті тексеру үшін аккаунтқа кіріңіз.", "Sign in to your account to check your plan."),
        ["Проверяем тариф…"] = ("Тариф тексерілуде…", "Checking your plan…"),
        ["ValvoLor Pro включён — спасибо!"] = ("ValvoLor Pro қосылды — рақмет!", "ValvoLor Pro is on — thank you!"),
        ["ValvoLor Pro закончился — снова бесплатный тариф"] = ("ValvoLor Pro аяқталды — қайтадан тегін тариф", "ValvoLor Pro has ended — back to the free plan"),
        ["Сеанс завершён — войдите в аккаунт заново"] = ("Сеанс аяқталды — аккаунтқа қайта кіріңіз", "Session ended — sign in to your account again"),
        ["Сеанс завершён — войдите в аккаунт заново."] = ("Сеанс аяқталды — аккаунтқа қайта кіріңіз.", "Session ended — sign in to your account again."),
        ["Нет связи с selvarel.kz — тариф проверим позже"] = ("selvarel.kz-пен байланыс жоқ — тарифті кейінірек тексереміз", "No connection to selvarel.kz — we'll check your plan later"),
        ["Нет связи с selvarel.kz — тариф проверим позже."] = ("selvarel.kz-пен байланыс жоқ — тарифті кейінірек тексереміз.", "No connection to selvarel.kz — we'll check your plan later."),
        ["Бесплатный тариф"] = ("Тегін тариф", "Free plan"), ["Вы среди первых"] = ("Сіз алғашқылардың қатарындасыз", "You are among the first"),
        ["месяц Pro скоро включится, перезапускать ничего не нужно."] = ("Pro айы жақында қосылады, ештеңені қайта іске қосудың қажеті жоқ.", "your month of Pro will start soon, no need to restart anything."),
        ["Pro закончится"] = ("Pro аяқталады", "Pro ends"), ["Сегодня последний день."] = ("Бүгін — соңғы күн.", "Today is the last day."),
        ["Продлите, чтобы сценарии и экспорт остались без ограничений."] = ("Сценарийлер мен экспорт шектеусіз қалуы үшін ұзартыңыз.", "Renew to keep scripts and export unlimited."),
        ["Продлить"] = ("Ұзарту", "Renew"), ["войдите через Google или Apple."] = ("Google немесе Apple арқылы кіріңіз.", "sign in with Google or Apple."),
        ["В ValvoLor Pro ограничений нет — от"] = ("ValvoLor Pro-да шектеулер жоқ — бағасы кемінде", "ValvoLor Pro has no limits — from"),
        ["в месяц."] = ("айына.", "a month."), ["Войти — месяц бесплатно"] = ("Кіру — бір ай тегін", "Sign in — a month free"),
        ["ValvoLor Pro включён"] = ("ValvoLor Pro қосулы", "ValvoLor Pro is on"),
        ["Сценарии и экспорт — без ограничений, на всех ваших компьютерах."] = ("Сценарийлер мен экспорт — шектеусіз, барлық компьютерлеріңізде.", "Scripts and export — unlimited, on all your computers."),
        ["Без ограничений на сценарии и экспорт — на всех ваших компьютерах. Всё, что вы создадите в бесплатной версии, останется с вами."] = ("Сценарийлер мен экспортқа шектеу жоқ — барлық компьютерлеріңізде. Тегін нұсқада жасағаныңыздың бәрі сізде қалады.", "No limits on scripts and export — on all your computers. Everything you create in the free version stays with you."),
        ["в месяц"] = ("айына", "per month"), ["в год"] = ("жылына", "per year"), ["навсегда"] = ("мәңгілікке", "forever"),
        ["Студентам киношкол — скидка 50%."] = ("Киномектеп студенттеріне — 50% жеңілдік.", "Film school students — 50% off."),
        ["Войти и получить месяц"] = ("Кіріп, бір ай алу", "Sign in and get a month"), ["Тарифы на сайте"] = ("Сайттағы тарифтер", "Plans on the website"),
        ["Лимит бесплатной версии"] = ("Тегін нұсқа лимиті", "Free version limit"), ["Лимит экспорта"] = ("Экспорт лимиті", "Export limit"),
        ["ValvoLor Pro · без ограничений"] = ("ValvoLor Pro · шектеусіз", "ValvoLor Pro · unlimited"),
        ["Экспорт без ограничений"] = ("Шектеусіз экспорт", "Unlimited export"), ["Тариф и лимиты"] = ("Тариф және лимиттер", "Plan and limits"),
        ["Писать, сохранять, смотреть предпросмотр, вести таймлайн и статистику можно без ограничений. Ограничены только число сценариев и экспорт."] = ("Жазу, сақтау, алдын ала қарау, таймлайн мен статистиканы жүргізу шектеусіз. Тек сценарийлер саны мен экспорт шектелген.", "Writing, saving, preview, timeline and statistics are unlimited. Only the number of scripts and exports are limited."),
        ["Сценарии"] = ("Сценарийлер", "Scripts"),
        ["Считаются сценарии, созданные в ValvoLor, пока их файл существует. Удалили проект — место освободилось. Открывать любые файлы можно без ограничений."] = ("ValvoLor-да жасалған сценарийлер олардың файлы бар болғанша есептеледі. Жобаны жойдыңыз — орын босады. Кез келген файлдарды шектеусіз ашуға болады.", "Scripts created in ValvoLor count while their file exists. Deleted a project — the slot is freed. You can open any files without limits."),
        ["Экспорт в этом месяце"] = ("Осы айдағы экспорт", "Exports this month"), ["Защита программы"] = ("Бағдарламаны қорғау", "App protection"),
        ["Подпись программы в порядке, файлы не изменены."] = ("Бағдарлама қолтаңбасы дұрыс, файлдар өзгертілмеген.", "The app signature is valid, files are unchanged."),
        ["Файлы программы изменены после установки. Переустановите с valvolor.example, если не меняли их сами."] = ("Бағдарлама файлдары орнатудан кейін өзгертілген. Егер оларды өзіңіз өзгертпесеңіз, valvolor.example сайтынан қайта орнатыңыз.", "The app files were changed after installation. Reinstall from valvolor.example if you did not change them yourself."),
        ["Файлы программы не изменены после установки (мягкая проверка по хешу — без сертификата подписи)."] = ("Бағдарлама файлдары орнатудан кейін өзгертілмеген (хеш бойынша жұмсақ тексеру — қолтаңба сертификатынсыз).", "The app files are unchanged since installation (a soft hash check — without a signing certificate)."),
        ["Счётчики лимитов хранятся в двух защищённых местах и привязаны к этому компьютеру: удаление или правка одного из них не сбрасывает лимит, а перевод даты назад не открывает новый месяц. Это честный учёт, а не защита от взлома — на своём компьютере его можно обойти."] = ("Лимит есептегіштері екі қорғалған орында сақталады және осы компьютерге байланған: олардың бірін жою немесе өзгерту лимитті қалпына келтірмейді, ал күнді кері аудару жаңа айды ашпайды. Бұл бұзудан қорғау емес, адал есеп — өз компьютеріңізде оны айналып өтуге болады.", "Limit counters are stored in two protected places and tied to this computer: deleting or editing one of them does not reset the limit, and setting the date back does not open a new month. This is honest accounting, not protection against hacking — on your own computer it can be bypassed."),
        ["Не удалось сохранить тариф на этом компьютере."] = ("Тарифті осы компьютерде сақтау мүмкін болмады.", "Could not save the plan on this computer."), ["Вы вошли как"] = ("Сіз кірген аккаунт", "Signed in as"),
        ["Сценариев"] = ("Сценарийлер", "Scripts"), ["Экспортов в этом месяце"] = ("Осы айдағы экспорттар", "Exports this month"),
        ["Один сохранённый файл или набор «Все 9 форматов» — один экспорт. Печать тоже считается. Счётчик обнулится"] = ("Бір сақталған файл немесе «Барлық 9 пішім» жиынтығы — бір экспорт. Басып шығару да есептеледі. Есептегіш нөлге түседі", "One saved file or the “All 9 formats” set counts as one export. Printing counts too. The counter resets on"),
        // Облако
        ["Сохранено · копия в облаке"] = ("Сақталды · бұлттағы көшірме", "Saved · copy in the cloud"),
        ["В облаке есть версия новее"] = ("Бұлтта жаңарақ нұсқа бар", "There is a newer version in the cloud"),
        ["Открыть из облака"] = ("Бұлттан ашу", "Open from cloud"), ["Оставить эту"] = ("Мұнысын қалдыру", "Keep this one"),
        ["Открыта версия из облака"] = ("Бұлттағы нұсқа ашылды", "Opened the version from the cloud"), ["из"] = ("/", "of"),
        ["Облако работает с аккаунтом ValvoLor: войдите через Google или Apple. Бесплатно — 50 МБ, в Pro — 500 МБ."] = ("Бұлт ValvoLor аккаунтымен жұмыс істейді: Google немесе Apple арқылы кіріңіз. Тегін — 50 МБ, Pro-да — 500 МБ.", "The cloud works with a ValvoLor account: sign in with Google or Apple. Free — 50 MB, with Pro — 500 MB."),
        ["Открыть облако…"] = ("Бұлтты ашу…", "Open cloud…"), ["Считаем место…"] = ("Орынды есептеп жатырмыз…", "Calculating space…"),
        ["Копия каждого сохранённого проекта и 10 прошлых версий. Откройте их на любом компьютере, где вы вошли в этот аккаунт."] = ("Әрбір сақталған жобаның көшірмесі және оның 10 бұрынғы нұсқасы. Оларды осы аккаунтқа кірген кез келген компьютерде ашыңыз.", "A copy of every saved project and its 10 previous versions. Open them on any computer where you are signed in to this account."),
        ["Сохранять копии проектов в облако автоматически"] = ("Жоба көшірмелерін бұлтқа автоматты түрде сақтау", "Save project copies to the cloud automatically"),
        ["Нужен аккаунт ValvoLor"] = ("ValvoLor аккаунты қажет", "ValvoLor account required"),
        ["Облако проектов доступно после входа в аккаунт ValvoLor. Сохранение на свой компьютер не требует регистрации."] = ("Жобалар бұлты ValvoLor аккаунтына кіргеннен кейін қолжетімді. Өз компьютеріңізге сақтау үшін тіркелу қажет емес.", "The project cloud is available after you sign in to your ValvoLor account. Saving to your own computer doesn't require registration."),
        ["Облако ValvoLor"] = ("ValvoLor бұлты", "ValvoLor Cloud"), ["Автоматическая синхронизация"] = ("Автоматты синхрондау", "Automatic sync"),
        ["Скачиваем проект…"] = ("Жоба жүктеліп жатыр…", "Downloading project…"), ["Удалить из облака"] = ("Бұлттан жою", "Delete from cloud"),
        ["Удалить из облака проект"] = ("Бұлттан мына жобаны", "Delete the project"),
        ["и все его версии? Файлы на компьютерах останутся. Если сохранить проект снова, его копия появится опять."] = ("және оның барлық нұсқаларын жоясыз ба? Компьютерлердегі файлдар сақталып қалады. Жобаны қайта сақтасаңыз, оның көшірмесі қайтадан пайда болады.", "and all its versions from the cloud? Files on computers will remain. If you save the project again, its copy will appear again."),
        ["Хранение и синхронизация · даже Free-аккаунт хранит 50 МБ в облаке"] = ("Сақтау және синхрондау · тіпті Free-аккаунт бұлтта 50 МБ сақтайды", "Storage and sync · even a Free account stores 50 MB in the cloud"),
        ["Обновить список"] = ("Тізімді жаңарту", "Refresh list"),
        ["В облаке пока нет проектов. Сохраняйте проект через меню «Файл» — он появится здесь с полной историей версий."] = ("Бұлтта әзірге жобалар жоқ. Жобаны «Файл» мәзірі арқылы сақтаңыз — ол мұнда нұсқалардың толық тарихымен пайда болады.", "There are no projects in the cloud yet. Save a project via the “File” menu — it will appear here with its full version history."),
        ["защищённый проект"] = ("қорғалған жоба", "protected project"), ["▾ История версий"] = ("▾ Нұсқалар тарихы", "▾ Version history"),
        ["▸ История версий"] = ("▸ Нұсқалар тарихы", "▸ Version history"), ["Загружаем историю…"] = ("Тарих жүктеліп жатыр…", "Loading history…"),
        ["Независимых снимков пока нет — каждое сохранение перезаписывает текущую версию."] = ("Тәуелсіз көшірмелер әзірге жоқ — әр сақтау ағымдағы нұсқаның үстінен жазады.", "No independent snapshots yet — each save overwrites the current version."),
        ["Сохранённые версии проекта. Если что-то пошло не так, откройте любую из них — она скачается байт-в-байт, как была."] = ("Жобаның сақталған нұсқалары. Бір нәрсе дұрыс болмаса, олардың кез келгенін ашыңыз — ол байтпа-байт, бұрынғыдай жүктеледі.", "Saved versions of the project. If something went wrong, open any of them — it will download byte for byte, exactly as it was."),
        ["(текущая)"] = ("(ағымдағы)", "(current)"),
        ["Сервер хранит по каждому проекту несколько последних версий — по ним же сверяется синхронизация: если ваш компьютер был не в сети, проект подтянется сам. Объём занятого места не показываем по принципу."] = ("Сервер әр жоба бойынша соңғы бірнеше нұсқаны сақтайды — синхрондау да соларға қарап тексеріледі: компьютеріңіз желіден тыс болса, жоба өзі жаңарады. Алынған орын көлемін қағидат бойынша көрсетпейміз.", "The server keeps the last few versions of each project — sync is checked against them too: if your computer was offline, the project will catch up on its own. On principle, we don't show how much space is used."),
        ["Нет связи с selvarel.kz — место в облаке покажем позже."] = ("selvarel.kz-пен байланыс жоқ — бұлттағы орынды кейінірек көрсетеміз.", "No connection to selvarel.kz — we'll show cloud space later."),
        ["Занято"] = ("Пайдаланылған", "Used"), ["проектов:"] = ("жобалар:", "projects:"), ["версия от"] = ("нұсқа уақыты", "version of"), ["версии"] = ("нұсқа", "versions"),
        ["сохранён в облаке на другом компьютере"] = ("басқа компьютерде бұлтқа сақталған", "was saved to the cloud on another computer"),
        ["позже, чем копия на этом компьютере. Открыть версию из облака? Файл на этом компьютере сохранится в истории версий."] = ("осы компьютердегі көшірмеден кейінірек. Бұлттағы нұсқаны ашу керек пе? Осы компьютердегі файл нұсқалар тарихында сақталады.", "later than the copy on this computer. Open the cloud version? The file on this computer will be kept in the version history."),
        ["Не удалось открыть версию из облака:"] = ("Бұлттағы нұсқаны ашу мүмкін болмады:", "Could not open the cloud version:"),
        // Совместная работа и метки
        ["Совместный проект: войдите в аккаунт, чтобы получать правки соавторов"] = ("Бірлескен жоба: бірлескен авторлардың түзетулерін алу үшін аккаунтқа кіріңіз", "Shared project: sign in to receive your co-authors' edits"),
        ["Эту сцену уже пишет"] = ("Бұл сахнаны қазір жазып жатқан", "This scene is already being written by"),
        ["ваша последняя правка в ней не сохранилась"] = ("ондағы соңғы түзетуіңіз сақталмады", "your last edit in it was not saved"),
        ["Совместный проект"] = ("Бірлескен жоба", "Shared project"),
        ["Удалить сцену можно, когда она ваша: откройте её и дождитесь, пока её не пишет никто другой."] = ("Сахнаны ол сіздікі болғанда жоюға болады: оны ашып, басқа ешкім жазбай тұрған сәтті күтіңіз.", "You can delete a scene when it is yours: open it and wait until no one else is writing it."),
        ["Пока вы одни — отправьте код соавтору"] = ("Әзірге сіз жалғызсыз — кодты бірлескен авторға жіберіңіз", "You're alone for now — send the code to a co-author"),
        ["Онлайн:"] = ("Желіде:", "Online:"), ["Соавторы не в сети"] = ("Бірлескен авторлар желіде емес", "Co-authors are offline"),
        ["Эту сцену пишете вы"] = ("Бұл сахнаны сіз жазып жатырсыз", "You are writing this scene"),
        ["Сцену пишет"] = ("Сахнаны жазып жатқан", "Scene is being written by"), ["текст обновляется сам"] = ("мәтін өздігінен жаңарады", "the text updates by itself"),
        ["Сцена свободна"] = ("Сахна бос", "Scene is free"), ["Писать эту сцену"] = ("Осы сахнаны жазу", "Write this scene"),
        ["Нет связи — изменения уйдут позже"] = ("Байланыс жоқ — өзгерістер кейінірек жіберіледі", "No connection — changes will be sent later"),
        ["Присоединиться к проекту"] = ("Жобаға қосылу", "Join a project"),
        ["Совместная работа доступна после входа в аккаунт ValvoLor."] = ("Бірлескен жұмыс ValvoLor аккаунтына кіргеннен кейін қолжетімді.", "Collaboration is available after you sign in to your ValvoLor account."),
        ["Вставьте код, который прислал автор проекта. Он начинается с «SFJ1-»."] = ("Жоба авторы жіберген кодты қойыңыз. Ол «SFJ1-» деп басталады.", "Paste the code the project's author sent you. It starts with “SFJ1-”."),
        ["Подключаемся к проекту…"] = ("Жобаға қосылып жатырмыз…", "Connecting to the project…"),
        ["Нет связи с сервером соавторства. Проверьте интернет и попробуйте ещё раз."] = ("Бірлескен жұмыс серверімен байланыс жоқ. Интернетті тексеріп, қайталап көріңіз.", "No connection to the co-writing server. Check your internet connection and try again."),
        ["участник"] = ("қатысушы", "member"), ["Ваша должность в проекте"] = ("Жобадағы лауазымыңыз", "Your role in the project"),
        ["Её видят все соавторы — в списке, в чате и в метках. Выберите из списка или впишите свою."] = ("Оны барлық бірлескен авторлар көреді — тізімде, чатта және белгілерде. Тізімнен таңдаңыз немесе өзіңіздікін жазыңыз.", "All co-authors see it — in the list, in the chat and in marks. Pick one from the list or type your own."),
        ["Должность сохранена."] = ("Лауазым сақталды.", "Role saved."), ["Должность убрана."] = ("Лауазым алынып тасталды.", "Role removed."),
        ["Убрать должность"] = ("Лауазымды алып тастау", "Remove role"),
        ["Здесь нет ваших цветных меток."] = ("Мұнда сіздің түрлі түсті белгілеріңіз жоқ.", "You have no color marks here."),
        ["Метки пока не ушли соавторам — нет связи. Они сохранены у вас."] = ("Белгілер бірлескен авторларға әлі жіберілмеді — байланыс жоқ. Олар сізде сақталған.", "The marks have not reached your co-authors yet — no connection. They are saved on your side."),
        ["Цветная метка"] = ("Түрлі түсті белгі", "Color mark"), ["Заметка к метке"] = ("Белгіге жазба", "Note for the mark"),
        ["Необязательно: объясните соавторам, что тут не так или что понравилось."] = ("Міндетті емес: бірлескен авторларға мұнда не дұрыс емес екенін немесе не ұнағанын түсіндіріңіз.", "Optional: explain to your co-authors what is wrong here or what you liked."),
        ["Выделить"] = ("Белгілеу", "Highlight"),
        ["Метки работают в совместном проекте. Выделите слова в сцене правой кнопкой мыши → «Выделить цветом»."] = ("Белгілер бірлескен жобада жұмыс істейді. Сахнадағы сөздерді ерекшелеп, тінтуірдің оң жақ батырмасы → «Түспен белгілеу».", "Marks work in a shared project. Select words in a scene, right-click → “Highlight”."),
        ["Старый код перестанет работать: по нему больше никто не сможет присоединиться. Соавторы, которые уже в проекте, останутся."] = ("Ескі код жұмыс істемей қалады: ол арқылы енді ешкім қосыла алмайды. Жобада бар бірлескен авторлар қалады.", "The old code will stop working: no one will be able to join with it any more. Co-authors already in the project will stay."),
        ["Выдать новый код"] = ("Жаңа код беру", "Issue a new code"),
        ["Совместная копия на сервере будет удалена, соавторы перестанут получать изменения. У каждого останется его файл."] = ("Сервердегі ортақ көшірме жойылады, бірлескен авторлар өзгерістерді алмайтын болады. Әркімде өз файлы қалады.", "The shared copy on the server will be deleted, and co-authors will stop receiving changes. Everyone keeps their own file."),
        ["Вы перестанете получать изменения соавторов. Ваш файл останется у вас как обычный проект."] = ("Сіз бірлескен авторлардың өзгерістерін алмайтын боласыз. Файлыңыз сізде қарапайым жоба ретінде қалады.", "You will stop receiving co-authors’ changes. Your file stays with you as a regular project."),
        ["Шифруем и отправляем проект…"] = ("Жобаны шифрлап, жіберіп жатырмыз…", "Encrypting and sending the project…"),
        ["Нет связи с sync.example. Проверьте интернет и попробуйте ещё раз."] = ("sync.example-пен байланыс жоқ. Интернетті тексеріп, қайталап көріңіз.", "No connection to sync.example. Check your internet connection and try again."),
        ["Убрать соавтора"] = ("Бірлескен авторды шығару", "Remove co-author"),
        ["больше не увидит новые изменения. Его копия файла останется у него."] = ("бұдан былай жаңа өзгерістерді көрмейді. Файлдың көшірмесі өзінде қалады.", "will no longer see new changes. Their copy of the file stays with them."),
        ["Проект открыт для соавторов"] = ("Жоба бірлескен авторлар үшін ашық", "The project is open to co-authors"),
        ["Пишите сценарий вместе"] = ("Сценарийді бірге жазыңыз", "Write the script together"),
        ["Соавторы работают над одним проектом из разных городов и стран. Каждую сцену пишет один человек — остальные видят её текст через пару секунд. Сценарий шифруется на вашем компьютере: ключ есть только у соавторов, сервер SelvaRel прочитать текст не может."] = ("Бірлескен авторлар бір жобамен әртүрлі қалалар мен елдерден жұмыс істейді. Әр сахнаны бір адам жазады — қалғандары оның мәтінін бірнеше секундтан кейін көреді. Сценарий сіздің компьютеріңізде шифрланады: кілт тек бірлескен авторларда болады, SelvaRel сервері мәтінді оқи алмайды.", "Co-authors work on one project from different cities and countries. Each scene is written by one person — the others see its text within a couple of seconds. The script is encrypted on your computer: only the co-authors have the key, and the SelvaRel server cannot read the text."),
        ["Откройте доступ — появится код приглашения."] = ("Қолжетімділікті ашыңыз — шақыру коды пайда болады.", "Open access — an invitation code will appear."),
        ["Отправьте код соавтору в мессенджер или на почту."] = ("Кодты бірлескен авторға мессенджер немесе пошта арқылы жіберіңіз.", "Send the code to your co-author by messenger or email."),
        ["Соавтор: Файл → «Присоединиться к проекту…» и вставляет код."] = ("Бірлескен автор: Файл → «Жобаға қосылу…» тармағын ашып, кодты қояды.", "Co-author: File → “Join a project…” and pastes the code."),
        ["Для соавторства нужен аккаунт ValvoLor и тариф Pro — у каждого соавтора."] = ("Бірлесіп жазу үшін ValvoLor аккаунты мен Pro тарифі қажет — әр бірлескен авторда.", "Co-writing requires a ValvoLor account and the Pro plan — for each co-author."),
        ["Соавторство входит в ValvoLor Pro — он нужен вам и каждому соавтору."] = ("Бірлесіп жазу ValvoLor Pro құрамына кіреді — ол сізге де, әр бірлескен авторға да қажет.", "Co-writing is part of ValvoLor Pro — you and each co-author need it."),
        ["Открыть доступ соавторам"] = ("Бірлескен авторларға қолжетімділік ашу", "Open access to co-authors"), ["Код приглашения"] = ("Шақыру коды", "Invitation code"),
        ["Отправьте его соавтору. Он открывает ValvoLor → Файл → «Присоединиться к проекту…» и вставляет код. В коде — ключ шифрования: передавайте его только тем, кому доверяете."] = ("Оны бірлескен авторға жіберіңіз. Ол ValvoLor → Файл → «Жобаға қосылу…» тармағын ашып, кодты қояды. Кодта шифрлау кілті бар: оны тек сенетін адамдарыңызға беріңіз.", "Send it to your co-author. They open ValvoLor → File → “Join a project…” and paste the code. The code contains the encryption key: share it only with people you trust."),
        ["Скопировать код"] = ("Кодты көшіру", "Copy code"), ["Код скопирован."] = ("Код көшірілді.", "Code copied."), ["Новый код"] = ("Жаңа код", "New code"),
        ["Соавторы"] = ("Бірлескен авторлар", "Co-authors"), ["Убрать"] = ("Алып тастау", "Remove"), ["автор проекта"] = ("жоба авторы", "project author"),
        ["соавтор"] = ("бірлескен автор", "co-author"), ["в сети"] = ("желіде", "online"), ["не в сети"] = ("желіден тыс", "offline"),
        ["пишет сцену"] = ("жазып жатқан сахна", "writing scene"), ["Друзья и сообщения…"] = ("Достар мен хабарламалар…", "Friends and messages…"),
        ["Закрыть совместную работу"] = ("Бірлескен жұмысты жабу", "Close collaboration"), ["Выйти из проекта"] = ("Жобадан шығу", "Leave project"),
        ["Метки в сцене"] = ("Сахнадағы белгілер", "Marks in scene"),
        ["Пока без меток. Выделите слова в тексте, нажмите правую кнопку мыши → «Выделить цветом»."] = ("Әзірге белгілер жоқ. Мәтіндегі сөздерді ерекшелеп, тінтуірдің оң жақ батырмасын басыңыз → «Түспен белгілеу».", "No marks yet. Select words in the text, right-click → “Highlight”."),
        ["вы"] = ("сіз", "you"),
        ["Слов уже нет в тексте — метка не найдена."] = ("Бұл сөздер мәтінде енді жоқ — белгі табылмады.", "The words are no longer in the text — mark not found."),
        ["Перейти"] = ("Өту", "Go to"), ["Снять"] = ("Алып тастау", "Remove"),
        // Главное окно: сценарий, сцены, доска, персонажи, таймлайн
        ["Акт I"] = ("Акт I", "Act I"), ["Акт II"] = ("Акт II", "Act II"), ["Акт III"] = ("Акт III", "Act III"), ["Эпилог"] = ("Эпилог", "Epilogue"),
        ["Только чтение — правки запрещены"] = ("Тек оқу — түзетуге тыйым салынған", "Read-only — editing is disabled"), ["Разрешить"] = ("Рұқсат ету", "Allow"),
        ["Enter не выполнен"] = ("Enter орындалмады", "Enter failed"),
        ["Вставляйте текст частями до 1 млн символов или используйте импорт TXT."] = ("Мәтінді 1 млн таңбаға дейінгі бөліктермен қойыңыз немесе TXT импортын пайдаланыңыз.", "Paste text in parts of up to 1 million characters or use TXT import."),
        ["Сцена отформатирована"] = ("Сахна пішімделді", "Scene formatted"),
        ["Все говорящие персонажи из текста уже добавлены в раздел «Герои»."] = ("Мәтіндегі сөйлейтін барлық кейіпкерлер «Кейіпкерлер» бөліміне қосылып қойған.", "All speaking characters from the text have already been added to the “Characters” section."),
        ["ВНИМАНИЕ"] = ("ЕСКЕРТУ", "WARNING"), ["ДЕЙСТВИЕ"] = ("ӘРЕКЕТ", "ACTION"), ["ОТЛИЧНО"] = ("ТАМАША", "GREAT"), ["СОВЕТ"] = ("КЕҢЕС", "TIP"),
        ["+ Добавить героев в проект"] = ("+ Кейіпкерлерді жобаға қосу", "+ Add characters to project"),
        ["Нажмите, чтобы перейти к этому абзацу в сцене"] = ("Сахнадағы осы абзацқа өту үшін басыңыз", "Click to go to this paragraph in the scene"),
        ["Заменить материал?"] = ("Материалды ауыстыру керек пе?", "Replace material?"),
        ["Место действия · Enter — действие"] = ("Оқиға орны · Enter — әрекет", "Scene heading · Enter — action"),
        ["Персонаж · Enter — диалог · Ctrl+Space — список"] = ("Кейіпкер · Enter — диалог · Ctrl+Space — тізім", "Character · Enter — dialogue · Ctrl+Space — list"),
        ["Диалог · ( — ремарка · Enter — действие"] = ("Диалог · ( — ремарка · Enter — әрекет", "Dialogue · ( — parenthetical · Enter — action"),
        ["Ремарка · Enter — продолжить диалог"] = ("Ремарка · Enter — диалогты жалғастыру", "Parenthetical · Enter — continue dialogue"),
        ["Переход · Enter — действие"] = ("Өту · Enter — әрекет", "Transition · Enter — action"),
        ["Кадр / план · Enter — действие"] = ("Кадр / жоспар · Enter — әрекет", "Frame / shot · Enter — action"),
        ["Действие · Tab — сменить тип · Ctrl+1..7"] = ("Әрекет · Tab — түрін ауыстыру · Ctrl+1..7", "Action · Tab — change type · Ctrl+1..7"),
        ["Автоисправление включено"] = ("Автотүзету қосулы", "Autocorrect on"), ["Автоисправление выключено"] = ("Автотүзету өшірулі", "Autocorrect off"),
        ["Звук клавиш включён"] = ("Перне дыбысы қосулы", "Key sounds on"), ["Звук клавиш выключен"] = ("Перне дыбысы өшірулі", "Key sounds off"),
        ["Звук: Вкл"] = ("Дыбыс: Қосулы", "Sound: On"), ["Звук: Выкл"] = ("Дыбыс: Өшірулі", "Sound: Off"),
        ["Добавьте действие или диалог, чтобы появился хронометраж. Можно также задать время сцены вручную."] = ("Хронометраж пайда болуы үшін әрекет немесе диалог қосыңыз. Сахна уақытын қолмен де орнатуға болады.", "Add action or dialogue to get a timing. You can also set the scene time manually."),
        ["Секунды, ММ:СС или ЧЧ:ММ:СС"] = ("Секундтар, мин:сек немесе сағ:мин:сек", "Seconds, MM:SS or HH:MM:SS"),
        ["Введите время, например 90, 01:30 или 01:05:30."] = ("Уақытты енгізіңіз, мысалы 90, 01:30 немесе 01:05:30.", "Enter a time, for example 90, 01:30 or 01:05:30."),
        ["Отметьте сцену закладкой: Сценарий → Закладка."] = ("Сахнаны бетбелгімен белгілеңіз: Сценарий → Бетбелгі.", "Bookmark a scene: Script → Bookmark."),
        ["Нет совпадений. Добавьте персонажа или начните вводить другое имя."] = ("Сәйкестік жоқ. Кейіпкер қосыңыз немесе басқа есім енгізе бастаңыз.", "No matches. Add a character or start typing a different name."),
        ["Перейти к сцене"] = ("Сахнаға өту", "Go to scene"), ["Номер или название"] = ("Нөмірі немесе атауы", "Number or title"),
        ["Сцена не найдена. Укажите номер или часть названия."] = ("Сахна табылмады. Нөмірін немесе атауының бір бөлігін көрсетіңіз.", "Scene not found. Enter its number or part of its title."),
        ["Карточка сцены"] = ("Сахна карточкасы", "Scene card"),
        ["Цель сессии не задана. Правый щелчок — выбрать цель."] = ("Сессия мақсаты қойылмаған. Оң жақ шерту — мақсатты таңдау.", "No session goal set. Right-click — choose a goal."),
        ["Начать сессию заново"] = ("Сессияны қайта бастау", "Restart session"),
        ["Передышка: минута дыхания"] = ("Үзіліс: бір минут тыныс алу", "Breather: a minute of breathing"), ["Цвет карточки"] = ("Карточка түсі", "Card color"),
        ["Общий план"] = ("Жалпы жоспар", "Wide shot"), ["План"] = ("Жоспар", "Shot"), ["Средний план"] = ("Орта жоспар", "Medium shot"),
        ["Крупный план"] = ("Ірі жоспар", "Close-up"), ["Кадр"] = ("Кадр", "Frame"), ["Первая версия"] = ("Алғашқы нұсқа", "First version"),
        ["Каждая сцена — ряд кадров. Пока ValvoLor предлагает кадры по тексту: общий план из заголовка, действие, крупные планы на репликах. Скоро в каждый кадр можно будет нарисовать набросок или вставить картинку."] = ("Әр сахна — кадрлар қатары. Әзірге ValvoLor кадрларды мәтін бойынша ұсынады: тақырыптан жалпы жоспар, әрекет, репликаларда ірі жоспарлар. Жақында әр кадрға нобай салуға немесе сурет қоюға болады.", "Each scene — a row of frames. For now ValvoLor suggests frames from the text: a wide shot from the heading, the action, close-ups on the lines. Soon you'll be able to draw a sketch or insert a picture in each frame."),
        ["Открыть сцену"] = ("Сахнаны ашу", "Open scene"),
        ["Скоро: набросок или картинка для кадра"] = ("Жақында: кадрға арналған нобай немесе сурет", "Coming soon: a sketch or picture for the frame"),
        ["Показать ещё сцены"] = ("Тағы сахналарды көрсету", "Show more scenes"),
        ["↑ ↓ выбрать · Tab / Enter вставить · Esc закрыть"] = ("↑ ↓ таңдау · Tab / Enter қою · Esc жабу", "↑ ↓ select · Tab / Enter insert · Esc close"),
        ["Время суток"] = ("Тәулік уақыты", "Time of day"),
        ["Оценка по действию и диалогам. Обновляется при наборе."] = ("Әрекет пен диалогтар бойынша бағалау. Теру кезінде жаңарады.", "Estimated from action and dialogue. Updates as you type."),
        ["Время сцены"] = ("Сахна уақыты", "Scene time"), ["Длительность, секунд · 1–14400"] = ("Ұзақтығы, секунд · 1–14400", "Duration, seconds · 1–14400"),
        ["Введите от 1 до 14400 секунд."] = ("1-ден 14400 секундқа дейін енгізіңіз.", "Enter 1 to 14400 seconds."),
        ["Открыть сцену. Двойной щелчок — изменить карточку."] = ("Сахнаны ашу. Екі рет басу — карточканы өзгерту.", "Open the scene. Double-click — edit the card."),
        ["Добавьте описание сцены…"] = ("Сахна сипаттамасын қосыңыз…", "Add a scene description…"), ["Изменить"] = ("Өзгерту", "Edit"),
        ["Переместить выше"] = ("Жоғары жылжыту", "Move up"), ["Переместить ниже"] = ("Төмен жылжыту", "Move down"),
        ["+ Реплика в сцену"] = ("+ Сахнаға реплика", "+ Line to scene"), ["Удалить персонажа"] = ("Кейіпкерді жою", "Delete character"),
        ["Задать время вручную…"] = ("Уақытты қолмен орнату…", "Set time manually…"), ["Время по тексту"] = ("Мәтін бойынша уақыт", "Time from text"),
        ["Потяните, чтобы задать время сцены"] = ("Сахна уақытын орнату үшін тартыңыз", "Drag to set the scene time"), ["Всего"] = ("Барлығы", "Total"),
        ["Оценка по объёму текста. Точная вёрстка — в предпросмотре."] = ("Мәтін көлемі бойынша бағалау. Нақты беттеу — алдын ала қарауда.", "Estimate based on text length. Exact layout — in preview."),
        ["Достигнут предел: 2000 сцен."] = ("Шекке жетті: 2000 сахна.", "Limit reached: 2000 scenes."),
        ["Укажите название сцены."] = ("Сахна атауын көрсетіңіз.", "Enter the scene title."),
        ["Длительность: целое число от 1 до 240 минут."] = ("Ұзақтығы: 1-ден 240 минутқа дейінгі бүтін сан.", "Duration: a whole number from 1 to 240 minutes."),
        ["Выберите акт."] = ("Актіні таңдаңыз.", "Choose an act."), ["Параметры сцены"] = ("Сахна параметрлері", "Scene parameters"),
        ["Краткое описание"] = ("Қысқаша сипаттама", "Short description"),
        ["Длительность, секунд · 0 = по тексту"] = ("Ұзақтығы, секунд · 0 = мәтін бойынша", "Duration, seconds · 0 = from text"),
        ["Акт: 1, 2, 3 или 4 — эпилог"] = ("Акт: 1, 2, 3 немесе 4 — эпилог", "Act: 1, 2, 3 or 4 — epilogue"),
        ["Введите название и время от 0 до 14400 секунд."] = ("Атауын және 0-ден 14400 секундқа дейінгі уақытты енгізіңіз.", "Enter a title and a time from 0 to 14400 seconds."),
        ["Акт: 1, 2 или 3. Цифра 4 — эпилог."] = ("Акт: 1, 2 немесе 3. 4 саны — эпилог.", "Act: 1, 2 or 3. The number 4 — epilogue."),
        ["В проекте должна остаться хотя бы одна сцена."] = ("Жобада кемінде бір сахна қалуы керек.", "The project must keep at least one scene."),
        ["Удаление сцены"] = ("Сахнаны жою", "Delete scene"), ["Имя"] = ("Аты", "Name"), ["Роль"] = ("Рөлі", "Role"), ["Описание"] = ("Сипаттама", "Description"),
        ["Укажите имя персонажа."] = ("Кейіпкердің атын көрсетіңіз.", "Enter the character's name."),
        ["Персонаж с таким именем уже существует."] = ("Мұндай аты бар кейіпкер бұрыннан бар.", "A character with this name already exists."),
        ["Название проекта"] = ("Жоба атауы", "Project title"),
        ["Добавьте краткое описание сцены."] = ("Сахнаның қысқаша сипаттамасын қосыңыз.", "Add a short scene description."),
        ["Изменить описание карточки"] = ("Карточка сипаттамасын өзгерту", "Edit card description"),
        ["Нажмите, чтобы открыть. Перетащите на другую карточку, чтобы изменить порядок."] = ("Ашу үшін басыңыз. Ретін өзгерту үшін басқа карточкаға сүйреңіз.", "Click to open. Drag onto another card to change the order."),
        ["Нет совпадений в этом акте"] = ("Бұл актіде сәйкестік жоқ", "No matches in this act"), ["+ Сцена в этом акте"] = ("+ Осы актіге сахна", "+ Scene in this act"),
        ["Это последняя сцена."] = ("Бұл — соңғы сахна.", "This is the last scene."),
        ["Общая длительность не должна превышать 240 минут."] = ("Жалпы ұзақтығы 240 минуттан аспауы керек.", "The total duration must not exceed 240 minutes."),
        ["+ Новый персонаж…"] = ("+ Жаңа кейіпкер…", "+ New character…"),
        ["Показаны первые 1000 совпадений"] = ("Алғашқы 1000 сәйкестік көрсетілген", "Showing the first 1000 matches"),
        ["Уточните поисковую фразу"] = ("Іздеу сөзін нақтылаңыз", "Refine the search phrase"),
        ["Поиск занял слишком много времени. Уточните фразу."] = ("Іздеу тым ұзаққа созылды. Сөзді нақтылаңыз.", "The search took too long. Refine the phrase."),
        // Статистика и отчёты
        ["Отчёт за рабочий день"] = ("Жұмыс күнінің есебі", "Workday report"), ["мин"] = ("мин", "min"),
        ["Считаем статистику…"] = ("Статистиканы есептеп жатырмыз…", "Calculating statistics…"),
        ["Хронометраж по сценам"] = ("Сахналар бойынша хронометраж", "Timing by scene"), ["Акты по времени"] = ("Актілер уақыт бойынша", "Acts by time"),
        ["Сцены по актам"] = ("Сахналар актілер бойынша", "Scenes by act"),
        ["Баланс четырёх частей истории."] = ("Оқиғаның төрт бөлігінің тепе-теңдігі.", "The balance of the story's four parts."),
        ["Время появится после добавления текста."] = ("Уақыт мәтін қосылғаннан кейін пайда болады.", "Time will appear once text is added."),
        ["всего"] = ("барлығы", "total"), ["Прогресс написания"] = ("Жазу барысы", "Writing progress"),
        ["График появится после первого сохранения проекта (Ctrl+S). Считаются только сохранённые слова."] = ("График жоба алғаш сақталғаннан кейін пайда болады (Ctrl+S). Тек сақталған сөздер есептеледі.", "The chart will appear after the project is first saved (Ctrl+S). Only saved words are counted."),
        ["Состав текста"] = ("Мәтін құрамы", "Text composition"),
        ["Сколько непустых блоков каждого типа в сценарии."] = ("Сценарийдегі әр түрдің бос емес блоктарының саны.", "How many non-empty blocks of each type the script has."),
        ["Текст пока пуст."] = ("Мәтін әзірге бос.", "The text is empty so far."),
        ["Во всех сценах заполнены заголовки, локации, время суток и основной текст."] = ("Барлық сахналарда тақырыптар, локациялар, тәулік уақыты және негізгі мәтін толтырылған.", "All scenes have headings, locations, time of day and body text filled in."),
        ["сцен"] = ("сахна", "scenes"), ["Герои с репликами"] = ("Репликасы бар кейіпкерлер", "Characters with lines"),
        ["Доля диалогов"] = ("Диалогтар үлесі", "Dialogue share"), ["Готовность"] = ("Дайындық", "Completion"), ["Средняя сцена"] = ("Орташа сахна", "Average scene"),
        ["Локации"] = ("Локациялар", "Locations"), ["Графики и динамика"] = ("Графиктер және динамика", "Charts and trends"), ["Акты"] = ("Актілер", "Acts"),
        ["Сцены, слова и экранное время по частям истории."] = ("Оқиға бөліктері бойынша сахналар, сөздер және экран уақыты.", "Scenes, words and screen time by part of the story."),
        ["Черновики, правка и завершённые сцены."] = ("Нобайлар, түзету және аяқталған сахналар.", "Drafts, revisions and finished scenes."),
        ["НЕ УКАЗАНО"] = ("КӨРСЕТІЛМЕГЕН", "NOT SPECIFIED"), ["Голоса персонажей"] = ("Кейіпкерлер дауыстары", "Character voices"),
        ["Доля слов в диалогах и количество реплик."] = ("Диалогтардағы сөздер үлесі және репликалар саны.", "Share of words in dialogue and number of lines."),
        ["В сценарии пока нет диалогов с указанным персонажем."] = ("Сценарийде әзірге кейіпкері көрсетілген диалогтар жоқ.", "The script has no dialogue with a named character yet."),
        ["Где проходит история и сколько времени там."] = ("Оқиға қайда өтеді және онда қанша уақыт.", "Where the story takes place and how much time is spent there."),
        ["Локации появятся после заполнения заголовков сцен."] = ("Локациялар сахна тақырыптары толтырылғаннан кейін пайда болады.", "Locations will appear once scene headings are filled in."),
        ["Проверка"] = ("Тексеру", "Check"), ["Проверка сцен"] = ("Сахналарды тексеру", "Scene check"),
        ["Заголовки, локации, время суток и основной текст. Это проверка заполнения, а не оценка истории."] = ("Тақырыптар, локациялар, тәулік уақыты және негізгі мәтін. Бұл толтырылуын тексеру, оқиғаны бағалау емес.", "Headings, locations, time of day and main text. This checks completeness, it does not rate the story."),
        ["Все сцены"] = ("Барлық сахналар", "All scenes"),
        ["Нажмите на строку, чтобы открыть сцену."] = ("Сахнаны ашу үшін жолды басыңыз.", "Click a row to open the scene."), ["ПРОЕКТ"] = ("ЖОБА", "PROJECT"),
        ["экранное время"] = ("экран уақыты", "screen time"), ["страниц PDF"] = ("PDF беті", "PDF pages"), ["цели"] = ("мақсаттан", "of goal"),
        ["ЕЖЕДНЕВНЫЙ ОТЧЁТ"] = ("КҮНДІК ЕСЕП", "DAILY REPORT"),
        ["Рабочий день сценариста · ValvoLor"] = ("Сценаристің жұмыс күні · ValvoLor", "A screenwriter's workday · ValvoLor"),
        ["В этот день ValvoLor не записал работы. Отчёт заполняется сам, пока вы пишете: каждую минуту отмечается время за текстом и сколько слов прибавилось или ушло."] = ("Бұл күні ValvoLor ешқандай жұмыс жазбаған. Есеп сіз жазып отырғанда өзі толтырылады: әр минут сайын мәтінмен өткен уақыт және қанша сөз қосылғаны не азайғаны белгіленеді.", "ValvoLor recorded no work on this day. The report fills itself in while you write: every minute it notes the time spent on the text and how many words were added or removed."),
        ["День по четверть часа: добавленные слова"] = ("Күн ширек сағат бойынша: қосылған сөздер", "The day by quarter hour: words added"),
        ["Неделя"] = ("Апта", "Week"), ["Проекты"] = ("Жобалар", "Projects"), ["Активно"] = ("Белсенді", "Active"), ["Слов +"] = ("Сөз +", "Words +"),
        ["Слов −"] = ("Сөз −", "Words −"), ["Заметки дня"] = ("Күн жазбалары", "Notes of the day"),
        ["Самый продуктивный час"] = ("Ең өнімді сағат", "Most productive hour"), ["Самый долгий перерыв"] = ("Ең ұзақ үзіліс", "Longest break"),
        ["начался в"] = ("басталған уақыты", "started at"), ["Сессий фокуса"] = ("Фокус сессиялары", "Focus sessions"), ["передышек"] = ("тынығулар", "breathers"),
        ["экспортов"] = ("экспорттар", "exports"), ["сохранений"] = ("сақтаулар", "saves"),
        ["Больше четырёх часов без перерыва — в следующий раз попробуйте передышку (Ctrl+Shift+M)."] = ("Үзіліссіз төрт сағаттан астам — келесі жолы тынығып көріңіз (Ctrl+Shift+M).", "More than four hours without a break — next time, try a breather (Ctrl+Shift+M)."),
        ["Учитываются только время и число слов — текст сценария в отчёт не попадает."] = ("Тек уақыт пен сөз саны ескеріледі — сценарий мәтіні есепке енбейді.", "Only time and word count are recorded — the script text never goes into the report."),
        ["Начало"] = ("Басы", "Start"), ["Конец"] = ("Соңы", "End"), ["За столом"] = ("Үстел басында", "At the desk"),
        ["Слов добавлено"] = ("Қосылған сөздер", "Words added"), ["Слов убрано"] = ("Алынған сөздер", "Words removed"),
        ["Итог за день"] = ("Күн қорытындысы", "Net for the day"), ["Перерывы"] = ("Үзілістер", "Breaks"), ["Сегодня"] = ("Бүгін", "Today"),
        ["Сохранить HTML"] = ("HTML сақтау", "Save HTML"), ["Ежедневный отчёт"] = ("Күндік есеп", "Daily report"), ["День"] = ("Күн", "Day"),
        ["активно"] = ("белсенді", "active"), ["За работой"] = ("Жұмыста", "Working"), ["работа"] = ("жұмыс", "work"),
        // Файлы: открытие, сохранение, версии, экспорт, импорт, печать
        ["Ошибка открытия"] = ("Ашу қатесі", "Opening error"), ["Читать и печатать"] = ("Оқу және басып шығару", "Read and print"),
        ["Страницы как при печати"] = ("Басып шығарғандағыдай беттер", "Pages as printed"), ["Веб-страница"] = ("Веб-бет", "Web page"),
        ["Откроется в любом браузере"] = ("Кез келген браузерде ашылады", "Opens in any browser"), ["Без оформления"] = ("Безендірусіз", "No formatting"),
        ["Редактировать"] = ("Өңдеу", "Edit"), ["Word и Google Документы"] = ("Word және Google Құжаттар", "Word and Google Docs"),
        ["Любой редактор"] = ("Кез келген редактор", "Any editor"), ["Другие программы"] = ("Басқа бағдарламалар", "Other apps"),
        ["Сценарный формат"] = ("Сценарий пішімі", "Screenplay format"), ["Разметка сценария"] = ("Сценарий белгілеуі", "Screenplay markup"),
        ["Заметки и вики"] = ("Жазбалар мен вики", "Notes and wikis"), ["Титульный лист"] = ("Титул парағы", "Title page"),
        ["Печатать титульный лист"] = ("Титул парағын басып шығару", "Print the title page"), ["Подзаголовок"] = ("Тақырыпша", "Subtitle"),
        ["Автор"] = ("Автор", "Author"), ["По мотивам"] = ("Желісі бойынша", "Based on"), ["Редакция"] = ("Редакция", "Draft"), ["Контакты"] = ("Байланыс", "Contact"),
        ["Права"] = ("Құқықтар", "Copyright"), ["Каждая сцена с новой страницы"] = ("Әр сахна жаңа беттен", "Each scene on a new page"),
        ["Введите название проекта."] = ("Жобаның атауын енгізіңіз.", "Enter the project title."), ["Формат страницы"] = ("Бет пішімі", "Page size"),
        ["стр."] = ("бет", "pp."), ["Таблица CSV (*.csv)|*.csv"] = ("CSV кестесі (*.csv)|*.csv", "CSV table (*.csv)|*.csv"),
        ["Куда сохранить набор из 9 форматов?"] = ("9 пішімнен тұратын жиынтықты қайда сақтау керек?", "Where should the set of 9 formats be saved?"),
        ["Печать"] = ("Басып шығару", "Print"), ["Сохранено перед сном"] = ("Ұйқы режимі алдында сақталды", "Saved before sleep"),
        ["Сохранено перед выключением"] = ("Өшіру алдында сақталды", "Saved before shutdown"),
        ["Текст и Markdown (*.txt;*.md)|*.txt;*.md"] = ("Мәтін және Markdown (*.txt;*.md)|*.txt;*.md", "Text and Markdown (*.txt;*.md)|*.txt;*.md"),
        ["Экспорт материалов истории"] = ("Оқиға материалдарын экспорттау", "Export story materials"),
        ["Текущий материал · TXT|*.txt|Текущий материал · Markdown|*.md|Все материалы · TXT|*.txt|Все материалы · Markdown|*.md"] = ("Ағымдағы материал · TXT|*.txt|Ағымдағы материал · Markdown|*.md|Барлық материалдар · TXT|*.txt|Барлық материалдар · Markdown|*.md", "Current material · TXT|*.txt|Current material · Markdown|*.md|All materials · TXT|*.txt|All materials · Markdown|*.md"),
        ["Восстановление"] = ("Қалпына келтіру", "Recovery"),
        ["Найден предыдущий сеанс ValvoLor. Восстановить его?"] = ("ValvoLor-дың алдыңғы сеансы табылды. Оны қалпына келтіру керек пе?", "A previous ValvoLor session was found. Restore it?"),
        ["Восстановить"] = ("Қалпына келтіру", "Restore"), ["Восстановлен сеанс"] = ("Сеанс қалпына келтірілді", "Session restored"),
        ["Защищённый проект (*.valvolorx)|*.valvolorx"] = ("Қорғалған жоба (*.valvolorx)|*.valvolorx", "Protected project (*.valvolorx)|*.valvolorx"),
        ["Проект ValvoLor (*.valvolor)|*.valvolor"] = ("ValvoLor жобасы (*.valvolor)|*.valvolor", "ValvoLor project (*.valvolor)|*.valvolor"),
        ["Пароль защищённого проекта не задан. Задайте его в окне «Защита»."] = ("Қорғалған жобаның құпиясөзі орнатылмаған. Оны «Қорғау» терезесінде орнатыңыз.", "The protected project's password is not set. Set it in the “Protection” window."),
        ["Сохранено · Защищён"] = ("Сақталды · Қорғалған", "Saved · Protected"), ["Не удалось сохранить"] = ("Сақтау мүмкін болмады", "Could not save"),
        ["Проекты ValvoLor (*.valvolor;*.valvolorx)|*.valvolor;*.valvolorx|Обычный проект (*.valvolor)|*.valvolor|Защищённый проект (*.valvolorx)|*.valvolorx"] = ("ValvoLor жобалары (*.valvolor;*.valvolorx)|*.valvolor;*.valvolorx|Қарапайым жоба (*.valvolor)|*.valvolor|Қорғалған жоба (*.valvolorx)|*.valvolorx", "ValvoLor projects (*.valvolor;*.valvolorx)|*.valvolor;*.valvolorx|Regular project (*.valvolor)|*.valvolor|Protected project (*.valvolorx)|*.valvolorx"),
        ["Открыть проект"] = ("Жобаны ашу", "Open project"), ["Экспорт и импорт"] = ("Экспорт және импорт", "Export and import"),
        ["С титульным листом"] = ("Титул парағымен", "With title page"), ["Без титульного листа"] = ("Титул парағынсыз", "Without title page"),
        ["Все 9 форматов"] = ("Барлық 9 пішім", "All 9 formats"), ["В новую папку"] = ("Жаңа қалтаға", "Into a new folder"),
        ["Название, автор, контакты"] = ("Атауы, авторы, байланыс", "Title, author, contacts"), ["Статистика CSV"] = ("CSV статистикасы", "CSV statistics"),
        ["Сцены, слова, хронометраж"] = ("Сахналар, сөздер, хронометраж", "Scenes, words, timing"),
        ["Перетащите файл сюда"] = ("Файлды осында сүйреп әкеліңіз", "Drag a file here"),
        ["DOCX, ODT, FDX, Fountain, TXT или Markdown"] = ("DOCX, ODT, FDX, Fountain, TXT немесе Markdown", "DOCX, ODT, FDX, Fountain, TXT or Markdown"),
        ["Выбрать файл…"] = ("Файлды таңдау…", "Choose file…"), ["Открыть как новый проект"] = ("Жаңа жоба ретінде ашу", "Open as new project"),
        ["Добавить сцены в текущий"] = ("Сахналарды ағымдағыға қосу", "Add scenes to current"),
        ["Открыть проект ValvoLor…"] = ("ValvoLor жобасын ашу…", "Open ValvoLor project…"), ["Импорт сценария"] = ("Сценарийді импорттау", "Import script"),
        ["Сценарии и документы|*.docx;*.odt;*.fdx;*.fountain;*.txt;*.md|Word|*.docx|OpenDocument|*.odt|Final Draft|*.fdx|Fountain|*.fountain|Текст и Markdown|*.txt;*.md"] = ("Сценарийлер мен құжаттар|*.docx;*.odt;*.fdx;*.fountain;*.txt;*.md|Word|*.docx|OpenDocument|*.odt|Final Draft|*.fdx|Fountain|*.fountain|Мәтін және Markdown|*.txt;*.md", "Scripts and documents|*.docx;*.odt;*.fdx;*.fountain;*.txt;*.md|Word|*.docx|OpenDocument|*.odt|Final Draft|*.fdx|Fountain|*.fountain|Text and Markdown|*.txt;*.md"),
        ["Сначала сохраните сценарий через Ctrl+S."] = ("Алдымен сценарийді Ctrl+S арқылы сақтаңыз.", "Save the script with Ctrl+S first."),
        ["Для зашифрованных проектов незашифрованные контрольные версии не создаются. Используйте защищённое сохранение."] = ("Шифрланған жобалар үшін шифрланбаған бақылау нұсқалары жасалмайды. Қорғалған сақтауды пайдаланыңыз.", "Unencrypted checkpoint versions are not created for encrypted projects. Use protected saving."),
        ["Сначала сохраните проект через Ctrl+S."] = ("Алдымен жобаны Ctrl+S арқылы сақтаңыз.", "Save the project with Ctrl+S first."),
        ["История появится после повторного сохранения или создания контрольной версии."] = ("Тарих қайта сақтағаннан немесе бақылау нұсқасын жасағаннан кейін пайда болады.", "History will appear after you save again or create a checkpoint version."),
        ["История версий · ValvoLor"] = ("Нұсқалар тарихы · ValvoLor", "Version history · ValvoLor"),
        ["Выберите сохранённую версию сценария. Исходный файл не изменится, пока вы не сохраните восстановленную версию."] = ("Сценарийдің сақталған нұсқасын таңдаңыз. Қалпына келтірілген нұсқаны сақтамайынша, бастапқы файл өзгермейді.", "Choose a saved version of the script. The original file won't change until you save the restored version."),
        ["Восстановить версию"] = ("Нұсқаны қалпына келтіру", "Restore version"),
        ["Восстановлена версия · Ctrl+S"] = ("Нұсқа қалпына келтірілді · Ctrl+S", "Version restored · Ctrl+S"),
        ["Несохранённые изменения"] = ("Сақталмаған өзгерістер", "Unsaved changes"), ["Не сохранять"] = ("Сақтамау", "Don't save"),
        ["Не удалось создать копию"] = ("Көшірме жасау мүмкін болмады", "Could not create a copy"), ["Есть изменения"] = ("Өзгерістер бар", "Unsaved changes"),
        ["Обновлять сам"] = ("Өздігінен жаңарту", "Auto-refresh"), ["1 стр."] = ("1 бет", "1 page"), ["2 стр."] = ("2 бет", "2 pages"),
        ["Обновить"] = ("Жаңарту", "Refresh"),
        ["Не удалось открыть проект:"] = ("Жобаны ашу мүмкін болмады:", "Could not open the project:"), ["Восстановлена версия"] = ("Нұсқа қалпына келтірілді", "Version restored"),
        ["Защищённый проект"] = ("Қорғалған жоба", "Protected project"),
        // Инструменты: медитация, блокировка, палитра, советник, ИИ, обновления, о программе
        ["Брауни"] = ("Брауни", "Brownie"), ["Печём брауни…"] = ("Брауни пісіріп жатырмыз…", "Baking brownies…"),
        ["180 °C, без сахарной пудры. Сценарий подождёт."] = ("180 °C, қант ұнтағынсыз. Сценарий күте тұрады.", "180 °C, no powdered sugar. The script can wait."),
        ["Брауни готов!"] = ("Брауни дайын!", "Brownie is ready!"),
        ["Сверху хрустящая корочка, внутри мягко — как у хорошей сцены. Можно писать дальше: третий акт сам себя не допишет."] = ("Үсті қытырлақ, іші жұмсақ — жақсы сахна сияқты. Жазуды жалғастыра беруге болады: үшінші акт өзін-өзі жазып бітірмейді.", "Crispy crust on top, soft inside — like a good scene. You can keep writing: the third act won't finish itself."),
        ["Ctrl+K открывает палитру команд: начните печатать название действия."] = ("Ctrl+K пәрмендер палитрасын ашады: әрекеттің атауын тере бастаңыз.", "Ctrl+K opens the command palette: start typing the name of an action."),
        ["Tab и Shift+Tab меняют тип блока, Enter сам выбирает следующий: заголовок, действие, персонаж, диалог."] = ("Tab және Shift+Tab блок түрін ауыстырады, Enter келесісін өзі таңдайды: тақырып, әрекет, кейіпкер, диалог.", "Tab and Shift+Tab change the block type, Enter picks the next one by itself: heading, action, character, dialogue."),
        ["Ctrl+Shift+T включает режим фокуса: строка набора в центре, остальное приглушено."] = ("Ctrl+Shift+T фокус режимін қосады: терілетін жол ортада, қалғаны күңгірттеледі.", "Ctrl+Shift+T turns on focus mode: the typing line stays in the center, everything else is dimmed."),
        ["Сцену можно растянуть или сжать прямо на таймлайне, «По тексту» возвращает расчёт."] = ("Сахнаны тікелей таймлайнда созуға немесе қысуға болады, «Мәтін бойынша» есептеуді қайтарады.", "You can stretch or shrink a scene right on the timeline, “By text” brings back the calculated timing."),
        ["Защита паролем шифрует файл, а «только чтение» бережёт текст от случайных правок."] = ("Құпиясөзбен қорғау файлды шифрлайды, ал «тек оқу» мәтінді кездейсоқ түзетулерден сақтайды.", "Password protection encrypts the file, and “read-only” guards the text against accidental edits."),
        ["Заголовок сцены отвечает на три вопроса: где, когда, внутри или снаружи."] = ("Сахна тақырыбы үш сұраққа жауап береді: қайда, қашан, ішінде ме, сыртында ма.", "A scene heading answers three questions: where, when, inside or outside."),
        ["Страница сценария — примерно минута экранного времени."] = ("Сценарийдің бір беті — шамамен бір минут экран уақыты.", "A script page — roughly one minute of screen time."),
        ["Ремарка описывает то, что видно и слышно, а не мысли героя."] = ("Ремарка көрінетін және естілетін нәрсені сипаттайды, кейіпкердің ойын емес.", "Stage directions describe what can be seen and heard, not the character's thoughts."),
        ["Входите в сцену как можно позже и выходите как можно раньше."] = ("Сахнаға мүмкіндігінше кеш кіріп, мүмкіндігінше ерте шығыңыз.", "Enter a scene as late as possible and leave it as early as possible."),
        ["Раз в час встаньте и посмотрите вдаль: глазам нужна передышка."] = ("Сағатына бір рет тұрып, алысқа қараңыз: көзге тыныс керек.", "Once an hour, stand up and look into the distance: your eyes need a break."),
        ["Минута спокойного дыхания (Ctrl+Shift+M) помогает вернуться к тексту."] = ("Бір минут байсалды тыныс алу (Ctrl+Shift+M) мәтінге қайта оралуға көмектеседі.", "A minute of calm breathing (Ctrl+Shift+M) helps you get back to the text."),
        ["Спокойное 4–6"] = ("Байсалды 4–6", "Calm 4–6"),
        ["Выдох длиннее вдоха — это успокаивает."] = ("Дем шығару дем алудан ұзағырақ — бұл тыныштандырады.", "The exhale is longer than the inhale — this calms you down."),
        ["Вдох"] = ("Дем алу", "Inhale"), ["Выдох"] = ("Дем шығару", "Exhale"), ["Квадрат 4–4–4–4"] = ("Шаршы 4–4–4–4", "Box 4–4–4–4"),
        ["Ровный счёт собирает внимание."] = ("Бірқалыпты санау зейінді жинақтайды.", "A steady count gathers your attention."), ["Пауза"] = ("Кідіріс", "Hold"),
        ["Расслабление 4–7–8"] = ("Босаңсу 4–7–8", "Relaxation 4–7–8"),
        ["Долгая пауза и медленный выдох."] = ("Ұзақ кідіріс және баяу дем шығару.", "A long hold and a slow exhale."),
        ["Новые настройки"] = ("Жаңа баптаулар", "New settings"),
        ["Без задержек и с плавными переходами между разделами."] = ("Кідіріссіз және бөлімдер арасында бірқалыпты ауысулармен.", "No delays, and smooth transitions between sections."),
        ["Окно «Проекты»"] = ("«Жобалар» терезесі", "The “Projects” window"),
        ["При запуске: недавние сценарии, новый сценарий, демо и открытие из облака."] = ("Іске қосқанда: соңғы сценарийлер, жаңа сценарий, демо және бұлттан ашу.", "On launch: recent scripts, a new script, the demo and opening from the cloud."),
        ["Меньше памяти"] = ("Азырақ жад", "Less memory"),
        ["ValvoLor бережнее расходует память; исправлен совет дня."] = ("ValvoLor жадты үнемдірек жұмсайды; күн кеңесі түзетілді.", "ValvoLor uses memory more sparingly; the tip of the day is fixed."),
        ["Музыка убрана"] = ("Музыка алынып тасталды", "Music removed"), ["Зато внутри — секрет."] = ("Есесіне ішінде — құпия.", "But inside — a secret."),
        ["Готово. Можно возвращаться к тексту."] = ("Дайын. Мәтінге қайта оралуға болады.", "Done. You can go back to the text."),
        ["Передышка"] = ("Тыныс алу", "Breather"), ["Сохранить как"] = ("Басқаша сақтау", "Save as"), ["Экспорт в PDF"] = ("PDF-ке экспорт", "Export to PDF"),
        ["История версий"] = ("Нұсқалар тарихы", "Version history"), ["Сцены"] = ("Сахналар", "Scenes"), ["Защита"] = ("Қорғау", "Protection"),
        ["Отчёты"] = ("Есептер", "Reports"), ["Горячие клавиши"] = ("Жылдам пернелер", "Keyboard shortcuts"), ["Испечь брауни"] = ("Брауни пісіру", "Bake brownies"),
        ["Секрет"] = ("Құпия", "Secret"), ["Ничего не нашлось"] = ("Ештеңе табылмады", "Nothing found"),
        ["Войдите, чтобы ИИ прочитал сценарий."] = ("ЖИ сценарийді оқуы үшін кіріңіз.", "Sign in so the AI can read the script."),
        ["Проверяем, сколько разборов осталось…"] = ("Қанша талдау қалғанын тексеріп жатырмыз…", "Checking how many analyses are left…"),
        ["Осталось разборов в этом месяце:"] = ("Осы айда қалған талдаулар:", "Analyses left this month:"),
        ["Разобрать сценарий"] = ("Сценарийді талдау", "Analyze script"), ["Разобрать эту сцену"] = ("Осы сахнаны талдау", "Analyze this scene"),
        ["Логлайн и синопсис"] = ("Логлайн және синопсис", "Logline and synopsis"), ["Питч"] = ("Питч", "Pitch"), ["Весь сценарий"] = ("Бүкіл сценарий", "Whole script"),
        ["Прошло"] = ("Өтті", "Elapsed"),
        ["можно продолжать писать — результат появится здесь."] = ("жазуды жалғастыра беруге болады — нәтиже осында шығады.", "you can keep writing — the result will appear here."),
        ["Скрыть"] = ("Жасыру", "Hide"), ["Удалить результат"] = ("Нәтижені жою", "Delete result"),
        ["Удалить этот результат ИИ-анализа из проекта?"] = ("Бұл ЖИ-талдау нәтижесін жобадан жою керек пе?", "Delete this AI analysis result from the project?"),
        ["Логлайн"] = ("Логлайн", "Logline"), ["Слоган"] = ("Слоган", "Tagline"), ["Жанр"] = ("Жанр", "Genre"), ["Синопсис"] = ("Синопсис", "Synopsis"),
        ["Скопировать всё"] = ("Барлығын көшіру", "Copy all"), ["Эта сцена удалена"] = ("Бұл сахна жойылған", "This scene was deleted"),
        ["Что уже работает"] = ("Қазірдің өзінде не жұмыс істейді", "What already works"), ["Другое"] = ("Басқа", "Other"),
        ["ИИ упёрся в предел длины ответа — замечаний могло быть больше."] = ("ЖИ жауап ұзындығының шегіне жетті — ескертулер көбірек болуы мүмкін еді.", "The AI hit the response length limit — there may have been more notes."),
        ["Важно"] = ("Маңызды", "Important"), ["Мелочь"] = ("Ұсақ-түйек", "Minor"), ["Стоит посмотреть"] = ("Қарап шыққан жөн", "Worth a look"),
        ["удалена"] = ("жойылған", "deleted"), ["Скопировать"] = ("Көшіру", "Copy"), ["Скопировано"] = ("Көшірілді", "Copied"),
        ["Не удалось скопировать — попробуйте ещё раз"] = ("Көшіру мүмкін болмады — қайта көріңіз", "Couldn't copy — please try again"),
        ["Уже видно без ИИ"] = ("ЖИ-сіз де көрініп тұр", "Already visible without AI"), ["экранного времени"] = ("экран уақыты", "of screen time"),
        ["текста — диалоги"] = ("мәтін — диалогтар", "of text — dialogue"), ["героев с репликами"] = ("репликасы бар кейіпкер", "characters with lines"),
        ["Что смотрит ИИ"] = ("ЖИ неге қарайды", "What the AI looks at"), ["Структура и акты"] = ("Құрылым және актілер", "Structure and acts"),
        ["Где поворотные точки, не затянут ли первый акт, хватает ли места финалу."] = ("Бетбұрыс нүктелері қайда, бірінші акт созылып кетпеді ме, финалға орын жете ме.", "Where the turning points are, whether the first act drags, whether the ending has enough room."),
        ["Темп"] = ("Қарқын", "Pace"),
        ["Длинные сцены подряд, провисания и места, где история стоит на месте."] = ("Қатарынан келген ұзын сахналар, солғын тұстар және оқиға бір орнында тұрып қалған жерлер.", "Long scenes in a row, sagging stretches and places where the story stands still."),
        ["Герои и их цели"] = ("Кейіпкерлер және олардың мақсаттары", "Characters and their goals"),
        ["Чего хочет каждый, что ему мешает и меняется ли он к концу."] = ("Әрқайсысы не қалайды, оған не кедергі келтіреді және соңына қарай ол өзгере ме.", "What each one wants, what stands in their way and whether they change by the end."),
        ["Голоса в диалогах"] = ("Диалогтардағы дауыстар", "Voices in dialogue"),
        ["Говорят ли герои по-разному или одним голосом автора."] = ("Кейіпкерлер әртүрлі сөйлей ме, әлде автордың бір дауысымен сөйлей ме.", "Whether the characters speak differently or all in the author's one voice."),
        ["Логика и ляпы"] = ("Логика және қателіктер", "Logic and slip-ups"),
        ["Предметы и знания, которые появляются из ниоткуда, ошибки во времени суток."] = ("Жоқ жерден пайда болатын заттар мен білімдер, тәулік уақытындағы қателер.", "Objects and knowledge that appear out of nowhere, time-of-day mistakes."),
        ["Короткое описание истории для питча и заявки."] = ("Питч пен өтінімге арналған оқиғаның қысқаша сипаттамасы.", "A short description of the story for a pitch and a proposal."),
        ["Проверять при запуске"] = ("Іске қосқанда тексеру", "Check at startup"), ["Загрузка"] = ("Жүктеп алу", "Download"), ["Установка"] = ("Орнату", "Install"),
        ["Проверяем…"] = ("Тексеріп жатырмыз…", "Checking…"), ["Сейчас установлена версия"] = ("Қазір орнатылған нұсқа", "Currently installed version"),
        ["Смотрим на valvolor.example, вышла ли новая версия. Это пара секунд."] = ("valvolor.example сайтынан жаңа нұсқа шыққанын тексеріп жатырмыз. Бұл бірнеше секунд алады.", "Checking valvolor.example for a new version. This takes a couple of seconds."),
        ["Всё в порядке"] = ("Бәрі жақсы", "All good"), ["У вас последняя версия"] = ("Сізде соңғы нұсқа", "You have the latest version"),
        ["проверено"] = ("тексерілді", "checked"),
        ["Когда выйдет новая версия, ValvoLor покажет баннер внизу окна — заходить на сайт не нужно."] = ("Жаңа нұсқа шыққанда ValvoLor терезенің төменгі жағында баннер көрсетеді — сайтқа кірудің қажеті жоқ.", "When a new version comes out, ValvoLor will show a banner at the bottom of the window — no need to visit the website."),
        ["Не получилось"] = ("Болмады", "Didn't work"), ["Не удалось проверить"] = ("Тексеру мүмкін болмады", "Couldn't check"),
        ["Открыть сайт"] = ("Сайтты ашу", "Open website"),
        ["Можно попробовать ещё раз или скачать установщик с сайта — проекты и настройки при установке не пострадают."] = ("Қайта көруге немесе орнатқышты сайттан жүктеп алуға болады — орнату кезінде жобалар мен баптаулар зақымданбайды.", "You can try again or download the installer from the website — projects and settings won't be affected by the installation."),
        ["Доступно обновление"] = ("Жаңарту қолжетімді", "Update available"),
        ["Новая версия на valvolor.example"] = ("valvolor.example сайтындағы жаңа нұсқа", "New version on valvolor.example"),
        ["Что нового"] = ("Не жаңалық", "What's new"),
        ["Проекты и настройки останутся на месте. Перед установкой ValvoLor предложит сохранить сценарий."] = ("Жобалар мен баптаулар орнында қалады. Орнату алдында ValvoLor сценарийді сақтауды ұсынады.", "Projects and settings will stay in place. Before installing, ValvoLor will offer to save the script."),
        ["Не напоминать об этой версии"] = ("Бұл нұсқа туралы еске салмау", "Don't remind me about this version"),
        ["Готово к установке"] = ("Орнатуға дайын", "Ready to install"),
        ["Установщик скачан и проверен."] = ("Орнатқыш жүктеліп, тексерілді.", "The installer has been downloaded and verified."),
        ["Установщик скачан"] = ("Орнатқыш жүктелді", "Installer downloaded"),
        ["Контрольная сумма SHA-256 совпала с опубликованной на сайте"] = ("SHA-256 бақылау сомасы сайтта жарияланғанмен сәйкес келді", "The SHA-256 checksum matches the one published on the website"),
        ["ValvoLor закроется, установит обновление и откроется снова"] = ("ValvoLor жабылып, жаңартуды орнатады және қайта ашылады", "ValvoLor will close, install the update and reopen"),
        ["Несохранённые изменения программа предложит сохранить."] = ("Сақталмаған өзгерістерді бағдарлама сақтауды ұсынады.", "The program will offer to save unsaved changes."),
        ["Установить и перезапустить"] = ("Орнату және қайта іске қосу", "Install and restart"),
        ["Не удалось запустить установщик:"] = ("Орнатқышты іске қосу мүмкін болмады:", "Couldn't start the installer:"),
        ["Нет связи с сайтом обновлений. Проверьте интернет и попробуйте ещё раз."] = ("Жаңартулар сайтымен байланыс жоқ. Интернетті тексеріп, қайта көріңіз.", "No connection to the update site. Check your internet connection and try again."),
        ["Скачиваем установщик…"] = ("Орнатқышты жүктеп жатырмыз…", "Downloading the installer…"),
        ["Перед запуском установщик сверяется с контрольной суммой SHA-256."] = ("Іске қосар алдында орнатқыш SHA-256 бақылау сомасымен салыстырылады.", "Before launch, the installer is checked against the SHA-256 checksum."),
        ["Не удалось скачать установщик. Проверьте интернет и попробуйте ещё раз."] = ("Орнатқышты жүктеп алу мүмкін болмады. Интернетті тексеріп, қайта көріңіз.", "Couldn't download the installer. Check your internet connection and try again."),
        ["Сценарий заблокирован"] = ("Сценарий құлыпталған", "Script locked"),
        ["Введите пароль сценария, чтобы продолжить."] = ("Жалғастыру үшін сценарийдің құпиясөзін енгізіңіз.", "Enter the script password to continue."),
        ["Блокировка экрана"] = ("Экранды құлыптау", "Screen lock"),
        ["Блокировка доступна после защиты паролем: экран открывается паролем сценария."] = ("Құлыптау құпиясөзбен қорғағаннан кейін қолжетімді: экран сценарийдің құпиясөзімен ашылады.", "Screen lock is available after password protection: the screen unlocks with the script password."),
        ["Защитить паролем…"] = ("Құпиясөзбен қорғау…", "Protect with password…"), ["Разрешить правки"] = ("Түзетуге рұқсат ету", "Allow editing"),
        ["Вышло обновление"] = ("Жаңарту шықты", "Update released"), ["Сейчас у вас"] = ("Қазір сізде", "You currently have"), ["МБ"] = ("МБ", "MB"),
        ["Обновить сейчас"] = ("Қазір жаңарту", "Update now"), ["Сменить пароль…"] = ("Құпиясөзді ауыстыру…", "Change password…"),
        ["Снять защиту…"] = ("Қорғауды алып тастау…", "Remove protection…"), ["Пароль и шифрование"] = ("Құпиясөз және шифрлау", "Password and encryption"),
        ["Файл .valvolorx зашифрован (AES-256). Без пароля его не откроет ни ValvoLor, ни другая программа. Резервные копии сеанса для защищённого проекта не создаются."] = (".valvolorx файлы шифрланған (AES-256). Құпиясөзсіз оны ValvoLor да, басқа бағдарлама да аша алмайды. Қорғалған жоба үшін сеанстың сақтық көшірмелері жасалмайды.", "The .valvolorx file is encrypted (AES-256). Without the password, neither ValvoLor nor any other program can open it. Session backups are not created for a protected project."),
        ["Сценарий сохранится как .valvolorx и будет зашифрован. Пароль не восстанавливается — запишите его в надёжном месте."] = ("Сценарий .valvolorx ретінде сақталып, шифрланады. Құпиясөзді қалпына келтіру мүмкін емес — оны сенімді жерге жазып қойыңыз.", "The script will be saved as .valvolorx and encrypted. The password cannot be recovered — write it down in a safe place."),
        ["Заблокировать сейчас"] = ("Қазір құлыптау", "Lock now"), ["Без автоблокировки"] = ("Автоқұлыптаусыз", "No auto-lock"), ["Через"] = ("Әрекетсіз", "After"),
        ["мин бездействия"] = ("мин өткенде", "min of inactivity"),
        ["Сценарий закрывается экраном с паролем. С автоблокировкой ValvoLor закроет его сам — после паузы и когда вы блокируете Windows (Win+L)."] = ("Сценарий құпиясөзі бар экранмен жабылады. Автоқұлыптау қосулы болса, ValvoLor оны өзі жабады — үзілістен кейін және сіз Windows-ты құлыптағанда (Win+L).", "The script is hidden behind a password screen. With auto-lock, ValvoLor hides it by itself — after a pause and when you lock Windows (Win+L)."),
        ["Доступна после защиты паролем: экран открывается паролем сценария."] = ("Құпиясөзбен қорғағаннан кейін қолжетімді: экран сценарийдің құпиясөзімен ашылады.", "Available after password protection: the screen is unlocked with the script's password."),
        ["Разрешить правки…"] = ("Өңдеуге рұқсат ету…", "Allow edits…"), ["Запретить правки"] = ("Өңдеуге тыйым салу", "Prevent edits"),
        ["Только чтение"] = ("Тек оқу", "Read-only"),
        ["Текст можно читать, листать и экспортировать, но не менять — защита от случайных правок, когда сценарий у режиссёра или на читке."] = ("Мәтінді оқуға, парақтауға және экспорттауға болады, бірақ өзгертуге болмайды — сценарий режиссерде немесе оқылымда болғанда кездейсоқ түзетулерден қорғайды.", "The text can be read, scrolled and exported, but not changed — protection against accidental edits when the script is with the director or at a table read."),
        ["КОНФИДЕНЦИАЛЬНО · для …"] = ("ҚҰПИЯ · … үшін", "CONFIDENTIAL · for …"), ["Сохранить знак"] = ("Таңбаны сақтау", "Save watermark"),
        ["Водяной знак при экспорте"] = ("Экспорттағы су таңбасы", "Watermark on export"),
        ["Крупная диагональная надпись на каждой странице PDF и HTML, первая строка в TXT и Markdown. Если копия уйдёт дальше, будет видно, чья она."] = ("PDF және HTML-дің әр бетінде үлкен диагональ жазу, TXT пен Markdown-да бірінші жол. Егер көшірме әрі қарай тараса, оның кімдікі екені көрінеді.", "A large diagonal label on every PDF and HTML page, the first line in TXT and Markdown. If a copy goes further, it will show whose it is."),
        ["Сохранить пароль"] = ("Құпиясөзді сақтау", "Save password"), ["Новый пароль"] = ("Жаңа құпиясөз", "New password"),
        ["Повторите пароль"] = ("Құпиясөзді қайталаңыз", "Repeat password"),
        ["Введите текущий пароль проекта."] = ("Жобаның ағымдағы құпиясөзін енгізіңіз.", "Enter the project's current password."),
        ["Неверный пароль."] = ("Құпиясөз қате.", "Incorrect password."), ["Защитить паролем"] = ("Құпиясөзбен қорғау", "Protect with password"),
        ["Сменить пароль"] = ("Құпиясөзді ауыстыру", "Change password"), ["Снять защиту"] = ("Қорғауды алып тастау", "Remove protection"),
        ["Минимум 8 символов. Надёжнее — фраза из нескольких слов."] = ("Кемінде 8 таңба. Сенімдірек — бірнеше сөзден тұратын фраза.", "At least 8 characters. Stronger — a phrase of several words."),
        ["Пароли не совпадают"] = ("Құпиясөздер сәйкес келмейді", "Passwords do not match"),
        ["Подойдёт. Длиннее — надёжнее."] = ("Жарайды. Ұзынырақ — сенімдірек.", "Good enough. Longer — stronger."),
        ["Надёжный пароль"] = ("Сенімді құпиясөз", "Strong password"), ["Слишком много попыток. Подождите"] = ("Тым көп әрекет. Күтіңіз", "Too many attempts. Wait"),
        ["Неверный пароль"] = ("Құпиясөз қате", "Incorrect password"),
        ["О программе · ValvoLor 2.4.1"] = ("Бағдарлама туралы · ValvoLor 2.4.1", "About · ValvoLor 2.4.1"),
        ["SelvaRel представляет"] = ("SelvaRel ұсынады", "SelvaRel presents"),
        ["редактор сценариев для Windows"] = ("Windows-қа арналған сценарий редакторы", "a script editor for Windows"),
        ["по мотивам тысячи пустых страниц"] = ("мың бос бет желісімен", "based on a thousand blank pages"),
        ["Версия 2.4.1\nBrownie"] = ("Нұсқа 2.4.1\nBrownie", "Version 2.4.1\nBrownie"),
        ["Алексей Смирнов\nselvarel.example"] = ("Алексей Смирнов\nselvarel.example", "Alexey Smirnov\nselvarel.example"),
        ["Что нового в 2.4.1"] = ("2.4.1 нұсқасында не жаңа", "What's new in 2.4.1"),
        ["Новые настройки — без задержек и с плавными переходами"] = ("Жаңа баптаулар — кідіріссіз және бірқалыпты ауысулармен", "New settings — no lag and with smooth transitions"),
        ["Новое окно «Проекты»"] = ("Жаңа «Жобалар» терезесі", "New “Projects” window"),
        ["Меньше памяти и исправленный совет дня"] = ("Жад азырақ жұмсалады және күн кеңесі түзетілді", "Less memory and a fixed tip of the day"),
        ["Музыка убрана, внутри — секрет"] = ("Музыка алынып тасталды, ішінде — құпия", "Music removed, inside — a secret"),
        ["Что нового…"] = ("Не жаңа…", "What's new…"), ["Версия с хрустящей корочкой!"] = ("Қытырлақ қабықты нұсқа!", "A version with a crispy crust!"),
        ["Каждая версия ValvoLor названа в честь сладости: 1.x — Amaretti, 2.1 — Brownie. Сверху корочка, внутри мягко — как у хорошей сцены: чёткая форма и живое чувство."] = ("ValvoLor-дың әр нұсқасы тәттінің атымен аталған: 1.x — Amaretti, 2.1 — Brownie. Сырты қытырлақ, іші жұмсақ — жақсы сахна сияқты: нақты пішін және тірі сезім.", "Every ValvoLor version is named after a sweet: 1.x — Amaretti, 2.1 — Brownie. Crispy on top, soft inside — like a good scene: a clear form and a living feeling."),
        ["Вы пишете уже 50 минут. Минута дыхания?"] = ("Сіз 50 минуттан бері жазып отырсыз. Бір минут тыныс алайық па?", "You've been writing for 50 minutes. A minute of breathing?"),
        ["Подышать"] = ("Тыныс алу", "Breathe"), ["ИИ-анализ"] = ("ЖИ-талдау", "AI analysis"),
        ["ИИ-анализ входит в ValvoLor Pro: 20 разборов сценария в месяц."] = ("ЖИ-талдау ValvoLor Pro құрамына кіреді: айына сценарийдің 20 талдауы.", "AI analysis is part of ValvoLor Pro: 20 script reviews a month."),
        ["В этой сцене пока нет текста — ИИ нечего разбирать."] = ("Бұл сахнада әзірге мәтін жоқ — ЖИ талдайтын ештеңе жоқ.", "This scene has no text yet — there is nothing for the AI to review."),
        ["Сцена слишком длинная для одного разбора. Разделите её или разберите весь сценарий."] = ("Сахна бір талдау үшін тым ұзын. Оны бөліңіз немесе бүкіл сценарийді талдаңыз.", "The scene is too long for one review. Split it or review the whole script."),
        ["В сценарии пока нет текста — ИИ нечего разбирать."] = ("Сценарийде әзірге мәтін жоқ — ЖИ талдайтын ештеңе жоқ.", "The script has no text yet — there is nothing for the AI to review."),
        ["Сценарий длиннее, чем ИИ может прочитать за раз:"] = ("Сценарий ЖИ бір рет оқи алатын көлемнен ұзын:", "The script is longer than the AI can read at once:"),
        ["знаков из"] = ("таңба, шегі", "characters, the limit is"),
        ["ИИ-анализ ещё не подключён на сервере. Попробуйте позже."] = ("ЖИ-талдау серверде әлі қосылмаған. Кейінірек көріңіз.", "AI analysis is not yet enabled on the server. Try again later."),
        ["В этом месяце разборы закончились. Новые появятся 1-го числа."] = ("Осы айдағы талдаулар таусылды. Жаңалары айдың 1-і күні пайда болады.", "You've used up this month's reviews. New ones will be available on the 1st."),
        ["Текст этой сцены"] = ("Бұл сахнаның мәтіні", "The text of this scene"),
        ["уйдёт на сервер SelvaRel и оттуда — в"] = ("SelvaRel серверіне, ал одан — мына қызметке жіберіледі", "will go to the SelvaRel server and from there — to"),
        ["SelvaRel текст не хранит: на сутки остаётся только ответ ИИ, чтобы программа его забрала."] = ("SelvaRel мәтінді сақтамайды: бағдарлама алып кетуі үшін бір тәулікке тек ЖИ жауабы ғана қалады.", "SelvaRel doesn't keep the text: only the AI's reply stays for a day, so the app can pick it up."),
        ["Важно: анализ идёт на бесплатном тарифе. На нём компания может использовать присланные тексты для обучения своих моделей. Не отправляйте то, что должно остаться в тайне."] = ("Маңызды: талдау тегін тарифте жүреді. Онда компания жіберілген мәтіндерді өз модельдерін оқыту үшін пайдалана алады. Құпия қалуы тиіс нәрсені жібермеңіз.", "Important: the analysis runs on a free plan. On it, the company may use the texts you send to train its models. Don't send anything that must stay secret."),
        ["Компания не обучает свои модели на этих текстах."] = ("Компания бұл мәтіндермен өз модельдерін оқытпайды.", "The company does not train its models on these texts."),
        ["Проект защищён паролем — поэтому спрашиваем каждый раз."] = ("Жоба құпиясөзбен қорғалған — сондықтан әр жолы сұраймыз.", "The project is password-protected — that's why we ask every time."),
        ["Отправить на ИИ-анализ?"] = ("ЖИ-талдауға жіберу керек пе?", "Send for AI analysis?"),
        ["ИИ читает сцену…"] = ("ЖИ сахнаны оқып жатыр…", "AI is reading the scene…"),
        ["ИИ пишет логлайн и синопсис…"] = ("ЖИ логлайн мен синопсис жазып жатыр…", "AI is writing a logline and synopsis…"),
        ["ИИ читает сценарий…"] = ("ЖИ сценарийді оқып жатыр…", "AI is reading the script…"),
        ["ИИ-анализ готов — откройте раздел «ИИ-анализ»"] = ("ЖИ-талдау дайын — «ЖИ-талдау» бөлімін ашыңыз", "AI analysis is ready — open the “AI analysis” section"),
        ["Совет дня — новый"] = ("Күн кеңесі — жаңа", "Tip of the day — new"), ["Предыдущий совет"] = ("Алдыңғы кеңес", "Previous tip"),
        ["Следующий совет"] = ("Келесі кеңес", "Next tip"), ["Все советы"] = ("Барлық кеңестер", "All tips"),
        // Сообщения
        ["Понятно"] = ("Түсінікті", "Got it"), ["Файлы программы изменены"] = ("Бағдарлама файлдары өзгертілген", "Program files have been modified"),
        ["Похоже, файлы ValvoLor изменились после установки. Если вы не обновляли и не меняли программу сами, переустановите её с vendor.example. Это мягкая проверка — она не блокирует работу."] = ("Орнатылғаннан кейін ValvoLor файлдары өзгерген сияқты. Егер бағдарламаны өзіңіз жаңартпаған және өзгертпеген болсаңыз, оны vendor.example сайтынан қайта орнатыңыз. Бұл жұмсақ тексеру — ол жұмысты бұғаттамайды.", "It looks like ValvoLor's files changed after installation. If you did not update or modify the program yourself, reinstall it from vendor.example. This is a gentle check — it does not block your work."),
        ["Длительность: от 1 до 240 минут."] = ("Ұзақтығы: 1-ден 240 минутқа дейін.", "Duration: 1 to 240 minutes."),
        ["Цель: от 50 до 100 000 слов."] = ("Мақсат: 50-ден 100 000 сөзге дейін.", "Goal: 50 to 100 000 words."),
        ["Интервал: от 10 до 300 секунд."] = ("Аралық: 10-нан 300 секундқа дейін.", "Interval: 10 to 300 seconds."), ["ОК"] = ("ОК", "OK"),
        ["Нет связи с selvarel.kz. Проверьте интернет и попробуйте ещё раз."] = ("selvarel.kz-пен байланыс жоқ. Интернетті тексеріп, қайталап көріңіз.", "No connection to selvarel.kz. Check your internet connection and try again."),
        ["Не получилось:"] = ("Болмады:", "Didn't work:"),
    };
    /// <summary>
    /// Single words stored as Russian, Kazakh and English triples. Labels keys whole strings; each
    /// word here instead gets a regular expression in WordPatterns, so it can be matched inside
    /// longer text. The Kazakh form does not change between "сцен" and "сцены": both map to the
    /// same word.
    /// </summary>
    private static readonly (string Ru, string Kk, string En)[] Words =
        [("сцен", "сахна", "scenes"), ("сцены", "сахна", "scenes"), ("слов", "сөз", "words"), ("стр.", "бет", "pp."), ("мин", "мин", "min"), ("персонажей", "кейіпкер", "characters")];
    /// <summary>
    /// Built from Words in the same order, so WordPatterns[i] matches Words[i].Ru. Words must stay
    /// declared above this field, because static initializers run top to bottom and Words would
    /// otherwise still be null. The lookarounds (?&lt;!\p{L}) and (?!\p{L}) forbid a letter on
    /// either side. So "мин" matches in "5 мин" but not in "минута", and "сцен" does not match
    /// inside "сцены", which has its own pattern. Regex.Escape makes the dot in "стр." literal, and
    /// IgnoreCase also accepts capitalized forms.
    /// </summary>
    private static readonly System.Text.RegularExpressions.Regex[] WordPatterns = Words
        .Select(w => new System.Text.RegularExpressions.Regex(@"(?<!\p{L})" + System.Text.RegularExpressions.Regex.Escape(w.Ru) + @"(?!\p{L})", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToArray();
    private bool _materialCountInitialized;
    private bool _loadingMaterials;
    private ProjectData? _materialsProject;
    private int _materialIndex;
    /// <summary>
    /// One CubicEase in EaseOut mode, giving progress 1 - (1 - t)^3: fast at first, then settling
    /// slowly. At the halfway time t = 0.5, it has covered 1 - 0.125 = 87.5 percent of the
    /// distance. The instance is static and shared by every animation that uses it.
    /// </summary>
    private static readonly IEasingFunction GlideEase = new CubicEase { EasingMode = EasingMode.EaseOut };
    private bool _motionInitialized;
    private bool _blockTagQueued;
    /// <summary>
    /// A non-nullable enum, so before assignment it holds BlockKind's zero member rather than
    /// "nothing".
    /// </summary>
    private BlockKind _blockTagKind;
    /// <summary>
    /// Four starting layouts. Every title, subtitle and description here is also a key in Labels.
    /// The last argument (1, 6, 12, 8) equals the number in each subtitle ("1 сцена", "6 сцен", "12
    /// сцен", "8 сцен"), so the two should be changed together.
    /// </summary>
    private static readonly ScriptTemplate[] ScriptTemplates =
    [
        new("Чистый лист", "1 сцена", "Одна пустая сцена — структура появится по ходу работы.", "\uE8A5", 1),
        new("Короткий метр", "6 сцен · 3 акта", "Компактная история на 10–20 минут: завязка, развитие, развязка.", "\uE714", 6),
        new("Полный метр", "12 сцен · 3 акта", "Классическая трёхактная структура для фильма на 90–120 минут.", "\uE8B2", 12),
        new("Серия", "8 сцен · 3 акта", "Эпизод сериала: открытие, развитие линий и крючок в финале.", "\uE7F4", 8)
    ];
    /// <summary>
    /// CultureInfo.GetCultureInfo returns a cached, read-only culture. Formatting with it gives
    /// Russian month names and number formats regardless of the machine's regional settings.
    /// </summary>
    private static readonly CultureInfo Ru = CultureInfo.GetCultureInfo("ru-RU");
    private FlowDocument? _playbackSpanDocument;
    private PlaybackSpan? _playbackShownSpan;
    private bool _playbackHighlightVisible;
    private long _playbackFollowPausedUntil;
    private long _lastPlaybackFollowTick;
    private const double PlaybackReadingLine = 0.42;
    private bool _planBusy;
    private bool _planHooked;
    private DispatcherTimer? _planTimer;
    private Border? _proBanner;
    /// <summary>
    /// Eight hex color strings; HubTileColors[0] is the same value as StripeColors[0]. A valid
    /// index runs from 0 to 7.
    /// </summary>
    private static readonly string[] HubTileColors = ["#5B5BD6", "#C2552F", "#B7700F", "#138A6D", "#C0344F", "#475569", "#2F80ED", "#8B67E6"];
    private bool _screenLocked;
    private Grid? _lockOverlay;
    /// <summary>
    /// _unlockFailures starts at 0. _unlockBlockedUntil is a long, the width of 64-bit tick counts,
    /// and reads 0 until it is first set.
    /// </summary>
    private int _unlockFailures;
    private long _unlockBlockedUntil;
    /// <summary>
    /// _proBanner, _readOnlyBanner and _updateBanner are all Border references, null until each
    /// banner is built.
    /// </summary>
    private Border? _readOnlyBanner;
    private bool _watchingPower;
    private Border? _updateBanner;
    /// <summary>
    /// A WPF Popup renders in its own top-level window, so it can extend past the main window's
    /// edges and stays above its content.
    /// </summary>
    private Popup? _tipPopup;
    private SocialIdentity? _identity;
    private DispatcherTimer? _socialTimer;
    private bool _socialBusy;
    private bool _prekeyPublished;
    /// <summary>
    /// Four separate int counters, each starting at 0. A total across them has to be summed
    /// explicitly.
    /// </summary>
    private int _socialUnread;
    private int _socialInvites;
    private int _socialRequests;
    private int _chatUnread;
    private Window? _friendsWindow;
    private Action? _friendsRefresh;
    private Window? _chatWindow;
    private Action? _chatRefresh;
    /// <summary>
    /// A long id, so it does not overflow where an int would after about 2.1 billion.
    /// </summary>
    private long _chatLastId;
    private string? _chatRoom;
    private bool _marksBusy;
    private Action? _marksRefresh;
    /// <summary>
    /// The same shape as Labels, mapping Russian text to a Kazakh and English pair, but held as a
    /// separate table. A lookup that consults only Labels will not find these strings.
    /// AccountButton_Click passes "Облако" to TranslateUi, and that exact key exists here but not
    /// in Labels.
    /// </summary>
    private static readonly Dictionary<string, (string Kk, string En)> SocialLabels = new()
    {
        ["Друзья"] = ("Достар", "Friends"), ["Чат проекта"] = ("Жоба чаты", "Project chat"), ["Совместная работа"] = ("Бірлескен жұмыс", "Collaboration"),
        ["Облако"] = ("Бұлт", "Cloud"), ["Отправить"] = ("Жіберу", "Send"),
        ["Чат появляется в совместном проекте. Откройте доступ соавторам в Инструменты → Соавторство."] = ("Чат бірлескен жобада пайда болады. Бірлескен авторларға қолжетімділікті Құралдар → Бірлескен авторлық бөлімінде ашыңыз.", "The chat appears in a shared project. Give co-authors access in Tools → Co-writing."),
        ["Чат зашифрован ключом проекта, как и сцены: сервер SelvaRel его не читает. Видят только соавторы. Хранятся последние 1000 сообщений."] = ("Чат сахналар сияқты жоба кілтімен шифрланған: SelvaRel сервері оны оқымайды. Оны тек бірлескен авторлар көреді. Соңғы 1000 хабарлама сақталады.", "The chat is encrypted with the project key, like the scenes: the SelvaRel server does not read it. Only co-authors can see it. The last 1000 messages are kept."),
        ["Enter — отправить, Shift+Enter — новая строка. К сообщению прикрепляется сцена, которую вы сейчас открыли."] = ("Enter — жіберу, Shift+Enter — жаңа жол. Хабарламаға сіз қазір ашқан сахна тіркеледі.", "Enter — send, Shift+Enter — new line. The scene you have open right now is attached to the message."),
        ["Сообщение не удалось расшифровать."] = ("Хабарламаның шифрын ашу мүмкін болмады.", "The message could not be decrypted."),
        ["Диалог с"] = ("Диалог:", "Chat with"), ["Код друга или e-mail"] = ("Доскың коды немесе e-mail", "Friend's code or e-mail"), ["Добавить"] = ("Қосу", "Add"),
        ["Запрос отправлен."] = ("Сұрау жіберілді.", "Request sent."), ["Загружаем…"] = ("Жүктеп жатырмыз…", "Loading…"),
        ["Ваш код:"] = ("Сіздің кодыңыз:", "Your code:"),
        ["Передайте его другу — он добавит вас по нему."] = ("Оны досыңызға беріңіз — ол сізді осы код арқылы қосады.", "Give it to a friend — they'll add you with it."),
        ["Приглашения в проекты"] = ("Жобаларға шақырулар", "Project invitations"),
        ["Приглашение не открывается на этом компьютере."] = ("Шақыру бұл компьютерде ашылмайды.", "The invitation can't be opened on this computer."),
        ["приглашает в проект"] = ("жобаға шақырады", "invites you to the project"), ["Присоединиться"] = ("Қосылу", "Join"), ["Отклонить"] = ("Қабылдамау", "Decline"),
        ["Хотят добавить вас в друзья"] = ("Сізді досқа қосқысы келеді", "Want to add you as a friend"), ["Принять"] = ("Қабылдау", "Accept"),
        ["Ждут ответа"] = ("Жауап күтуде", "Awaiting response"),
        ["Пока никого. Добавьте друга по его коду."] = ("Әзірге ешкім жоқ. Досыңызды оның коды бойынша қосыңыз.", "No one yet. Add a friend by their code."),
        ["Написать"] = ("Жазу", "Message"), ["Пригласить в проект"] = ("Жобаға шақыру", "Invite to project"),
        ["Приглашение отправлено."] = ("Шақыру жіберілді.", "Invitation sent."), ["Удалить из друзей"] = ("Достардан жою", "Remove from friends"),
    };
    /// <summary>
    /// Holds the Task rather than its result. Awaiting a Task that has already completed returns
    /// its stored result at once, without computing it again.
    /// </summary>
    private Task<StatisticsResult>? _statisticsTask;
    private long _statisticsRequest;
    private ProjectData? _statisticsProject;
    private int _statStagger;
    private DispatcherTimer? _statTimer;
    /// <summary>
    /// Names of resources rather than color values, in the same style as the "PrimaryText" key that
    /// UpdateAccountButton binds with SetResourceReference. There are four entries, matching the
    /// four PhaseNames and StripeColors.
    /// </summary>
    private static readonly string[] ActColorKeys = ["Accent", "ChartTeal", "ChartAmber", "ChartPink"];
    private Popup? _headingPopup;
    /// <summary>
    /// Written with its full namespace, because ListBox has no alias among the using directives at
    /// the top, unlike Button, ComboBox and the other aliased controls.
    /// </summary>
    private System.Windows.Controls.ListBox? _headingChoices;
    private TextBlock? _headingStage;
    private string? _dismissedHeading;
    private bool _acceptingHint;
    private bool _inspecting;
    private bool _fitQueued;
    private ProjectData? _timingProject;
    /// <summary>
    /// A WPF Point in device-independent units, which defaults to (0, 0) before it is first
    /// assigned.
    /// </summary>
    private Point _sceneDragOrigin;
    private string? _sceneDragId;
    private double _playheadSeconds;
    private double _lastElapsed;
    private bool _timelineResizing;
    private bool _timelineLayoutPending;
    private bool _scrubbing;
    /// <summary>
    /// A custom clipboard and drag-and-drop format name. WPF DataObject matches formats by this
    /// exact string, so the code that starts a drag and the code that accepts the drop must use the
    /// same constant.
    /// </summary>
    private const string SceneDragFormat = "ValvoLor.SceneId";
    private TimelineMap? _timelineMap;
    private double _timelineViewport;
    private double _renderedZoom;
    private Line? _dropIndicator;
    private Line? _playheadLine;
    private Ellipse? _playheadTriangle;
    private UpdateManifest? _availableUpdate;
    private bool _updateExit;
    private const int WelcomeSteps = 4;
    private const string WelcomeAppVersion = "2.4.1";
    /// <summary>
    /// These three names are the first item of each Tips tuple. "Сценарий" and "Передышка" are also
    /// keys in Labels; the app-section name is not.
    /// </summary>
    private const string TipCraft = "Сценарий";
    private const string TipApp = "ValvoLor";
    private const string TipRest = "Передышка";
    /// <summary>
    /// Eleven (Section, Text) pairs: five under TipApp, four under TipCraft and two under TipRest.
    /// Every Text is also a key in Labels. Editing a tip here without editing the matching key
    /// leaves a text that no longer matches any Labels entry.
    /// </summary>
    private static readonly (string Section, string Text)[] Tips =
    [
        (TipApp, "Ctrl+K открывает палитру команд: начните печатать название действия."),
        (TipApp, "Tab и Shift+Tab меняют тип блока, Enter сам выбирает следующий: заголовок, действие, персонаж, диалог."),
        (TipApp, "Ctrl+Shift+T включает режим фокуса: строка набора в центре, остальное приглушено."),
        (TipApp, "Сцену можно растянуть или сжать прямо на таймлайне, «По тексту» возвращает расчёт."),
        (TipApp, "Защита паролем шифрует файл, а «только чтение» бережёт текст от случайных правок."),
        (TipCraft, "Заголовок сцены отвечает на три вопроса: где, когда, внутри или снаружи."),
        (TipCraft, "Страница сценария — примерно минута экранного времени."),
        (TipCraft, "Ремарка описывает то, что видно и слышно, а не мысли героя."),
        (TipCraft, "Входите в сцену как можно позже и выходите как можно раньше."),
        (TipRest, "Раз в час встаньте и посмотрите вдаль: глазам нужна передышка."),
        (TipRest, "Минута спокойного дыхания (Ctrl+Shift+M) помогает вернуться к тексту."),
    ];
    /// <summary>
    /// One generator for all windows, so successive picks continue a single sequence instead of
    /// creating a new Random for each pick. Instance methods of Random are not thread-safe, so all
    /// picks should come from one thread.
    /// </summary>
    private static readonly Random TipRandom = new();
    private long _lastWritingTick;
    private long _breakSnoozedUntil;
    private double _activeWritingSeconds;
    /// <summary>
    /// 3000 seconds is 50 minutes, the figure the break texts in Labels state ("Вы пишете уже 50
    /// минут" and "Предлагать передышку после 50 минут работы"). Change the constant and those
    /// texts together.
    /// </summary>
    private const double BreakAfterSeconds = 3000d;
    /// <summary>
    /// 300 seconds is five minutes. As a double, it compares directly with second-based doubles
    /// such as _activeWritingSeconds.
    /// </summary>
    private const double BreakResetIdleSeconds = 300d;
    /// <summary>
    /// Three patterns, each with a label, a hint and its steps. The numbers in every label equal
    /// the steps' second arguments in order, so one cycle lasts 4 + 6 = 10 seconds, 4 × 4 = 16
    /// seconds, or 4 + 7 + 8 = 19 seconds. The third argument is 1 for every "Вдох", 0 for every
    /// "Пауза" and -1 for every "Выдох". All labels, hints and step names are also keys in Labels.
    /// </summary>
    private static readonly (string Label, string Hint, BreathStep[] Steps)[] BreathPatterns =
    [
        ("Спокойное 4–6", "Выдох длиннее вдоха — это успокаивает.", [new("Вдох", 4, 1), new("Выдох", 6, -1)]),
        ("Квадрат 4–4–4–4", "Ровный счёт собирает внимание.", [new("Вдох", 4, 1), new("Пауза", 4, 0), new("Выдох", 4, -1), new("Пауза", 4, 0)]),
        ("Расслабление 4–7–8", "Долгая пауза и медленный выдох.", [new("Вдох", 4, 1), new("Пауза", 7, 0), new("Выдох", 8, -1)]),
    ];
    /// <summary>
    /// Four (title, text) pairs with unnamed tuple items, reached as Item1 and Item2. Every string
    /// is also a key in Labels.
    /// </summary>
    private static readonly (string, string)[] WhatsNewItems =
    [
        ("Новые настройки", "Без задержек и с плавными переходами между разделами."),
        ("Окно «Проекты»", "При запуске: недавние сценарии, новый сценарий, демо и открытие из облака."),
        ("Меньше памяти", "ValvoLor бережнее расходует память; исправлен совет дня."),
        ("Музыка убрана", "Зато внутри — секрет.")
    ];
    private string? _privatePassword;
    /// <summary>
    /// WPF lays out in device-independent units of 1/96 inch, so these widths stay the same
    /// physical size at any display scaling. For example, 228 units take 342 physical pixels at 150
    /// percent scaling. InspectorWidth is 20 units wider than SidebarWidth and 40 wider than
    /// SidebarCompactWidth.
    /// </summary>
    private const double SidebarWidth = 228d;
    private const double SidebarCompactWidth = 208d;
    private const double InspectorWidth = 248d;
    /// <summary>
    /// The four bar heights add up to 40 + 40 + 26 + 46 = 152 units, the vertical space they take
    /// if all are shown at once.
    /// </summary>
    private const double TitleBarHeight = 40d;
    private const double CommandBarHeight = 40d;
    private const double StatusBarHeight = 26d;
    private const double EditorToolbarHeight = 46d;
    private WorkDay? _workday;
    private ProjectData? _workBaselineProject;
    private int _workdayTicks;
    /// <summary>
    /// A second field for the same culture name as Ru. GetCultureInfo returns its cached instance
    /// for a given name, so both fields refer to one read-only object.
    /// </summary>
    private static readonly CultureInfo ReportCulture = CultureInfo.GetCultureInfo("ru-RU");
    private Window? _previewWindow;
    private ScrollViewer? _previewScroll;
    /// <summary>
    /// A WrapPanel lays out children left to right and starts a new row when the width runs out, so
    /// the number of pages per row follows the available width.
    /// </summary>
    private WrapPanel? _previewPagesHost;
    private bool _previewTwoPages;
    private TextBlock? _previewState;
    private TextBlock? _previewPageBadge;
    private TextBlock? _previewZoomBadge;
    private TextBlock? _previewMetaBadge;
    private Button? _previewOnePageBtn;
    private Button? _previewTwoPagesBtn;
    private bool _editorChanged;
    private bool _snapshotPending;
    /// <summary>
    /// A long counter. If it is incremented once per change, even a million increments per second
    /// would take about 292,000 years to overflow. _scriptRevision below is a separate counter of
    /// the same type.
    /// </summary>
    private long _revision;
    private bool _refreshingSceneCards;
    private bool _sizingEditor;
    /// <summary>
    /// Flag values of the Win32 PlaySound function. SND_ASYNC makes the call return while the sound
    /// plays. SND_NODEFAULT suppresses the default system sound when the requested one cannot be
    /// played. SND_MEMORY makes the first argument a pointer to a whole sound image in memory. They
    /// are bit flags, so they combine with |, as in 1 | 2 | 4 = 7.
    /// </summary>
    private const uint SND_ASYNC = 1u;
    private const uint SND_NODEFAULT = 2u;
    private const uint SND_MEMORY = 4u;
    /// <summary>
    /// Sound images held in memory. With SND_MEMORY, PlaySound reads from the address it is given,
    /// and with SND_ASYNC it keeps reading after the call returns. These bytes must therefore stay
    /// in place and alive while a sound plays.
    /// </summary>
    private byte[]? _tapBytes;
    private byte[]? _spaceBytes;
    private byte[]? _returnBytes;
    /// <summary>
    /// One GCHandle per sound array. A pinned GCHandle keeps the garbage collector from moving an
    /// array, and AddrOfPinnedObject gives the stable address that PlaySound needs. Each allocated
    /// handle stays in force until Free is called.
    /// </summary>
    private GCHandle _tapHandle;
    private GCHandle _spaceHandle;
    private GCHandle _returnHandle;
    /// <summary>
    /// volatile makes each read see the latest write from any thread, with no cached copy. A flag
    /// written on one thread and polled in another thread's loop needs this.
    /// </summary>
    private volatile bool _soundThreadStop;
    private long _lastKeyDownSoundTick;
    private bool _isTypewriterScrolling;
    private long _lastGlideTick;
    private bool _typewriterQueued;
    private bool _typewriterNeedsCenter;
    private Paragraph? _focusParaRef;
    private double _focusParaZoom;
    private double _focusParaWidth;
    /// <summary>
    /// A default Rect is at (0, 0) with zero size. That is not Rect.Empty, which has infinite
    /// position and negative infinite size, so IsEmpty is false for an unassigned Rect here.
    /// </summary>
    private Rect _focusParaStart;
    private Rect _focusParaEnd;
    /// <summary>
    /// Flattens ExportGroups in order: three groups of three give nine extensions, from ".pdf"
    /// first to ".md" last. ExportGroups is declared above, so it is already built when this static
    /// initializer runs.
    /// </summary>
    private static readonly string[] ExportExtensions = ExportGroups.SelectMany(g => g.Item2).Select(f => f.Extension).ToArray();
    private SceneData? _current;
    private string? _filePath;
    private bool _updatingType;
    /// <summary>
    /// Unlike _blockTagKind, this field is nullable, so "nothing synced yet" is a separate state
    /// from every BlockKind value.
    /// </summary>
    private BlockKind? _lastSyncedBlockKind;
    private bool _autoFormatting;
    private bool _smartEnterCommand;
    private bool _dirty;
    /// <summary>
    /// Four names, one per act plus the epilogue, all of them keys in Labels. StripeColors and
    /// ActColorKeys also have four entries, so an index valid in one is valid in the others.
    /// </summary>
    private static readonly string[] PhaseNames = ["Акт I", "Акт II", "Акт III", "Эпилог"];
    /// <summary>
    /// Declared without an initializer. C# allows a static readonly field to be assigned only in
    /// its initializer or in a static constructor of this type.
    /// </summary>
    private static readonly string[] PhaseColors;
    private static readonly string[] StripeColors = ["#5B5BD6", "#14B8A6", "#F59E0B", "#EC4899"];
    /// <summary>
    /// Points at the very instance ProjectStorage uses, so serialization here follows the same
    /// settings. Reusing one options instance also lets System.Text.Json reuse the type metadata it
    /// has cached.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = ProjectStorage.Options;
    private int _previousParagraphCount;
    private bool _closing;
    private long _scriptRevision;
    private int _inspectorTab;
    private bool _smartIntroPending;
    private bool _renderingTimeline;
    private bool _saving;
    /// <summary>
    /// Both are int. Interlocked.Exchange and Interlocked.CompareExchange accept int but have no
    /// bool overload.
    /// </summary>
    private int _recoveryGeneration;
    private int _recoveryBusy;

    /// <summary>
    /// Binds to PlaySound in winmm.dll. With SND_MEMORY, pszSound is a pointer to the sound bytes,
    /// and hmod stays zero because no resource module is involved. The bool result reports whether
    /// playback started.
    /// </summary>
    [DllImport("winmm.dll", EntryPoint = "PlaySound")]
    private static extern bool PlaySound(nint pszSound, nint hmod, uint fdwSound);

    /// <summary>
    /// Builds a new menu from Account.Current on every click instead of keeping one, so the name,
    /// e-mail, plan and cloud line reflect this click. With no account signed in, it opens the
    /// sign-in flow instead and shows no menu.
    /// </summary>
    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        var account = Account.Current;
        if (account == null)
        {
            // The same call SignIn_Click makes: ShowSignIn with all three flags false.
            ShowSignIn(false, false, false);
            return;
        }
        var menu = new ContextMenu { PlacementTarget = AccountButton, Placement = PlacementMode.Bottom };

        // The avatar docks left and the text stack fills the rest of the DockPanel. Top alignment
        // keeps the 38-unit avatar level with the first line as the stack grows to three or four
        // lines.
        var identity = new DockPanel { Margin = new Thickness(2, 2, 2, 4) };
        // The same AccountAvatar call that UpdateAccountButton makes at size 26, here at 38.
        var avatar = AccountAvatar(account, 38, AccountIsPro);
        avatar.Margin = new Thickness(0, 0, 12, 0);
        avatar.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        DockPanel.SetDock(avatar, Dock.Left);
        identity.Children.Add(avatar);
        var text = new StackPanel();
        // A horizontal row: the display name first, then the plan pill set 8 units to its right.
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(UiText(account.Display, 13, false, true));
        var plan = PlanPill(AccountIsPro);
        plan.Margin = new Thickness(8, 0, 0, 0);
        nameRow.Children.Add(plan);
        text.Children.Add(nameRow);
        // Shows the e-mail line only when it is non-empty and differs from Display, so an account
        // whose display name is its e-mail shows it once. Email must not be null here, since
        // reading .Length on null would throw.
        if (account.Email.Length > 0 && account.Email != account.Display)
            text.Children.Add(UiText(account.Email, 11.5, true, false));
        // Only the prefix goes through TranslateUi. ProviderName is appended as it is, after one
        // space.
        text.Children.Add(UiText(TranslateUi("Вход через", false) + " " + account.ProviderName, 11.5, true, false));
        // PlanLine works from cached values, so this line is ready when the menu opens, without a
        // network round trip.
        text.Children.Add(UiText(PlanLine(account), 11.5, false, true));
        identity.Children.Add(text);

        // Clicking the identity header opens the account window too, the same action as the item
        // just below it.
        var header = new MenuItem { Header = identity };
        header.Click += (_, _) => ShowAccountWindow();
        menu.Items.Add(header);
        menu.Items.Add(new Separator());

        var myAccount = new MenuItem { Header = TranslateUi("Мой аккаунт…", false), FontWeight = FontWeights.SemiBold };
        myAccount.Click += (_, _) => ShowAccountWindow();
        menu.Items.Add(myAccount);

        // Starts as the translated word plus an ellipsis, and FillCloudItemAsync may later replace
        // it with a usage line. "Облако" is a key of SocialLabels, not of Labels.
        var cloud = new MenuItem { Header = TranslateUi("Облако", false) + "…" };
        cloud.Click += (_, _) => OpenFromCloudWindow();
        menu.Items.Add(cloud);
        // Not awaited, so the menu opens at once while usage is fetched. The discarded task
        // finishes on its own, and a failure of the kinds FillCloudItemAsync catches leaves the
        // header unchanged.
        _ = FillCloudItemAsync(cloud);

        var planItem = new MenuItem { Header = TranslateUi("Тариф и лимиты…", false) };
        planItem.Click += (_, _) => ShowPlanWindow();
        menu.Items.Add(planItem);

        var checkPlan = new MenuItem { Header = TranslateUi("Проверить тариф", false) };
        // An async lambda returns to WPF at its first await, so the menu can close while
        // RefreshPlanAsync(true, false) is still running.
        checkPlan.Click += async (_, _) => await RefreshPlanAsync(true, false);
        menu.Items.Add(checkPlan);

        var signOut = new MenuItem { Header = TranslateUi("Выйти из аккаунта", false) };
        signOut.Click += (_, _) => SignOutAccount();
        menu.Items.Add(signOut);

        // Replacing ContextMenu on every click drops the previous menu object. Setting IsOpen
        // shows the menu on a left click, whereas WPF on its own opens a ContextMenu only on right
        // click. PlacementTarget and Placement.Bottom, set above, anchor it under the button.
        AccountButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    /// <summary>
    /// Asks the cloud for current usage and, on success, writes CloudLine(space) plus an ellipsis
    /// into the item's header. CancellationToken.None leaves the request independent of the menu,
    /// so if the menu has closed the now-hidden item still gets its new header.
    /// </summary>
    private async Task FillCloudItemAsync(MenuItem item)
    {
        // Catches only CloudException, HttpRequestException and TaskCanceledException. HttpClient
        // reports a timeout as TaskCanceledException, so a slow server ends in the same quiet
        // branch. Any other exception type propagates out of the returned task.
        try
        {
            // Without ConfigureAwait(false), the await resumes on the UI thread's synchronization
            // context, so setting item.Header happens on the thread that owns the MenuItem.
            CloudDrive.Space space = await CloudDrive.UsageAsync(CancellationToken.None);
            item.Header = CloudLine(space) + "…";
        }
        catch (Exception error) when (error is CloudException or HttpRequestException or TaskCanceledException)
        {
        }
    }

    /// <summary>
    /// The same entry point as the signed-out branch of AccountButton_Click.
    /// </summary>
    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        ShowSignIn(false, false, false);
    }

    /// <summary>
    /// Asks for confirmation first; any result other than Yes leaves the account untouched. It then
    /// captures the session, signs out locally, clears the avatar store, calls
    /// Usage.ApplyServerPlan with false, notifies the cloud, and finally redraws the button.
    /// </summary>
    private void SignOutAccount()
    {
        if (ShowModernDialog("Выйти из аккаунта",
                "ValvoLor забудет аккаунт на этом компьютере. Сценарии и настройки останутся на месте, а ValvoLor Pro вернётся, когда вы снова войдёте.",
                MessageBoxButton.YesNo, MessageBoxImage.Question, "Выйти", "Отмена") != MessageBoxResult.Yes)
            return;
        // Read before Account.SignOut, so the session string belongs to the account the user is
        // leaving. With no current account it becomes an empty string rather than null.
        string session = Account.Current?.Session ?? "";
        Account.SignOut();
        AvatarStore.Clear();
        Usage.ApplyServerPlan(false);
        // Called without await, so this method does not wait for whatever SignOutAsync returns.
        // Local sign-out and the button update go ahead regardless of the network.
        CloudAccount.SignOutAsync(session);
        // If Account.SignedIn is now false, UpdateAccountButton's check stops a running session of
        // a shared project when no load is in progress.
        UpdateAccountButton();
    }

    /// <summary>
    /// Builds one plan line from cached data. Free plan, lifetime Pro, and Pro with an end date are
    /// the only three results.
    /// </summary>
    private string PlanLine(AccountInfo account)
    {
        // CachedPro and CachedProUntil are plain synchronous calls, so the line is built without
        // awaiting anything.
        if (!CloudAccount.CachedPro(account))
            return TranslateUi("Бесплатный тариф", false);
        DateTimeOffset? until = CloudAccount.CachedProUntil(account);
        // A Pro account with no end date reads as lifetime Pro.
        if (!until.HasValue)
            return TranslateUi("ValvoLor Pro навсегда", false);
        // Only "kk" and "en" get their own culture. "ru", an empty setting or any unknown code all
        // fall to ru-RU. So a setting of "de" formats dates in Russian.
        string culture = _settings.UiLanguage switch
        {
            "kk" => "kk-KZ",
            "en" => "en-US",
            _ => "ru-RU"
        };
        // ToLocalTime moves the end instant into this machine's time zone before formatting, so
        // near midnight the day shown can differ from the UTC day. "d MMMM yyyy" gives the day
        // without a leading zero, the full month name and a four-digit year. In ru-RU, .NET
        // switches to the genitive month form because a day number precedes MMMM.
        return TranslateUi("ValvoLor Pro до", false) + " " +
            until.Value.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.GetCultureInfo(culture));
    }

    /// <summary>
    /// Realigns collaboration, cloud and social polling with the sign-in state, then redraws the
    /// button as an icon when signed out or as an avatar when signed in. It is called again after
    /// sign-out.
    /// </summary>
    private void UpdateAccountButton()
    {
        // Acts only when not loading, the project is shared, and session presence disagrees with
        // sign-in. Signed in with _collab null gives true == true, so a session starts. Signed out
        // with _collab set gives false == false, also true, so it stops. Signed in with a session
        // gives false == true, so nothing happens.
        if (!_loading && _project.Collab != null && (_collab == null) == Account.SignedIn)
        {
            if (Account.SignedIn) StartCollabIfShared();
            else StopCollab();
        }
        // CloudOnSignIn and EnsureSocialPolling run on every call, signed in or not, and before
        // the null check below, so they run even when AccountButton is still null.
        CloudOnSignIn();
        EnsureSocialPolling();     // friends badge: starts after sign-in, stops after sign-out
        // Returning here skips only the button drawing; the sign-in-driven steps above have
        // already run.
        if (AccountButton == null) return;
        var account = Account.Current;
        // Set visible on every call, signed in or not.
        AccountButton.Visibility = Visibility.Visible;
        if (account == null)
        {
            // The FontFamily string lists two icon fonts separated by a comma, so WPF falls back
            // to the second for any glyph missing from the first. The glyph is a private-use code
            // point drawn by those fonts.
            var icon = new TextBlock
            {
                Text = "\uE77B",
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            // SetResourceReference looks up "PrimaryText" dynamically, so the icon's color follows
            // later changes to that resource without rebuilding the icon.
            icon.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
            AccountButton.Content = icon;
            AccountButton.ToolTip = TranslateUi("Войти через Google или Apple", false);
            return;
        }
        // Signed in: the 26-unit avatar replaces the icon. The tooltip stacks the display name,
        // the e-mail when non-empty, and the plan on separate lines. The Pro plan name is written
        // literally, while the free-plan text goes through TranslateUi.
        AccountButton.Content = AccountAvatar(account, 26, AccountIsPro);
        AccountButton.ToolTip = account.Display
            + (account.Email.Length > 0 ? "\n" + account.Email : "")
            + "\n" + (AccountIsPro ? "ValvoLor Pro" : TranslateUi("Бесплатный тариф", false));
    }

    /// <summary>
    /// Shows the sign-in screen unless the user is already signed in. preview gets past the
    /// "already offered" setting, and afterWelcome lets the screen show even when no sign-in
    /// provider is enabled.
    /// </summary>
    private void OfferSignInOnce(bool preview, bool afterWelcome = false)
    {
        // && binds tighter than ||, so this reads SignedIn || (SignInOffered && !preview). A
        // signed-in user never sees the offer, even in preview, and a preview call ignores
        // SignInOffered. Example: signed out and offered before, with preview false, returns; with
        // preview true, it continues. This method only reads SignInOffered and never records that
        // the offer was made.
        if (Account.SignedIn || _settings.SignInOffered && !preview) return;
        // With no provider enabled, only preview or afterWelcome lets the offer continue. For
        // example, AnyEnabled false, preview false and afterWelcome true reaches ShowSignIn.
        if (!AuthConfig.AnyEnabled && !preview && !afterWelcome) return;
        // The first argument is true here, where the button handlers pass false. preview is passed
        // through and the third flag stays false. afterWelcome is not passed on and matters only
        // to the check above.
        ShowSignIn(true, preview, false);
    }
}
