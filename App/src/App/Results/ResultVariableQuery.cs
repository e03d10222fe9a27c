/*
 * Builds chart series candidates from a result archive's manifest and reads their sampled values
 * into plot series. ResultLabeling.Create turns manifest variables into labelled SeriesCandidate
 * entries whose Column keeps the variable's position in the manifest. SeriesReader then reopens
 * the archive on a worker task and checks that the run id and each Column still match. It reads
 * every sample in the requested time range and feeds numeric values to one downsampler per
 * candidate. The results are collected in a ReadBatch, and series with no usable values are
 * recorded by label in Unavailable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms.DataVisualization.Charting;
using FENTEVIK.Exchange;
using FENTEVIK.Player;
using App.Strings;

namespace App.Results {
internal static class ResultLabeling {

  /// <summary>
  /// Trims the unit, matches it case-insensitively against groups of alias strings, and returns the
  /// canonical entry of the matching group. An unmatched unit comes back trimmed, with its original
  /// casing, and a null unit is replaced by a table string first.
  /// </summary>
  public static string UnitName(string unit) {
    var value = (unit ?? StringTable.StringAt23()).Trim();
    var key = value.ToLowerInvariant();
    return key == StringTable.StringAt465() || key == StringTable.StringAt458() ? StringTable.StringAt458() :
           key == StringTable.StringAt466() || key == StringTable.StringAt461() ? StringTable.StringAt461() :
           key == StringTable.StringAt812() || key == StringTable.StringAt531() || key == StringTable.StringAt813() || key == StringTable.StringAt814() ? StringTable.StringAt531() :
           key == StringTable.StringAt815() || key == StringTable.StringAt816() ? StringTable.StringAt816() : value;
  }

  public static List<SeriesCandidate> Create(ResultManifest manifest) {
    // Maps ids from units, connections and tags to display names, falling back to the id. Later
    // sources overwrite earlier ones on a shared id, but duplicate unit ids make ToDictionary
    // throw.
    var owners=manifest.Units.ToDictionary(unit=>unit.Id,unit=>unit.Name??unit.Id);
    foreach(var stream in manifest.Connections) owners[stream.Id]=stream.Name??stream.Id;
    foreach(var tag in manifest.Tags) owners[tag.Id]=tag.Name??tag.Id;
    var streams=manifest.Connections.ToDictionary(stream=>stream.Id);
    // Column is the index in manifest.Variables taken before the filter at the end. It therefore
    // still addresses the archive column that SeriesReader checks against Variables[Column].
    return manifest.Variables.Select((variable,column)=>{
      owners.TryGetValue(variable.OwnerId??StringTable.StringAt23(),out var ownerName);
      var category=variable.Kind==StringTable.StringAt280() ? StringTable.StringAt612() : variable.Id.StartsWith(StringTable.StringAt290(),StringComparison.Ordinal)?StringTable.StringAt666():StringTable.StringAt657();
      var kind=KindNames.Canonical(variable.Kind);
      var legacy=(ownerName??variable.OwnerId)+StringTable.StringAt175();
      var suffix=kind==StringTable.StringAt509() ? StringTable.StringAt844() : kind==StringTable.StringAt462() ? StringTable.StringAt843() : StringTable.StringAt23();
      // Unlike suffix, this tests the raw Kind rather than the canonical kind, so LegacyLabel
      // keeps the untranslated form.
      var legacySuffix=variable.Kind==StringTable.StringAt509() ? StringTable.StringAt844() : variable.Kind==StringTable.StringAt462() ? StringTable.StringAt843() : StringTable.StringAt23();
      // LegacyLabel is fixed here from the owner-based prefix, before the stream branch below can
      // replace legacy.
      var choice=new SeriesCandidate{Column=column,Variable=variable,Category=category,Owner=ownerName??variable.OwnerId,LegacyLabel=legacy+variable.Name+legacySuffix};
      ResultConnection stream;
      // For stream-category variables owned by a known connection, the prefix becomes the source
      // unit name, then the owner, then the port. The port is added only when it is non-empty and
      // differs from the owner name.
      if(category==StringTable.StringAt666() && streams.TryGetValue(variable.OwnerId??StringTable.StringAt23(),out stream)){
        owners.TryGetValue(stream.FromUnitId??StringTable.StringAt23(),out var source);
        choice.StreamEquipmentId=stream.FromUnitId;choice.StreamEquipmentName=source??StringTable.StringAt837();choice.StreamPort=stream.FromPort;
        legacy=choice.StreamEquipmentName+StringTable.StringAt175()+choice.Owner+(string.IsNullOrEmpty(stream.FromPort)||stream.FromPort==choice.Owner?StringTable.StringAt23():StringTable.StringAt508()+stream.FromPort)+StringTable.StringAt175();
      }
      choice.Label=legacy+TextTranslator.TranslateWithContext(variable.Id,kind,variable.Name)+suffix;
      // Variables of one raw Kind are dropped after labelling, leaving gaps in Column numbering
      // rather than renumbering.
      return choice; }).Where(choice=>choice.Variable.Kind!=StringTable.StringAt281()).ToList(); }
}

internal sealed class ReadBatch {
  public int Stride;
  public readonly List<SavedPlotSeries> Series=new List<SavedPlotSeries>();
  public readonly List<string> Unavailable=new List<string>();
}

internal static class SeriesReader {
  /// <summary>
  /// Eight fixed colours, picked by position modulo eight, so the ninth series reuses the first
  /// colour.
  /// </summary>
  static readonly System.Drawing.Color[] Colors={System.Drawing.Color.FromArgb(36,107,189),System.Drawing.Color.FromArgb(225,115,48),System.Drawing.Color.FromArgb(37,150,112),System.Drawing.Color.FromArgb(151,86,184),System.Drawing.Color.FromArgb(207,68,92),System.Drawing.Color.FromArgb(42,158,184),System.Drawing.Color.FromArgb(155,132,42),System.Drawing.Color.FromArgb(90,104,126)};
  internal static System.Drawing.Color PaletteColor(int index) { return Colors[index%Colors.Length]; }
  public static System.Threading.Tasks.Task<ReadBatch> ReadAsync(string path,string runId,List<SeriesCandidate> choices,double from,double to,int unitIndex,System.Threading.CancellationToken token) {
    return ReadAsync(path,runId,choices,from,to,unitIndex,false,token); }
  public static System.Threading.Tasks.Task<ReadBatch> ReadIncludingEmptyAsync(string path,string runId,List<SeriesCandidate> choices,double from,double to,int unitIndex,System.Threading.CancellationToken token) {
    return ReadAsync(path,runId,choices,from,to,unitIndex,true,token); }
  static System.Threading.Tasks.Task<ReadBatch> ReadAsync(string path,string runId,List<SeriesCandidate> choices,double from,double to,int unitIndex,bool keepEmpty,System.Threading.CancellationToken token) {
    return System.Threading.Tasks.Task.Run(()=>{
      // Rejects an empty selection or more than 64 series, a NaN, negative or reversed range, an
      // infinite end, and unit indexes outside 0 to 6.
      if(choices == null || choices.Count == 0 || choices.Count > 64 || double.IsNaN(from) || double.IsNaN(to) || from < 0 || to < from || double.IsInfinity(to) || unitIndex < 0 || unitIndex > 6) throw new ArgumentException(StringTable.StringAt1397());
      using(var reader=new ResultArchiveReader(path)){
        if(reader.Manifest.RunId!=runId) throw new System.IO.InvalidDataException(StringTable.StringAt1398());
        foreach(var choice in choices) {
          if(choice.Column<0 || choice.Column>=reader.Manifest.Variables.Count || reader.Manifest.Variables[choice.Column].Id!=choice.Variable.Id) throw new System.IO.InvalidDataException(StringTable.StringAt1399());
        }
        // The end is clamped to the run duration. The start sample may lie before from, so its
        // time is checked against the first candidate's column and skipped if early.
        var first=reader.FindSampleAtOrBefore(from); var last=reader.FindSampleAtOrBefore(Math.Min(to,reader.Manifest.DurationSeconds)); double firstTime;
        reader.ReadValue(first,choices[0].Column,out firstTime); if(firstTime<from) first++;
        // Ceiling division caps the points per series at about 2000. For example, 5000 samples
        // give a stride of (5000+1999)/2000 = 3, and an empty range still gives 1.
        var batch=new ReadBatch{Stride=Math.Max(1,(Math.Max(0,last-first+1)+1999)/2000)};
        var aggregators=choices.Select(_=>new global::Charting.ResultArchive.TrendDownsampler(batch.Stride)).ToArray();
        for(int sample=first;sample<=last;sample++) {
          token.ThrowIfCancellationRequested();
          for(int column=0;column<choices.Count;column++) {
            double time;var raw=reader.ReadValue(sample,choices[column].Column,out time);
            // Samples outside [from, to] are skipped per column. Text that parses as a finite
            // number is used as is, "true" or "false" becomes 1 or 0, and anything else is added
            // as NaN.
            if(time<from || time>to) continue; double v; bool numeric=double.TryParse(raw,System.Globalization.NumberStyles.Float,System.Globalization.CultureInfo.InvariantCulture,out v) && !double.IsNaN(v) && !double.IsInfinity(v);
            bool flag;if(!numeric && bool.TryParse(raw,out flag)){v=flag?1:0;numeric=true;}
            aggregators[column].Add(time/global::Charting.TimeUnit.All[unitIndex].Seconds,numeric?v:double.NaN); }
        }
        for(int column=0;column<choices.Count;column++){
          var complete=aggregators[column].Complete(); var emptyFlags=complete.Values.Select(double.IsNaN).ToArray();
          // A series whose points are all NaN, including one with no points at all, is listed in
          // Unavailable. It is then dropped unless the caller asked to keep empty series.
          if(emptyFlags.All(empty=>empty)) {batch.Unavailable.Add(choices[column].Label); if(!keepEmpty) continue;}
          // NaN points are written as 0 in Y, with the matching Empty flag set so they can be told
          // apart from real zeros.
          batch.Series.Add(new SavedPlotSeries{VariableId=choices[column].Variable.Id,SourceLabel=choices[column].Label,Unit=choices[column].Unit,Label=choices[column].Label,Type=PlotSeriesStyle.Line,ColorArgb=Colors[column%Colors.Length].ToArgb(),Width=2,MarkerSize=4,Marker=MarkerStyle.None,X=complete.Times,Y=complete.Values.Select(v=>double.IsNaN(v)?0:v).ToArray(),Empty=emptyFlags});
        }
        return batch; }},token); }
}
}
