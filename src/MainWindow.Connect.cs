using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Media;

namespace ValvoLor
{
    public partial class MainWindow : Window, IComponentConnector, IStyleConnector
    {
        [GeneratedCode("PresentationBuildTasks", "10.0.12.0")]
        [EditorBrowsable(EditorBrowsableState.Never)]
        [DebuggerNonUserCode]
        void IComponentConnector.Connect(int connectionId, object target)
        {
            switch (connectionId)
            {
            case 1:
                ((MainWindow)target).Loaded += this.Window_Loaded;
                ((MainWindow)target).Closing += this.Window_Closing;
                ((MainWindow)target).PreviewKeyDown += this.Window_PreviewKeyDown;
                ((MainWindow)target).SourceInitialized += this.Window_SourceInitialized;
                ((MainWindow)target).SizeChanged += this.Window_SizeChanged;
                ((MainWindow)target).StateChanged += this.Window_StateChanged;
                break;
            case 2:
                this.ShellGrid = (Grid)target;
                break;
            case 3:
                this.TitleBarPanel = (Grid)target;
                this.TitleBarPanel.MouseLeftButtonDown += this.TitleBar_MouseLeftButtonDown;
                break;
            case 4:
                this.ProjectTitle = (Button)target;
                ((ButtonBase)this.ProjectTitle).Click += this.RenameProject_Click;
                break;
            case 5:
                this.HeaderScenePill = (TextBlock)target;
                break;
            case 6:
                ((ButtonBase)(Button)target).Click += this.Minimize_Click;
                break;
            case 7:
                this.MaximizeButton = (Button)target;
                ((ButtonBase)this.MaximizeButton).Click += this.Maximize_Click;
                break;
            case 8:
                ((ButtonBase)(Button)target).Click += this.Close_Click;
                break;
            case 9:
                this.TopCommandPanel = (Border)target;
                break;
            case 10:
                this.UpdateBadge = (Button)target;
                ((ButtonBase)this.UpdateBadge).Click += this.UpdateBadge_Click;
                break;
            case 11:
                this.UpdateBadgeText = (TextBlock)target;
                break;
            case 12:
                this.SaveState = (TextBlock)target;
                break;
            case 13:
                ((ButtonBase)(Button)target).Click += this.Preview_Click;
                break;
            case 14:
                this.TipsButton = (Button)target;
                ((ButtonBase)this.TipsButton).Click += this.TipsButton_Click;
                break;
            case 15:
                this.TipsDot = (Border)target;
                break;
            case 16:
                ((ButtonBase)(Button)target).Click += this.Settings_Click;
                break;
            case 17:
                this.AccountButton = (Button)target;
                ((ButtonBase)this.AccountButton).Click += this.AccountButton_Click;
                break;
            case 18:
                ((ButtonBase)(Button)target).Click += this.Export_Click;
                break;
            case 19:
                ((MenuItem)target).Click += this.NewProject_Click;
                break;
            case 20:
                ((MenuItem)target).Click += this.OpenProject_Click;
                break;
            case 21:
                ((MenuItem)target).Click += this.JoinCollab_Click;
                break;
            case 22:
                ((MenuItem)target).Click += this.Cloud_Click;
                break;
            case 23:
                ((MenuItem)target).Click += this.SaveProject_Click;
                break;
            case 24:
                ((MenuItem)target).Click += this.SaveAs_Click;
                break;
            case 25:
                ((MenuItem)target).Click += this.Export_Click;
                break;
            case 26:
                ((MenuItem)target).Click += this.Preview_Click;
                break;
            case 27:
                ((MenuItem)target).Click += this.TitlePage_Click;
                break;
            case 28:
                ((MenuItem)target).Click += this.ExportPdf_Click;
                break;
            case 29:
                ((MenuItem)target).Click += this.ExportText_Click;
                break;
            case 30:
                ((MenuItem)target).Click += this.Close_Click;
                break;
            case 31:
                this.RecentFilesMenu = (MenuItem)target;
                break;
            case 32:
                ((MenuItem)target).Click += this.ImportCenter_Click;
                break;
            case 33:
                ((MenuItem)target).Click += this.ImportCenter_Click;
                break;
            case 34:
                ((MenuItem)target).Click += this.ExportFdx_Click;
                break;
            case 35:
                ((MenuItem)target).Click += this.History_Click;
                break;
            case 36:
                ((MenuItem)target).Click += this.CreateManualVersion_Click;
                break;
            case 37:
                this.UndoMenuItem = (MenuItem)target;
                this.UndoMenuItem.Click += this.UndoProject_Click;
                break;
            case 38:
                this.RedoMenuItem = (MenuItem)target;
                this.RedoMenuItem.Click += this.RedoProject_Click;
                break;
            case 39:
                this.AutoCorrectMenuItem = (MenuItem)target;
                this.AutoCorrectMenuItem.Click += this.AutoCorrectMenuItem_Click;
                break;
            case 40:
                ((MenuItem)target).Click += this.Navigate_Click;
                break;
            case 41:
                ((MenuItem)target).Click += this.Navigate_Click;
                break;
            case 42:
                ((MenuItem)target).Click += this.Navigate_Click;
                break;
            case 43:
                ((MenuItem)target).Click += this.Navigate_Click;
                break;
            case 44:
                ((MenuItem)target).Click += this.ZoomIn_Click;
                break;
            case 45:
                ((MenuItem)target).Click += this.ZoomOut_Click;
                break;
            case 46:
                this.EditorFullscreenMenuItem = (MenuItem)target;
                this.EditorFullscreenMenuItem.Click += this.EditorFullscreen_Click;
                break;
            case 47:
                ((MenuItem)target).Click += this.Navigate_Click;
                break;
            case 48:
                ((MenuItem)target).Click += this.Navigate_Click;
                break;
            case 49:
                this.TypewriterMenuItem = (MenuItem)target;
                this.TypewriterMenuItem.Click += this.TypewriterMode_Click;
                break;
            case 50:
                ((MenuItem)target).Click += this.GoToScene_Click;
                break;
            case 51:
                ((MenuItem)target).Click += this.SmartFormatScene_Click;
                break;
            case 52:
                ((MenuItem)target).Click += this.SyncCharacters_Click;
                break;
            case 53:
                ((MenuItem)target).Click += this.DuplicateScene_Click;
                break;
            case 54:
                ((MenuItem)target).Click += this.MergeScene_Click;
                break;
            case 55:
                ((MenuItem)target).Click += this.Bookmark_Click;
                break;
            case 56:
                ((MenuItem)target).Click += this.NextBookmark_Click;
                break;
            case 57:
                ((MenuItem)target).Click += this.TitlePage_Click;
                break;
            case 58:
                ((MenuItem)target).Click += this.AddScene_Click;
                break;
            case 59:
                ((MenuItem)target).Click += this.EditScene_Click;
                break;
            case 60:
                ((MenuItem)target).Click += this.DeleteScene_Click;
                break;
            case 61:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 62:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 63:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 64:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 65:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 66:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 67:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 68:
                ((MenuItem)target).Click += this.CommandPalette_Click;
                break;
            case 69:
                ((MenuItem)target).Click += this.Navigate_Click;
                break;
            case 70:
                ((MenuItem)target).Click += this.ToggleSmartAdvisor_Click;
                break;
            case 71:
                ((MenuItem)target).Click += this.AddCharacter_Click;
                break;
            case 72:
                ((MenuItem)target).Click += this.Meditation_Click;
                break;
            case 73:
                ((MenuItem)target).Click += this.WorkdayReport_Click;
                break;
            case 74:
                ((MenuItem)target).Click += this.Collab_Click;
                break;
            case 75:
                this.FriendsMenuItem = (MenuItem)target;
                this.FriendsMenuItem.Click += this.Friends_Click;
                break;
            case 76:
                this.ProjectChatMenuItem = (MenuItem)target;
                this.ProjectChatMenuItem.Click += this.ProjectChat_Click;
                break;
            case 77:
                this.MarksMenuItem = (MenuItem)target;
                this.MarksMenuItem.Click += this.Marks_Click;
                break;
            case 78:
                ((MenuItem)target).Click += this.Protection_Click;
                break;
            case 79:
                ((MenuItem)target).Click += this.LockScreen_Click;
                break;
            case 80:
                ((MenuItem)target).Click += this.Plan_Click;
                break;
            case 81:
                ((MenuItem)target).Click += this.SignIn_Click;
                break;
            case 82:
                ((MenuItem)target).Click += this.CheckUpdates_Click;
                break;
            case 83:
                ((MenuItem)target).Click += this.About_Click;
                break;
            case 84:
                ((MenuItem)target).Click += this.Settings_Click;
                break;
            case 85:
                ((MenuItem)target).Click += this.Hotkeys_Click;
                break;
            case 86:
                ((MenuItem)target).Click += this.OpenLog_Click;
                break;
            case 87:
                ((MenuItem)target).Click += this.ReportBug_Click;
                break;
            case 88:
                this.BodyGrid = (Grid)target;
                break;
            case 89:
                ((FrameworkElement)(Grid)target).SizeChanged += this.EditorArea_SizeChanged;
                break;
            case 90:
                this.EditorPanel = (Grid)target;
                break;
            case 91:
                this.FloatingEditorToolbar = (Border)target;
                break;
            case 92:
                ((ButtonBase)(Button)target).Click += this.UndoProject_Click;
                break;
            case 93:
                ((ButtonBase)(Button)target).Click += this.RedoProject_Click;
                break;
            case 94:
                ((ButtonBase)(Button)target).Click += this.PreviousTimelineScene_Click;
                break;
            case 95:
                ((ButtonBase)(Button)target).Click += this.NextTimelineScene_Click;
                break;
            case 96:
                this.BlockType = (ComboBox)target;
                ((Selector)this.BlockType).SelectionChanged += this.BlockType_SelectionChanged;
                break;
            case 97:
                this.InsertCharacterMenu = (MenuItem)target;
                break;
            case 98:
                this.FormattingButtons = (Border)target;
                break;
            case 99:
                ((ButtonBase)(Button)target).Click += this.Bold_Click;
                break;
            case 100:
                ((ButtonBase)(Button)target).Click += this.Italic_Click;
                break;
            case 101:
                ((ButtonBase)(Button)target).Click += this.Underline_Click;
                break;
            case 102:
                this.QuickBlockButtons = (Border)target;
                break;
            case 103:
                this.SmartFormatToolbarBtn = (Button)target;
                ((ButtonBase)this.SmartFormatToolbarBtn).Click += this.SmartFormatScene_Click;
                break;
            case 104:
                this.ToolbarBookmarkButton = (Button)target;
                ((ButtonBase)this.ToolbarBookmarkButton).Click += this.Bookmark_Click;
                break;
            case 105:
                this.ToolbarTypewriterButton = (Button)target;
                ((ButtonBase)this.ToolbarTypewriterButton).Click += this.ToolbarTypewriter_Click;
                break;
            case 106:
                this.ToggleInspectorButton = (Button)target;
                ((ButtonBase)this.ToggleInspectorButton).Click += this.ToggleInspector_Click;
                break;
            case 107:
                ((ButtonBase)(Button)target).Click += this.EditScene_Click;
                break;
            case 108:
                ((ButtonBase)(Button)target).Click += this.EditorFullscreen_Click;
                break;
            case 109:
                this.EditorScroll = (ScrollViewer)target;
                break;
            case 110:
                this.EditorPaperHost = (Grid)target;
                break;
            case 111:
                this.EditorPaper = (Border)target;
                break;
            case 112:
                this.BlockMarginTag = (TextBlock)target;
                break;
            case 113:
                this.BlockMarginShift = (TranslateTransform)target;
                break;
            case 114:
                this.BlockMarginBar = (Border)target;
                break;
            case 115:
                this.BlockMarginBarShift = (TranslateTransform)target;
                break;
            case 116:
                this.PaperNumber = (TextBlock)target;
                break;
            case 117:
                this.ScriptEditor = (RichTextBox)target;
                ((TextBoxBase)this.ScriptEditor).TextChanged += this.ScriptEditor_TextChanged;
                ((TextBoxBase)this.ScriptEditor).SelectionChanged += this.ScriptEditor_SelectionChanged;
                this.ScriptEditor.PreviewKeyDown += this.ScriptEditor_PreviewKeyDown;
                this.ScriptEditor.AddHandler(DataObject.PastingEvent, new DataObjectPastingEventHandler(this.ScriptEditor_Pasting));
                ((FrameworkElement)this.ScriptEditor).ContextMenuOpening += this.ScriptEditor_ContextMenuOpening;
                break;
            case 118:
                ((MenuItem)target).Click += this.UndoProject_Click;
                break;
            case 119:
                ((MenuItem)target).Click += this.RedoProject_Click;
                break;
            case 120:
                ((MenuItem)target).Click += this.SmartFormatScene_Click;
                break;
            case 121:
                this.MarkColorMenu = (MenuItem)target;
                break;
            case 122:
                this.MarkRemoveMenu = (MenuItem)target;
                this.MarkRemoveMenu.Click += this.MarkRemove_Click;
                break;
            case 123:
                this.PlaybackHighlight = (Grid)target;
                break;
            case 124:
                this.PlaybackHighlightShift = (TranslateTransform)target;
                break;
            case 125:
                this.PlaybackProgressScale = (ScaleTransform)target;
                break;
            case 126:
                this.BreakToast = (Border)target;
                break;
            case 127:
                this.BreakToastShift = (TranslateTransform)target;
                break;
            case 128:
                this.FullscreenToolbar = (Border)target;
                this.FullscreenToolbar.MouseEnter += this.FullscreenToolbar_MouseEnter;
                break;
            case 129:
                ((ButtonBase)(Button)target).Click += this.PreviousTimelineScene_Click;
                break;
            case 130:
                this.FullscreenScenePill = (Button)target;
                ((ButtonBase)this.FullscreenScenePill).Click += this.GoToScene_Click;
                break;
            case 131:
                ((ButtonBase)(Button)target).Click += this.NextTimelineScene_Click;
                break;
            case 132:
                this.FullscreenBlockButton = (Button)target;
                ((ButtonBase)this.FullscreenBlockButton).Click += this.FullscreenCycleBlock_Click;
                break;
            case 133:
                this.FullscreenFocusQuickBtn = (Button)target;
                ((ButtonBase)this.FullscreenFocusQuickBtn).Click += this.ToolbarTypewriter_Click;
                break;
            case 134:
                this.FullscreenToolsButton = (Button)target;
                ((ButtonBase)this.FullscreenToolsButton).Click += this.FullscreenToolsButton_Click;
                break;
            case 135:
                this.FullscreenToolsMenu = (ContextMenu)target;
                break;
            case 136:
                ((MenuItem)target).Click += this.SaveProject_Click;
                break;
            case 137:
                ((MenuItem)target).Click += this.SmartFormatScene_Click;
                break;
            case 138:
                ((MenuItem)target).Click += this.EditScene_Click;
                break;
            case 139:
                ((MenuItem)target).Click += this.Preview_Click;
                break;
            case 140:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 141:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 142:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 143:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 144:
                ((MenuItem)target).Click += this.SetType_Click;
                break;
            case 148:
                this.FullscreenTypewriterMenuItem = (MenuItem)target;
                this.FullscreenTypewriterMenuItem.Click += this.FullscreenTypewriter_Click;
                break;
            case 149:
                this.FullscreenAutoCorrectMenuItem = (MenuItem)target;
                this.FullscreenAutoCorrectMenuItem.Click += this.FullscreenAutoCorrect_Click;
                break;
            case 150:
                ((MenuItem)target).Click += this.Export_Click;
                break;
            case 151:
                ((MenuItem)target).Click += this.Settings_Click;
                break;
            case 152:
                ((MenuItem)target).Click += this.ExitFullscreenMenu_Click;
                break;
            case 153:
                ((ButtonBase)(Button)target).Click += this.ExitFullscreenMenu_Click;
                break;
            case 154:
                this.TypewriterFocusOverlay = (Canvas)target;
                break;
            case 155:
                this.TypewriterShadeTop = (Border)target;
                break;
            case 156:
                this.TypewriterShadeBottom = (Border)target;
                break;
            case 157:
                this.TypewriterParagraphBar = (Border)target;
                break;
            case 158:
                this.TypewriterCurrentLine = (Border)target;
                break;
            case 159:
                this.TypewriterCarriageBar = (Border)target;
                break;
            case 160:
                this.TypewriterRightBar = (Border)target;
                break;
            case 161:
                this.TypewriterFocusBadge = (Border)target;
                break;
            case 162:
                this.FocusGoalTrack = (Border)target;
                break;
            case 163:
                this.FocusGoalBar = (Border)target;
                break;
            case 164:
                this.FocusGoalScale = (ScaleTransform)target;
                break;
            case 165:
                this.FocusPulseDot = (Border)target;
                break;
            case 166:
                this.TypewriterHudDetail = (TextBlock)target;
                break;
            case 167:
                this.TypewriterSessionText = (TextBlock)target;
                break;
            case 168:
                this.TypewriterSoundBtn = (Button)target;
                ((ButtonBase)this.TypewriterSoundBtn).Click += this.ToggleTypewriterSound_Click;
                break;
            case 169:
                ((ButtonBase)(Button)target).Click += this.ToolbarTypewriter_Click;
                break;
            case 170:
                this.EditorSceneTitle = (TextBlock)target;
                break;
            case 171:
                this.SceneRuntime = (TextBlock)target;
                break;
            case 172:
                this.BoardPanel = (Grid)target;
                break;
            case 173:
                ((ButtonBase)(Button)target).Click += this.AddScene_Click;
                break;
            case 174:
                this.BoardSearch = (TextBox)target;
                ((TextBoxBase)this.BoardSearch).TextChanged += this.BoardSearch_TextChanged;
                break;
            case 175:
                this.BoardCards = (StackPanel)target;
                break;
            case 176:
                this.CharactersPanel = (Grid)target;
                break;
            case 177:
                ((ButtonBase)(Button)target).Click += this.AddCharacter_Click;
                break;
            case 178:
                ((ButtonBase)(Button)target).Click += this.SyncCharacters_Click;
                break;
            case 179:
                this.CharacterCards = (StackPanel)target;
                break;
            case 180:
                this.NotesPanel = (Grid)target;
                break;
            case 181:
                this.ProjectNotes = (TextBox)target;
                ((TextBoxBase)this.ProjectNotes).TextChanged += this.ProjectNotes_TextChanged;
                break;
            case 182:
                this.SearchPanel = (Grid)target;
                break;
            case 183:
                this.SearchText = (TextBox)target;
                ((TextBoxBase)this.SearchText).TextChanged += this.SearchText_TextChanged;
                break;
            case 184:
                ((ButtonBase)(Button)target).Click += this.RunSearch_Click;
                break;
            case 185:
                this.ReplaceText = (TextBox)target;
                break;
            case 186:
                ((ButtonBase)(Button)target).Click += this.ReplaceOne_Click;
                break;
            case 187:
                ((ButtonBase)(Button)target).Click += this.ReplaceAll_Click;
                break;
            case 188:
                this.CaseSensitive = (CheckBox)target;
                ((ButtonBase)this.CaseSensitive).Click += this.SearchOptions_Click;
                break;
            case 189:
                this.WholeWord = (CheckBox)target;
                ((ButtonBase)this.WholeWord).Click += this.SearchOptions_Click;
                break;
            case 190:
                this.SearchResults = (ListBox)target;
                this.SearchResults.MouseDoubleClick += this.SearchResults_MouseDoubleClick;
                break;
            case 191:
                ((ButtonBase)(Button)target).Click += this.OpenSearchResult_Click;
                break;
            case 192:
                this.SearchSummary = (TextBlock)target;
                break;
            case 193:
                this.MaterialsPanel = (Grid)target;
                break;
            case 194:
                this.MaterialChoice = (ComboBox)target;
                ((Selector)this.MaterialChoice).SelectionChanged += this.MaterialChoice_Changed;
                break;
            case 195:
                ((ButtonBase)(Button)target).Click += this.MaterialTemplate_Click;
                break;
            case 196:
                ((ButtonBase)(Button)target).Click += this.MaterialImport_Click;
                break;
            case 197:
                ((ButtonBase)(Button)target).Click += this.MaterialExport_Click;
                break;
            case 198:
                this.MaterialHint = (TextBlock)target;
                break;
            case 199:
                this.MaterialEditor = (TextBox)target;
                ((TextBoxBase)this.MaterialEditor).TextChanged += this.MaterialEditor_TextChanged;
                break;
            case 200:
                this.OutlineFromScenesButton = (Button)target;
                ((ButtonBase)this.OutlineFromScenesButton).Click += this.OutlineFromScenes_Click;
                break;
            case 201:
                this.MaterialCount = (TextBlock)target;
                break;
            case 202:
                this.StoryboardPanel = (Grid)target;
                break;
            case 203:
                this.StoryboardScroll = (ScrollViewer)target;
                break;
            case 204:
                this.StoryboardHost = (StackPanel)target;
                break;
            case 205:
                this.AIPanel = (Grid)target;
                break;
            case 206:
                this.AIScroll = (ScrollViewer)target;
                break;
            case 207:
                this.AIHost = (StackPanel)target;
                break;
            case 208:
                this.StatsPanel = (Grid)target;
                break;
            case 209:
                ((ButtonBase)(Button)target).Click += this.ExportStats_Click;
                break;
            case 210:
                this.StatsScroll = (ScrollViewer)target;
                break;
            case 211:
                this.StatsContent = (StackPanel)target;
                break;
            case 212:
                this.RightPanel = (Border)target;
                break;
            case 213:
                ((ButtonBase)(Button)target).Click += this.ToggleInspector_Click;
                break;
            case 214:
                this.InspectorTabHost = (Grid)target;
                break;
            case 215:
                this.InspectorTabIndicator = (Border)target;
                break;
            case 216:
                this.InspectorTabShift = (TranslateTransform)target;
                break;
            case 217:
                this.SceneCardsTab = (Button)target;
                ((ButtonBase)this.SceneCardsTab).Click += this.SceneCardsTab_Click;
                break;
            case 218:
                this.SceneSmartTab = (Button)target;
                ((ButtonBase)this.SceneSmartTab).Click += this.SceneSmartTab_Click;
                break;
            case 219:
                this.SceneNotesTab = (Button)target;
                ((ButtonBase)this.SceneNotesTab).Click += this.SceneNotesTab_Click;
                break;
            case 220:
                this.SceneCardsScroll = (Border)target;
                break;
            case 221:
                this.InspectorTitle = (TextBox)target;
                ((TextBoxBase)this.InspectorTitle).TextChanged += this.InspectorText_Changed;
                break;
            case 222:
                this.InspectorSummary = (TextBox)target;
                ((TextBoxBase)this.InspectorSummary).TextChanged += this.InspectorText_Changed;
                break;
            case 223:
                this.InspectorAct = (ComboBox)target;
                ((Selector)this.InspectorAct).SelectionChanged += this.InspectorChoice_Changed;
                break;
            case 224:
                this.InspectorStatus = (ComboBox)target;
                ((Selector)this.InspectorStatus).SelectionChanged += this.InspectorChoice_Changed;
                break;
            case 225:
                this.InspectorColors = (ContentControl)target;
                break;
            case 226:
                this.InspectorRuntime = (TextBlock)target;
                break;
            case 227:
                this.InspectorTimingHint = (TextBlock)target;
                break;
            case 228:
                ((ButtonBase)(Button)target).Click += this.ManualTiming_Click;
                break;
            case 229:
                ((ButtonBase)(Button)target).Click += this.AutoTiming_Click;
                break;
            case 230:
                this.SceneCards = (ListBox)target;
                ((Selector)this.SceneCards).SelectionChanged += this.SceneCardList_SelectionChanged;
                this.SceneCards.MouseDoubleClick += this.SceneCardList_MouseDoubleClick;
                break;
            case 231:
                this.SceneSmartContainer = (Border)target;
                break;
            case 232:
                ((ButtonBase)(Button)target).Click += this.SmartFormatScene_Click;
                break;
            case 233:
                ((ButtonBase)(Button)target).Click += this.SyncCharacters_Click;
                break;
            case 234:
                this.SmartDiagnosticsList = (StackPanel)target;
                break;
            case 235:
                this.SceneNotesContainer = (Grid)target;
                break;
            case 236:
                this.SceneNotesTitle = (TextBlock)target;
                break;
            case 237:
                this.SceneNotes = (TextBox)target;
                ((TextBoxBase)this.SceneNotes).TextChanged += this.SceneNotes_TextChanged;
                break;
            case 238:
                ((ButtonBase)(Button)target).Click += this.AddCharacter_Click;
                break;
            case 239:
                this.SidebarCharacters = (StackPanel)target;
                break;
            case 240:
                this.TimelinePanel = (Border)target;
                break;
            case 241:
                this.CollapseTimelineButton = (Button)target;
                ((ButtonBase)this.CollapseTimelineButton).Click += this.CollapseTimeline_Click;
                break;
            case 242:
                ((ButtonBase)(Button)target).Click += this.TimelineZoomOut_Click;
                break;
            case 243:
                ((ButtonBase)(Button)target).Click += this.TimelineZoomIn_Click;
                break;
            case 244:
                ((ButtonBase)(Button)target).Click += this.FitTimeline_Click;
                break;
            case 245:
                ((ButtonBase)(Button)target).Click += this.MoveScene_Click;
                break;
            case 246:
                ((ButtonBase)(Button)target).Click += this.MoveScene_Click;
                break;
            case 247:
                this.TimelineDuration = (TextBlock)target;
                break;
            case 248:
                ((ButtonBase)(Button)target).Click += this.PreviousTimelineScene_Click;
                break;
            case 249:
                ((ButtonBase)(Button)target).Click += this.NextTimelineScene_Click;
                break;
            case 250:
                this.TimelinePlay = (Button)target;
                ((ButtonBase)this.TimelinePlay).Click += this.PlayTimeline_Click;
                break;
            case 251:
                ((ButtonBase)(Button)target).Click += this.StopTimeline_Click;
                break;
            case 252:
                this.TimelineTime = (TextBlock)target;
                ((UIElement)this.TimelineTime).MouseLeftButtonDown += this.TimelineTime_Click;
                break;
            case 253:
                this.PlaybackSpeed = (ComboBox)target;
                break;
            case 254:
                this.TimelineTracks = (Grid)target;
                break;
            case 255:
                this.TimelineScroll = (ScrollViewer)target;
                ((FrameworkElement)this.TimelineScroll).SizeChanged += this.TimelineScroll_SizeChanged;
                break;
            case 256:
                this.TimelineCanvas = (Canvas)target;
                ((UIElement)this.TimelineCanvas).DragOver += this.Timeline_DragOver;
                ((UIElement)this.TimelineCanvas).Drop += this.Timeline_Drop;
                break;
            case 257:
                ((ButtonBase)(Button)target).Click += this.ZoomOut_Click;
                break;
            case 258:
                this.ZoomStatus = (TextBlock)target;
                break;
            case 259:
                ((ButtonBase)(Button)target).Click += this.ZoomIn_Click;
                break;
            case 260:
                ((ButtonBase)(Button)target).Click += this.FitEditor_Click;
                break;
            case 261:
                this.PageStatus = (TextBlock)target;
                break;
            case 262:
                this.WordStatus = (TextBlock)target;
                break;
            case 263:
                this.CurrentBlockBadge = (TextBlock)target;
                break;
            case 264:
                this.WorkspaceRail = (Border)target;
                break;
            case 265:
                this.RailNavHost = (Grid)target;
                break;
            case 266:
                this.RailIndicator = (Border)target;
                break;
            case 267:
                this.RailIndicatorShift = (TranslateTransform)target;
                break;
            case 268:
                this.RailTiles = (UniformGrid)target;
                break;
            case 269:
                this.NavEditor = (Button)target;
                ((ButtonBase)this.NavEditor).Click += this.Navigate_Click;
                break;
            case 270:
                this.NavBoard = (Button)target;
                ((ButtonBase)this.NavBoard).Click += this.Navigate_Click;
                break;
            case 271:
                this.NavStoryboard = (Button)target;
                ((ButtonBase)this.NavStoryboard).Click += this.Navigate_Click;
                break;
            case 272:
                this.NavCharacters = (Button)target;
                ((ButtonBase)this.NavCharacters).Click += this.Navigate_Click;
                break;
            case 273:
                this.NavMaterials = (Button)target;
                ((ButtonBase)this.NavMaterials).Click += this.Navigate_Click;
                break;
            case 274:
                this.NavNotes = (Button)target;
                ((ButtonBase)this.NavNotes).Click += this.Navigate_Click;
                break;
            case 275:
                this.NavStats = (Button)target;
                ((ButtonBase)this.NavStats).Click += this.Navigate_Click;
                break;
            case 276:
                this.NavAI = (Button)target;
                ((ButtonBase)this.NavAI).Click += this.Navigate_Click;
                break;
            case 277:
                this.NavSearch = (Button)target;
                ((ButtonBase)this.NavSearch).Click += this.Navigate_Click;
                break;
            case 278:
                ((ButtonBase)(Button)target).Click += this.Settings_Click;
                break;
            case 279:
                this.LeftPanel = (Border)target;
                break;
            case 280:
                ((ButtonBase)(Button)target).Click += this.RenameProject_Click;
                break;
            case 281:
                this.SidebarTitle = (TextBlock)target;
                break;
            case 282:
                ((ButtonBase)(Button)target).Click += this.AddScene_Click;
                break;
            case 283:
                this.SceneFilterBox = (TextBox)target;
                ((TextBoxBase)this.SceneFilterBox).TextChanged += this.SceneFilterBox_TextChanged;
                break;
            case 284:
                this.SceneList = (ListBox)target;
                ((Selector)this.SceneList).SelectionChanged += this.SceneList_SelectionChanged;
                this.SceneList.PreviewMouseRightButtonDown += this.SceneList_PreviewMouseRightButtonDown;
                this.SceneList.PreviewMouseLeftButtonDown += this.SceneList_DragStart;
                this.SceneList.PreviewMouseMove += this.SceneList_DragMove;
                this.SceneList.DragOver += this.SceneList_DragOver;
                this.SceneList.Drop += this.SceneList_Drop;
                break;
            case 285:
                ((MenuItem)target).Click += this.EditScene_Click;
                break;
            case 286:
                ((MenuItem)target).Click += this.SceneColor_Click;
                break;
            case 287:
                ((MenuItem)target).Click += this.SmartFormatScene_Click;
                break;
            case 288:
                ((MenuItem)target).Click += this.MoveScene_Click;
                break;
            case 289:
                ((MenuItem)target).Click += this.MoveScene_Click;
                break;
            case 290:
                ((MenuItem)target).Click += this.DeleteScene_Click;
                break;
            case 291:
                ((MenuItem)target).Click += this.DuplicateScene_Click;
                break;
            case 292:
                this.ProjectStats = (TextBlock)target;
                break;
            default:
                this._contentLoaded = true;
                break;
            }
        }
    }
}
