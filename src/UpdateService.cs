using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoLor;

/// <summary>Checks the update channel, downloads the installer it names and verifies it before it may be run.</summary>
public static class UpdateService
{
    public const string ManifestUrl = "https://selvarel.example/downloads/latest.json";
    public static string? ManifestOverride { get; set; }

    /// <summary>Hosts we are willing to download an installer from. The manifest is served from one of these, and the
    /// installer address taken from it must be on the same list — never an arbitrary URL from the internet.</summary>
    private static readonly string[] TrustedHosts = ["selvarel.example", "www.selvarel.example", "valvolor.example", "www.valvolor.example"];

    /// <summary>The one HTTP client for every update request. Creating a client per request would spin up a new
    /// connection pool each time, and on Windows each of those probes / resolves the system proxy — enough to stall
    /// the check for seconds even when the network is fine.</summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        // Ten minutes covers installer downloads. The manifest check imposes its own 20-second
        // limit.
        var client = new HttpClient { Timeout = TimeSpan.FromMinutes(10) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"ValvoLor/{CurrentVersion.ToString(3)} (Windows; updater)");
        return client;
    }

    /// <summary>Our own version, as a user sees it. The four-part Windows number is trimmed down to three, because
    /// that is what people type at the desk and what the manifest carries.</summary>
    public static Version CurrentVersion
    {
        get
        {
            var raw = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(1, 0);
            // Build is -1 for a two-part version, so "1.0" becomes 1.0.0.
            return new Version(raw.Major, raw.Minor, Math.Max(0, raw.Build));
        }
    }

    /// <summary>"2.5", "2.5.0" and "2.5.0.0" all mean the same build.</summary>
    public static bool TryParseVersion(string? text, out Version version)
    {
        version = new Version(0, 0);
        if (string.IsNullOrWhiteSpace(text)) return false;

        // Принимаем "2.5 (демо)" / "2.5-beta", а не только голую строку — иначе такой манифест молча считается
        // ошибкой и об обновлении не говорят вообще. Обрезаем до первого символа, который не может быть версией.
        var trimmed = new string(text.Trim().TakeWhile(c => char.IsDigit(c) || c == '.').ToArray()).Trim('.');
        if (!Version.TryParse(trimmed.Contains('.') ? trimmed : trimmed + ".0", out var parsed)) return false;

        version = new Version(parsed.Major, parsed.Minor, Math.Max(0, parsed.Build));
        return true;
    }

    /// <summary>True only when the manifest names a <em>higher</em> version. An equal or lower one is never offered.</summary>
    public static bool IsNewer(UpdateManifest manifest)
        => TryParseVersion(manifest.Version, out var candidate) && candidate > CurrentVersion;

    /// <summary>A download link is followed only when it points at our own site: https, one of the trusted hosts, an .exe.
    /// A манифест, перехваченный или подменённый на стороне сервера, не должен перевести клиент ни на что за этими пределами.</summary>
    public static bool IsTrustedUrl(string? url)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)) return false;
        if (uri.Scheme != Uri.UriSchemeHttps) return false;
        if (!TrustedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase)) return false;
        // The path is checked without the query, so "setup.exe?x=1" passes.
        return uri.AbsolutePath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase);
    }

    public static UpdateManifest Parse(string json)
    {
        var manifest = JsonSerializer.Deserialize<UpdateManifest>(json.TrimStart('\ufeff'))
                       ?? throw new InvalidDataException("Пустой файл обновления.");

        if (!TryParseVersion(manifest.Version, out _))
            throw new InvalidDataException("В файле обновления нет номера версии.");
        if (!IsTrustedUrl(manifest.Url))
            throw new InvalidDataException("Адрес установщика не похож на адрес сайта ValvoLor.");
        // Exactly 64 hex digits, the length of a SHA-256 digest.
        if (manifest.Sha256.Length != 64 || !manifest.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("В файле обновления нет контрольной суммы установщика.");

        manifest.Notes ??= [];
        // Blank notes are dropped, and at most 12 are kept.
        manifest.Notes = manifest.Notes.Where(n => !string.IsNullOrWhiteSpace(n)).Take(12).ToList();
        return manifest;
    }

    /// <summary>Fetches and validates the channel. Throws on a bad network, a malformed file or an untrusted address —
    /// the caller decides whether that is worth showing anyone.</summary>
    public static async Task<UpdateManifest> CheckAsync(CancellationToken token)
    {
        // A fresh query string and an explicit no-cache keep any cache on the way from handing back a stale manifest.
        using var request = new HttpRequestMessage(HttpMethod.Get, (ManifestOverride ?? ManifestUrl) + "?t=" + DateTime.UtcNow.Ticks);
        request.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(token);
        // The check is always bounded, whatever the caller's token allows.
        cts.CancelAfter(TimeSpan.FromSeconds(20));

        using var response = await Http.SendAsync(request, cts.Token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();

        var json = await response.Content.ReadAsStringAsync(cts.Token).ConfigureAwait(false);
        // A genuine manifest is tiny; a larger body is refused rather than parsed.
        if (json.Length > 64 * 1024) throw new InvalidDataException("Файл обновления слишком большой.");
        return Parse(json);
    }

    /// <summary>Where downloaded installers wait before being run. Under the user's Temp, never beside the program:
    /// writing into Program Files would need the rights the whole point of a per-user install is to avoid.</summary>
    public static string DownloadFolder
        => Path.Combine(Path.GetTempPath(), "ValvoLor", "Updates");

    private const long MaxInstallerBytes = 400L * 1024 * 1024;

    /// <summary>Downloads the installer, checks its digest against the manifest, and only then returns the path. A build
    /// whose hash does not match is removed and the call fails — an installer is never launched unverified.</summary>
    public static async Task<string> DownloadAsync(
        UpdateManifest manifest,
        IProgress<(long Received, long Total)>? progress,
        CancellationToken token)
    {
        if (!IsTrustedUrl(manifest.Url))
            throw new InvalidDataException("Адрес установщика не похож на адрес сайта ValvoLor.");

        Directory.CreateDirectory(DownloadFolder);
        // The name comes from the URL path, so the same build maps to the same file across runs.
        var fileName = Path.GetFileName(new Uri(manifest.Url).AbsolutePath);
        var target = Path.Combine(DownloadFolder, fileName);

        // A previous run may already have fetched exactly this build — do not re-download, just re-verify.
        if (File.Exists(target) && await HashMatchesAsync(target, manifest.Sha256, token).ConfigureAwait(false))
            return target;

        // Bytes land in a ".part" file, so an incomplete or unverified download never carries the
        // installer's name.
        var partial = target + ".part";
        using (var response = await Http.GetAsync(manifest.Url, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
        {
            response.EnsureSuccessStatusCode();
            // The server's stated size wins over the manifest's; either way an oversized installer is refused.
            var total = response.Content.Headers.ContentLength ?? manifest.Size;
            if (total > MaxInstallerBytes) throw new InvalidDataException("Установщик больше ожидаемого размера.");

            using var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
            using var file = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None, 64 * 1024, useAsync: true);

            var buffer = new byte[64 * 1024];
            long received = 0, lastReport = 0;
            int read;
            while ((read = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
            {
                await file.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                received += read;
                // The cap is enforced while streaming too, since the header length may be absent.
                if (received > MaxInstallerBytes) throw new InvalidDataException("Установщик больше ожидаемого размера.");
                // Progress is reported every 256 KB and when the expected size is reached.
                if (received - lastReport > 256 * 1024 || received == total)
                {
                    lastReport = received;
                    progress?.Report((received, total));
                }
            }
            // A final report always follows, even when the last chunk skipped one.
            progress?.Report((received, total));
        }

        if (!await HashMatchesAsync(partial, manifest.Sha256, token).ConfigureAwait(false))
        {
            TryDelete(partial);
            throw new InvalidDataException("Контрольная сумма скачанного установщика не совпала. Файл удалён — попробуйте ещё раз.");
        }

        // Only a verified file takes the installer's name.
        File.Move(partial, target, overwrite: true);
        return target;
    }

    public static async Task<bool> HashMatchesAsync(string path, string expected, CancellationToken token)
    {
        using var stream = File.OpenRead(path);
        var digest = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
        // ToHexString gives uppercase, so the comparison ignores case, and the expected value is
        // trimmed.
        return Convert.ToHexString(digest).Equals(expected.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    private static void TryDelete(string path)
    {
        // Delete failures are ignored, because the caller already reports the real failure.
        try { File.Delete(path); }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }

    /// <summary>Removes downloaded installers after a successful update installed. Best-effort.</summary>
    public static void CleanDownloads()
    {
        try
        {
            if (!Directory.Exists(DownloadFolder)) return;
            // Only files are removed, and subfolders stay.
            foreach (var file in Directory.EnumerateFiles(DownloadFolder))
                TryDelete(file);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }
    }
}
