using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using WellaRio.Oracle.Dictionary;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Export;

/// <summary>
/// Newline-delimited JSON (NDJSON): one JSON object per row, keyed by column name, UTF-8 without
/// BOM. NULL is null and numbers are JSON numbers; every other value is the string the CSV writer
/// writes: LOBs kept in their own file as <c>file:</c> and the file's name, binary as hex, an
/// invalid value as <c>#</c> and its text.
/// </summary>
public sealed class JsonRowWriter : IRowWriter
{
    /// <summary>What JSON accepts as a number; anything else (e.g. <c>~</c> for infinity) stays a string.</summary>
    private static readonly Regex JsonNumber = new(@"^-?(0|[1-9][0-9]*)(\.[0-9]+)?([eE][+-]?[0-9]+)?$", RegexOptions.CultureInvariant);

    private readonly FileStream OutputStream;
    private readonly Utf8JsonWriter json;
    private string[] names = [];

    public JsonRowWriter(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        OutputStream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.Read, 64 * 1024);
        // Relaxed escaping keeps non-ASCII text readable instead of \uXXXX.
        json = new Utf8JsonWriter(OutputStream, new JsonWriterOptions { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping });
    }

    public void Begin(OraTable table, IReadOnlyList<OraColumn> columns)
    {
        names = new string[columns.Count];
        for (int i = 0; i < names.Length; i++) names[i] = columns[i].Name;
    }

    public void Write(RowValues row)
    {
        json.WriteStartObject();
        for (int i = 0; i < row.Kind.Length; i++)
        {
            json.WritePropertyName(names[i]);
            switch (row.Kind[i])
            {
                case ValueKind.Null:
                    json.WriteNullValue();
                    break;

                case ValueKind.Invalid:
                    json.WriteStringValue("#" + row.Text[i]);
                    break;

                case ValueKind.Number:
                    string number = row.Text[i].ToString();
                    if (JsonNumber.IsMatch(number)) json.WriteRawValue(number, skipInputValidation: true);
                    else json.WriteStringValue(number);
                    break;

                default:
                    string? file = row.LobFile[i];
                    json.WriteStringValue(file != null ? "file:" + file : row.Text[i].ToString());
                    break;
            }
        }
        json.WriteEndObject();

        // Each object is a document of its own: flush it, end the line, and start the writer
        // afresh so no separator is put between two objects.
        json.Flush();
        OutputStream.WriteByte((byte)'\n');
        json.Reset();
    }

    public void End(long rows)
    {
        json.Flush();
        OutputStream.Flush();
    }

    public void Dispose()
    {
        json.Dispose();
        OutputStream.Dispose();
    }
}
