using WellaRio.Oracle.Dictionary;

namespace WellaRio.Oracle.Export;

/// <summary>Outcome of a whole-schema dictionary DDL generation run.</summary>
public sealed class SchemaDdlResult
{
    public List<string> Files { get; } = new();
    public List<string> Notes { get; } = new();
    /// <summary>
    /// Running counts of generated objects per kind, kept as fields so the generator can increment
    /// them in place.
    /// </summary>
    public int Tables, Indexes, Constraints, Sequences, Views, Synonyms, SourceUnits, Triggers, Comments;
}
