/*
 * Immutable partition record; header file and block default to zero.
 */
namespace WellaRio.Oracle.Dictionary;

public sealed record class OraPartition(Int64 ObjNo, UInt32 DataObj, String Name, Int32 TsNo, Int32 Position, UInt32 HeaderFile = 0, UInt32 HeaderBlock = 0);
