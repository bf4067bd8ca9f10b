/*
 * Builds the record layout of a dBASE table in one of two ways. ReadHeader parses the 32-byte
 * table header and the 32-byte field descriptors after it, and returns null as soon as a byte
 * breaks the expected pattern. FromStructureCsv builds the same layout from the rows of a
 * description table whose first row holds column headings. Both give each field a byte offset that
 * starts at 1, after the deletion flag, and return null instead of throwing when the input is not
 * recognized. TypeLetter turns the type names found in description tables into one-letter field
 * types.
 */
using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using System.Text;
using WellaRio.Oracle.Storage;
namespace WellaRio.Oracle.Dbase;
/// <summary>
/// Record layout of one dBASE table – from its own header, or from a field
/// structure description sitting next to one of the database's files.
/// </summary>
public sealed class DbfStructure
{
    public byte Version { get; init; } = 0x03;       // III by default
    /// <summary>
    /// Stays 0 for layouts built by FromStructureCsv, which does not set it.
    /// </summary>
    public int HeaderLength { get; init; }
    public int RecordLength { get; init; }          // Incl. the one‑byte deletion flag
    /// <summary>
    /// Record count from header bytes 4–7; left at 0 for layouts from a description table.
    /// </summary>
    public long Records { get; init; }
    public byte CodePage { get; init; }
    public List<DbfField> Fields { get; init; } = [];
    public string Source { get; init; } = string.Empty;
    public string Kind { get; init; } = string.Empty;   // How the layout was derived
    public string Name { get; init; } = string.Empty;

    // Version bytes with a legitimate meaning – guards against a record image
    // whose first byte happens to be one of them
    private static readonly HashSet<byte> KnownVersions = [0x02, 0x03, 0x04, 0x05, 0x30, 0x31, 0x32, 0x43, 0x63, 0x83, 0x8b, 0x8e, 0xcb, 0xe5, 0xf5, 0xfb];

    /// <summary>
    /// Versions 0x30–0x32 make ReadHeader read the field position and null flag from the extra
    /// descriptor bytes.
    /// </summary>
    private static bool IsDbase4(byte version) => version is >= 0x30 and <= 0x32;

    /// <summary>Layout from a .dbf header – null when the bytes do not look like one</summary>
    public static DbfStructure? ReadHeader(IByteSource source, bool requireRecords)
    {
        var header = new byte[32];
        // A source shorter than 32 bytes, or with an unlisted first byte, is not treated as a
        // header.
        if (source.Read(0, header) < 32 || !KnownVersions.Contains(header[0])) return null;
        if (header[2] > 12 || header[3] > 31) return null;              // Date M/D
        var records = BinaryPrimitives.ReadUInt32LittleEndian(header.AsSpan(4));
        var headerLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(8));
        var recordLength = BinaryPrimitives.ReadUInt16LittleEndian(header.AsSpan(10));
        // The smallest valid header is the 32-byte table header plus one 32-byte descriptor plus
        // the terminator byte, which is 65.
        if (headerLength < 32 + 32 + 1 || recordLength < 2 || headerLength > source.Length) return null;
        // The declared records must fit in the file, with one record of slack. For example, a
        // header of 97 bytes with 10 records of 20 bytes needs 297 bytes, so a file under 277
        // bytes is rejected.
        if (requireRecords && headerLength + (long)records * recordLength > source.Length + recordLength) return null;
        var all = new byte[headerLength];
        source.Read(0, all);
        var dbase4 = IsDbase4(header[0]);
        var fields = new List<DbfField>();
        var offset = 1;                                                  // Byte 0 of a record is the deletion flag
        var at = 32;
        // The scan stops at the 0x0D terminator, or when another descriptor would not fit inside
        // the header.
        for (; at + 32 <= headerLength && all[at] != 0x0D; at += 32)
        {
            var descriptor = all.AsSpan(at, 32);
            // The name is zero-terminated within the first 11 bytes; with no zero, all 11 bytes
            // are used.
            var nameEnd = descriptor[..11].IndexOf((byte)0);
            var name = Encoding.ASCII.GetString(descriptor[..(nameEnd < 0 ? 11 : nameEnd)]).Trim();
            var type = char.ToUpperInvariant((char)descriptor[11]);
            int length = descriptor[16];
            int decimals = descriptor[17];
            if (name.Length == 0 || !OracleInfo.Tokens.FieldTypeLetters().Contains(type)) return null;
            var wide = dbase4;
            // For a character field, the decimals byte acts as the high byte of the length. A
            // length of 44 with decimals 1 gives 300.
            if (type == 'C' && decimals > 0)
            {
                length += decimals * 256;
                decimals = 0;
            }
            // dBASE IV keeps the field position in bytes 12–15 and the null
            // flag in byte 18
            var offsetTag = wide ? (int)BinaryPrimitives.ReadUInt32LittleEndian(descriptor[12..]) : 0;
            // NullBit and VarBit are 0 when the field carries that flag and -1 otherwise;
            // FromStructureCsv counts values of 0 or more as flag bits.
            fields.Add(new()
            {
                Name = name.ToUpperInvariant(), Type = type,
                Offset = offsetTag > 0 ? offsetTag : offset, Length = length, Decimals = decimals,
                NullBit = wide && (descriptor[18] & 0x02) != 0 ? 0 : -1,
                VarBit = type is 'Q' or 'V' ? 0 : -1,
            });
            offset += length;
        }
        // If at reached headerLength, no terminator was found. The field lengths plus the flag
        // byte must add up exactly to the record length.
        if (at >= headerLength || fields.Count == 0 || offset != recordLength) return null;
        // The code page is taken from header byte 29.
        return new()
        {
            Version = header[0], HeaderLength = headerLength, RecordLength = recordLength, Records = records,
            CodePage = header[29], Fields = fields, Source = source.Name,
            Kind = OracleInfo.Tokens.DbfHeader(), Name = DbfTable.TableName(source.Name),
        };
    }

    /// <summary>Layout from a structure description table – null when not recognizable</summary>
    public static DbfStructure? FromStructureCsv(string path, List<string[]> rows)
    {
        if (rows.Count < 2) return null;
        // Headings are reduced to their uppercase letters only, so "Field Len." and "FIELD_LEN"
        // both become "FIELDLEN".
        var header = rows[0].Select(h => new string(h.ToUpperInvariant().Where(char.IsLetter).ToArray())).ToArray();
        // Returns the index of the first heading that equals any of the given names, or -1 if none
        // does.
        int Column(string[] names) => Array.FindIndex(header, h => names.Contains(h));
        var nameColumn = Column([OracleInfo.Tokens.NameHeader1(), OracleInfo.Tokens.NameHeader2(), OracleInfo.Tokens.NameHeader3(), OracleInfo.Tokens.NameHeader4(), OracleInfo.Tokens.NameHeader5()]);
        var typeColumn = Column([OracleInfo.Tokens.TypeHeader1(), OracleInfo.Tokens.TypeHeader2(), OracleInfo.Tokens.TypeHeader3()]);
        var lengthColumn = Column([OracleInfo.Tokens.LengthHeader1(), OracleInfo.Tokens.LengthHeader2(), OracleInfo.Tokens.LengthHeader3(), OracleInfo.Tokens.LengthHeader4(), OracleInfo.Tokens.LengthHeader5()]);
        var decimalsColumn = Column([OracleInfo.Tokens.DecimalsHeader1(), OracleInfo.Tokens.DecimalsHeader2(), OracleInfo.Tokens.DecimalsHeader3(), OracleInfo.Tokens.DecimalsHeader4(), OracleInfo.Tokens.DecimalsHeader5()]);
        var nullColumn = Column([OracleInfo.Tokens.NullHeader1(), OracleInfo.Tokens.NullHeader2(), OracleInfo.Tokens.NullHeader3(), OracleInfo.Tokens.NullHeader4()]);
        // Only the decimals and null columns are optional.
        if (nameColumn < 0 || typeColumn < 0 || lengthColumn < 0) return null;
        var fields = new List<DbfField>();
        var offset = 1;
        var dbase4 = false;
        foreach (var row in rows.Skip(1))
        {
            // Rows too short to reach the name, type and length columns are skipped, as are rows
            // with a blank name.
            if (row.Length <= Math.Max(nameColumn, Math.Max(typeColumn, lengthColumn))) continue;
            if (row[nameColumn].Trim().Length == 0) continue;
            var type = TypeLetter(row[typeColumn]);
            // An unknown type, or a length that does not parse or is not positive, rejects the
            // whole description rather than just the row.
            if (type == 0 || !int.TryParse(row[lengthColumn].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var length) || length <= 0) return null;
            // A missing or unparsable decimals cell becomes 0.
            var decimals = decimalsColumn >= 0 && decimalsColumn < row.Length
                        && int.TryParse(row[decimalsColumn].Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var dec) ? dec : 0;
            // A null cell counts as true only when it matches one of the listed spellings after
            // trimming and uppercasing.
            var nullable = nullColumn >= 0 && nullColumn < row.Length;
            if (nullable)
            {
                var flag = row[nullColumn].Trim().ToUpperInvariant();
                nullable = flag == OracleInfo.Tokens.NullTrue1() || flag == OracleInfo.Tokens.NullTrue2()
                        || flag == OracleInfo.Tokens.NullTrue3() || flag == OracleInfo.Tokens.NullTrue4()
                        || flag == OracleInfo.Tokens.NullTrue5() || flag == OracleInfo.Tokens.NullTrue6();
            }
            // A nullable or dBASE IV family field means the structure came
            // from a dBASE IV table
            if (type is 'I' or 'Q' or 'T' or 'V' or 'Y'
                || ((type is 'B' or 'G' or 'M') && length is 4 or 8)
                || nullable) dbase4 = true;
            fields.Add(new()
            {
                Name = row[nameColumn].Trim().ToUpperInvariant(), Type = type, Offset = offset, Length = length,
                Decimals = decimals, NullBit = nullable ? 0 : -1, VarBit = type is 'Q' or 'V' ? 0 : -1,
            });
            offset += length;
        }
        if (fields.Count == 0) return null;
        // Null and variable length flags share one trailing bit map field,
        // one byte per eight flags
        var flagBits = fields.Count(f => f.NullBit >= 0) + fields.Count(f => f.VarBit >= 0);
        // With 3 nullable fields and 2 fields of type V there are 5 bits, which fit in 1 byte; 9
        // bits would need 2 bytes. The flag field is placed last, so the record length includes
        // it.
        if (flagBits > 0)
        {
            fields.Add(new() { Name = OracleInfo.Tokens.NullFlags(), Type = '0', Offset = offset, Length = (flagBits + 7) / 8 });
            offset += (flagBits + 7) / 8;
        }
        // HeaderLength and Records keep their defaults, and the version depends only on the dBASE
        // IV flag.
        return new()
        {
            Version = (byte)(dbase4 ? 0x30 : 0x03), RecordLength = offset, Fields = fields, Source = path,
            Kind = OracleInfo.Tokens.StructureDescription(), Name = DbfTable.TableName(path), CodePage = 0x03,
        };
    }

    /// <summary>
    /// A single letter is accepted if it is in the known set; otherwise the whole word is looked
    /// up, and '\0' on no match makes FromStructureCsv reject the description.
    /// </summary>
    private static char TypeLetter(string value)
    {
        var v = value.Trim().ToUpperInvariant();
        if (v.Length == 1 && OracleInfo.Tokens.StructureTypeLetters().Contains(v[0])) return v[0];
        return v switch
        {
            _ when v == OracleInfo.Tokens.VoCol() => 'C',
            _ when v == OracleInfo.Tokens.VoChar() => 'C',
            _ when v == OracleInfo.Tokens.VoText() => 'C',
            _ when v == OracleInfo.Tokens.VoString() => 'C',
            _ when v == OracleInfo.Tokens.VoInt() => 'N',
            _ when v == OracleInfo.Tokens.VoNum() => 'N',
            _ when v == OracleInfo.Tokens.VoNumber() => 'N',
            _ when v == OracleInfo.Tokens.VoRaw() => 'F',
            _ when v == OracleInfo.Tokens.VoDate() => 'D',
            _ when v == OracleInfo.Tokens.VoBool() => 'L',
            _ when v == OracleInfo.Tokens.VoLogic() => 'L',
            _ when v == OracleInfo.Tokens.VoBoolean() => 'L',
            _ when v == OracleInfo.Tokens.VoStr() => 'M',
            _ when v == OracleInfo.Tokens.VoPich() => 'G',
            _ when v == OracleInfo.Tokens.VoShort() => 'I',
            _ when v == OracleInfo.Tokens.VoInteger() => 'I',
            _ when v == OracleInfo.Tokens.VoMoney() => 'Y',
            _ when v == OracleInfo.Tokens.VoTime() => 'T',
            _ when v == OracleInfo.Tokens.VoFloat() => 'B',
            _ when v == OracleInfo.Tokens.VoPic() => 'V',
            _ when v == OracleInfo.Tokens.VoInt64() => 'Q',
            _ when v == OracleInfo.Tokens.VoUChar() => 'W',
            _ => '\0',
        };
    }
}
