namespace WellaRio.Oracle.Types;

/// <summary>
/// Names of the bootstrap dictionary tables and the display names of object types.
/// </summary>
public static class BootTable
{
    /// <summary>Core tables a bootstrap must rebuild to be accepted.</summary>
    public const string Tab = "TAB$", Obj = "OBJ$", User = "USER$";

    /// <summary>Object type names; Cluster is also the keyword of CREATE CLUSTER.</summary>
    public const string Index = "INDEX", Table = "TABLE", Cluster = "CLUSTER", View = "VIEW", Synonym = "SYNONYM",
        Sequence = "SEQUENCE", Procedure = "PROCEDURE", Function = "FUNCTION", Package = "PACKAGE", PackageBody = "PACKAGE BODY",
        Trigger = "TRIGGER", Type = "TYPE", TypeBody = "TYPE BODY", TablePartition = "TABLE PARTITION", IndexPartition = "INDEX PARTITION",
        Lob = "LOB", TableSubpartition = "TABLE SUBPARTITION", IndexSubpartition = "INDEX SUBPARTITION", LobPartition = "LOB PARTITION",
        LobSubpartition = "LOB SUBPARTITION";

    /// <summary>Prefix of an unknown object type's name, followed by its code.</summary>
    public const string UnknownTypePrefix = "TYPE#";

    /// <summary>Name of an object whose name is not known.</summary>
    public const string UnknownName = "";
}
