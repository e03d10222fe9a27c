/*
 * Wraps the HTTP API of a remote playback server for sign-in, run submission and status, result
 * and recording transfer, and storage management. Every call goes through CreateRequest, which
 * resolves a route against the base URI and adds the session token, and then through SendJsonAsync
 * or DownloadFileAsync, which apply a per-call timeout, bound the size of what is read and map
 * failures to ApiException or InvalidDataException. Each JSON reply is checked by a Validate
 * helper before it is returned, so callers receive only metadata that passed those checks. A
 * single HttpClient is shared by all calls and released by Dispose.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using FENTEVIK.Exchange;
using App.Strings;
using System.Runtime.CompilerServices;

namespace App.Results
{
    internal sealed class ExchangeClient : IDisposable
    {
        /// <summary>
        /// Upper bound for snapshots, results and recordings in either direction: 62914560 is 60 ×
        /// 1024 × 1024, so 60 MiB.
        /// </summary>
        internal const long MaxFileBytes = 62914560L;
        string serverUrl;
        /// <summary>
        /// Holds the normalized server URL with its trailing slash removed; baseUri is the same URL
        /// with exactly one slash added back.
        /// </summary>
        public string Server { get => serverUrl; private set => serverUrl = value; }
        private readonly HttpClient client;
        private readonly Uri baseUri;
        /// <summary>
        /// The 1048576 character limit matches the 1 MiB byte cap that SendJsonAsync puts on
        /// response bodies.
        /// </summary>
        private readonly JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 1048576 };

        public ExchangeClient(Uri server)
        {
            if (!server.IsAbsoluteUri || server.UserInfo != "" || server.Query != "" || server.Fragment != ""
                || (server.Scheme != Uri.UriSchemeHttps && (!(server.Scheme == Uri.UriSchemeHttp) || !server.IsLoopback)))
            { throw new ArgumentException("Invalid playback server URL."); }
            Server = server.AbsoluteUri.TrimEnd('/'); baseUri = new Uri(Server + "/");
            // Redirects, cookies and default credentials are all turned off, so each request
            // carries only what CreateRequest sets. The client timeout is infinite because
            // CreateTimeout gives each call its own deadline.
            client = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false, UseDefaultCredentials = false })
            { Timeout = Timeout.InfiniteTimeSpan };
            client.DefaultRequestHeaders.UserAgent.ParseAdd("FENTEVIK.Player/0.9.0");
        }

        public async Task<ProcessingLimits> ProcessingLimits(AuthSession session, CancellationToken token)
        {
            using(var request = CreateRequest(HttpMethod.Get, "api/player/v1/processing-limits", session))
            {
                var limits = await SendJsonAsync<ProcessingLimits>(request, 15, token).ConfigureAwait(false);
                if(limits == null) throw new InvalidDataException("Processing limits request failed.");
                // The deserialized limits must pass their own Validate before they are handed
                // back. A null body is reported as a failed request.
                limits.Validate(); return limits;
            }
        }

        public async Task<AuthSession> SignIn(string login, string password, CancellationToken token)
        {
            using(var request = CreateRequest(HttpMethod.Post, "api/player/v1/session", null))
            {
                // The credentials are sent as JSON together with the fixed client kind "player".
                request.Content = new StringContent(serializer.Serialize(new Credentials<string,string,string>(login, password, "player")), Encoding.UTF8, "application/json");
                var session = await SendJsonAsync<AuthSession>(request, 30, token).ConfigureAwait(false);
                // An access token that contains CR or LF is rejected, because CreateRequest copies
                // it into the Authorization header of every later request.
                if(session == null || !session.Valid || session.access_token.IndexOfAny(new []{'\r','\n'}) >= 0)
                    throw new InvalidDataException("Authentication response is invalid.");
                return session;
            }
        }

        public async Task SignOut(AuthSession session, CancellationToken token)
        {
            using(var request = CreateRequest(HttpMethod.Delete, "api/player/v1/session", session))
            using(var cts = CreateTimeout(token, 30))
            using(var response = await client.SendAsync(request, cts.Token).ConfigureAwait(false))
                EnsureSuccess(response);
        }

        public async Task<bool> CheckConnection(AuthSession session, CancellationToken token)
        {
            using (var request = CreateRequest(HttpMethod.Get, "api/player/v1/connection/check", session))
            {
                var result = await SendJsonAsync<OnlineState>(request, 8, token).ConfigureAwait(false);
                // A null result or a false flag both yield false. HTTP errors still throw from
                // SendJsonAsync rather than returning false.
                return result?.online == true;
            }
        }

        public async Task<AuthSession> Guest(string key, CancellationToken token)
        {
            using(var request = CreateRequest(HttpMethod.Post, "api/player/v1/guest-session", null))
            {
                request.Content = new StringContent(serializer.Serialize(new InstallationKey<string>(key)), Encoding.UTF8, "application/json");
                var session = await SendJsonAsync<AuthSession>(request, 30, token).ConfigureAwait(false);
                // Besides the general validity check, the session must be marked as a guest user.
                if(session == null || !session.Valid || !session.user.is_guest)
                    throw new InvalidDataException("Guest authentication response is invalid.");
                return session;
            }
        }

        public async Task<RemoteRun> Submit(AuthSession session, RunRecord run, string snapshot, CancellationToken token)
        {
            // Both checks run before the upload. The file must fit within 60 MiB, and its SHA-256
            // must still equal the hash recorded in the run when the snapshot was prepared.
            if(new FileInfo(snapshot).Length > MaxFileBytes) throw new InvalidDataException("Prepared snapshot is too large.");
            if(LocalStore.ComputeFileSha256(snapshot) != run.InputHash) throw new InvalidDataException("Prepared snapshot changed before submission.");
            using(var request = CreateRequest(HttpMethod.Post, "api/player/v1/runs", session))
            using(var stream = File.OpenRead(snapshot))
            {
                var content = new MultipartFormDataContent();
                request.Content = content;
                // The server receives the request id, project, hash and title as form fields next
                // to the snapshot stream.
                content.Add(new StringContent(run.RequestId), "client_request_id");
                content.Add(new StringContent(run.ProjectId), "project_id");
                content.Add(new StringContent(run.InputHash), "input_sha256");
                content.Add(new StringContent(run.Title), "title");
                content.Add(new StreamContent(stream), "snapshot", "snapshot.dpsrsnap");
                // The same RequestId is used both as the client_request_id form field and as the
                // Idempotency-Key header.
                request.Headers.Add("Idempotency-Key", run.RequestId);
                var result = await SendJsonAsync<RunEnvelope>(request, 300, token).ConfigureAwait(false);
                // ValidateRunStatus throws on a null run, so result.run is only read after the
                // returned run matches this local record.
                ValidateRunStatus(result?.run, run); return result.run;
            }
        }

        public async Task Remove(AuthSession session, RunRecord run, CancellationToken token)
        {
            // The run's RequestId must be a hyphenated GUID, and it is re-emitted in "D" form, so
            // only a canonical GUID reaches the route.
            Guid id; if(!Guid.TryParseExact(run.RequestId, "D", out id)) throw new InvalidDataException("Invalid remote run identifier.");
            using(var request = CreateRequest(HttpMethod.Delete, "api/player/v1/runs/" + id.ToString("D"), session))
            {
                var result = await SendJsonAsync<RemovalState>(request, 30, token).ConfigureAwait(false);
                if(result == null || !result.removed) throw new InvalidDataException("Remote run was not removed.");
            }
        }

        public async Task<StorageUsage> Storage(AuthSession session, CancellationToken token)
        {
            using(var request = CreateRequest(HttpMethod.Get, "api/player/v1/storage", session))
            {
                var result = await SendJsonAsync<StorageUsage>(request, 15, token).ConfigureAwait(false);
                ValidateStorage(result); return result;
            }
        }

        public async Task<FileListing> Files(AuthSession session, string cursor, CancellationToken token)
        {
            // A null cursor sends no query. Any other cursor is percent-encoded into the cursor
            // parameter.
            using(var request = CreateRequest(HttpMethod.Get, StringTable.StringAt1241() + (cursor == null ? "" : "?cursor=" + Uri.EscapeDataString(cursor)), session))
            {
                var result = await SendJsonAsync<FileListing>(request, 30, token).ConfigureAwait(false);
                // A page may carry at most 100 files, and the storage figures embedded in it must
                // pass ValidateStorage.
                if(result?.files == null || result.files.Count > 100)
                    throw new InvalidDataException(StringTable.StringAt1242());
                ValidateStorage(result.storage); return result;
            }
        }

        public async Task<StorageUsage> DeleteLibraryFile(AuthSession session, StoredFile file, CancellationToken token)
        {
            // The file id must be a hyphenated GUID, which is formatted back into the route the
            // same way as in Remove.
            Guid id; if(!Guid.TryParseExact(file.id, "D", out id)) throw new InvalidDataException(StringTable.StringAt1243());
            using(var request = CreateRequest(HttpMethod.Delete, "api/player/v1/recordings/" + id.ToString("D"), session))
            {
                var result = await SendJsonAsync<DeleteOutcome>(request, 30, token).ConfigureAwait(false);
                if(result == null || !result.deleted) throw new InvalidDataException(StringTable.StringAt1244());
                // On success the caller receives the storage figures the server reports after the
                // deletion.
                ValidateStorage(result.storage); return result.storage;
            }
        }

        public async Task<RecordingPage> Recordings(AuthSession session, string cursor, CancellationToken token)
        {
            using(var request = CreateRequest(HttpMethod.Get, "api/player/v1/recordings" + (String.IsNullOrEmpty(cursor) ? "" : "?cursor=" + Uri.EscapeDataString(cursor)), session))
            {
                var result = await SendJsonAsync<RecordingPage>(request, 30, token).ConfigureAwait(false);
                // A page holds at most 100 recordings and a cursor of at most 512 characters. A
                // null next_cursor passes, because null?.Length > 512 evaluates to false.
                if(result?.recordings == null || result.recordings.Count > 100 || result.next_cursor?.Length > 512)
                    throw new InvalidDataException("Recording response is invalid.");
                // Every recording is validated, and one bad item rejects the whole page.
                foreach(var item in result.recordings) ValidateRecording(item);
                return result;
            }
        }
        internal static void ValidateRecording(Recording recording)
        {
            if(recording == null) throw new InvalidDataException("Recording response is invalid.");
            ValidateId(recording.id);
            // Project and run ids may be in any GUID format that Guid.TryParse accepts. The size
            // must be from 1 byte to 60 MiB, and the hash must be exactly 64 hex digits. Using \z
            // instead of $ means a trailing newline is not accepted.
            Guid projectId, runId; if(!Guid.TryParse(recording.project_id, out projectId) || !Guid.TryParse(recording.run_id, out runId) || recording.size_bytes <= 0 || recording.size_bytes > MaxFileBytes
                || !System.Text.RegularExpressions.Regex.IsMatch(recording.sha256 ?? "", "\\A[0-9a-fA-F]{64}\\z"))
                    throw new InvalidDataException("Recording response is invalid."); 
        }
        public Task DownloadRecording(AuthSession session, Recording item, string path, CancellationToken token)
        {
            // The recording's own size and hash become the expected digest, so DownloadFileAsync
            // checks the file against them.
            ValidateRecording(item); return DownloadFileAsync(session, "api/player/v1/recordings/" + ValidateId(item.id) + "/download", new FileDigest { sha256 = item.sha256, size_bytes = item.size_bytes }, path, token);
        }
        public async Task<Recording> SaveRecording(AuthSession session, string path, string title, string projectId, string runId,
            string requestId, CancellationToken token)
        {
            // The file is size-checked first, and then it is hashed on the thread pool so the
            // caller's context is not blocked.
            if (new FileInfo(path).Length > MaxFileBytes) throw new InvalidDataException("Snapshot is too large.");
            string hash = await Task.Run(() => LocalStore.ComputeFileSha256(path), token).ConfigureAwait(false);
            using (var request = CreateRequest(HttpMethod.Post, "api/player/v1/recordings", session))
            using (var stream = File.OpenRead(path))
            {
                // The size comes from the opened stream and is later compared with the size_bytes
                // the server reports.
                long size = stream.Length;
                var content = new MultipartFormDataContent(); request.Content = content;
                content.Add(new StreamContent(stream), "snapshot", "snapshot.dpsrsnap");
                content.Add(new StringContent(title), "title"); content.Add(new StringContent(projectId), "project_id");
                content.Add(new StringContent(runId), "run_id"); content.Add(new StringContent(hash), "input_sha256");
                content.Add(new StringContent(requestId), "client_request_id");
                request.Headers.Add("Idempotency-Key", requestId);
                // ValidateRecording throws on a null envelope or recording before
                // envelope.recording is dereferenced below.
                var envelope = await SendJsonAsync<RecordingEnvelope>(request, 300, token).ConfigureAwait(false); ValidateRecording(envelope?.recording);
                Recording item = envelope.recording;
                // The stored recording must echo the project, run, hash and byte count that were
                // uploaded. Ids and hash are compared case-insensitively.
                if (!String.Equals(item.project_id, projectId, StringComparison.OrdinalIgnoreCase)
                    || !String.Equals(item.run_id, runId, StringComparison.OrdinalIgnoreCase)
                    || !String.Equals(item.sha256, hash, StringComparison.OrdinalIgnoreCase) || item.size_bytes != size)
                    throw new InvalidDataException("Recording response is invalid.");
                return item;
            }
        }
        public async Task ConfirmRecordingDownload(AuthSession session, Recording item, CancellationToken token)
        {
            ValidateRecording(item);
            // The recording id has already passed ValidateId inside ValidateRecording. Here it is
            // percent-encoded into the route.
            using (var request = CreateRequest(HttpMethod.Post, "api/player/v1/recordings/" + Uri.EscapeDataString(item.id) + "/download-confirmation", session))
            {
                request.Content = new StringContent(serializer.Serialize(new HashCheck<string>(item.sha256)), Encoding.UTF8, "application/json");
                var result = await SendJsonAsync<DeleteOutcome>(request, 30, token).ConfigureAwait(false);
                // Exactly one of deleted and retained must be true. The cases where both are true
                // and where both are false are rejected.
                if (result == null || result.deleted == result.retained || result.deleted && result.retained)
                    throw new InvalidDataException("Download confirmation response is invalid.");
                ValidateStorage(result.storage);
            }
        }
        private static void ValidateStorage(StorageUsage storage)
        {
            // Used bytes must lie between 0 and 1125899906842624 (2^50), and quota must be
            // positive. Available bytes must equal quota minus used, floored at zero. With quota
            // 100 and used 30 it must be 70; with used 120 it must be 0.
            if (storage == null || storage.used_bytes < 0 || storage.used_bytes > 1125899906842624L
                || storage.quota_bytes <= 0 || storage.available_bytes != Math.Max(0, storage.quota_bytes - storage.used_bytes))
                throw new InvalidDataException("Remote storage response is invalid.");
        }
        public async Task<StorageUsage> DeleteResult(AuthSession session, RunRecord run, CancellationToken token)
        {
            Guid id;
            // The id rule matches Remove, but this request targets only the run's result, not the
            // run itself.
            if (!Guid.TryParseExact(run.RequestId, "D", out id))
                throw new InvalidDataException("Invalid remote run identifier.");
            using (var request = CreateRequest(HttpMethod.Delete, "api/player/v1/runs/" + id.ToString("D") + "/result", session))
            {
                var result = await SendJsonAsync<DeleteOutcome>(request, 30, token).ConfigureAwait(false);
                if (result == null || !result.deleted)
                    throw new InvalidDataException("Remote result was not removed.");
                ValidateStorage(result.storage);
                return result.storage;
            }
        }

        public async Task<DeleteOutcome> ConfirmDownload(AuthSession session, RunRecord run, CancellationToken token)
        {
            Guid id;
            // A confirmation needs both a canonical GUID request id and the SHA-256 recorded when
            // the result was downloaded.
            if (!Guid.TryParseExact(run.RequestId, "D", out id)
                || String.IsNullOrWhiteSpace(run.DownloadedSha256))
                throw new InvalidDataException("Download confirmation request is invalid.");
            using (var request = CreateRequest(HttpMethod.Post, "api/player/v1/runs/"
                + id.ToString("D") + "/download-confirmation", session))
            {
                // The locally computed hash is sent so the server can compare it against the
                // result it stored.
                request.Content = new StringContent(serializer.Serialize(new HashCheck<string>(run.DownloadedSha256)), Encoding.UTF8, "application/json");
                var result = await SendJsonAsync<DeleteOutcome>(request, 30, token).ConfigureAwait(false);
                // This check matches ConfirmRecordingDownload. The full outcome is returned so the
                // caller can tell whether the server deleted or kept the result.
                if (result == null || result.deleted == result.retained || result.deleted && result.retained)
                    throw new InvalidDataException("Download confirmation response is invalid.");
                ValidateStorage(result.storage);
                return result;
            }
        }

        public async Task<RemoteRun> Status(AuthSession session, RunRecord run, CancellationToken token)
        {
            // Status uses the server-assigned id stored in run.Remote, not the client RequestId.
            using(var request = CreateRequest(HttpMethod.Get, "api/player/v1/runs/" + ValidateId(run.Remote.id), session))
            {
                var result = await SendJsonAsync<RunEnvelope>(request, 30, token).ConfigureAwait(false);
                ValidateRunStatus(result?.run, run); return result.run;
            }
        }

        public Task Download(AuthSession session, RunRecord run, string destination, CancellationToken token)
        {
            // The expected size and hash come from the result metadata of the last status reply.
            return DownloadFileAsync(session, "api/player/v1/runs/" + ValidateId(run.Remote.id) + "/result", run.Remote.result, destination, token);
        }

        async Task DownloadFileAsync(AuthSession session, string route, FileDigest expected, string destination, CancellationToken token)
        {
            // The metadata is checked before any network traffic, using the same size and hash
            // rules as ValidateRecording.
            if(expected == null || expected.size_bytes <= 0 || expected.size_bytes > MaxFileBytes || !System.Text.RegularExpressions.Regex.IsMatch(expected.sha256 ?? "", "\\A[0-9a-fA-F]{64}\\z"))
                throw new InvalidDataException("Result metadata is invalid."); 
            destination = Path.GetFullPath(destination);
            // An existing file or directory at the destination is never overwritten.
            if(File.Exists(destination) || Directory.Exists(destination)) throw new IOException("Result destination already exists.");
            // The staging file sits in the destination's directory, so the final File.Move stays
            // within one volume. Its random name avoids clashes with other downloads.
            string staging = Path.Combine(Path.GetDirectoryName(destination), ".result-" + Guid.NewGuid().ToString("N") + ".tmp");
            // This flag becomes true only after FileMode.CreateNew has made the staging file, so
            // the finally block deletes only a file this call created.
            bool created = false;
            try
            {
                using(var request = CreateRequest(HttpMethod.Get, route, session))
                using(var cts = CreateTimeout(token, 300))
                using(var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
                {
                    EnsureSuccess(response); var type = response.Content.Headers.ContentType?.MediaType;
                    // Only the three listed media types are accepted as result payloads.
                    if(type != "application/x-fentevik-result" && type != "application/vnd.fentevik.result+zip" && type != "application/x-zip-compressed") throw new InvalidDataException("Remote result has an unexpected media type.");
                    var length = response.Content.Headers.ContentLength;
                    // A missing Content-Length is allowed. In that case the byte count in the loop
                    // below is the only size check.
                    if(length.HasValue && length.Value != expected.size_bytes) throw new InvalidDataException("Remote result size does not match metadata.");
                    using(var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using(var output = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, true))
                    {
                        created = true; var buffer = new byte[81920]; long total = 0; int read;
                        while((read = await input.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0)
                        {
                            // Reading stops as soon as the running total passes the expected size
                            // or 60 MiB, so an oversized body is never fully written.
                            total += read; if(total > expected.size_bytes || total > MaxFileBytes) throw new InvalidDataException("Remote result exceeds expected size.");
                            await output.WriteAsync(buffer, 0, read, cts.Token).ConfigureAwait(false);
                        }
                        // A short body is caught here, after the stream ends.
                        if(total != expected.size_bytes) throw new InvalidDataException("Remote result size does not match metadata.");
                    }
                }
                // Hashing runs only after the using blocks have closed the staging file, so every
                // written byte is included.
                string actual = await Task.Run(() => LocalStore.ComputeFileSha256(staging), token).ConfigureAwait(false);
                if(!string.Equals(actual, expected.sha256, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Remote result hash does not match metadata.");
                // Cancellation is checked once more before the move. File.Move throws if the
                // destination has appeared in the meantime, and the finally block then removes the
                // staging file.
                token.ThrowIfCancellationRequested(); File.Move(staging, destination);
            }
            finally { if(created && File.Exists(staging)) File.Delete(staging); }
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string route, AuthSession session)
        {
            var request = new HttpRequestMessage(method, new Uri(baseUri, route));
            // With no session, the request carries no Authorization header. SignIn and Guest rely
            // on this.
            if(session != null) request.Headers.Authorization = new AuthenticationHeaderValue(StringTable.StringAt55(), session.access_token);
            return request;
        }

        async Task<T> SendJsonAsync<T>(HttpRequestMessage request, int seconds, CancellationToken token)
        {
            using(var cts = CreateTimeout(token, seconds))
            using(var response = await client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, cts.Token).ConfigureAwait(false))
            {
                // A failed response with a JSON body may carry a server message, which is tried
                // before the generic status mapping.
                if(!response.IsSuccessStatusCode && response.Content.Headers.ContentType?.MediaType == "application/json")
                {
                    using(var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using(var stream = new MemoryStream())
                    {
                        var buffer = new byte[1024]; int read;
                        while(stream.Length <= 8192 && (read = await input.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0) stream.Write(buffer, 0, read);
                        if(stream.Length <= 8192)
                        {
                            string message = null;
                            try
                            {
                                var values = serializer.Deserialize<Dictionary<string,object>>(Encoding.UTF8.GetString(stream.ToArray()));
                                // Only a string errorText field is used. Malformed JSON is
                                // swallowed by the two catch clauses below.
                                object value; if(values != null && values.TryGetValue("errorText", out value)) message = value as string;
                            }
                            catch(ArgumentException) { }
                            catch(InvalidOperationException) { }
                            // A message is surfaced only if it is non-blank and at most 1000
                            // characters. Otherwise EnsureSuccess reports the status code.
                            if(!string.IsNullOrWhiteSpace(message) && message.Length <= 1000) throw new ApiException((int)response.StatusCode, message);
                        }
                    }
                }
                EnsureSuccess(response);
                // A success response must still declare application/json before it is parsed.
                if(response.Content.Headers.ContentType?.MediaType != "application/json") throw new InvalidDataException("Remote response is not JSON.");
                using(var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) using(var stream = new MemoryStream())
                {
                    var buffer = new byte[8192]; int read;
                    while((read = await input.ReadAsync(buffer, 0, buffer.Length, cts.Token).ConfigureAwait(false)) > 0)
                    {
                        // The body is capped at 1 MiB before it is written to the buffer. One byte
                        // over throws without being stored.
                        if(stream.Length + read > 1048576) throw new InvalidDataException("Remote JSON response is too large.");
                        stream.Write(buffer, 0, read);
                    }
                    // The JSON is decoded as UTF-8 and deserialized into T. An empty or "null"
                    // body can produce null, which every caller checks.
                    return serializer.Deserialize<T>(Encoding.UTF8.GetString(stream.ToArray()));
                }
            }
        }

        static CancellationTokenSource CreateTimeout(CancellationToken token, int seconds)
        {
            // The linked source cancels when either the caller's token fires or the deadline
            // passes. Each caller disposes it with using.
            var source = CancellationTokenSource.CreateLinkedTokenSource(token);
            source.CancelAfter(TimeSpan.FromSeconds(seconds));
            return source;
        }
        private static string ValidateId(string id)
        {
            // An id must be 1 to 64 letters or digits, with single hyphens allowed only between
            // them. "ab-c" passes, but "-ab", "ab-" and "a--b" fail.
            if(!System.Text.RegularExpressions.Regex.IsMatch(id ?? "", @"\A(?=.{1,64}\z)[A-Za-z0-9](?:[A-Za-z0-9]|-(?=[A-Za-z0-9]))*\z")) throw new InvalidDataException("Remote item identifier is invalid.");
            return id;
        }

        internal static void ValidateRunStatus(RemoteRun remote, RunRecord run)
        {
            if(remote == null) throw new InvalidDataException("Remote run response is invalid.");
            ValidateId(remote.id);
            // The request id is compared exactly, while project and hash are compared
            // case-insensitively. The server id is compared only once run.Remote exists, so the
            // first reply after Submit may bring any valid id.
            if(remote.client_request_id != run.RequestId || !string.Equals(remote.project_id, run.ProjectId, StringComparison.OrdinalIgnoreCase)
                || !string.Equals(remote.input_sha256, run.InputHash, StringComparison.OrdinalIgnoreCase)
                || run.Remote != null && remote.id != run.Remote.id)
                    throw new InvalidDataException("Remote run identity does not match local snapshot."); 
            // The status must be one of six known values. Progress may be null or a finite number
            // from 0 to 100 inclusive, so NaN, -1 and 100.5 are rejected.
            if(Array.IndexOf(new string[]{"queued","running","result_ready","completed","failed","expired"},remote.status)>=0
                && (remote.progress==null || !double.IsNaN(remote.progress.Value) && !double.IsInfinity(remote.progress.Value)
                && !(remote.progress.Value<0) && !(remote.progress.Value>100))) return;
            throw new InvalidDataException("Remote run status is invalid.");
        }

        static void EnsureSuccess(HttpResponseMessage response)
        {
            if(response.IsSuccessStatusCode) return;
            int code = (int)response.StatusCode;
            string message;
            // A few status codes get fixed messages. Any other code is named in the text, so a 500
            // reads "Server request failed with HTTP 500."
            switch(code)
            {
            case 429: message = "Server is busy. Wait and try again."; break;
            case 409: message = "Remote result is not ready."; break;
            case 404: message = "Remote item was not found."; break;
            case 403: message = "Remote result belongs to another player."; break;
            case 401: message = "Sign-in expired or was revoked."; break;
            default: message = "Server request failed with HTTP " + code + "."; break;
            }
            throw new ApiException(code, message);
        }

        /// <summary>
        /// Disposing the client also releases the handler created in the constructor.
        /// </summary>
        public void Dispose() { client.Dispose(); }
    }
}
