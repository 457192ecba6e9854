using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoLor;

/// Вошедший аккаунт. Хранится в <c>account.json</c> рядом с настройками: сессия и лицензия.
public static class Account
{
    static string FilePath => Path.Combine(UserSettings.DataFolder, "account.json");
    static AccountInfo? _current;
    static bool _loaded;

    public static AccountInfo? Current
    {
        get
        {
            if (_loaded) return _current;
            _loaded = true;
            try
            {
                if (File.Exists(FilePath)) _current = JsonSerializer.Deserialize<AccountInfo>(File.ReadAllText(FilePath));
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { Diagnostics.Log(ex); }
            return _current;
        }
    }

    public static bool SignedIn => Current != null;

    /// Запомнить аккаунт и записать на диск. Ошибка записи — исключение (IOException/UnauthorizedAccessException).
    public static void Save(AccountInfo account)
    {
        _current = account;
        _loaded = true;
        ProjectStorage.AtomicWrite(FilePath, JsonSerializer.Serialize(account));
    }

    public static void SignOut()
    {
        _current = null;
        _loaded = true;
        try { File.Delete(FilePath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { Diagnostics.Log(ex); }
    }
}

/// Аккаунт входа через Google или Apple.
public sealed class AccountInfo
{
    /// <c>google</c> или <c>apple</c>.
    public string Provider { get; set; } = "";
    /// <c>sub</c> провайдера.
    public string Subject { get; set; } = "";
    public string Name { get; set; } = "";
    public string Email { get; set; } = "";
    /// Токен провайдера до регистрации на сервере (<see cref="CloudAccount.RegisterAsync"/>).
    public string IdToken { get; set; } = "";
    /// Сессия сервера; пустая — вход не подтверждён сервером.
    public string Session { get; set; } = "";
    public string License { get; set; } = "";
    public string LicenseSignature { get; set; } = "";
    public int AvatarRev { get; set; }

    [JsonIgnore] public string ProviderName => Provider == "apple" ? "Apple" : "Google";
    [JsonIgnore] public string Display => !string.IsNullOrWhiteSpace(Name) ? Name.Trim() : Email.Length > 0 ? Email : "Аккаунт";
    [JsonIgnore] public string Initial => Display[..1].ToUpperInvariant();
}
