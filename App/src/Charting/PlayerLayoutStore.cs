/*
 * Keeps a player layout as an XML entry inside a result archive. Serialize and Save cap the XML at
 * 32 MiB, and Read returns null when the archive has no layout entry. Save edits a copy of the
 * archive: it checks the run id, swaps the entry, reopens the copy to read its first and last
 * samples, and replaces the original only if its length and write time have not changed since the
 * start.
 */
using System;
using System.IO;
using System.Security;
using System.Xml;
using System.Xml.Serialization;
using App.Strings;
using FENTEVIK.Exchange;
using FENTEVIK.Player;

namespace Charting
{
    /// <summary>Layout persistence inside a result archive through a validated file replace.</summary>
    internal static class PlayerLayoutStore
    {
        private const string EntryPath = "player/layout.xml";
        /// <summary>
        /// 32 MiB, that is 32 × 1024 × 1024 bytes.
        /// </summary>
        private const int MaximumXmlBytes = 33554432;

        public static byte[] Serialize(PlayerLayout layout)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                new XmlSerializer(typeof(PlayerLayout)).Serialize(stream, layout);
                if (stream.Length > MaximumXmlBytes)
                    throw new InvalidDataException(StringTable.LayoutTooLarge());
                return stream.ToArray();
            }
        }

        public static PlayerLayout Read(string path)
        {
            // Sharing Read and Delete lets other readers, and a replace by Save, proceed while
            // this read is open.
            using (FileStream file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
            using (System.IO.Compression.ZipArchive archive = new System.IO.Compression.ZipArchive(file, System.IO.Compression.ZipArchiveMode.Read))
            {
                System.IO.Compression.ZipArchiveEntry entry = archive.GetEntry(EntryPath);
                if (entry == null)
                    return null;
                // The uncompressed entry length is checked before inflating, and
                // MaxCharactersInDocument bounds the parse itself.
                if (entry.Length > MaximumXmlBytes)
                    throw new InvalidDataException(StringTable.LayoutTooLarge());
                using (Stream source = entry.Open())
                using (XmlReader reader = XmlReader.Create(source, new XmlReaderSettings
                {
                    DtdProcessing = DtdProcessing.Prohibit,
                    XmlResolver = null,
                    MaxCharactersInDocument = MaximumXmlBytes
                }))
                    return (PlayerLayout)new XmlSerializer(typeof(PlayerLayout)).Deserialize(reader);
            }
        }

        public static void Save(string path, string runId, byte[] bytes)
        {
            if (bytes == null || bytes.Length > MaximumXmlBytes)
                throw new InvalidDataException(StringTable.LayoutSizeInvalid());
            string replacement = Path.Combine(Path.GetDirectoryName(Path.GetFullPath(path)), StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt92());
            // Length and write time are captured before copying, to detect another writer changing
            // the archive during the save.
            FileInfo state = new FileInfo(path);
            long length = state.Length;
            DateTime modified = state.LastWriteTimeUtc;
            if (state.IsReadOnly)
                throw new UnauthorizedAccessException(StringTable.ReadOnlyResult());
            try
            {
                File.Copy(path, replacement);
                using (ResultArchiveReader validate = new ResultArchiveReader(replacement))
                    if (validate.Manifest.RunId != runId)
                        throw new InvalidDataException(StringTable.SessionRunMismatch());
                using (System.IO.Compression.ZipArchive archive = System.IO.Compression.ZipFile.Open(replacement, System.IO.Compression.ZipArchiveMode.Update))
                {
                    // The old entry is deleted first because ZipArchive allows duplicate entry
                    // names.
                    System.IO.Compression.ZipArchiveEntry old = archive.GetEntry(EntryPath);
                    if (old != null)
                        old.Delete();
                    using (Stream entry = archive.CreateEntry(EntryPath, System.IO.Compression.CompressionLevel.Optimal).Open())
                        entry.Write(bytes, 0, bytes.Length);
                }
                using (ResultArchiveReader validate = new ResultArchiveReader(replacement))
                {
                    // Reading both ends checks that the rewritten archive still opens and decodes.
                    validate.ReadSample(0);
                    validate.ReadSample(validate.Manifest.SampleCount - 1);
                }
                state.Refresh();
                if (state.Length != length || state.LastWriteTimeUtc != modified)
                    throw new IOException(StringTable.ResultChangedDuringSave());
                // Only after every check passes does the copy take the original's place.
                File.Replace(replacement, path, null);
            }
            finally
            {
                if (File.Exists(replacement))
                    File.Delete(replacement);
            }
        }
    }
}
