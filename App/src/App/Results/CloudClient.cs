/*
 * Defines the JSON-shaped records exchanged with a remote run service, a local per-user record of
 * each submitted run, and a LocalStore that keeps session, guest key and run lists on disk. Every
 * stored object is serialized to JSON, encrypted with the Windows data protection API for the
 * current user, and written through a uniquely named temporary file that then replaces or becomes
 * the target. Per-user data sits in a directory named by a SHA-256 hash of server and user, and
 * each run gets a subdirectory named from its parsed request GUID. Downloaded results go into one
 * fixed folder under the user's personal documents folder, and only after their path passes
 * validation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using App.Strings;
namespace App.Results
{
    sealed class UserProfile { public string id { get; set; } public string display_name { get; set; } public bool is_guest { get; set; } }
    sealed class OnlineState { public bool online { get; set; } }
    /// <summary>
    /// A session counts as valid only when it has a user id, a non-empty token of at most 4096
    /// characters, a token type equal to a fixed table string, and an expiry that parses and is
    /// still in the future; an unparseable expires_at makes it invalid.
    /// </summary>
    sealed class AuthSession { public string access_token { get; set; } public string token_type { get; set; } public string expires_at { get; set; } public UserProfile user { get; set; } public bool Valid => user != null && !string.IsNullOrEmpty(user.id) && !string.IsNullOrEmpty(access_token) && access_token.Length <= 4096 && token_type == StringTable.StringAt55() && DateTimeOffset.TryParse(expires_at, out var expires) && expires > DateTimeOffset.UtcNow; }
    sealed class FileDigest { public string sha256 { get; set; } public long size_bytes { get; set; } }
    sealed class RemoteRun { public string id { get; set; } public string client_request_id { get; set; } public string project_id { get; set; } public string input_sha256 { get; set; } public string status { get; set; } public double? progress { get; set; } public string message { get; set; } public FileDigest result { get; set; } public bool result_deleted { get; set; } public bool keep_results_online { get; set; } }
    sealed class RunEnvelope { public RemoteRun run { get; set; } }
    sealed class RemovalState { public bool removed { get; set; } }
    sealed class StorageUsage { public long used_bytes { get; set; } public long quota_bytes { get; set; } public long available_bytes { get; set; } public long projects_bytes { get; set; } public long results_bytes { get; set; } public long library_bytes { get; set; } public bool shared_guest { get; set; } }
    sealed class DeleteOutcome { public bool deleted { get; set; } public bool retained { get; set; } public StorageUsage storage { get; set; } }
    sealed class StoredFile { public string id { get; set; } public string request_id { get; set; } public string title { get; set; } public string kind { get; set; } public long size_bytes { get; set; } }
    sealed class FileListing { public List<StoredFile> files { get; set; } public string next_cursor { get; set; } public StorageUsage storage { get; set; } }
    sealed class RunRecord
    {
        public string RequestId { get; set; }
        public string Title { get; set; }
        public string FileName { get; set; }
        public string Description { get; set; }
        public string ProjectId { get; set; }
        public string InputHash { get; set; }
        public bool RequireSourceHash { get; set; }
        public bool RequireTagHistory { get; set; }
        public string SubmittedUtc { get; set; }
        public RemoteRun Remote { get; set; }
        public string Transfer { get; set; }
        public string Error { get; set; }
        public string ResultFile { get; set; }
        public string ResultRunId { get; set; }
        public string LocalResultPath { get; set; }
        public string DownloadedSha256 { get; set; }
        public bool ReceiptPending { get; set; }
        public string ReceiptError { get; set; }
        public bool DownloadSuppressed { get; set; }
        public bool AutoOpen { get; set; }
        public bool Opened { get; set; }
        /// <summary>
        /// A non-empty Transfer overrides everything, and a missing Remote gives a fixed label.
        /// Otherwise Remote.status is mapped, with two statuses sharing one label and one status
        /// split further by ReceiptPending and then by whether ResultFile is null. Any other status
        /// falls to a default label.
        /// </summary>
        public string Status => string.IsNullOrEmpty(Transfer) ? Remote != null ? (Remote.status == StringTable.StringAt60() || Remote.status == StringTable.StringAt61() ? StringTable.StringAt80() : Remote.status == StringTable.StringAt62() ? StringTable.StringAt79() : Remote.status == StringTable.StringAt63() ? (ReceiptPending ? StringTable.StringAt78() : (ResultFile == null ? StringTable.StringAt76() : StringTable.StringAt77())) : (Remote.status == StringTable.StringAt65() ? StringTable.StringAt75() : StringTable.StringAt74())) : StringTable.StringAt81() : Transfer;
    }
    sealed class SavedSession { public string Server { get; set; } public AuthSession Session { get; set; } }
    sealed class RunStore { public List<RunRecord> Runs { get; set; } = new List<RunRecord>(); }
    sealed class ApiException : Exception { public int StatusCode { get; private set; } public ApiException(int code, string message) : base(message) { StatusCode = code; } }
    sealed class LocalStore
    {
        readonly string root;
        /// <summary>
        /// Serialized JSON is capped at 4 MiB (4,194,304 characters), and ReadProtected separately
        /// rejects stored files above the same byte count.
        /// </summary>
        readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
        /// <summary>
        /// The root is made absolute once, so every path built from it is absolute, and it is
        /// created before any read or write.
        /// </summary>
        public LocalStore(string directory) { root = Path.GetFullPath(directory); Directory.CreateDirectory(root); }
        /// <summary>
        /// The file is streamed through SHA-256, and the 32-byte digest is rendered with
        /// BitConverter's hex form, passed through the Replace, then lowercased; HashText and
        /// GuestKey use the same rendering.
        /// </summary>
        internal static string ComputeFileSha256(string path) { using (FileStream stream = File.OpenRead(path)) using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(stream)).Replace(StringTable.StringAt17(), StringTable.StringAt23()).ToLowerInvariant(); }
        static string HashText(string text) { using (SHA256 sha = SHA256.Create()) return BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace(StringTable.StringAt17(), StringTable.StringAt23()).ToLowerInvariant(); }
        /// <summary>
        /// Hashing server, separator and user gives a fixed-length directory name, so no character
        /// of either input reaches the file system path.
        /// </summary>
        string UserDirectory(string server, string user) => Path.Combine(root, HashText(server + StringTable.StringAt82() + user));
        /// <summary>
        /// The request id must parse exactly in the table's GUID format or InvalidDataException is
        /// thrown; the directory name is rebuilt from the parsed Guid rather than the raw string.
        /// </summary>
        public string RunDirectory(string server, string user, string requestId) { Guid id; if (!Guid.TryParseExact(requestId, StringTable.StringAt83(), out id)) throw new InvalidDataException(StringTable.StringAt84()); string directory = Path.Combine(UserDirectory(server, user), id.ToString(StringTable.StringAt83())); Directory.CreateDirectory(directory); return directory; }
        public SavedSession LoadSession() => ReadProtected<SavedSession>(Path.Combine(root, StringTable.StringAt85()));
        public void SaveSession(SavedSession session) => WriteProtected(Path.Combine(root, StringTable.StringAt85()), session);
        /// <summary>
        /// Recomputed on each access and normalized by GetFullPath, so it compares directly against
        /// the parent directory in ValidateLocalResultPath.
        /// </summary>
        public string DownloadsDirectory => Path.GetFullPath(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), StringTable.StringAt12(), StringTable.StringAt86()));
        public string NewResultPath(string title, string runId)
        {
            // Each invalid file-name character becomes '_', then surrounding whitespace and
            // trailing dots are removed; for example "a/b." becomes "a_b".
            string name = new string((title ?? StringTable.StringAt87()).Select(c => Path.GetInvalidFileNameChars().Contains(c) ? '_' : c).ToArray()).Trim().TrimEnd('.');
            // The title part is kept to at most 70 characters.
            if (name.Length > 70) name = name.Substring(0, 70);
            // A title such as "..." trims to nothing, so the fallback name is used.
            if (name.Length == 0) name = StringTable.StringAt87();
            // The run part keeps only letters and digits, at most 30 of them.
            string runPart = new string((runId ?? StringTable.StringAt88()).Where(char.IsLetterOrDigit).Take(30).ToArray());
            Directory.CreateDirectory(DownloadsDirectory);
            // The first 8 characters of a fresh GUID keep two downloads with the same title, run
            // and timestamp apart; the extension is the one ValidateLocalResultPath demands.
            return Path.Combine(DownloadsDirectory, name + StringTable.StringAt89() + runPart + StringTable.StringAt90() + DateTime.Now.ToString(StringTable.StringAt91()) + StringTable.StringAt90() + Guid.NewGuid().ToString(StringTable.StringAt18()).Substring(0, 8) + StringTable.StringAt92());
        }

        public string ValidateLocalResultPath(string path)
        {
            string fullPath = Path.GetFullPath(path);
            // The file must sit directly in DownloadsDirectory (compared case-insensitively, so
            // subfolders fail) and carry the required extension.
            if (!string.Equals(Path.GetDirectoryName(fullPath), DownloadsDirectory, StringComparison.OrdinalIgnoreCase) || !string.Equals(Path.GetExtension(fullPath), StringTable.StringAt92(), StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException(StringTable.StringAt93());
            return fullPath;
        }
        public void PersistDownloadedFile(string source, string destination)
        {
            destination = ValidateLocalResultPath(destination);
            // The partial file sits beside the destination with a unique name, so the final Move
            // stays within one directory.
            string partial = destination + StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt95();
            try
            {
                File.Copy(source, partial, false);
                // Flushing to disk before the rename means the destination name appears only once
                // the data has been written out.
                using (FileStream stream = new FileStream(partial, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) stream.Flush(true);
                // File.Move throws if the destination already exists, and the finally block then
                // removes the partial copy.
                File.Move(partial, destination);
            }
            finally { if (File.Exists(partial)) File.Delete(partial); }
        }
        public string GuestKey()
        {
            string keyPath = Path.Combine(root, StringTable.StringAt96());
            string key = ReadProtected<string>(keyPath);
            // A stored key is reused only when it reads back with exactly 64 characters; a missing
            // or wrong-length key is replaced.
            if (key != null && key.Length == 64) return key;
            byte[] bytes = new byte[32];
            using (RandomNumberGenerator rng = RandomNumberGenerator.Create()) rng.GetBytes(bytes);
            // The 32 random bytes are rendered the same way as the hashes, which yields the 64
            // characters checked above.
            key = BitConverter.ToString(bytes).Replace(StringTable.StringAt17(), StringTable.StringAt23()).ToLowerInvariant();
            WriteProtected(keyPath, key);
            return key;
        }
        /// <summary>
        /// A user with no saved run list gets an empty RunStore.
        /// </summary>
        public RunStore LoadRuns(string server, string user) => ReadProtected<RunStore>(Path.Combine(UserDirectory(server, user), StringTable.StringAt97())) ?? new RunStore();
        public void SaveRuns(string server, string user, RunStore runs) => WriteProtected(Path.Combine(UserDirectory(server, user), StringTable.StringAt97()), runs);
        /// <summary>
        /// A missing file returns null, the size is checked before reading, and the decrypted bytes
        /// are cleared even if deserialization throws.
        /// </summary>
        T ReadProtected<T>(string path) where T : class { if (!File.Exists(path)) return null; if (new FileInfo(path).Length > 4 * 1024 * 1024) throw new InvalidDataException(StringTable.StringAt98()); byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), null, DataProtectionScope.CurrentUser); try { return serializer.Deserialize<T>(Encoding.UTF8.GetString(plain)); } finally { Array.Clear(plain, 0, plain.Length); } }
        /// <summary>
        /// The plaintext is cleared right after encryption, and CreateNew on a unique temp name
        /// never overwrites another writer's temp file. File.Replace swaps in an existing target,
        /// otherwise Move is used, and any leftover temp is deleted.
        /// </summary>
        void WriteProtected(string path, object value) { Directory.CreateDirectory(Path.GetDirectoryName(path)); byte[] plain = Encoding.UTF8.GetBytes(serializer.Serialize(value)); byte[] encrypted; try { encrypted = ProtectedData.Protect(plain, null, DataProtectionScope.CurrentUser); } finally { Array.Clear(plain, 0, plain.Length); } string temp = path + StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt99(); try { using (FileStream stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(encrypted, 0, encrypted.Length); stream.Flush(true); } if (File.Exists(path)) File.Replace(temp, path, null); else File.Move(temp, path); } finally { if (File.Exists(temp)) File.Delete(temp); } }
    }
}
