/*
 * Reads a .1CD database file. The constructor checks the header, works out the version, page count
 * and page size, and then ReadRoot parses the root object into a locale and a set of table
 * descriptions. DBObject maps an object's logical byte positions onto data page numbers listed in
 * its header, either directly or through index pages, and reads across page boundaries through
 * OneCdReader.ReadAt. Blob follows linked 256-byte chunks inside such an object. Table parses a
 * description text with regexes into field offsets and a row length, then streams fixed-length
 * rows. Row decodes single fields from those bytes. Every read seeks the one shared FileStream
 * before reading from it.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Tunnel.OneCd;

/// <summary>
/// Читатель 1С-ного формата файла .1CD: 1CDBMSV8 (платформа 8.2, страницы по 4096)
/// и 1CDBMSV8.3.8.0 (8.3, размер страницы задаётся смещением 20, цепочки блоков 0x1CFD/0x1CFF).
/// Здесь — корневой объект, контейнер объектов, описания таблиц и ридер страниц.
/// </summary>
public sealed class OneCdReader : IDisposable, IOneCSource
{
    /// <summary>
    /// The single stream used by the reader and by every DBObject, Blob, Table and Row created from
    /// it. It has a 1 MiB buffer.
    /// </summary>
    private readonly FileStream _fs;
    /// <summary>
    /// Built on first access through IOneCSource. ToDictionary copies the entries, so later changes
    /// to Tables do not show up in it.
    /// </summary>
    private IReadOnlyDictionary<string, IOneCTable>? _ifaceTables;
    /// <summary>
    /// This is a page number, not a byte offset: the root object's header starts at 2 * PageSize.
    /// </summary>
    private const int RootObjectOffset = 2;

    public string Version { get; }
    public int PageSize { get; }
    public uint TotalPages { get; }
    public string Locale { get; private set; } = "";
    public Dictionary<string, Table> Tables { get; } = new(StringComparer.OrdinalIgnoreCase);
    IReadOnlyDictionary<string, IOneCTable> IOneCSource.Tables =>
        _ifaceTables ??= Tables.ToDictionary(k => k.Key, v => (IOneCTable)v.Value, StringComparer.OrdinalIgnoreCase);

    public OneCdReader(string path)
    {
        // The share flags let the file be opened while another process has it open for writing or
        // deletion.
        _fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete, 1 << 20);
        // A file that fails to open as a base is closed before the error goes to the caller.
        try
        {
            var head = ReadAt(0, 20);
            var sig = Encoding.ASCII.GetString(head, 0, 8);
            if (sig != "1CDBMSV8") throw new InvalidDataException("Bad signature '" + sig + "'");
            Version = $"{head[8]}.{head[9]}.{head[10]}.{head[11]}";
            TotalPages = BitConverter.ToUInt32(head, 12);
            PageSize = 4096;
            if (Version == "8.3.8.0")
            {
                var b = ReadAt(20, 4);
                PageSize = (int)BitConverter.ToUInt32(b, 0);
            }
            else if (Version != "8.2.14.0")
            {
                // An unknown version is still read as 8.2; it only produces a warning.
                Console.Error.WriteLine("[warn] untested format version " + Version);
            }
            ReadRoot();
        }
        catch
        {
            // The stream is disposed before the bare throw, which rethrows the original exception
            // with its stack.
            _fs.Dispose();
            throw;
        }
    }

    public byte[] ReadAt(long pos, int len)
    {
        _fs.Seek(pos, SeekOrigin.Begin);
        var buf = new byte[len];
        int read = 0;
        // Read may return fewer bytes than asked, hence the loop. At end of file it stops, so the
        // buffer still has the requested length with zeros past the end.
        while (read < len)
        {
            int n = _fs.Read(buf, read, len - read);
            if (n == 0) break;
            read += n;
        }
        return buf;
    }

    private void ReadRoot()
    {
        var rootObj = new DBObject(this, RootObjectOffset);
        byte[] data;
        if (Version == "8.3.8.0")
        {
            data = new Blob(this, rootObj.Length, RootObjectOffset, 1).Value();
        }
        else
        {
            data = rootObj.ReadAll();
        }
        // The root data holds a 32-byte NUL-padded locale, an int32 table count at 32 and int32
        // offsets from 36. For example, a count of 3 reads offsets at 36, 40 and 44.
        Locale = Encoding.UTF8.GetString(data, 0, 32).TrimEnd('\0');
        int count = BitConverter.ToInt32(data, 32);
        var tableOffsets = new int[count];
        for (int i = 0; i < count; i++) tableOffsets[i] = BitConverter.ToInt32(data, 36 + i * 4);

        foreach (var tofs in tableOffsets)
        {
            string description;
            if (Version == "8.3.8.0")
            {
                var blob = new Blob(this, rootObj.Length, RootObjectOffset, tofs);
                description = Encoding.UTF8.GetString(blob.Value());
            }
            else
            {
                var o = new DBObject(this, tofs);
                description = Encoding.Unicode.GetString(o.ReadAll());
            }
            // A description that fails to parse is skipped with a warning. A duplicate name,
            // compared case-insensitively, overwrites the earlier table.
            try
            {
                var t = new Table(this, description);
                Tables[t.Name] = t;
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("[warn] skipped a table description: " + e.Message);
            }
        }
    }

    public void Dispose() => _fs.Dispose();
}

/// <summary>
/// Gives a byte-stream view over an object: it resolves the object's list of data pages once in the
/// constructor and then serves reads through a page/offset cursor.
/// </summary>
public sealed class DBObject
{
    private readonly OneCdReader _db;
    private readonly int _pageSize;
    /// <summary>
    /// Page numbers in logical order. Entry i holds the object's bytes from i*PageSize to
    /// (i+1)*PageSize.
    /// </summary>
    private readonly List<uint> _dataPages = new();
    /// <summary>
    /// A cursor shared by Seek and Read. Each Read continues where the last one stopped.
    /// </summary>
    private int _curPage;
    private int _posOnPage;

    public long Length { get; }

    public DBObject(OneCdReader db, long objectPageOffset)
    {
        _db = db;
        _pageSize = db.PageSize;
        if (db.Version == "8.3.8.0")
        {
            var head = db.ReadAt(objectPageOffset * _pageSize, _pageSize);
            byte s0 = head[0], s1 = head[1];
            // A 0x1C 0xFD header holds a 2-byte level at 2, a 64-bit length at 16 and page numbers
            // from 24.
            if (s0 == 0x1C && s1 == 0xFD)
            {
                ushort type = BitConverter.ToUInt16(head, 2);
                Length = (long)BitConverter.ToUInt64(head, 16);
                if (type == 0)
                {
                    // At level 0 the header lists the data pages directly. For example, a length
                    // of 10000 with 4096-byte pages gives 3 pages, read from offsets 24, 28 and
                    // 32.
                    long pagesCount = (Length + _pageSize - 1) / _pageSize;
                    for (long i = 0; i < pagesCount; i++) _dataPages.Add(BitConverter.ToUInt32(head, 24 + (int)i * 4));
                }
                else if (type == 1)
                {
                    // At level 1 the header lists index pages up to the first zero entry. Each
                    // index page lists data pages up to its own first zero.
                    var upper = new List<uint>();
                    for (int i = 24; i + 4 <= _pageSize; i += 4)
                    {
                        uint off = BitConverter.ToUInt32(head, i);
                        if (off == 0) break;
                        upper.Add(off);
                    }
                    foreach (var up in upper)
                    {
                        var page = db.ReadAt(up * _pageSize, _pageSize);
                        for (int i = 0; i + 4 <= _pageSize; i += 4)
                        {
                            uint off = BitConverter.ToUInt32(page, i);
                            if (off == 0) break;
                            _dataPages.Add(off);
                        }
                    }
                }
                else throw new NotSupportedException($"fat_level {type}");
            }
            else if (s0 == 0x1C && s1 == 0xFF)
            {
                throw new NotSupportedException("free-block object (0x1CFF) not supported");
            }
            else throw new InvalidDataException($"Unknown object signature {s0:x2}{s1:x2} @page {objectPageOffset}");
        }
        else
        {
            var head = db.ReadAt(objectPageOffset * _pageSize, _pageSize);
            var sig = Encoding.ASCII.GetString(head, 0, 8);
            if (sig != "1CDBOBV8") throw new InvalidDataException("Bad object sig '" + sig + "'");
            // In 8.2 each index page has a count at 0 and up to 1023 page numbers, so the number
            // of index pages is the length divided by 1023*PageSize, rounded up. A length of
            // 1023*4096+1 needs 2 pages; a length of 0 still reads one, because integer division
            // truncates -1 to 0.
            Length = BitConverter.ToInt32(head, 8);
            int additionalPagesCount = (int)((Length - 1) / (1023L * _pageSize) + 1);
            var upper = new List<uint>();
            for (int i = 0; i < additionalPagesCount; i++) upper.Add(BitConverter.ToUInt32(head, 20 + i * 4));
            foreach (var up in upper)
            {
                var page = db.ReadAt(up * _pageSize, _pageSize);
                int cnt = BitConverter.ToInt32(page, 0);
                for (int i = 0; i < cnt; i++) _dataPages.Add(BitConverter.ToUInt32(page, 4 + i * 4));
            }
        }
    }

    public void Seek(long pos)
    {
        // Seeking exactly to Length is allowed and leaves nothing to read. Any position past
        // Length throws.
        if (pos > Length) throw new IndexOutOfRangeException($"Position outside object");
        _curPage = (int)(pos / _pageSize);
        _posOnPage = (int)(pos % _pageSize);
    }

    public byte[] Read(long size = -1)
    {
        // Bytes left from the cursor to the end of the object. A negative size reads all of them.
        long remaining = Length - (long)_curPage * _pageSize - _posOnPage;
        long toRead = size < 0 ? remaining : Math.Min(size, remaining);
        if (toRead <= 0) return Array.Empty<byte>();
        using var ms = new MemoryStream();
        while (toRead > 0)
        {
            long pos = _dataPages[_curPage] * _pageSize + _posOnPage;
            int chunk = (int)Math.Min(_pageSize - _posOnPage, toRead);
            // A chunk that ends on a page boundary moves the cursor to the start of the next page.
            // Otherwise the cursor stays on the same page.
            if (chunk + _posOnPage == _pageSize)
            {
                _curPage++;
                _posOnPage = 0;
            }
            else _posOnPage += chunk;
            toRead -= chunk;
            ms.Write(_db.ReadAt(pos, chunk), 0, chunk);
        }
        return ms.ToArray();
    }

    /// <summary>
    /// This reads from the current cursor, not from offset 0. It returns the whole object only
    /// while the cursor is still at the start.
    /// </summary>
    public byte[] ReadAll() => Read();
}

/// <summary>Цепочка блоков по 256 байт для длинных значений полей.</summary>
public sealed class Blob
{
    /// <summary>
    /// A chunk n starts at byte n*256 of the object. Each chunk is a 4-byte next index, a 2-byte
    /// length and up to 250 data bytes.
    /// </summary>
    private const int ChunkSize = 256;
    private readonly DBObject _obj;
    private readonly long _size;
    private readonly int _chunkOffset;

    public Blob(OneCdReader db, long size, long blobObjectOffset, int chunkOffset)
    {
        _obj = new DBObject(db, blobObjectOffset);
        _size = size;
        _chunkOffset = chunkOffset;
    }

    public byte[] Value()
    {
        // The size is used only for this empty check. The chain itself decides how much data is
        // collected.
        if (_size == 0) return Array.Empty<byte>();
        using var ms = new MemoryStream();
        // For example, chunkOffset 5 starts at byte 1280.
        long pos = ChunkSize * (long)_chunkOffset;
        int guard = 0;
        while (true)
        {
            _obj.Seek(pos);
            var data = _obj.Read(ChunkSize);
            // Fewer than 6 bytes means the end of the object, which ends the chain.
            if (data.Length < 6) break;
            uint nextChunk = BitConverter.ToUInt32(data, 0);
            // The stored length is clamped to the bytes actually read. A negative 16-bit value
            // skips the write.
            int chunkLength = Math.Min(BitConverter.ToInt16(data, 4), data.Length - 6);
            if (chunkLength > 0) ms.Write(data, 6, chunkLength);
            if (nextChunk == 0) break;
            pos = ChunkSize * (long)nextChunk;
            // This bounds the walk so that a chain pointing back into itself cannot loop forever.
            if (++guard > 5_000_000) throw new InvalidDataException("blob chain too long (loop?)");
        }
        return ms.ToArray();
    }
}

/// <summary>
/// DataOffset is the field's start within a row. DataLength includes the leading null-flag byte
/// when NullExists is set.
/// </summary>
public sealed class FieldDescription
{
    public string Name = "";
    public string Type = "";
    public bool NullExists;
    public int Length;
    public int Precision;
    public bool CaseSensitive;
    public int DataOffset;
    public int DataLength;
}

/// <summary>Описание таблицы: поля, индексы, смещения блоков данных — разбирается
/// регулярками из текста описания таблицы 1С.</summary>
public sealed class Table : IOneCTable
{
    /// <summary>
    /// The groups are 1 for the table name, 2 for the Fields block, 3 for Indexes, 4 for the
    /// Recordlock digit and 5 for the Files list.
    /// </summary>
    private static readonly Regex TableRe = new(
        @"\{""(\S+)"".*" +
        "\n" + @"\{""Fields"",\n([\s\S]*)\n\}," +
        @"\n\{""Indexes""(?:,|)([\s\S]*)\}," +
        @"\n\{""Recordlock"",""(\d)+""\}," +
        @"\n\{""Files"",(\S+)\}" + "\n" + @"\}");
    /// <summary>
    /// The groups are name, type, nullable flag, length, precision and a case flag, where "CS"
    /// means case-sensitive.
    /// </summary>
    private static readonly Regex FieldRe = new(
        @"\{""(\w+)"",""(\w+)"",(\d+),(\d+),(\d+),""(\w+)""\}");

    private readonly OneCdReader _db;
    private DBObject? _dataObj;

    public string Name { get; }
    public Dictionary<string, FieldDescription> Fields { get; } = new(StringComparer.OrdinalIgnoreCase);
    public bool RecordLock { get; }
    public int DataOffset { get; }
    public int BlobOffset { get; }
    public int IndexOffset { get; }
    public int RowLength { get; }
    /// <summary>
    /// Created on first use and cached. RowCount reads only its Length, so its cursor is not moved
    /// here.
    /// </summary>
    public DBObject DataObject => _dataObj ??= new DBObject(_db, DataOffset);
    public int RowCount
    {
        get
        {
            long len = DataObject.Length;
            if (len % RowLength != 0) throw new InvalidDataException("data length not multiple of row length");
            return (int)(len / RowLength);
        }
    }

    public Table(OneCdReader db, string description)
    {
        _db = db;
        var m = TableRe.Match(description);
        if (!m.Success) throw new FormatException("table description regex mismatch");
        Name = m.Groups[1].Value;
        RecordLock = m.Groups[4].Value == "1";
        // Files holds the data, blob and index object page numbers, separated by commas. Fewer
        // than three entries throws when indexed.
        var addrs = m.Groups[5].Value.Split(',');
        DataOffset = int.Parse(addrs[0]);
        BlobOffset = int.Parse(addrs[1]);
        IndexOffset = int.Parse(addrs[2]);

        string fields = m.Groups[2].Value;
        // Row byte 0 is the flag that Row.IsEmpty checks. When an RV field exists, bytes 1-16
        // belong to it and the other fields start at 17; otherwise they start at 1.
        int currentOffset = fields.Contains("\"RV\"") ? 17 : 1;
        foreach (var line in fields.Split('\n'))
        {
            var fm = FieldRe.Match(line);
            if (!fm.Success)
            {
                if (!string.IsNullOrWhiteSpace(line)) throw new FormatException("field regex mismatch: " + line);
                continue;
            }
            var f = new FieldDescription
            {
                Name = fm.Groups[1].Value,
                Type = fm.Groups[2].Value,
                NullExists = fm.Groups[3].Value == "1",
                Length = int.Parse(fm.Groups[4].Value),
                Precision = int.Parse(fm.Groups[5].Value),
                CaseSensitive = fm.Groups[6].Value == "CS",
            };
            // For example, a nullable NVC of length 10 takes 1 + 22 = 23 bytes.
            f.DataLength = (f.NullExists ? 1 : 0) + CalcFieldSize(f.Type, f.Length);
            // RV always sits at offset 1, whatever its place in the list, and does not advance the
            // running offset.
            if (f.Type == "RV") f.DataOffset = 1;
            else { f.DataOffset = currentOffset; currentOffset += f.DataLength; }
            Fields[f.Name] = f;
        }
        // A table with a single non-nullable L field reaches offset 2, so its row length is raised
        // to 5.
        RowLength = Math.Max(currentOffset, 5);
    }

    public static int CalcFieldSize(string type, int length) => type switch
    {
        "B" => length, "L" => 1, "N" => length / 2 + 1, "NC" => length * 2,
        "NVC" => length * 2 + 2, "RV" => 16, "NT" => 8, "I" => 8, "DT" => 7,
        _ => throw new ArgumentException("Unknown field type " + type),
    };

    public IEnumerable<Row> Rows()
    {
        // A fresh object on each call keeps every enumeration independent of the others and of
        // DataObject's cursor.
        var dobj = new DBObject(_db, DataOffset);
        while (true)
        {
            var bytes = dobj.Read(RowLength);
            if (bytes.Length == 0) break;
            // Rows whose flag marks them empty are yielded as well. Callers check IsEmpty.
            yield return new Row(_db, bytes, this);
        }
    }

    IEnumerable<IOneCRow> IOneCTable.Rows() => Rows();
    IReadOnlyDictionary<string, FieldDescription> IOneCTable.Fields => Fields;
}

/// <summary>Одна строка таблицы — ленивое чтение полей по описанию таблицы.</summary>
public sealed class Row : IOneCRow
{
    private readonly OneCdReader _db;
    private readonly byte[] _bytes;
    private readonly Table _table;

    public bool IsEmpty { get; }

    public Row(OneCdReader db, byte[] bytes, Table table)
    {
        _db = db;
        _bytes = bytes;
        _table = table;
        // When the first byte is 1, every field getter returns null, or 0 for GetNumeric.
        IsEmpty = bytes.Length != 0 && bytes[0] == 1;
    }

    /// <summary>
    /// This throws if the row is shorter than the field's offset plus length.
    /// </summary>
    private ReadOnlySpan<byte> FieldSpan(FieldDescription f) => _bytes.AsSpan(f.DataOffset, f.DataLength);

    public string? GetString(string name)
    {
        if (IsEmpty) return null;
        var f = _table.Fields[name];
        byte[] sp = FieldSpan(f).ToArray();
        int offset = 0;
        // For a nullable field, a flag byte of 0 means null and the value starts one byte later.
        if (f.NullExists) { if (sp[0] == 0) return null; offset = 1; }
        var span = sp.AsSpan(offset).ToArray();
        switch (f.Type)
        {
            // NC is fixed-length UTF-16, padded with NUL characters that are trimmed here.
            case "NC": return Encoding.Unicode.GetString(span).TrimEnd('\0');
            case "NVC": return NvcToString(span);
            default: throw new InvalidOperationException($"GetString on non-string field {name} ({f.Type})");
        }
    }

    public byte[]? GetBlobBytes(string name)
    {
        if (IsEmpty) return null;
        var f = _table.Fields[name];
        if (f.Type != "I" && f.Type != "NT") throw new InvalidOperationException(name + " is not a blob field (" + f.Type + ")");
        byte[] sp = FieldSpan(f).ToArray();
        int offset = 0;
        if (f.NullExists) { if (sp[0] == 0) return null; offset = 1; }
        // The pointer is a chunk index and then a byte length, both in the table's blob object.
        uint chunk = BitConverter.ToUInt32(sp, offset);
        uint len = BitConverter.ToUInt32(sp, offset + 4);
        var blob = new Blob(_db, len, _table.BlobOffset, (int)chunk);
        return blob.Value();
    }

    /// <summary>Указатель длинного поля «как есть» — без разворачивания цепочки.</summary>
    public (uint chunk, uint length)? GetBlobPointer(string name)
    {
        if (IsEmpty) return null;
        var f = _table.Fields[name];
        // Unlike GetBlobBytes, a field that is not a blob gives null instead of throwing.
        if (f.Type != "I" && f.Type != "NT") return null;
        byte[] sp = FieldSpan(f).ToArray();
        int offset = 0;
        if (f.NullExists) { if (sp[0] == 0) return null; offset = 1; }
        return (BitConverter.ToUInt32(sp, offset), BitConverter.ToUInt32(sp, offset + 4));
    }

    private static string NvcToString(byte[] nvc)
    {
        // NVC holds a 2-byte character count and then UTF-16 text. For example, a count of 3
        // decodes 6 bytes from offset 2.
        ushort len = BitConverter.ToUInt16(nvc, 0);
        if (len == 0) return "";
        return Encoding.Unicode.GetString(nvc, 2, len * 2);
    }

    public FieldDescription Field(string name) => _table.Fields[name];
    public bool Has(string name) => _table.Fields.ContainsKey(name);

    /// <summary>Сырые байты поля как есть — без null-флага и декодирования.</summary>
    private byte[]? Body(string name)
    {
        if (IsEmpty) return null;
        var f = _table.Fields[name];
        byte[] sp = FieldSpan(f).ToArray();
        int offset = 0;
        if (f.NullExists) { if (sp[0] == 0) return null; offset = 1; }
        return sp.AsSpan(offset).ToArray();
    }

    public byte[]? GetRawBytes(string name) => Body(name);

    public bool? GetBool(string name)
    {
        var span = Body(name);
        if (span is null) return null;
        // Any nonzero byte is true.
        return span[0] != 0;
    }

    public DateTime? GetDateTime(string name)
    {
        var span = Body(name);
        if (span is null || span.Length < 7) return null;
        // A value whose first two bytes are zero is treated as no date.
        if (span[0] == 0 && span[1] == 0) return null;
        // The digits are stored two per byte, so the hex text reads as decimal digits: bytes 0x12
        // 0x34 give "1234". The first 14 digits split into year, month, day, hour, minute and
        // second.
        string hex = string.Concat(span.Take(7).Select(x => x.ToString("X2")));
        int y = int.Parse(hex[0..4]), mo = int.Parse(hex[4..6]), d = int.Parse(hex[6..8]);
        int h = int.Parse(hex[8..10]), mi = int.Parse(hex[10..12]), s = int.Parse(hex[12..14]);
        if (y == 0 || mo == 0 || d == 0) return null;
        // A combination that DateTime rejects, such as month 13, gives null.
        try { return new DateTime(y, mo, d, h, mi, s); }
        catch { return null; }
    }

    public decimal GetNumeric(string name)
    {
        var span = Body(name);
        if (span is null) return 0;
        var f = _table.Fields[name];
        string hex = string.Concat(span.Select(x => x.ToString("X2")));
        int length = f.Length, precision = f.Precision;
        // The first nibble is the sign, where 0 means negative. Next come Length digits, and the
        // last Precision of them are the fraction. For example, length 5 and precision 2 with hex
        // "101234" give intPart "012" and fracPart "34", which is 12.34.
        string sign = hex.Length > 0 && hex[0] == '0' ? "-" : "";
        string intPart, fracPart;
        if (precision > 0)
        {
            intPart = hex.Substring(1, length + 1 - precision - 1);
            fracPart = hex.Substring(length + 1 - precision, precision);
            intPart = intPart + "." + fracPart;
        }
        else intPart = hex.Substring(1, length);
        // Text that cannot be parsed gives 0, just as a null value does.
        return decimal.TryParse(sign + intPart, NumberStyles.Number, CultureInfo.InvariantCulture, out var val) ? val : 0m;
    }
}
