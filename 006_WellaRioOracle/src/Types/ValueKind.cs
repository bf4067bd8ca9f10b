namespace WellaRio.Oracle.Types;

/// <summary>
/// Invalid is separate from Null, so a value that cannot be read is not reported as empty.
/// </summary>
public enum ValueKind { Null, Text, Number, Date, Timestamp, Interval, Binary, Rowid, Invalid }
