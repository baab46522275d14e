using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;

namespace Tunnel.Tests;

/// <summary>
/// Писатель файлов .1CD формата 8.2.14.0 (страницы по 4096 байт) для тестовых баз: таблицы с полями
/// B, L, N, NC, NVC, DT и I (блоб), данные таблицы на любом числе страниц, блобы цепочками по 256 байт.
/// </summary>
public sealed class OneCdWriter
{
    private const int PageSize = 4096;
    private const int Chunk = 256;
    private readonly List<Table> _tables = new();

    /// <summary>Поле таблицы: имя, тип, длина, точность и байт-признак NULL.</summary>
    public sealed class Field
    {
        public string Name = "", Type = "";
        public int Length, Precision;
        public bool Null;

        /// <summary>Байт в строке: признак NULL, затем значение (см. Table.CalcFieldSize читателя).</summary>
        public int Size => (Null ? 1 : 0) + Type switch
        {
            "B" => Length, "L" => 1, "N" => Length / 2 + 1, "NC" => Length * 2, "NVC" => Length * 2 + 2,
            "DT" => 7, "I" or "NT" => 8,
            _ => throw new ArgumentException("тип поля " + Type),
        };
    }

    public sealed class Table
    {
        public string Name = "";
        public readonly List<Field> Fields = new();
        public readonly List<object?[]> Rows = new();

        /// <summary>
        /// Строка в порядке полей: byte[] для B и I, bool для L, число для N, string для NC/NVC,
        /// DateTime для DT; null — пустое значение (нули, у поля с признаком NULL — NULL).
        /// </summary>
        public Table Row(params object?[] values)
        {
            if (values.Length != Fields.Count) throw new ArgumentException($"{Name}: {values.Length} значений на {Fields.Count} полей");
            Rows.Add(values);
            return this;
        }
    }

    /// <summary>Новая таблица; поле — «имя:тип», например "_IDRREF:B16", "_Fld12:N15.2", "_Fld7:NVC50?" (? — может быть NULL).</summary>
    public Table Add(string name, params string[] fields)
    {
        var t = new Table { Name = name };
        foreach (var f in fields)
        {
            var m = Regex.Match(f, @"^(\w+):([A-Z]+)(\d*)(?:\.(\d+))?(\?)?$");
            if (!m.Success) throw new ArgumentException("поле " + f);
            t.Fields.Add(new Field
            {
                Name = m.Groups[1].Value,
                Type = m.Groups[2].Value,
                Length = m.Groups[3].Length > 0 ? int.Parse(m.Groups[3].Value) : 0,
                Precision = m.Groups[4].Success ? int.Parse(m.Groups[4].Value) : 0,
                Null = m.Groups[5].Success,
            });
        }
        _tables.Add(t);
        return t;
    }

    /// <summary>
    /// Записать файл: страница 0 — заголовок, 1 — не используется, 2 — корневой объект (локаль, число
    /// таблиц, страницы описаний). У каждой таблицы — объект данных (строка 0 — свободная, как у 1С),
    /// объект блобов (если есть поля I) и объект описания в UTF-16.
    /// </summary>
    public void Save(string path)
    {
        var pages = new List<byte[]> { new byte[PageSize], new byte[PageSize], new byte[PageSize] };

        // Объект: страница-заголовок "1CDBOBV8", длина, номера страниц размещения; на странице
        // размещения — число страниц данных и их номера (до 1023).
        int Obj(byte[] data, int head = -1)
        {
            if (head < 0) { head = pages.Count; pages.Add(new byte[PageSize]); }
            var h = pages[head];
            Encoding.ASCII.GetBytes("1CDBOBV8").CopyTo(h, 0);
            Put(h, 8, data.Length);
            int dataPages = (data.Length + PageSize - 1) / PageSize;
            for (int i = 0; i < (data.Length - 1) / (1023 * PageSize) + 1; i++)
            {
                var index = new byte[PageSize];
                Put(h, 20 + 4 * i, pages.Count);
                pages.Add(index);
                int count = Math.Min(1023, dataPages - 1023 * i);
                Put(index, 0, count);
                for (int j = 0; j < count; j++)
                {
                    int at = (1023 * i + j) * PageSize;
                    var p = new byte[PageSize];
                    Array.Copy(data, at, p, 0, Math.Min(PageSize, data.Length - at));
                    Put(index, 4 + 4 * j, pages.Count);
                    pages.Add(p);
                }
            }
            return head;
        }

        var descriptions = new List<int>();
        foreach (var t in _tables)
        {
            int len = Math.Max(1 + t.Fields.Sum(f => f.Size), 5);
            var blob = new MemoryStream();
            blob.Write(new byte[Chunk], 0, Chunk);                // блок 0 не используется
            var rows = new MemoryStream();
            var free = new byte[len];
            free[0] = 1;
            rows.Write(free, 0, len);
            foreach (var r in t.Rows)
            {
                var row = new byte[len];
                int at = 1;
                for (int i = 0; i < t.Fields.Count; i++)
                {
                    var f = t.Fields[i];
                    if (f.Null) row[at] = (byte)(r[i] == null ? 0 : 1);
                    var b = r[i] == null ? Array.Empty<byte>() : Value(f, r[i]!, blob);
                    if (b.Length > f.Size - (f.Null ? 1 : 0)) throw new ArgumentException($"{t.Name}.{f.Name}: значение длиннее поля");
                    b.CopyTo(row, at + (f.Null ? 1 : 0));
                    at += f.Size;
                }
                rows.Write(row, 0, len);
            }
            int dataObj = Obj(rows.ToArray());
            int blobObj = t.Fields.Any(f => f.Type is "I" or "NT") ? Obj(blob.ToArray()) : 0;
            var text = "{\"" + t.Name + "\",0,\n{\"Fields\",\n"
                       + string.Join(",\n", t.Fields.Select(f => $"{{\"{f.Name}\",\"{f.Type}\",{(f.Null ? 1 : 0)},{f.Length},{f.Precision},\"CS\"}}"))
                       + $"\n}},\n{{\"Indexes\"}},\n{{\"Recordlock\",\"0\"}},\n{{\"Files\",{dataObj},{blobObj},0}}\n}}";
            descriptions.Add(Obj(Encoding.Unicode.GetBytes(text)));
        }

        var root = new byte[36 + 4 * descriptions.Count];
        Encoding.UTF8.GetBytes("ru_RU").CopyTo(root, 0);
        Put(root, 32, descriptions.Count);
        for (int i = 0; i < descriptions.Count; i++) Put(root, 36 + 4 * i, descriptions[i]);
        Obj(root, 2);

        var head0 = pages[0];
        Encoding.ASCII.GetBytes("1CDBMSV8").CopyTo(head0, 0);
        head0[8] = 8; head0[9] = 2; head0[10] = 14; head0[11] = 0;
        Put(head0, 12, pages.Count);
        using var fs = File.Create(path);
        foreach (var p in pages) fs.Write(p, 0, PageSize);
    }

    /// <summary>Байты значения без признака NULL.</summary>
    private static byte[] Value(Field f, object v, MemoryStream blob)
    {
        switch (f.Type)
        {
            case "B": return (byte[])v;
            case "L": return new[] { (byte)((bool)v ? 1 : 0) };
            case "NC": return Encoding.Unicode.GetBytes(((string)v).PadRight(f.Length));
            case "NVC":
                var s = (string)v;
                return BitConverter.GetBytes((ushort)s.Length).Concat(Encoding.Unicode.GetBytes(s)).ToArray();
            case "DT": return Bcd(((DateTime)v).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture));
            case "N":
                // Знак (1 — плюс, 0 — минус), затем Length цифр, последние Precision — дробные.
                var d = Convert.ToDecimal(v, CultureInfo.InvariantCulture);
                var digits = decimal.Round(Math.Abs(d) * (decimal)Math.Pow(10, f.Precision)).ToString("0", CultureInfo.InvariantCulture);
                if (digits.Length > f.Length) throw new ArgumentException($"{f.Name}: {d} не входит в N{f.Length}.{f.Precision}");
                return Bcd(((d < 0 ? "0" : "1") + digits.PadLeft(f.Length, '0')).PadRight((f.Length / 2 + 1) * 2, '0'));
            default:
                // Блоб: цепочка блоков по 256 байт (номер следующего, длина до 250, данные);
                // в строке — номер первого блока и длина.
                var data = (byte[])v;
                var ptr = new byte[8];
                if (data.Length == 0) return ptr;
                Put(ptr, 0, (int)(blob.Length / Chunk));
                Put(ptr, 4, data.Length);
                for (int i = 0; i < data.Length; i += 250)
                {
                    var c = new byte[Chunk];
                    int n = Math.Min(250, data.Length - i);
                    Put(c, 0, i + 250 < data.Length ? (int)(blob.Length / Chunk) + 1 : 0);
                    BitConverter.GetBytes((short)n).CopyTo(c, 4);
                    Array.Copy(data, i, c, 6, n);
                    blob.Write(c, 0, Chunk);
                }
                return ptr;
        }
    }

    private static byte[] Bcd(string digits) =>
        Enumerable.Range(0, digits.Length / 2).Select(i => Convert.ToByte(digits.Substring(2 * i, 2), 16)).ToArray();

    private static void Put(byte[] b, int at, int v) => BitConverter.GetBytes(v).CopyTo(b, at);

    private static readonly int[] GuidOrder = { 12, 13, 14, 15, 10, 11, 8, 9, 0, 1, 2, 3, 4, 5, 6, 7 };

    /// <summary>Ссылка _IDRREF (16 байт) из GUID: байты в порядке хранения 1С.</summary>
    public static byte[] Ref(string guid)
    {
        var h = guid.Replace("-", "");
        var r = new byte[16];
        for (int i = 0; i < 16; i++) r[GuidOrder[i]] = Convert.ToByte(h.Substring(2 * i, 2), 16);
        return r;
    }

    /// <summary>Ссылка-тип _RTREF: номер таблицы, 4 байта big-endian.</summary>
    public static byte[] TRef(int num) => new[] { (byte)(num >> 24), (byte)(num >> 16), (byte)(num >> 8), (byte)num };

    /// <summary>Текст как в PARAMS/CONFIG: UTF-8 с BOM, сжатый deflate без заголовка.</summary>
    public static byte[] Deflate(string text)
    {
        var ms = new MemoryStream();
        using (var z = new DeflateStream(ms, CompressionMode.Compress))
        {
            var b = Encoding.UTF8.GetPreamble().Concat(Encoding.UTF8.GetBytes(text)).ToArray();
            z.Write(b, 0, b.Length);
        }
        return ms.ToArray();
    }
}
