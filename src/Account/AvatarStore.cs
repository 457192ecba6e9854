/*
 * Keeps one avatar on disk and in memory, tied to one account by provider and subject, so it can
 * be drawn without the network. Load reads avatar.json and avatar.bin lazily once; Save, SetCrop
 * and Clear update memory and disk together and raise Changed. SyncAsync compares the account's
 * AvatarRev with the cached revision and fetches from AccountApi only when they differ. Disk
 * errors are logged or swallowed, leaving the in-memory copy as the source for this run.
 */
using System.IO;
using System.Text.Json;

namespace ValvoLor;

/// Кэш аватарки на диске. Одна на аккаунт — боковая панель рисует сразу, без сети.
public static class AvatarStore
{
    /// Папка на время тестов.
    public static string? FolderOverride { get; set; }
    static string Folder => FolderOverride ?? UserSettings.DataFolder;
    static string DataPath => Path.Combine(Folder, "avatar.bin");
    static string MetaPath => Path.Combine(Folder, "avatar.json");

    /// Аватарка сменилась.
    public static event Action? Changed;

    sealed class Meta
    {
        public string Account { get; set; } = "";
        public int Rev { get; set; }
        public string Mime { get; set; } = "";
        /// Обрезка, как её присылает сервер (строка <c>x,y,zoom</c>).
        public string Crop { get; set; } = "";
    }

    static Meta? _meta;
    static byte[]? _data;
    static bool _loaded;

    static void Load()
    {
        if (_loaded) return;
        // Set before reading, so a failed read is not retried on every call; the cache then stays
        // empty until Save.
        _loaded = true;
        try
        {
            if (File.Exists(MetaPath) && File.Exists(DataPath))
            {
                _meta = JsonSerializer.Deserialize<Meta>(File.ReadAllText(MetaPath));
                _data = File.ReadAllBytes(DataPath);
                // Drops the pair when the meta is null, the file is empty, or the bytes have no
                // PNG, JPEG or GIF signature.
                if (_meta == null || _data.Length == 0 || AvatarFile.Mime(_data).Length == 0)
                { _meta = null; _data = null; }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException)
        { _meta = null; _data = null; }
    }

    /// <summary>
    /// Provider "p" and subject "42" give the key "p:42".
    /// </summary>
    static string Key(AccountInfo a) => a.Provider + ":" + a.Subject;

    /// Аватарка аккаунта из кэша. Другого аккаунта — не показываем вообще.
    public static (byte[] Data, string Mime, AvatarCrop Crop, int Rev)? For(AccountInfo? account)
    {
        if (account == null) return null;
        Load();
        // An avatar cached for another key is hidden, not deleted.
        if (_meta == null || _data == null || _meta.Account != Key(account)) return null;
        return (_data, _meta.Mime, AvatarCrop.Parse(_meta.Crop), _meta.Rev);
    }

    /// <summary>
    /// 0 means nothing is cached for this account, so any nonzero server revision makes SyncAsync
    /// fetch.
    /// </summary>
    public static int CachedRev(AccountInfo account) => For(account)?.Rev ?? 0;

    public static void Save(AccountInfo account, byte[] data, AvatarCrop crop, int rev)
    {
        _meta = new Meta { Account = Key(account), Rev = rev, Mime = AvatarFile.Mime(data), Crop = crop.ToString() };
        _data = data;
        _loaded = true;
        try
        {
            Directory.CreateDirectory(Folder);
            // The meta goes first, then the image is written to a .tmp file and moved over
            // avatar.bin, so a half-written image never replaces it.
            ProjectStorage.AtomicWrite(MetaPath, JsonSerializer.Serialize(_meta));
            File.WriteAllBytes(DataPath + ".tmp", data);
            File.Move(DataPath + ".tmp", DataPath, overwrite: true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diagnostics.Log(ex); }
        // Fires even if the disk write failed, because the memory copy was already updated.
        Changed?.Invoke();
    }

    /// Обрезка изменилась без перезаливки картинки: сохраняется та же картинка с новой обрезкой.
    public static void SetCrop(AccountInfo account, AvatarCrop crop, int rev)
    {
        var cached = For(account);
        // With no cached image there is nothing to re-save, so the new crop is dropped.
        if (cached == null) return;
        Save(account, cached.Value.Data, crop, rev);
    }

    public static void Clear()
    {
        // Taken before clearing, so Changed fires only when something was actually removed.
        var had = _data != null || File.Exists(DataPath);
        _meta = null; _data = null; _loaded = true;
        try
        {
            if (File.Exists(DataPath)) File.Delete(DataPath);
            if (File.Exists(MetaPath)) File.Delete(MetaPath);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diagnostics.Log(ex); }
        if (had) Changed?.Invoke();
    }

    /// Подтянуть с сервера, если ревизия выросла. Ошибка сервера или сети — кэш как есть.
    public static async Task<bool> SyncAsync(CancellationToken token)
    {
        var account = Account.Current;
        if (account == null || account.Session.Length == 0) return false;
        // Revision 0 means the server has no avatar: a cached one is removed and true reports the
        // change.
        if (account.AvatarRev == 0)
        {
            if (For(account) != null) { Clear(); return true; }
            return false;
        }
        if (CachedRev(account) == account.AvatarRev) return false;
        try
        {
            var got = await AccountApi.AvatarGetAsync(token).ConfigureAwait(false);
            // Unrecognised bytes are not cached, and the old cache stays.
            if (AvatarFile.Mime(got.Data).Length == 0) return false;
            Save(account, got.Data, got.Crop, got.Rev);
            return true;
        }
        catch (AccountException ex) when (ex.Code == "no_avatar")
        { Clear(); return true; }
        catch (AccountException) { return false; }
    }
}
