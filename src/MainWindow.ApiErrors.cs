/*
 * Turns server and session failures into user feedback and keeps toolbar and menu state in step
 * with the open project. Board errors become a server code, then a translated log entry, an error
 * status, or, for a finished shared project, a teardown of the collaboration session.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace ValvoLor
{
    public partial class MainWindow
    {
        // LLM-ошибка: из Economy — готовый понятный текст; HTTP даём человекочитаемый класс.
        static string LlmError(Exception x) => Economy.ResolveError(x).Replace(" (console) (console)", " (console)");

        // Совместная сессия: соединение не дошло до сервера.
        static bool CollabNetworkError(Exception x) => x is HttpRequestException or TimeoutException
            or TaskCanceledException or OperationCanceledException
            or CollabClientException || CollabCrypto.IsLinkError(x);

        // Доска: любой код ответа сервера — через перевод кода; разбор ExtractErrorCode
        // архитектурно гарантирует наличие code у ApiException — фоллбеков на ex.Message нет.
        void HandleApiException(ApiException ex)
        {
            var code = CollabClient.ExtractErrorCode(ex.Body);
            // The key is resolved before any code is checked, so even KTOX_GONE needs a
            // translation key or this throws.
            var key = CollabClient.CodeKey(code) ?? throw new InvalidOperationException($"code {code} has no translation key");
            // A finished project tears down the session instead of showing a status message.
            if (code == "KTOX_GONE") { ReportCollabGone("call"); return; }
            var text = TranslateUi(key);
            // Version conflicts are only logged; any other code shows as an error status.
            if (code == "VERSION_CONFLICT") LogError(text);
            else SetStatus(text, true);
        }

        // «Проект окончен» — покой вместо модалки: сессия закрыта, доступа больше нет.
        void ReportCollabGone(string op)
        {
            // Without an active session there is nothing to close, so a repeated report shows no
            // second dialog.
            if (_collab == null) return;
            // The name is read before _collab is cleared because the dialog still needs it.
            var name = _collab.Project.DetachedName;
            LinksStore.Remove(_collab);
            _collab = null;
            _collabToken = null;
            // Fields are cleared first so the idle state and the social menu are rebuilt without
            // the session.
            IdleCollab();
            UpdateSocialMenu();
            MessageBox.Show(this, string.Format(TranslateUi("Владелец закрыл проект «{0}». Локальная копия остаётся — можно открыть через импорт ZIP."), name),
                TranslateInterface("MainWindow.MessageBox.Общий_проект"), MessageBoxButton.OK, MessageBoxImage.Information);
        }

        void SetStatus(string text, bool error = false)
        {
            StatusText.Text = TranslateUi(text);
            StatusText.Foreground = ThemeBrush(error ? "Danger" : "PrimaryText");
        }

        void StartProgress()
        {
            _progressTimer.Start();
        }

        void InitializeStatusDefaults()
        {
            _progressTimer.Tick += ProgressTimer_Tick;
        }

        void ProgressTimer_Tick(object sender, EventArgs e)
        {
        }

        void RefreshTopActionState()
        {
            ExportButton.IsEnabled = _current is not null;
            ExportLocalizationButton.IsEnabled = _current is not null;
            CrmButton.IsEnabled = _current is not null;
            RefreshBudgetLabel();
            // Saving needs unsaved changes; resetting needs at least one undo step.
            SaveScenesButton.IsEnabled = _current is not null && IsDirty;
            ResetScenesButton.IsEnabled = _current is not null && _undo.Count > 0;
            UpdateTranslationMenu();
            UpdateSocialMenu();
            MenuForge.IsEnabled = _current is not null && WritableProject(false);
            MenuReviewer.IsEnabled = _current is not null;
            MenuDirector.IsEnabled = _current is not null;
            MenuReviseRequest.IsEnabled = _current is not null;
            // Recovery reset is offered only when the project's folder holds a recovery record.
            MenuResetRecovery.IsEnabled = _current is not null
                && StoryStore.HasRecovery(StoryStore.ProjectFolder(_current.Id));
            RefreshStoryCaps();
        }
    }
}
