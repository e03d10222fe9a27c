/*
 * Defines the data shapes of a Player result manifest and the policy that decides which study
 * scripts it discloses. PlayerScriptPolicy.Capture reads the simulator script and rule scripts
 * from the study's structured XML into ResultScript entries. Apply stores them on a ResultManifest
 * together with the study's IncludeScriptsInPlayer flag. ValidateStudy later captures again from
 * the study and requires the manifest's list to match field by field and in order, and Validate
 * bounds script count and sizes on both paths. The remaining classes are plain property holders
 * for layout, connections, variables, events and samples.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Script.Serialization;
using System.Xml.Linq;

namespace FENTEVIK.Exchange
{
    /// <summary>
    /// Public Player result manifest.
    /// </summary>
    public sealed class ResultManifest
    {
        /// <summary>
        /// Every list starts empty rather than null, and Format and Version start at the values
        /// this type describes.
        /// </summary>
        public ResultManifest()
        {
            Format = "FENTEVIK.PlayerResult";
            Version = 2;
            Units = new List<ResultUnit>();
            Connections = new List<ResultConnection>();
            Variables = new List<ResultVariable>();
            ConfiguredInputs = new List<ResultConfiguredInput>();
            Events = new List<ResultEvent>();
            Warnings = new List<string>();
            Blocks = new List<ResultBlock>();
            Tags = new List<ResultTag>();
        }
        public string Format { get; set; }
        public int Version { get; set; }
        public string ProjectId { get; set; }
        public string ProjectName { get; set; }
        public string RunId { get; set; }
        public string SourceStudySha256 { get; set; }
        public int? RandomSeed { get; set; }
        public DateTime CompletedUtc { get; set; }
        public string EngineVersion { get; set; }
        public string ModelVersions { get; set; }
        public double StepSeconds { get; set; }
        public double DurationSeconds { get; set; }
        public double SampleIntervalSeconds { get; set; }
        public int SampleCount { get; set; }
        public ResultViewSettings Presentation { get; set; }
        public List<ResultUnit> Units { get; set; }
        public List<ResultConnection> Connections { get; set; }
        public List<ResultVariable> Variables { get; set; }
        public List<ResultConfiguredInput> ConfiguredInputs { get; set; }
        public List<ResultScript> Scripts { get; set; } = new List<ResultScript>();
        public bool ScriptsIncluded { get; set; }
        public List<ResultEvent> Events { get; set; }
        public List<string> Warnings { get; set; }
        /// <summary>
        /// Follows the ShouldSerialize naming pattern that XmlSerializer honours, so with such a
        /// serializer Scripts is written only when ScriptsIncluded is true and at least one script
        /// exists.
        /// </summary>
        public bool ShouldSerializeScripts() { return ScriptsIncluded && Scripts != null && Scripts.Count > 0; }
        public RecordingDataSelection RecordingData { get; set; }

        public List<ResultBlock> Blocks { get; set; }
        public List<ResultTag> Tags { get; set; }
    }
    /// <summary>
    /// When built by PlayerScriptPolicy.Capture, Kind is "Simulator" or "Rule", and ExecutionOrder
    /// is 0 for the simulator and legacy entries.
    /// </summary>
    public sealed class ResultScript
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Kind { get; set; }
        public string Folder { get; set; }
        public string Code { get; set; }
        public bool Enabled { get; set; }
        public int ExecutionOrder { get; set; }
        public string RunMode { get; set; }
    }

    public sealed class ResultTag
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Alias { get; set; }
        public string Type { get; set; }
    }

    public sealed class ResultBlock
    {
        public int SampleCount { get; set; }
        public double FirstTimeSeconds { get; set; }
        public double LastTimeSeconds { get; set; }
    }

    public static class PlayerScriptPolicy
    {
        /// <summary>
        /// Builds the disclosed script list in a fixed order: the simulator script first, then rule
        /// documents sorted by ExecutionOrder, or a single legacy rule script when there are no
        /// rule documents.
        /// </summary>
        public static List<ResultScript> Capture(StudyPackage study)
        {
            List<ResultScript> list = new List<ResultScript>();
            // Opting out returns before any XML is read, so an empty list is the only result in
            // that case.
            if (!study.Manifest.IncludeScriptsInPlayer) return list;
            XElement root = study.StructuredProject.Root;
            XElement sim = root.Element("SimulatorScript");
            // The simulator entry takes id "simulator" and order 0, and Add drops it when its Code
            // is missing or blank.
            Add(list, sim, "simulator", "Simulator script", "Simulator", 0, Flag(sim, "Enabled"), Text(sim, "Timing"));
            XElement rules = root.Element("Rules");
            XElement documents = rules == null ? null : rules.Element("ScriptDocuments");
            // A missing ExecutionOrder counts as 0, and OrderBy is stable, so orders 2, missing, 1
            // become missing, 1, 2 and equal orders keep their XML order; a non-integer value
            // makes the int? conversion throw FormatException.
            foreach (XElement s in (documents == null ? Enumerable.Empty<XElement>() : documents.Elements()).OrderBy(x => (int?)x.Element("ExecutionOrder") ?? 0))
            {
                // A rule document is enabled only when both the Rules-level ScriptEnabled flag and
                // its own Enabled flag read as true.
                Add(list, s, Text(s, "Id"), Text(s, "Name"), "Rule", (int?)s.Element("ExecutionOrder") ?? 0,
                    Flag(rules, "ScriptEnabled") && Flag(s, "Enabled"), Text(s, "RunMode"));
            }
            // The legacy entry reads Rules/ScriptCode instead of Code and is used only when
            // ScriptDocuments is absent or has no children; documents whose code is all blank
            // produce no legacy entry.
            if ((documents == null || !documents.Elements().Any()))
            {
                Add(list, rules, "legacy", "Legacy rule script", "Rule", 0, Flag(rules, "ScriptEnabled"), "EveryCycle", "ScriptCode");
            }
            // Capture checks its own output with included set to true, so oversized study scripts
            // fail here as well as when a recording is checked.
            Validate(true, list);
            return list;
        }
        /// <summary>
        /// A missing parent or child element gives "" rather than null, which keeps the metadata
        /// non-null for Validate.
        /// </summary>
        private static string Text(XElement x, string name) { return x == null ? "" : (string)x.Element(name) ?? ""; }
        /// <summary>
        /// Only text that bool.TryParse reads as true counts; missing, empty or malformed values
        /// give false.
        /// </summary>
        private static bool Flag(XElement x, string name) { bool value; return bool.TryParse(Text(x, name), out value) && value; }
        /// <summary>
        /// An entry is added only when the code field holds non-whitespace text, and its Folder
        /// comes from DeveloperFolder on the same element.
        /// </summary>
        private static void Add(List<ResultScript> list, XElement x, string id, string name, string kind, int order, bool enabled, string mode, string codeField = "Code")
        {
            string code = Text(x, codeField);
            if (!string.IsNullOrWhiteSpace(code)) list.Add(new ResultScript { Id = id, Name = name, Kind = kind, Folder = Text(x, "DeveloperFolder"), Code = code, Enabled = enabled, ExecutionOrder = order, RunMode = mode });
        }
        /// <summary>
        /// Both the flag and the list are overwritten, so any scripts already on the result are
        /// discarded.
        /// </summary>
        public static void Apply(StudyPackage study, ResultManifest result)
        {
            result.ScriptsIncluded = study.Manifest.IncludeScriptsInPlayer;
            result.Scripts = Capture(study);
        }
        /// <summary>
        /// Rejects a null list, more than 1000 entries, or any entry when scripts were not
        /// included; each entry needs non-null Code of at most 524,288 characters and non-null Id,
        /// Name, Kind, Folder and RunMode of at most 4096 characters each.
        /// </summary>
        public static void Validate(bool included, List<ResultScript> scripts)
        {
            if (scripts == null || scripts.Count > 1000 || (!included && scripts.Count != 0)) throw new InvalidDataException("Invalid Player script disclosure metadata.");
            long bytes = 0;
            foreach (ResultScript s in scripts)
            {
                if (s == null || s.Code == null || s.Code.Length > 512 * 1024 || new[] { s.Id, s.Name, s.Kind, s.Folder, s.RunMode }.Any(x => x == null || x.Length > 4096))
                {
                    throw new InvalidDataException("Invalid Player script metadata.");
                }
                // The total counts Code characters and is checked against 4,194,304 after the
                // loop; nine scripts of 500,000 characters each pass the per-script limit but
                // total 4,500,000 and fail.
                bytes += s.Code.Length;
            }
            if (bytes > 4 * 1024 * 1024) throw new InvalidDataException("Player script source exceeds the recording limit.");
        }

        public static void ValidateStudy(StudyPackage study, ResultManifest result)
        {
            // Validating first guarantees that Scripts is non-null before its Count is read below.
            Validate(result.ScriptsIncluded, result.Scripts);
            List<ResultScript> expected = Capture(study);
            // The count check comes before the indexed match, so expected[i] is never read past
            // its end; any difference in flag, count, order or a single field rejects the
            // recording.
            if (result.ScriptsIncluded != study.Manifest.IncludeScriptsInPlayer ||
                result.Scripts.Count != expected.Count ||
                result.Scripts.Where((s, i) => !Same(s, expected[i])).Any())
            {
                throw new InvalidDataException("The recording script disclosure differs from the submitted study. Use the current Runner.");
            }
        }
        /// <summary>
        /// All eight fields are compared with ordinal string equality, so differences in case or
        /// whitespace count as a mismatch.
        /// </summary>
        private static bool Same(ResultScript a, ResultScript b)
        {
            return a.Id == b.Id && a.Name == b.Name && a.Kind == b.Kind && a.Folder == b.Folder &&
                a.Code == b.Code && a.Enabled == b.Enabled && a.ExecutionOrder == b.ExecutionOrder && a.RunMode == b.RunMode;
        }
    }
    public sealed class ResultViewSettings
    {
        public bool ShowGrid { get; set; }
        public bool SnapToGrid { get; set; }
        public int GridSize { get; set; }
        public int BackgroundColorArgb { get; set; }
        public float Zoom { get; set; }
        public ResultFlyout Flyout { get; set; }
    }

    public sealed class ResultFlyout
    {
        public bool Visible { get; set; } = true;
        public float FontSize { get; set; } = 8.25f;
        /// <summary>
        /// unchecked lets ARGB constants above int.MaxValue be stored in an int with their bits
        /// unchanged.
        /// </summary>
        public int TextColorArgb { get; set; } = unchecked((int)0xFF0000FF);
        public int BackgroundColorArgb { get; set; } = unchecked((int)0xFFFFFFFF);
        public int BorderColorArgb { get; set; } = unchecked((int)0xFF000000);
        public bool ShowBorder { get; set; } = true;
        public int Padding { get; set; } = 2;
        public int BackgroundOpacity { get; set; } = 255;
        public bool ShowLabels { get; set; }
        public string FieldsCsv { get; set; }
        public string DecimalPlaces { get; set; }
        public bool UseManualOffset { get; set; }
        public float OffsetX { get; set; }
        public float OffsetY { get; set; }
    }

    public sealed class ResultUnit
    {
        /// <summary>
        /// Ports starts as an empty list so callers can add ports without a null check.
        /// </summary>
        public ResultUnit() { Ports = new List<ResultPort>(); }
        public string Id { get; set; }
        public string Name { get; set; }
        public string ModelKey { get; set; }
        public string ShapeKey { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Width { get; set; }
        public float Height { get; set; }
        public int Number { get; set; }
        public float LabelFontSize { get; set; }
        public int LabelColorArgb { get; set; }
        public bool? ShowLabel { get; set; }
        public bool? ShowBufferIndicator { get; set; }
        public bool ImageFitsBounds { get; set; }
        public string ImageBase64 { get; set; }
        public float IconScale { get; set; }
        public bool IconFlip { get; set; }
        public List<ResultPort> Ports { get; set; }
    }

    public sealed class ResultPort
    {
        public string Name { get; set; }
        public string Direction { get; set; }
        public string Role { get; set; }
        public int Order { get; set; }
        public int Location { get; set; }
    }

    public sealed class ResultConnection
    {
        public ResultConnection() { Points = new List<ResultPoint>(); }
        public string Id { get; set; }
        public string Name { get; set; }
        public string FromUnitId { get; set; }
        public string FromPort { get; set; }
        public string ToUnitId { get; set; }
        public string ToPort { get; set; }
        public bool? Visible { get; set; }
        public int Number { get; set; }
        public int LineColorArgb { get; set; }
        public string LineWeight { get; set; }
        public string LineStyle { get; set; }
        public bool? ShowLabel { get; set; }
        public ResultFlyout Flyout { get; set; }
        public List<ResultPoint> Points { get; set; }
    }

    public sealed class ResultPoint
    {
        public float X { get; set; }
        public float Y { get; set; }
    }

    public sealed class ResultVariable
    {
        public string Id { get; set; }
        public string OwnerId { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public string Kind { get; set; }
        public string SamplePattern { get; set; }
    }

    public sealed class ResultConfiguredInput
    {
        public string Id { get; set; }
        public string OwnerId { get; set; }
        public string Name { get; set; }
        public string Unit { get; set; }
        public string Value { get; set; }
    }

    public sealed class ResultEvent
    {
        public double TimeSeconds { get; set; }
        public string Severity { get; set; }
        public string Message { get; set; }
    }

    public sealed class ResultSample
    {
        public double TimeSeconds { get; set; }
        public string[] Values { get; set; }
    }
}
