using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace ValvoLor
{
    // Чат общей сессии: история — послойно по эпохам (пережившее смену ключа хранится отдельно),
    // ссылки на сцены зашифрованы наравне с текстом (сервер не узнаёт, о какой сцене речь).
    public partial class MainWindow
    {
        // Имя файла разговора: сменился ключ — отдельный файл, старые ключи ещё читают старые слои.
        string ChatFile(byte[] secret) => StoryStore.CollabChatMarkerFile(StoryStore.SecretFingerprint(secret));

        // Цвета имён в разговоре — как у курсоров сцен
        static readonly string[] CollabColors = ["#B45C1E", "#2F6FB1", "#6A4C93", "#1F7A5A"];

        // Одна строка разговора: владелец ключа, автор, момент, текст либо метка нечитаемости.
        record ChatLine(Guid Owner, int User, long At, string Text, bool Unreadable, string Scene);
    }
}
