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
    private const string PrivacyUrl = "https://privacy.example/privacy.html";
    private static readonly SolidColorBrush Gold = Frozen(Color.FromRgb(0xF2, 0xC1, 0x4E));
    private Window? _accountWindow;
    private bool _avatarHooked;
    private AccountProfileInfo? _profile;
    private string? _profileError;
    private bool _profileLoading;
    private StackPanel? _accountList;
    private AiUsage? _accountAi;
    private CloudDrive.Space? _accountCloud;
    private AiKind? _aiRunning;
    private DateTime _aiStarted;
    private AiUsage? _aiUsage;
    private bool _aiUsageLoading;
    private AiResult? _aiShown;
    private string? _aiError;
    private DispatcherTimer? _aiTick;
    private TextBlock? _aiElapsed;
    private const int AiKeep = 12;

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
    private WindowState _stateBeforeFullscreen;
    private CloudJob? _cloudPending;
    private DispatcherTimer? _cloudTimer;
    private bool _cloudBusy;
    private bool _cloudWarned;
    private static readonly TimeSpan CloudDelay = TimeSpan.FromSeconds(5);
    private static readonly TimeSpan CloudRetry = TimeSpan.FromMinutes(1);
    private CollabSession? _collab;
    private DispatcherTimer? _collabTimer;
    private bool _collabBusy;
    private string? _collabScene;
    private bool _collabReloading;
    private Border? _collabPill;
    private TextBlock? _collabPillText;
    private Button? _collabPillButton;
    private static readonly string[] CollabColors = ["#3B8FF0", "#E05A95", "#2FA37A", "#D98A2E", "#8B67E6", "#1E9B9B", "#CC5A4A", "#6277B8"];
    private static readonly TimeSpan CollabIdle = TimeSpan.FromMinutes(3);
    private static readonly string[] BrownieWords = ["брауни", "brownie"];
    private static readonly Dictionary<string, Brush> BrushCache = new(); // до полей ниже: HexBrush читает кэш
    private static readonly Brush BrownieBody = HexBrush("#D9B08C");
    private static readonly Brush BrownieCrust = HexBrush("#8B5A2B");
    private static readonly Brush BrownieNut = HexBrush("#3E2A14");
    private static readonly Brush BrownieCard = HexBrush("#2A2522");
    private static readonly (string, ExportFormat[])[] ExportGroups =
    [
        ("Читать и печатать", [new("PDF", ".pdf", "PDF", "Страницы как при печати"), new("Веб-страница", ".html", "HTML", "Откроется в любом браузере"), new("Текст", ".txt", "TXT", "Без оформления")]),
        ("Редактировать", [new("Word", ".docx", "DOCX", "Word и Google Документы"), new("OpenDocument", ".odt", "ODT", "LibreOffice"), new("RTF", ".rtf", "RTF", "Любой редактор")]),
        ("Другие программы", [new("Final Draft", ".fdx", "FDX", "Сценарный формат"), new("Fountain", ".fountain", "Fountain", "Разметка сценария"), new("Markdown", ".md", "MD", "Заметки и вики")]),
    ];
    private DateTime? _fileStamp;
    private const bool _focusMode = false;
    private bool _historyRestore;
    private bool _fatalShutdown;
    private const double FocusChromeDimmedOpacity = 0.22;
    private const int FocusBurstKeys = 4;
    private const long FocusBurstWindowMs = 1500L;
    private const double FocusIdleSeconds = 60d;
    private static readonly int[] FocusGoalChoices = [150, 300, 500, 750, 1000];
    private bool _focusChromeDimmed;
    private long _focusLastKeyTick;
    private DateTime _focusSessionStart;
    private DateTime _focusLastTick;
    private double _focusActiveSeconds;
    private int _focusSessionBaseWords;
    private int _focusLastDelta;
    private bool _focusGoalReached;
    private bool _focusSessionInitialized;
    private bool _focusSessionRunning;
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
    };
    private static readonly (string Ru, string Kk, string En)[] Words =
        [("сцен", "сахна", "scenes"), ("сцены", "сахна", "scenes"), ("слов", "сөз", "words"), ("стр.", "бет", "pp."), ("мин", "мин", "min"), ("персонажей", "кейіпкер", "characters")];
    private static readonly System.Text.RegularExpressions.Regex[] WordPatterns = Words
        .Select(w => new System.Text.RegularExpressions.Regex(@"(?<!\p{L})" + System.Text.RegularExpressions.Regex.Escape(w.Ru) + @"(?!\p{L})", System.Text.RegularExpressions.RegexOptions.IgnoreCase)).ToArray();
    private bool _materialCountInitialized;
    private bool _loadingMaterials;
    private ProjectData? _materialsProject;
    private int _materialIndex;
    private static readonly IEasingFunction GlideEase = new CubicEase { EasingMode = EasingMode.EaseOut };
    private bool _motionInitialized;
    private bool _blockTagQueued;
    private BlockKind _blockTagKind;
    private static readonly ScriptTemplate[] ScriptTemplates =
    [
        new("Чистый лист", "1 сцена", "Одна пустая сцена — структура появится по ходу работы.", "\uE8A5", 1),
        new("Короткий метр", "6 сцен · 3 акта", "Компактная история на 10–20 минут: завязка, развитие, развязка.", "\uE714", 6),
        new("Полный метр", "12 сцен · 3 акта", "Классическая трёхактная структура для фильма на 90–120 минут.", "\uE8B2", 12),
        new("Серия", "8 сцен · 3 акта", "Эпизод сериала: открытие, развитие линий и крючок в финале.", "\uE7F4", 8)
    ];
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
    private static readonly string[] HubTileColors = ["#5B5BD6", "#C2552F", "#B7700F", "#138A6D", "#C0344F", "#475569", "#2F80ED", "#8B67E6"];
    private bool _screenLocked;
    private Grid? _lockOverlay;
    private int _unlockFailures;
    private long _unlockBlockedUntil;
    private Border? _readOnlyBanner;
    private bool _watchingPower;
    private Border? _updateBanner;
    private Popup? _tipPopup;
    private SocialIdentity? _identity;
    private DispatcherTimer? _socialTimer;
    private bool _socialBusy;
    private bool _prekeyPublished;
    private int _socialUnread;
    private int _socialInvites;
    private int _socialRequests;
    private int _chatUnread;
    private Window? _friendsWindow;
    private Action? _friendsRefresh;
    private Window? _chatWindow;
    private Action? _chatRefresh;
    private long _chatLastId;
    private string? _chatRoom;
    private bool _marksBusy;
    private Action? _marksRefresh;
    private static readonly Dictionary<string, (string Kk, string En)> SocialLabels = new()
    {
        ["Друзья"] = ("Достар", "Friends"), ["Чат проекта"] = ("Жоба чаты", "Project chat"), ["Совместная работа"] = ("Бірлескен жұмыс", "Collaboration"),
        ["Облако"] = ("Бұлт", "Cloud"), ["Отправить"] = ("Жіберу", "Send"),
    };
    private Task<StatisticsResult>? _statisticsTask;
    private long _statisticsRequest;
    private ProjectData? _statisticsProject;
    private int _statStagger;
    private DispatcherTimer? _statTimer;
    private static readonly string[] ActColorKeys = ["Accent", "ChartTeal", "ChartAmber", "ChartPink"];
    private Popup? _headingPopup;
    private System.Windows.Controls.ListBox? _headingChoices;
    private TextBlock? _headingStage;
    private string? _dismissedHeading;
    private bool _acceptingHint;
    private bool _inspecting;
    private bool _fitQueued;
    private ProjectData? _timingProject;
    private Point _sceneDragOrigin;
    private string? _sceneDragId;
    private double _playheadSeconds;
    private double _lastElapsed;
    private bool _timelineResizing;
    private bool _timelineLayoutPending;
    private bool _scrubbing;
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
    private const string TipCraft = "Сценарий";
    private const string TipApp = "ValvoLor";
    private const string TipRest = "Передышка";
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
    private static readonly Random TipRandom = new();
    private long _lastWritingTick;
    private long _breakSnoozedUntil;
    private double _activeWritingSeconds;
    private const double BreakAfterSeconds = 3000d;
    private const double BreakResetIdleSeconds = 300d;
    private static readonly (string Label, string Hint, BreathStep[] Steps)[] BreathPatterns =
    [
        ("Спокойное 4–6", "Выдох длиннее вдоха — это успокаивает.", [new("Вдох", 4, 1), new("Выдох", 6, -1)]),
        ("Квадрат 4–4–4–4", "Ровный счёт собирает внимание.", [new("Вдох", 4, 1), new("Пауза", 4, 0), new("Выдох", 4, -1), new("Пауза", 4, 0)]),
        ("Расслабление 4–7–8", "Долгая пауза и медленный выдох.", [new("Вдох", 4, 1), new("Пауза", 7, 0), new("Выдох", 8, -1)]),
    ];
    private static readonly (string, string)[] WhatsNewItems =
    [
        ("Новые настройки", "Без задержек и с плавными переходами между разделами."),
        ("Окно «Проекты»", "При запуске: недавние сценарии, новый сценарий, демо и открытие из облака."),
        ("Меньше памяти", "ValvoLor бережнее расходует память; исправлен совет дня."),
        ("Музыка убрана", "Зато внутри — секрет.")
    ];
    private string? _privatePassword;
    private const double SidebarWidth = 228d;
    private const double SidebarCompactWidth = 208d;
    private const double InspectorWidth = 248d;
    private const double TitleBarHeight = 40d;
    private const double CommandBarHeight = 40d;
    private const double StatusBarHeight = 26d;
    private const double EditorToolbarHeight = 46d;
    private WorkDay? _workday;
    private ProjectData? _workBaselineProject;
    private int _workdayTicks;
    private static readonly CultureInfo ReportCulture = CultureInfo.GetCultureInfo("ru-RU");
    private Window? _previewWindow;
    private ScrollViewer? _previewScroll;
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
    private long _revision;
    private bool _refreshingSceneCards;
    private bool _sizingEditor;
    private const uint SND_ASYNC = 1u;
    private const uint SND_NODEFAULT = 2u;
    private const uint SND_MEMORY = 4u;
    private byte[]? _tapBytes;
    private byte[]? _spaceBytes;
    private byte[]? _returnBytes;
    private GCHandle _tapHandle;
    private GCHandle _spaceHandle;
    private GCHandle _returnHandle;
    private volatile bool _soundThreadStop;
    private long _lastKeyDownSoundTick;
    private bool _isTypewriterScrolling;
    private long _lastGlideTick;
    private bool _typewriterQueued;
    private bool _typewriterNeedsCenter;
    private Paragraph? _focusParaRef;
    private double _focusParaZoom;
    private double _focusParaWidth;
    private Rect _focusParaStart;
    private Rect _focusParaEnd;
    private static readonly string[] ExportExtensions = ExportGroups.SelectMany(g => g.Item2).Select(f => f.Extension).ToArray();
    private SceneData? _current;
    private string? _filePath;
    private bool _updatingType;
    private BlockKind? _lastSyncedBlockKind;
    private bool _autoFormatting;
    private bool _smartEnterCommand;
    private bool _dirty;
    private static readonly string[] PhaseNames = ["Акт I", "Акт II", "Акт III", "Эпилог"];
    private static readonly string[] PhaseColors;
    private static readonly string[] StripeColors = ["#5B5BD6", "#14B8A6", "#F59E0B", "#EC4899"];
    private static readonly System.Text.Json.JsonSerializerOptions JsonOptions = ProjectStorage.Options;
    private int _previousParagraphCount;
    private bool _closing;
    private long _scriptRevision;
    private int _inspectorTab;
    private bool _smartIntroPending;
    private bool _renderingTimeline;
    private bool _saving;
    private int _recoveryGeneration;
    private int _recoveryBusy;

    [DllImport("winmm.dll", EntryPoint = "PlaySound")]
    private static extern bool PlaySound(nint pszSound, nint hmod, uint fdwSound);

    private void AccountButton_Click(object sender, RoutedEventArgs e)
    {
        var account = Account.Current;
        if (account == null)
        {
            ShowSignIn(false, false, false);
            return;
        }
        var menu = new ContextMenu { PlacementTarget = AccountButton, Placement = PlacementMode.Bottom };

        var identity = new DockPanel { Margin = new Thickness(2, 2, 2, 4) };
        var avatar = AccountAvatar(account, 38, AccountIsPro);
        avatar.Margin = new Thickness(0, 0, 12, 0);
        avatar.VerticalAlignment = System.Windows.VerticalAlignment.Top;
        DockPanel.SetDock(avatar, Dock.Left);
        identity.Children.Add(avatar);
        var text = new StackPanel();
        var nameRow = new StackPanel { Orientation = Orientation.Horizontal };
        nameRow.Children.Add(UiText(account.Display, 13, false, true));
        var plan = PlanPill(AccountIsPro);
        plan.Margin = new Thickness(8, 0, 0, 0);
        nameRow.Children.Add(plan);
        text.Children.Add(nameRow);
        if (account.Email.Length > 0 && account.Email != account.Display)
            text.Children.Add(UiText(account.Email, 11.5, true, false));
        text.Children.Add(UiText(TranslateUi("Вход через", false) + " " + account.ProviderName, 11.5, true, false));
        text.Children.Add(UiText(PlanLine(account), 11.5, false, true));
        identity.Children.Add(text);

        var header = new MenuItem { Header = identity };
        header.Click += (_, _) => ShowAccountWindow();
        menu.Items.Add(header);
        menu.Items.Add(new Separator());

        var myAccount = new MenuItem { Header = TranslateUi("Мой аккаунт…", false), FontWeight = FontWeights.SemiBold };
        myAccount.Click += (_, _) => ShowAccountWindow();
        menu.Items.Add(myAccount);

        var cloud = new MenuItem { Header = TranslateUi("Облако", false) + "…" };
        cloud.Click += (_, _) => OpenFromCloudWindow();
        menu.Items.Add(cloud);
        _ = FillCloudItemAsync(cloud);

        var planItem = new MenuItem { Header = TranslateUi("Тариф и лимиты…", false) };
        planItem.Click += (_, _) => ShowPlanWindow();
        menu.Items.Add(planItem);

        var checkPlan = new MenuItem { Header = TranslateUi("Проверить тариф", false) };
        checkPlan.Click += async (_, _) => await RefreshPlanAsync(true, false);
        menu.Items.Add(checkPlan);

        var signOut = new MenuItem { Header = TranslateUi("Выйти из аккаунта", false) };
        signOut.Click += (_, _) => SignOutAccount();
        menu.Items.Add(signOut);

        AccountButton.ContextMenu = menu;
        menu.IsOpen = true;
    }

    private async Task FillCloudItemAsync(MenuItem item)
    {
        try
        {
            CloudDrive.Space space = await CloudDrive.UsageAsync(CancellationToken.None);
            item.Header = CloudLine(space) + "…";
        }
        catch (Exception error) when (error is CloudException or HttpRequestException or TaskCanceledException)
        {
        }
    }

    private void SignIn_Click(object sender, RoutedEventArgs e)
    {
        ShowSignIn(false, false, false);
    }

    private void SignOutAccount()
    {
        if (ShowModernDialog("Выйти из аккаунта",
                "ValvoLor забудет аккаунт на этом компьютере. Сценарии и настройки останутся на месте, а ValvoLor Pro вернётся, когда вы снова войдёте.",
                MessageBoxButton.YesNo, MessageBoxImage.Question, "Выйти", "Отмена") != MessageBoxResult.Yes)
            return;
        string session = Account.Current?.Session ?? "";
        Account.SignOut();
        AvatarStore.Clear();
        Usage.ApplyServerPlan(false);
        CloudAccount.SignOutAsync(session);
        UpdateAccountButton();
    }

    private string PlanLine(AccountInfo account)
    {
        if (!CloudAccount.CachedPro(account))
            return TranslateUi("Бесплатный тариф", false);
        DateTimeOffset? until = CloudAccount.CachedProUntil(account);
        if (!until.HasValue)
            return TranslateUi("ValvoLor Pro навсегда", false);
        string culture = _settings.UiLanguage switch
        {
            "kk" => "kk-KZ",
            "en" => "en-US",
            _ => "ru-RU"
        };
        return TranslateUi("ValvoLor Pro до", false) + " " +
            until.Value.ToLocalTime().ToString("d MMMM yyyy", CultureInfo.GetCultureInfo(culture));
    }

    private void UpdateAccountButton()
    {
        if (!_loading && _project.Collab != null && (_collab == null) == Account.SignedIn)
        {
            if (Account.SignedIn) StartCollabIfShared();
            else StopCollab();
        }
        CloudOnSignIn();
        EnsureSocialPolling();     // friends badge: starts after sign-in, stops after sign-out
        if (AccountButton == null) return;
        var account = Account.Current;
        AccountButton.Visibility = Visibility.Visible;
        if (account == null)
        {
            var icon = new TextBlock
            {
                Text = "\uE77B",
                FontFamily = new System.Windows.Media.FontFamily("Segoe Fluent Icons, Segoe MDL2 Assets"),
                FontSize = 16,
                HorizontalAlignment = System.Windows.HorizontalAlignment.Center,
                VerticalAlignment = System.Windows.VerticalAlignment.Center
            };
            icon.SetResourceReference(TextBlock.ForegroundProperty, "PrimaryText");
            AccountButton.Content = icon;
            AccountButton.ToolTip = TranslateUi("Войти через Google или Apple", false);
            return;
        }
        AccountButton.Content = AccountAvatar(account, 26, AccountIsPro);
        AccountButton.ToolTip = account.Display
            + (account.Email.Length > 0 ? "\n" + account.Email : "")
            + "\n" + (AccountIsPro ? "ValvoLor Pro" : TranslateUi("Бесплатный тариф", false));
    }

    private void OfferSignInOnce(bool preview, bool afterWelcome = false)
    {
        if (Account.SignedIn || _settings.SignInOffered && !preview) return;
        if (!AuthConfig.AnyEnabled && !preview && !afterWelcome) return;
        ShowSignIn(true, preview, false);
    }
}
