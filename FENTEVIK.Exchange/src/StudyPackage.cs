/*
 * Keeps a study package's initial material inventories in step between its manifest and an element
 * of the structured project XML, and ties result archives to a SHA-256 hash of a submitted
 * project. Synchronizing writes manifest records, limited to units whose model key the inventory
 * policy accepts, into a replacement element. Importing parses that element back into a manifest.
 * Agreement checking imports into a scratch manifest and compares it with the same filtered
 * manifest records. Provenance code hashes files, checks a result manifest's recorded hash, and
 * rewrites an archive's manifest entry through an atomic file write.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Xml.Linq;

namespace FENTEVIK.Exchange
{
    /// <summary>
    /// Stores the Developer's initial material inventory in the structured project.
    /// Only the two native quantities are kept, and native/manifest disagreement is
    /// rejected.
    /// </summary>
    public static class NativeMaterialInventoryPolicy
    {
        /// <summary>
        /// Stamped into the root, with Version 4, only when at least one supported unit exists.
        /// </summary>
        public const string Format = "FENTEVIK.StructuredProject.MaterialHandling";
        public const string ElementName = "MaterialInitialInventories";

        public static void SynchronizeFromManifest(StudyPackage package)
        {
            XElement root = package.StructuredProject.Root;
            var units = root
                .Element("Flowsheet")?.Element("Units")?
                .Elements("StructuredUnitData").ToList();
            // Without a Units list nothing is written and any stored element is left as it is.
            if (units == null) return;
            // Unit Guids are matched case-insensitively, so a manifest UnitId differing only in
            // case still counts.
            var supported = new HashSet<string>(units
                .Where(u => InitialInventoryPolicy.IsConservativeMaterialModel((string)u.Element("ModelKey")))
                .Select(u => (string)u.Element("Guid")), StringComparer.OrdinalIgnoreCase);
            // When no unit is supported but an element exists, it is replaced by an empty one,
            // which clears stale records.
            if (supported.Count == 0 && root.Element(ElementName) == null) return;
            var element = new XElement(ElementName);
            // Blank stream ids are written as no element at all, and quantities use round-trip "R"
            // formatting so that parsing yields the identical double needed by the exact
            // comparison in ValidateStoredAgreement.
            foreach (var inventory in package.Manifest.InitialInventories.Where(i => supported.Contains(i.UnitId)))
                element.Add(new XElement("StructuredMaterialInitialInventory",
                    new XElement("UnitId", inventory.UnitId),
                    string.IsNullOrWhiteSpace(inventory.ReferenceStreamId) ? null : new XElement("ReferenceStreamId", inventory.ReferenceStreamId),
                    new XElement("SolidsTonnes", inventory.SolidsTonnes.ToString("R", CultureInfo.InvariantCulture)),
                    new XElement("WaterTonnes", inventory.WaterTonnes.ToString("R", CultureInfo.InvariantCulture))));
            XElement existing = root.Element(ElementName);
            if (existing == null) root.Add(element); else existing.ReplaceWith(element);
            // An element that was only cleared leaves Format and Version unchanged.
            if (supported.Count > 0)
            {
                root.SetElementValue("Format", Format);
                root.SetElementValue("Version", "4");
            }
        }

        /// <summary>
        /// Appends to the manifest's existing list without clearing it, and a missing UnitId
        /// becomes null.
        /// </summary>
        public static void ImportIntoManifest(StudyPackage package)
        {
            XElement element = package.StructuredProject.Root?.Element(ElementName);
            if (element == null) return;
            const int MaximumRecords = 10000;
            // Counted before parsing: exactly 10000 children pass, 10001 throw.
            if (element.Elements().Count() > MaximumRecords)
                throw new System.IO.InvalidDataException("Too many native material initial inventories.");
            foreach (XElement item in element.Elements())
            {
                double solids, water;
                // A child with another name or an unparseable quantity aborts the import, but
                // records added before it stay in the manifest.
                if (item.Name != "StructuredMaterialInitialInventory" ||
                    !double.TryParse((string)item.Element("SolidsTonnes"), NumberStyles.Float, CultureInfo.InvariantCulture, out solids) ||
                    !double.TryParse((string)item.Element("WaterTonnes"), NumberStyles.Float, CultureInfo.InvariantCulture, out water))
                    throw new System.IO.InvalidDataException("Invalid native material initial inventory quantities.");
                package.Manifest.InitialInventories.Add(new StudyInitialInventory { UnitId = (string)item.Element("UnitId"),
                    ReferenceStreamId = (string)item.Element("ReferenceStreamId"), SolidsTonnes = solids, WaterTonnes = water });
            }
        }

        public static void ValidateStoredAgreement(StudyPackage package)
        {
            XElement root = package.StructuredProject.Root;
            if (root.Element(ElementName) == null) return;
            // A fresh manifest sharing the same project XML keeps the parsed records apart from
            // the package's own list.
            var imported = new StudyPackage { Manifest = new StudyManifest(), StructuredProject = package.StructuredProject };
            ImportIntoManifest(imported);
            var units = root
                .Element("Flowsheet")?.Element("Units")?
                .Elements("StructuredUnitData").ToList();
            // Expected records pass the same supported-unit filter as synchronization, and with no
            // Units list nothing is expected.
            var expected = package.Manifest.InitialInventories.Where(i => units != null && units.Any(u =>
                string.Equals((string)u.Element("Guid"), i.UnitId, StringComparison.OrdinalIgnoreCase)
                    && InitialInventoryPolicy.IsConservativeMaterialModel((string)u.Element("ModelKey")))).ToList();
            // The counts must be equal and each imported record must equal some expected one. Null
            // and empty stream ids compare alike, and quantities must match exactly.
            if (imported.Manifest.InitialInventories.Count != expected.Count || imported.Manifest.InitialInventories.Any(i => !expected.Any(e =>
                string.Equals(e.UnitId, i.UnitId, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(e.ReferenceStreamId ?? "", i.ReferenceStreamId ?? "", StringComparison.OrdinalIgnoreCase) &&
                e.SolidsTonnes == i.SolidsTonnes && e.WaterTonnes == i.WaterTonnes)))
                throw new System.IO.InvalidDataException("The native Full initial inventories disagree with the Developer manifest.");
            // Composition is skipped here, so only the inventory checks in the policy apply.
            InitialInventoryPolicy.Validate(imported, validateComposition: false);
        }
    }

    /// <summary>Binds recordings to the submitted project version they were produced for and checks that binding.</summary>
    public static class ResultProvenance
    {
        /// <summary>
        /// Accepts 64 hex digits in either case, which is the length of a SHA-256 digest in hex.
        /// </summary>
        internal static bool IsHash(string value) => value != null && value.Length == 64 &&
            value.All(c => (c >= '0' && c <= '9') || (c >= 'a' && c <= 'f') || (c >= 'A' && c <= 'F'));
        public static string HashFile(string path)
        {
            // The 32 digest bytes become 64 lowercase hex characters without dashes.
            using (var stream = System.IO.File.OpenRead(path)) using (var hash = System.Security.Cryptography.SHA256.Create())
                return BitConverter.ToString(hash.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
        public static void Validate(ResultManifest result, string expected, bool required = false)
        {
            if (!IsHash(expected)) throw new System.IO.InvalidDataException("Invalid submitted project checksum.");
            // A recording with no stored hash passes unless a hash is required.
            if (string.IsNullOrEmpty(result.SourceStudySha256))
            {
                if (required) throw new System.IO.InvalidDataException("The recording does not identify its submitted project version.");
                return;
            }
            if (!string.Equals(result.SourceStudySha256, expected, StringComparison.OrdinalIgnoreCase))
                throw new System.IO.InvalidDataException("The recording was produced for a different submitted project version.");
        }
        public static void Bind(string path, string sourceHash)
        {
            if (!IsHash(sourceHash)) throw new System.IO.InvalidDataException("Invalid source study checksum.");
            ResultManifest result;
            // The reader is disposed before the archive is opened again for copying.
            using (var reader = new ResultArchiveReader(path)) result = reader.Manifest;
            // Lowercased so that stored hashes match the form HashFile produces.
            result.SourceStudySha256 = sourceHash.ToLowerInvariant();
            AtomicFile.Write(path, temporaryPath =>
            {
                // CreateNew makes this throw if the temporary file already exists.
                using (var input = System.IO.File.OpenRead(path)) using (var archive = new System.IO.Compression.ZipArchive(input,
                    System.IO.Compression.ZipArchiveMode.Read))
                using (var output = new System.IO.FileStream(temporaryPath, System.IO.FileMode.CreateNew,
                    System.IO.FileAccess.Write, System.IO.FileShare.None))
                using (var replacement = new System.IO.Compression.ZipArchive(output,
                    System.IO.Compression.ZipArchiveMode.Create))
                {
                    // Every entry is carried over. Only manifest.xml is replaced by the serialized
                    // manifest, capped at MaxManifestBytes, and the others are recompressed at
                    // Optimal.
                    foreach (var entry in archive.Entries)
                    {
                        // The name match is exact and case-sensitive.
                        if (entry.FullName == "manifest.xml")
                            ArchiveSafety.WriteEntry(replacement, "manifest.xml",
                                ArchiveSafety.SerializeXml(result, ResultArchiveWriter.MaxManifestBytes));
                        else using (var source = entry.Open())
                        using (var destination = replacement.CreateEntry(entry.FullName,
                            System.IO.Compression.CompressionLevel.Optimal).Open())
                            source.CopyTo(destination);
                    }
                }
            });
        }
    }
}
