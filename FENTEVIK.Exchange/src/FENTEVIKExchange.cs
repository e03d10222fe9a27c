/*
 * Checks a submitted study package and its result recording against the structured project XML,
 * throwing InvalidDataException with a user-facing message whenever a check in this code fails.
 * InitialInventoryPolicy matches each initial inventory in the manifest to a flowsheet unit and a
 * reference stream, then checks that stream's size distribution and component fractions.
 * StudyParameterPolicy classifies reliability parameter names and spots infinite controller
 * bounds. StudyResultValidation compares a recording's identity, timing, equipment, ports, layout,
 * streams, routes, SIM/EXP selection and tag history with the study.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace FENTEVIK.Exchange
{
    // Validates user-supplied initial inventories of supported equipment.
    public static class InitialInventoryPolicy
    {
        /// <summary>
        /// Model keys match ordinally, so case must be exact; units with these models get the
        /// looser composition tolerances.
        /// </summary>
        static readonly HashSet<string> SupportedModels = new HashSet<string>(StringComparer.Ordinal)
        {
            "FENTEVIK.Auxiliary.DynamicSump",
            "FENTEVIK.Auxiliary.DynamicOverflowingSump",
            "FENTEVIK.Auxiliary.PIDControlledSump",
            "FENTEVIK.Auxiliary.DynamicProcessPile"
        };
        /// <summary>
        /// Units with these models get strict checks: a zero top-size fraction and sums within
        /// 1e-10 instead of 0.001.
        /// </summary>
        static readonly HashSet<string> ConservativeModels = new HashSet<string>(StringComparer.Ordinal)
        {
            "FENTEVIK.Auxiliary.ConservativeSlurrySump",
            "FENTEVIK.Auxiliary.FifoBulkHopper",
            "FENTEVIK.Auxiliary.ParcelBeltConveyor",
            "FENTEVIK.Auxiliary.LayeredReclaimStockpile"
        };
        /// <summary>
        /// A null key returns false instead of reaching the set.
        /// </summary>
        public static bool IsConservativeMaterialModel(string key)
        {
            return key != null && ConservativeModels.Contains(key);
        }
        /// <summary>
        /// A unit is accepted if its model is in either set, so conservative models are supported
        /// too.
        /// </summary>
        public static bool SupportsModel(string key)
        {
            return key != null && (SupportedModels.Contains(key) || ConservativeModels.Contains(key));
        }
        /// <summary>
        /// With validateComposition false, the unit, mass and stream-reference checks still run and
        /// only the size and composition checks of the reference stream are skipped.
        /// </summary>
        public static void Validate(StudyPackage package, bool validateComposition = true)
        {
            List<StudyInitialInventory> inventories = package.Manifest.InitialInventories;
            // A null list is rejected, more than 10000 entries is rejected, and an empty list
            // passes without further checks.
            if (inventories == null || inventories.Count > 10000) throw new InvalidDataException("Invalid initial inventory list.");
            XElement flowsheet = package.StructuredProject.Root.Element("Flowsheet");
            // A missing Flowsheet, Units or Streams element yields an empty sequence, so any
            // inventory then fails the unit lookup below.
            IEnumerable<XElement> units = flowsheet?.Element("Units")?.Elements("StructuredUnitData") ?? Enumerable.Empty<XElement>();
            IEnumerable<XElement> streams = flowsheet?.Element("Streams")?.Elements("StructuredStreamData") ?? Enumerable.Empty<XElement>();
            // Units without a Guid are left out, and when several units share a Guid ignoring
            // case, the first one wins.
            var unitLookup = units.Where(u => (string)u.Element("Guid") != null)
                .GroupBy(u => (string)u.Element("Guid"), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var streamIds = new HashSet<string>(streams.Select(s => (string)s.Element("StreamGuid")).Where(id => id != null), StringComparer.OrdinalIgnoreCase);
            // Enforces at most one inventory per unit; ids differing only in case count as the
            // same unit.
            var seenUnit = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (StudyInitialInventory inventory in inventories)
            {
                Guid unitId;
                XElement unit;
                // The order of these tests matters: the Guid is parsed before it is recorded as
                // seen, and the unit is resolved before its ModelKey is read, so `unit` is always
                // assigned when this check passes.
                if (inventory == null || !Guid.TryParse(inventory.UnitId, out unitId) || unitId == Guid.Empty ||
                    !seenUnit.Add(inventory.UnitId) || !unitLookup.TryGetValue(inventory.UnitId, out unit) ||
                    !SupportsModel((string)unit.Element("ModelKey")))
                    throw new InvalidDataException("An initial inventory references a missing or unsupported equipment unit.");
                // NaN fails here because comparisons with NaN are false.
                if (!FiniteNonnegative(inventory.SolidsTonnes) || !FiniteNonnegative(inventory.WaterTonnes))
                    throw new InvalidDataException("Initial inventory masses must be finite and non-negative.");
                // A water-only inventory may omit the reference stream; any positive solids mass
                // needs one.
                if (inventory.SolidsTonnes > 0.0 && string.IsNullOrWhiteSpace(inventory.ReferenceStreamId))
                    throw new InvalidDataException("An initial solids inventory needs a reference stream for size and composition.");
                // unitId is reused only as the parse target; the stream id must parse as a Guid
                // and match a StreamGuid ignoring case.
                if (!string.IsNullOrWhiteSpace(inventory.ReferenceStreamId) && (!Guid.TryParse(inventory.ReferenceStreamId, out unitId) || !streamIds.Contains(inventory.ReferenceStreamId)))
                    throw new InvalidDataException("An initial inventory references a missing stream.");
                if (inventory.SolidsTonnes > 0.0 && validateComposition)
                {
                    // First cannot throw here: positive solids forced a reference id, and the
                    // check above proved it is in streamIds.
                    XElement reference = streams.First(s => string.Equals((string)s.Element("StreamGuid"), inventory.ReferenceStreamId, StringComparison.OrdinalIgnoreCase));
                    bool strictMaterial = IsConservativeMaterialModel((string)unit.Element("ModelKey"));
                    ValidateSolidComposition(package.StructuredProject.Root, reference, strictMaterial);
                }
            }
        }
        /// <summary>
        /// The number of doubles in DefaultSizeMesh sets the number of size classes, and the
        /// retained fractions and every component's fractions must have exactly that many values.
        /// </summary>
        static void ValidateSolidComposition(XElement project, XElement reference, bool strict)
        {
            XElement mesh = project.Element("DefaultSizeMesh");
            // A missing mesh counts as zero classes, which the next check rejects.
            int sizeCount = mesh == null ? 0 : mesh.Elements("double").Count();
            var size = reference.Element("UserExpFractionRetained")?.Elements("double").ToList() ?? new List<XElement>();
            if (sizeCount < 2 || size.Count != sizeCount) throw new InvalidDataException("The initial inventory reference stream needs a complete size distribution.");
            var sizeFractions = size.Select(ParseFraction).ToArray();
            // Index 0 is the top-size boundary; for strict models any mass there, even 1e-12, is
            // rejected.
            if (strict && sizeFractions[0] != 0.0) throw new InvalidDataException("The initial inventory top-size boundary must retain zero mass; use the intervals below the top size.");
            // Example: fractions 0, 0.2, 0.3 and 0.4995 sum to 0.9995, which is within 0.001 and
            // passes for a normal model, but fails the strict 1e-10 tolerance.
            if (Math.Abs(sizeFractions.Sum() - 1.0) > (strict ? 1e-10 : 0.001)) throw new InvalidDataException("The initial inventory reference stream size distribution must total 100%.");
            List<XElement> components = reference.Element("UserExpComponentFractions")?.Elements("StructuredComponentFractionData").ToList() ?? new List<XElement>();
            if (components.Count == 0) throw new InvalidDataException("The initial inventory reference stream needs component composition.");
            // Holds one array per component, indexed by size class, so a size class can be summed
            // across components.
            var fractions = new List<double[]>();
            foreach (XElement component in components)
            {
                List<XElement> values = component.Element("Fractions")?.Elements("double").ToList() ?? new List<XElement>();
                if (values.Count != sizeCount) throw new InvalidDataException("The initial inventory reference stream has incomplete component composition.");
                fractions.Add(values.Select(ParseFraction).ToArray());
            }
            // A class counts as occupied when its retained fraction exceeds 0 for strict models or
            // 1e-9 otherwise; for example, a class holding 0.0 may have component fractions that
            // sum to 0 without failing.
            for (int sizeClass = 0; sizeClass < sizeCount; sizeClass++)
                // Only occupied size classes need a complete composition.
                if (sizeFractions[sizeClass] > (strict ? 0.0 : 1e-9) && Math.Abs(fractions.Sum(component => component[sizeClass]) - 1.0) > (strict ? 1e-10 : 0.001))
                throw new InvalidDataException("The initial inventory reference stream component fractions must total 100% in every occupied size class.");
        }
        /// <summary>
        /// Parses with the invariant culture, so "0.25" is accepted and "0,25" is rejected; values
        /// must lie in 0..1 inclusive.
        /// </summary>
        static double ParseFraction(XElement value)
        {
            double result;
            if (!double.TryParse(value.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) || !FiniteNonnegative(result) || result > 1.0) throw new InvalidDataException("Initial inventory reference stream fractions must be between 0 and 100%.");
            return result;
        }
        /// <summary>
        /// Rejects negatives, NaN and both infinities; zero is allowed.
        /// </summary>
        static bool FiniteNonnegative(double value) { return value >= 0.0 && !double.IsNaN(value) && !double.IsInfinity(value); }
    }
    // Infinite controller bounds are sentinels meaning "not supplied".
    public static class StudyParameterPolicy
    {
        /// <summary>
        /// Names match ignoring case, so "mtbf_a" counts as a reliability parameter.
        /// </summary>
        static readonly HashSet<string> ReliabilityNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "ReliabilityEnabled","IsBackup","State","MTBF_PFD","MTTR_PFD","MTBF_A","MTBF_B","MTBF_C","MTTR_A","MTTR_B","MTTR_C","preventivePct","TimeInInterlockAcc","TimeIdle","TotalTime","availabilityFraction","operationalAvailabilityFraction","utilizationFraction","OEEFraction","FailuresOccurrences","TimeInCurrentRepair","TimeWorkingSinceLastFailure","TimeToNextFailure","TimeToEndCurrentRepair","TimeRepairingAcc","TimeWorkingAcc","TimeInInterlock","IsWorking"
        };
        /// <summary>
        /// A null name returns false.
        /// </summary>
        public static bool IsReliabilityParameter(string name) { return name != null && ReliabilityNames.Contains(name); }
        /// <summary>
        /// Only FENTEVIK.Control. models have sentinels. Names match case-sensitively, and the trimmed
        /// value must be exactly "-Infinity" for a low bound or "Infinity" for a high one, so
        /// "Infinity" on a low bound is not a sentinel.
        /// </summary>
        public static bool IsControllerBoundSentinel(string modelKey, string name, string value)
        {
            if (modelKey == null || !modelKey.StartsWith("FENTEVIK.Control.", StringComparison.Ordinal)) return false;
            // A null value becomes empty and so never matches; surrounding whitespace is ignored,
            // so " -Infinity " still counts.
            string supplied = (value ?? string.Empty).Trim();
            // outputMinimum and outputMaximum are bounds for every Control model; the other names
            // are bounds only for the named model, so GradeConstraint "inputMinimum" set to
            // "-Infinity" returns false.
            bool low = name == "outputMinimum" || (modelKey == "FENTEVIK.Control.Limiter" && name == "inputMinimum") || (modelKey == "FENTEVIK.Control.GradeConstraint" && name == "lowLimit") || (modelKey == "FENTEVIK.Control.CircuitConstraint" && (name == "primaryLowLimit" || name == "secondaryLowLimit"));
            bool high = name == "outputMaximum" || (modelKey == "FENTEVIK.Control.Limiter" && name == "inputMaximum") || (modelKey == "FENTEVIK.Control.GradeConstraint" && name == "highLimit") || (modelKey == "FENTEVIK.Control.CircuitConstraint" && (name == "primaryHighLimit" || name == "secondaryHighLimit"));
            return (low && supplied == "-Infinity") || (high && supplied == "Infinity");
        }
        /// <summary>
        /// Yields eight name and label pairs in a fixed order, each name being one of
        /// ReliabilityNames.
        /// </summary>
        public static IEnumerable<KeyValuePair<string, string>> ReliabilityOutputs()
        {
            yield return new KeyValuePair<string, string>("State","Maintenance state");
            yield return new KeyValuePair<string, string>("FailuresOccurrences","Failure count");
            yield return new KeyValuePair<string, string>("availabilityFraction","Inherent availability");
            yield return new KeyValuePair<string, string>("operationalAvailabilityFraction","Operational availability");
            yield return new KeyValuePair<string, string>("TimeRepairingAcc","Accumulated repair time");
            yield return new KeyValuePair<string, string>("TimeWorkingAcc","Accumulated operating time");
            yield return new KeyValuePair<string, string>("TimeIdle","Accumulated idle time");
            yield return new KeyValuePair<string, string>("IsWorking","Is working");
        }
    }

    /// <summary>
    /// Every check throws on the first mismatch instead of collecting differences.
    /// </summary>
    public static class StudyResultValidation
    {
        // Checks that a recording matches the submitted study's identity, timing,
        // flowsheet and requested SIM/EXP data.
        public static void Validate(StudyPackage study, ResultManifest result)
        {
            // The package itself is checked first, before its manifest and project XML are read
            // below.
            StudyPackageIO.Validate(study);
            if (result == null) throw new InvalidDataException("The recording has no result manifest.");
            // Project ids compare ignoring case, while the three timing values must be exactly
            // equal.
            if (!string.Equals(result.ProjectId, study.Manifest.ProjectId, StringComparison.OrdinalIgnoreCase) ||
                result.DurationSeconds != study.Manifest.DurationSeconds ||
                result.StepSeconds != study.Manifest.StepSeconds ||
                result.SampleIntervalSeconds != study.Manifest.SampleIntervalSeconds)
                throw new InvalidDataException("The recording identity or simulation timing differs from the submitted study.");
            PlayerScriptPolicy.ValidateStudy(study, result);
            XElement project = study.StructuredProject.Root;
            XElement flowsheet = project.Element("Flowsheet") ?? throw new InvalidDataException("The study has no flowsheet.");
            // A missing ProjectName element compares as an empty string, using an exact,
            // case-sensitive match.
            if (!string.Equals(result.ProjectName, (string)project.Element("ProjectName") ?? string.Empty, StringComparison.Ordinal))
                throw new InvalidDataException("The result project name differs from the study.");
            var expectedUnits = Elements(flowsheet, "Units", "StructuredUnitData");
            // A study with no equipment is rejected even if the recording is also empty.
            if (expectedUnits.Count == 0 || expectedUnits.Count != result.Units.Count)
                throw new InvalidDataException("The result equipment list differs from the study.");
            // Result units are found by id case-sensitively, so an id differing only in case is
            // reported as a mismatch.
            var actualUnits = result.Units.ToDictionary(unit => unit.Id, StringComparer.Ordinal);
            // Collects the study's unit ids, rejecting duplicates, and later decides which streams
            // should appear in the result.
            var unitIds = new HashSet<string>(StringComparer.Ordinal);
            var visuals = Elements(flowsheet, "ConnectorVisuals", "StructuredConnectorVisualData");
            foreach (XElement unit in expectedUnits)
            {
                string id = Value(unit, "Guid");
                ResultUnit actual;
                // The expected display name falls back from FlowsheetLabel to ScriptName to Name.
                if (string.IsNullOrWhiteSpace(id) || !unitIds.Add(id) || !actualUnits.TryGetValue(id, out actual) ||
                    actual.ModelKey != Value(unit, "ModelKey") || actual.Name != (Value(unit, "FlowsheetLabel") ?? Value(unit, "ScriptName") ?? Value(unit, "Name")))
                    throw new InvalidDataException("The result equipment differs from the study: " + id);
                XElement layout = unit.Element("Layout");
                // With no Layout element, a unit is expected at 0,0 with size 110 by 65; with a
                // Layout that omits Width or Height, that value is expected as 0; values are
                // compared exactly as floats.
                if (actual.X != Number(layout, "X", 0) || actual.Y != Number(layout, "Y", 0) ||
                    actual.Width != Number(layout, "Width", layout == null ? 110 : 0) || actual.Height != Number(layout, "Height", layout == null ? 65 : 0))
                    throw new InvalidDataException("The result equipment layout differs from the study: " + id);
                var ports = Elements(unit, "Ports", "StructuredPortData");
                if (ports.Count != actual.Ports.Count) throw new InvalidDataException("The result equipment ports differ from the study: " + id);
                // Ports are compared by position, so the result must list them in the study's
                // order.
                for (int index = 0; index < ports.Count; index++)
                {
                    XElement port = ports[index];
                    string portName = Value(port, "Name");
                    // Missing connector positions compare as zero.
                    int location = Integer(visuals.FirstOrDefault(item => Value(item, "EquipmentGuid") == id && Value(item, "PortName") == portName) ?? port, "ConnectorLocation", 0);
                    // The expected location comes from the ConnectorVisuals entry for this
                    // equipment and port name, falling back to the port element itself.
                    if (actual.Ports[index].Name != portName || actual.Ports[index].Direction != Value(port, "Direction") || actual.Ports[index].Location != location)
                        throw new InvalidDataException("The result port differs from the study: " + id + "/" + portName);
                }
            }
            var expectedStreams = Elements(flowsheet, "Streams", "StructuredStreamData");
            var expectedConnections = Elements(flowsheet, "Connections", "StructuredConnectionData");
            var actualConnections = result.Connections.ToDictionary(connection => connection.Id, StringComparer.Ordinal);
            var visualStreams = Elements(flowsheet, "ConnectionVisuals", "StructuredConnectionVisualData");
            // Only streams that start at study equipment and end at study
            // equipment or an open end are expected in the result.
            var connected = expectedStreams.Where(stream => unitIds.Contains(Value(stream, "FromEquipmentGuid") ?? string.Empty) && (string.IsNullOrEmpty(Value(stream, "ToEquipmentGuid")) || unitIds.Contains(Value(stream, "ToEquipmentGuid")))).ToList();
            // The count check also catches extra result connections, since each kept stream is
            // then looked up by id.
            if (connected.Count != result.Connections.Count) throw new InvalidDataException("The result stream list differs from the study.");
            foreach (XElement source in connected)
            {
                string id = Value(source, "StreamGuid");
                // When no connection record exists, this is null and the stream's own endpoints
                // are used.
                XElement sourceDelivery = expectedConnections.FirstOrDefault(item => Value(item, "StreamGuid") == id);
                ValidateConnection(actualConnections, visualStreams, source, sourceDelivery);
            }
            // The study's selection takes precedence; the recording's own selection is used only
            // when the study has none.
            RecordingDataSelection recording = study.Manifest.RecordingData ?? result.RecordingData;
            if (recording != null)
            { // The SIM/EXP selection is an allowlist: the recorder must not
              // serialize data the Runner did not request.
                if (result.Variables.Any(v => !recording.Includes(v.Id, v.Kind)) || result.ConfiguredInputs.Any(v => !recording.Includes(v.Id, "Input"))) throw new InvalidDataException("The result contains unrequested SIM/EXP categories.");
                // Equipment and stream export settings must match exactly when the recording
                // reports its own settings.
                if (result.RecordingData != null && (result.RecordingData.Equipment != recording.Equipment || result.RecordingData.Streams != recording.Streams)) throw new InvalidDataException("The result SIM/EXP export configuration differs from the Runner settings.");
            }
            if (study.Manifest.SelectedVariableIds.Count > 0)
            {
                // Ids ending in "/input" are checked as Input and others as Output, and ids the
                // selection excludes are not required; for example "M1/input" is dropped when
                // inputs are not selected.
                var selected = new HashSet<string>(study.Manifest.SelectedVariableIds.Where(id => recording == null || recording.Includes(id, id.EndsWith("/input", StringComparison.Ordinal) ? "Input" : "Output")), StringComparer.Ordinal);
                if (!selected.IsSubsetOf(result.Variables.Select(variable => variable.Id))) throw new InvalidDataException("The complete result is missing a legacy study variable.");
            }
        }
        public static void ValidateRecordedTags(StudyPackage study, ResultManifest result)
        {
            // Every declared project tag must have recorded history with sampled
            // value and quality; extra recording variables are allowed.
            if (result == null || result.Version < 3) throw new InvalidDataException("This new run requires a current recording with sampled tag values and quality. Run the project again with the current Runner.");
            var declared = new HashSet<string>(StringComparer.Ordinal);
            XElement rules = study.StructuredProject.Root.Element("Rules");
            foreach (XElement tag in rules?.Element("Tags")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                string name = (string)tag.Element("Name");
                if (!string.IsNullOrWhiteSpace(name)) declared.Add(name);
            }
            // Legacy tag script lines name their tag in the second field.
            foreach (XElement line in rules?.Element("LegacyTagScriptLines")?.Elements() ?? Enumerable.Empty<XElement>())
            {
                // For example a line "x;Feed1 ;..." declares "Feed1"; lines without a semicolon or
                // with a blank second field declare nothing.
                string[] fields = line.Value.Split(new[] { ';' });
                if (fields.Length > 1 && !string.IsNullOrWhiteSpace(fields[1])) declared.Add(fields[1].Trim());
            }
            var recorded = new HashSet<string>(result.Tags.Select(tag => tag.Name), StringComparer.Ordinal);
            // Declared tags are matched by Name, case-sensitively.
            foreach (string name in declared)
                if (!recorded.Contains(name)) throw new InvalidDataException("The recording is missing project tag history: " + name);
            var variableIds = new HashSet<string>(result.Variables.Select(variable => variable.Id), StringComparer.Ordinal);
            // Every recorded tag, declared or not, needs variables built from its Id; for example
            // Id "T1" needs "T1/value" and "T1/quality".
            foreach (ResultTag tag in result.Tags) if (!variableIds.Contains(tag.Id + "/value") || !variableIds.Contains(tag.Id + "/quality")) throw new InvalidDataException("The recording is missing sampled tag value or quality: " + tag.Name);
        }
        static void ValidateConnection(IDictionary<string, ResultConnection> delivered, IList<XElement> visuals, XElement source, XElement connected)
        {
            // Topology comes from the connection record when present, otherwise
            // from the stream itself.
            string id = Value(source, "StreamGuid");
            XElement actualTopology = connected ?? source;
            ResultConnection actual;
            // Missing destination unit or port compares as empty on both sides, for open-ended
            // streams; the name is compared only when the study stream has a nonblank name.
            if (string.IsNullOrWhiteSpace(id) || !delivered.TryGetValue(id, out actual) || actual.FromUnitId != Value(actualTopology, "FromEquipmentGuid") || actual.FromPort != Value(actualTopology, "FromPortName") ||
                (actual.ToUnitId ?? string.Empty) != (Value(actualTopology, "ToEquipmentGuid") ?? string.Empty) || (actual.ToPort ?? string.Empty) != (Value(actualTopology, "ToPortName") ?? string.Empty) ||
                (!string.IsNullOrWhiteSpace(Value(source, "Name")) && actual.Name != Value(source, "Name")))
                throw new InvalidDataException("The result stream topology differs from the study: " + id);
            // The route is found first by matching endpoints and then by StreamGuid; if neither
            // matches, the expected route is empty and the result must have no points.
            var expected = Elements(visuals.FirstOrDefault(item => Value(item, "FromEquipmentGuid") == actual.FromUnitId && Value(item, "FromPortName") == actual.FromPort &&
                (Value(item, "ToEquipmentGuid") ?? string.Empty) == (actual.ToUnitId ?? string.Empty) && (Value(item, "ToPortName") ?? string.Empty) == (actual.ToPort ?? string.Empty)) ??
                visuals.FirstOrDefault(item => Value(item, "StreamGuid") == id), "InsertionPoints", "StructuredPointData");
            // Points are compared in order and exactly, with missing coordinates treated as 0.
            if (expected.Count != actual.Points.Count) throw new InvalidDataException("The result stream route differs from the study: " + id);
            for (int index = 0; index < expected.Count; index++)
                if (actual.Points[index].X != Number(expected[index], "X", 0) || actual.Points[index].Y != Number(expected[index], "Y", 0))
                    throw new InvalidDataException("The result stream route differs from the study: " + id);
        }
        /// <summary>
        /// A null parent or missing container yields an empty list instead of null, so callers can
        /// count without null checks.
        /// </summary>
        static List<XElement> Elements(XElement parent, string container, string item)
        {
            return parent?.Element(container)?.Elements(item).ToList() ?? new List<XElement>();
        }
        static string Value(XElement parent, string name) { return (string)parent?.Element(name); }
        /// <summary>
        /// A missing value returns the fallback, but a present value that does not parse, or is NaN
        /// or infinite, throws.
        /// </summary>
        static float Number(XElement parent, string name, float fallback)
        {
            string text = Value(parent, name);
            if (text == null) return fallback;
            float value;
            if (!float.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value) || float.IsNaN(value) || float.IsInfinity(value))
                throw new InvalidDataException("The study contains invalid flowsheet geometry.");
            return value;
        }
        /// <summary>
        /// A missing value returns the fallback; present text must be an integer in the invariant
        /// culture, or it throws.
        /// </summary>
        static int Integer(XElement parent, string name, int fallback)
        {
            string text = Value(parent, name);
            if (text == null) return fallback;
            int value;
            if (!int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out value)) throw new InvalidDataException("The study contains an invalid port location.");
            return value;
        }
    }
}
