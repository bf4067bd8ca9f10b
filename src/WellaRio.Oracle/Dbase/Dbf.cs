/*
 * Describes one column of a dBase record layout and holds counters for a read pass; Clone gives a
 * separate copy of a column description whose settable flags can be changed without touching the
 * source.
 */
namespace WellaRio.Oracle.Dbase
{
    public sealed class DbfField
    {
        private readonly char type;

        private readonly int offset;

        private readonly int length;

        private readonly int decimals;

        public string Name { get; set; } = string.Empty;

        public char Type
        {
            get
            {
                return type;
            }
            init
            {
                type = value;
            }
        }

        public int Offset
        {
            get
            {
                return offset;
            }
            init
            {
                offset = value;
            }
        }

        public int Length
        {
            get
            {
                return length;
            }
            init
            {
                length = value;
            }
        }

        public int Decimals
        {
            get
            {
                return decimals;
            }
            init
            {
                decimals = value;
            }
        }

        /// <summary>
        /// Starts at -1, which is below any bit position, until a caller assigns one.
        /// </summary>
        public int NullBit { get; set; } = -1;

        public int VarBit { get; set; } = -1;

        public bool MemoAsNumber { get; set; }

        /// <summary>
        /// G, M, P and W always count as memo; B counts only with Length 10, so a B column of
        /// length 8 does not.
        /// </summary>
        public bool IsMemo => Type is 'G' or 'M' or 'P' or 'W' || Type == 'B' && Length == 10;

        /// <summary>
        /// All members are value types or strings, so the shallow MemberwiseClone copy keeps no
        /// mutable state shared with the source.
        /// </summary>
        public DbfField Clone()
        {
            return (DbfField)MemberwiseClone();
        }
    }

    /// <summary>
    /// Public fields rather than properties, so callers can increment them directly or pass them by
    /// ref.
    /// </summary>
    public sealed class DbfReadStats
    {
        public long Rows;

        public long DamagedRecords;

        public long InvalidValues;
    }
}
