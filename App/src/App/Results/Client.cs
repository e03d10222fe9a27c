/*
 * Keeps one account's cloud simulation runs in step between local disk and a remote exchange
 * server. The constructor, SignIn and ContinueAsGuest set Session and load that account's Runs
 * from LocalStore, and SignOut drops them. Submit copies a project into a per-run snapshot and
 * uploads it. Poll, Retry and Open then refresh status, download and validate results against that
 * snapshot, confirm receipt to the server and launch the Player. The Busy flag keeps the public
 * operations from overlapping, changes are written through Save and announced through
 * StateChanged, and Dispose cancels the shared token that the server calls use.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Xml.Linq;
using FENTEVIK.Exchange;
using App.Strings;

namespace App.Results
{
    internal sealed class Client : IDisposable
    {
        /// <summary>
        /// Local persistence for the saved session, per-account run lists, per-run directories and
        /// published result files.
        /// </summary>
        readonly LocalStore store;
        readonly ExchangeClient exchange;
        bool disposed;
        /// <summary>
        /// Earliest UTC time at which a non-forced Poll does any work. SignIn resets it to MinValue
        /// so the first poll runs at once, and Poll pushes it 3 or 30 seconds ahead.
        /// </summary>
        DateTime nextPoll;
        /// <summary>
        /// Throttles the storage refresh at the end of Poll. GetStorage and a failed refresh move
        /// it 30 seconds ahead, and Load resets it to MinValue.
        /// </summary>
        DateTime storageRetryAfter;
        /// <summary>
        /// Cancelled only by Dispose. Passing its token to the exchange calls lets disposal abort
        /// requests that are still in flight.
        /// </summary>
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Backing delegate for StateChanged, kept as a field so Raise can invoke each subscriber
        /// on its own.
        /// </summary>
        Action stateChanged;
        public event Action StateChanged
        {
            add { stateChanged += value; }
            remove { stateChanged -= value; }
        }
        /// <summary>
        /// Null while signed out. Operations that reach the server call EnsureSignedIn, which also
        /// requires Session.Valid.
        /// </summary>
        public AuthSession Session { get; private set; }
        /// <summary>
        /// Newest first, because Submit inserts at index 0. Load and SignOut replace the list, and
        /// failed sign-ins and rejected sessions clear it.
        /// </summary>
        public List<RunRecord> Runs { get; private set; } = new List<RunRecord>();
        /// <summary>
        /// Set for the length of a mutating operation so that another one started across an await
        /// is refused or skipped.
        /// </summary>
        public bool Busy { get; private set; }
        public string Notice { get; private set; }
        public StorageUsage Storage { get; private set; }
        /// <summary>
        /// Gives the caller the downloads location from the local store.
        /// </summary>
        public string DownloadsDirectory => store.DownloadsDirectory;
        /// <summary>
        /// Prefers LocalResultPath, checked by the store. Otherwise ResultFile must be a bare name
        /// ending in .dps and is joined to the run directory. For example "out.dps" passes, but
        /// "sub\out.dps" fails because GetFileName returns "out.dps", which differs from the stored
        /// value.
        /// </summary>
        public string LocalResultFile(RunRecord run)
        {
            if(run?.ResultFile == null) return null;
            if(run.LocalResultPath != null)
                return store.ValidateLocalResultPath(run.LocalResultPath);
            if(Path.GetFileName(run.ResultFile) != run.ResultFile || !run.ResultFile.EndsWith(".dps", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Local result file name is invalid.");
            return Path.Combine(RunDirectory(run), run.ResultFile);
        }
        /// <summary>
        /// Refused while Busy because a transfer may still be writing or reading the file.
        /// </summary>
        public void DeleteLocalResult(RunRecord run)
        {
            if(Busy) throw new InvalidOperationException("Result transfer is still running.");
            string path = LocalResultFile(run);
            if(path == null) return;
            File.Delete(path);
            run.ResultFile = null;
            run.LocalResultPath = null;
            run.DownloadedSha256 = null;
            run.ReceiptPending = false;
            run.ReceiptError = null;
            // Setting DownloadSuppressed keeps Poll from downloading the same result again
            // automatically after the user deleted it.
            run.DownloadSuppressed = true;
            run.AutoOpen = false;
            Save();
            Raise();
        }
        /// <summary>
        /// Follows the server's cursor page by page, up to 100 pages, and gathers every returned
        /// file. Storage ends up holding the usage reported by the last page. The method does not
        /// set Busy, so it can run beside other operations.
        /// </summary>
        public async Task<List<StoredFile>> GetOnlineFiles()
        {
            EnsureSignedIn();
            var result = new List<StoredFile>();
            string cursor = null;
            bool reachedEnd = false;
            for(int page = 0; page < 100; page++)
            {
                FileListing response = await exchange.Files(Session, cursor, cancellation.Token);
                result.AddRange(response.files);
                Storage = response.storage;
                if(response.next_cursor == null)
                {
                    reachedEnd = true;
                    break;
                }
                // A repeated cursor would request the same page forever, so it is rejected. The
                // first request uses a null cursor, and a null next_cursor has already ended the
                // loop.
                if(response.next_cursor == cursor) throw new InvalidDataException("Online file server pagination cursor did not advance.");
                cursor = response.next_cursor;
            }
            // If 100 pages pass without a null cursor, the listing counts as incomplete and the
            // method throws instead of returning a partial list.
            if(!reachedEnd) throw new InvalidDataException("Online file server pagination did not reach a complete baseline.");
            Raise();
            return result;
        }
        /// <summary>
        /// Chooses the server call by file kind and mirrors the deletion onto any run with the same
        /// request id.
        /// </summary>
        public async Task DeleteOnlineFile(StoredFile file)
        {
            EnsureSignedIn();
            if(file == null) return;
            if(Busy) throw new InvalidOperationException("Server file management is still running.");
            Busy = true;
            Raise();
            try
            {
                // When no local run matches, a placeholder RunRecord that carries only the request
                // id is sent, so the server call can still identify the item.
                RunRecord linked = Runs.FirstOrDefault(a => a.RequestId == file.request_id);
                if(file.kind == "fentevik")
                    Storage = await exchange.DeleteLibraryFile(Session, file, cancellation.Token);
                else if(file.kind == "result")
                {
                    Storage = await exchange.DeleteResult(Session,
                        linked ?? new RunRecord { RequestId = file.request_id }, cancellation.Token);
                    // Marks the local copy of the remote state as deleted so that Poll and Open
                    // stop trying to download the result.
                    if(linked?.Remote != null)
                    {
                        linked.Remote.result_deleted = true;
                        linked.Remote.result = null;
                        linked.Remote.message = "Result deleted from storage.";
                        linked.AutoOpen = false;
                        linked.Transfer = null;
                        linked.Error = null;
                    }
                }
                else if(file.kind == "failed_log")
                {
                    // For a failed log the whole submission is removed, both on the server and
                    // from Runs.
                    await exchange.Remove(Session, linked ?? new RunRecord { RequestId = file.request_id }, cancellation.Token);
                    if(linked != null) Runs.Remove(linked);
                    // This path gets no usage back from the delete, so usage is fetched
                    // separately. A failed refresh only clears Storage and does not undo the
                    // delete.
                    try { Storage = await exchange.Storage(Session, cancellation.Token); }
                    catch { Storage = null; }
                }
                else
                    throw new InvalidDataException("Unknown server file type.");
                Save();
                Notice = "Server file deleted.";
            }
            catch(Exception exception)
            {
                Surface(exception, FindRun(file));
                // Surface has already set Notice. The caller still receives the mapped exception.
                throw ToUserException(exception);
            }
            finally
            {
                Busy = false;
                Raise();
            }
        }
        /// <summary>
        /// Matches by request id. It is used in the catch block, where the try block's linked
        /// variable is out of scope.
        /// </summary>
        RunRecord FindRun(StoredFile file) { return Runs.FirstOrDefault(a => a.RequestId == file.request_id); }
        public async Task<StorageUsage> GetStorage()
        {
            EnsureSignedIn();
            Storage = await exchange.Storage(Session, cancellation.Token);
            // A manual refresh also postpones Poll's automatic refresh by 30 seconds.
            storageRetryAfter = DateTime.UtcNow.AddSeconds(30);
            Raise();
            return Storage;
        }
        /// <summary>
        /// Ignores runs that are no longer in the current account's list, for example after a
        /// sign-out.
        /// </summary>
        public async Task DeleteOnlineResult(RunRecord run)
        {
            EnsureSignedIn();
            if(run == null || !Runs.Contains(run)) return;
            if(Busy) throw new InvalidOperationException("Server file management is still running.");
            Busy = true;
            Raise();
            try
            {
                Storage = await exchange.DeleteResult(Session, run, cancellation.Token);
                run.Remote.result_deleted = true;
                run.Remote.result = null;
                run.Remote.message = "Result deleted from storage.";
                run.AutoOpen = false;
                run.Transfer = null;
                run.Error = null;
                Save();
                Notice = "Online result deleted.";
            }
            catch(Exception exception)
            {
                Surface(exception, run);
                throw ToUserException(exception);
            }
            finally
            {
                Busy = false;
                Raise();
            }
        }
        public string Server => exchange.Server;
        public bool SignedIn => Session != null && Session.Valid;
        public bool IsGuest => SignedIn && Session.user.is_guest;
        public bool Connected { get; private set; }
        /// <summary>
        /// For example, a guest session shows "Server offline; guest", and being signed out shows
        /// only "Server connected" or "Server offline".
        /// </summary>
        public string ConnectionText => (Connected ? "Server connected" : "Server offline") +
            (SignedIn ? (IsGuest ? "; guest" : "; signed in as " + Session.user.display_name) : "");
        /// <summary>
        /// Skips the check while another check or a Busy operation is running. The session being
        /// tested is captured before the await, so the result can be matched against the session
        /// afterwards.
        /// </summary>
        public async Task CheckConnection()
        {
            if(disposed || checkingConnection || Busy) return;
            checkingConnection = true;
            AuthSession candidate = SignedIn ? Session : null;
            try
            {
                Connected = await exchange.CheckConnection(candidate, cancellation.Token);
            }
            catch(ApiException exception)
            {
                // A 401 or 403 reply means the server answered but refused the session. The server
                // therefore counts as connected, and the stale session is dropped. Without a
                // session, an API error means offline.
                Connected = candidate != null && (exception.StatusCode == 401 ||
                    exception.StatusCode == 403);
                // Clears state only if the session is still the one that was checked, so a sign-in
                // that finished during the await is not wiped.
                if(Connected && !Busy && Session == candidate)
                {
                    Session = null;
                    Storage = null;
                    Runs.Clear();
                    Notice = "Your session is no longer valid.";
                    // In-memory state is already cleared, so a failure to erase the saved session
                    // on disk is ignored.
                    try { store.SaveSession(null); }
                    catch(IOException) { }
                    catch(UnauthorizedAccessException) { }
                }
            }
            catch
            {
                // Any other failure, such as a network error, is treated as offline.
                Connected = false;
            }
            finally
            {
                checkingConnection = false;
                Raise();
            }
        }
        /// <summary>
        /// Unlike SignIn, this always saves the session for later use. A failure leaves Busy
        /// cleared and passes the exception up without clearing Session.
        /// </summary>
        public async Task ContinueAsGuest()
        {
            if(SignedIn) return;
            if(Busy) throw new InvalidOperationException("Another request is still running.");
            Busy = true;
            Raise();
            try
            {
                Session = await exchange.Guest(store.GuestKey(), cancellation.Token);
                Load();
                store.SaveSession(new SavedSession { Server = Server, Session = Session });
                Connected = true; Notice = "Continuing as guest.";
            }
            finally { Busy = false; Raise(); }
        }
        /// <summary>
        /// Kept separate from Busy, so a background connection check never blocks user operations
        /// and only prevents overlapping checks.
        /// </summary>
        bool checkingConnection;
        /// <summary>
        /// Supplied by the host. It returns false when the Player window could not be opened, and
        /// LaunchResult treats a null callback the same way.
        /// </summary>
        public Func<string, bool> LaunchPlayer { get; set; }
        /// <summary>
        /// Restores a saved session only if it belongs to this server and is still valid. Any
        /// failure while reading leaves the client signed out with a Notice instead of throwing
        /// from the constructor.
        /// </summary>
        public Client(Uri server, string directory)
        {
            store = new LocalStore(directory);
            exchange = new ExchangeClient(server);
            try
            {
                SavedSession saved = store.LoadSession();
                if(saved != null && saved.Server == Server && saved.Session != null && saved.Session.Valid)
                {
                    Session = saved.Session;
                    Load();
                }
            }
            catch
            {
                Session = null;
                Storage = null;
                Runs.Clear();
                Notice = "Saved account could not be read.";
            }
        }
        /// <summary>
        /// Requires a non-null Session. It loads the run list for the current server and user id.
        /// </summary>
        void Load()
        {
            Storage = null; storageRetryAfter = DateTime.MinValue;
            // Runs is emptied first so that, if LoadRuns throws, the previous account's runs are
            // not left in place.
            Runs = new List<RunRecord>();
            Runs = store.LoadRuns(Server, Session.user.id).Runs ?? new List<RunRecord>();
            foreach(RunRecord run in Runs)
            {
                store.RunDirectory(Server, Session.user.id, run.RequestId);
                // Submitting and downloading cannot still be in progress after a reload, so these
                // markers are cleared. The "opening" and "resubmitting" markers are kept because
                // Poll reads them.
                if(run.Transfer == "submitting" || run.Transfer == "downloading") run.Transfer = null;
            }
        }
        /// <summary>
        /// Run directories are keyed by server, user id and request id, so accounts and servers
        /// never share snapshot folders.
        /// </summary>
        string RunDirectory(RunRecord run)
        {
            return store.RunDirectory(Server, Session.user.id, run.RequestId);
        }
        /// <summary>
        /// Does nothing while signed out, so a run changed after the session is lost is not written
        /// to any account's store.
        /// </summary>
        void Save()
        {
            if(Session != null)
                store.SaveRuns(Server, Session.user.id, new RunStore { Runs = Runs });
        }
        /// <summary>
        /// Silenced after Dispose. Each subscriber is invoked on its own and its exception is
        /// traced, so one failing handler neither stops the others nor fails the operation that
        /// raised the event.
        /// </summary>
        void Raise()
        {
            if(disposed) return;
            Action handler = stateChanged;
            if(handler == null) return;
            foreach(Action callback in handler.GetInvocationList())
            {
                try { callback(); }
                catch(Exception exception) { Trace.TraceError("Player state subscriber failed: {0}", exception); }
            }
        }
        /// <summary>
        /// The caller's token is linked with the client's token, so either the user or Dispose can
        /// abandon the request.
        /// </summary>
        public async Task SignIn(string login, string password, bool keep, CancellationToken token)
        {
            if(Busy) throw new InvalidOperationException("Another request is still running.");
            Busy = true;
            Raise();
            try
            {
                using(var linked = CancellationTokenSource.CreateLinkedTokenSource(token, cancellation.Token))
                {
                    AuthSession candidate = await exchange.SignIn(login, password, linked.Token);
                    // A sign-in that completes after cancellation is discarded instead of
                    // installed.
                    linked.Token.ThrowIfCancellationRequested();
                    Session = candidate;
                    Connected = true;
                    Load();
                    // When keep is false, any previously saved session is erased.
                    store.SaveSession(keep ? new SavedSession { Server = Server, Session = Session } : null);
                    Notice = "Signed in as " + Session.user.display_name;
                    nextPoll = DateTime.MinValue;
                }
            }
            catch
            {
                Session = null;
                Storage = null;
                Runs.Clear();
                throw;
            }
            finally { Busy = false; Raise(); }
        }
        /// <summary>
        /// Returns silently while Busy. Server-side sign-out errors are ignored, and local sign-out
        /// state is cleared in the finally block.
        /// </summary>
        public async Task SignOut()
        {
            if(Busy) return;
            Busy = true;
            Raise();
            try
            {
                if(Session != null) await exchange.SignOut(Session, cancellation.Token);
            }
            catch { }
            finally
            {
                try { store.SaveSession(null); }
                catch(IOException) { }
                catch(UnauthorizedAccessException) { }
                Session = null;
                Runs = new List<RunRecord>();
                Busy = false;
                Notice = "Signed out on this computer.";
                Raise();
            }
        }
        public async Task<ProcessingLimits> GetProcessingLimits()
        {
            EnsureSignedIn();
            try { return await exchange.ProcessingLimits(Session, cancellation.Token); }
            catch(Exception exception) { Surface(exception, null); Raise(); throw ToUserException(exception); }
        }
        /// <summary>
        /// Validates and snapshots a project, checks it against the server's limits, records it and
        /// uploads it.
        /// </summary>
        public async Task Submit(string savedProject, string title)
        {
            Trace.WriteLine("CLIENT_SUBMIT_STEP callback entered");
            EnsureSignedIn();
            if(Busy) throw new InvalidOperationException("Another request is still running.");
            Busy = true;
            Raise();
            RunRecord run = null;
            string snapshot = null;
            try
            {
                // The request id is a new hyphenated GUID that names the run directory and
                // identifies the run to the server.
                run = new RunRecord { RequestId = Guid.NewGuid().ToString("D"), Title = Path.GetFileName(title), SubmittedUtc = DateTime.UtcNow.ToString("s"), AutoOpen = true, RequireSourceHash = true, RequireTagHistory = true };
                snapshot = Path.Combine(RunDirectory(run), "input.dps");
                // File work and parsing run off the calling thread but still observe the client's
                // cancellation token.
                StudyPackage package = await Task.Run(() =>
                {
                    // Projects larger than 62914560 bytes (60 MiB) are refused before they are
                    // copied.
                    if(new FileInfo(savedProject).Length > 62914560L)
                        throw new InvalidDataException("Project file is larger than the Player copy limit.");
                    // File.Copy without overwrite throws if a snapshot already exists at this
                    // path.
                    File.Copy(savedProject, snapshot);
                    StudyPackage copy = StudyPackageIO.Read(snapshot);
                    StudyPackageIO.Validate(copy);
                    ProcessingLimits.States(copy.Manifest.DurationSeconds, copy.Manifest.StepSeconds, copy.Manifest.SampleIntervalSeconds);
                    // A run needs fewer than 10,000,000 steps, counted from duration and step
                    // size, before the server is asked.
                    if(ProcessingLimits.Steps(copy.Manifest.DurationSeconds, copy.Manifest.StepSeconds) > 10000000L)
                        throw new InvalidDataException("Simulation exceeds the Player processing limit.");
                    return copy;
                }, cancellation.Token);
                ProcessingLimits limits = await exchange.ProcessingLimits(Session, cancellation.Token);
                // The server limits are checked against the manifest timing and the number of
                // Settings/TagSettings/Tag elements.
                limits.ValidateRequest(package.Manifest.DurationSeconds, package.Manifest.StepSeconds,
                    package.Manifest.SampleIntervalSeconds,
                    package.StructuredProject.Root.Elements("Settings").Elements("TagSettings").Elements("Tag").Count());
                run.FileName = Path.GetFileName(title);
                run.Title = (string)package.StructuredProject.Root.Element("Name");
                // Falls back to the file name when the project has no non-blank Name element.
                if(string.IsNullOrWhiteSpace(run.Title)) run.Title = run.FileName;
                run.Description = (string)package.StructuredProject.Root.Element("Description") ?? "";
                run.ProjectId = package.Manifest.ProjectId;
                // This hash of the snapshot is what ReadSnapshot later compares against to detect
                // a changed snapshot.
                run.InputHash = await Task.Run(() => LocalStore.ComputeFileSha256(snapshot), cancellation.Token);
                // The run is saved before uploading, so a failed upload leaves it in the list with
                // Remote null for a forced Poll or Retry to submit again.
                Runs.Insert(0, run); Save();
                await SubmitRun(run);
                Notice = "Snapshot queued on the public server.";
            }
            catch(Exception exception)
            {
                // Cleanup happens only when the run never reached Runs. Once listed, the snapshot
                // must stay for resubmission and result validation.
                if(run != null && !Runs.Contains(run) && snapshot != null)
                {
                    try
                    {
                        if(File.Exists(snapshot)) File.Delete(snapshot);
                        string directory = Path.GetDirectoryName(snapshot);
                        if(Directory.Exists(directory) && Directory.GetFileSystemEntries(directory).Length == 0)
                            Directory.Delete(directory);
                    }
                    catch(IOException) { } catch(UnauthorizedAccessException) { }
                }
                Surface(exception, run); throw ToUserException(exception);
            }
            finally { Busy = false; Raise(); }
        }
        /// <summary>
        /// Returns early when disposed, busy, signed out, or when the call is not forced and
        /// nextPoll has not yet arrived.
        /// </summary>
        public async Task Poll(bool force = false)
        {
            if(disposed || Busy || !SignedIn || (!force && DateTime.UtcNow < nextPoll)) return;
            Busy = true; Raise();
            try
            {
                // Loops over a copy so that changes to Runs during the awaits cannot disturb the
                // iteration.
                RunRecord[] snapshot = Runs.ToArray();
                bool failed = false;
                for(int index = 0; index < snapshot.Length; index++)
                {
                    RunRecord run = snapshot[index];
                    cancellation.Token.ThrowIfCancellationRequested();
                    try
                    {
                        // Runs the server never accepted are resubmitted only on a forced poll.
                        if(run.Remote == null)
                        {
                            if(!force) continue;
                            await SubmitRun(run); continue;
                        }
                        // The operator precedence matters here: && binds tighter than ||, so a
                        // forced poll refreshes every run whose result is still stored, while
                        // failed, queued and running runs are refreshed on every poll
                        // regardless of force or deletion.
                        if(force && !run.Remote.result_deleted || run.Remote.status == StringTable.StringAt64() ||
                                run.Remote.status == StringTable.StringAt60() || run.Remote.status == StringTable.StringAt61())
                        {
                            run.Remote = await exchange.Status(Session, run, cancellation.Token);
                            Save();
                            Raise();
                        }
                        // Downloads automatically only when the status matches StringAt63, the
                        // result is still on the server and not kept online, nothing is stored
                        // locally, the user has not suppressed downloads, and an earlier download
                        // did not fail (Transfer "opening").
                        if(run.Remote.status == StringTable.StringAt63() && !run.Remote.result_deleted &&
                            run.ResultFile == null && !run.Remote.keep_results_online && !run.DownloadSuppressed &&
                            run.Transfer != "opening")
                            await DownloadResult(run);
                        // Because && binds tighter than ||, receipt is confirmed whenever it is
                        // pending. Otherwise it is confirmed when a hash was downloaded and the
                        // server copy is still present and not kept online.
                        if(run.ResultFile != null && (run.ReceiptPending || run.DownloadedSha256 != null &&
                            !run.Remote.result_deleted && !run.Remote.keep_results_online))
                            await ConfirmDownload(run);
                        // Opened is set after a successful launch, so a result opens automatically
                        // only once.
                        if(run.ResultFile != null && run.AutoOpen && !run.Opened) await LaunchResult(run);
                    }
                    catch(Exception exception)
                    {
                        // Cancellation from Dispose aborts the whole poll. Other errors are
                        // recorded on the run and the loop continues, unless Surface dropped the
                        // session on a 401.
                        if(cancellation.IsCancellationRequested) throw;
                        failed = true;
                        Surface(exception, run);
                        if(!SignedIn) break;
                    }
                }
                if(SignedIn && (force || DateTime.UtcNow >= storageRetryAfter))
                {
                    try { await GetStorage(); }
                    catch { Storage = null; storageRetryAfter = DateTime.UtcNow.AddSeconds(30); }
                }
                // Polls again after 30 seconds on failure, after 3 seconds while any run has
                // status StringAt61 or StringAt60, and after 30 seconds otherwise.
                nextPoll = DateTime.UtcNow.AddSeconds(failed ? 30 :
                    (Runs.Any(a => a.Remote != null &&
                        (a.Remote.status == StringTable.StringAt61() || a.Remote.status == StringTable.StringAt60())) ? 3 : 30));
                if(SignedIn) Notice = failed ? "Retrying sync shortly." : "Queue synchronized.";
            }
            catch(Exception exception)
            {
                Surface(exception, null);
                nextPoll = DateTime.UtcNow.AddSeconds(30);
            }
            finally { Busy = false; Raise(); }
        }
        /// <summary>
        /// Uploads the run's input.dps snapshot. A failure leaves Transfer at "resubmitting" and
        /// the error propagates to the caller.
        /// </summary>
        async Task SubmitRun(RunRecord run)
        {
            run.Transfer = "submitting";
            run.Error = null;
            Save(); Raise();
            try
            {
                run.Remote = await exchange.Submit(Session, run, Path.Combine(RunDirectory(run), "input.dps"), cancellation.Token);
                run.Transfer = null; Save(); Raise();
            }
            catch { run.Transfer = "resubmitting"; Save(); throw; }
        }
        /// <summary>
        /// Downloads to a uniquely named temp file in the run directory and validates the archive
        /// against the submitted snapshot off-thread. It then persists the file to a store-chosen
        /// path and records it. The temp file is deleted in the finally block whether the download
        /// succeeded or failed.
        /// </summary>
        async Task DownloadResult(RunRecord run)
        {
            run.Transfer = "downloading";
            run.Error = null;
            Save(); Raise();
            string temp = Path.Combine(RunDirectory(run), "result-" +
                Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                await exchange.Download(Session, run, temp, cancellation.Token);
                string runId = await Task.Run(() =>
                {
                    using(ResultArchiveReader archive = new ResultArchiveReader(temp))
                    {
                        StudyPackage package = ReadSnapshot(run);
                        StudyResultValidation.Validate(package, archive.Manifest);
                        if(run.RequireTagHistory) StudyResultValidation.ValidateRecordedTags(package, archive.Manifest);
                        ResultProvenance.Validate(archive.Manifest, run.InputHash, run.RequireSourceHash);
                        archive.ValidateAllBlocks();
                        return archive.Manifest.RunId;
                    }
                }, cancellation.Token);
                string destination = store.NewResultPath(run.Title, run.Remote.id);
                await Task.Run(() => store.PersistDownloadedFile(temp, destination), cancellation.Token);
                // The previous values are captured so that, if Save throws, the record goes back
                // to pointing at the earlier file and is not left half-updated.
                string oldFile = run.ResultFile, oldPath = run.LocalResultPath,
                    oldRun = run.ResultRunId, oldHash = run.DownloadedSha256;
                bool oldPending = run.ReceiptPending;
                try
                {
                    run.ResultFile = Path.GetFileName(destination);
                    run.LocalResultPath = destination;
                    run.ResultRunId = runId;
                    // Records the server-reported hash. ReceiptPending then makes the next Poll
                    // confirm the download.
                    run.DownloadedSha256 = run.Remote.result.sha256;
                    run.ReceiptPending = true;
                    run.ReceiptError = null;
                    run.DownloadSuppressed = false;
                    run.Transfer = null;
                    Save();
                }
                catch
                {
                    run.ResultFile = oldFile; run.LocalResultPath = oldPath;
                    run.ResultRunId = oldRun; run.DownloadedSha256 = oldHash;
                    run.ReceiptPending = oldPending; throw;
                }
            }
            catch(Exception exception) { run.Transfer = "opening"; run.Error = ToUserException(exception).Message; Save(); throw; }
            finally
            {
                if(File.Exists(temp)) File.Delete(temp);
                Raise();
            }
        }
        /// <summary>
        /// Re-verifies the local file, moves a result stored only by name into the store's result
        /// location, then reports receipt to the server. Exceptions from the try block are recorded
        /// as ReceiptError with ReceiptPending set, instead of propagating, so a later Poll tries
        /// again.
        /// </summary>
        async Task ConfirmDownload(RunRecord run)
        {
            try
            {
                string path = LocalResultFile(run);
                if(path == null || !File.Exists(path))
                    throw new FileNotFoundException("The local result file is missing.");
                await VerifyArchive(run, path);
                // A null LocalResultPath means the file sits in the run directory under
                // ResultFile, so it is published to a store-chosen path first.
                if(run.LocalResultPath == null)
                {
                    string publishedPath = store.NewResultPath(run.Title, run.Remote.id);
                    await Task.Run(() => store.PersistDownloadedFile(path, publishedPath), cancellation.Token);
                    run.LocalResultPath = publishedPath;
                    run.ResultFile = Path.GetFileName(publishedPath);
                }
                if(!run.Remote.result_deleted)
                {
                    // Keeps a hash that was already recorded at download time and falls back to
                    // the server's hash only when none exists.
                    run.DownloadedSha256 = run.DownloadedSha256 ?? run.Remote.result?.sha256;
                    run.ReceiptPending = true;
                    // The pending flag is saved before the server call, so an interruption between
                    // the two leaves the receipt to be retried.
                    Save();
                    DeleteOutcome receipt = await exchange.ConfirmDownload(Session, run, cancellation.Token);
                    Storage = receipt.storage;
                    // The server decides whether its copy was deleted or retained, and the local
                    // remote state mirrors that decision.
                    run.Remote.result_deleted = receipt.deleted;
                    run.Remote.keep_results_online = receipt.retained;
                    if(receipt.deleted) run.Remote.result = null;
                    run.Remote.message = receipt.retained ?
                        "Local result saved. It remains on the server." :
                        "Downloaded to your computer; server copy removed.";
                }
                run.ReceiptPending = false;
                run.ReceiptError = null;
                Save();
            }
            catch(Exception exception)
            {
                run.ReceiptPending = true;
                run.ReceiptError = "Downloaded; final server receipt pending: " + ToUserException(exception).Message;
                try { Save(); }
                catch(IOException) { } catch(UnauthorizedAccessException) { }
            }
        }
        /// <summary>
        /// Removes the submission on the server first, then drops it locally. Skips silently while
        /// Busy or for a run not in the list.
        /// </summary>
        public async Task Remove(RunRecord run)
        {
            EnsureSignedIn();
            if(Busy || run == null || !Runs.Contains(run)) return;
            Busy = true; Raise();
            try
            {
                await exchange.Remove(Session, run, cancellation.Token);
                int index = Runs.IndexOf(run);
                Runs.Remove(run);
                // If saving fails, the run is reinserted at its old index so memory matches what
                // is on disk.
                try { Save(); } catch { Runs.Insert(index, run); throw; }
                Notice = run.ResultFile == null ? "Submission removed." :
                    "Online copy removed. Local result kept in " + Path.GetDirectoryName(LocalResultFile(run)) + ".";
            }
            catch(Exception exception) { Surface(exception, run); throw ToUserException(exception); }
            finally { Busy = false; Raise(); }
        }
        /// <summary>
        /// Refreshes a run. A run with no remote state is resubmitted. Otherwise a local result is
        /// confirmed and maybe opened, or an available server result is downloaded, confirmed and
        /// maybe opened. Errors go to Notice and run.Error and are not rethrown.
        /// </summary>
        public async Task Retry(RunRecord run)
        {
            EnsureSignedIn();
            if(Busy || run == null) return;
            Busy = true; Raise();
            try
            {
                if(run.Remote == null)
                {
                    await SubmitRun(run);
                }
                else
                {
                    run.Remote = await exchange.Status(Session, run, cancellation.Token);
                    Save();
                    if(run.ResultFile != null && File.Exists(LocalResultFile(run)))
                    {
                        await ConfirmDownload(run);
                        if(run.AutoOpen) await LaunchResult(run);
                    }
                    else if(run.Remote.status == StringTable.StringAt63() && !run.Remote.result_deleted)
                    {
                        await DownloadResult(run);
                        await ConfirmDownload(run);
                        if(run.AutoOpen) await LaunchResult(run);
                    }
                    else if(run.Remote.result_deleted)
                        throw new FileNotFoundException("The result file is no longer stored on the server.");
                }
                Notice = "Retry queued on the online server.";
            }
            catch(Exception exception) { Surface(exception, run); }
            finally { Busy = false; Raise(); }
        }
        /// <summary>
        /// Downloads and confirms first when the result is ready on the server but not yet stored
        /// locally. Errors are surfaced, not rethrown.
        /// </summary>
        public async Task Open(RunRecord run)
        {
            EnsureSignedIn();
            if(Busy || run == null) return;
            Busy = true; Raise();
            try
            {
                if(run.ResultFile == null && run.Remote?.status == StringTable.StringAt63() && !run.Remote.result_deleted)
                {
                    await DownloadResult(run);
                    await ConfirmDownload(run);
                }
                await LaunchResult(run);
            }
            catch(Exception exception) { Surface(exception, run); }
            finally { Busy = false; Raise(); }
        }
        /// <summary>
        /// Re-verifies the archive before every launch. The disposed check after the await avoids
        /// opening a Player window for a client disposed during verification.
        /// </summary>
        async Task LaunchResult(RunRecord run)
        {
            if(run.ResultFile == null) return;
            string path = LocalResultFile(run);
            await VerifyArchive(run, path);
            if(disposed) return;
            // A missing callback or a false return is recorded as a run error. Opened stays false,
            // so Poll will try again if AutoOpen is set.
            if(LaunchPlayer == null || !LaunchPlayer(path))
            {
                run.Error = "The result could not be opened in a new Player window.";
                Save();
                return;
            }
            run.Opened = true;
            run.Error = null;
            Save();
        }
        /// <summary>
        /// Requires the archive's project id and run id to match the ones recorded at download,
        /// then repeats the download-time checks against the snapshot.
        /// </summary>
        async Task VerifyArchive(RunRecord run, string path)
        {
            await Task.Run(() =>
            {
                using(ResultArchiveReader archive = new ResultArchiveReader(path))
                {
                    if(archive.Manifest.ProjectId != run.ProjectId || archive.Manifest.RunId != run.ResultRunId)
                        throw new InvalidDataException("The local result does not match this server result.");
                    StudyPackage package = ReadSnapshot(run);
                    StudyResultValidation.Validate(package, archive.Manifest);
                    if(run.RequireTagHistory) StudyResultValidation.ValidateRecordedTags(package, archive.Manifest);
                    ResultProvenance.Validate(archive.Manifest, run.InputHash, run.RequireSourceHash);
                    archive.ValidateAllBlocks();
                }
            }, cancellation.Token);
        }
        /// <summary>
        /// Recomputes the snapshot hash on every read. The comparison ignores case, so differences
        /// in hex letter case do not count as a change.
        /// </summary>
        StudyPackage ReadSnapshot(RunRecord run)
        {
            string path = Path.Combine(RunDirectory(run), "input.dps");
            if(!File.Exists(path) || !string.Equals(LocalStore.ComputeFileSha256(path), run.InputHash, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("The submitted snapshot is missing or has changed.");
            return StudyPackageIO.Read(path);
        }
        public void SetAutoOpen(RunRecord run, bool value)
        {
            EnsureSignedIn();
            if(run == null) return;
            run.AutoOpen = value;
            Save();
            Raise();
        }
        /// <summary>
        /// Unlike SignOut, this makes no server call, and an error from erasing the saved session
        /// propagates before any state is cleared.
        /// </summary>
        internal void ClearSession()
        {
            store.SaveSession(null);
            Session = null;
            Storage = null;
            Runs.Clear();
            Raise();
        }
        void EnsureSignedIn() { if(!SignedIn) throw new InvalidOperationException("Choose an account or continue as a guest before using cloud submission."); }
        /// <summary>
        /// Traces the error, sets Notice and saves it as the run's Error. A 401 also erases the
        /// saved session and drops Session, while a 403 does not.
        /// </summary>
        void Surface(Exception exception, RunRecord run) { Trace.TraceError("Player cloud error: {0}", exception); Notice = ToUserException(exception).Message; if(run != null) { run.Error = Notice; Save(); } ApiException api = exception as ApiException; if(api != null && api.StatusCode == 401) { store.SaveSession(null); Session = null; } }
        /// <summary>
        /// API, data and operation errors pass through unchanged. TaskCanceledException derives
        /// from OperationCanceledException, so HttpClient timeouts get the cancellation message.
        /// </summary>
        internal static Exception ToUserException(Exception exception)
        {
            if(exception is ApiException || exception is InvalidDataException || exception is InvalidOperationException) return exception;
            if(exception is OperationCanceledException) return new InvalidOperationException("Cloud request was cancelled or timed out.");
            if(exception is HttpRequestException) return new InvalidOperationException("Could not reach the online Player server.");
            return new InvalidOperationException("Cloud request failed; the Player copy was preserved.");
        }
        /// <summary>
        /// Calling this again does nothing. The token is cancelled before the exchange is disposed
        /// so pending awaits end by cancellation, and the disposed flag silences Raise from then
        /// on.
        /// </summary>
        public void Dispose() { if(disposed) return; disposed = true; cancellation.Cancel(); exchange.Dispose(); cancellation.Dispose(); }
    }
}
