using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Results;
using App.Strings;
using Services;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Updates while running, the update dialog and the crash log, and the update check
    /// against the stand-in update service. The stand-in runs in-process on the
    /// update address tests/App.config gives; every client keeps its state in a temporary folder.
    /// </summary>
    public class UpdateTests
    {
        private static readonly string Product = StringTable.StringAt216();
        private static readonly Version Current = typeof(UpdateLauncher).Assembly.GetName().Version;

        private static string NewDir()
        {
            string dir = Path.Combine(Path.GetTempPath(), "update-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// The stand-in serves the program's own executable as the installer of the given version.
        /// </summary>
        private static IDisposable Serve(string dir, string version)
        {
            return Serve(dir, () => version);
        }

        private static IDisposable Serve(string dir, Func<string> version)
        {
            string installer = Path.Combine(dir, "installer.exe");
            if (!File.Exists(installer)) File.Copy(typeof(UpdateLauncher).Assembly.Location, installer);
            var listener = new HttpListener();
            listener.Prefixes.Add(StringTable.StringAt224());
            listener.Start();
            new Thread(() =>
            {
                try
                {
                    while (true)
                    {
                        HttpListenerContext context = listener.GetContext();
                        var service = new UpdateService(StringTable.StringAt224() + Product, StringTable.StringAt1319(), StringTable.StringAt232(),
                            StringTable.StringAt230(), StringTable.StringAt1214(), installer, version());
                        try { if (!service.Serve(context)) context.Response.StatusCode = 404; }
                        finally { context.Response.Close(); }
                    }
                }
                catch (Exception) { }
            }) { IsBackground = true }.Start();
            return listener;
        }

        private static UpdateClient Client(string dir, DateTime? now = null)
        {
            return new UpdateClient(Product, Current, Path.Combine(dir, "state"), null, now == null ? (Func<DateTime>)null : () => now.Value);
        }

        /// <summary>
        /// Starts the launcher as AppLauncher does, with the real main form; presses the update
        /// dialog's button (1 accepts, 0 cancels), opens About from the main window, then closes
        /// that window and any other. With raise, the main window instead raises the served version
        /// and checks from the update drop-down. Returns the install button texts of all offers, the
        /// caption of the last other window and the main window's tool strip texts (each null when
        /// it never came up).
        /// </summary>
        private static Tuple<string, string, string[]> Start(string dir, int press = 1, Action raise = null)
        {
            string offer = null, box = null;
            string[] items = null;
            MainForm main = null;
            Form offered = null;
            using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
            using (var launcher = new UpdateLauncher(Product, () => main = new MainForm(null), new string[0], Client(dir)))
            {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().ToArray())
                    {
                        if (form is UpdateDialog)
                        {
                            if (form == offered) continue;
                            Control.ControlCollection buttons = form.Controls.OfType<FlowLayoutPanel>().Single().Controls;
                            offer += buttons[1].Text;
                            // An offer that comes back was not acted on; it is closed unanswered.
                            if (offered != null)
                            {
                                form.Close();
                                continue;
                            }
                            offered = form;
                            ((Button)buttons[press]).PerformClick();
                        }
                        else if (form == main)
                        {
                            if (items != null || !main.Visible) continue;
                            ToolStripItem[] strip = main.Controls.Find(StringTable.StringAt557(), true).OfType<ToolStrip>().Single().Items.Cast<ToolStripItem>().ToArray();
                            items = strip.Select(i => i.Text).ToArray();
                            if (raise != null)
                            {
                                raise();
                                ((ToolStripDropDownButton)strip.Single(i => i.Text == StringTable.StringAt243())).DropDownItems[0].PerformClick();
                                continue;
                            }
                            // The About item opens its window, which a later tick closes; posted,
                            // because a tick does not come while the previous one runs.
                            main.BeginInvoke(new Action(() => { try { strip.Single(i => i.Text == StringTable.StringAt200()).PerformClick(); } finally { main.Dispose(); } }));
                        }
                        else if (!(form is SplashForm))
                        {
                            box = form.Text;
                            form.Close();
                        }
                    }
                };
                timer.Start();
                launcher.RunApplication();
            }
            return Tuple.Create(offer, box, items);
        }

        [Fact]
        public void HigherRequiredVersionIsOfferedAndLowerIgnored()
        {
            UiThread.Run(() =>
            {
                string dir = NewDir();
                Tuple<string, string, string[]> started;
                using (Serve(dir, "2.0.0.0")) started = Start(dir);
                // The offer downloads (not the store page of a store build); accepting stores the
                // installer and hands it to the update helper, which fails here with the program's
                // own message, and the main window never opens.
                Assert.Equal(StringTable.StringAt264(), started.Item1);
                Assert.Single(Directory.GetFiles(Path.Combine(dir, "state"), StringTable.StringAt222() + "*"));
                Assert.Equal(StringTable.StringAt252(), started.Item2);
                Assert.Null(started.Item3);

                dir = NewDir();
                using (Serve(dir, "0.9.0.0")) started = Start(dir);
                Assert.Null(started.Item1);
                // The update drop-down and the merged About item are on the main tool strip.
                Assert.Contains(StringTable.StringAt243(), started.Item3);
                Assert.Equal(StringTable.AboutTitlePrefix() + Product, started.Item2);

                // A higher version offered while the main window runs: one Accept closes the
                // window and reaches the hand-off, one Cancel ends the launcher.
                foreach (int press in new[] { 1, 0 })
                {
                    dir = NewDir();
                    string served = "1.0.0.0";
                    using (Serve(dir, () => served)) started = Start(dir, press, () => served = "2.0.0.0");
                    Assert.Equal(StringTable.StringAt264(), started.Item1);
                    Assert.Equal(press == 1 ? StringTable.StringAt252() : null, started.Item2);
                }
            });
        }

        [Fact]
        public async Task InstallerMustMatchTheManifestSha256()
        {
            string dir = NewDir();
            using (Serve(dir, "2.0.0.0"))
            using (UpdateClient client = Client(dir))
            {
                var decision = await client.CheckForUpdateAsync(CancellationToken.None);
                Assert.True(decision.UpdateRequired);
                string stored = await client.DownloadInstallerAsync(decision.Manifest, CancellationToken.None);
                Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "installer.exe")), File.ReadAllBytes(stored));
                // The update helper takes the stored file (hash, mode and name pass) and stops only
                // at the install folder, which this build does not run from.
                var refused = Assert.Throws<InvalidDataException>(() => UpdateLauncher2.StartUpdateHelper(Product, stored, decision.Manifest.sha256, new string[0]));
                Assert.Equal(StringTable.StringAt266(), refused.Message);

                // The served bytes change after the manifest was read: same size, other hash.
                byte[] bytes = File.ReadAllBytes(Path.Combine(dir, "installer.exe"));
                bytes[2000] ^= 0xFF;
                File.WriteAllBytes(Path.Combine(dir, "installer.exe"), bytes);
                var tampered = await Assert.ThrowsAsync<InvalidDataException>(() => client.DownloadInstallerAsync(decision.Manifest, CancellationToken.None));
                Assert.Equal(StringTable.StringAt1330(), tampered.Message);
            }
        }

        [Fact]
        public async Task StoredRecordKeepsTheRequiredVersionAndLimitsOfflineStarts()
        {
            string dir = NewDir();
            using (Serve(dir, "2.0.0.0")) using (UpdateClient client = Client(dir)) await client.CheckForUpdateAsync(CancellationToken.None);
            using (Serve(dir, "0.9.0.0")) using (UpdateClient client = Client(dir))
                Assert.True((await client.CheckForUpdateAsync(CancellationToken.None)).UpdateRequired);

            dir = NewDir();
            DateTime checkedUtc = DateTime.UtcNow;
            using (Serve(dir, "1.0.0.0")) using (UpdateClient client = Client(dir)) Assert.True((await client.CheckForUpdateAsync(CancellationToken.None)).Allowed);
            // No service: three days later the stored record allows an offline start.
            using (UpdateClient client = Client(dir, checkedUtc.AddDays(3)))
            {
                var offline = await client.CheckForUpdateAsync(CancellationToken.None);
                Assert.True(offline.Allowed && offline.Offline);
            }
            // The clock set back past that start blocks, and so does the end of the grace period.
            using (UpdateClient client = Client(dir, checkedUtc.AddDays(1)))
                Assert.Equal(StringTable.StringAt236(), (await client.CheckForUpdateAsync(CancellationToken.None)).Message);
            using (UpdateClient client = Client(dir, checkedUtc.AddDays(8)))
                Assert.Equal(StringTable.StringAt237(), (await client.CheckForUpdateAsync(CancellationToken.None)).Message);
        }

        [Fact]
        public void UnhandledUiExceptionIsLoggedShownAndRotated()
        {
            UiThread.Run(() =>
            {
                string dir = NewDir();
                for (int i = 0; i < 25; i++)
                {
                    string old = Path.Combine(dir, "old" + i + ".log");
                    File.WriteAllText(old, "");
                    File.SetLastWriteTimeUtc(old, DateTime.UtcNow.AddDays(-1 - i));
                }
                CrashReporter.Initialize(dir);
                string log = CrashReporter.GetLogPath();
                Assert.Equal(20, Directory.GetFiles(dir, "*.log").Length);
                Assert.Contains(log, Directory.GetFiles(dir, "*.log"));

                // The error box comes up on the UI thread's unhandled exception and is closed here.
                string shown = null;
                using (var timer = new System.Windows.Forms.Timer { Interval = 100 })
                {
                timer.Tick += delegate
                {
                    foreach (Form form in Application.OpenForms.Cast<Form>().Where(f => f.Text == "FenteVik Network").ToArray()) { shown = form.Text; form.Close(); }
                };
                timer.Start();
                Application.OnThreadException(new InvalidOperationException("update test boom"));
                }
                Assert.NotNull(shown);
                Assert.Contains("update test boom", File.ReadAllText(log));

                // Past 1 MiB the entries move to .current and a fresh file goes on under the same name.
                for (int i = 0; i < 17; i++) CrashReporter.WriteLog(new string('x', 65536));
                Assert.Contains("update test boom", File.ReadAllText(log + ".current"));
                Assert.True(new FileInfo(log).Length < 1024 * 1024);
                Assert.Equal(20, Directory.GetFiles(dir, "*.log").Length);
            });
        }
    }
}
