/*
 * Packs the three parts of a share link into one invite code and back, and seals each project
 * piece with AES-GCM under a shared 32-byte key. Encrypt compresses the text through Pack,
 * encrypts it with a fresh 12-byte nonce and binds it to the room and item key through the
 * associated data. Decrypt reverses these steps, and Unpack reads the format byte. Decrypt must
 * get the same room id and item key that Encrypt got, or authentication fails and it reports
 * bad_key.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace ValvoLor;

/// <summary>
/// Шифрование совместного проекта на компьютере автора. Сервер хранит только зашифрованные части и ничего не понимает.
/// </summary>
public static class CollabCrypto
{
    public const string CodePrefix = "SFJ1-";

    /// <summary>Собирает код приглашения из частей ссылки (всё подряд, но в алфавите Base64Url).</summary>
    public static string MakeCode(CollabLink link)
    {
        byte[] room = AuthService.FromBase64Url(link.RoomId), invite = AuthService.FromBase64Url(link.Invite), key = AuthService.FromBase64Url(link.Key);
        // The code layout depends on these fixed lengths: 16 + 16 + 32 = 64 bytes in total.
        if (room.Length != 16 || invite.Length != 16 || key.Length != 32)
        {
            throw new CollabException("bad_link", "Неполные данные совместного проекта.");
        }
        // The order is room, invite, key; ReadCode splits the bytes at the same offsets, 16 and
        // 32.
        return CodePrefix + AuthService.Base64Url(room.Concat(invite).Concat(key).ToArray());
    }

    /// <summary>Достаёт части ссылки из кода приглашения. Пробелы и переносы строк в коде не мешают.</summary>
    public static (string RoomId, string Invite, string Key) ReadCode(string code)
    {
        // Null becomes an empty string, which then fails the prefix check.
        string text = new((code ?? "").Where(ch => !char.IsWhiteSpace(ch)).ToArray());
        // The prefix is searched for anywhere, so text pasted before it is ignored and everything
        // after it is decoded.
        int at = text.IndexOf(CodePrefix, StringComparison.Ordinal);
        if (at < 0)
        {
            throw new CollabException("bad_code", "Это не код приглашения ValvoLor. Он начинается с «" + CodePrefix + "».");
        }
        try
        {
            byte[] bytes = AuthService.FromBase64Url(text[(at + CodePrefix.Length)..]);
            // A wrong length is raised as FormatException so it reaches the same catch and message
            // as a cut-off code.
            if (bytes.Length != 16 + 16 + 32)
            {
                throw new FormatException();
            }
            return (
                AuthService.Base64Url(bytes[..16]),
                AuthService.Base64Url(bytes[16..32]),
                AuthService.Base64Url(bytes[32..]));
        }
        catch (FormatException)
        {
            throw new CollabException("bad_code", "Код приглашения скопирован не полностью. Скопируйте его ещё раз целиком.");
        }
    }

    /// <summary>
    /// Produces exactly the 32 bytes that MakeCode requires for the key.
    /// </summary>
    public static string NewKey() => AuthService.Base64Url(RandomNumberGenerator.GetBytes(32));

    /// <summary>AAD привязывает зашифрованный кусок к комнате и ключу куска.</summary>
    private static byte[] Aad(string roomId, string itemKey) =>
        Encoding.UTF8.GetBytes("ValvoLor/1|" + roomId + "|" + itemKey);

    public static string Encrypt(string keyB64, string roomId, string itemKey, string plaintext)
    {
        byte[] key = AuthService.FromBase64Url(keyB64), data = Pack(plaintext);
        // The nonce is new on every call. The ciphertext has the same length as the packed data
        // because GCM adds no padding.
        byte[] nonce = RandomNumberGenerator.GetBytes(12), tag = new byte[16], cipher = new byte[data.Length];
        using AesGcm gcm = new(key, 16);
        gcm.Encrypt(nonce, data, cipher, tag, Aad(roomId, itemKey));
        // The layout is nonce (12), tag (16), then ciphertext, in standard Base64, so the result
        // is 28 bytes longer than the packed data.
        return Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
    }

    /// <summary>Перед шифрованием текст сжимается Brotli; первый байт отмечает формат.</summary>
    private static byte[] Pack(string text)
    {
        using MemoryStream output = new();
        // Format byte 1 marks Brotli; Unpack also reads 0 as uncompressed UTF-8.
        output.WriteByte(1);
        // leaveOpen keeps output usable after the Brotli stream is disposed, and disposing it
        // writes the final block before ToArray.
        using (BrotliStream brotli = new(output, CompressionLevel.Optimal, true))
        {
            brotli.Write(Encoding.UTF8.GetBytes(text));
        }
        return output.ToArray();
    }

    /// <summary>Сначала один байт формата (0 как есть, 1 Brotli), потом сами данные.</summary>
    private static string Unpack(byte[] plain)
    {
        if (plain.Length == 0)
        {
            throw new FormatException();
        }
        if (plain[0] == 0)
        {
            return Encoding.UTF8.GetString(plain, 1, plain.Length - 1);
        }
        if (plain[0] != 1)
        {
            throw new FormatException();
        }
        using BrotliStream brotli = new(new MemoryStream(plain, 1, plain.Length - 1), CompressionMode.Decompress);
        using StreamReader reader = new(brotli, Encoding.UTF8);
        return reader.ReadToEnd();
    }

    /// <summary>Чужой ключ или повреждённые данные дают ошибку bad_key.</summary>
    public static string Decrypt(string keyB64, string roomId, string itemKey, string data)
    {
        try
        {
            byte[] raw = Convert.FromBase64String(data);
            // Fewer than 28 bytes cannot hold a nonce and tag. This case is thrown as
            // CryptographicException so it reaches the bad_key path.
            if (raw.Length < 28)
            {
                throw new CryptographicException();
            }
            byte[] plain = new byte[raw.Length - 28];
            using AesGcm gcm = new(AuthService.FromBase64Url(keyB64), 16);
            // The arguments are nonce raw[..12], ciphertext raw[28..] and tag raw[12..28]. Exactly
            // 28 bytes decrypts to an empty array, which Unpack then rejects.
            gcm.Decrypt(raw[..12], raw[28..], raw[12..28], plain, Aad(roomId, itemKey));
            return Unpack(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException or InvalidDataException)
        {
            throw new CollabException("bad_key", "Не удалось расшифровать совместный проект: ключ не подходит. Попросите у автора новый код приглашения.");
        }
    }
}
