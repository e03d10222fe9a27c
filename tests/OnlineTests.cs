/*
 * Runs the online client against a real HTTP service hosted in the test process. The constructor
 * reserves a free loopback port, builds Services.OnlineService with one account, a page size of
 * one and storage under a temporary directory, and serves it from a background thread through
 * HttpListener. Client and ExchangeClient then talk to that address, and Client also keeps its
 * state in the same directory, so a later Client instance sees what an earlier one stored. Dispose
 * closes the listener, which ends the serving thread, and then deletes the directory.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.Xml.Linq;
using App.Results;
using App.Strings;
using FENTEVIK.Exchange;
using Xunit;

namespace Tests
{
    public class OnlineTests : IDisposable
    {
        /// <summary>
        /// This one directory holds the server's storage folder and the clients' local state, and
        /// Dispose deletes all of it.
        /// </summary>
        readonly string dir = ResultFixture.NewDirectory();
        readonly HttpListener listener = new HttpListener();
        readonly Uri server;

        // The online stand-in, in-process on 127.0.0.1 at a free port, signing in user "u" with "p".
        public OnlineTests()
        {
            // Binding to port 0 lets the operating system pick a free port; the probe is stopped
            // at once so HttpListener can take the same number.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start(); int port = ((IPEndPoint)probe.LocalEndpoint).Port; probe.Stop();
            server = new Uri("http://127.0.0.1:" + port + "/");
            // PageSize "1" makes every listing return one item per page, which the recording test
            // relies on to get exactly two pages.
            var service = new Services.OnlineService(server.AbsoluteUri, new NameValueCollection
            {
                { "User", "u" }, { "Password", "p" }, { "TokenType", StringTable.StringAt55() }, { "FilesPath", StringTable.StringAt1241() },
                { "RunStatus", StringTable.StringAt60() }, { "SessionMinutes", "60" }, { "QuotaBytes", "100000000" }, { "PageSize", "1" },
                { "StorageFolder", Path.Combine(dir, "server") }
            });
            listener.Prefixes.Add(server.AbsoluteUri);
            listener.Start();
            // Requests are served one at a time. Serve returning false gives 404 and a thrown
            // exception gives 500, and the finally block always closes the response so the client
            // never waits on an open one.
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext context;
                    // GetContext throws once Dispose closes the listener, and that ends the loop
                    // and the thread.
                    try { context = listener.GetContext(); } catch { return; }
                    try { if (!service.Serve(context)) context.Response.StatusCode = 404; }
                    catch { context.Response.StatusCode = 500; }
                    finally { context.Response.Close(); }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose() { listener.Close(); Directory.Delete(dir, true); }

        // Runs the form's await continuations on the test thread (Mono's own WinForms context may
        // post them to the thread that first touched WinForms).
        sealed class TestThreadContext : SynchronizationContext
        {
            /// <summary>
            /// Post only queues the callback; nothing runs until Pump takes it off the queue on the
            /// test thread.
            /// </summary>
            internal readonly BlockingCollection<Action> Posted = new BlockingCollection<Action>();
            public override void Post(SendOrPostCallback callback, object state) { Posted.Add(() => callback(state)); }
        }

        static void Pump(TestThreadContext context, Func<bool> done)
        {
            // Each of up to 300 rounds runs every queued continuation, processes window messages
            // and sleeps 20 ms, about six seconds in all. It returns quietly when time runs out,
            // so callers check their own condition afterwards.
            for (int i = 0; i < 300 && !done(); i++) { Action next; while (context.Posted.TryTake(out next)) next(); Application.DoEvents(); Thread.Sleep(20); }
        }

        [Fact]
        public void LoginFormSignsInRemembersAndShowsTheServicesRefusal()
        {
            UiThread.Run(() =>
            {
                // The previous context is restored in the finally block, so later work on the
                // shared UI thread does not post into this test's queue.
                SynchronizationContext previous = SynchronizationContext.Current;
                var context = new TestThreadContext();
                try
                {
                    using (var client = new Client(server, dir))
                    using (var form = new LoginForm(client))
                    {
                        form.Show();
                        // The context is installed after Show, so the continuations of the sign-in
                        // awaits are posted to it rather than to the one WinForms set up.
                        SynchronizationContext.SetSynchronizationContext(context);
                        var panel = form.Controls[0];
                        TextBox[] boxes = panel.Controls.OfType<TextBox>().ToArray();
                        Button signIn = panel.Controls.OfType<Button>().First();
                        // The status text is taken from the control that directly follows the
                        // sign-in button in the panel's control order, so reordering the panel
                        // breaks this lookup.
                        Control status = panel.Controls[panel.Controls.IndexOf(signIn) + 1];
                        // With both boxes empty the form answers without awaiting, so the message
                        // is checked with no pumping.
                        signIn.PerformClick();
                        Assert.Equal(StringTable.StringAt1490(), status.Text);
                        boxes[0].Text = "u"; boxes[1].Text = "wrong";
                        signIn.PerformClick();
                        // The button is disabled while an attempt runs, so its return to enabled
                        // marks the end of the failed sign-in.
                        Pump(context, () => signIn.Enabled);
                        Assert.Equal("The user name or password is wrong.", status.Text);
                        Assert.False(client.SignedIn);
                        boxes[1].Text = "p"; panel.Controls.OfType<CheckBox>().Single().Checked = true;
                        signIn.PerformClick();
                        Pump(context, () => form.DialogResult == DialogResult.OK);
                        Assert.True(client.SignedIn && client.Connected);
                        Assert.EndsWith("u", client.ConnectionText);
                    }
                    // A fresh Client on the same directory loads the remembered session and
                    // reports user "u".
                    using (var again = new Client(server, dir)) Assert.Equal("u", again.Session.user.id);
                }
                finally { SynchronizationContext.SetSynchronizationContext(previous); }
            });
        }

        [Fact]
        public async Task SignOutEndsTheSessionAndTheCheckDropsAStoredOne()
        {
            using (var first = new Client(server, dir))
            {
                // Passing true stores the session in dir, so the second client starts signed in
                // without calling SignIn itself.
                await first.SignIn("u", "p", true, CancellationToken.None);
                using (var second = new Client(server, dir))
                {
                    await second.CheckConnection();
                    Assert.True(second.SignedIn && second.Connected);
                    await first.SignOut();
                    Assert.False(first.SignedIn);
                    // The session was ended at the service: the check finds it refused and drops it.
                    await second.CheckConnection();
                    Assert.False(second.SignedIn);
                    // The service still answered, so the client counts as connected even though it
                    // lost its session.
                    Assert.True(second.Connected);
                }
                // The second client's check removed the stored session, so a new client finds
                // none.
                using (var third = new Client(server, dir)) Assert.False(third.SignedIn);
            }
            // Nothing listens on loopback port 1, so the check fails and Connected becomes false.
            using (var offline = new Client(new Uri("http://127.0.0.1:1/"), dir))
            {
                await offline.CheckConnection();
                Assert.False(offline.Connected);
            }
        }

        [Fact]
        public async Task RecordingUploadsAndDownloadsWithTheSameBytes()
        {
            string archive = ResultFixture.Write(dir);
            var manifest = ResultFixture.Manifest();
            using (var exchange = new ExchangeClient(server))
            {
                AuthSession session = await exchange.SignIn("u", "p", CancellationToken.None);
                // The "N" format gives 32 hex digits with no dashes; sending the same id again
                // must return the recording made the first time.
                string requestId = Guid.NewGuid().ToString("N");
                Recording sent = await exchange.SaveRecording(session, archive, "Plant", manifest.ProjectId, manifest.RunId, requestId, CancellationToken.None);
                // A repeated request is the same upload; a second upload makes a second page.
                Assert.Equal(sent.id, (await exchange.SaveRecording(session, archive, "Plant", manifest.ProjectId, manifest.RunId, requestId, CancellationToken.None)).id);
                // A new request id makes a second recording, so with one item per page the first
                // listing has a cursor and the second has none.
                await exchange.SaveRecording(session, archive, "Other", manifest.ProjectId, manifest.RunId, Guid.NewGuid().ToString("N"), CancellationToken.None);
                RecordingPage first = await exchange.Recordings(session, null, CancellationToken.None);
                RecordingPage second = await exchange.Recordings(session, first.next_cursor, CancellationToken.None);
                // The first recording may land on either page, so both pages are searched.
                Recording item = first.recordings.Concat(second.recordings).Single(r => r.id == sent.id);
                Assert.Null(second.next_cursor);
                string copy = Path.Combine(dir, "copy" + ResultFixture.ResultArchiveExtension);
                await exchange.DownloadRecording(session, item, copy, CancellationToken.None);
                Assert.Equal(File.ReadAllBytes(archive), File.ReadAllBytes(copy));
                await exchange.ConfirmRecordingDownload(session, item, CancellationToken.None);
                // After the download is confirmed, a further download of the same recording is
                // expected to fail with IOException.
                await Assert.ThrowsAsync<IOException>(() => exchange.DownloadRecording(session, item, copy, CancellationToken.None));
                // The two recordings each count one archive's length against the library.
                Assert.Equal(2 * new FileInfo(archive).Length, (await exchange.Storage(session, CancellationToken.None)).library_bytes);
                StoredFile file = (await exchange.Files(session, null, CancellationToken.None)).files.Single();
                // Deleting the single listed file leaves one archive's length in use.
                Assert.Equal(new FileInfo(archive).Length, (await exchange.DeleteLibraryFile(session, file, CancellationToken.None)).used_bytes);
                // A made-up token must be refused with ApiException, not with an empty page.
                await Assert.ThrowsAsync<ApiException>(() => exchange.Recordings(new AuthSession { access_token = "x", token_type = StringTable.StringAt55() }, null, CancellationToken.None));
            }
        }

        [Fact]
        public async Task SubmittedRunHasADashedRequestIdAndTheStatusTheServiceSends()
        {
            // A minimal study: a 10 second run sampled every 5 seconds, with a structured project
            // that has only its format and version elements.
            var study = new StudyPackage
            {
                Manifest = new StudyManifest { DurationSeconds = 10, SampleIntervalSeconds = 5 },
                StructuredProject = new XDocument(new XElement("StructuredProjectDocument", new XElement("Format", "FENTEVIK.StructuredProject"), new XElement("Version", 1)))
            };
            string project = Path.Combine(dir, "study.dps");
            StudyPackageIO.Write(project, study);
            using (var client = new Client(server, dir))
            {
                // Passing false means this session is not stored in dir.
                await client.SignIn("u", "p", false, CancellationToken.None);
                await client.Submit(project, "study.dps");
                RunRecord run = client.Runs.Single();
                Guid id;
                // "D" needs the dashed 8-4-4-4-12 layout, so an id in the undashed "N" form used
                // for recordings would fail here.
                Assert.True(Guid.TryParseExact(run.RequestId, "D", out id));
                // Right after Submit the run carries the client's own status; after Poll the
                // remote status must match the RunStatus value the service was built with.
                Assert.Equal(StringTable.StringAt80(), run.Status);
                await client.Poll(true);
                Assert.Equal(StringTable.StringAt60(), run.Remote.status);
                Assert.Null(run.Error);
                // After polling, the client's storage figures count the submitted file's exact
                // size under projects.
                Assert.Equal(new FileInfo(project).Length, client.Storage.projects_bytes);
            }
        }
    }
}
