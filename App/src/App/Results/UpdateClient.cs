/*
 * Decides whether an installed client may start by combining a signed-off HTTPS manifest check
 * with a locally stored, DPAPI-protected validation record, and downloads a verified installer
 * when a newer version is required. CheckForUpdateAsync fetches and validates the manifest, raises
 * the stored minimum version and falls back to GetUpdateDecision when the network path fails.
 * GetUpdateDecision works offline from the saved record alone, allowing starts for a fixed grace
 * period after the last successful check. Every record write goes through SaveValidationRecord,
 * which serializes writers with a named mutex and merges with the existing record so the required
 * version and timestamps only move forward.
 */
using System;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using App.Strings;
using FENTEVIK.Desktop;

namespace App.Results
{
    /// <summary>
    /// Owns one HttpClient for its lifetime, so callers must Dispose it; all state on disk lives
    /// under stateDirectory and is keyed by product.
    /// </summary>
    internal sealed class UpdateClient : IDisposable
    {
        /// <summary>
        /// Must agree with the offline_grace_days value that ValidateManifest insists on, which is
        /// 7.
        /// </summary>
        internal static readonly TimeSpan OfflineGracePeriod = TimeSpan.FromDays(7);
        /// <summary>
        /// 64 MiB; an upper bound on manifest.size_bytes and therefore on how many bytes
        /// DownloadInstallerAsync will write.
        /// </summary>
        internal const long MaxInstallerBytes = 64L * 1024L * 1024L;
        private readonly string product;
        private readonly string stateDirectory;
        private readonly string statePath;
        private readonly Version currentVersion;
        private readonly Func<DateTime> utcNow;
        private readonly HttpClient httpClient;
        private readonly JavaScriptSerializer serializer;

        /// <summary>
        /// The optional stateDirectory, handler and utcNow parameters replace the per-user folder,
        /// the default HTTP handler and the system clock respectively.
        /// </summary>
        internal UpdateClient(string product, Version currentVersion, string stateDirectory = null, HttpMessageHandler handler = null, Func<DateTime> utcNow = null)
        {
            // Caps JSON text at 64K characters, matching the 64 KiB byte cap applied while reading
            // the manifest body.
            serializer = new JavaScriptSerializer { MaxJsonLength = 64 * 1024 };
            // Only two product values are accepted; any other throws before any path or URL is
            // built from it.
            if (product != StringTable.StringAt13() && product != StringTable.StringAt216()) throw new ArgumentException(StringTable.StringAt218());
            this.product = product;
            this.currentVersion = currentVersion ?? throw new ArgumentNullException(StringTable.StringAt219());
            this.stateDirectory = stateDirectory ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringTable.StringAt12(), StringTable.StringAt220(), product);
            statePath = Path.Combine(this.stateDirectory, StringTable.StringAt221());
            this.utcNow = utcNow ?? (() => DateTime.UtcNow);
            // The default handler refuses redirects, cookies and ambient credentials, so a
            // response must come from the exact URL requested.
            var messageHandler = handler ?? new HttpClientHandler
            {
                AllowAutoRedirect = false,
                UseCookies = false,
                UseDefaultCredentials = false
            };
            // The client-wide timeout is disabled because each request links its own
            // CancellationTokenSource with a per-call deadline (15 seconds for the manifest, 3
            // minutes for the installer).
            httpClient = new HttpClient(messageHandler) { Timeout = Timeout.InfiniteTimeSpan };
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.StringAt222() + product + StringTable.StringAt223() + currentVersion);
        }

        private string ProductBaseUrl
        {
            get { return StringTable.StringAt224() + product; }
        }

        /// <summary>
        /// DPAPI entropy that includes the product, so a record saved for one product fails to
        /// unprotect for the other even under the same user.
        /// </summary>
        private byte[] ProtectionEntropy
        {
            get { return Encoding.UTF8.GetBytes(StringTable.StringAt225() + product + StringTable.StringAt226()); }
        }

        internal async Task<ClientUpdateDecision> CheckForUpdateAsync(CancellationToken cancellation)
        {
            FENTEVIK.Desktop.ClientUpdateManifest manifest = null;
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
            {
                try
                {
                    // The linked source cancels after 15 seconds or when the caller cancels,
                    // whichever comes first; the catch below tells the two apart.
                    timeout.CancelAfter(TimeSpan.FromSeconds(15));
                    using (var response = await httpClient.GetAsync(ProductBaseUrl + StringTable.StringAt1319(), HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        // Anything other than the one expected media type is treated as a failed
                        // check rather than parsed.
                        if (response.Content.Headers.ContentType == null || response.Content.Headers.ContentType.MediaType != StringTable.StringAt1214())
                            throw new InvalidDataException(StringTable.StringAt1320());
                        using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var buffer = new MemoryStream())
                        {
                            // Manifest is a small control document; do not let a compromised/misbehaving
                            // server make the pre-login path allocate unbounded memory.
                            var chunk = new byte[4096]; int read;
                            while ((read = await body.ReadAsync(chunk, 0, chunk.Length, timeout.Token).ConfigureAwait(false)) > 0)
                            {
                                // For example, 60 KiB already buffered plus a 4 KiB read reaches
                                // exactly 64 KiB and passes; one more byte throws.
                                if (buffer.Length + read > 64L * 1024L) throw new InvalidDataException(StringTable.StringAt1321());
                                buffer.Write(chunk, 0, read);
                            }
                            manifest = serializer.Deserialize<FENTEVIK.Desktop.ClientUpdateManifest>(Encoding.UTF8.GetString(buffer.ToArray()));
                        }
                    }

                    ValidateManifest(manifest);
                    FENTEVIK.Desktop.ClientValidationRecord previous = null;
                    // A missing or corrupt record is ignored here so a fresh, valid manifest can
                    // still establish a new record.
                    try { previous = LoadValidationRecord(); } catch { }
                    var required = new Version(manifest.version);
                    // The stored minimum never drops: if the record requires 2.3 and the server
                    // now says 2.1, 2.3 is kept.
                    if (previous != null && new Version(previous.RequiredVersion) > required) required = new Version(previous.RequiredVersion);
                    var now = utcNow();
                    var record = new FENTEVIK.Desktop.ClientValidationRecord { ValidatedUtc = now, SeenUtc = now, RequiredVersion = required.ToString() };
                    // Both timestamps are reset to now, restarting the offline grace window after
                    // a successful online check.
                    SaveValidationRecord(record);
                    // Re-read after saving because SaveValidationRecord may have merged in a
                    // higher RequiredVersion written concurrently by another process.
                    required = new Version(record.RequiredVersion);
                    var updateRequired = required > currentVersion;
                    return new FENTEVIK.Desktop.ClientUpdateDecision
                    {
                        Allowed = !updateRequired,
                        UpdateRequired = updateRequired,
                        Manifest = required == new Version(manifest.version) ? manifest : null,
                        OfflineRemaining = OfflineGracePeriod,
                        Message = updateRequired ? StringTable.StringAt215() + product + StringTable.StringAt497() + required + StringTable.StringAt1323() : StringTable.StringAt215() + product + StringTable.StringAt1322()
                    };
                }
                catch (OperationCanceledException)
                {
                    // Caller cancellation propagates; if only the 15-second timeout fired,
                    // execution falls through to the offline decision.
                    cancellation.ThrowIfCancellationRequested();
                }
                catch
                {
                    // Reached when the manifest parsed but a later step failed, such as
                    // validation, a bad version string or a failed save.
                    if (manifest != null)
                    {
                        try
                        {
                            ValidateManifest(manifest);
                            // A manifest that passes validation and is newer still forces an
                            // update, even though no record could be written.
                            if (new Version(manifest.version) > currentVersion)
                                return new FENTEVIK.Desktop.ClientUpdateDecision { UpdateRequired = true, Manifest = manifest, Message = StringTable.StringAt1324() };
                        }
                        catch { }
                    }
                }

                // Any network, parsing or validation failure without an update verdict ends up in
                // the offline, record-based decision.
                return GetUpdateDecision();
            }
        }

        internal async Task<string> DownloadInstallerAsync(FENTEVIK.Desktop.ClientUpdateManifest manifest, CancellationToken cancellation)
        {
            ValidateManifest(manifest);
            // Refuses to download anything not strictly newer than the running version.
            if (new Version(manifest.version) <= currentVersion)
                throw new InvalidDataException(StringTable.StringAt1325());

            // Unlike CheckForUpdateAsync, a corrupt record is not swallowed here, so the download
            // throws.
            var record = LoadValidationRecord();
            // A validated newer minimum blocks rollback.
            if (record != null && new Version(manifest.version) < new Version(record.RequiredVersion))
                throw new InvalidDataException(StringTable.StringAt1326());

            Directory.CreateDirectory(stateDirectory);
            // The final file name is derived from product and version, so a second download of the
            // same version overwrites the first.
            var installerPath = Path.Combine(stateDirectory, StringTable.StringAt222() + product + StringTable.StringAt17() + manifest.version + StringTable.StringAt1327());
            // The GUID temp file is not published until bytes and SHA-256 verify. This avoids
            // exposing or launching a corrupt installer when a download is interrupted.
            var tempPath = installerPath + StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt95();
            try
            {
                using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(cancellation))
                {
                    timeout.CancelAfter(TimeSpan.FromMinutes(3));
                    using (var response = await httpClient.GetAsync(manifest.installer_url, HttpCompletionOption.ResponseHeadersRead, timeout.Token).ConfigureAwait(false))
                    {
                        response.EnsureSuccessStatusCode();
                        var contentLength = response.Content.Headers.ContentLength;
                        // A declared length that differs from the manifest aborts before any body
                        // bytes are written; a missing header is allowed and caught by the byte
                        // count below.
                        if (contentLength.HasValue && contentLength.Value != manifest.size_bytes)
                            throw new InvalidDataException(StringTable.StringAt1328());

                        using (var body = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                        using (var output = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                        {
                            long total = 0;
                            var chunk = new byte[81920]; int read;
                            while ((read = await body.ReadAsync(chunk, 0, chunk.Length, timeout.Token).ConfigureAwait(false)) > 0)
                            {
                                total += read;
                                // Stops as soon as the running total exceeds the expected size, so
                                // an oversized body never fills the disk beyond size_bytes plus
                                // one chunk.
                                if (total > manifest.size_bytes) throw new InvalidDataException(StringTable.StringAt1328());
                                await output.WriteAsync(chunk, 0, read, timeout.Token).ConfigureAwait(false);
                            }
                            // A short body, such as one cut off early, is rejected even if the
                            // stream ended without an error.
                            if (total != manifest.size_bytes) throw new InvalidDataException(StringTable.StringAt1329());
                            // Forces the data to disk before the file is reopened for hashing.
                            output.Flush(true);
                        }
                    }
                }

                // An authenticated HTTPS manifest supplies the expected digest; this detects
                // accidental corruption and lets a bad mirror stop before a silent launch.
                using (var file = File.OpenRead(tempPath))
                using (var sha = SHA256.Create())
                {
                    // The digest is rendered as hex without separators and compared
                    // case-insensitively with the manifest value.
                    if (!string.Equals(BitConverter.ToString(sha.ComputeHash(file)).Replace(StringTable.StringAt17(), StringTable.StringAt23()), manifest.sha256, StringComparison.OrdinalIgnoreCase))
                        throw new InvalidDataException(StringTable.StringAt1330());
                    file.Position = 0;
                    using (var reader = new BinaryReader(file, Encoding.UTF8, true))
                    {
                        // A hash cannot identify the product. Keep this deliberately small: it is an
                        // additional tamper check, not a replacement for platform Authenticode/MSIX signing.
                        if (reader.ReadByte() != 77 || reader.ReadByte() != 90) throw new InvalidDataException(StringTable.StringAt1331());
                        // Reads a 32-bit offset stored at position 60; it must point at least past
                        // the first 64 bytes and leave room for a 4-byte signature.
                        file.Position = 60;
                        var peOffset = reader.ReadUInt32();
                        if (peOffset < 64 || peOffset > file.Length - 4) throw new InvalidDataException(StringTable.StringAt1332());
                        file.Position = peOffset;
                        if (reader.ReadUInt32() != 0x00004550) throw new InvalidDataException(StringTable.StringAt1332());
                    }
                }

                // Deleting first lets File.Move succeed, because Move will not overwrite an
                // existing file.
                if (File.Exists(installerPath)) File.Delete(installerPath);
                File.Move(tempPath, installerPath);
                return installerPath;
            }
            finally
            {
                // After a successful Move the temp file no longer exists, so this only removes
                // partial or rejected downloads.
                if (File.Exists(tempPath)) File.Delete(tempPath);
            }
        }

        private FENTEVIK.Desktop.ClientValidationRecord LoadValidationRecord()
        {
            if (!File.Exists(statePath)) return null;
            // Throws if the file was written by another user or for the other product, because of
            // the scope and entropy used.
            var plain = ProtectedData.Unprotect(File.ReadAllBytes(statePath), ProtectionEntropy, DataProtectionScope.CurrentUser);
            var record = serializer.Deserialize<FENTEVIK.Desktop.ClientValidationRecord>(Encoding.UTF8.GetString(plain));
            // Przechowywane dane są lokalne, lecz pole wersji musi pozostać wpisem manifestu
            // aplikacji: uszkodzony stan nie może podnieść minimum i zablokować launchera.
            if (record == null || !Version.TryParse(record.RequiredVersion, out _) || record.ValidatedUtc == default || record.SeenUtc < record.ValidatedUtc)
                throw new InvalidDataException(StringTable.StringAt227());
            return record;
        }

        /// <summary>
        /// Callers pass their own view of the record; this method may raise its fields in place
        /// before writing.
        /// </summary>
        private void SaveValidationRecord(FENTEVIK.Desktop.ClientValidationRecord record)
        {
            Directory.CreateDirectory(stateDirectory);
            string pathHash;
            // The mutex name comes from the SHA-256 of the upper-cased full state path, so every
            // process writing the same file, whatever the path casing, shares one lock.
            using (var sha = SHA256.Create())
                pathHash = BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(statePath).ToUpperInvariant()))).Replace(StringTable.StringAt17(), StringTable.StringAt23());
            using (var mutex = new Mutex(false, StringTable.StringAt228() + pathHash))
            {
                var acquired = false;
                try
                {
                    try { acquired = mutex.WaitOne(TimeSpan.FromSeconds(5)); }
                    catch (AbandonedMutexException) { acquired = true; }
                    if (!acquired) throw new IOException(StringTable.StringAt229());
                    FENTEVIK.Desktop.ClientValidationRecord existing = null;
                    // The merge reads the file only while holding the lock, so two launches cannot
                    // both write from a stale copy.
                    try { existing = LoadValidationRecord(); } catch { }
                    if (existing != null)
                    {
                        // Concurrent launches and failed files must never lower the required
                        // version or discard a later server check; keep the highest monotonic state.
                        if (new Version(existing.RequiredVersion) > new Version(record.RequiredVersion)) record.RequiredVersion = existing.RequiredVersion;
                        // Timestamps merge to the later value; for example, an existing
                        // ValidatedUtc of 10:00 beats an incoming 09:00.
                        if (existing.ValidatedUtc > record.ValidatedUtc) record.ValidatedUtc = existing.ValidatedUtc;
                        if (existing.SeenUtc > record.SeenUtc) record.SeenUtc = existing.SeenUtc;
                    }
                    var protectedBytes = ProtectedData.Protect(Encoding.UTF8.GetBytes(serializer.Serialize(record)), ProtectionEntropy, DataProtectionScope.CurrentUser);
                    // Writing to a unique temp file first means the real state file is only ever
                    // swapped whole.
                    var tempPath = statePath + StringTable.StringAt94() + Guid.NewGuid().ToString(StringTable.StringAt18()) + StringTable.StringAt99();
                    try
                    {
                        File.WriteAllBytes(tempPath, protectedBytes);
                        // Zapis tylko przez temp + replace nie pozostawia pustego stanu po przerwaniu.
                        if (File.Exists(statePath)) File.Replace(tempPath, statePath, null); else File.Move(tempPath, statePath);
                    }
                    finally { if (File.Exists(tempPath)) File.Delete(tempPath); }
                }
                finally { if (acquired) mutex.ReleaseMutex(); }
            }
        }

        private void ValidateManifest(FENTEVIK.Desktop.ClientUpdateManifest manifest)
        {
            Version parsedVersion;
            // Rejects a null manifest, the wrong format or product, a version that fails the
            // pattern or Version parsing, or an installer URL other than the one fixed location
            // under the product base.
            if (manifest == null || manifest.format != StringTable.StringAt230() || manifest.product != product ||
                !Regex.IsMatch(manifest.version ?? StringTable.StringAt23(), StringTable.StringAt231()) || !Version.TryParse(manifest.version, out parsedVersion) ||
                manifest.installer_url != ProductBaseUrl + StringTable.StringAt232() ||
                !Regex.IsMatch(manifest.sha256 ?? StringTable.StringAt23(), StringTable.StringAt43()) || manifest.size_bytes < 1024 || manifest.size_bytes > MaxInstallerBytes ||
                manifest.offline_grace_days != 7 ||
                !DateTime.TryParse(manifest.server_utc, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var serverUtc) ||
                Math.Abs((serverUtc.ToUniversalTime() - utcNow()).TotalHours) > 24)
                throw new InvalidDataException(StringTable.StringAt233());
        }

        /// <summary>
        /// Only the HttpClient needs releasing; it also disposes the handler passed to its
        /// constructor.
        /// </summary>
        public void Dispose()
        {
            httpClient.Dispose();
        }

        /// <summary>
        /// Uses no network; a missing record blocks the start because there has never been a
        /// successful online check.
        /// </summary>
        internal FENTEVIK.Desktop.ClientUpdateDecision GetUpdateDecision()
        {
            try
            {
                var record = LoadValidationRecord();
                var now = utcNow();
                if (record == null) return Blocked(StringTable.StringAt234());
                // A stored minimum above the running version forces an update regardless of the
                // grace period.
                if (new Version(record.RequiredVersion) > currentVersion)
                    return new FENTEVIK.Desktop.ClientUpdateDecision { UpdateRequired = true, Message = StringTable.StringAt235() };
                // A clock more than an hour behind the last seen start blocks; for example,
                // SeenUtc 12:00 with now 10:30 is blocked, 11:30 is not.
                if (now < record.SeenUtc.AddHours(-1)) return Blocked(StringTable.StringAt236());
                // Example: validated 3 days 6 hours ago leaves 3 days 18 hours; validated 7 days
                // or more ago leaves zero or less and blocks.
                var remaining = OfflineGracePeriod - (now - record.ValidatedUtc);
                if (remaining <= TimeSpan.Zero) return Blocked(StringTable.StringAt237());
                // Move SeenUtc forward on each successful offline start so shifting the
                // local clock backward cannot extend the grace period beyond the original
                // authenticated check.
                record.SeenUtc = now > record.SeenUtc ? now : record.SeenUtc;
                // Saving can raise RequiredVersion from a concurrent writer, which is why the
                // version test is repeated after it.
                SaveValidationRecord(record);
                if (new Version(record.RequiredVersion) > currentVersion)
                    return new FENTEVIK.Desktop.ClientUpdateDecision { UpdateRequired = true, Message = StringTable.StringAt235() };
                return new FENTEVIK.Desktop.ClientUpdateDecision
                {
                    Allowed = true,
                    Offline = true,
                    OfflineRemaining = remaining,
                    Message = StringTable.StringAt238() + Math.Max(1, (int)Math.Ceiling(remaining.TotalDays)) + StringTable.StringAt239()
                };
            }
            catch
            {
                // Any failure, including a corrupt or undecryptable record or a failed save,
                // blocks the start.
                return Blocked(StringTable.StringAt240());
            }
        }

        /// <summary>
        /// Sets only the message; all other decision properties keep their default values.
        /// </summary>
        private static FENTEVIK.Desktop.ClientUpdateDecision Blocked(string message)
        {
            return new FENTEVIK.Desktop.ClientUpdateDecision { Message = message };
        }
    }
}
