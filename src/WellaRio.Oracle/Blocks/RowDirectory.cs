/*
 * Defines a Live/Deleted/All row filter and single-bit flag masks for one row-directory byte.
 */
namespace WellaRio.Oracle.Blocks;

public enum RowFilter { Live, Deleted, All }

/// <summary>Row-directory flag bits.</summary>
public static class RowFlag
{
    /// <summary>
    /// Each mask is a distinct bit, so flags combine with | and are tested with &amp;.
    /// </summary>
    public const byte ClusterKey = 0x80;
    public const byte ClusterMember = 0x40;
    public const byte Head = 0x20;
    public const byte Deleted = 0x10;
    public const byte First = 0x08;
    public const byte Last = 0x04;
    public const byte PrevContinues = 0x02;
    public const byte NextContinues = 0x01;
}
