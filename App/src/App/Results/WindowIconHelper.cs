/*
 * Gives the application's forms the embedded program icon, and provides a splash window and an
 * About menu entry that show it. ApplyIcon is the route through which forms are decorated. On
 * first use it installs a window hook for the thread plus an idle pass. It loads the shared icon
 * once and gives each form its own clone, recording decorated forms in a weak table so repeat
 * calls do nothing. The hook catches forms as they are shown and the idle pass catches any the
 * hook did not. LoadIconBitmap reads the icon file's directory itself to pull out its largest
 * frame.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using App.Strings;

namespace App.Results {
/// <summary>
/// Borderless, centred splash window painted entirely in OnPaint; SetStatus can replace the caption
/// line while startup continues.
/// </summary>
sealed class SplashForm : Form {
 readonly string product;
 readonly Icon icon;
 readonly Bitmap image;
 string status;
 internal SplashForm(string product, string status) {
  this.product = product;
  this.status = status;
  AutoScaleMode = AutoScaleMode.None;
  ClientSize = new Size(520, 280);
  FormBorderStyle = FormBorderStyle.None;
  StartPosition = FormStartPosition.CenterScreen;
  ShowInTaskbar = false;
  DoubleBuffered = true; Text = StringTable.StringAt215() + product;
  icon = WindowIconHelper.LoadIcon();
  image = WindowIconHelper.LoadIconBitmap();
  // The form gets a clone, so disposing the icon field in Dispose does not dispose the icon the
  // form displays.
  if (icon != null) Icon = (Icon)icon.Clone(); }
 internal void SetStatus(string value) {
  // Update repaints at once instead of waiting for the message loop, so the new status shows even
  // while the UI thread stays busy.
  status = value; Invalidate(); Update(); }
 protected override void OnPaint(PaintEventArgs e) {
  base.OnPaint(e); var g = e.Graphics;
  g.SmoothingMode = SmoothingMode.AntiAlias;
  using (var bg = new LinearGradientBrush(ClientRectangle,
    Color.FromArgb(248, 250, 252), Color.FromArgb(235, 241, 244),
    LinearGradientMode.Vertical))
   g.FillRectangle(bg, ClientRectangle);
  using (Font big = new Font(StringTable.StringAt121(), 44F, FontStyle.Bold),
   small = new Font(StringTable.StringAt121(), 18F, FontStyle.Bold),
   caption = new Font(StringTable.StringAt121(), 9F))
  using (SolidBrush text = new SolidBrush(Color.FromArgb(43, 43, 43)),
   productBrush = new SolidBrush(product == StringTable.StringAt216() ? Color.FromArgb(10,109,104) : Color.FromArgb(81,66,160)),
   muted = new SolidBrush(Color.FromArgb(82,91,101)),
   accent = new SolidBrush(Color.FromArgb(255,112,32))) {
   g.DrawString(StringTable.StringAt12(), big, text, 42, 48);
   g.DrawString(product, small, productBrush, 47, 126);
   g.InterpolationMode = InterpolationMode.HighQualityBicubic;
   g.PixelOffsetMode = PixelOffsetMode.HighQuality;
   g.DrawImage(image, new Rectangle(390, 60, 72, 72));
   g.FillRectangle(accent, 50, 188, 420, 3);
   // When status is null a fixed text is shown; the rectangle lets longer text wrap onto a second
   // line.
   g.DrawString(status ?? StringTable.StringAt217(), caption, muted, new RectangleF(50, 207, 325, 48));
   using (var far = new StringFormat { Alignment = StringAlignment.Far })
    g.DrawString(Assembly.GetExecutingAssembly().GetName().Version.ToString(),
     caption, muted, new RectangleF(375, 212, 95, 24), far);
  } }
 protected override void Dispose(bool disposing) {
  if (disposing && icon != null) icon.Dispose();
  if (disposing && image != null) image.Dispose();
  base.Dispose(disposing); } }
static class WindowIconHelper {
 /// <summary>
 /// Keys are held weakly, so recording a form here does not keep it alive after it closes.
 /// </summary>
 static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Form, object> decoratedForms = new System.Runtime.CompilerServices.ConditionalWeakTable<Form, object>();
 static Icon icon;
 static bool applicationHookInstalled;
 const int WH_CALLWNDPROC = 4;
 const uint WM_SHOWWINDOW = 0x0018, WM_WINDOWPOSCHANGING = 0x0046,
   SWP_SHOWWINDOW = 0x0040; static IntPtr hook;
 delegate IntPtr HookProc(int code, IntPtr window, IntPtr data);
 /// <summary>
 /// Field order matches the Win32 CWPSTRUCT, so Data is lParam and Parameter is wParam.
 /// </summary>
 [StructLayout(LayoutKind.Sequential)]
 struct HookMessage { public IntPtr Data, Parameter;
  public uint Message; public IntPtr Window; }
 [StructLayout(LayoutKind.Sequential)]
 struct WindowPos { public IntPtr Window, InsertAfter; public int X, Y, Width, Height; public uint Flags; }
 [DllImport("user32.dll", SetLastError = true)]
 static extern IntPtr SetWindowsHookEx(int kind, HookProc procedure,
  IntPtr module, uint thread); [DllImport("user32.dll")]
 static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr window, IntPtr data);
 [DllImport("user32.dll")] static extern bool UnhookWindowsHookEx(IntPtr hook);
 [DllImport("kernel32.dll")] static extern uint GetCurrentThreadId();
 /// <summary>
 /// Negative codes are passed on untouched, as the hook convention requires. A form is decorated
 /// when WM_SHOWWINDOW carries a nonzero wParam, or when the WINDOWPOS behind WM_WINDOWPOSCHANGING
 /// has SWP_SHOWWINDOW set.
 /// </summary>
 static IntPtr Capture(int code, IntPtr window, IntPtr data) {
  if (code >= 0) { var message = Marshal.PtrToStructure<HookMessage>(data);
   if ((message.Message == WM_SHOWWINDOW && message.Parameter != IntPtr.Zero) ||
    (message.Message == WM_WINDOWPOSCHANGING && message.Data != IntPtr.Zero && (Marshal.PtrToStructure<WindowPos>(message.Data).Flags & SWP_SHOWWINDOW) != 0))
    if (Control.FromHandle(message.Window) is Form form) ApplyIcon(form); }
  return CallNextHookEx(hook, code, window, data); }
 /// <summary>
 /// Held in a static field so the delegate given to native code is never collected while the hook
 /// is installed.
 /// </summary>
 static readonly HookProc hookProcedure = Capture;
 internal static ToolStripMenuItem CreateAboutMenuItem(Form owner, string product) =>
  new ToolStripMenuItem(StringTable.StringAt200(), null, (s,e)=>{
   using var about=new Form{Text=StringTable.AboutTitlePrefix()+product,Font=new Font(StringTable.StringAt121(),9F),
    ClientSize=new Size(530,260),FormBorderStyle=FormBorderStyle.FixedDialog,
    StartPosition=FormStartPosition.CenterParent,MaximizeBox=false,
    MinimizeBox=false,ShowInTaskbar=false,BackColor=Color.White};
   // The ApplyIcon call gives the dialog its own icon clone.
   using(WindowIconHelper.LoadIcon()){ApplyIcon(about);
    var picture=new PictureBox{Image=WindowIconHelper.LoadIconBitmap(),
     SizeMode=PictureBoxSizeMode.Zoom,Bounds=new Rectangle(24,35,96,96)}; about.Controls.Add(picture);
    about.Controls.Add(new Label{Text=StringTable.StringAt215()+product,
     Font=new Font(StringTable.StringAt121(),16F,FontStyle.Bold),AutoSize=true,
     Location=new Point(145,30)});
    about.Controls.Add(new Label{Text=StringTable.StringAt245()+
     Assembly.GetExecutingAssembly().GetName().Version?.ToString()+StringTable.AboutVersionSuffix(),
     AutoSize=true,Location=new Point(147,75)});
    var link=new LinkLabel{Text=StringTable.AboutLinkText(),AutoSize=true,Location=new Point(147,162)};
    link.LinkClicked+=(ls,le)=>Process.Start(new ProcessStartInfo
     (StringTable.WebsiteAddress()){UseShellExecute=true});
    about.Controls.Add(link);
    var ok=new Button{Text=StringTable.AboutButtonText(),DialogResult=DialogResult.OK,
     Bounds=new Rectangle(406,211,100,30)}; about.Controls.Add(ok);
    // Enter and Escape both close the dialog through the same OK button.
    about.AcceptButton=ok; about.CancelButton=ok;
    // The bitmap is disposed by hand after the dialog closes, since the PictureBox leaves its
    // Image to the caller.
    about.ShowDialog(owner); picture.Image.Dispose();
   }}); internal static void InstallHook() {
  if (applicationHookInstalled) return;
  // The flag is set before the attempt, so a failed install is not retried on every ApplyIcon
  // call.
  applicationHookInstalled = true;
  // Only window messages of the calling thread are hooked.
  // Mono has neither entry point; the form then gets its icon from the idle pass below.
  try { hook = SetWindowsHookEx(WH_CALLWNDPROC, hookProcedure, IntPtr.Zero, GetCurrentThreadId()); }
  catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException) { }
  // The hook is removed when the thread's message loop ends.
  Application.ThreadExit += (s,e)=>{ if (hook != IntPtr.Zero) UnhookWindowsHookEx(hook); hook=IntPtr.Zero; };
  Application.Idle += (s,e)=>{
   // OpenForms is copied first so the loop does not walk the live collection.
   foreach (var form in Application.OpenForms.Cast<Form>().ToArray()) ApplyIcon(form); };
 }
 internal static void ApplyIcon(Form form) {
  if (form == null || form.IsDisposed) return;
  InstallHook(); if (decoratedForms.TryGetValue(form, out _)) return;
  if (icon == null) icon = LoadIcon();
  // Each form gets its own clone, disposed with the form, so the cached icon is never disposed
  // through a form.
  if (icon == null) return; var clone = (Icon)icon.Clone();
  decoratedForms.Add(form, new object());
  form.Icon = clone; form.Disposed += (s,e)=>clone.Dispose(); }
 internal static Icon LoadIcon() {
  using var stream = typeof(WindowIconHelper).Assembly.GetManifestResourceStream(StringTable.StringAt201());
  if (stream == null) throw new InvalidOperationException(StringTable.StringAt202());
  // Returns a clone so the result does not depend on the stream, which is closed when this method
  // returns.
  using var original = new Icon(stream); return (Icon)original.Clone(); }
 internal static Bitmap LoadIconBitmap() {
  using (var data = typeof(WindowIconHelper).Assembly.GetManifestResourceStream(StringTable.StringAt201()))
  using (var reader = new BinaryReader(data)) {
   // The ICONDIR header holds reserved, type and image count as three 16-bit values.
   reader.ReadUInt16(); reader.ReadUInt16(); int count = reader.ReadUInt16();
   int size = 0, length = 0; uint position = 0;
   for (int i = 0; i < count; i++) {
    int width = reader.ReadByte(), height = reader.ReadByte();
    // In an icon directory a stored 0 means 256 pixels.
    if (width == 0) width = 256; if (height == 0) height = 256;
    // The six skipped bytes are colour count, reserved, planes and bit count; next come the
    // image's byte size and file offset.
    reader.ReadBytes(6); int bytes = reader.ReadInt32(); uint offset = reader.ReadUInt32();
    // Keeps the frame with the largest area, and the first one on ties; for frames of 32x32 and
    // 0x0, 65536 beats 1024, so the 256-pixel frame is chosen.
    if (width * height > size) { size = width * height; length = bytes; position = offset; }
   }
   data.Position = position; var png = reader.ReadBytes(length);
   // Frames that begin with the PNG signature are decoded directly at full size.
   if (png.Length >= 8 && png[0] == 137 && png[1] == 80 &&
    png[2] == 78 && png[3] == 71) using (var pngStream = new MemoryStream(png, false))
    using (var embedded = System.Drawing.Image.FromStream(pngStream)) return new Bitmap(embedded);
  }
  // Other frame formats fall back to the framework's icon-to-bitmap conversion.
  using (var embeddedIcon = LoadIcon()) return embeddedIcon.ToBitmap(); } }
}
