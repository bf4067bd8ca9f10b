using System.Buffers.Binary;
using System.Text;

namespace WellaRio.Tests.TestData;

/// <summary>
/// A small Oracle SYSTEM data file and a Data Pump dump, written into a temp folder (deleted on
/// Dispose) the way WellaRio.Oracle's readers parse them. The constants are the facts tests assert on.
/// <para>Data file (8 KiB blocks, little-endian, DB <see cref="DbName"/>, file 1, tablespace 0):
/// 0 OS header, 1 file header, 2 root, 3 bootstrap (USER$, OBJ$, TAB$, COL$), 4-10 dictionary rows
/// (users, objects, tables, columns, LOB$, SEG$, PROPS$), 11 EMP rows, 12 the CLOB's block,
/// 13 AUDIT_LOG's segment header, 14 AUDIT_LOG's rows from before the truncate (data object
/// <see cref="TruncatedOldDataObj"/>), 15 an EMP block with a bad checksum, 16-18 the constraints (CON$, CDEF$,
/// CCOL$: EMP's and AUDIT_LOG's primary keys, and EMP's deferred foreign key to AUDIT_LOG), 19-23 never written.</para>
/// </summary>
public sealed class OracleTestFiles : IDisposable
{
    public const string DbName = "WELLA";
    public const int BlockSize = 8192, BlockCount = 24, GoodBlocks = 18, EmptyBlocks = 5, DamagedBlock = 15;
    public const string Owner = "SCOTT", OtherOwner = "HR";

    /// <summary>SCOTT.EMP: NUMBER, VARCHAR2, DATE, NUMBER and CLOB columns; three live rows and one deleted.</summary>
    public const string Table = "EMP";
    public const long TableObj = 1001;
    public static readonly string[] Columns = ["EMPNO", "ENAME", "HIREDATE", "SAL", "NOTES"];
    public static readonly string[] SqlTypes = ["NUMBER(4)", "VARCHAR2(10)", "DATE", "NUMBER(7,2)", "CLOB"];
    /// <summary>The live rows as the readers should give them as text (the CLOB only in the first).</summary>
    public static readonly string[][] LiveRows =
    [
        ["7369", "SMITH", "1980-12-17 00:00:00", "800", ClobText],
        ["7499", "ALLEN", "1981-02-20 00:00:00", "1600.5", ""],
        ["7521", "WARD", "1981-02-22 13:45:10", "1250.25", ""],
    ];
    public static readonly string[] DeletedRow = ["7566", "JONES", "1981-04-02 00:00:00", "2975", ""];
    public const string ClobText = "Joined as clerk; speaks Français, Español ✓";

    /// <summary>HR.AUDIT_LOG was truncated: the dictionary names data object 1005, its old rows carry 1004.</summary>
    public const string TruncatedTable = "AUDIT_LOG";
    public const uint TruncatedDataObj = 1005, TruncatedOldDataObj = 1004;
    public static readonly string[][] TruncatedRows = [["1", "login"], ["2", "logout"]];

    /// <summary>The dump holds SCOTT.DEPT (and its master table SYS.SYS_EXPORT_SCHEMA_01).</summary>
    public const string DumpTable = "DEPT";
    public static readonly string[] DumpColumns = ["DEPTNO", "DNAME", "LOC"];
    public static readonly string[][] DumpRows = [["10", "ACCOUNTING", "NEW YORK"], ["20", "RESEARCH", "DALLAS"]];

    public OracleTestFiles()
    {
        Directory.CreateDirectory(Folder);
        File.WriteAllBytes(DataFile, BuildDataFile());
        File.WriteAllBytes(DumpFile, BuildDump());
    }

    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "wellario-oradata-" + Guid.NewGuid().ToString("N"));
    public string DataFile => Path.Combine(Folder, "system01.dbf");
    public string DumpFile => Path.Combine(Folder, "expdp.dmp");

    public void Dispose()
    {
        try { Directory.Delete(Folder, true); } catch (IOException) { }
    }

    // ---- values as Oracle stores them ----

    /// <summary>NUMBER: exponent byte (excess 0xC1, complemented for negatives), base-100 digits + 1.</summary>
    public static byte[] Num(decimal v)
    {
        if (v == 0) return [0x80];
        bool neg = v < 0;
        v = Math.Abs(v);
        int e = 0;
        while (v >= 100) { v /= 100; e++; }
        while (v < 1) { v *= 100; e--; }
        var d = new List<int>();
        while (v != 0 && d.Count < 20) { int x = (int)Math.Truncate(v); d.Add(x); v = (v - x) * 100; }
        while (d[^1] == 0) d.RemoveAt(d.Count - 1);
        var b = new List<byte> { (byte)(neg ? 0x3E - e : 0xC1 + e) };
        b.AddRange(d.Select(x => (byte)(neg ? 101 - x : x + 1)));
        if (neg && d.Count < 20) b.Add(102);
        return [.. b];
    }

    public static byte[] Date(int y, int mo, int d, int h = 0, int mi = 0, int s = 0) =>
        [(byte)(y / 100 + 100), (byte)(y % 100 + 100), (byte)mo, (byte)d, (byte)(h + 1), (byte)(mi + 1), (byte)(s + 1)];

    public static byte[] Str(string s) => Encoding.UTF8.GetBytes(s);

    // ---- the data file ----

    private const uint DbId = 0x5EED1234, ScnBase = 0x00012340;
    private const uint BootObj = 59, UserObj = 22, ObjObj = 18, TabObj = 4, ColObj = 21, LobSysObj = 80, SegObj = 14, PropsObj = 98, ConObj = 28, CdefObj = 31, CcolObj = 32;
    private const long LobObj = 1002, AuditObj = 1003, ScottNo = 101, HrNo = 102;
    private static readonly byte[] LobId = [0, 0, 0, 1, 0, 0, 0, 0, 0x12, 0x34];

    private static uint Dba(int block) => (1u << 22) | (uint)block;

    private static byte[] BuildDataFile()
    {
        var file = new byte[BlockCount * BlockSize];
        Span<byte> Block(int n) => file.AsSpan(n * BlockSize, BlockSize);

        // Block 0: the OS header - block size and the little-endian magic.
        BinaryPrimitives.WriteUInt32LittleEndian(Block(0)[20..], BlockSize);
        Block(0)[28] = 0x7D; Block(0)[29] = 0x7C; Block(0)[30] = 0x7B; Block(0)[31] = 0x7A;

        // Block 1: the file header.
        var h = Block(1);
        Put32(h, 24, 0x13000000);                 // compatibility 19.0.0
        Put32(h, 28, DbId);
        Encoding.ASCII.GetBytes(DbName).CopyTo(h[32..]);
        Put32(h, 44, BlockCount);
        h[52] = 1;                                // absolute file number
        Put32(h, 96, Dba(2));                     // root DBA: the bootstrap follows it
        Put32(h, 332, 0);                         // tablespace 0
        h[336] = 6; Encoding.ASCII.GetBytes("SYSTEM").CopyTo(h[338..]);
        Put32(h, 368, 1);                         // relative file number
        BinaryPrimitives.WriteUInt64LittleEndian(h[484..], 0x123456);
        Stamp(h, 0x0B, 1);

        Stamp(Block(2), 0x10, 2);                 // root: a segment header

        static byte[][] Create(string sql, long objNo) => [Num(0), Num(objNo), Str(sql)];
        Rows(Block(3), 3, BootObj,
            [Num(0), Num(0), Str("19.0.0.0.0")],
            Create("CREATE TABLE USER$(\"USER#\" NUMBER NOT NULL,\"NAME\" VARCHAR2(128) NOT NULL) STORAGE (  OBJNO 22)", UserObj),
            Create("CREATE TABLE OBJ$(\"OBJ#\" NUMBER NOT NULL,\"DATAOBJ#\" NUMBER,\"OWNER#\" NUMBER NOT NULL,\"NAME\" VARCHAR2(128) NOT NULL,"
                + "\"TYPE#\" NUMBER NOT NULL,\"CTIME\" DATE NOT NULL) STORAGE (  OBJNO 18)", ObjObj),
            Create("CREATE TABLE TAB$(\"OBJ#\" NUMBER NOT NULL,\"DATAOBJ#\" NUMBER,\"TS#\" NUMBER NOT NULL,\"FILE#\" NUMBER NOT NULL,"
                + "\"BLOCK#\" NUMBER NOT NULL,\"PROPERTY\" NUMBER NOT NULL) STORAGE (  OBJNO 4)", TabObj),
            Create("CREATE TABLE COL$(\"OBJ#\" NUMBER NOT NULL,\"COL#\" NUMBER NOT NULL,\"SEGCOL#\" NUMBER NOT NULL,\"INTCOL#\" NUMBER NOT NULL,"
                + "\"NAME\" VARCHAR2(128) NOT NULL,\"TYPE#\" NUMBER NOT NULL,\"LENGTH\" NUMBER NOT NULL,\"PRECISION#\" NUMBER,\"SCALE\" NUMBER,"
                + "\"NULL$\" NUMBER NOT NULL,\"CHARSETFORM\" NUMBER) STORAGE (  OBJNO 21)", ColObj));

        Rows(Block(4), 4, UserObj, [Num(0), Str("SYS")], [Num(ScottNo), Str("SCOTT")], [Num(HrNo), Str("HR")]);

        var created = Date(2024, 3, 1, 10, 0, 0);
        byte[][] Obj(long no, long dataObj, long owner, string name, int type) => [Num(no), Num(dataObj), Num(owner), Str(name), Num(type), created];
        Rows(Block(5), 5, ObjObj,
            Obj(LobSysObj, LobSysObj, 0, "LOB$", 2), Obj(SegObj, SegObj, 0, "SEG$", 2), Obj(PropsObj, PropsObj, 0, "PROPS$", 2),
            Obj(TableObj, TableObj, ScottNo, Table, 2), Obj(LobObj, LobObj, ScottNo, "SYS_LOB0000001001C00005$$", 21),
            Obj(AuditObj, TruncatedDataObj, HrNo, TruncatedTable, 2),
            Obj(ConObj, ConObj, 0, "CON$", 2), Obj(CdefObj, CdefObj, 0, "CDEF$", 2), Obj(CcolObj, CcolObj, 0, "CCOL$", 2));

        static byte[][] Tab(long no, long dataObj, int headerBlock) => [Num(no), Num(dataObj), Num(0), Num(1), Num(headerBlock), Num(0)];
        Rows(Block(6), 6, TabObj, Tab(LobSysObj, LobSysObj, 8), Tab(SegObj, SegObj, 9), Tab(PropsObj, PropsObj, 10),
            Tab(TableObj, TableObj, 11), Tab(AuditObj, TruncatedDataObj, 13), Tab(ConObj, ConObj, 16), Tab(CdefObj, CdefObj, 17), Tab(CcolObj, CcolObj, 18));

        var cols = new List<byte[][]>();
        void Cols(long obj, params (string Name, int Type, int Length, int? Precision, int? Scale, bool NotNull)[] list)
        {
            for (int i = 0; i < list.Length; i++)
            {
                var c = list[i];
                cols.Add([Num(obj), Num(i + 1), Num(i + 1), Num(i + 1), Str(c.Name), Num(c.Type), Num(c.Length),
                    c.Precision is { } p ? Num(p) : null, c.Scale is { } s ? Num(s) : null, Num(c.NotNull ? 1 : 0), Num(c.Type is 1 or 112 ? 1 : 0)]);
            }
        }
        Cols(LobSysObj, ("OBJ#", 2, 22, null, null, true), ("INTCOL#", 2, 22, null, null, true), ("LOBJ#", 2, 22, null, null, true),
            ("TS#", 2, 22, null, null, true), ("CHUNK", 2, 22, null, null, true));
        Cols(SegObj, ("TS#", 2, 22, null, null, true), ("FILE#", 2, 22, null, null, true), ("BLOCK#", 2, 22, null, null, true));
        Cols(PropsObj, ("NAME", 1, 128, null, null, true), ("VALUE$", 1, 4000, null, null, false));
        Cols(TableObj, ("EMPNO", 2, 22, 4, 0, true), ("ENAME", 1, 10, null, null, false), ("HIREDATE", 12, 7, null, null, false),
            ("SAL", 2, 22, 7, 2, false), ("NOTES", 112, 4000, null, null, false));
        Cols(AuditObj, ("ID", 2, 22, null, 0, false), ("MSG", 1, 40, null, null, false));
        Cols(ConObj, ("OWNER#", 2, 22, null, null, true), ("NAME", 1, 128, null, null, true), ("CON#", 2, 22, null, null, true));
        Cols(CdefObj, ("CON#", 2, 22, null, null, true), ("OBJ#", 2, 22, null, null, true), ("TYPE#", 2, 22, null, null, true),
            ("RCON#", 2, 22, null, null, false), ("ROBJ#", 2, 22, null, null, false), ("DEFERRED", 2, 22, null, null, false));
        Cols(CcolObj, ("CON#", 2, 22, null, null, true), ("POS#", 2, 22, null, null, true), ("COL#", 2, 22, null, null, true));
        Rows(Block(7), 7, ColObj, [.. cols]);

        Rows(Block(8), 8, LobSysObj, [Num(TableObj), Num(5), Num(LobObj), Num(0), Num(1)]);
        Rows(Block(9), 9, SegObj, [Num(0), Num(1), Num(11)], [Num(0), Num(1), Num(13)]);
        Rows(Block(10), 10, PropsObj, [Str("NLS_CHARACTERSET"), Str("AL32UTF8")], [Str("NLS_NCHAR_CHARACTERSET"), Str("AL16UTF16")]);

        // SCOTT.EMP; the first row's NOTES is a BasicFile locator whose one block is block 12.
        var text = Encoding.BigEndianUnicode.GetBytes(ClobText);
        var locator = new byte[40];
        locator[1] = 0x54; locator[3] = 1; locator[4] = 2; locator[5] = 0x0C; locator[9] = 1;
        LobId.CopyTo(locator, 10);
        BinaryPrimitives.WriteUInt16BigEndian(locator.AsSpan(28), (ushort)text.Length);   // bytes in the last block
        BinaryPrimitives.WriteUInt32BigEndian(locator.AsSpan(36), Dba(12));              // the block list
        byte[][] Emp(int no, string name, byte[] hired, decimal sal, byte[]? notes) => [Num(no), Str(name), hired, Num(sal), notes];
        Rows(Block(11), 11, (uint)TableObj,
            Emp(7369, "SMITH", Date(1980, 12, 17), 800, locator),
            Emp(7499, "ALLEN", Date(1981, 2, 20), 1600.5m, null),
            Emp(7521, "WARD", Date(1981, 2, 22, 13, 45, 10), 1250.25m, null),
            Deleted(Emp(7566, "JONES", Date(1981, 4, 2), 2975, null)));

        var lob = Block(12);
        LobId.CopyTo(lob[24..]);
        text.CopyTo(lob[56..]);
        Stamp(lob, 40, 12);

        Stamp(Block(13), 0x23, 13);               // AUDIT_LOG's segment header
        Rows(Block(14), 14, TruncatedOldDataObj, [Num(1), Str("login")], [Num(2), Str("logout")]);

        Rows(Block(15), 15, (uint)TableObj, Emp(7900, "JAMES", Date(1981, 12, 3), 950, null));
        Block(15)[16] ^= 0x5A;                    // the stored checksum no longer matches

        // Constraints 1 and 2 are the primary keys; 3 is deferrable and initially deferred (DEFERRED 3).
        Rows(Block(16), 16, ConObj, [Num(ScottNo), Str("PK_EMP"), Num(1)], [Num(HrNo), Str("PK_AUDIT"), Num(2)], [Num(ScottNo), Str("FK_EMP_AUDIT"), Num(3)]);
        Rows(Block(17), 17, CdefObj, [Num(1), Num(TableObj), Num(2), null, null, Num(0)], [Num(2), Num(AuditObj), Num(2), null, null, Num(0)],
            [Num(3), Num(TableObj), Num(4), Num(2), Num(AuditObj), Num(3)]);
        Rows(Block(18), 18, CcolObj, [Num(1), Num(1), Num(1)], [Num(2), Num(1), Num(1)], [Num(3), Num(1), Num(1)]);
        return file;
    }

    /// <summary>A row whose piece carries the deleted flag: the marker goes first in its column list.</summary>
    private static byte[]?[] Deleted(byte[]?[] cols) => [RowDeleted, .. cols];
    private static readonly byte[] RowDeleted = [];

    private static void Put32(Span<byte> b, int at, uint v) => BinaryPrimitives.WriteUInt32LittleEndian(b[at..], v);

    /// <summary>The 20-byte block header, the 4-byte tail and the XOR checksum (flag 0x04).</summary>
    private static void Stamp(Span<byte> block, byte type, int blockNo)
    {
        block[0] = type;
        block[1] = 0xA2;
        Put32(block, 4, Dba(blockNo));
        Put32(block, 8, ScnBase + (uint)blockNo);
        block[14] = 1;
        block[15] = 0x04;
        Put32(block, block.Length - 4, (((ScnBase + (uint)blockNo) & 0xFFFF) << 16) | ((uint)type << 8) | 1);
        block[16] = block[17] = 0;
        ulong acc = 0;
        for (int i = 0; i < block.Length; i += 8) acc ^= BinaryPrimitives.ReadUInt64LittleEndian(block[i..]);
        acc ^= acc >> 32;
        acc ^= acc >> 16;
        BinaryPrimitives.WriteUInt16LittleEndian(block[16..], (ushort)acc);
    }

    /// <summary>
    /// A table data block of one table: KTBBH with two ITL slots, KDBH at 92, table directory,
    /// row directory and the row pieces packed against the tail. A null column is null.
    /// </summary>
    private static void Rows(Span<byte> block, int blockNo, uint dataObj, params byte[]?[][] rows)
    {
        const int kdbh = 20 + 24 + 2 * 24;
        block[20] = 1;                            // table data
        Put32(block, 24, dataObj);
        block[36] = 2;                            // ITL slots
        block[kdbh + 1] = 1;                      // one table
        BinaryPrimitives.WriteUInt16LittleEndian(block[(kdbh + 2)..], (ushort)rows.Length);
        int dirEnd = 14 + 4 + 2 * rows.Length;
        BinaryPrimitives.WriteInt16LittleEndian(block[(kdbh + 6)..], (short)dirEnd);
        BinaryPrimitives.WriteInt16LittleEndian(block[(kdbh + 16)..], (short)rows.Length);
        int pos = block.Length - 4;
        for (int r = 0; r < rows.Length; r++)
        {
            var cols = rows[r];
            bool deleted = cols.Length > 0 && ReferenceEquals(cols[0], RowDeleted);
            if (deleted) cols = cols[1..];
            var piece = new List<byte> { (byte)(deleted ? 0x3C : 0x2C), 0, (byte)cols.Length };
            foreach (var c in cols)
            {
                if (c is null) { piece.Add(0xFF); continue; }
                if (c.Length < 250) piece.Add((byte)c.Length);
                else { piece.Add(254); piece.Add((byte)c.Length); piece.Add((byte)(c.Length >> 8)); }
                piece.AddRange(c);
            }
            pos -= piece.Count;
            piece.ToArray().CopyTo(block[pos..]);
            BinaryPrimitives.WriteInt16LittleEndian(block[(kdbh + 18 + 2 * r)..], (short)(pos - kdbh));
        }
        BinaryPrimitives.WriteInt16LittleEndian(block[(kdbh + 8)..], (short)(pos - kdbh));
        BinaryPrimitives.WriteInt16LittleEndian(block[(kdbh + 10)..], (short)(pos - kdbh - dirEnd));
        Stamp(block, 6, blockNo);
    }

    // ---- the dump ----

    /// <summary>
    /// 4 KiB blocks: 0 the file header (the master table's quoted name at 67), 1 SCOTT.DEPT's XML
    /// description and rows, 2 the master table's description and its TABLE_DATA row.
    /// </summary>
    private static byte[] BuildDump()
    {
        const int bs = 4096;
        var dump = new byte[3 * bs];
        Encoding.ASCII.GetBytes("\"SYS\".\"SYS_EXPORT_SCHEMA_01\"").CopyTo(dump, 67);
        byte[] deptData = DumpRowsOf(DumpRows.Select(r => new[] { Num(decimal.Parse(r[0])), Str(r[1]), Str(r[2]) }));
        DumpBlock(dump.AsSpan(bs, bs), 123, Owner, DumpTable,
            [("DEPTNO", 2, 22, 2, 0), ("DNAME", 1, 14, null, null), ("LOC", 1, 13, null, null)], deptData);
        DumpBlock(dump.AsSpan(2 * bs, bs), 124, "SYS", "SYS_EXPORT_SCHEMA_01",
            [("PROCESSING_OBJECT_TYPE", 1, 128, null, null), ("OBJECT_SCHEMA", 1, 128, null, null), ("OBJECT_NAME", 1, 128, null, null),
             ("PARTITION_NAME", 1, 128, null, null), ("OBJECT_SIZE", 2, 22, null, null), ("ROW_COUNT", 2, 22, null, null), ("LENGTH_BYTES", 2, 22, null, null)],
            DumpRowsOf([[Str("TABLE_DATA"), Str(Owner), Str(DumpTable), null, Num(deptData.Length), Num(DumpRows.Length), Num(deptData.Length)]]));
        return dump;
    }

    private static void DumpBlock(Span<byte> block, int objNo, string owner, string name,
        (string Name, int Type, int Length, int? Precision, int? Scale)[] cols, byte[] rows)
    {
        var xml = new StringBuilder("<?xml version=\"1.0\"?><ROWSET><ROW><O_DESCRIPTION>")
            .Append($"<OBJ_NUM>{objNo}</OBJ_NUM><OWNER_NAME>{owner}</OWNER_NAME><NAME>{name}</NAME><PROPERTY>0</PROPERTY>")
            .Append("<CSID>AL32UTF8</CSID><NCSID>AL16UTF16</NCSID><COL_LIST>");
        for (int i = 0; i < cols.Length; i++)
        {
            var c = cols[i];
            xml.Append($"<COL_LIST_ITEM><NAME>{c.Name}</NAME><COL_NUM>{i + 1}</COL_NUM><INT_COL_NUM>{i + 1}</INT_COL_NUM>")
               .Append($"<TYPE_NUM>{c.Type}</TYPE_NUM><LENGTH>{c.Length}</LENGTH><PRECISION>{c.Precision}</PRECISION><SCALE>{c.Scale}</SCALE>")
               .Append($"<NULL_FLAG>0</NULL_FLAG><PROPERTY>0</PROPERTY><TYPE_CHARSET_FORM>{(c.Type == 1 ? 1 : 0)}</TYPE_CHARSET_FORM></COL_LIST_ITEM>");
        }
        xml.Append("</COL_LIST></O_DESCRIPTION></ROW></ROWSET>");
        var head = Encoding.ASCII.GetBytes(xml.ToString());
        head.CopyTo(block[2..]);
        rows.CopyTo(block[(2 + head.Length)..]);
    }

    /// <summary>Each row one record: flags 0x0C (a row's first and last record), column count, columns; 00 00 ends.</summary>
    private static byte[] DumpRowsOf(IEnumerable<byte[]?[]> rows)
    {
        var b = new List<byte>();
        foreach (var row in rows)
        {
            b.Add(0x0C);
            b.Add((byte)row.Length);
            foreach (var c in row)
            {
                if (c is null) { b.Add(0xFF); continue; }
                b.Add((byte)c.Length);
                b.AddRange(c);
            }
        }
        b.AddRange([0, 0]);
        return [.. b];
    }
}
