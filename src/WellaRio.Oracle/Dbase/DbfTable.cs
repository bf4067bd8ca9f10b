using System.Buffers.Binary;
using System.Globalization;
using System.Text;
using WellaRio.Oracle.Blocks;
using WellaRio.Oracle.Storage;
using WellaRio.Oracle.Types;

namespace WellaRio.Oracle.Dbase;

/// <summary>
/// A .dbf table bound to the common <see cref="IByteSource"/> interface: the
/// table header, the memo sidecar, field decoding, and table reconstruction
/// when the header is damaged - all independent of where the bytes come from
/// (a local file or a transferred Oracle directory).
///
/// Recovery cases handled:
/// - truncated header: the header record count exceeds what is on disk; the
///   real ones are derived from the file size;
/// - missing header: the layout is inferred from the data, or taken from a
///   reference structure read from another file.
/// </summary>
public sealed partial class DbfTable:IDisposable{
  const int JulianDayOfYearOne=1721426;
  const int TypeVarchar2=1,TypeNumber=2,TypeDate=12,TypeRaw=23,TypeClob=112,TypeBlob=113;

  readonly IByteSource source;
  DbfMemo? memo;

  /// <summary>The source name (a path, or an Oracle directory path).</summary>
  public string Path=>source.Name;
  /// <summary>The byte length of the underlying source.</summary>
  public long Length=>source.Length;
  /// <summary>Table name (the file name without its extension, uppercased).</summary>
  public string Name{get;private set;}=USV.DM;
  /// <summary>Version byte from the .dbf header.</summary>
  public byte Version{get;private set;}
  /// <summary>true when the header was valid; false when reconstructed from the data.</summary>
  public bool HeaderIntact{get;private set;}
  /// <summary>Visual FoxPro (version 0x30/0x31/0x32): varbinary/blob/double columns.</summary>
  public bool IsVisualFoxPro=>Version is 0x30 or 0x31 or 0x32;
  /// <summary>Fixed record length (the header size word, or the inferred stride).</summary>
  public int RecordLength{get;private set;}
  /// <summary>Byte offset of the first record (the header size word, or the inferred first-record offset).</summary>
  public long FirstRecord{get;private set;}
  /// <summary>Byte offset just past the records.</summary>
  public long RecordsEnd{get;private set;}
  /// <summary>The record count the header claims (negative = did not survive).</summary>
  public long HeaderRecordCount{get;private set;}=-1;
  /// <summary>Records missing from the beginning (overwritten with nulls), or 0.</summary>
  public long LostRecords{get;private set;}
  /// <summary>End of the damaged head (the first inferred record), or 0.</summary>
  public long DamagedHeadEnd{get;private set;}
  /// <summary>Bytes after the records (excluding the 0x1A marker byte), or 0.</summary>
  public long TrailerBytes{get;private set;}
  /// <summary>The resolved code page (from the header's code page byte, or the reference's).</summary>
  public Encoding Encoding{get;private set;}=Encoding.GetEncoding(1252);
  /// <summary>Human-readable name of the code page (informational only).</summary>
  public string CodePageName{get;private set;}=USV.DM;
  /// <summary>The fields of the current layout.</summary>
  public List<DbfField> Fields{get;}=new();
  /// <summary>Record slots between the first record and the end of the records.</summary>
  public long Slots=>RecordLength==0?0:(RecordsEnd-FirstRecord)/RecordLength;
  /// <summary>Live (undeleted) records found by the last <see cref="Count"/> pass.</summary>
  public long LiveRecords{get;private set;}
  /// <summary>Deleted records found by the last <see cref="Count"/> pass.</summary>
  public long DeletedRecords{get;private set;}
  /// <summary>Damaged records (bad deletion-flag byte) found by the last <see cref="Count"/> pass.</summary>
  public long DamagedRecords{get;private set;}

  /// <summary>The memo file next to the table, or null when none is present.</summary>
  public string MemoPath=>memo?.Path;

  /// <summary>The header structure read from the file (null when it had none).</summary>
  public DbfStructure Structure{get;private set;}

  /// <summary>The file the current layout came from (null while unassigned).</summary>
  public string ReferenceSource{get;private set;}

  /// <summary>The kind of the reference the current layout came from (null while unassigned).</summary>
  public string ReferenceKind{get;private set;}

  /// <summary>Findings from reading the table, shown with its reference.</summary>
  public List<string> Warnings{get;}=new();

  /// <summary>
  /// Registering the provider makes the legacy code pages such as 437 and 850 available to
  /// Encoding.GetEncoding.
  /// </summary>
  static DbfTable(){System.Text.Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);}

  DbfTable(IByteSource f){source=f;}

  /// <summary>Opens the table. Returns null when the source is not one.</summary>
  public static DbfTable? TryOpen(IByteSource source,bool allowInference=true){
    var table=new DbfTable(source){Name=TableName(source.Name)};
    if(table.TryReadHeader())return table;
    if(allowInference&&DbfInference.TryInfer(source,out var layout)){
      table.ApplyInferredLayout(layout);
      return table;
    }
    return null;
  }

  /// <summary>Opens the table, preferring its own header. A source with no
  /// readable header is left pending: its layout is read from a reference
  /// or only on demand (<see cref="ResolvePending"/>).</summary>
  public static DbfTable OpenDeferred(IByteSource source){
    var table=new DbfTable(source){Name=TableName(source.Name)};
    // Inference is deferred here because it is slow; ResolvePending runs it later.
    if(!table.TryReadHeader())table.Pending=true;
    return table;
  }

  /// <summary>A table with no usable header whose layout has not been read yet
  /// (inference is far too slow to run when a directory is listed).</summary>
  public bool Pending{get;private set;}

  /// <summary>Infers the layout of a pending table, on demand.</summary>
  public bool ResolvePending(){
    if(!Pending)return true;
    // Pending is cleared before inferring, so a failed inference is not retried.
    Pending=false;
    if(!DbfInference.TryInfer(source,out var layout))return false;
    ApplyInferredLayout(layout);
    return true;
  }

  /// <summary>The table name for a path: the file name up to its extension,
  /// uppercased, with characters other than letters, digits and '_' replaced.</summary>
  public static string TableName(string path){
    var name=System.IO.Path.GetFileName(path);
    // The extension marker is matched first so that a name containing several dots is cut at the
    // marker; a leading match at position 0 falls back to the first dot.
    var cut=name.IndexOf(USV.dx,StringComparison.OrdinalIgnoreCase);
    if(cut<=0)cut=name.IndexOf('.');
    var raw=cut>0?name[..cut]:name;
    var sb=new StringBuilder();
    foreach(var c in raw.ToUpperInvariant())sb.Append(char.IsLetterOrDigit(c)||c=='_'?c:'_');
    return sb.Length>0?sb.ToString():USV.DA;
  }

  bool TryReadHeader(){
    var header=DbfStructure.ReadHeader(source,true);
    if(header==null)return false;
    Structure=header;
    Version=header.Version;
    HeaderIntact=true;
    RecordLength=header.RecordLength;
    FirstRecord=header.HeaderLength;
    HeaderRecordCount=header.Records;
    // Only whole records that fit after the header count; the header's count is trusted only up to
    // that number when the file is truncated.
    var payload=(source.Length-header.HeaderLength)/header.RecordLength;
    RecordsEnd=header.HeaderLength+Math.Min(header.Records,payload)*header.RecordLength;
    if(payload<header.Records)Warnings.Add($"{Name}: header claims {header.Records:N0} records but only {payload:N0} fit -"+USV.DL);
    var tail=source.Length-RecordsEnd;
    if(tail>0){
      var marker=new byte[1];source.Read(RecordsEnd,marker);
      // A single 0x1A end-of-file marker right after the records is not counted as trailer.
      TrailerBytes=tail-(marker[0]==0x1A?1:0);
    }
    ApplyLayout(header.Fields,header.CodePage);
    return true;
  }

  void ApplyLayout(IReadOnlyList<DbfField> layout,byte codePage){
    // The fields are cloned because AssignFlagBits rewrites their bits, and a reference
    // structure's own fields must stay untouched.
    var cloned=layout.Select(f=>f.Clone()).ToList();
    SetCodePage(codePage);
    AssignFlagBits(cloned);
    Fields.Clear();
    // The '0' null-flags field is kept only as NullFlagsField and never decoded as a column.
    Fields.AddRange(cloned.Where(f=>f.Type!='0'));
    // The memo is reopened after the layout changes so it follows the new version and fields.
    memo?.Dispose();memo=null;
    OpenMemo();
  }

  /// <summary>
  /// Var and null bits are numbered in field order across every non-flags field, var bit first,
  /// matching the order of bits in the null-flags field; a field with neither keeps -1.
  /// </summary>
  void AssignFlagBits(List<DbfField> layout){
    var flags=layout.FirstOrDefault(f=>f.Type=='0');
    var next=0;
    foreach(var field in layout.Where(f=>f.Type!='0')){
      if(field.VarBit>=0)field.VarBit=next++;
      if(field.NullBit>=0)field.NullBit=next++;
    }
    NullFlagsField=flags;
    // Without a null-flags field no bit can be read, so every bit is reset to -1 for every field.
    if(flags==null)foreach(var f in layout)f.NullBit=f.VarBit=-1;
  }

  /// <summary>The declared null-flags field: one bit per nullable/varbinary
  /// column (Visual FoxPro), null on the older drivers.</summary>
  public DbfField? NullFlagsField{get;private set;}

  /// <summary>The DBF code page byte (Visual FoxPro; 0 on the older drivers).</summary>
  public byte CodePageByte { get; private set; }

  /// <summary>Resolves the DBF code page byte to an encoding.</summary>
  void SetCodePage(byte codePage) {
    CodePageByte = codePage;
    var number = codePage switch {
      0x01 => 437, 0x02 => 850, 0x03 => 1252,
      0x04 => 10000, 0x08 => 865, 0x09 => 437,
      0x0A => 850, 0x0B => 437, 0x0D => 437,
      0x0E => 850, 0x0F => 437, 0x10 => 850,
      0x11 => 437, 0x12 => 850, 0x13 => 932,
      0x14 => 850, 0x15 => 437, 0x16 => 850,
      0x17 => 865, 0x18 => 437, 0x19 => 437,
      0x1A => 850, 0x1B => 437, 0x1C => 863,
      0x1D => 850, 0x1F => 852, 0x22 => 852,
      0x23 => 852, 0x24 => 860, 0x25 => 850,
      0x26 => 866, 0x37 => 850, 0x40 => 852,
      0x4D => 936, 0x4E => 949, 0x4F => 950,
      0x50 => 874, 0x57 => 1252, 0x58 => 1252,
      0x59 => 1252, 0x64 => 852, 0x65 => 866,
      0x66 => 865, 0x67 => 861, 0x6A => 737,
      0x6B => 857, 0x6C => 863, 0x78 => 950,
      0x79 => 949, 0x7A => 936, 0x7B => 932,
      0x7C => 874, 0x7D => 1255, 0x7E => 1256,
      0x86 => 737, 0x87 => 852, 0x88 => 857,
      0xC8 => 1250, 0xC9 => 1251, 0xCA => 1254,
      0xCB => 1253, 0xCC => 1257, _ => 1252};
    try {
      Encoding = Encoding.GetEncoding(number);
    } catch (ArgumentException) {
      Encoding = Encoding.GetEncoding(1252);
      number = 1252;
    }
    CodePageName=codePage==0x00?USV.DB:USV.DC+number;
  }

  /// <summary>The fields as found in the file (the layout later changed to use a reference).</summary>
  public IReadOnlyList<DbfField> InferredFields=>inferredFields??Fields;

  /// <summary>Restores the file's own view: the fields and version it
  /// declared, with nothing borrowed from a reference.</summary>
  public void ResetToInferred(){
    // Only a table without its own header that currently uses a reference can be reset.
    if(HeaderIntact||ReferenceSource==null||inferredFields==null)return;
    Version=inferredVersion;
    Fields.Clear();Fields.AddRange(inferredFields.Select(f=>f.Clone()));
    NullFlagsField=null;CodePageByte=0;
    Encoding=Encoding.GetEncoding(1252);CodePageName=USV.DD;
    LostRecords=inferredLostRecords;ReferenceSource=ReferenceKind=null;
    Warnings.RemoveAll(IsReferenceWarning);
    if(inferredWarning!=null&&!Warnings.Contains(inferredWarning))Warnings.Add(inferredWarning);
  }

  /// <summary>Replaces the (missing or damaged) schema with the one read from
  /// some other file's <c>.dbf</c> - an application source, a neighbouring
  /// cluster, or whatever compiled reference the caller supplies.</summary>
  public bool TryUseStructure(DbfStructure structure,out string note){
    var file=System.IO.Path.GetFileName(structure.Source);
    if(HeaderIntact){
      note=$"{Name} reads its own header - the reference is not needed";
      return false;
    }
    if(structure.RecordLength!=RecordLength){
      note=$"{file} has {structure.RecordLength}-byte records, {Name} has {RecordLength}";
      return false;
    }
    // A reference may carry a field whose values do not fit everywhere:
    // accept it while the average and the weakest field match well enough.
    var (average,lowest,weakest)=ScoreLayout(structure.Fields);
    // At least 97% of sampled values must fit on average and at least 90% in the weakest field, or
    // the reference is rejected.
    if(average<0.97d||lowest<0.90d){
      note=$"{file} and {Name} differ - {average:P0} of the values fit, '{weakest}' only {lowest:P0}";
      return false;
    }
    // The file's own inferred view is saved only the first time a reference is applied, so
    // ResetToInferred always restores the inferred fields, not an earlier reference.
    if(inferredFields==null){
      inferredFields=Fields.Select(f=>f.Clone()).ToList();
      inferredVersion=Version;
    }
    Version=structure.Version;
    ApplyLayout(structure.Fields,structure.CodePage);
    if(structure.CodePage==0)CodePageName=USV.DB;
    // Lost records are counted only when the reference header ends before the first inferred
    // record by a whole number of records, e.g. a 1000-byte gap over 100-byte records means 10
    // lost.
    if(structure.HeaderLength>0&&FirstRecord>=structure.HeaderLength&&(FirstRecord-structure.HeaderLength)%RecordLength==0)
      LostRecords=(FirstRecord-structure.HeaderLength)/RecordLength;
    ReferenceSource=structure.Source;ReferenceKind=structure.Kind;
    Warnings.RemoveAll(w=>IsInferenceWarning(w)||IsReferenceWarning(w));
    note=$"{Name} inferred from {file} ({structure.Kind}), {Fields.Count} fields,"
      +$" {average:P0} of the values fit"
      +(LostRecords>0?$" - {LostRecords:N0} records lost before the first slot":USV.ay);
    Warnings.Add(note);
    return true;
  }

  (double Average,double Lowest,string Weakest) ScoreLayout(IReadOnlyList<DbfField> layout){
    var buf=new byte[RecordLength];
    // At most about 3000 slots are sampled, evenly spread, so scoring stays fast on large tables.
    var stride=Math.Max(1,Slots/3000);
    var agreement=new int[layout.Count];
    var sampled=0;
    for(var slot=0L;slot<Slots;slot+=stride){
      if(source.Read(FirstRecord+slot*RecordLength,buf)<RecordLength)continue;
      // Only slots with a valid deletion flag, live or deleted, are scored, so damaged slots do
      // not lower the ratios.
      if(buf[0] is not (0x20 or 0x2A))continue;
      sampled++;
      for(var i=0;i<layout.Count;i++){
        var f=layout[i];
        if(f.Offset+f.Length>RecordLength)continue;
        if(LooksValid(buf.AsSpan(f.Offset,f.Length),f))agreement[i]++;
      }
    }
    // With no sample the score is zero, which always fails the thresholds.
    if(sampled==0)return(0,0,USV.DI);
    var ratio=agreement.Select(a=>(double)a/sampled).ToArray();
    var weakest=Array.IndexOf(ratio,ratio.Min());
    return(ratio.Average(),ratio[weakest],layout[weakest].Name);
  }

  static bool LooksValid(ReadOnlySpan<byte> raw,DbfField f){
    switch(f.Type){
      case 'C':
        foreach(var b in raw)if(b<0x20&&b!=0)return false;
        return true;
      case 'N' or 'F':
        var n=Trim(raw);
        // A right-aligned numeric field never ends in a space, so a trailing space means the value
        // does not belong to this field; all-asterisk values are overflow markers and still fit.
        return n.Length==0||AllBytes(n,(byte)'*')||TryParseNumber(n,out _)&&raw[^1]!=' ';
      case 'D':
        var d=Trim(raw);
        return d.Length==0||AllBytes(d,(byte)'0')||d.Length==8&&TryParseDate(d,out _);
      case 'L':return raw[0] is (byte)' 'or(byte)'?'or(byte)'F'or(byte)'N'or(byte)'T'or(byte)'Y'or(byte)'f'or(byte)'n'or(byte)'t'or(byte)'y';
      case 'T':
        if(raw.Length<8)return false;
        return AllBytes(raw,0)||AllBytes(raw,(byte)' ')||TryJulian(BinaryPrimitives.ReadInt32LittleEndian(raw),BinaryPrimitives.ReadInt32LittleEndian(raw[4..]),out _);
      default:return true;
    }
  }

  /// <summary>Hands the raw bytes of up to <paramref name="max"/> records
  /// (live or deleted) to <paramref name="onRecord"/>.</summary>
  public void ForEachRecordText(Action<byte[]> onRecord,int max){
    var n=0;
    ForEachRecord((record,_)=>{
      if(record.Span[0] is not (0x20 or 0x2A))return true;
      onRecord(record.ToArray());
      return++n<max;
    },default);
  }

  void ApplyInferredLayout(DbfLayout layout){
    HeaderIntact=false;
    Version=layout.LooksVisualFoxPro?(byte)0x30:(byte)3;
    RecordLength=layout.RecordLength;
    FirstRecord=layout.FirstRecord;
    RecordsEnd=layout.RecordsEnd;
    DamagedHeadEnd=layout.FirstRecord;
    TrailerBytes=layout.TrailerBytes;
    LostRecords=layout.LostRecordsEstimate;
    Fields.AddRange(layout.Fields);
    Encoding=Encoding.GetEncoding(1252);
    CodePageName=USV.DD;
    OpenMemo();
    // An integer column whose values look like memo block numbers is a memo pointer.
    if(memo!=null)
      foreach(var f in Fields.Where(f=>f.Type=='I').ToList())
        if(memo.LooksLikePointerColumn(SamplePointers(f))){
          // The replacement keeps the name and offset but becomes a four-byte memo pointer, so its
          // values are read from the memo file.
          var index=Fields.IndexOf(f);
          Fields[index]=new DbfField{Name=f.Name,Type='M',Offset=f.Offset,Length=4,Decimals=0};
        }
    inferredWarning=$"{Name}: the overwritten head had to be inferred - {Slots:N0} slots"
      +(LostRecords>0?$", {LostRecords:N0} records lost at the beginning":USV.ay)+".";
    inferredLostRecords=LostRecords;
    Warnings.Add(inferredWarning);
  }

  IEnumerable<uint> SamplePointers(DbfField f){
    var buf=new byte[RecordLength];
    // At most about 2000 evenly spaced pointers are sampled to judge the column.
    var stride=Math.Max(1,Slots/2000);
    for(var slot=0L;slot<Slots;slot+=stride){
      source.Read(FirstRecord+slot*RecordLength,buf);
      yield return BinaryPrimitives.ReadUInt32LittleEndian(buf.AsSpan(f.Offset));
    }
  }

  string? inferredWarning;

  byte inferredVersion;

  long inferredLostRecords;

  List<DbfField>? inferredFields;

  /// <summary>Counts the live, deleted and damaged records.</summary>
  public void Count(CancellationToken cancel=default){
    long live=0,deleted=0,damaged=0;
    ForEachRecord((record,_)=>{
      switch(record.Span[0]){
        case 0x20:live++;break;
        case 0x2A:deleted++;break;
        default:damaged++;break;
      }
      return true;
    },cancel);
    LiveRecords=live;
    DeletedRecords=deleted;
    DamagedRecords=damaged;
    if(damaged>0)Warnings.Add($"{Name}: {damaged:N0} records have a damaged deletion flag");
  }

  void ForEachRecord(Func<ReadOnlyMemory<byte>,long,bool> onRecord,CancellationToken cancel){
    // A layout still pending or not inferred has no record length, and so no records.
    if(RecordLength==0)return;
    // Records are read in batches of about 4 MiB, always at least one record, to limit the number
    // of source reads.
    var batch=Math.Max(1,4*1024*1024/RecordLength);
    var buf=new byte[batch*RecordLength];
    for(var slot=0L;slot<Slots;){
      cancel.ThrowIfCancellationRequested();
      var n=(int)Math.Min(batch,Slots-slot);
      // A short read keeps only whole records, and an empty read ends the pass early on a
      // truncated source.
      n=source.Read(FirstRecord+slot*RecordLength,buf.AsSpan(0,n*RecordLength))/RecordLength;
      if(n==0)return;
      for(var i=0;i<n;i++)
        if(!onRecord(buf.AsMemory(i*RecordLength,RecordLength),slot+i))return;
      slot+=n;
    }
  }

  /// <summary>Decodes the live (or, with <paramref name="deletedRows"/>, the
  /// deleted) records into rows for <paramref name="onRow"/>, up to <paramref name="maxRows"/>.</summary>
  public DbfReadStats Read(bool deletedRows,Action<OraRow> onRow,CancellationToken cancel=default,long maxRows=long.MaxValue){
    var stats=new DbfReadStats();
    var row=new OraRow();
    var scratch=new StringBuilder();
    ForEachRecord((record,_)=>{
      if(record.Span[0] is not (0x20 or 0x2A)){stats.DamagedRecords++;return true;}
      // A deleted record is marked by '*' (0x2A), so this keeps live rows or deleted rows only,
      // according to deletedRows.
      if((record.Span[0]=='*')!=deletedRows)return true;
      row.A();row.Flags=(byte)(44|(deletedRows?16:0));
      foreach(var f in Fields){
        if(!DecodeField(record.Span,f,row,scratch))
        {stats.InvalidValues++;row.Complete=false;}
      }
      onRow(row);
      return++stats.Rows<maxRows;
    },cancel);
    return stats;
  }

  /// <summary>
  /// A bit beyond the null-flags field's length, a negative bit, or a table without that field all
  /// read as not set, so tables from older drivers never see flags.
  /// </summary>
  bool IsFlagSet(ReadOnlySpan<byte> record,int bit){
    return bit>=0&&NullFlagsField!=null&&bit/8<NullFlagsField.Length
      &&(record[NullFlagsField.Offset+bit/8]&(1<<(bit%8)))!=0;
  }

  bool DecodeField(ReadOnlySpan<byte> record,DbfField f,OraRow row,StringBuilder scratch){
    if(f.Offset+f.Length>record.Length){row.a();return false;}
    var raw=record.Slice(f.Offset,f.Length);
    // A set null bit overrides whatever bytes the field holds, so it is tested before any
    // type-specific decoding.
    if(IsFlagSet(record,f.NullBit)){row.a();return true;}
    switch(f.Type){
      case 'C' or 'V':
        // A 'V' field whose var bit is set holds its real length in its last byte, and that length
        // is capped at the field length minus one so the slice never covers the length byte
        // itself.
        var text=f.Type=='V'&&IsFlagSet(record,f.VarBit)
          ?raw.Slice(0,Math.Min(raw[^1],raw.Length-1))
          :TrimEnd(raw);
        if(text.Length==0){row.a();return true;}
        row.A(Encoding.UTF8.GetBytes(Encoding.GetString(text)));
        return true;
      case 'F' or 'N':
        var number=Trim(raw);
        if(number.Length==0){row.a();return true;}
        if(TryParseNumber(number,out var value)){row.A(OraNumber.FromDecimal(value));return true;}
        row.a();
        // A field filled with asterisks is an overflow marker: it becomes null but is not counted
        // as invalid.
        return AllBytes(number,(byte)'*');
      case 'D':
        var date=Trim(raw);
        if(date.Length==0||AllBytes(date,(byte)'0')){row.a();return true;}
        if(date.Length==8&&TryParseDate(date,out var parsed)){row.A(ToOraDate(parsed));return true;}
        row.a();return false;
      case '@' or 'T':
        if(raw.Length<8){row.a();return false;}
        var packedDate=BinaryPrimitives.ReadInt32LittleEndian(raw);
        var packedTime=BinaryPrimitives.ReadInt32LittleEndian(raw[4..]);
        if(packedDate==0&&packedTime==0||AllBytes(raw,(byte)' ')){row.a();return true;}
        if(TryJulian(packedDate,packedTime,out var stamp)){row.A(ToOraDate(stamp));return true;}
        row.a();return false;
      case 'L':
        var flag=(char)raw[0];
        if(flag is 'T'or'Y'or't'or'y')row.A("T"u8);
        else if(flag is 'F'or'N'or'f'or'n')row.A("F"u8);
        else row.a();
        return true;
      case '+' or 'I':
        if(raw.Length==4){row.A(OraNumber.FromInt64(BinaryPrimitives.ReadInt32LittleEndian(raw)));return true;}
        row.a();return false;
      case 'Y':
        if(raw.Length==8){row.A(OraNumber.FromDecimal(BinaryPrimitives.ReadInt64LittleEndian(raw)/10000m));return true;}
        row.a();return false;
      case 'B' when f.IsMemo:
        return DecodeMemo(raw,f,row);
      case 'B' or 'O':
        if(raw.Length!=8){row.a();return false;}
        var real=BinaryPrimitives.ReadDoubleLittleEndian(raw);
        // Ordered doubles are stored big-endian with the sign bit flipped for positives and every
        // bit inverted for negatives, so the little-endian read above is discarded for 'O'.
        if(f.Type=='O')real=BinaryPrimitives.ReadDoubleBigEndian(UnflipOrderedDouble(raw));
        // The 7.9e27 bound keeps the cast to decimal in range, since decimal tops out near 7.9e28;
        // larger or non-finite values become null and count as invalid.
        if(double.IsFinite(real)&&Math.Abs(real)<7.9e27){row.A(OraNumber.FromDecimal((decimal)real));return true;}
        row.a();return false;
      case 'Q':
        var blob=IsFlagSet(record,f.VarBit)?raw.Slice(0,Math.Min(raw[^1],raw.Length-1)):raw;
        row.A(blob);return true;
      case 'R':
        if(AllBytes(raw,0))row.a();
        else row.A(raw);
        return true;
      default:
        if(f.IsMemo)return DecodeMemo(raw,f,row);
        row.a();return false;
    }
  }

  bool DecodeMemo(ReadOnlySpan<byte> raw,DbfField f,OraRow row){
    long pointer;
    if(raw.Length==4)pointer=BinaryPrimitives.ReadUInt32LittleEndian(raw);
    else{
      var text=Trim(raw);
      if(text.Length==0)pointer=0;
      else if(!long.TryParse(Encoding.ASCII.GetString(text),NumberStyles.None,
        CultureInfo.InvariantCulture,out pointer)){row.a();return false;}
    }
    if(pointer==0){row.a();return true;}
    // Without a memo file, or when the field is treated as a number, the block number itself is
    // stored instead of the memo text.
    if(f.MemoAsNumber||memo==null){row.A(OraNumber.FromInt64(pointer));return true;}
    var bytes=memo.Read(pointer,out var wide);
    if(bytes==null){row.a();return false;}
    // Memo text stored as wide characters is re-encoded as UTF-16 big-endian for character memos;
    // other memo types keep their raw bytes.
    if(f.Type=='M'&wide)row.A(Encoding.BigEndianUnicode.GetBytes(Encoding.GetString(bytes)));
    else row.A(bytes);return true;
  }

  /// <summary>Turns a sortable (order-preserving) double back into plain big-endian bytes.</summary>
  static byte[] UnflipOrderedDouble(ReadOnlySpan<byte> raw){
    var bytes=raw.ToArray();
    // A set top bit marks a positive value stored with its sign bit flipped, so clearing it
    // restores the plain double; otherwise every byte was inverted and is inverted back.
    if((bytes[0]&0x80)!=0)bytes[0]&=0x7F;
    else for(var i=0;i<bytes.Length;i++)bytes[i]=(byte)~bytes[i];
    return bytes;
  }

  internal static ReadOnlySpan<byte> Trim(ReadOnlySpan<byte> raw){
    var start=0;
    while(start<raw.Length&&(raw[start]==' '||raw[start]==0))start++;
    return TrimEnd(raw[start..]);
  }

  internal static ReadOnlySpan<byte> TrimEnd(ReadOnlySpan<byte> raw){
    var end=raw.Length;
    while(end>0&&(raw[end-1]==' '||raw[end-1]==0))end--;
    return raw[..end];
  }

  internal static bool AllBytes(ReadOnlySpan<byte> raw,byte value){
    foreach(var b in raw)if(b!=value)return false;
    return true;
  }

  internal static bool TryParseNumber(ReadOnlySpan<byte> text,out decimal value){
    Span<char> chars=stackalloc char[text.Length];
    for(var i=0;i<text.Length;i++)chars[i]=(char)text[i];
    if(decimal.TryParse(chars,NumberStyles.Float,CultureInfo.InvariantCulture,out value))return true;
    // The double fallback accepts forms decimal parsing rejects, such as large exponents, and the
    // same 7.9e27 bound keeps the cast below the decimal maximum.
    if(double.TryParse(chars,NumberStyles.Float,CultureInfo.InvariantCulture,out var real)&&double.IsFinite(real)&&Math.Abs(real)<7.9e27){
      value=(decimal)real;
      return true;
    }
    return false;
  }

  /// <summary>Parses <c>yyyymmdd</c> ASCII digits.</summary>
  internal static bool TryParseDate(ReadOnlySpan<byte> text,out DateTime date){
    date=default;
    foreach(var b in text)if(b<'0'||b>'9')return false;
    var year=(text[0]-'0')*1000+(text[1]-'0')*100+(text[2]-'0')*10+text[3]-'0';
    var month=(text[4]-'0')*10+text[5]-'0';
    var day=(text[6]-'0')*10+text[7]-'0';
    if(year<1||month<1||month>12||day<1||day>DateTime.DaysInMonth(year,month))return false;
    date=new DateTime(year,month,day);
    return true;
  }

  /// <summary>Decodes a Julian day number and milliseconds since midnight.</summary>
  internal static bool TryJulian(int julianDay,int milliseconds,out DateTime stamp){
    stamp=default;
    // The day must fall between year 1 and the last day of year 9999 as a Julian day, and the
    // milliseconds must stay within one day, or the DateTime arithmetic below would throw.
    if(julianDay<JulianDayOfYearOne||julianDay>5373484||milliseconds<0||milliseconds>=86400*1000)return false;
    // The milliseconds round to the nearest second because the Oracle date built from the result
    // has no fractional seconds; for example 1500 ms becomes 2 s.
    var seconds=(milliseconds+500)/1000;
    stamp=new DateTime(1,1,1).AddDays(julianDay-JulianDayOfYearOne).AddSeconds(seconds);
    return true;
  }

  /// <summary>
  /// This is the seven-byte Oracle DATE layout: century and year each plus 100, then month and day,
  /// then hour, minute and second each plus 1; for example 2024-03-05 10:20:30 gives
  /// 120,124,3,5,11,21,31.
  /// </summary>
  internal static byte[] ToOraDate(DateTime when)=>[(byte)(when.Year/100+100),(byte)(when.Year%100+100),(byte)when.Month,(byte)when.Day,(byte)(when.Hour+1),(byte)(when.Minute+1),(byte)(when.Second+1)];

  /// <summary>The Oracle column type, length, precision and scale for a field.</summary>
  public (int,int,int?,int?) ColumnTypes(DbfField f){
    switch(f.Type){
      case 'C' or 'V':
        if(f.Length<=4000)return(TypeVarchar2,Math.Max(1,f.Length),null,null);
        return(TypeClob,4000,null,null);
      case 'F' or 'N':
        if(f.Type=='F'||f.Length>38)return(TypeNumber,22,null,null);
        // One digit of the width goes to the decimal point when there are decimals, e.g. N(10,2)
        // becomes precision 9 and scale 2; precision is kept at least as large as the scale.
        var precision=Math.Clamp(f.Length-(f.Decimals>0?1:0),1,38);
        return(TypeNumber,22,Math.Max(precision,f.Decimals),f.Decimals);
      case '@' or 'D' or 'T':
        return(TypeDate,7,null,null);
      case 'L':
        return(TypeVarchar2,1,null,null);
      case '+' or 'I':
        return(TypeNumber,22,10,0);
      // The value is a signed 64-bit count of ten-thousandths, so dividing by 10000m gives four
      // decimal places; for example 123450000 becomes 12345.0000.
      case 'Y':
        return(TypeNumber,22,19,4);
      case 'Q' or 'R':
        return(TypeRaw,Math.Max(1,f.Length),null,null);
      default:
        if(f.IsMemo){
          if(!f.MemoAsNumber&&memo!=null)
            return f.Type!='M'?(TypeBlob,4000,null,null):(TypeClob,4000,null,null);
          return(TypeNumber,22,10,0);
        }
        return(TypeNumber,22,null,null);
    }
  }

  public void Dispose(){memo?.Dispose();source.Dispose();}

  bool IsReferenceWarning(string s)=>s.StartsWith(Name+USV.ew,StringComparison.Ordinal);
  bool IsInferenceWarning(string w)=>w==inferredWarning;
}
