/*
 * Writes a dBASE/FoxPro table file from a DbfTable's raw record bytes, either keeping every record
 * or only the deleted ones, and copies the memo file alongside. Write reserves zeroed header
 * space, streams the records, appends the 0x1A end byte, then seeks back and fills in the real
 * header once the record count is known. MapType picks each field's output type code and flag
 * byte. TruncName builds unique field names of at most ten characters.
 */
using System.Buffers.Binary;
using System.Text;

namespace WellaRio.Oracle.Dbase;

public sealed class DbfWriteResult
{
    public long Records;
    public long DeletedRecords;
    /// <summary>
    /// Slots the table reports as neither live nor deleted, never below zero.
    /// </summary>
    public long SkippedSlots;
    public string? MemoFile;
    public List<string> Notes { get; } = new();
}

/// <summary>Escreve registros em arquivo FoxPro/dBASE(III/IV) a partir de linhas/texto.</summary>
public static class DbfWriter
{
    public static DbfWriteResult Write(DbfTable table, string path,
        bool deletedOnly, CancellationToken cancel = default)
    {
        var result = new DbfWriteResult();
        bool fox = table.IsVisualFoxPro;
        bool hasMemo = table.MemoPath != null && table.Fields.Any(f => f.IsMemo && !f.MemoAsNumber);

        // ---- campos de saída ----
        var fields = table.Fields.Select(f => f.Clone()).ToList();
        var flags  = table.NullFlagsField;
        if (flags != null) fields.Add(flags.Clone());
        // Sorting by offset puts the field descriptors in the same order as the bytes in each
        // record.
        fields.Sort((a, b) => a.Offset.CompareTo(b.Offset));

        // nomes 10 chars, sem duplicatas
        var used = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var f in fields)
        {
            f.Name = TruncName(f.Name, used);
            if (f.IsMemo && (f.MemoAsNumber || !hasMemo))
                result.Notes.Add(f.Name + ": memo → numérico/caractere");
        }
        // The header is 32 bytes, plus 32 per field, plus the 0x0D terminator, plus 263 more for
        // Visual FoxPro. For example, 5 fields in a non-FoxPro file give 32+160+1=193.
        int headerLen = 32 + 32 * fields.Count + 1 + (fox ? 263 : 0);
        // The header length must fit the 16-bit slot at bytes 8–9.
        if (headerLen > 0xFFFF) throw new InvalidDataException("Muitos campos para o formato DBF.");

        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var fs = new FileStream(path, FileMode.Create, FileAccess.ReadWrite,
                                      FileShare.Read, 1 << 20);
        // These are placeholder zeros, because the record count is only known after the body has
        // been written.
        fs.Write(new byte[headerLen]);            // espaço do cabeçalho

        // ---- corpo ----
        long written = 0;
        table.ForEachRecordText(rec =>
        {
            cancel.ThrowIfCancellationRequested();
            bool deleted = rec[0] == 0x2A;
            // In deletedOnly mode, live records are skipped. Otherwise every record is written.
            if (deletedOnly != deleted && deletedOnly) return;   // só apagados
            // Deleted records exported in deletedOnly mode get their 0x2A marker replaced with a
            // space, so they come out as live records.
            if (deletedOnly) rec[0] = 0x20; else if (deleted) result.DeletedRecords++;
            fs.Write(rec);
            written++;
        }, int.MaxValue);
        // This count comes from the table's own counters, not from the loop above.
        result.SkippedSlots = table.Slots - (table.LiveRecords + table.DeletedRecords);
        if (result.SkippedSlots < 0) result.SkippedSlots = 0;
        fs.WriteByte(0x1A);
        result.Records = written;

        // ---- cabeçalho real ----
        var hdr = new byte[headerLen];
        hdr[0] = fox ? (byte)0x30 : (hasMemo ? (byte)0x83 : (byte)0x03);
        var dt = DateTime.Today;
        hdr[1] = (byte)(dt.Year - 1900); hdr[2] = (byte)dt.Month; hdr[3] = (byte)dt.Day;
        BinaryPrimitives.WriteUInt32LittleEndian(hdr.AsSpan(4), (uint)written);
        BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(8), (ushort)headerLen);
        BinaryPrimitives.WriteUInt16LittleEndian(hdr.AsSpan(10), (ushort)table.RecordLength);
        if (fox && hasMemo) hdr[28] = 2;
        hdr[29] = table.CodePageByte != 0 ? table.CodePageByte : (byte)0x03;

        int o = 32;
        foreach (var f in fields)
        {
            var rd = hdr.AsSpan(o, 32);
            var name = Encoding.ASCII.GetBytes(f.Name);
            name.AsSpan(0, Math.Min(10, name.Length)).CopyTo(rd);
            var (ftype, extra) = MapType(f, fox, hasMemo);
            rd[11] = (byte)ftype;
            if (fox) BinaryPrimitives.WriteUInt32LittleEndian(rd[12..], (uint)f.Offset);
            // Character fields longer than 255 store their length as low and high bytes in the
            // length and decimals slots. For example, 300 is stored as 0x2C, 0x01.
            if (ftype == 'C' && f.Length > 255)
            {
                rd[16] = (byte)(f.Length & 0xFF); rd[17] = (byte)(f.Length >> 8);
            }
            else
            {
                rd[16] = (byte)f.Length; rd[17] = (byte)f.Decimals;
            }
            rd[18] = extra;
            o += 32;
        }
        hdr[o] = 0x0D;
        // The stream was opened ReadWrite, so the finished header can overwrite the placeholder at
        // the start.
        fs.Position = 0;
        fs.Write(hdr);

        // ---- memo ----
        if (hasMemo)
        {
            // The memo file gets the .fpt extension for FoxPro or when the source memo path
            // contains ".fpt", and .dbt otherwise. An existing file at that path is overwritten.
            string memoDst = Path.ChangeExtension(path,
                fox || table.MemoPath!.Contains(".fpt", StringComparison.OrdinalIgnoreCase) ? ".fpt" : ".dbt");
            File.Copy(table.MemoPath!, memoDst, true);
            result.MemoFile = memoDst;
        }
        return result;
    }

    /// <summary>Tipo de saída para um campo de entrada.</summary>
    private static (char type, byte extra) MapType(DbfField f, bool fox, bool hasMemo)
    {
        byte extra = 0;
        // In FoxPro, a field with a null bit gets 0x02 in its flag byte.
        if (fox && f.NullBit >= 0) extra |= 0x02;
        switch (f.Type)
        {
            case '0':                       // NullFlags → campo de sistema
                return ('0', 0x05);         // binário oculto
            case 'R':                       // RAW → character binário
                return ('C', (byte)(fox ? (extra | 0x04) : extra));
            case 'G': case 'P': case 'W': case 'M': case 'B':
                if (f.IsMemo)
                {
                    if (hasMemo && !f.MemoAsNumber)
                        return (f.Type, (byte)(fox ? (extra | 0x04) : extra));   // declara como memo
                    // numérico/character sem memo real → vira caractere na raiz
                    if (f.Length == 4 && fox) return ('I', extra);
                    return ('C', extra);
                }
                if (f.Type == 'B')          // binary fora de memo → nativo só no FoxPro
                    return (fox ? f.Type : 'C', extra);
                break;
            case 'I': case 'T': case 'Y':
                if (fox) return (f.Type, extra);          // inteiro/data/currency nativos
                return ('C', extra);
        }
        return (f.Type, extra);
    }

    private static string TruncName(string name, HashSet<string> used)
    {
        var sb = new StringBuilder();
        foreach (char c in name.ToUpperInvariant())
            if (char.IsAsciiLetterOrDigit(c) || c == '_') sb.Append(c);
        // A name that is empty or starts with a digit gets an "F" prefix, so "1st" becomes "F1ST".
        string b = sb.Length == 0 || char.IsDigit(sb[0]) ? "F" + sb.ToString() : sb.ToString();
        if (b.Length > 10) b = b[..10];
        string cand = b; int i = 2;
        while (!used.Add(cand))
        {
            string suf = i.ToString();
            // On a collision the base is shortened so base plus numeric suffix stays within 10
            // characters. For example, a second "CUSTOMERID" becomes "CUSTOMERI2", and the tenth
            // becomes "CUSTOMER10".
            cand = b[..Math.Min(b.Length, 10 - suf.Length)] + suf;
            i++;
        }
        return cand;
    }
}
