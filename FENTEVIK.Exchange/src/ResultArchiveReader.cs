/*
 * Opens a zipped recording of sampled results and serves samples and values by index or by time.
 * The constructor checks the manifest, the entry set and every block's size before anything is
 * read, and builds a prefix-sum table of block start indexes. Sample blocks are parsed lazily by
 * LoadBlock, which also checks each block against the manifest; only the most recently loaded
 * block stays cached, so all lookups share that one cache. ResultValidation holds the manifest
 * checks that the constructor runs before the block table is built. Dispose releases the archive,
 * and any later lookup throws ObjectDisposedException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace FENTEVIK.Exchange
{
    public sealed class ResultArchiveReader : IDisposable
    {
        /// <summary>
        /// Prebuilt one-character strings for code points 0 to 127, so single-byte ASCII values
        /// reuse a shared string instead of allocating a new one for every sample.
        /// </summary>
        private static readonly string[] AsciiValues = Enumerable.Range(0, 128).Select(c => ((char)c).ToString()).ToArray();
        private FileStream file;
        private ZipArchive archive;
        /// <summary>
        /// Samples of the one block currently held in memory; cachedBlock names that block, and -1
        /// means none is loaded yet.
        /// </summary>
        private List<ResultSample> cachedSamples;
        private int cachedBlock = -1;
        /// <summary>
        /// Prefix sums of block sample counts with one extra slot: blockStarts[i] is the global
        /// index of block i's first sample, and the last slot is the total. For counts 3, 3, 2 it
        /// holds 0, 3, 6, 8.
        /// </summary>
        private int[] blockStarts;

        public ResultManifest Manifest { get; private set; }

        public ResultArchiveReader(string path)
        {
            try
            {
                // FileShare.Delete as well as Read lets other processes read or delete the file
                // while this reader holds it open.
                file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete);
                // leaveOpen is false, so disposing the archive also closes the file stream;
                // Dispose depends on this.
                archive = new ZipArchive(file, ZipArchiveMode.Read, false);
                // The name limit allows one entry per block plus manifest.xml and the optional
                // player/layout.xml.
                ArchiveSafety.ValidateNames(archive, ResultArchiveWriter.MaxBlocks + 2);
                Manifest = ArchiveSafety.ReadXml<ResultManifest>(ArchiveSafety.Required(archive, "manifest.xml"), ResultArchiveWriter.MaxManifestBytes);
                // Passing true runs the full block-index checks, which guarantee that the block
                // counts sum to SampleCount and that every block holds at least one sample; the
                // lookups below rely on both.
                ResultValidation.ValidateMetadata(Manifest, true);
                var blockCount = Manifest.Blocks.Count;
                if (archive.GetEntry("player/layout.xml") is ZipArchiveEntry layout && layout.Length > 33554432L)
                {
                    throw new InvalidDataException("The Player workspace exceeds 32 MB.");
                }
                // The entry set must be exact: the blocks, the manifest and at most the layout,
                // with nothing extra.
                if (archive.Entries.Count != blockCount + 1 + (archive.GetEntry("player/layout.xml") == null ? 0 : 1))
                {
                    throw new InvalidDataException("Unexpected result archive entries.");
                }
                blockStarts = new int[blockCount + 1];
                for (var i = 0; i < blockCount; i++)
                {
                    // checked makes a sample total that overflows int throw instead of wrapping
                    // into wrong start indexes.
                    blockStarts[i + 1] = checked(blockStarts[i] + Manifest.Blocks[i].SampleCount);
                    // Only the declared uncompressed size is checked here; the block contents are
                    // parsed later, when first needed.
                    if (ArchiveSafety.Required(archive, ResultArchiveWriter.BlockName(i)).Length > ResultArchiveWriter.MaxBlockBytes)
                    {
                        throw new InvalidDataException("Result block is too large.");
                    }
                }
            }
            catch
            {
                // Disposing before rethrowing closes the file handle when validation fails,
                // because the caller never gets an instance to dispose.
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// Returns a copy with its own Values array, so a caller who changes it cannot corrupt the
        /// shared cached block.
        /// </summary>
        public ResultSample ReadSample(int index)
        {
            var cached = ReadCachedSample(index);
            return new ResultSample
            {
                TimeSeconds = cached.TimeSeconds,
                Values = (string[])cached.Values.Clone()
            };
        }

        /// <summary>
        /// Unlike ReadSample this returns straight from the cache without copying, because only an
        /// immutable string leaves the method.
        /// </summary>
        public string ReadValue(int sampleIndex, int variableIndex, out double timeSeconds)
        {
            var sample = ReadCachedSample(sampleIndex);
            if (variableIndex < 0 || variableIndex >= sample.Values.Length)
            {
                throw new ArgumentOutOfRangeException(nameof(variableIndex));
            }
            timeSeconds = sample.TimeSeconds;
            return sample.Values[variableIndex];
        }

        /// <summary>
        /// Finds the block that holds a global sample index, loading it if needed, and returns the
        /// cached sample itself. A hit in another block replaces the cache, so alternating between
        /// two blocks reparses on each call.
        /// </summary>
        private ResultSample ReadCachedSample(int index)
        {
            if (archive == null)
            {
                throw new ObjectDisposedException(nameof(ResultArchiveReader));
            }
            if (index < 0 || index >= Manifest.SampleCount)
            {
                throw new ArgumentOutOfRangeException(nameof(index));
            }
            // Searches for the first block whose end, blockStarts[b + 1], lies past the index.
            // With starts 0, 3, 6, 8 and index 4: middle 1 gives 4 < 6, so high becomes 1; middle
            // 0 gives 4 < 3 false, so low becomes 1. The offset in block 1 is 4 - 3 = 1.
            var low = 0;
            var high = Manifest.Blocks.Count - 1;
            while (low < high)
            {
                var middle = low + ((high - low) / 2);
                if (index < blockStarts[middle + 1])
                {
                    high = middle;
                }
                else
                {
                    low = middle + 1;
                }
            }
            var block = low;
            if (cachedBlock != block)
            {
                LoadBlock(block);
            }
            return cachedSamples[index - blockStarts[block]];
        }

        /// <summary>
        /// Returns the global index of the last sample whose time is not later than the given time.
        /// Times at or before zero clamp to the first sample, and times at or past the duration
        /// clamp to the last sample.
        /// </summary>
        public int FindSampleAtOrBefore(double timeSeconds)
        {
            if (archive == null)
            {
                throw new ObjectDisposedException(nameof(ResultArchiveReader));
            }
            if (double.IsNaN(timeSeconds))
            {
                throw new ArgumentOutOfRangeException(nameof(timeSeconds));
            }
            if (timeSeconds <= 0)
            {
                return 0;
            }
            if (timeSeconds >= Manifest.DurationSeconds)
            {
                return Manifest.SampleCount - 1;
            }

            var blockLow = 0;
            var blockHigh = Manifest.Blocks.Count - 1;
            // Finds the last block whose first time is not later than the target. The middle
            // rounds up so that setting blockLow = middle always makes progress; rounding down
            // could loop forever once low and high are adjacent. Block 0 starts at time 0, so a
            // positive target always matches a block.
            while (blockLow < blockHigh)
            {
                var middle = blockLow + ((blockHigh - blockLow + 1) / 2);
                if (Manifest.Blocks[middle].FirstTimeSeconds <= timeSeconds)
                {
                    blockLow = middle;
                }
                else
                {
                    blockHigh = middle - 1;
                }
            }
            if (cachedBlock != blockLow)
            {
                LoadBlock(blockLow);
            }

            var sampleLow = 0;
            var sampleHigh = cachedSamples.Count - 1;
            // The same upper-biased search inside the block. In a block with times 0, 0.5 and 1.0
            // and a target of 0.7, middle 1 passes, so low becomes 1; middle 2 fails, so high
            // becomes 1, and the result is sample 1. Sample 0 equals the block's FirstTimeSeconds,
            // which LoadBlock has checked, so the result is never before the target.
            while (sampleLow < sampleHigh)
            {
                var middle = sampleLow + ((sampleHigh - sampleLow + 1) / 2);
                if (cachedSamples[middle].TimeSeconds <= timeSeconds)
                {
                    sampleLow = middle;
                }
                else
                {
                    sampleHigh = middle - 1;
                }
            }
            return blockStarts[blockLow] + sampleLow;
        }

        public void ValidateAllBlocks()
        {
            ValidateAllBlocks(null);
        }

        /// <summary>
        /// Parses every block in order and discards the results, so any malformed block surfaces as
        /// an exception. The last block is left in the cache. Cancellation is polled before each
        /// block and once more after the loop.
        /// </summary>
        public void ValidateAllBlocks(Func<bool> cancellationRequested)
        {
            if (archive == null)
            {
                throw new ObjectDisposedException(nameof(ResultArchiveReader));
            }
            for (int block = 0; block < Manifest.Blocks.Count; block++)
            {
                if (cancellationRequested != null && cancellationRequested())
                {
                    throw new OperationCanceledException("Recording validation cancelled.");
                }
                LoadBlock(block);
            }
            if (cancellationRequested != null && cancellationRequested())
            {
                throw new OperationCanceledException("Recording validation cancelled.");
            }
        }

        /// <summary>
        /// Parses one block and installs it as the cache. The cache fields change only after every
        /// check passes, so a failing block leaves the block cached before it untouched. Truncated
        /// data makes the BinaryReader reads throw.
        /// </summary>
        private void LoadBlock(int index)
        {
            var bytes = ArchiveSafety.ReadBytes(ArchiveSafety.Required(archive, ResultArchiveWriter.BlockName(index)), ResultArchiveWriter.MaxBlockBytes);
            var blockLimit = Manifest.Blocks[index].SampleCount;
            var samples = new List<ResultSample>(blockLimit);
            // The decoder throws on invalid UTF-8 instead of substituting replacement characters,
            // and it writes no byte-order mark.
            var encoding = new UTF8Encoding(false, true);
            using (var memory = new MemoryStream(bytes, false))
            using (var reader = new BinaryReader(memory, encoding))
            {
                if (reader.ReadInt32() != ResultArchiveWriter.BlockMagic)
                {
                    throw new InvalidDataException("Unsupported sample block.");
                }
                // The -1 start lets the first sample at time 0 pass the strictly-increasing check.
                // Ordering across blocks is enforced through the manifest's first and last times.
                double previous = -1;
                for (int sample = 0; sample < blockLimit; sample++)
                {
                    var time = reader.ReadDouble();
                    // Times must be finite, non-negative and strictly increasing, the very first
                    // sample must be exactly 0, and no time may pass the duration by more than a
                    // small tolerance. For a duration of 100 the tolerance is max(1e-7, 1e-8) =
                    // 1e-7.
                    if (double.IsNaN(time) || double.IsInfinity(time) || time < 0 || time <= previous || (index == 0 && sample == 0 && time != 0) || time > Manifest.DurationSeconds + Math.Max(1e-7, Manifest.DurationSeconds * 1e-10))
                    {
                        throw new InvalidDataException("Invalid sample time.");
                    }
                    var values = new string[Manifest.Variables.Count];
                    for (int variable = 0; variable < values.Length; variable++)
                    {
                        // A length of -1 matches none of the branches below, so that value stays
                        // null. A length of 0 means an empty string.
                        var length = reader.ReadInt32();
                        // Rejecting lengths longer than the bytes left means ReadBytes can never
                        // return a short array that would then be decoded as if complete.
                        if (length < -1 || length > ResultArchiveWriter.MaxValueBytes || length > memory.Length - memory.Position)
                        {
                            throw new InvalidDataException("Invalid sample value length.");
                        }
                        if (length == 0)
                        {
                            values[variable] = string.Empty;
                        }
                        else if (length == 1)
                        {
                            byte value = reader.ReadByte();
                            // A lone byte above 127 is not valid UTF-8, so it goes through the
                            // strict decoder, which rejects it.
                            values[variable] = value < 128 ? AsciiValues[value] : encoding.GetString(new[] { value });
                        }
                        else if (length > 1)
                        {
                            values[variable] = encoding.GetString(reader.ReadBytes(length));
                        }
                    }
                    samples.Add(new ResultSample { TimeSeconds = time, Values = values });
                    previous = time;
                }
                // Bytes left over after the declared samples mean the block does not match its
                // layout.
                if (memory.Position != memory.Length)
                {
                    throw new InvalidDataException("Unexpected data in sample block.");
                }
                var block = Manifest.Blocks[index];
                // The parsed count and the first and last times must equal the manifest's index
                // exactly. samples[0] is safe because metadata validation requires at least one
                // sample per block.
                if (block.SampleCount != samples.Count || block.FirstTimeSeconds != samples[0].TimeSeconds || block.LastTimeSeconds != previous)
                {
                    throw new InvalidDataException("Sample block does not match its index.");
                }
                if (index == Manifest.Blocks.Count - 1 && Math.Abs(previous - Manifest.DurationSeconds) > Math.Max(1e-7, Manifest.DurationSeconds * 1e-10))
                {
                    throw new InvalidDataException("The final sample is missing.");
                }
            }
            cachedSamples = samples;
            cachedBlock = index;
        }

        /// <summary>
        /// Can be called more than once. When the archive exists, disposing it also closes the
        /// file, so the stream is only cleared. The separate branch covers a constructor failure
        /// after the file opened but before the archive was created. Manifest remains readable
        /// afterwards.
        /// </summary>
        public void Dispose()
        {
            if (archive != null)
            {
                archive.Dispose(); archive = null; file = null;
            }
            if (file != null) { file.Dispose(); file = null; }
            cachedSamples = null; blockStarts = null;
        }
    }

    internal static class ResultValidation
    {
        /// <summary>
        /// True when the value is a real number whose magnitude is at most the limit.
        /// </summary>
        private static bool Finite(float value, float limit)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= limit;
        }

        private static void ValidateFlyout(ResultFlyout value)
        {
            if (value == null)
            {
                return;
            }
            if ((value.FieldsCsv != null && value.FieldsCsv.Length > 16384) || (value.DecimalPlaces != null && value.DecimalPlaces.Length > 16384) || !Finite(value.FontSize, 200f) || value.FontSize < 0 || !Finite(value.OffsetX, 1e6f) || !Finite(value.OffsetY, 1e6f) || value.Padding < 0 || value.Padding > 100 || value.BackgroundOpacity < 0 || value.BackgroundOpacity > 255)
            {
                throw new InvalidDataException("Invalid stream flyout presentation.");
            }
        }

        /// <summary>
        /// Checks a manifest's format, identifiers, timing, collection sizes and the links between
        /// collections, throwing InvalidDataException at the first problem. When complete is true
        /// it also checks the sample block index against the sample count and the duration.
        /// </summary>
        internal static void ValidateMetadata(ResultManifest m, bool complete)
        {
            if (m == null || m.Format != "FENTEVIK.PlayerResult" || (m.Version != 1 && m.Version != 2 && m.Version != 3))
            {
                throw new InvalidDataException("Unsupported Player result format or version.");
            }
            if (!Guid.TryParse(m.ProjectId, out var projectId) || projectId == Guid.Empty || !Guid.TryParse(m.RunId, out var runId) || runId == Guid.Empty)
            {
                throw new InvalidDataException("Invalid project or run identifier.");
            }
            if (!string.IsNullOrEmpty(m.SourceStudySha256) && !ResultProvenance.IsHash(m.SourceStudySha256))
            {
                throw new InvalidDataException("Invalid source study checksum.");
            }
            if (!ArchiveSafety.Positive(m.StepSeconds) || !ArchiveSafety.Positive(m.DurationSeconds) || !ArchiveSafety.Positive(m.SampleIntervalSeconds))
            {
                throw new InvalidDataException("Invalid result timing.");
            }
            PlayerScriptPolicy.Validate(m.ScriptsIncluded, m.Scripts);
            if (m.RecordingData != null && !m.RecordingData.IsValid())
            {
                throw new InvalidDataException("Invalid recording data selection.");
            }
            if (m.Units == null || m.Connections == null || m.Variables == null || m.ConfiguredInputs == null || m.Events == null || m.Warnings == null || m.Blocks == null || m.Variables.Count > ResultArchiveWriter.MaxVariables || m.Units.Count > 10000 || m.Connections.Count > 50000 || m.Events.Count > 100000 || m.ConfiguredInputs.Count > 50000 || m.Blocks.Count > ResultArchiveWriter.MaxBlocks || (complete && (m.SampleCount < 2 || m.SampleCount > ResultArchiveWriter.SamplesPerBlock * ResultArchiveWriter.MaxBlocks)))
            {
                throw new InvalidDataException("Invalid result collection size.");
            }
            if (complete)
            {
                // Version 1 requires full blocks except the last. At 4 samples per block, 10
                // samples need (10 + 3) / 4 = 3 blocks holding 4, 4 and 2. Later versions allow
                // any block size from 1 to SamplesPerBlock.
                if (m.Version == 1 && m.Blocks.Count != (m.SampleCount + ResultArchiveWriter.SamplesPerBlock - 1) / ResultArchiveWriter.SamplesPerBlock)
                {
                    throw new InvalidDataException("Invalid sample block index.");
                }
                double previousLast = -1;
                long samples = 0;
                for (int i = 0; i < m.Blocks.Count; i++)
                {
                    var b = m.Blocks[i];
                    var maximum = Math.Min(ResultArchiveWriter.SamplesPerBlock, m.SampleCount - (i * ResultArchiveWriter.SamplesPerBlock));
                    // Blocks must have finite times, never run backwards, and start strictly after
                    // the previous block ends; the first block must start at 0. maximum is used
                    // only for version 1, and it can be negative for other versions.
                    if (b == null || b.SampleCount < 1 || b.SampleCount > ResultArchiveWriter.SamplesPerBlock || (m.Version == 1 && b.SampleCount != maximum) || double.IsNaN(b.FirstTimeSeconds) || double.IsInfinity(b.FirstTimeSeconds) || double.IsNaN(b.LastTimeSeconds) || double.IsInfinity(b.LastTimeSeconds) || b.FirstTimeSeconds <= previousLast || b.LastTimeSeconds < b.FirstTimeSeconds || (i == 0 && b.FirstTimeSeconds != 0))
                    {
                        throw new InvalidDataException("Invalid sample block times.");
                    }
                    previousLast = b.LastTimeSeconds;
                    samples += b.SampleCount;
                }
                // The block counts must add up to SampleCount, and the last block must end at the
                // duration within the same tolerance that LoadBlock uses.
                if (samples != m.SampleCount || Math.Abs(previousLast - m.DurationSeconds) > Math.Max(1e-7, m.DurationSeconds * 1e-10))
                {
                    throw new InvalidDataException("The final sample is missing.");
                }
            }
            if (m.Presentation != null)
            {
                var p = m.Presentation;
                if (p.GridSize < 0 || p.GridSize > 1000 || !Finite(p.Zoom, 16f) || p.Zoom < 0)
                {
                    throw new InvalidDataException("Invalid flowsheet presentation.");
                }
                ValidateFlyout(p.Flyout);
            }
            var units = new HashSet<string>(StringComparer.Ordinal);
            foreach (var u in m.Units)
            {
                if (u == null || string.IsNullOrWhiteSpace(u.Id) || !units.Add(u.Id)) throw new InvalidDataException("Invalid or duplicate unit.");
                if ((u.Name != null && u.Name.Length > 1024) || (u.ModelKey != null && u.ModelKey.Length > 1024) || (u.ShapeKey != null && u.ShapeKey.Length > 1024) || !Finite(u.LabelFontSize, 200f) || u.LabelFontSize < 0 || (u.ImageBase64 != null && u.ImageBase64.Length > 1400000) || float.IsNaN(u.IconScale) || float.IsInfinity(u.IconScale) || u.IconScale < 0 || u.IconScale > 16f || u.Ports == null || u.Ports.Count > 256 || u.Ports.Any(p => p == null || (p.Name != null && p.Name.Length > 256) || (p.Direction != null && p.Direction.Length > 64)) || !Finite(u.X, 1e6f) || !Finite(u.Y, 1e6f) || !Finite(u.Width, 1e6f) || !Finite(u.Height, 1e6f)) throw new InvalidDataException("Invalid or duplicate unit.");
            }
            // Connection and tag identifiers go into one set that already holds the unit
            // identifiers, so no connection or tag may reuse the identifier of a unit or of any
            // other item.
            var items = new HashSet<string>(units, StringComparer.Ordinal);
            foreach (var c in m.Connections)
            {
                // A connection must start at a known unit; its target unit is optional, but if one
                // is given it must exist.
                if (c == null || string.IsNullOrWhiteSpace(c.Id) || !items.Add(c.Id) || (c.Name != null && c.Name.Length > 1024) || (c.FromPort != null && c.FromPort.Length > 256) || (c.ToPort != null && c.ToPort.Length > 256) || !units.Contains(c.FromUnitId ?? "") || (!string.IsNullOrEmpty(c.ToUnitId) && !units.Contains(c.ToUnitId))) throw new InvalidDataException("Invalid or duplicate connection.");
                ValidateFlyout(c.Flyout);
                if ((c.LineWeight != null && c.LineWeight.Length > 64) || (c.LineStyle != null && c.LineStyle.Length > 64)) throw new InvalidDataException("Invalid stream visual style.");
                if (c.Points == null || c.Points.Count > 10000 || c.Points.Any(p => p == null || float.IsNaN(p.X) || float.IsInfinity(p.X) || float.IsNaN(p.Y) || float.IsInfinity(p.Y) || Math.Abs(p.X) > 1e6f || Math.Abs(p.Y) > 1e6f)) throw new InvalidDataException("Invalid connection geometry.");
            }
            var variableIds = new HashSet<string>(StringComparer.Ordinal);
            // Tags are accepted only from version 3 on. An empty Tags list is allowed for every
            // version, but a null one is not.
            if (m.Tags == null || m.Tags.Count > 100000 || (m.Tags.Count > 0 && m.Version < 3)) throw new InvalidDataException("Invalid tag collection or result version.");
            foreach (var t in m.Tags)
            {
                if (t == null || string.IsNullOrWhiteSpace(t.Id) || t.Id.Length > 1024 || !items.Add(t.Id) || string.IsNullOrWhiteSpace(t.Name) || t.Name.Length > 1024 || (t.Alias != null && t.Alias.Length > 1024) || string.IsNullOrWhiteSpace(t.Type) || t.Type.Length > 256) throw new InvalidDataException("Invalid or duplicate recorded tag.");
            }
            foreach (var v in m.Variables)
            {
                // Variable identifiers are unique among variables only. Each variable's owner must
                // be a known unit, connection or tag, and SamplePattern must be null or one of the
                // listed names.
                if (v == null || string.IsNullOrWhiteSpace(v.Id) || v.Id.Length > 1024 || (v.Name != null && v.Name.Length > 1024) || (v.Unit != null && v.Unit.Length > 256) || (v.Kind != null && v.Kind.Length > 64) || !variableIds.Add(v.Id) || !items.Contains(v.OwnerId ?? "") || (v.SamplePattern != null && v.SamplePattern != "Unavailable" && v.SamplePattern != "ChangedWithGaps" && v.SamplePattern != "UnchangedWithGaps" && v.SamplePattern != "Changed" && v.SamplePattern != "Unchanged")) throw new InvalidDataException("Invalid variable identifier or owner.");
            }
            var configuredIds = new HashSet<string>(StringComparer.Ordinal);
            // Duplicate variable identifiers were rejected above, so ToDictionary cannot throw
            // here.
            var variablesById = m.Variables.ToDictionary(v => v.Id, StringComparer.Ordinal);
            foreach (var t in m.Tags)
            {
                // Each tag needs a variable named after the tag's identifier plus "/value", owned
                // by the tag and of kind Tag.
                if (!variablesById.TryGetValue(t.Id + "/value", out var value) || value.OwnerId != t.Id || value.Kind != "Tag")
                {
                    throw new InvalidDataException("Recorded tag has no sampled value.");
                }
            }
            foreach (var input in m.ConfiguredInputs)
            {
                // An input may share an identifier with a variable only if that variable has the
                // same owner and is of kind Input, with case ignored. The input value is limited
                // to 16384 UTF-8 bytes.
                if (input == null || string.IsNullOrWhiteSpace(input.Id) || input.Id.Length > 1024 || !configuredIds.Add(input.Id) || !items.Contains(input.OwnerId ?? "") || (input.Name != null && input.Name.Length > 1024) || (input.Unit != null && input.Unit.Length > 256) || (input.Value != null && Encoding.UTF8.GetByteCount(input.Value) > 16384) || (variablesById.TryGetValue(input.Id, out var variable) && (variable.OwnerId != input.OwnerId || !string.Equals(variable.Kind, "Input", StringComparison.OrdinalIgnoreCase))))
                    throw new InvalidDataException("Invalid configured input identifier, owner or value.");
            }
            foreach (var e in m.Events)
            {
                if (e == null || double.IsNaN(e.TimeSeconds) || double.IsInfinity(e.TimeSeconds) || e.TimeSeconds < 0 || e.TimeSeconds > m.DurationSeconds)
                    throw new InvalidDataException("Invalid result event.");
            }
        }
    }
}
