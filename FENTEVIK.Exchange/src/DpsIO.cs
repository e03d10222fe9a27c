/*
 * Reads and writes study projects in two container formats, and streams simulation results into a
 * zip archive. ArchiveSafety holds the shared checks: entry-name rules, capped entry reads and XML
 * reader settings that forbid DTDs. The project readers parse the structured project XML into a
 * StudyPackage. They import material inventory into its manifest, turn TimeIterationFactor (hours)
 * into StepSeconds, and then validate. The writers validate, synchronize inventory back, store the
 * factor and hand a temp-path writer to AtomicFile.Write. ResultArchiveWriter is stateful:
 * construct it, call AddSample with times rising strictly from zero, call Complete once, and
 * always Dispose.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace FENTEVIK.Exchange
{
    internal static class ArchiveSafety
    {
        /// <summary>
        /// NaN already fails the n &gt; 0 test, so the infinity check is what rejects positive
        /// infinity.
        /// </summary>
        internal static bool Positive(double n) { return n > 0.0 && !double.IsNaN(n) && !double.IsInfinity(n); }
        internal static void ValidateNames(ZipArchive archive, int maxEntries)
        {
            // This runs before any entry is read. It rejects empty names, names over 128
            // characters, backslashes, a leading slash, any "..", even inside "a..b", and names
            // that repeat ignoring case, so "Data/x.xml" and "data/X.xml" collide.
            if (archive.Entries.Count > maxEntries) throw new InvalidDataException("Too many archive entries.");
            var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (var entry in archive.Entries)
            {
                var n = entry.FullName;
                if (string.IsNullOrEmpty(n) || n.Length > 128 || n.Contains("\\") || n.StartsWith("/", StringComparison.Ordinal) || n.Contains("..") || !names.Add(n)) throw new InvalidDataException("Invalid or duplicate archive entry.");
            }
        }
        /// <summary>
        /// Matching is exact and case-sensitive; after ValidateNames there can be at most one exact
        /// match.
        /// </summary>
        internal static ZipArchiveEntry Required(ZipArchive archive, string name) { var e = archive.Entries.FirstOrDefault(x => x.FullName == name); if (e == null) throw new InvalidDataException("Missing archive entry: " + name); return e; }
        internal static byte[] ReadBytes(ZipArchiveEntry entry, long limit)
        {
            // The declared length is checked first, but the loop also counts the real decompressed
            // bytes, so data larger than its header claims still stops at the limit; with limit
            // 8192, the read that would reach byte 8193 throws.
            if (entry.Length > limit) throw new InvalidDataException("Archive entry exceeds the size limit.");
            using (var input = entry.Open())
            using (var ms = new MemoryStream())
            {
                var bytes = new byte[8192]; int count;
                while ((count = input.Read(bytes, 0, bytes.Length)) > 0)
                { if (ms.Length + count > limit) throw new InvalidDataException("Archive entry exceeds the size limit."); ms.Write(bytes, 0, count); }
                return ms.ToArray();
            }
        }
        /// <summary>
        /// With DTDs prohibited and no resolver, no external content is fetched; the byte limit is
        /// reused as the character cap.
        /// </summary>
        internal static XmlReaderSettings ReaderSettings(long limit) { return new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = limit, MaxCharactersFromEntities = 0 }; }
        /// <summary>
        /// CloseOutput is false so disposing the XmlWriter flushes without closing the stream,
        /// which callers then measure or keep writing to.
        /// </summary>
        internal static XmlWriterSettings WriterSettings() { return new XmlWriterSettings { Encoding = new UTF8Encoding(false), Indent = false, CloseOutput = false }; }
        internal static XDocument ReadDocument(ZipArchiveEntry entry, long limit) { using (var ms = new MemoryStream(ReadBytes(entry, limit), false)) using (var reader = XmlReader.Create(ms, ReaderSettings(limit))) return XDocument.Load(reader); }
        internal static T ReadXml<T>(ZipArchiveEntry entry, long limit) { using (var ms = new MemoryStream(ReadBytes(entry, limit), false)) using (var reader = XmlReader.Create(ms, ReaderSettings(limit))) return (T)new System.Xml.Serialization.XmlSerializer(typeof(T)).Deserialize(reader); }
        internal static byte[] SerializeXml<T>(T value, long limit)
        {
            using (var ms = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(ms, WriterSettings()))
                    new System.Xml.Serialization.XmlSerializer(typeof(T)).Serialize(writer, value);
                // The writer's using block has ended, so all buffered output is in ms before the
                // length is checked.
                if (ms.Length > limit) throw new InvalidDataException("XML exceeds the size limit.");
                return ms.ToArray();
            }
        }
        internal static void WriteEntry(ZipArchive archive, string name, byte[] bytes)
        { using (var stream = archive.CreateEntry(name, CompressionLevel.Optimal).Open()) stream.Write(bytes, 0, bytes.Length); }
    }

    /// <summary>
    /// A native project is either a zip holding one _structuredProject.xml or that XML stored as a
    /// plain file.
    /// </summary>
    public static class DsfProjectIO
    {
        public static StudyPackage Read(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length > 128L * 1024L * 1024L) throw new InvalidDataException("The DSF file is missing or exceeds the size limit.");
            XDocument structured;
            using (var input = File.OpenRead(path))
            {
                // The bytes 0x50 0x4B ("PK") start a zip local header; Position is reset so either
                // branch reads from the start, and an empty file (ReadByte gives -1) takes the
                // plain XML branch.
                int b0 = input.ReadByte(), b1 = input.ReadByte(); input.Position = 0;
                if (b0 == 0x50 && b1 == 0x4B)
                {
                    // leaveOpen is true because the outer using owns the file stream.
                    using (var zip = new ZipArchive(input, ZipArchiveMode.Read, true))
                    {
                        ArchiveSafety.ValidateNames(zip, 10000);
                        // The entry may sit in any folder and the name match ignores case; zero or
                        // several matches are refused.
                        var entries = zip.Entries.Where(e => string.Equals(Path.GetFileName(e.FullName), "_structuredProject.xml", StringComparison.OrdinalIgnoreCase)).ToList();
                        if (entries.Count != 1) throw new InvalidDataException("The DSF must contain exactly one structured project; legacy files require conversion.");
                        structured = ArchiveSafety.ReadDocument(entries[0], 32L * 1024L * 1024L);
                    }
                }
                else
                {
                    if (input.Length > 32L * 1024L * 1024L) throw new InvalidDataException("The project XML exceeds the size limit.");
                    using (var reader = XmlReader.Create(input, ArchiveSafety.ReaderSettings(32L * 1024L * 1024L))) structured = XDocument.Load(reader);
                }
            }
            var package = new StudyPackage { Manifest = new StudyManifest(), StructuredProject = structured };
            NativeMaterialInventoryPolicy.ImportIntoManifest(package);
            double step;
            // The factor is in hours, so "0.5" gives 1800 seconds; a missing, unparsable,
            // non-positive value, or one whose product overflows to infinity, leaves StepSeconds
            // as StudyManifest set it.
            if (double.TryParse((string)structured.Root?.Element("TimeIterationFactor"), NumberStyles.Float, CultureInfo.InvariantCulture, out step) && ArchiveSafety.Positive(step) && ArchiveSafety.Positive(step * 3600.0)) package.Manifest.StepSeconds = step * 3600.0;
            StudyPackageIO.Validate(package); return package;
        }

        public static void Write(string path, StudyPackage package)
        {
            // Building and validating the document first means a failure throws before
            // AtomicFile.Write is called.
            XDocument document = CreateNativeDocument(package);
            AtomicFile.Write(path, temp =>
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var writer = XmlWriter.Create(stream, ArchiveSafety.WriterSettings())) document.Save(writer);
                // The size is checked only after saving, by throwing from inside the callback;
                // CreateNew fails if the temp path already exists.
                if (new FileInfo(temp).Length > 32L * 1024L * 1024L) throw new InvalidDataException("The project XML exceeds the size limit.");
            });
        }

        public static void WritePackaged(string path, StudyPackage package)
        {
            // Serializing to memory first lets the size limit be enforced before any file is
            // created.
            XDocument document = CreateNativeDocument(package);
            byte[] xml;
            using (var ms = new MemoryStream())
            {
                using (var writer = XmlWriter.Create(ms, ArchiveSafety.WriterSettings())) document.Save(writer);
                if (ms.Length > 32L * 1024L * 1024L) throw new InvalidDataException("The project XML exceeds the size limit.");
                xml = ms.ToArray();
            }
            AtomicFile.Write(path, temp =>
            {
                using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (var zip = new ZipArchive(stream, ZipArchiveMode.Create))
                using (var output = zip.CreateEntry("_structuredProject.xml", CompressionLevel.Optimal).Open()) output.Write(xml, 0, xml.Length);
            });
        }

        private static XDocument CreateNativeDocument(StudyPackage package)
        {
            StudyPackageIO.Validate(package);
            NativeMaterialInventoryPolicy.SynchronizeFromManifest(package);
            // The XDocument copy constructor copies the tree, so adding or changing the factor
            // below leaves package.StructuredProject untouched.
            XDocument document = new XDocument(package.StructuredProject);
            XElement factor = document.Root.Element("TimeIterationFactor");
            // Seconds are converted back to hours with the "R" format so Read parses the same
            // double; 1800 seconds is stored as "0.5".
            if (factor == null) document.Root.Add(new XElement("TimeIterationFactor", (package.Manifest.StepSeconds / 3600.0).ToString("R", CultureInfo.InvariantCulture)));
            else factor.Value = (package.Manifest.StepSeconds / 3600.0).ToString("R", CultureInfo.InvariantCulture);
            return document;
        }
    }

    /// <summary>
    /// A full package is an outer zip whose manifest.txt names two nested zips, one for the
    /// flowsheet and one for rules and scripts.
    /// </summary>
    public static class DpsProjectIO
    {
        public static StudyPackage Read(string path)
        {
            var file = new FileInfo(path);
            if (!file.Exists || file.Length > 128L * 1024L * 1024L) throw new InvalidDataException("The DPS file is missing or oversized.");
            using (var input = File.OpenRead(path))
            using (var zip = new ZipArchive(input, ZipArchiveMode.Read))
            {
                ArchiveSafety.ValidateNames(zip, 100);
                var manifest = Lines(Text(ArchiveSafety.Required(zip, "manifest.txt"), 8192));
                // The first non-blank line must be the exact header, and some line must read
                // exactly "Version=1".
                if (manifest.FirstOrDefault() != "FENTEVIK Project Package" || !manifest.Contains("Version=1")) throw new InvalidDataException("Unsupported Full project package.");
                XDocument structured;
                // The flowsheet part is read whole into memory under a 128 MiB cap and opened as
                // its own zip, whose _structuredProject.xml must sit at the root.
                using (var nested = new MemoryStream(ArchiveSafety.ReadBytes(ArchiveSafety.Required(zip, Part(manifest, "Flowsheet=")), 128L * 1024L * 1024L), false))
                using (var nestedZip = new ZipArchive(nested, ZipArchiveMode.Read))
                {
                    ArchiveSafety.ValidateNames(nestedZip, 10000);
                    structured = ArchiveSafety.ReadDocument(ArchiveSafety.Required(nestedZip, "_structuredProject.xml"), 32L * 1024L * 1024L);
                }
                XElement rules;
                using (var ruleMs = new MemoryStream(ArchiveSafety.ReadBytes(ArchiveSafety.Required(zip, Part(manifest, "Rules=")), 32L * 1024L * 1024L), false))
                using (var ruleZip = new ZipArchive(ruleMs, ZipArchiveMode.Read))
                {
                    ArchiveSafety.ValidateNames(ruleZip, 100);
                    // A fresh Rules element with every child present and scripts off is built,
                    // then replaces any Rules the flowsheet already had.
                    rules = new XElement("Rules", new XElement("ScriptEnabled", "false"), new XElement("EnableLegacyTextDataOutput", "false"), new XElement("DataExportExcludedTagNames"), new XElement("ScriptDocuments"), new XElement("Tags"), new XElement("Rules"), new XElement("LegacyTagScriptLines"), new XElement("LegacyRuleScriptLines"));
                    var documents = ruleZip.GetEntry("_fentevikScriptDocuments.xml");
                    bool scriptsEnabled;
                    // A script document package takes precedence; only without it is the single
                    // legacy script file used. Fields missing from a package item become empty
                    // strings.
                    if (documents != null)
                    {
                        XDocument scriptDocuments = ArchiveSafety.ReadDocument(documents, 32L * 1024L * 1024L);
                        if (scriptDocuments.Root?.Name != "RuleScriptDocumentPackage") throw new InvalidDataException("Unsupported script document package.");
                        foreach (XElement source in scriptDocuments.Root.Element("Documents")?.Elements("RuleScriptDocumentPackageItem") ?? Enumerable.Empty<XElement>())
                        {
                            var target = new XElement("StructuredRuleScriptDocumentData");
                            foreach (string field in new[] { "Id", "Name", "Code", "Enabled", "ExecutionOrder", "RunMode" })
                                target.Add(new XElement(field, (string)source.Element(field) ?? ""));
                            rules.Element("ScriptDocuments").Add(target);
                        }
                    }
                    else if (ruleZip.GetEntry("_fentevikScriptFile") != null)
                    {
                        string legacy = Text(ruleZip.GetEntry("_fentevikScriptFile"), 512L * 1024L);
                        // A non-blank legacy script becomes one enabled document with a new Guid,
                        // order 0, running every cycle.
                        if (!string.IsNullOrWhiteSpace(legacy)) rules.Element("ScriptDocuments").Add(new XElement("StructuredRuleScriptDocumentData", new XElement("Id", Guid.NewGuid().ToString("D")), new XElement("Name", "Imported script"), new XElement("Code", legacy), new XElement("Enabled", "true"), new XElement("ExecutionOrder", 0), new XElement("RunMode", "EveryCycle")));
                    }
                    foreach (var legacyLines in new[] { Tuple.Create("_tagsScriptFile", "LegacyTagScriptLines"), Tuple.Create("_rulesScriptFile", "LegacyRuleScriptLines") })
                    if (ruleZip.GetEntry(legacyLines.Item1) != null)
                        foreach (string line in Lines(Text(ruleZip.GetEntry(legacyLines.Item1), 4L << 20))) rules.Element(legacyLines.Item2).Add(new XElement("string", line));
                    // The fuzzy file passes only when every non-blank line is "notFuzzy;", so an
                    // empty file also passes.
                    if (ruleZip.GetEntry("_tagsScriptFilefuzzy") != null && Lines(Text(ruleZip.GetEntry("_tagsScriptFilefuzzy"), 4L << 20)).Any(line => line != "notFuzzy;"))
                        throw new InvalidDataException("Fuzzy tag definitions require conversion before importing this project.");
                    // By default scripting is on when any document is enabled; a meta file, if
                    // present, overrides that, and only the trimmed word "enabled" in any case
                    // turns it on.
                    scriptsEnabled = rules.Descendants("StructuredRuleScriptDocumentData").Any(x => (string)x.Element("Enabled") == "true");
                    var meta = ruleZip.GetEntry("_fentevikScriptMetaFile");
                    if (meta != null) scriptsEnabled = Text(meta, 4096).Trim().Equals("enabled", StringComparison.OrdinalIgnoreCase);
                    rules.Element("ScriptEnabled").Value = scriptsEnabled ? "true" : "false";
                    // This null check guards the root access here and the direct Root use below.
                    if (structured.Root == null) throw new InvalidDataException("The flowsheet XML is empty.");
                    if (structured.Root.Element("Rules") == null) structured.Root.Add(rules); else structured.Root.Element("Rules").ReplaceWith(rules);
                }
                var package = new StudyPackage { Manifest = new StudyManifest(), StructuredProject = structured };
                NativeMaterialInventoryPolicy.ImportIntoManifest(package);
                double step;
                // Only the product is checked, which also rejects zero, negative, NaN and
                // overflowing steps.
                if (double.TryParse((string)structured.Root.Element("TimeIterationFactor"), NumberStyles.Float, CultureInfo.InvariantCulture, out step) && ArchiveSafety.Positive(step * 3600.0)) package.Manifest.StepSeconds = step * 3600.0;
                StudyPackageIO.Validate(package);
                return package;
            }
        }
        /// <summary>
        /// Exactly one line must start with the key, and its value must be a bare file name;
        /// "Flowsheet=a/b.zip", an empty value or two Flowsheet lines all throw.
        /// </summary>
        private static string Part(string[] lines, string key) { string[] matches = lines.Where(x => x.StartsWith(key, StringComparison.Ordinal)).ToArray(); string value = matches.Length == 1 ? matches[0].Substring(key.Length) : null; if (string.IsNullOrWhiteSpace(value) || value != Path.GetFileName(value) || value.Contains(":") || value.Contains("\\") || value.Contains("/")) throw new InvalidDataException("Invalid Full project part name."); return value; }
        /// <summary>
        /// The strict UTF-8 decoder throws on invalid bytes; a leading byte order mark is honoured
        /// and not returned as text.
        /// </summary>
        private static string Text(ZipArchiveEntry entry, long limit) { using (var reader = new StreamReader(new MemoryStream(ArchiveSafety.ReadBytes(entry, limit)), new UTF8Encoding(false, true), true)) return reader.ReadToEnd(); }
        /// <summary>
        /// Splitting on both CR and LF with empty entries removed handles CRLF; whitespace-only
        /// lines are dropped, but kept lines are not trimmed.
        /// </summary>
        private static string[] Lines(string text) { return text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries).Where(x => !string.IsNullOrWhiteSpace(x)).ToArray(); }
    }

    /// <summary>
    /// Samples are written into numbered binary block entries under samples/, and the manifest
    /// entry is written last on Complete. The archive is built in a temp file that only replaces
    /// the destination once complete.
    /// </summary>
    public sealed class ResultArchiveWriter : IDisposable
    {
        public const int SamplesPerBlock = 256;
        /// <summary>
        /// With 256 samples per block and at most 10000 blocks, one result holds at most 2,560,000
        /// samples.
        /// </summary>
        internal const int MaxVariables = 100000, MaxValueBytes = 16384, MaxBlockBytes = 32 << 20, MaxBlocks = 10000;
        internal const long MaxManifestBytes = 16L << 20;
        /// <summary>
        /// Each block entry starts with this int, written little-endian by BinaryWriter.
        /// </summary>
        internal const int BlockMagic = 0x31525344;
        string target, temp; ResultManifest manifest; FileStream file; ZipArchive archive; BinaryWriter block;
        /// <summary>
        /// These per-variable arrays track the first non-null value, whether any value was null and
        /// whether any later value differed; Complete turns them into SamplePattern.
        /// </summary>
        string[] firstObservedValues;
        bool[] hasValue, hasMissingValue, hasChangedValue;
        /// <summary>
        /// lastTime starts at -1, meaning no sample has been written yet; blockBytes counts the
        /// magic plus estimated sample sizes for the open block.
        /// </summary>
        int blockCount, blockBytes, sampleCount; double blockFirstTime, lastTime = -1; bool completed;
        public ResultArchiveWriter(string destination, ResultManifest metadata)
        {
            if (string.IsNullOrWhiteSpace(destination)) throw new ArgumentException("A destination is required.", "destination");
            ResultValidation.ValidateMetadata(metadata, false); if (metadata.SampleCount != 0 || metadata.Blocks.Count != 0) throw new InvalidDataException("Result metadata already contains samples.");
            // The temp file sits in the destination folder with a dotted, Guid-based name, so the
            // final Replace or Move stays on the same volume.
            target = Path.GetFullPath(destination); temp = Path.Combine(Path.GetDirectoryName(target), "." + Path.GetFileName(target) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            manifest = metadata;
            firstObservedValues = new string[manifest.Variables.Count];
            hasValue = new bool[manifest.Variables.Count];
            hasMissingValue = new bool[manifest.Variables.Count];
            hasChangedValue = new bool[manifest.Variables.Count];
            // The archive owns the stream (leaveOpen false); if either open fails, Dispose removes
            // whatever was created.
            try { file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None); archive = new ZipArchive(file, ZipArchiveMode.Create, false); }
            catch { Dispose(); throw; }
        }
        public void AddSample(ResultSample sample)
        {
            if (completed || archive == null) throw new InvalidOperationException("The result writer is closed.");
            if (sample == null || sample.Values == null || sample.Values.Length != manifest.Variables.Count) throw new InvalidDataException("The sample does not match its variable list.");
            // The first sample must be at exactly 0 seconds and each later time must be strictly
            // greater than the previous one.
            if (double.IsNaN(sample.TimeSeconds) || double.IsInfinity(sample.TimeSeconds) || sample.TimeSeconds < 0 || (sampleCount == 0 && sample.TimeSeconds != 0) || (sampleCount > 0 && sample.TimeSeconds <= lastTime)) throw new InvalidDataException("Sample times must start at zero and increase strictly.");
            if (sampleCount >= SamplesPerBlock * MaxBlocks) throw new InvalidDataException("Too many result samples.");
            // The size estimate is 8 bytes for the time plus a 4-byte length prefix per value plus
            // its UTF-8 bytes; values "1.5", null and "ab" give 8 + 7 + 4 + 6 = 25.
            byte[][] encoded = new byte[sample.Values.Length][]; long estimated = 8;
            for (int i = 0; i < encoded.Length; i++)
            {
                if (sample.Values[i] != null) { encoded[i] = Encoding.UTF8.GetBytes(sample.Values[i]); if (encoded[i].Length > MaxValueBytes) throw new InvalidDataException("A sample value is too large."); estimated += encoded[i].Length; }
                estimated += 4;
            }
            // A sample too large even for an empty block (4-byte magic included) can never be
            // stored.
            if (estimated + 4 > MaxBlockBytes) throw new InvalidDataException("Result block exceeds the size limit; reduce the selected variables.");
            if (block != null && blockBytes + estimated > MaxBlockBytes)
            {
                // Version 1 manifests never close a block early, so a block there closes only at
                // 256 samples or at Complete.
                if (manifest.Version == 1) throw new InvalidDataException("Result block exceeds the size limit; reduce the selected variables.");
                CloseBlock();
            }
            if (block == null)
            {
                if (manifest.Blocks.Count >= MaxBlocks) throw new InvalidDataException("Too many result blocks.");
                // The entry index equals the number of blocks already recorded, so the first block
                // is "samples/000000.bin".
                block = new BinaryWriter(archive.CreateEntry(BlockName(manifest.Blocks.Count), CompressionLevel.Optimal).Open());
                block.Write(BlockMagic); blockBytes = 4; blockCount = 0; blockFirstTime = sample.TimeSeconds;
            }
            block.Write(sample.TimeSeconds);
            // A null value is written as length -1, which keeps it distinct from an empty string
            // of length 0.
            foreach (byte[] value in encoded) { block.Write(value == null ? -1 : value.Length); if (value != null) block.Write(value); }
            for (int i = 0; i < sample.Values.Length; i++)
            {
                string value = sample.Values[i];
                if (value == null) hasMissingValue[i] = true;
                else if (!hasValue[i]) { firstObservedValues[i] = value; hasValue[i] = true; }
                else if (!string.Equals(firstObservedValues[i], value, StringComparison.Ordinal)) hasChangedValue[i] = true;
            }
            blockBytes += (int)estimated; lastTime = sample.TimeSeconds; sampleCount++; blockCount++;
            // A full block is closed here, so the next sample opens a new entry.
            if (blockCount == SamplesPerBlock) CloseBlock();
        }
        public void Complete()
        {
            if (completed || archive == null) throw new InvalidOperationException("The result writer is closed.");
            // The final time must match DurationSeconds within max(1e-7, duration × 1e-10); a
            // 3600-second duration allows 3.6e-7, a 100-second one allows 1e-7.
            if (sampleCount == 0 || Math.Abs(lastTime - manifest.DurationSeconds) > Math.Max(1e-7, manifest.DurationSeconds * 1e-10)) throw new InvalidDataException("A complete result must include both the initial and final states.");
            CloseBlock(); manifest.SampleCount = sampleCount;
            // A variable that was never non-null is Unavailable; otherwise any null adds
            // "WithGaps" and any difference from its first value makes it Changed.
            for (int i = 0; i < manifest.Variables.Count; i++)
                manifest.Variables[i].SamplePattern = !hasValue[i] ? "Unavailable" : hasMissingValue[i]
                    ? (hasChangedValue[i] ? "ChangedWithGaps" : "UnchangedWithGaps")
                    : (hasChangedValue[i] ? "Changed" : "Unchanged");
            ResultValidation.ValidateMetadata(manifest, true);
            ArchiveSafety.WriteEntry(archive, "manifest.xml", ArchiveSafety.SerializeXml(manifest, MaxManifestBytes));
            // Disposing the archive writes its central directory and closes the file, which must
            // happen before the rename; file is cleared because the archive owned it.
            archive.Dispose(); archive = null; file = null;
            // completed is set only after the rename succeeds, so a failure before that lets
            // Dispose delete the temp file.
            if (File.Exists(target)) File.Replace(temp, target, null); else File.Move(temp, target); completed = true;
        }
        internal static string BlockName(int index) { return "samples/" + index.ToString("D6", CultureInfo.InvariantCulture) + ".bin"; }
        /// <summary>
        /// The block's last time is lastTime, the time of the final sample written into it.
        /// </summary>
        private void CloseBlock()
        {
            if (block == null) return; block.Dispose(); block = null;
            manifest.Blocks.Add(new ResultBlock { SampleCount = blockCount, FirstTimeSeconds = blockFirstTime, LastTimeSeconds = lastTime });
        }
        public void Dispose()
        {
            // After Complete, this does nothing but skip the delete, since completed is true and
            // the temp file has already been renamed.
            CloseBlock(); if (archive != null) { archive.Dispose(); archive = null; file = null; } if (file != null) { file.Dispose(); file = null; }
            if (!completed && File.Exists(temp)) File.Delete(temp);
        }
    }
}
