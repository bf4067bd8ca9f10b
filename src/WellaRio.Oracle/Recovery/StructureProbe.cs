using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Storage;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Recovery
{
    /// <summary>
    /// Profiles an unidentified data object's rows against the plausible type
    /// interpretations. For each column position it records how many fully-decodable
    /// values it holds and what they look like.
    ///
    /// Values that fail to decode are counted rather than raised: on a sample we are
    /// guessing types, so a failure only means "not this type".
    /// </summary>
    public sealed class StructureProbe
    {
        readonly OraDatabase db;
        readonly TableReader reader;
        readonly Encoding charset;

        public StructureProbe(OraDatabase db, Encoding charset = null)
        {
            this.db = db;
            // Without a database there is no reader, so only Observe and the static members are
            // usable.
            reader = db == null ? null : new TableReader(db);
            this.charset = charset ?? OraCharset.Utf8;
        }

        // Fold one row's values into the sample. Everything here is passive; nothing
        // asserts about the row because the row may be something else entirely.
        public void Observe(ObjectSample sample, OraRow row)
        {
            var sb = new StringBuilder();
            if (row.Deleted) sample.SampledDeleted++;
            sample.SampledRows++;
            sample.MaxColumns = Math.Max(sample.MaxColumns, row.Count);
            // Keyed by how many columns each row has; a row of 3 cells adds one to entry 3.
            sample.ColumnCounts[row.Count] = sample.ColumnCounts.GetValueOrDefault(row.Count) + 1;
            // Guesses are grown, never shrunk, so after a wide row every position up to MaxColumns
            // has an entry.
            while (sample.Columns.Count < row.Count)
                sample.Columns.Add(new ColumnGuess());

            for (int c = 0; c < row.Count; c++)
            {
                var g = sample.Columns[c];
                if (row.IsNull(c))
                {
                    g.Nulls++;
                    continue;
                }
                var value = row[c];
                g.Values++;
                g.MaxLength = Math.Max(g.MaxLength, value.Length);
                // A single 0x80 byte is how the number format stores zero.
                if (value.Length == 1 && value[0] == 0x80) g.ZeroByte++;

                sb.Clear();
                if (OraNumber.TryFormat(value, sb))
                    g.ValidNumber++;

                sb.Clear();
                if (value.Length == 7 && OraValue.DateTime7(value, sb))
                {
                    byte century = value[0];
                    // Only a first byte of 110 to 125 counts, so near-miss dates far outside that
                    // span don't vote for a date column.
                    if (century >= 110 && century <= 125) g.ValidDate++;
                }

                sb.Clear();
                // An 11-byte timestamp begins with the same 7 date bytes, so the same decoder and
                // range check apply.
                if (value.Length == 11 && OraValue.DateTime7(value, sb))
                {
                    byte century = value[0];
                    if (century >= 110 && century <= 125) g.ValidTimestamp++;
                }

                if (LooksLikeText(value)) g.Printable++;
                if (LooksLikeUtf16(value)) g.Utf16++;
                // A LOB locator is at least 20 bytes with fixed bytes at positions 0, 2 and 3 and
                // one of three values at position 1.
                bool locator = value.Length >= 20 && value[0] == 0x00 && value[2] == 0x00 && value[3] == 0x01
                               && (value[1] == 0x14 || value[1] == 0x54 || value[1] == 0x70);
                if (locator) g.LobLocator++;
            }
        }

        // A national-character text column stores UTF-16BE, so the high byte of
        // nearly every code unit is small or one of a few common values.
        static bool LooksLikeUtf16(ReadOnlySpan<byte> value)
        {
            if (value.Length < 2 || (value.Length & 1) != 0) return false;
            int plausible = 0;
            for (int i = 0; i < value.Length; i += 2)
            {
                // A zero high byte with a control-range low byte other than tab, line feed or
                // carriage return rules out text.
                if (value[i] == 0 && value[i + 1] < 0x20 && value[i + 1] != 9 && value[i + 1] != 10 && value[i + 1] != 13)
                    return false;
                if (value[i] <= 5 || value[i] == 9 || value[i] == 0x0B || value[i] == 0x20 || value[i] == 0x30 || value[i] == 0x4E)
                    plausible++;
            }
            // Requires at least nine in ten code units to look plausible: 10 units need 9, and
            // since the length is even, value.Length / 2 counts units exactly.
            return plausible * 10 >= value.Length / 2 * 9;
        }

        /// <summary>
        /// Samples a bounded number of rows of an unknown object. Nothing is
        /// attributed to any column; this only gathers the evidence.
        /// </summary>
        public ObjectSample Sample(uint dataObj, int maxRows = 2000)
        {
            var ranges = db.Map.TableBlocks(dataObj);
            var sample = new ObjectSample
            {
                DataObj = dataObj,
                Blocks = ranges.Sum(r => r.Count),
                TsNo = ranges.Count > 0 ? db.Files[ranges[0].File].TsNo : -1,
            };
            try
            {
                reader.Read(new RowSource(dataObj, sample.TsNo), RowFilter.All, r =>
                {
                    Observe(sample, r);
                    // Throwing is the only way out of the callback, so sampling stops once maxRows
                    // rows have been observed, deleted rows included.
                    if (sample.SampledRows >= maxRows) throw new StopSampling();
                });
            }
            catch (StopSampling) { }
            return sample;
        }

        sealed class StopSampling : Exception { }

        // Control bytes other than the usual whitespace disqualify the value; in a
        // UTF-8 database non-ASCII bytes must also be valid UTF-8.
        bool LooksLikeText(ReadOnlySpan<byte> value)
        {
            // An empty value counts as printable.
            if (value.Length == 0) return true;
            var ascii = true;
            foreach (byte b in value)
            {
                if (b < 0x20 && b != 9 && b != 10 && b != 13) return false;
                if (b >= 0x7F) ascii = false;
            }
            if (ascii) return true;
            // Non-UTF-8 charsets are single-byte here, so any byte at or above 0x7F is accepted.
            if (charset.CodePage != 65001) return true;
            try { StrictUtf8.GetCharCount(value); return true; }
            catch (DecoderFallbackException) { return false; }
        }

        static readonly Encoding StrictUtf8 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);

        /// <summary>
        /// How well a candidate table explains a sample: the fraction of sampled
        /// cells that decode as the type the table claims for them. A table with
        /// fewer columns than the sample scores zero, and so does a sample without rows.
        ///
        /// A sample can never verify length or precision, because storage truncates
        /// those away: "abc" is all a VARCHAR2(3) and a VARCHAR2(200) can both
        /// contain. Only non-national text and raw columns are checked against
        /// their declared width.
        /// </summary>
        public double Fit(OraTable table, ObjectSample sample)
        {
            var cols = table.Physical;
            // A sample row wider than the candidate could not have come from it, so no partial
            // credit is given.
            if (sample.SampledRows == 0 || sample.MaxColumns > cols.Length) return 0;
            long evidence = 0, counted = 0;
            for (int c = 0; c < sample.Columns.Count; c++)
            {
                var guess = sample.Columns[c];
                if (guess.Values == 0) continue;
                counted += guess.Values;
                var col = cols[c];
                long ok = col.Type switch
                {
                    OraType.Number => guess.ValidNumber,
                    OraType.Date => guess.ValidDate,
                    OraType.Timestamp or OraType.TimestampLtz => guess.ValidTimestamp + guess.ValidDate,
                    OraType.Varchar2 or OraType.Char => col.National
                        ? guess.Values
                        : guess.MaxLength <= Math.Max(col.Length, 1) ? guess.Printable : 0,
                    // The cell of a LOB column holds the locator, not the value.
                    OraType.Clob or OraType.Blob => guess.LobLocator,
                    OraType.Raw => guess.MaxLength <= Math.Max(col.Length, 1) ? guess.Values : 0,
                    _ => guess.Values,
                };
                evidence += ok;
                // Each null in a NOT NULL column cancels one unit of evidence, and evidence is
                // clamped so it never goes negative.
                if (col.NotNull && guess.Nulls > 0) evidence -= Math.Min(evidence, guess.Nulls);
            }
            // Null cells are left out of the denominator; with 8 values and 6 decoding correctly,
            // the score is 0.75 whatever the null count.
            return counted == 0 ? 0 : (double)evidence / counted;
        }

        /// <summary>
        /// Synthesises a dropped-table definition for an unidentified object from
        /// its sample. Columns whose type cannot be guessed become VARCHAR2.
        /// </summary>
        public static OraTable Synthesize(ObjectSample sample, string owner = "RECOVERED")
        {
            var table = new OraTable
            {
                ObjNo = -sample.DataObj,
                DataObj = sample.DataObj,
                Owner = owner,
                Name = OraCharset.UnrecoverablePrefix + sample.DataObj,
                TsNo = sample.TsNo,
                Dropped = true,
            };
            // Only the first LikelyColumns positions are kept, so trailing positions that appear
            // in few rows are dropped.
            for (int c = 0; c < Math.Min(sample.Columns.Count, sample.LikelyColumns); c++)
            {
                var guess = sample.Columns[c];
                int type = guess.GuessType();
                bool national = type == ColumnGuess.NationalText;
                if (national) type = OraType.Varchar2;
                var col = new OraColumn
                {
                    Name = OraCharset.UnrecoverablePrefix + "c" + (c + 1),
                    ColNo = c + 1,
                    SegCol = c + 1,
                    IntCol = c + 1,
                    Type = type,
                    Length = (type is OraType.Varchar2 or OraType.Raw) ? Math.Max(1, Math.Min(guess.MaxLength, type == OraType.Raw ? 2000 : 4000)) : 22,
                    CharsetForm = national ? OraCharset.FormNChar : OraCharset.FormImplicit,
                };
                table.Columns.Add(col);
            }
            return table;
        }
    }
}
