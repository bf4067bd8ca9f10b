using System;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using hq;

using WellaRio.Oracle.Storage;

namespace WellaRio.Oracle.Dbase;

/// <summary>
/// Structure inference for DBase III / Visual FoxPro tables whose header has been destroyed.
///
///   1. Record length &amp; region. The file tail is scanned for occupied blocks, the record length is found
///      by autocorrelation over that region, the end of the records is located (EOF terminator or, failing
///      that, a per-column byte-class template), and the first record is found by walking back in steps of
///      the record length.
///   2. Field list. A per-column census (control bytes, high bits, digits, dots, letters, neighbouring
///      spaces) over the records, plus a few per-type tests, turns into the ordered field list.
///   3. Lost records. The header size is guessed from the field count to estimate how many records lay
///      between the header and the first record found.
/// </summary>
public static class DbfInference
{
    private const int OccupancyStrideBytes = 4096;
    private const int FallbackStrideBytes = 8192;

    private const int MinJulianDay = 2415021;
    private const int MaxJulianDay = 2488434;
    /// <summary>
    /// 24 × 60 × 60 × 1000.
    /// </summary>
    private const int MillisecondsPerDay = 86400000;

    // ---- 1. record length + region of interest ------------------------------------------------------------------

    /// <summary>Infers the record length, the record region and the field list of the table in <paramref name="source"/>.</summary>
    public static bool TryInfer(IByteSource source, out DbfLayout layout)
    {
        layout = null;
        long fileLength = source.Length;
        // The file must hold at least eight occupancy blocks (32 KiB). Anything shorter cannot
        // give enough records to measure a period.
        if (fileLength < 8L * OccupancyStrideBytes)
            return false;

        // --- inputs and setup ---
        const int scanWindowBytes = 64 * 1024 * 1024;                                     // tail window the scans run over
        // Only the last 64 MiB are scanned. Every offset below is relative to this window, and
        // tailOffset maps it back to the file.
        int scanLength = (int)Math.Min(fileLength, (long)scanWindowBytes);
        long tailOffset = fileLength - scanLength;                                        // file offset of window position 0
        byte[] window = new byte[scanLength];
        if (source.Read(tailOffset, window) < scanLength)
            return false;

        int blockCount = scanLength / OccupancyStrideBytes;
        if (blockCount < 4)
            return false;

        // A block is "occupied" when at least a fifth of its bytes are digits, blanks or zeros.
        bool[] blockOccupied = new bool[blockCount];
        for (int blockIndex = 0; blockIndex < blockCount; blockIndex++)
            blockOccupied[blockIndex] = LooksOccupied(window.AsSpan(blockIndex * OccupancyStrideBytes, OccupancyStrideBytes));

        // Backward pass: the last occupied block -- and then keep absorbing occupied blocks while the vacant blocks
        // stay a small fraction (≤2%) of the distance covered.
        int lastOccupiedBlock = blockCount - 1;
        while (lastOccupiedBlock > 0 && !blockOccupied[lastOccupiedBlock])
            lastOccupiedBlock--;

        int firstOccupiedBlock = lastOccupiedBlock;
        int vacantRun = 0;
        for (int blockIndex = lastOccupiedBlock; blockIndex >= 0; blockIndex--)
        {
            if (blockOccupied[blockIndex])
                firstOccupiedBlock = blockIndex;
            else if (++vacantRun > Math.Max(1, ((lastOccupiedBlock - blockIndex) / 50)))
                break;
        }

        int candidateRegionOffset = firstOccupiedBlock * OccupancyStrideBytes;
        int candidateRegionEnd = Math.Min(scanLength, (lastOccupiedBlock + 1) * OccupancyStrideBytes);
        // The region must span at least three blocks (12 KiB), or there is too little data for the
        // autocorrelation.
        if (candidateRegionEnd - candidateRegionOffset < 3 * OccupancyStrideBytes)
            return false;

        // Within the candidate region, find the record length by autocorrelation.
        int recordLength = DetectLength(window.AsSpan(candidateRegionOffset, candidateRegionEnd - candidateRegionOffset));
        if (recordLength < 2)
            return false;

        int recordsEndOffset = FindRecordsEnd(window, candidateRegionOffset, recordLength);
        if (recordsEndOffset < 0)
            return false;

        // Walk back from the records end in record-length steps; outside the candidate region the walk stops at
        // the first slot that doesn't look like a record.
        int firstRecordOffset = recordsEndOffset;
        // The walk covers the whole window, not just the candidate region. Inside the region a
        // non-record slot is skipped. Below the region the first such slot ends the walk.
        int position = recordsEndOffset - recordLength;
        while (position >= 0)
        {
            if (IsStatusByte(window[position]) && LooksLikeRecord(window.AsSpan(position, recordLength)))
                firstRecordOffset = position;
            else if (position < candidateRegionOffset)
                break;
            position -= recordLength;
        }

        long recordsEnd = tailOffset + recordsEndOffset;
        long first = tailOffset + firstRecordOffset;
        // The records may continue before the window only if the first record sits within one
        // record of the window start and the window does not begin at file offset 0.
        if (firstRecordOffset < recordLength && tailOffset > 0)
            first = DetectFirstRecordDescending(source, first, recordLength);
        int windowRecordCount = (recordsEndOffset - firstRecordOffset) / recordLength;
        // Counts records from the possibly extended first record, not just those in the window.
        // Fewer than 20 is treated as no table.
        if ((recordsEnd - first) / recordLength < 20)
            return false;

        // The census sees only the records inside the window, even when the first record was moved
        // before the window.
        List<DbfField> fields = BuildSchema(window.AsSpan(firstRecordOffset, recordsEndOffset - firstRecordOffset), recordLength, windowRecordCount);
        if (fields.Count == 0)
            return false;

        // --- outputs ---
        long trailerAndEofByte = fileLength - recordsEnd;
        int hasEofTerminator = 0;
        // 0x1A is the dBase end-of-file marker. It is excluded from the trailer count.
        if (recordsEnd < fileLength && window[recordsEndOffset] == 0x1A)
            hasEofTerminator = 1;

        long trailerBytesMax = trailerAndEofByte - hasEofTerminator;
        bool looksVisualFoxPro = fields.Any(f => f.Type is 'T' or 'Y' or 'B' or 'I' or 'M' or 'R');
        layout = new DbfLayout
        {
            RecordLength = recordLength,
            FirstRecord = first,
            RecordsEnd = recordsEnd,
            TrailerBytes = Math.Max(0, trailerBytesMax),
            LooksVisualFoxPro = looksVisualFoxPro,
            LostRecordsEstimate = EstimateLostRecords(first, recordsEnd, recordLength, fields.Count, looksVisualFoxPro),
        };
        layout.Fields.AddRange(fields);

        return true;
    }

    // --- recovery heuristics and predicates ---

    /// <summary>Walks back from <paramref name="roiStart"/> in record-length steps through the file before the scan window,
    /// moving the start to every slot that looks like a record and stopping at a slot that isn't occupied at all;
    /// returns the file offset of the earliest record found.</summary>
    private static long DetectFirstRecordDescending(IByteSource source, long roiStart, int recordLength)
    {
        // Reads back in chunks of about 4 MiB of whole records. For example, a 100-byte record
        // gives 41,943 records per read.
        var recsPerBlock = Math.Max(1, (4 << 20) / recordLength);
        var roiCache = new byte[recsPerBlock * recordLength];
        while (roiStart >= recordLength)
        {
            // The last chunk is shortened so blockStart never goes below file offset 0.
            var recs = (int) Math.Min(recsPerBlock, roiStart / recordLength);
            var blockStart = roiStart - (long) recs * recordLength;
            source.Read(blockStart, roiCache.AsSpan(start: 0, length: recs * recordLength));
            var sawRecord = false;
            for (var j = recs - 1; j >= 0; j--)
            {
                var rec = roiCache.AsSpan(j * recordLength, recordLength);
                if (IsStatusByte(rec[0]) && LooksLikeRecord(rec))
                {
                    roiStart = blockStart + (long) j * recordLength;
                    sawRecord = true;
                }
                else if (!LooksOccupied(rec))
                    return roiStart;
            }

            // A chunk with no record at all ends the walk, so a long stretch of occupied
            // non-records cannot drag the start back.
            if (!sawRecord)
                return roiStart;
        }

        return roiStart;
    }

    /// <summary>True when at least a fifth of the bytes are digits, blanks or zeros.</summary>
    private static bool LooksOccupied(ReadOnlySpan<byte> block)
    {
        int hits = 0;
        foreach (byte b in block)
        {
            if (b is (>= (byte)'0' and <= (byte)'9') or 0 or (byte)' ')
                hits++;
        }
        return hits >= block.Length / 5;
    }

    /// <summary>A record status byte: ' ' (live) or '*' (deleted).</summary>
    private static bool IsStatusByte(byte b) => b is (byte)' ' or (byte)'*';

    /// <summary>True when at least 60% of the bytes are letters, digits, blanks, zeros, '-' or '.'.</summary>
    private static bool LooksLikeRecord(ReadOnlySpan<byte> rec)
    {
        int hits = 0;
        foreach (byte b in rec)
        {
            if (b is (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z') or (>= (byte)'0' and <= (byte)'9')
                or 0 or (byte)' ' or (byte)'-' or (byte)'.')
                hits++;
        }
        // Integer form of hits / length >= 0.6, which avoids floating point.
        return hits * 10 >= rec.Length * 6;
    }

    /// <summary>Finds the record length as the strongest autocorrelation peak, preferring a divisor of it whose columns are as consistent.
    /// Returns -1 when there is no clear period.</summary>
    internal static int DetectLength(ReadOnlySpan<byte> region)
    {
        // The autocorrelation looks at no more than the first 8 MiB of the region.
        byte[] data = region.Slice(0, Math.Min(region.Length, 8 * 1024 * 1024)).ToArray();
        // A lag needs at least four periods of data. Lags above 8192 are never considered.
        int maxLag = Math.Min(8192, data.Length / 4);
        if (maxLag < 2)
            return -1;

        int positionRange = data.Length - maxLag - 1;
        // A fixed seed makes the sampled positions, and so the detected length, the same on every
        // run over the same bytes.
        Random random = new Random(12345);
        // Positions stay below data.Length - maxLag - 1, so pos + lag is in range for every lag up
        // to maxLag + 1.
        int[] positions = new int[Math.Min(40000, positionRange)];
        for (int index = 0; index < positions.Length; index++)
            positions[index] = random.Next(positionRange);

        // Quick pass over a few thousand positions for every lag.
        int[] quickPositions = positions.Take(Math.Min(3000, positions.Length)).ToArray();
        // Sized maxLag + 2 so the QuickPeak neighbour lag + 1 is always a valid index.
        double[] quickScores = new double[maxLag + 2];
        for (int lag = 2; lag <= maxLag + 1; lag++)
        {
            int matches = 0;
            foreach (int pos in quickPositions)
            {
                if (data[pos] == data[pos + lag])
                    matches++;
            }
            quickScores[lag] = (double)matches / quickPositions.Length;
        }

        // If no lag repeats the byte at least 30% of the time, the data has no record structure.
        if (quickScores.Max() < 0.3)
            return -1;

        Dictionary<int, double> scoreCache = new Dictionary<int, double>();

        double Score(int lag)
        {
            if (scoreCache.TryGetValue(lag, out double cached))
                return cached;
            int matches = 0;
            foreach (int pos in positions)
            {
                if (data[pos] == data[pos + lag])
                    matches++;
            }
            return scoreCache[lag] = (double)matches / positions.Length;
        }

        // A peak is the score minus the higher of its two neighbours. A true period stands above
        // both lags next to it, while smooth text drifts. Lags at the edges score 0.
        double Peak(int lag) => lag >= 3 && lag <= maxLag ? Score(lag) - Math.Max(Score(lag - 1), Score(lag + 1)) : 0;

        double QuickPeak(int lag) => quickScores[lag] - Math.Max(quickScores[lag - 1], quickScores[lag + 1]);

        // The cheap quick scores pick 40 candidate lags (3 to maxLag - 1). Only those candidates
        // get the full sample. They are sorted ascending so shorter lags are seen first.
        List<int> candidates = Enumerable.Range(3, Math.Max(0, maxLag - 3))
            .OrderByDescending(QuickPeak)
            .Take(40)
            .OrderBy(lag => lag)
            .ToList();
        double bestPeak = candidates.Count == 0 ? 0 : candidates.Max(Peak);
        if (bestPeak < 0.03)
            return -1;

        int chosen = -1;
        foreach (int candidate in candidates)
        {
            // Among strong peaks (at least half the best), a longer lag replaces the current
            // choice only if it scores more than 0.005 higher. Otherwise the shorter one is kept,
            // because multiples of the period also peak.
            if (Peak(candidate) >= bestPeak * 0.5 && (chosen < 0 || Score(candidate) > Score(chosen) + 0.005))
                chosen = candidate;
        }

        // A divisor of the chosen lag is still tried as the real record length. For example, with
        // chosen 240 and divisor 120, the multiple is 2.
        for (int divisor = 3; divisor < chosen; divisor++)
        {
            if (chosen % divisor != 0 || Peak(divisor) < bestPeak * 0.1)
                continue;

            int multiple = chosen / divisor;
            int factor = 2;
            // factor is the smallest prime factor of the multiple, so the divisor is compared with
            // its nearest multiple that divides the chosen lag.
            while (multiple % factor != 0)
                factor++;
            // Returns the shorter length when cutting rows at it is at least as consistent as
            // cutting at the longer one, less 0.01.
            if (ColumnConsistency(data, divisor) >= ColumnConsistency(data, divisor * factor) - 0.01)
                return divisor;
        }

        return chosen;
    }

    /// <summary>Average share of the dominant byte class per column when <paramref name="data"/> is cut into rows of <paramref name="length"/>.</summary>
    private static double ColumnConsistency(ReadOnlySpan<byte> data, int length)
    {
        int rowCount = Math.Min(8000, data.Length / length);
        // Fewer than 20 rows scores 0, so such a length never wins the comparison.
        if (rowCount < 20)
            return 0;

        int[] counts = new int[length * 4];
        for (int row = 0; row < rowCount; row++)
            for (int column = 0; column < length; column++)
                counts[column * 4 + ByteClass(data[row * length + column])]++;

        double total = 0;
        for (int column = 0; column < length; column++)
            total += (double)Math.Max(Math.Max(counts[column * 4], counts[column * 4 + 1]), Math.Max(counts[column * 4 + 2], counts[column * 4 + 3])) / rowCount;
        return total / length;
    }

    /// <summary>0 = blank or zero, 1 = digit, 2 = letter, 3 = anything else.</summary>
    private static int ByteClass(byte b) => b switch
    {
        (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z') => 2,
        >= (byte)'0' and <= (byte)'9' => 1,
        0 or (byte)' ' => 0,
        _ => 3,
    };

    /// <summary>Window offset just past the last record: the EOF terminator if one is found, else the end of the template-matching records.</summary>
    private static int FindRecordsEnd(byte[] window, int regionStart, int recordLength)
    {
        int terminator = FindTerminator(window, regionStart, recordLength);
        if (terminator < 0)
            return FindRecordsEndByTemplate(window, regionStart, recordLength);
        return terminator;
    }

    /// <summary>Finds a 0x1A near the end of the window that at least 95% of the up to 64 preceding record slots back up.</summary>
    private static int FindTerminator(byte[] window, int regionStart, int recordLength)
    {
        // Only the last 64 KiB plus one record are searched. The search starts at least four
        // records into the region so there are slots to probe behind it.
        for (int pos = Math.Max(regionStart + recordLength * 4, window.Length - recordLength - 65536); pos < window.Length; pos++)
        {
            if (window[pos] != 0x1A)
                continue;

            int hits = 0;
            int probes = Math.Min(64, (pos - regionStart) / recordLength);
            // At least eight record slots must sit behind the marker for the vote to count.
            if (probes < 8)
                continue;

            for (int step = 1; step <= probes; step++)
            {
                int rec = pos - step * recordLength;
                if (IsStatusByte(window[rec]) && LooksLikeRecord(window.AsSpan(rec, recordLength)))
                    hits++;
            }

            // The slot starting at the marker must not itself look like a record. Otherwise the
            // 0x1A is data inside a record, not the terminator.
            if (hits >= probes * 0.95
                && (pos + recordLength > window.Length || !IsStatusByte(window[pos]) || !LooksLikeRecord(window.AsSpan(pos, recordLength))))
                return pos;
        }

        return -1;
    }

    /// <summary>Builds a per-column byte-class template from records before the end of the window and returns the end of the last
    /// record slot that matches it and is preceded by status bytes; -1 if none.</summary>
    private static int FindRecordsEndByTemplate(byte[] window, int regionStart, int recordLength)
    {
        // The template rows stop 8 KiB plus two records before the window end, so a trailer or
        // partial last record doesn't shape the template. If that leaves fewer than 16 rows, it
        // retries against the very end with at least 8.
        int templateEnd = window.Length - 8192 - 2 * recordLength;
        int templateRows = Math.Min(256, (templateEnd - regionStart) / recordLength);
        if (templateRows < 16)
        {
            templateEnd = window.Length - 2 * recordLength;
            templateRows = Math.Min(256, (templateEnd - regionStart) / recordLength);
            if (templateRows < 8)
                return -1;
        }

        int[] counts = new int[recordLength * 5];
        for (int row = 1; row <= templateRows; row++)
        {
            int rowStart = templateEnd - row * recordLength;
            for (int column = 0; column < recordLength; column++)
                counts[(rowStart + column) % recordLength * 5 + TemplateClass(window[rowStart + column])]++;
        }

        int[] template = new int[recordLength];
        for (int column = 0; column < recordLength; column++)
        {
            template[column] = -1;
            for (int byteClass = 0; byteClass < 5; byteClass++)
            {
                // A class must hold in 98% of the rows to fix the column. Otherwise the column
                // stays -1 and is not checked.
                if (counts[column * 5 + byteClass] >= templateRows * 0.98)
                    template[column] = byteClass;
            }
        }

        // Candidate ends are limited to about the last 68 KiB and to at least eight records past
        // the region start. This also keeps end - recordLength inside the window.
        int lowest = Math.Max(regionStart + recordLength * 8, window.Length - recordLength - 65536 - 4096);
        for (int end = window.Length; end >= lowest; end--)
        {
            if (!IsStatusByte(window[end - recordLength]))
                continue;

            int mismatches = 0;
            int checkedColumns = 0;
            bool tailMatches = true;
            for (int pos = end - recordLength; pos < end && tailMatches; pos++)
            {
                int expected = template[pos % recordLength];
                if (expected < 0)
                    continue;

                checkedColumns++;
                if (TemplateClass(window[pos]) != expected)
                {
                    mismatches++;
                    // A mismatch in the last 16 bytes of the slot rejects it at once. Elsewhere up
                    // to 1% of the checked columns, and at least one, may differ.
                    if (pos >= end - 16)
                        tailMatches = false;
                }
            }

            if (!tailMatches || checkedColumns == 0 || mismatches > Math.Max(1, checkedColumns / 100))
                continue;

            int statusHits = 0;
            int probes = Math.Min(64, (end - regionStart) / recordLength);
            for (int step = 1; step <= probes; step++)
            {
                if (IsStatusByte(window[end - step * recordLength]))
                    statusHits++;
            }

            // Accepts the end only if 95% of up to 64 earlier slots start with a status byte.
            if (probes >= 8 && statusHits >= probes * 0.95)
                return end;
        }

        return -1;
    }

    /// <summary>0 = status byte, 1 = digit, 2 = letter, 3 = other printable, 4 = control or high byte.</summary>
    private static int TemplateClass(byte b) => b switch
    {
        (byte)' ' or (byte)'*' => 0,
        >= (byte)'0' and <= (byte)'9' => 1,
        (>= (byte)'A' and <= (byte)'Z') or (>= (byte)'a' and <= (byte)'z') => 2,
        > 32 and < 127 => 3,
        _ => 4,
    };

    /// <summary>Estimates how many records lie between the header and the first record found. The header size is taken
    /// from the field count nearest the inferred one that keeps the records aligned.</summary>
    private static long EstimateLostRecords(long roiStart, long roiEnd, int x, int fieldCount, bool looksLikeFoxPro)
    {
        long candidate = -1;

        int candidateDistance = int.MaxValue;
        for (int k = 1; k <= 255; k++)
        {
            // A header is 32 bytes plus 32 per field plus the 0x0D terminator. Visual FoxPro adds
            // a 263-byte backlink. For example, k = 10 gives 353, or 616 for Visual FoxPro.
            int[] sizes = [32 + (32 * k) + 1 + (looksLikeFoxPro ? 263 : 0), 32 + (32 * k) + 1]; // header sizes for k fields
            foreach (int sz in sizes)
            {
                // A size is possible only if it lies before the first record and leaves a whole
                // number of records up to the records end.
                if (sz > roiStart || (roiEnd - sz) % x != 0)
                    continue;

                int dist = Math.Abs(k - fieldCount);
                // A field count under half the inferred one is penalised by 100, so it wins only
                // when nothing nearer fits.
                if (k < fieldCount / 2)
                    dist += 100; // strongly penalise underestimates

                if (dist < candidateDistance)
                {
                    candidateDistance = dist;
                    candidate = sz;
                }
            }
        }

        // For example, first record at 12,353, header 353 and length 100 gives 120 lost records.
        // With no fitting header, all bytes before the first record are counted as records.
        return candidate < 0 ? Math.Max(0L, roiStart / x) : (roiStart - candidate) / x;
    }

    // --- the census ---

    /// <summary>Infers the fields of <paramref name="recs"/>, which holds <paramref name="recordCount"/> records of
    /// <paramref name="recordLength"/> bytes with the status byte at index 0. Fields are typed in turn as DateTime, binary
    /// (Double, Currency, Integer), Logical, Date, Numeric and, for what is left, Character.</summary>
    internal static List<DbfField> BuildSchema(ReadOnlySpan<byte> recs, int recordLength, int recordCount)
    {
        // Census rows: every record, thinned to about 50,000; the sample for the costlier tests holds about 4,000.
        int rowStep = Math.Max(1, recordCount / 50000);
        List<int> rows = [];
        for (int record = 0; record < recordCount; record += rowStep)
            rows.Add(record * recordLength);

        int totalRows = rows.Count;
        // Takes every n-th census row so the sample holds about 4,000 rows. minSampleHits is 0.5%
        // of the sample, at least 1.
        int adaptiveGap = Math.Max(1, rows.Count / 4000);
        List<int> sample = [.. rows.Where((_, index) => index % adaptiveGap == 0)];
        int minSampleHits = Math.Max(1, sample.Count / 200);

        JinkyColumn[] columns = new JinkyColumn[recordLength];
        for (int c = 0; c < recordLength; c++)
            columns[c] = new JinkyColumn();

        foreach (int row in rows)
        {
            ReadOnlySpan<byte> rec = recs.Slice(row, recordLength);
            // Index 0 is the status byte and is never typed. At idx 1 the preceding byte is the
            // status byte, which is blank for live records and so counts toward EsBefore.
            for (int idx = 1; idx < recordLength; idx++)
            {
                byte b = rec[idx];
                JinkyColumn col = columns[idx];
                if (b < 32)
                    col.Ctrl++;
                if (b >= 128)
                    col.Hi++;
                if (b is not (32 or 0))
                {
                    col.Ne++;
                    if (rec[idx - 1] is 32)
                        col.EsBefore++;
                    // The record end counts as a following space.
                    if (idx + 1 == recordLength || rec[idx + 1] is 32)
                        col.EsAfter++;

                    if (b is >= (byte)'0' and <= (byte)'9')
                        col.Dig++;
                    else if (b is (byte)'.')
                        col.Dot++;
                    else if ((byte)'a' <= b && b <= (byte)'z' || (byte)'A' <= b && b <= (byte)'Z')
                        col.Le++;
                }
            }
        }

        // -1 marks columns reserved for a numeric candidate. Any other non-zero value is the
        // one-based position of the field that claims the column.
        int[] fieldOf = new int[recordLength];                        // 0 = not yet typed
        List<DbfField> fields = [];
        // A column needs non-blank bytes in 0.5% of the census rows (at least one) before it is
        // typed as Logical, Numeric or a character-field split.
        int floor = Math.Max(1, totalRows / 200);

        // DateTime: a Julian day and milliseconds since midnight, or blank.
        for (int c = 1; c + 8 <= recordLength; c++)
        {
            if (AnyClaimed(fieldOf, c, 8))
                continue;
            if (FractionMatching(recs, sample, c, IsDateTimeOrBlank) >= .99
                && FractionMatching(recs, sample, c, IsJulianDateTime) * sample.Count >= minSampleHits)
            {
                Add(fields: fields, fieldOf: fieldOf, type: 'T', offset: c, len: 8, dec: 0);
                // Together with the loop's c++, this skips past all eight claimed bytes.
                c += 7;
            }
        }

        // Binary columns: many control bytes, or many high bytes with few letters and digits.
        bool[] binary = new bool[recordLength];
        for (int i = 1; i < recordLength; i++)
        {
            JinkyColumn col = columns[i];
            binary[i] = fieldOf[i] == 0
                && (col.Ctrl > totalRows / 200
                    || col.Hi > totalRows / 5 && col.Le + col.Dig < totalRows / 5);
        }

        for (int i = 1; i < recordLength;)
        {
            if (!binary[i])
            {
                i++;
                continue;
            }

            int rs = i;
            while (rs < recordLength && binary[rs])
                rs++;
            int run = rs - i;

            // Pad the run to a multiple of four with unclaimed columns, first to the right, then to the left.
            int pad = (4 - run % 4) % 4;
            while (pad > 0 && rs < recordLength)
            {
                if (fieldOf[rs] == 0)
                {
                    rs++;
                    pad--;
                    continue;
                }
                break;
            }
            while (pad > 0 && i > 1 && fieldOf[i - 1] == 0)
            {
                i--;
                pad--;
            }

            int ri = i;
            while (ri < rs)
            {
                int rr = rs - ri;
                // A run of all zero bytes would pass as Double. Requiring 1% of rows to be
                // non-zero keeps such runs out.
                if (rr >= 8 && FractionMatching(recs, rows, ri, IsPlausibleDouble) >= .99
                    && FractionMatching(recs, rows, ri, v => !DbfTable.IsFilledWith(v, (byte)0)) > .01)
                {
                    Add(fields: fields, fieldOf: fieldOf, type: 'B', offset: ri, len: 8, dec: 0);
                    ri += 8;
                }
                else if (rr >= 8 && LooksLikeCurrency(recs, rows, ri))
                {
                    Add(fields: fields, fieldOf: fieldOf, type: 'Y', offset: ri, len: 8, dec: 0);
                    ri += 8;
                }
                else
                {
                    // A leftover of 1 to 3 bytes can't be Integer and is typed 'R'.
                    int rl = rr >= 4 ? 4 : rr;
                    Add(fields: fields, fieldOf: fieldOf, type: rl == 4 ? 'I' : 'R', offset: ri, len: rl, dec: 0);
                    ri += rl;
                }
            }
            i = rs;
        }

        // Logical: one column of T/F/Y/N/?/blank whose next column doesn't depend on the value.
        for (int i = 1; i < recordLength; i++)
        {
            // Letters and question marks must account for every non-blank byte in the column.
            if (fieldOf[i] != 0 || columns[i].Ne < floor || columns[i].Le + CountQuestionMarks(recs, rows, i) < columns[i].Ne)
                continue;

            bool allLogical = true;
            foreach (int row in rows)
            {
                if (recs[row + i] is not ((byte)' ' or (byte)'?' or (byte)'F' or (byte)'N' or (byte)'T' or (byte)'Y'
                    or (byte)'f' or (byte)'n' or (byte)'t' or (byte)'y'))
                {
                    allLogical = false;
                    break;
                }
            }

            // A column of such letters inside a word fails this, because the letter that follows
            // depends on which letter it is.
            if (allLogical && FollowerIndependentOfValue(recs, rows, i, recordLength))
                Add(fields: fields, fieldOf: fieldOf, type: 'L', offset: i, len: 1, dec: 0);
        }

        // Date: eight bytes that read as a date between 1900 and 2100 wherever they aren't blank.
        for (int i = 1; i + 8 <= recordLength; i++)
        {
            if (AnyClaimed(fieldOf, i, 8))
                continue;

            int fills = 0;
            int dated = 0;
            foreach (int row in sample)
            {
                ReadOnlySpan<byte> value = recs.Slice(row + i, 8);
                if (DbfTable.IsFilledWith(value, (byte)' '))
                    continue;

                fills++;
                // Wherever the eight bytes are not all blank, 99% of them must parse as a date
                // from 1900 to 2100.
                if (DbfTable.TryReadDate(value, out DateTime d) && d.Year is >= 1900 and <= 2100)
                    dated++;
            }

            if (fills >= minSampleHits && dated >= fills * 0.99)
            {
                Add(fields: fields, fieldOf: fieldOf, type: 'D', offset: i, len: 8, dec: 0);
                i += 7;
            }
        }

        // Numeric candidates as (start, end, decimals); a decimal point column ends at its shortest run of decimals.
        List<(int Start, int End, int Decimals)> numerics = [];
        for (int i = 1; i < recordLength; i++)
        {
            // Only a column that holds '.' in 99% of its filled rows is taken as a decimal point.
            if (fieldOf[i] != 0 || columns[i].Ne < floor || columns[i].Dot < columns[i].Ne * 0.99)
                continue;

            int minDecimals = int.MaxValue;
            foreach (int row in sample)
            {
                if (recs[row + i] is not (byte)'.')
                    continue;

                int digits = 0;
                // The decimal digits are counted up to 18, stopping at a claimed column or a
                // non-digit.
                while (i + digits + 1 < recordLength && digits < 18 && fieldOf[i + digits + 1] == 0
                    && recs[row + i + digits + 1] is >= (byte)'0' and <= (byte)'9')
                    digits++;

                minDecimals = Math.Min(minDecimals, digits);
            }

            // A point with no digits after it in some row gives 0 and is dropped.
            if (minDecimals != 0 && minDecimals != int.MaxValue)
                numerics.Add((i, i + minDecimals, minDecimals));
        }

        // Integer numerics: a digit column that ends a right-aligned number without leading zeros.
        for (int i = 1; i < recordLength; i++)
        {
            JinkyColumn col = columns[i];
            // A digit run followed by a column of letters counts as ending there, as when a number
            // runs straight into text.
            bool letterFollows = i + 1 < recordLength && columns[i + 1].Le >= col.Ne * 0.99 && columns[i + 1].Le >= columns[i + 1].Ne * 0.99;
            if (fieldOf[i] != 0 || col.Ne < floor || col.Dig < col.Ne * 0.99)
                continue;
            if (col.EsAfter < col.Ne * 0.95 && !letterFollows)
                continue;
            if (numerics.Any(n => i >= n.Start && i <= n.End))
                continue;
            // A digit column followed by another digit column is not the last digit of a number.
            if (i + 1 < recordLength && columns[i + 1].Ne > 0 && fieldOf[i + 1] == 0 && columns[i + 1].Dig >= columns[i + 1].Ne * 0.99)
                continue;

            if (IsRightAlignedNumberEnd(recs, rows, i, out bool leadingZero) && !leadingZero)
                numerics.Add((i + 1, i, 0));
        }

        // The candidates are reserved before any grows, so one numeric cannot extend over
        // another's columns.
        foreach (var numeric in numerics)
            for (int k = Math.Min(numeric.Start, numeric.End); k <= numeric.End; k++)
                fieldOf[k] = -1;

        // Grow each numeric leftwards over digit-like columns, up to 20 bytes.
        foreach (var numeric in numerics.OrderBy(n => n.End))
        {
            int start = Math.Min(numeric.Start, numeric.End);
            // A numeric grows to at most 20 bytes.
            while (start - 1 >= 1 && fieldOf[start - 1] == 0 && numeric.End - start + 1 < 20 && CanExtendNumeric(columns[start - 1]))
                start--;

            // The reservation is released before Add, which expects the columns to be claimed
            // afresh.
            for (int k = start; k <= numeric.End; k++)
                fieldOf[k] = 0;

            Add(fields: fields, fieldOf: fieldOf, type: 'N', offset: start, len: numeric.End - start + 1, dec: numeric.Decimals);
        }

        // Character: the remaining runs, split where a column starts a new word in most rows.
        for (int i = 1; i < recordLength;)
        {
            if (fieldOf[i] != 0)
            {
                i++;
                continue;
            }

            int end = i + 1;
            while (end < recordLength && fieldOf[end] == 0 && !StartsNewField(columns, end, floor))
                end++;

            Add(fields: fields, fieldOf: fieldOf, type: 'C', offset: i, len: end - i, dec: 0);
            i = end;
        }

        fields.Sort((left, right) => left.Offset.CompareTo(right.Offset));
        // Needs the fields sorted by offset, because it looks at the preceding field for
        // adjacency.
        SplitNumericPrefixes(fields, recs, rows);

        for (int index = 0; index < fields.Count; index++)
        {
            DbfField field = fields[index];
            // Names follow offset order, and the one-based index is appended.
            field.Name = kj.dw() + (index + 1).ToString(kj.dX());
        }

        return fields;
    }

    /// <summary>Whether a numeric field may grow over this column: empty, or digits and blanks without letters or dots.</summary>
    private static bool CanExtendNumeric(JinkyColumn column)
    {
        // Blanks and other bytes count with the digits, but a single letter or dot blocks growth.
        return column.Ne == 0 || column.Dig + OtherCount(column) >= column.Ne * 0.995 && column.Le == 0 && column.Dot == 0;
    }

    private static int OtherCount(JinkyColumn column)
    {
        return column.Ne - column.Dig - column.Dot - column.Le;
    }

    /// <summary>A column that is preceded by a space in at least 80% of its filled rows starts a new character field.</summary>
    private static bool StartsNewField(JinkyColumn[] columns, int index, int floor)
    {
        JinkyColumn column = columns[index];
        // Needs at least twice the floor of filled rows, so a sparse column can't split a field.
        if (column.Ne < Math.Max(floor, 1) * 2)
            return false;
        return column.EsBefore >= column.Ne * 0.8;
    }

    /// <summary>Moves text that precedes the numbers of a numeric field into a character field: to the one before it when
    /// adjacent, else to a new one. A numeric field whose rows aren't all right-aligned numbers becomes character.</summary>
    private static void SplitNumericPrefixes(List<DbfField> fields, ReadOnlySpan<byte> recs, List<int> rows)
    {
        for (int index = 0; index < fields.Count; index++)
        {
            DbfField field = fields[index];
            if (field.Type != 'N')
                continue;

            int prefixWidth = 0;
            int numberStart = field.Length;
            foreach (int row in rows)
            {
                ReadOnlySpan<byte> value = recs.Slice(row + field.Offset, field.Length);
                int trimmedLength = DbfTable.TrimEnd(value).Length;
                if (trimmedLength == 0)
                    continue;

                int lastSpace = value.Slice(0, trimmedLength).LastIndexOf((byte)' ');
                int start = lastSpace + 1;
                // A row counts as a number only if the value runs to the end of the field
                // (right-aligned) and the part after the last space parses.
                bool isNumber = DbfTable.TryParseDecimal(value.Slice(start, trimmedLength - start), out decimal _) && trimmedLength == value.Length;
                int width = isNumber ? DbfTable.TrimEnd(value.Slice(0, lastSpace + 1)).Length : trimmedLength;
                prefixWidth = Math.Max(prefixWidth, width);
                if (isNumber)
                    numberStart = Math.Min(numberStart, lastSpace + 1);
            }

            if (prefixWidth == 0)
                continue;

            // If any prefix reaches the numbers' start column or fills the field, the whole field
            // becomes Character.
            if (prefixWidth >= field.Length || prefixWidth > numberStart)
            {
                fields[index] = new DbfField { Type = 'C', Offset = field.Offset, Length = field.Length };
                continue;
            }

            int numericOffset = field.Offset + prefixWidth;
            int moved = numericOffset - field.Offset;
            fields[index] = new DbfField { Type = 'N', Offset = numericOffset, Length = field.Length - moved, Decimals = field.Decimals };
            if (index > 0 && fields[index - 1].Type == 'C' && fields[index - 1].Offset + fields[index - 1].Length == field.Offset)
            {
                DbfField previous = fields[index - 1];
                fields[index - 1] = new DbfField { Type = 'C', Offset = previous.Offset, Length = previous.Length + moved };
            }
            else
            {
                fields.Insert(index, new DbfField { Type = 'C', Offset = field.Offset, Length = moved });
                // Skips past the inserted prefix so the loop continues after the numeric field.
                index++;
            }
        }
    }

    /// <summary>Whether, in at least 90% of the rows with a digit at <paramref name="column"/>, the digit run reaching it starts
    /// after a blank, a '-' or the status byte. <paramref name="leadingZero"/> reports a run that starts with '0'.</summary>
    private static bool IsRightAlignedNumberEnd(ReadOnlySpan<byte> recs, List<int> sample, int column, out bool leadingZero)
    {
        leadingZero = false;
        int digitRows = 0;
        int alignedRows = 0;
        foreach (int row in sample)
        {
            if (recs[row + column] is < (byte)'0' or > (byte)'9')
                continue;

            digitRows++;
            int start = column;
            // Stops at index 1, so the status byte is never taken as a digit.
            while (start > 1 && recs[row + start - 1] is >= (byte)'0' and <= (byte)'9')
                start--;

            byte before = recs[row + start - 1];
            if (before is (byte)' ' or (byte)'-' || start == 1)
            {
                alignedRows++;
                if (start < column && recs[row + start] == (byte)'0')
                    leadingZero = true;
            }
        }

        return digitRows > 0 && alignedRows >= digitRows * 0.9;
    }

    /// <summary>Whether the byte after a logical column is distributed alike after true and false values, so the column isn't part of a word.</summary>
    private static bool FollowerIndependentOfValue(ReadOnlySpan<byte> recs, List<int> sample, int column, int recordLength)
    {
        if (column + 1 >= recordLength)
            return true;

        Dictionary<byte, int> afterTrue = new Dictionary<byte, int>();
        Dictionary<byte, int> afterFalse = new Dictionary<byte, int>();
        int trueCount = 0;
        int falseCount = 0;
        foreach (int row in sample)
        {
            byte value = recs[row + column];
            byte next = recs[row + column + 1];
            if (value is (byte)'T' or (byte)'Y' or (byte)'t' or (byte)'y')
            {
                trueCount++;
                afterTrue[next] = afterTrue.GetValueOrDefault(next) + 1;
            }
            else if (value is (byte)'F' or (byte)'N' or (byte)'f' or (byte)'n')
            {
                falseCount++;
                afterFalse[next] = afterFalse.GetValueOrDefault(next) + 1;
            }
        }

        // Each side needs ten values, or the comparison is too noisy and the column is rejected.
        if (trueCount < 10 || falseCount < 10)
            return false;

        double distance = 0;
        foreach (byte next in afterTrue.Keys.Union(afterFalse.Keys))
            distance += Math.Abs((double)afterTrue.GetValueOrDefault(next) / trueCount - (double)afterFalse.GetValueOrDefault(next) / falseCount);

        // Half the summed difference is the total variation distance between the two follower
        // distributions. It must be under 0.2.
        return distance / 2 < 0.2;
    }

    private static int CountQuestionMarks(ReadOnlySpan<byte> recs, List<int> sample, int column)
    {
        int count = 0;
        foreach (int row in sample)
        {
            if (recs[row + column] == (byte)'?')
                count++;
        }
        return count;
    }

    private static bool AnyClaimed(int[] fieldOf, int offset, int length)
    {
        for (int pos = offset; pos < offset + length; pos++)
        {
            if (fieldOf[pos] != 0)
                return true;
        }
        return false;
    }

    private static void Add(List<DbfField> fields, int[] fieldOf, char type, int offset, int len, int dec)
    {
        fields.Add(new DbfField { Type = type, Offset = offset, Length = len, Decimals = dec });
        for (int pos = offset; pos < offset + len; pos++)
            fieldOf[pos] = fields.Count;
    }

    /// <summary>Share of <paramref name="rows"/> whose eight bytes at <paramref name="off"/> pass <paramref name="test"/>.</summary>
    private static double FractionMatching(ReadOnlySpan<byte> recs, List<int> rows, int off, SpanTest test)
    {
        int hits = 0;
        foreach (int row in rows)
            if (test(recs.Slice(row + off, 8)))
                hits++;
        // With no rows, the share is 0 rather than a division by zero.
        return rows.Count != 0 ? (double)hits / rows.Count : 0;
    }

    /// <summary>Zero, or a finite double of plausible magnitude.</summary>
    private static bool IsPlausibleDouble(ReadOnlySpan<byte> value)
    {
        double number = BinaryPrimitives.ReadDoubleLittleEndian(value);
        if (number == 0)
            return true;
        if (!double.IsFinite(number))
            return false;
        double magnitude = Math.Abs(number);
        // Rejects denormal-sized and huge values, which random bytes read as a double often give.
        return magnitude > 1e-9 && magnitude < 1e15;
    }

    /// <summary>A Currency column: 64-bit values whose high word is the sign extension of the low word, with some negatives
    /// or all values multiples of 100.</summary>
    private static bool LooksLikeCurrency(ReadOnlySpan<byte> recs, List<int> sample, int off)
    {
        int nonZero = 0;
        int negative = 0;
        int hundreds = 0;
        foreach (int row in sample)
        {
            int low = BinaryPrimitives.ReadInt32LittleEndian(recs.Slice(row + off));
            int high = BinaryPrimitives.ReadInt32LittleEndian(recs.Slice(row + off + 4));
            // The high word must be the sign extension of the low word, so every value fits in 32
            // bits. One row that doesn't fit rejects the column.
            if (high != (low < 0 ? -1 : 0))
                return false;

            if (low != 0)
            {
                nonZero++;
                if (low < 0)
                    negative++;
                if (low % 100 == 0)
                    hundreds++;
            }
        }

        if (nonZero >= 20)
            return negative >= nonZero / 100 + 1 || hundreds == nonZero;
        return false;
    }

    private static bool IsDateTimeOrBlank(ReadOnlySpan<byte> value)
    {
        return DbfTable.IsFilledWith(value, (byte)0) || DbfTable.IsFilledWith(value, (byte)' ') || IsJulianDateTime(value);
    }

    /// <summary>A Julian day from 1900 to 2100 followed by milliseconds since midnight.</summary>
    private static bool IsJulianDateTime(ReadOnlySpan<byte> value)
    {
        int day = BinaryPrimitives.ReadInt32LittleEndian(value);
        int milliseconds = BinaryPrimitives.ReadInt32LittleEndian(value.Slice(4, value.Length - 4));
        // The day range is the 1900 to 2100 span stated above. Milliseconds must fall within one
        // day.
        return day >= MinJulianDay && day <= MaxJulianDay && milliseconds >= 0 && milliseconds < MillisecondsPerDay;
    }

    private sealed class JinkyColumn
    {
        public int Ne;
        public int EsBefore;
        public int EsAfter;
        public int Dig;
        public int Dot;
        public int Ctrl;
        public int Le;
        public int Hi;
    }

    private delegate bool SpanTest(ReadOnlySpan<byte> value);
}
