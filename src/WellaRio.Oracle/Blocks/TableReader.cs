using System;
using System.Buffers;
using System.Threading;
using WellaRio.Oracle.Storage;

namespace WellaRio.Oracle.Blocks;

/// <summary>Read range of a data/cluster table or an index: an object id (and optionally a tablespace to qualify it).</summary>
public readonly record struct RowSource(uint DataObj, int TsNo, int ClusterTable = 0, bool Iot = false, uint OverflowObj = 0);

public sealed class ReadStats
{
    public long Blocks;
    public long UnreadableBlocks;
    public long Rows;
    public long DeletedRows;
    public long IncompleteRows;
    public long BadRows;
    public long CompressedBlocks;
}

/// <summary>
/// Reads the rows of a table or index-organized table by object id, walking the block runs found by the BlockMap and
/// following chained row pieces into other blocks. For cluster-table rows the key columns are taken from the cluster key
/// piece in the same block.
/// </summary>
public sealed class TableReader
{
    private readonly OraDatabase _db;
    private readonly BlockMap _map;
    /// <summary>
    /// Reset and refilled for every row before each onRow call.
    /// </summary>
    private readonly OraRow _row = new();          // scratch row — OnRow receivers must not retain it
    private byte[] _scratch = [];
    /// <summary>
    /// Separate from _readBuf so following a chain does not overwrite the blocks still being
    /// walked.
    /// </summary>
    private byte[] _fwd = [];          // FetchForward chunk buffer — only ever grows, never released
    private byte[] _readBuf = [];      // buffer for the leaf-block read — only ever grows, never released

    public TableReader(OraDatabase db) { _db = db; _map = db.Map ?? throw new InvalidOperationException("database is not attached"); }

    /// <summary>Streams rows to <paramref name="onRow"/> (the row object is a reused buffer — copy if you keep it).</summary>
    public ReadStats Read(RowSource source, RowFilter filter, Action<OraRow> onRow, CancellationToken cancel = default)
    {
        var stats = new ReadStats();
        var runs = source.Iot ? _map.IndexBlocks(source.DataObj) : _map.TableBlocks(source.DataObj);
        foreach (var run in runs)
        {
            var file = _db.Files[run.File];
            // A negative tablespace on either side matches any file.
            if (source.TsNo >= 0 && file.TsNo >= 0 && file.TsNo != source.TsNo) continue;
            int bs = file.BlockSize;
            // The buffer holds up to 128 blocks of this file's size; e.g. 128 × 8192 = 1 MiB.
            if (_readBuf.Length < 128 * bs) _readBuf = new byte[128 * bs];

            uint rel = 0;
            while (rel < run.Count)
            {
                cancel.ThrowIfCancellationRequested();
                int chunk = (int)Math.Min(128u, run.Count - rel);
                int ok = file.ReadBlocks(run.Start + rel, chunk, _readBuf);
                // If nothing can be read, the rest of the run counts as unreadable and the run is
                // abandoned.
                if (ok == 0) { stats.UnreadableBlocks += run.Count - rel; break; }
                for (int i = 0; i < ok; i++)
                    if (source.Iot) ReadIotLeafBlock(_readBuf.AsSpan(i * bs, bs), file, run.File, run.Start + rel + (uint)i, source, filter, onRow, stats);
                    else ReadBlock(_readBuf.AsSpan(i * bs, bs), file, run.File, run.Start + rel + (uint)i, source, filter, onRow, stats);
                // Advancing by the blocks actually read lets a short read retry from the first
                // unread block.
                rel += (uint)ok;
            }
        }
        return stats;
    }

    // -------------------------------------------------------------------------------------------------
    // Leaf blocks of an IOT segment hold the key columns of each entry followed by a row piece with the remaining columns;
    // columns beyond the leaf are followed into the overflow segment.
    // -------------------------------------------------------------------------------------------------
    private void ReadIotLeafBlock(ReadOnlySpan<byte> block, OraDataFile file, int fileIndex, uint rel,
        RowSource source, RowFilter filter, Action<OraRow> onRow, ReadStats stats)
    {
        bool be = file.BigEndian;
        if (!IndexLeaf.TryParse(block, be, out var leaf) || leaf.ObjD != source.DataObj)
        { stats.UnreadableBlocks++; return; }
        // Non-leaf blocks of the index hold no rows, so they are skipped without counting.
        if (!leaf.IsLeaf) return;
        stats.Blocks++;
        int limit = block.Length - 4;
        for (int k = 0; k < leaf.EntryCount; k++)
        {
            int e = leaf.EntryOffset(block, be, k);
            if (e < 0) { stats.BadRows++; continue; }
            bool deleted = (block[e] & 0x01) != 0;
            if (deleted ? filter == RowFilter.Live : filter == RowFilter.Deleted) continue;

            _row.Reset();
            _row.Dba = file.DbaOf(rel);
            _row.Slot = k;
            _row.FileIndex = fileIndex;

            // The key columns start after the entry's 2-byte header and the leaf's DataSize bytes.
            int pos = e + 2 + leaf.DataSize;
            bool ok = true;
            for (int c = 0; c < leaf.KeyColumns && ok; c++)
            {
                // The last 4 bytes of the block are never parsed as entry data.
                if (pos >= limit) { ok = false; break; }
                int l = block[pos++];
                // 0xFF marks a null column; 0xFE means the real length follows in the next two
                // bytes.
                if (l == 0xFF) { _row.AppendNull(); continue; }
                if (l == 0xFE)
                {
                    if (pos + 2 > limit) { ok = false; break; }
                    l = Endian.U16(block, pos, be);
                    pos += 2;
                }
                if (pos + l > limit) { ok = false; break; }
                _row.AppendValue(block.Slice(pos, l));
                pos += l;
            }
            if (!ok || !RowPiece.TryRead(block, be, pos, out var piece)) { stats.BadRows++; continue; }

            // Bit 0x10 is added to the piece's flags to mark the leaf entry as deleted.
            _row.Flags = (byte)(piece.Flags | (deleted ? RowFlag.Deleted : 0));
            _row.KeyColumns = _row.Count;
            // Columns beyond the leaf live in the overflow segment, so the chain is followed under
            // the overflow object id.
            var overflow = source with { DataObj = source.OverflowObj };
            if (!FetchForward(block, be, piece, overflow, file)) _row.Complete = false;
            if (!_row.Complete) stats.IncompleteRows++;
            if (deleted) stats.DeletedRows++; else stats.Rows++;
            onRow(_row);
        }
    }

    // -------------------------------------------------------------------------------------------------
    private void ReadBlock(ReadOnlySpan<byte> block, OraDataFile file, int fileIndex, uint rel,
        RowSource source, RowFilter filter, Action<OraRow> onRow, ReadStats stats)
    {
        bool be = file.BigEndian;
        if (!DataBlock.TryParse(block, be, out var db) || db.ObjD != source.DataObj)
        { stats.UnreadableBlocks++; return; }
        stats.Blocks++;

        // In a compressed block the rows are taken from table 1; table 0 is not read as rows here.
        int cluster = db.Compressed ? 1 : source.ClusterTable;
        // Compressed blocks are decoded only for a plain table laid out as exactly two tables;
        // others are counted and skipped.
        if (db.Compressed && (source.ClusterTable != 0 || db.TableCount != 2)) { stats.CompressedBlocks++; return; }
        // A cluster table index past this block's table count has no rows here.
        if (cluster >= db.TableCount) return;
        var (first, num) = db.Table(block, be, cluster);

        uint dba = file.DbaOf(rel);
        for (int slot = first; slot < first + num; slot++)
        {
            int off = db.RowOffset(block, be, slot);
            if (off < 0) continue;
            if (!RowPiece.TryRead(block, be, off, out var head)) { stats.BadRows++; continue; }
            // Pieces that are not heads are reached only through their head's chain, so counting
            // them here would duplicate rows.
            if (!head.IsHead) continue;          // overflow piece — owned by its head
            if (head.IsClusterKey) continue;     // cluster key pieces are not rows themselves
            if ((head.IsDeleted ? filter == RowFilter.Live : filter == RowFilter.Deleted)) continue;

            _row.Reset();
            _row.Flags = head.Flags;
            _row.Dba = dba;
            _row.Slot = slot - first;
            _row.FileIndex = fileIndex;

            // Continued piece with no columns of its own: the columns come from its chain.
            bool chainedOnly = source.ClusterTable > 0 && !head.IsFirst && head.ColumnCount == 0 && head.HasNext;

            if (source.ClusterTable > 0 && !chainedOnly && !ReadKeyRow(block, be, db, head))
            { stats.BadRows++; continue; }

            if (db.Compressed)
            {
                if (!head.ReadCompressed(block, be, db, _row) || head.HasNext) { stats.BadRows++; continue; }
                _row.PrependFrom(db.ColumnOrder(block), 0);
            }
            else
            {
                // A chain failure with nothing read beyond the key columns and no next pointer
                // counts as a bad row; otherwise the partial row is still delivered, marked
                // incomplete.
                if (!FetchForward(block, be, head, source, file, chainedOnly)) { if (_row.Count == _row.KeyColumns && !head.HasNext) { stats.BadRows++; continue; }
                    _row.Complete = false; }
            }

            if (!_row.Complete) stats.IncompleteRows++;
            if (head.IsDeleted) stats.DeletedRows++; else stats.Rows++;
            onRow(_row);
        }
    }

    /// <summary>
    /// Decodes the column values of a row piece and, while the row continues beyond this block (next-piece pointer),
    /// follows it into the next block. Returns false if the forward chain is broken.
    /// </summary>
    private bool FetchForward(ReadOnlySpan<byte> block, bool be, RowPiece piece, RowSource source, OraDataFile headFile, bool chainedOnly = false)
    {
        // Follows the continuation pieces block by block; the number of hops is bounded for safety.
        if (!piece.ReadColumns(block, be, _row, preferContinuation: false)) return false;

        var next = piece;
        bool hadNext = (piece.Flags & RowFlag.NextContinues) != 0;
        int tsNo = source.TsNo >= 0 ? source.TsNo : headFile.TsNo;
        // Each hop follows the previous piece's next pointer; the 2000 cap keeps a looping or
        // corrupt chain from running forever, and leaving with HasNext still set makes the return
        // below false.
        for (int hop = 0; next.HasNext && hop < 2000; hop++)
        {
            if (!_db.Resolve(tsNo, next.NextDba, out int fileIdx, out long relNext)) return false;
            var file = _db.Files[fileIdx];
            if (_fwd.Length < file.BlockSize) _fwd = new byte[file.BlockSize];
            var buf = _fwd.AsSpan(0, file.BlockSize);
            // A checksum mismatch is tolerated so damaged but parseable blocks still yield their
            // pieces; any other header state, a read failure or a block owned by another object
            // breaks the chain.
            if (!file.ReadBlock(relNext, buf) || BlockHeader.Check(buf, file.BigEndian, relNext, file.BigFile) is not (BlockState.Good or BlockState.ChecksumMismatch)
                || !DataBlock.TryParse(buf, file.BigEndian, out var db) || db.ObjD != source.DataObj) return false;

            int cluster = db.Compressed ? 1 : source.ClusterTable;
            if (cluster >= db.TableCount) return false;
            var (first, _) = db.Table(buf, file.BigEndian, cluster);
            int off = db.RowOffset(buf, file.BigEndian, first + next.NextSlot);
            // A continuation slot that holds a head piece means the pointer landed on a different
            // row, so the chain is treated as broken.
            if (off < 0 || !RowPiece.TryRead(buf, file.BigEndian, off, out var pc) || pc.IsHead) return false;

            // A row whose head had no columns gets its cluster key from the block holding its
            // first column-bearing piece, and only once.
            if (chainedOnly) { if (!ReadKeyRow(buf, file.BigEndian, db, pc)) return false; chainedOnly = false; }
            // Continuation handling is asked for only when the previous piece said it continues
            // and this piece is flagged as continued.
            if (!pc.ReadColumns(buf, file.BigEndian, _row, preferContinuation: hadNext && (pc.Flags & RowFlag.PrevContinues) != 0)) return false;
            hadNext = (pc.Flags & RowFlag.NextContinues) != 0;

            next = pc;
        }
        return !next.HasNext; // ran out of hops while still continuing → broken chain
    }

    /// <summary>Reads the cluster key columns the row piece refers to into the current row.</summary>
    private bool ReadKeyRow(ReadOnlySpan<byte> block, bool be, DataBlock db, RowPiece piece)
    {
        // A negative index means the piece refers to no cluster key.
        if (piece.ClusterKeyIndex < 0) return false;
        var (first, num) = db.Table(block, be, 0);
        if (piece.ClusterKeyIndex >= num) return false;
        int off = db.RowOffset(block, be, first + piece.ClusterKeyIndex);
        if (off < 0 || !RowPiece.TryRead(block, be, off, out var cluster) || !cluster.IsClusterKey) return false;
        if (!cluster.ReadColumns(block, be, _row, preferContinuation: false)) return false;
        // Everything read so far is the key, so later columns follow the key columns.
        _row.KeyColumns = _row.Count;
        return true;
    }
}
