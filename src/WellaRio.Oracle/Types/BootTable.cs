namespace WellaRio.Oracle.Types;

/// <summary>
/// Names of the bootstrap dictionary tables and the display names of object types.
/// </summary>
public static class BootTable
{
    /// <summary>Core tables a bootstrap must rebuild to be accepted.</summary>
    public const string TabS = "TAB$", ObjS = "OBJ$", UserS = "USER$";

    /// <summary>Object type names; KtK is also the keyword of CREATE CLUSTER.</summary>
    public const string InT = "INDEX", TbT = "TABLE", KtK = "CLUSTER", ViT = "VIEW", SnT = "SYNONYM",
        SqT = "SEQUENCE", PrT = "PROCEDURE", FnT = "FUNCTION", PkT = "PACKAGE", PbT = "PACKAGE BODY",
        TrT = "TRIGGER", TyT = "TYPE", TgT = "TYPE BODY", TopT = "TABLE PARTITION", InpT = "INDEX PARTITION",
        LbT = "LOB", TpsT = "TABLE SUBPARTITION", IspT = "INDEX SUBPARTITION", LobpT = "LOB PARTITION",
        LobsT = "LOB SUBPARTITION";

    /// <summary>Prefix of an unknown object type's name, followed by its code.</summary>
    public const string UnkT = "TYPE#";

    /// <summary>Name of an object whose name is not known.</summary>
    public const string N = "";
}
