/*
 * Holds dictionary data for one LOB column, keyed by its table object and internal column number.
 * Scalar values are init-only. The three lists have getters only, so each instance owns its own
 * initially empty lists and callers fill them in place.
 */
namespace WellaRio.Oracle.Dictionary;

public sealed class OraLob
{
    public Int64 TableObj
    {
        get;
        init;
    }

    public Int32 IntCol
    {
        get;
        init;
    }

    public Int64 LobObj
    {
        get;
        init;
    }

    public Int32 ChunkBlocks
    {
        get;
        init;
    }

    public Int64 Property
    {
        get;
        init;
    }

    private readonly List<Int32> _tsNoList = [];
    public List<Int32> TsNos
    {
        get => _tsNoList;
    }

    private readonly List<UInt32> _indexDataObjList = [];
    public List<UInt32> IndexDataObjs
    {
        get => _indexDataObjList;
    }

    private readonly List<UInt32> _segmentDataObjList = [];
    public List<UInt32> SegmentDataObjs
    {
        get => _segmentDataObjList;
    }
}
