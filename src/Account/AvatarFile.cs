using System.Globalization;

namespace ValvoLor;

/// Размеры/типы аватарки: статика — до 1 МБ, анимация — до 4 МБ.
public static class AvatarFile
{
    /// Потолки повторяют сервер: статика до 1 МБ, анимированная — до 4 МБ.
    public const int StaticMax = 1_048_576;
    /// <summary>
    /// Four times StaticMax. CheckAnimated reports sizes in units of 1,048,576 bytes.
    /// </summary>
    public const int AnimatedMax = 4_194_304;
    /// Наибольшая сторона GIF в пикселях.
    public const int SideMax = 1024;

    /// По сигнатуре (не по расширению): png, jpeg, gif.
    public static string Mime(byte[] data)
    {
        if (data.Length >= 8 && data[0] == 0x89 && data[1] == 0x50 && data[2] == 0x4E && data[3] == 0x47) return "image/png";
        if (data.Length >= 3 && data[0] == 0xFF && data[1] == 0xD8 && data[2] == 0xFF) return "image/jpeg";
        if (data.Length >= 6 && data[0] == 0x47 && data[1] == 0x49 && data[2] == 0x46 && data[3] == 0x38
            && (data[4] == 0x37 || data[4] == 0x39) && data[5] == 0x61) return "image/gif";
        return "";
    }

    /// Ширина и высота GIF из заголовка; (0,0) — не GIF или обрезан.
    public static (int W, int H) GifSize(byte[] data)
    {
        // The signature check guarantees a GIF header. Ten bytes are enough to cover the width and
        // height fields.
        if (data.Length < 10 || Mime(data) != "image/gif") return (0, 0);
        // Both dimensions are 16-bit little-endian: bytes 0x20, 0x01 give 288.
        return (data[6] | data[7] << 8, data[8] | data[9] << 8);
    }

    /// Число кадров GIF — разбором блоков файла.
    public static int GifFrames(byte[] d)
    {
        // The GIF header plus the logical screen descriptor take 13 bytes, so blocks start at
        // offset 13.
        if (Mime(d) != "image/gif" || d.Length < 13) return 0;
        var pos = 13;
        // Bit 0x80 marks a global colour table of 3 × 2^(k+1) bytes, where k is the low three
        // bits; k=7 gives 768.
        if ((d[10] & 0x80) != 0) pos += 3 * (1 << ((d[10] & 7) + 1));
        var n = 0;
        while (pos < d.Length)
        {
            var b = d[pos];
            if (b == 0x3B) break;                                                          // конец
            // Skips the introducer and label, then length-prefixed sub-blocks up to the zero
            // terminator, then the terminator itself.
            if (b == 0x21) { pos += 2; while (pos < d.Length && d[pos] != 0) pos += d[pos] + 1; pos++; continue; }  // extension
            if (b != 0x2C) break;                                                          // не кадр — бросаем
            // The frame is counted before the bounds check, so a truncated last frame still
            // counts.
            ++n;
            // The image descriptor is 10 bytes long with its flags at offset 9; a shorter tail
            // ends the scan.
            if (pos + 9 >= d.Length) break;
            var flags = d[pos + 9];
            pos += 10;
            // A local colour table uses the same size rule as the global one.
            if ((flags & 0x80) != 0) pos += 3 * (1 << ((flags & 0x07) + 1));
            // Skips the LZW minimum code size byte that comes before the image data sub-blocks.
            pos++;
            while (pos < d.Length && d[pos] != 0) pos += d[pos] + 1;
            pos++;
        }
        // The position only grows, so the loop always ends. A file without a trailer returns the
        // frames seen so far.
        return n;
    }

    /// Проверка анимированной аватарки: вес и размер в пикселях.
    /// Возвращает null, если годится.
    public static string? CheckAnimated(byte[] data)
    {
        if (data.Length > AnimatedMax)
            return "Анимированная аватарка — до 4 МБ. Этот GIF весит "
                   + Math.Round(data.Length / 1_048_576.0, 1).ToString(CultureInfo.InvariantCulture) + " МБ.";
        var (w, h) = GifSize(data);
        // Non-GIF or truncated data comes back as (0,0) and lands here too.
        if (w < 16 || h < 16) return "Не удалось прочитать GIF.";
        if (w > SideMax || h > SideMax)
            return "GIF для аватарки — не больше 1024 × 1024 точек (этот — " + w + " × " + h + ").";
        return null;
    }
}
