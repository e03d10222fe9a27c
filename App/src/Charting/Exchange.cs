/*
 * Provides the dialogs and helpers for sharing recordings: a browser that pages through a
 * signed-in user's shared recordings, a prompt for a recording's title, a loader for compressed
 * assemblies embedded as resources, and a 32-bit string hash. The browser calls
 * ExchangeClient.Recordings page by page and keeps each Recording object in its grid row's Tag.
 * Selected reads that Tag back once the dialog closes with OK. A 401 response locks the browser
 * for good and tells the caller through the invalidate callback.
 */
using System;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Results;

namespace Charting
{
   // Authenticated browse/open flow for shared recordings.
   internal sealed class RecordingBrowserForm : Form
   {
      /// <summary>
      /// Linked to the caller's token, so either closing the form or the caller cancelling stops a
      /// pending request; cancelled in FormClosing and disposed in FormClosed.
      /// </summary>
      private readonly CancellationTokenSource _cancel;
      private readonly ExchangeClient _portal;
      private readonly AuthSession _session;
      private readonly DataGridView _grid;
      private readonly Label _status;
      private readonly Button _refresh;
      private readonly Button _older;
      private readonly Button _open;
      private readonly Action _invalidate;
      /// <summary>
      /// Paging cursor from the last page received; a null or empty value disables the Older
      /// button.
      /// </summary>
      private string _before;
      /// <summary>
      /// _busy blocks overlapping loads, and _signedOut stays true once a 401 has been seen, which
      /// disables every action for the rest of the form's life.
      /// </summary>
      private bool _busy;
      private bool _signedOut;
      /// <summary>
      /// Null when there is no current row or its Tag is not a Recording.
      /// </summary>
      public Recording Selected
      {
         get
         {
            return _grid.CurrentRow == null
               ? null
               : _grid.CurrentRow.Tag as Recording;
         }
      }
      public RecordingBrowserForm(
         ExchangeClient portal,
         AuthSession session,
         CancellationToken token,
         Action invalidate
      )
      {
         _portal = portal;
         _session = session;
         _invalidate = invalidate;
         _cancel = CancellationTokenSource.CreateLinkedTokenSource(token);
         _grid = new DataGridView
         {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            MultiSelect = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill,
            BackgroundColor = Color.White
         };
         _status = new Label
         {
            Dock = DockStyle.Bottom,
            Height = 50,
            Padding = new Padding(10)
         };
         _refresh = new Button
         {
            Text = "&Aktualisieren",
            AutoSize = true
         };
         _older = new Button
         {
            Text = "&Ältere",
            AutoSize = true
         };
         _open = new Button
         {
            Text = "&Öffnen",
            AutoSize = true
         };
         Text = "Veranstaltungen";
         Font = new Font("Segoe UI", 9F);
         Size = new Size(900, 520);
         MinimumSize = new Size(650, 360);
         StartPosition = FormStartPosition.CenterParent;
         BackColor = Color.White;
         Label header = new Label
         {
            Text = "Grid-Marketplace",
            Dock = DockStyle.Top,
            Height = 62,
            Padding = new Padding(12),
            BackColor = Color.FromArgb(35, 53, 76),
            ForeColor = Color.White
         };
         FlowLayoutPanel toolbar = new FlowLayoutPanel
         {
            Dock = DockStyle.Top,
            Height = 43,
            Padding = new Padding(8)
         };
         toolbar.Controls.AddRange(new Control[] { _refresh, _older, _open });
         _grid.Columns.Add("Title", "Titel");
         _grid.Columns.Add("Uploaded", "Aktualisiert");
         _grid.Columns.Add("Size", "MB");
         _grid.Columns[0].FillWeight = 160;
         // Docking is laid out from the last-added control first, so the header sits topmost, then
         // the toolbar, the status bar at the bottom, and the grid fills what remains.
         Controls.Add(_grid);
         Controls.Add(_status);
         Controls.Add(toolbar);
         Controls.Add(header);
         ControlTheme.StyleControls(this);
         // Showing the form and Refresh both load from the start; Older appends the page after the
         // stored cursor.
         Shown += async (s, e) => await LoadAsync(true);
         _refresh.Click += async (s, e) => await LoadAsync(true);
         _older.Click += async (s, e) => await LoadAsync(false);
         _open.Click += (s, e) => Accept();
         _grid.CellDoubleClick += (s, e) => { if (e.RowIndex >= 0) Accept(); };
         _grid.SelectionChanged += (s, e) => _open.Enabled =
            !_busy && !_signedOut && Selected != null;
         FormClosing += (s, e) => _cancel.Cancel();
         FormClosed += (s, e) => _cancel.Dispose();
      }
      private void Accept()
      {
         // Same rule as the Open button's enabled state, so double-clicking cannot accept while
         // loading or signed out.
         if (!_busy && !_signedOut && Selected != null)
         {
            DialogResult = DialogResult.OK;
            Close();
         }
      }
      /// <summary>
      /// Passing true clears the grid and requests the first page with a null cursor; false keeps
      /// the existing rows and continues from _before.
      /// </summary>
      private async Task LoadAsync(bool reset)
      {
         if (_busy || _signedOut)
            return;
         _busy = true;
         _refresh.Enabled = _older.Enabled = _open.Enabled = false;
         _status.Text = "Aufzeichnungen werden geladen …";
         try
         {
            // ConfigureAwait(true) resumes on the UI thread, which the grid and label updates
            // below require.
            RecordingPage page = await _portal.Recordings(
               _session,
               reset ? null : _before,
               _cancel.Token
            ).ConfigureAwait(true);
            // The form may have been closed while the request was pending.
            if (IsDisposed)
               return;
            if (reset)
               _grid.Rows.Clear();
            foreach (Recording r in page.recordings)
            {
               int n = _grid.Rows.Add(
                  r.title,
                  r.updated_at,
                  (r.size_bytes / 1048576.0).ToString("0.#")
               );
               _grid.Rows[n].Tag = r;
            }
            _before = page.next_cursor;
            _status.Text = _grid.Rows.Count == 0
               ? "Keine gemeinsamen Aufzeichnungen vorhanden."
               : "Doppelklicken Sie zum Öffnen.";
         }
         catch (Exception ex)
         {
            ApiException expired =
               ex as ApiException;
            // Only a 401 signs out; any other failure, including cancellation, just shows a
            // message and leaves the buttons usable.
            if (expired != null && expired.StatusCode == 401)
            {
               _signedOut = true;
               if (_invalidate != null)
                  _invalidate();
            }
            if (!IsDisposed)
               _status.Text = Client.ToUserException(ex).Message;
         }
         finally
         {
            _busy = false;
            if (!IsDisposed)
            {
               // Re-enabled here rather than in the try block so that a failure still releases the
               // buttons.
               _refresh.Enabled = !_signedOut;
               _older.Enabled = !_signedOut && !string.IsNullOrEmpty(_before);
               _open.Enabled = !_signedOut && Selected != null;
            }
         }
      }
   }
   // Prompts for the title of a recording.
   internal sealed class RenameDialog : Form
   {
      /// <summary>
      /// Caps the title at 160 characters before trimming.
      /// </summary>
      private readonly TextBox _name = new TextBox
      {
         Dock = DockStyle.Top,
         MaxLength = 160
      };
      public string RecordingTitle
      {
         get { return _name.Text.Trim(); }
      }
      public RenameDialog(string name)
      {
         Text = "Aufzeichnungsname";
         Font = new Font("Segoe UI", 9F);
         ClientSize = new Size(460, 190);
         Padding = new Padding(18);
         StartPosition = FormStartPosition.CenterParent;
         FormBorderStyle = FormBorderStyle.FixedDialog;
         MaximizeBox = MinimizeBox = false;
         Label label = new Label
         {
            Text = "Titel der Aufzeichnung",
            Dock = DockStyle.Top,
            Height = 25
         };
         _name.Text = name;
         Label hint = new Label
         {
            Text = "Benennen Sie die Aufzeichnung vor dem Generieren und Herunterladen.",
            Dock = DockStyle.Top,
            Height = 55,
            Padding = new Padding(0, 10, 0, 0)
         };
         Button ok = new Button
         {
            Text = "OK",
            Dock = DockStyle.Bottom,
            Height = 32
         };
         ok.Click += (s, e) =>
         {
            // A blank or whitespace-only title is ignored and the dialog stays open.
            if (RecordingTitle.Length > 0)
            {
               DialogResult = DialogResult.OK;
               Close();
            }
         };
         AcceptButton = ok;
         // Because docking starts from the last-added control, the order shown is label, text box,
         // then hint from the top, with OK pinned to the bottom.
         Controls.Add(hint);
         Controls.Add(_name);
         Controls.Add(label);
         Controls.Add(ok);
         ControlTheme.StyleControls(this);
         ok.BackColor = ControlTheme.AccentColor;
         ok.ForeColor = Color.White;
      }
   }
   internal static class AssemblyResolver
   {
      // Loads embedded runtime assemblies when the runtime cannot find them.
      internal static void Register()
      {
         // Must run before the first load of any of the listed assemblies, because the handler
         // only fires after normal probing fails.
         AppDomain.CurrentDomain.AssemblyResolve += Resolve;
      }
      private static Assembly Resolve(object sender, ResolveEventArgs args)
      {
         AssemblyName requested = new AssemblyName(args.Name);
         string name = requested.Name;
         // Any other assembly gets null, so the runtime's normal load failure goes ahead.
         if (name != "System.Net.Http" &&
            name != "System.Text.Encoding.CodePages" &&
            name != "System.Memory" &&
            name != "System.Text.Encodings.Web")
            return null;
         // The resource name is the requested simple name with ".dll.gz" appended after a fixed
         // prefix.
         using (Stream stream = typeof(AssemblyResolver).Assembly.GetManifestResourceStream(
            "FENTEVIK.Exchange." + requested.Name + ".dll.gz"))
         {
            if (stream == null)
               return null;
            using (MemoryStream output = new MemoryStream())
            {
               using (GZipStream gzip = new GZipStream(stream, CompressionMode.Decompress))
                  gzip.CopyTo(output);
               // The whole decompressed image is held in memory and loaded from bytes, not from a
               // file path.
               Assembly assembly = Assembly.Load(output.ToArray());
               // Throws rather than returning an assembly whose name, version, culture or public
               // key token does not match the request.
               if (!AssemblyName.ReferenceMatchesDefinition(requested, assembly.GetName()))
                  throw new FileLoadException("Embedded grid runtime failed integrity checking.");
               return assembly;
            }
         }
      }
   }
   internal sealed class Fnv1aHasher
   {
      internal static uint ComputeHash(string value)
      {
         // The constants are the 32-bit FNV-1a offset basis and prime; an empty string returns the
         // basis unchanged, while null returns 0.
         uint hash = 0x811C9DC5;
         if (value == null)
            return 0;
         for (int i = 0; i < value.Length; i++)
            hash = (value[i] ^ hash) * 0x01000193;
         return hash;
      }
   }
}
