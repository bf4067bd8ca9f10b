namespace WellaRio.Oracle.Types;

/// <summary>
/// Invalid is separate from Null, so a value that cannot be read is not reported as empty.
/// TextFile and BinaryFile are LOBs written to their own file (the row holds its name); Column is a
/// nested column shown as a placeholder.
/// </summary>
public enum ValueKind { Null, Text, Number, Date, Timestamp, Interval, Binary, Rowid, Invalid, TextFile, BinaryFile, Column }
