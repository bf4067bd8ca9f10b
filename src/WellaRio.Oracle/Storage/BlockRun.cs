namespace WellaRio.Oracle.Storage;

/// <summary>A run of consecutive blocks in one file.</summary>
public readonly record struct BlockRun(int File, uint Start, uint Count);
