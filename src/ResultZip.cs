namespace Tunnel;

using System;
using System.IO;
using System.IO.Compression;
using System.Text;

/// <summary>
/// Компактность результата запроса. Когда возвращаемый JSON-текст выполнения длинный,
/// он сжимается gzip'ом и передаётся в виде Base64. Компактность включается только для
/// больших результатов; короткие ответы не затронуты.
/// </summary>
internal static class ResultZip
{
    // Порог в символах: короткий rows не сжимаем.
    internal const int MinChars = 16384;

    /// <summary>
    /// Сжать rows в gzip+Base64, если zip устанавливают и строка не короче MinChars; иначе — null (поле отсутствует).
    /// </summary>
    internal static string Maybe(bool zip, string rows) =>
        (zip && rows.Length >= MinChars) ? Gzip64(rows) : null;

    /// <summary>Пометка для лога: длина сжатого текста (", сжато N") или пустая строка без сжатия.</summary>
    internal static string Note(string z) => z != null ? $", сжато {z.Length}" : "";

    /// <summary>UTF-8 → gzip → Base64.</summary>
    internal static string Gzip64(string rows)
    {
        // UTF-8 bytes can exceed rows.Length, so the MinChars threshold counts characters, not
        // bytes.
        byte[] src = Encoding.UTF8.GetBytes(rows);
        using (var ms = new MemoryStream())
        {
            // leaveOpen is true so disposing the gzip stream flushes the trailer into ms without
            // closing it.
            using (var gz = new GZipStream(ms, CompressionLevel.Fastest, true))
                gz.Write(src, 0, src.Length);
            // GetBuffer may be larger than the written data, so only ms.Length bytes are encoded.
            return Convert.ToBase64String(ms.GetBuffer(), 0, (int)ms.Length);
        }
    }
}
