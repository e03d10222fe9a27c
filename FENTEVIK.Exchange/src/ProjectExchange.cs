/*
 * Defines the Developer project package, a zip holding manifest.xml with timing, recording and
 * script-disclosure settings and project.xml with the structured project. Read checks the entry
 * names and count, parses both entries, checks stored inventory agreement and then validates.
 * Write validates, synchronizes inventories from the manifest and serializes both parts in memory
 * within size limits, and only then writes the zip through AtomicFile. ValidateCore holds the
 * shared format rules; Validate also asks InitialInventoryPolicy to check inventory composition.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml.Linq;

namespace FENTEVIK.Exchange
{
    /// <summary>
    /// Canonical Developer project: structured FENTEVIK XML plus explicit Player playback intent.
    /// </summary>
    public sealed class StudyManifest
    {
        /// <summary>
        /// Each new instance gets a fresh random ProjectId and the current UTC time, and defaults
        /// to 1 s steps over 3600 s, recorded every 300 s.
        /// </summary>
        public StudyManifest()
        {
            Format = "FENTEVIK.DeveloperProject";
            Version = 1;
            ProjectId = Guid.NewGuid().ToString("D");
            CreatedUtc = DateTime.UtcNow;
            StepSeconds = 1;
            DurationSeconds = 3600;
            SampleIntervalSeconds = 300;
            SelectedVariableIds = new List<string>();
            InitialInventories = new List<StudyInitialInventory>();
        }

        public string Format { get; set; }
        public int Version { get; set; }
        public string ProjectId { get; set; }
        public DateTime CreatedUtc { get; set; }
        public int? RandomSeed { get; set; }
        public double StepSeconds { get; set; }
        public double DurationSeconds { get; set; }
        public double SampleIntervalSeconds { get; set; }
        public List<string> SelectedVariableIds { get; set; }
        public bool IncludeScriptsInPlayer { get; set; }
        public RecordingDataSelection RecordingData { get; set; }
        public List<StudyInitialInventory> InitialInventories { get; set; }
    }

    public sealed class RecordingDataSelection
    {
        public RecordingDataMode Equipment { get; set; }
        public RecordingDataMode Streams { get; set; }

        /// <summary>
        /// Kinds other than Input or Output are always included. An id starting with "equipment/"
        /// uses Equipment, one starting with "stream/" uses Streams, and any other id counts as
        /// Both. Input needs EXP and Output needs SIM, so an Output on "stream/7" with Streams set
        /// to EXP is excluded.
        /// </summary>
        public bool Includes(string id, string kind)
        {
            bool input = string.Equals(kind, "Input", StringComparison.OrdinalIgnoreCase);
            bool output = string.Equals(kind, "Output", StringComparison.OrdinalIgnoreCase);
            if (!input && !output) return true;
            RecordingDataMode mode = id.StartsWith("equipment/", StringComparison.Ordinal) ? Equipment :
                id.StartsWith("stream/", StringComparison.Ordinal) ? Streams : RecordingDataMode.Both;
            return mode == RecordingDataMode.Both || (input ? mode == RecordingDataMode.EXP : mode == RecordingDataMode.SIM);
        }

        /// <summary>
        /// Rejects values that name no RecordingDataMode member.
        /// </summary>
        public bool IsValid() { return Enum.IsDefined(typeof(RecordingDataMode), Equipment) && Enum.IsDefined(typeof(RecordingDataMode), Streams); }

        public RecordingDataSelection Copy() { return new RecordingDataSelection { Equipment = Equipment, Streams = Streams }; }
    }

    public sealed class StudyInitialInventory
    {
        public string UnitId { get; set; }
        public string ReferenceStreamId { get; set; }
        public double SolidsTonnes { get; set; }
        public double WaterTonnes { get; set; }
    }

    public sealed class StudyPackage
    {
        public StudyManifest Manifest { get; set; }
        public XDocument StructuredProject { get; set; }
    }

    /// <summary>Canonical project package.</summary>
    public static class StudyPackageIO
    {
        /// <summary>
        /// The caps are 32 MiB for project.xml and 1 MiB for manifest.xml.
        /// </summary>
        public const long MaxProjectBytes = 32L * 1024 * 1024;
        public const long MaxManifestBytes = 1024 * 1024;

        public static StudyPackage Read(string path)
        {
            using (FileStream file = File.OpenRead(path))
            using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Read))
            {
                ArchiveSafety.ValidateNames(archive, 2);
                // Exactly two entries are allowed, and the two required names are looked up below.
                if (archive.Entries.Count != 2)
                {
                    throw new InvalidDataException("The project package must contain exactly manifest.xml and project.xml.");
                }
                StudyManifest manifest = ArchiveSafety.ReadXml<StudyManifest>(ArchiveSafety.Required(archive, "manifest.xml"), MaxManifestBytes);
                XDocument project = ArchiveSafety.ReadDocument(ArchiveSafety.Required(archive, "project.xml"), MaxProjectBytes);
                StudyPackage package = new StudyPackage { Manifest = manifest, StructuredProject = project };
                // Stored inventory agreement is checked on the package as read, before the general
                // validation.
                NativeMaterialInventoryPolicy.ValidateStoredAgreement(package);
                // Reading uses the editing validation, which skips the inventory composition check
                // that Validate performs.
                ValidateForEditing(package);
                return package;
            }
        }

        public static void Write(string path, StudyPackage package)
        {
            ValidateForEditing(package);
            // Synchronization runs before serialization, so whatever it sets on the package is
            // what gets written.
            NativeMaterialInventoryPolicy.SynchronizeFromManifest(package);
            byte[] manifest = ArchiveSafety.SerializeXml(package.Manifest, MaxManifestBytes);
            byte[] project;
            using (MemoryStream memory = new MemoryStream())
            {
                using (System.Xml.XmlWriter writer = System.Xml.XmlWriter.Create(memory, ArchiveSafety.WriterSettings()))
                {
                    package.StructuredProject.Save(writer);
                }
                // The size is checked after serializing into memory, so an oversized project fails
                // before any file is touched.
                if (memory.Length > MaxProjectBytes) throw new InvalidDataException("Project exceeds the size limit.");
                project = memory.ToArray();
            }
            // Both parts are already in memory, so only zip creation happens on the temporary
            // path; disposing the ZipArchive inside the callback finishes the archive before
            // AtomicFile swaps it in.
            AtomicFile.Write(path, temp =>
            {
                // CreateNew fails rather than overwrite if the generated temporary name already
                // exists.
                using (FileStream file = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                using (ZipArchive archive = new ZipArchive(file, ZipArchiveMode.Create))
                {
                    ArchiveSafety.WriteEntry(archive, "manifest.xml", manifest);
                    ArchiveSafety.WriteEntry(archive, "project.xml", project);
                }
            });
        }

        /// <summary>
        /// Full validation, which also asks InitialInventoryPolicy to check inventory composition.
        /// </summary>
        public static void Validate(StudyPackage package)
        {
            ValidateCore(package, true);
        }

        public static void ValidateForEditing(StudyPackage package)
        {
            ValidateCore(package, false);
        }

        private static void ValidateCore(StudyPackage package, bool validateInventoryComposition)
        {
            if (package == null || package.Manifest == null || package.StructuredProject == null)
            {
                throw new InvalidDataException("Project and manifest are required.");
            }
            StudyManifest m = package.Manifest;
            // RecordingData may be null; only a selection that is present must hold defined modes.
            if (m.RecordingData != null && !m.RecordingData.IsValid()) throw new InvalidDataException("Invalid recording data selection.");
            if (m.Format != "FENTEVIK.DeveloperProject" || m.Version != 1) throw new InvalidDataException("Unsupported Developer project format or version.");
            Guid projectId;
            // The project id must parse as a GUID and must not be Guid.Empty.
            if (!Guid.TryParse(m.ProjectId, out projectId) || projectId == Guid.Empty) throw new InvalidDataException("Invalid project identifier.");
            if (!ArchiveSafety.Positive(m.StepSeconds) || !ArchiveSafety.Positive(m.DurationSeconds) || !ArchiveSafety.Positive(m.SampleIntervalSeconds))
            {
                throw new InvalidDataException("Step, duration and recording interval must be finite positive numbers.");
            }
            // At most 100,000 selected ids are allowed, each non-blank and at most 1024
            // characters, with no duplicates under ordinal comparison, so "A" and "a" are
            // distinct.
            if (m.SelectedVariableIds == null || m.SelectedVariableIds.Count > 100000 || m.SelectedVariableIds.Any(x => string.IsNullOrWhiteSpace(x) || x.Length > 1024) ||
                m.SelectedVariableIds.Distinct(StringComparer.Ordinal).Count() != m.SelectedVariableIds.Count)
            {
                throw new InvalidDataException("Invalid selected variable list.");
            }
            XElement root = package.StructuredProject.Root;
            int structuredVersion;
            string structuredFormat = root == null ? null : (string)root.Element("Format");
            // Accepted pairs are FENTEVIK.StructuredProject with Version 1 to 3 and
            // FENTEVIK.StructuredProject.MaterialHandling with Version 4 only. The
            // material-handling format with Version 3 is rejected, as is a missing or non-integer
            // Version.
            if (root == null || root.Name != "StructuredProjectDocument" ||
                !int.TryParse((string)root.Element("Version"), out structuredVersion) ||
                ((structuredFormat != "FENTEVIK.StructuredProject" || structuredVersion < 1 || structuredVersion > 3) &&
                 (structuredFormat != "FENTEVIK.StructuredProject.MaterialHandling" || structuredVersion != 4)))
                throw new InvalidDataException("Unsupported structured project format or version.");
            // An empty MaterialInitialInventories element counts as having no native inventories.
            bool hasNativeInventories = root.Element("MaterialInitialInventories") != null &&
                root.Element("MaterialInitialInventories").Elements().Any();
            if (hasNativeInventories && structuredFormat != "FENTEVIK.StructuredProject.MaterialHandling")
                throw new InvalidDataException("Native material inventories require the version 4 material-handling format.");
            InitialInventoryPolicy.Validate(package, validateInventoryComposition);
        }
    }

    internal static class AtomicFile
    {
        /// <summary>
        /// Runs writeTemp against a hidden temporary path in the target's directory, then replaces
        /// the existing target or moves the temp into place; keeping the temp in the same directory
        /// keeps the swap on one volume, which File.Replace needs.
        /// </summary>
        internal static void Write(string target, Action<string> writeTemp)
        {
            if (string.IsNullOrWhiteSpace(target)) throw new ArgumentException("A destination is required.", "target");
            string full = Path.GetFullPath(target);
            string temp = Path.Combine(Path.GetDirectoryName(full), "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                writeTemp(temp);
                if (File.Exists(full)) File.Replace(temp, full, null); else File.Move(temp, full);
            }
            finally
            {
                // Removes a leftover temp file when writeTemp or the swap throws; after a
                // successful swap the temp no longer exists.
                if (File.Exists(temp)) File.Delete(temp);
            }
        }
    }
}
