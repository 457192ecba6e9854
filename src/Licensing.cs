/*
 * Verifies offline license tokens and decides whether they unlock the Pro plan. Read decodes the
 * base64url payload and signature and checks an RSA PKCS#1 SHA-256 signature with the embedded or
 * overriding PEM key. Only after that check does it deserialize the JSON claims, and it accepts
 * version 1 only. GrantsPro then matches those claims against the signed-in account, the given
 * device string, the plan name and the time fields, using Until to parse the optional paid-through
 * date. A caller is expected to pass the result of Read into GrantsPro together with the current
 * time.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ValvoLor
{
    /// <summary>
    /// Проверка офлайн-подписанных Pro-токенов. Сборка содержит лишь публичный ключ
    /// и проверяет им подпись токена. Токен привязан к аккаунту и устройству.
    /// </summary>
    public static class Licensing
    {
        // Публичный ключ для проверки подписи лицензий.
        public const string PublicKeyPem = """
            -----BEGIN PUBLIC KEY-----
            MIIBIjANBgkqhkiG9w0BAQEFAAOCAQ8AMIIBCgKCAQEAug5EJOrOuL03qc1x8OVC
            SQLx+NY7S8UsmF6ihX+h5RYgdeCek4xX2mhtzPNL2vfXy2Yu3cRq4iapTMwFhg4q
            VA8iI2Wsm58C6vpI06yBiJv4JH0p0Wo7OmMDlKONu8Uo1j0JF1L8ynp3P5XDj5ZD
            iSEHMSx26zZaZmcGzSCfrWjPAFqBSUpCDy7ZzlKnS9s2VoQL1CKD2AD9brvG3VYF
            /L6VOBjHP0NQ8vNWnH288FQuh6Z9BJ9BFpBPgYpRNU/J5bjRFnN2z4e77ekuNzqB
            S3Y1h4XicdHJfjEfeMBmDMeJNtzLH2T3pbL0qOXyItbDubcRU6A5By5188XPZWo7
            JQIDAQAB
            -----END PUBLIC KEY-----
            """;

        /// <summary>
        /// When set, Read uses this key instead of the embedded one; null falls back to
        /// PublicKeyPem.
        /// </summary>
        public static string PublicKeyOverride { get; set; }

        /// <summary>Идентификатор устройства для привязки лицензии.</summary>
        public static string MachineId =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
                Environment.MachineName + "·" + Environment.UserName + "·ValvoLor")))[..24];

        /// <summary>
        /// Returns null on any rejection: empty or oversized input, bad encoding, a failed
        /// signature, unparsable JSON or a version other than 1.
        /// </summary>
        public static LicenseClaims Read(string license, string signature)
        {
            if (string.IsNullOrEmpty(license) || string.IsNullOrEmpty(signature)) return null;
            if (license.Length > 4096 || signature.Length > 1024) return null; // sanity-лимит
            try
            {
                byte[] data = AuthService.FromBase64Url(license);
                byte[] sig = AuthService.FromBase64Url(signature);
                using var rsa = RSA.Create();
                rsa.ImportFromPem(PublicKeyOverride ?? PublicKeyPem);
                // The signature covers the raw payload bytes, so checking it before deserializing
                // means unsigned JSON is never parsed.
                if (!rsa.VerifyData(data, sig, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                    return null;
                var claims = JsonSerializer.Deserialize<LicenseClaims>(data);
                return claims?.Version == 1 ? claims : null;
            }
            catch (Exception ex) when (ex is FormatException or CryptographicException or JsonException or ArgumentException)
            {
                // Only the four listed exception types become null; any other exception reaches
                // the caller.
                return null;
            }
        }

        /// <summary>Срок Until (UTC) либо null.</summary>
        public static DateTimeOffset? Until(LicenseClaims claims)
            => claims.Until is { } u && DateTimeOffset.TryParse(u,
                System.Globalization.CultureInfo.InvariantCulture,
                System.Globalization.DateTimeStyles.AssumeUniversal, out var dt)
                ? dt : (DateTimeOffset?)null;

        /// <summary>Проверка: subject + device + план + сроки.</summary>
        public static bool GrantsPro(LicenseClaims claims, AccountInfo account, string device, DateTimeOffset now)
        {
            if (claims == null || account == null) return false;
            // Subject must be provider, colon, subject, so provider "google" with subject "123"
            // must read "google:123".
            if (claims.Subject != account.Provider + ":" + account.Subject || claims.Device != device || claims.Plan != "pro")
                return false;
            // Expires is in Unix seconds; a token whose expiry equals now is already refused.
            if (DateTimeOffset.FromUnixTimeSeconds(claims.Expires) <= now) return false; // токен истёк
            // Tolerates up to one day of clock skew: an Issued time more than a day after now
            // fails.
            if (DateTimeOffset.FromUnixTimeSeconds(claims.Issued) > now.AddDays(1)) return false; // время сильно сбито
            var until = Until(claims);
            // A present but unparsable Until gives null, and null > now is false, so such a token
            // is refused; a missing Until means no end date.
            return claims.Until == null || until > now;
        }
    }

    /// <summary>Содержимое подписанного токена лицензии.</summary>
    public sealed class LicenseClaims
    {
        [JsonPropertyName("version")] public int Version { get; set; }
        /// <summary>provider:sub аккаунта.</summary>
        [JsonPropertyName("subject")] public string Subject { get; set; } = "";
        /// <summary>Licensing.MachineId устройства.</summary>
        [JsonPropertyName("device")] public string Device { get; set; } = "";
        [JsonPropertyName("plan")] public string Plan { get; set; } = "";
        /// <summary>Unix-секунды.</summary>
        [JsonPropertyName("issued")] public long Issued { get; set; }
        [JsonPropertyName("expires")] public long Expires { get; set; }
        /// <summary>Оплачено до (ISO-дата); null — навсегда.</summary>
        [JsonPropertyName("until")] public string? Until { get; set; }
    }
}
