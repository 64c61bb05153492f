/*
 * Supplies the shared painting, color-editing and persistence pieces of a WinForms app. Backdrop
 * scales a form's background image into a per-form cached bitmap. Each glass panel copies its own
 * crop of that bitmap and adds a dimming overlay, so nested panels show one continuous picture.
 * ColorPlane and ColorMath drive ColorPickerForm, which keeps two picker planes, a hex box and
 * preview swatches in sync through one SetColor routine guarded by a reentrancy flag. The data
 * classes map to JSON through Json, whose Write replaces files via a temporary copy, and DataStore
 * uses it for a salted PBKDF2 account file, per-user selection profiles and an appended activity
 * log.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace DallaRio {
public static class Backdrop {
    // One cached frame per form: the background image is scaled into an offscreen bitmap
    // once, and each control then blits its cropped rectangle into place.
    private sealed class Cache : IDisposable {
        public Image Source;
        public Size Size;
        public Bitmap Frame;
        public void Dispose() {
            if (Frame != null) { Frame.Dispose(); Frame = null; }
            Source = null;
        }
    }
    /// <summary>
    /// Keys are held weakly, so a cached frame does not keep a form alive. The FormClosed handler
    /// added when the entry is created releases the bitmap.
    /// </summary>
    private static readonly ConditionalWeakTable<Form, Cache> frames = new ConditionalWeakTable<Form, Cache>();

    // Cover-scale a source image to a viewport without distortion.
    public static RectangleF Cover(Size viewport, Size image) {
        // The larger of the two axis ratios makes the image cover both dimensions, and the result
        // is centred, so overflow lands at negative offsets and is cropped. Example: viewport
        // 800x600 and image 1000x500 give scale max(0.8, 1.2) = 1.2, a 1200x600 rectangle at
        // (-200, 0).
        float scale = Math.Max((float)viewport.Width / image.Width, (float)viewport.Height / image.Height);
        float width = image.Width * scale;
        float height = image.Height * scale;
        return new RectangleF((viewport.Width - width) / 2f, (viewport.Height - height) / 2f, width, height);
    }

    public static void Paint(Control c, Graphics g, int shade) {
        Form f = c.FindForm();
        Image source = f == null ? null : f.BackgroundImage;
        if (source == null) {
            // With no background image there is nothing to copy, so the control is cleared to a
            // solid color. A Surface gets Theme.Bg, and a Button takes its parent's fill or back
            // color. Any other control keeps its own back color only when that color is fully
            // opaque.
            g.Clear(c is Surface ? Theme.Bg : c is Button ? (c.Parent is Surface ? ((Surface)c.Parent).Fill : (c.Parent != null ? c.Parent.BackColor : Theme.Bg)) : (c.BackColor.A == 255 ? c.BackColor : Theme.Bg));
            return;
        }
        // GetValue creates the entry at most once per form, and the same Cache object is then
        // reused across rebuilds.
        Cache entry = frames.GetValue(f, delegate(Form owner) {
            Cache fresh = new Cache();
            owner.FormClosed += delegate { fresh.Dispose(); };
            return fresh;
        });
        // The frame is rebuilt when the form's image is a different object, the client size
        // changed, or the bitmap was released on close. Otherwise each paint reuses the scaled
        // frame.
        if (!ReferenceEquals(entry.Source, source) || entry.Size != f.ClientSize || entry.Frame == null) {
            entry.Dispose();
            entry.Source = source; entry.Size = f.ClientSize;
            // Dimensions are clamped to 1 so a zero-sized client area still yields a valid bitmap.
            entry.Frame = new Bitmap(Math.Max(1, f.ClientSize.Width), Math.Max(1, f.ClientSize.Height));
            using (Graphics fg = Graphics.FromImage(entry.Frame)) {
                fg.Clear(Theme.Bg);
                fg.InterpolationMode = InterpolationMode.HighQualityBicubic;
                fg.DrawImage(source, Cover(entry.Size, source.Size));
            }
        }
        // Mapping the control's origin through screen coordinates gives its position inside the
        // form's client area at any nesting depth. The source rectangle has the control's own
        // size, so the copy stays at 1:1 pixels and neighbouring panels line up.
        Point offset = f.PointToClient(c.PointToScreen(Point.Empty));
        g.DrawImage(entry.Frame, c.ClientRectangle, new Rectangle(offset, c.ClientSize), GraphicsUnit.Pixel);
        // Configurable dimming overlay over the user's chosen background, stacked with the
        // control's own shade as one fill.
        shade = 255 - (255 - shade) * (100 - Theme.Dim) / 100;
        if (shade > 0) using (SolidBrush dim = new SolidBrush(Color.FromArgb(shade, Theme.Bg))) g.FillRectangle(dim, c.ClientRectangle);
    }
}
public class GlassPanel : Panel {
    /// <summary>
    /// ResizeRedraw repaints the whole panel on resize, because its backdrop crop depends on size
    /// and position, not only on newly exposed areas.
    /// </summary>
    public GlassPanel() { DoubleBuffered = true; BackColor = Theme.Bg; SetStyle(ControlStyles.ResizeRedraw, true); }
    protected override void OnPaintBackground(PaintEventArgs e) { Backdrop.Paint(this, e.Graphics, 70); }
}
public class GlassFlow : FlowLayoutPanel {
    public GlassFlow() { DoubleBuffered = true; BackColor = Theme.Bg; SetStyle(ControlStyles.ResizeRedraw, true); }
    protected override void OnPaintBackground(PaintEventArgs e) { Backdrop.Paint(this, e.Graphics, 35); }
    /// <summary>
    /// Scrolling moves child controls relative to the form, so their backdrop crops change.
    /// Invalidating the panel and all its children repaints them with the new offsets.
    /// </summary>
    protected override void OnScroll(ScrollEventArgs e) { base.OnScroll(e); Invalidate(true); }
}
public static class ColorMath {
    public static Color Hsv(float hue, float saturation, float value) {
        // Hue is wrapped into 0..360 even when negative, so -30 becomes 330. Saturation and value
        // are clamped to 0..1.
        hue = ((hue % 360) + 360) % 360; saturation = Math.Max(0, Math.Min(1, saturation)); value = Math.Max(0, Math.Min(1, value));
        // Chroma is the span between the strongest and weakest channel, segment is the middle
        // channel within the current 60-degree sector, and match lifts all channels to the target
        // value. Example: Hsv(210, 1, 1) has chroma 1, segment 1 - |3.5 % 2 - 1| = 0.5 and match
        // 0. It takes the 180..240 branch, giving green 0.5 and blue 1, i.e. (0, 128, 255).
        float chroma = value * saturation, segment = chroma * (1 - Math.Abs(hue / 60 % 2 - 1)), match = value - chroma;
        float red = 0, green = 0, blue = 0;
        if (hue < 60) { red = chroma; green = segment; } else if (hue < 120) { red = segment; green = chroma; }
        else if (hue < 180) { green = chroma; blue = segment; } else if (hue < 240) { green = segment; blue = chroma; }
        else if (hue < 300) { red = segment; blue = chroma; } else { red = chroma; blue = segment; }
        return Color.FromArgb((int)Math.Round((red + match) * 255), (int)Math.Round((green + match) * 255), (int)Math.Round((blue + match) * 255));
    }
    public static bool TryHex(string text, out Color color) {
        color = Color.Empty;
        // Accepts an optional leading '#' and surrounding whitespace. On failure, color stays
        // Color.Empty.
        string value = (text ?? string.Empty).Trim(); if (value.StartsWith("#", StringComparison.Ordinal)) value = value.Substring(1);
        // Exactly six digits are required, so #FFF is rejected. Example: "7289FF" parses to
        // 0x7289FF, which the shifts split into R 114, G 137, B 255.
        int rgb; if (value.Length != 6 || !int.TryParse(value, System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out rgb)) return false;
        color = Color.FromArgb((rgb >> 16) & 255, (rgb >> 8) & 255, rgb & 255); return true;
    }
    /// <summary>
    /// Writes uppercase two-digit channels and drops alpha, in the six-digit form TryHex accepts.
    /// </summary>
    public static string Hex(Color c) { return "#" + c.R.ToString("X2") + c.G.ToString("X2") + c.B.ToString("X2"); }
}
public sealed class ColorPlane : Control {
    /// <summary>
    /// Each instance is either a hue strip or a saturation/brightness plane at the current hue, and
    /// buffer caches the rendered gradient between paints. The field named value holds brightness,
    /// which is why the Brightness setter writes this.value.
    /// </summary>
    private readonly bool hueStrip; private float hue, saturation, value = 1f; private Bitmap buffer;
    public ColorPlane(bool strip) {
        hueStrip = strip; TabStop = true; Cursor = Cursors.Cross; AccessibleName = strip ? "Hue: use left and right arrows" : "Saturation and brightness: use arrow keys";
        SetStyle(ControlStyles.UserPaint | ControlStyles.Selectable | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
    }
    public event EventHandler Changed;
    /// <summary>
    /// Inside this setter, value is the setter's parameter, not the brightness field. Only the
    /// plane's gradient depends on hue, so only the plane drops its buffer. Setting any property
    /// never raises Changed, which lets the form push values in without feedback loops.
    /// </summary>
    public float Hue { get { return hue; } set { if (hue != value) { hue = value; if (!hueStrip) DropBuffer(); } Invalidate(); } }
    public float Saturation { get { return saturation; } set { saturation = value; Invalidate(); } }
    public float Brightness { get { return value; } set { this.value = value; Invalidate(); } }
    private void DropBuffer() { if (buffer != null) { buffer.Dispose(); buffer = null; } }
    /// <summary>
    /// The buffer is sized to the control, so a resize forces the gradient to be redrawn on the
    /// next paint.
    /// </summary>
    protected override void OnSizeChanged(EventArgs e) { DropBuffer(); base.OnSizeChanged(e); }
    protected override void OnPaint(PaintEventArgs e) {
        // Painting is skipped below 2 pixels because the mappings divide by Width - 1.
        if (Width < 2 || Height < 2) return;
        if (buffer == null) {
            buffer = new Bitmap(Width, Height);
            using (Graphics g = Graphics.FromImage(buffer)) {
                if (hueStrip) {
                    // Column x maps to hue 360 * x / (Width - 1), so the first and last columns
                    // are both red.
                    for (int x = 0; x < Width; x++) using (Pen pen = new Pen(ColorMath.Hsv(360f * x / (Width - 1), 1, 1))) g.DrawLine(pen, x, 0, x, Height);
                } else {
                    // Two layers form the plane: white to the pure hue, left to right, gives
                    // saturation, then transparent to black, top to bottom, gives brightness.
                    using (LinearGradientBrush horizontal = new LinearGradientBrush(ClientRectangle, Color.White, ColorMath.Hsv(hue, 1, 1), 0f))
                        g.FillRectangle(horizontal, ClientRectangle);
                    using (LinearGradientBrush vertical = new LinearGradientBrush(ClientRectangle, Color.FromArgb(0, Color.Black), Color.Black, 90f)) g.FillRectangle(vertical, ClientRectangle);
                }
            }
        }
        e.Graphics.DrawImageUnscaled(buffer, 0, 0);
        // The marker inverts the same mapping, with brightness 1 on the top row, so y is (1 -
        // value) * (Height - 1). On the strip the marker stays vertically centred.
        float x0 = hueStrip ? hue / 360f * (Width - 1) : saturation * (Width - 1), y0 = hueStrip ? Height / 2f : (1 - value) * (Height - 1);
        e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
        // A thick black ring under a thinner white one keeps the marker visible over both light
        // and dark areas.
        using (Pen dark = new Pen(Color.Black, 4)) e.Graphics.DrawEllipse(dark, x0 - 5, y0 - 5, 10, 10);
        using (Pen light = new Pen(Color.White, 2)) e.Graphics.DrawEllipse(light, x0 - 5, y0 - 5, 10, 10);
        if (Focused) ControlPaint.DrawFocusRectangle(e.Graphics, new Rectangle(2, 2, Width - 4, Height - 4));
    }
    private void Pick(int x, int y) {
        // Hue is capped at 359.99, so on a 458-wide strip x = 457, which maps to 360, is held just
        // below it. The plane branch writes the fields directly, bypassing the setters, and clamps
        // coordinates dragged outside the control to its edges.
        if (hueStrip) Hue = Math.Max(0, Math.Min(359.99f, 360f * x / Math.Max(1, Width - 1)));
        else { saturation = Math.Max(0, Math.Min(1, (float)x / Math.Max(1, Width - 1))); value = 1 - Math.Max(0, Math.Min(1, (float)y / Math.Max(1, Height - 1))); }
        Invalidate(); if (Changed != null) Changed(this, EventArgs.Empty);
    }
    /// <summary>
    /// Capturing the mouse keeps move events arriving while a drag leaves the control.
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); if (e.Button != MouseButtons.Left) return; Focus(); Capture = true; Pick(e.X, e.Y); }
    protected override void OnMouseMove(MouseEventArgs e) { base.OnMouseMove(e); if (Capture && e.Button == MouseButtons.Left) Pick(e.X, e.Y); }
    protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); if (e.Button == MouseButtons.Left) Capture = false; }
    /// <summary>
    /// Declaring the arrow keys as input keys delivers them to OnKeyDown instead of letting the
    /// form use them to move focus.
    /// </summary>
    protected override bool IsInputKey(Keys key) { return key == Keys.Left || key == Keys.Right || key == Keys.Up || key == Keys.Down || base.IsInputKey(key); }
    protected override void OnKeyDown(KeyEventArgs e) {
        base.OnKeyDown(e);
        if (e.KeyCode != Keys.Left && e.KeyCode != Keys.Right && e.KeyCode != Keys.Up && e.KeyCode != Keys.Down) return;
        // Left and Down step the hue back 2 degrees, Right and Up forward. Adding 360 before the
        // modulo turns 0 - 2 into 358 rather than a negative value.
        if (hueStrip) Hue = (hue + (e.KeyCode == Keys.Left || e.KeyCode == Keys.Down ? -2 : 2) + 360) % 360;
        else { saturation = Math.Max(0, Math.Min(1, saturation + (e.KeyCode == Keys.Left ? -.01f : e.KeyCode == Keys.Right ? .01f : 0))); value = Math.Max(0, Math.Min(1, value + (e.KeyCode == Keys.Up ? .01f : e.KeyCode == Keys.Down ? -.01f : 0))); }
        // On the plane, keys move saturation or brightness by 0.01 within 0..1. Marking the key
        // handled and raising Changed matches what a mouse pick does.
        e.Handled = true; Invalidate(); if (Changed != null) Changed(this, EventArgs.Empty);
    }
    protected override void Dispose(bool disposing) { if (disposing) DropBuffer(); base.Dispose(disposing); }
}
public sealed class ColorPickerForm : LocalizedForm {
    /// <summary>
    /// plane is the saturation/brightness square and hue is the strip. The form copies the strip's
    /// hue into plane whenever the strip moves.
    /// </summary>
    private readonly ColorPlane plane, hue;
    private readonly TextBox hex;
    private readonly Panel after;
    private readonly Label error, rgb;
    private readonly Button save;
    /// <summary>
    /// Set while SetColor writes the hex box, so the TextChanged handler does not treat that text
    /// as user input and recurse.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Follows every preview change, so it holds the confirmed choice only when the dialog closes
    /// with DialogResult.OK.
    /// </summary>
    public Color SelectedColor { get; private set; }
    public ColorPickerForm(string name, Color initial) {
        SelectedColor = initial; Text = "Choose " + name.ToLowerInvariant() + " · seltanor"; Icon = Program.AppIcon;
        BackColor = Color.FromArgb(18, 19, 22); ForeColor = Color.FromArgb(240, 241, 245); ClientSize = new Size(510, 560);
        AutoScaleMode = System.Windows.Forms.AutoScaleMode.Dpi; FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent; DoubleBuffered = true;
        Controls.Add(Theme.Label(name + " color", 24, 16, 460, 48, 21, ForeColor, FontStyle.Bold));
        Controls.Add(Theme.Label("Choose a shade or enter a HEX color.", 26, 65, 460, 26, 9, Color.Silver));
        plane = new ColorPlane(false) { Location = new Point(26, 106), Size = new Size(458, 196) };
        hue = new ColorPlane(true) { Location = new Point(26, 317), Size = new Size(458, 22) };
        Controls.Add(plane); Controls.Add(hue);
        Controls.Add(Theme.Label("ORIGINAL", 26, 356, 125, 20, 8, Color.Silver)); Controls.Add(Theme.Label("NEW", 156, 356, 125, 20, 8, Color.Silver));
        Panel before = new Panel { Location = new Point(26, 381), Size = new Size(114, 42), BackColor = initial }; after = new Panel { Location = new Point(156, 381), Size = new Size(114, 42), BackColor = initial };
        Controls.Add(before); Controls.Add(after); Controls.Add(Theme.Label("HEX", 296, 356, 175, 20, 8, Color.Silver));
        hex = new TextBox { Location = new Point(296, 383), Size = new Size(188, 30), Font = new Font("Consolas", 12), BackColor = Color.FromArgb(29, 31, 36), ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, MaxLength = 7, AccessibleName = "Hex color" };
        Controls.Add(hex);
        rgb = Theme.Label(string.Empty, 26, 436, 458, 22, 9, Color.Silver); Controls.Add(rgb);
        error = Theme.Label(string.Empty, 26, 460, 458, 23, 9, Color.FromArgb(241, 131, 143)); Controls.Add(error);
        // Save parses the hex box again instead of relying on SelectedColor, and does nothing
        // while the text is invalid.
        save = Theme.Button("Use color", 334, 507, 150, 34, delegate { Color value; if (!ColorMath.TryHex(hex.Text, out value)) return; SelectedColor = value; DialogResult = DialogResult.OK; Close(); }, true);
        Controls.Add(save);
        Button cancel = Theme.Button("Cancel", 202, 507, 120, 34, delegate { DialogResult = DialogResult.Cancel; Close(); });
        Controls.Add(cancel); Controls.Add(Theme.Button("Reset", 26, 507, 100, 34, delegate { SetColor(initial, true); }));
        CancelButton = cancel; AcceptButton = save;
        // Plane and strip changes pass updatePlanes false, so the markers keep their exact
        // positions. Re-deriving them from the rounded RGB color would move them, and a gray would
        // lose its hue.
        plane.Changed += delegate { SetColor(ColorMath.Hsv(hue.Hue, plane.Saturation, plane.Brightness), false); };
        hue.Changed += delegate { plane.Hue = hue.Hue; SetColor(ColorMath.Hsv(hue.Hue, plane.Saturation, plane.Brightness), false); };
        // Typed text updates the planes but not the text itself, so the caret is not disturbed.
        // Invalid text disables saving and shows the error until six valid digits are entered.
        hex.TextChanged += delegate {
            if (updating) return; Color value; bool valid = ColorMath.TryHex(hex.Text, out value); save.Enabled = valid; error.Text = valid ? string.Empty : "Enter six hexadecimal digits, for example #7289FF."; if (valid) SetColor(value, true, false);
        };
        SetColor(initial, true);
    }
    private void SetColor(Color c, bool updatePlanes, bool updateText = true) {
        // The flag is cleared in finally, so an exception cannot leave the hex handler permanently
        // muted.
        updating = true;
        try {
            SelectedColor = c; after.BackColor = c; rgb.Text = "RGB   " + c.R + " / " + c.G + " / " + c.B;
            if (updateText) hex.Text = ColorMath.Hex(c);
            // Converts RGB back to HSV: hue from Color.GetHue, saturation (max - min) / max and
            // brightness max / 255. Example: (114, 137, 255) gives saturation 141 / 255 ≈ 0.55 and
            // brightness 1. Black takes the max == 0 branch to avoid dividing by zero.
            if (updatePlanes) { hue.Hue = c.GetHue(); plane.Hue = hue.Hue; float max = Math.Max(c.R, Math.Max(c.G, c.B)), min = Math.Min(c.R, Math.Min(c.G, c.B)); plane.Saturation = max == 0 ? 0 : (max - min) / max; plane.Brightness = max / 255; }
            save.Enabled = true; error.Text = string.Empty;
        } finally { updating = false; }
    }
}
/// <summary>
/// JavaScriptSerializer writes these classes under their property names, so the lowercase names are
/// the JSON keys, and renaming one changes the file format.
/// </summary>
public class RegSpec { public string path { get; set; } public string name { get; set; } public string kind { get; set; } public object value { get; set; } }
public class Tweak : RegSpec {
    public string id { get; set; } public string category { get; set; } public string title { get; set; } public string type { get; set; } public string description { get; set; }
    public bool recommended { get; set; } public bool existingOnly { get; set; } public System.Collections.Generic.List<RegSpec> values { get; set; } public string package { get; set; } public string uri { get; set; }
}
public class RegRecord : RegSpec { public bool exists { get; set; } }
public class Account { public string user { get; set; } public string salt { get; set; } public string hash { get; set; } public int iterations { get; set; } }
public class Profile { public int version { get; set; } public string[] selected { get; set; } }
public class Entry { public string id { get; set; } public string title { get; set; } public string type { get; set; } public object[] before { get; set; } public string status { get; set; } public string error { get; set; } }
public class Operation { public int version { get; set; } public string id { get; set; } public string created { get; set; } public System.Collections.Generic.List<Entry> entries { get; set; } }
public class OptionState {
    public bool Available, Active;
    public string Label, Detail;
    public OptionState(bool available, string label, bool active = false, string detail = "") { Available = available; Label = label; Active = active; Detail = detail; }
}
public class Hardware {
    public bool PackagesKnown;
    public DateTime? ScannedAt;
    public string Cpu = "Not scanned yet", Gpu = "Not scanned yet", Ram = "Not scanned yet", Storage = "Not scanned yet", Vram = string.Empty, Details = string.Empty;
    public System.Collections.Generic.List<string> Warnings = new System.Collections.Generic.List<string>();
    public System.Collections.Generic.HashSet<string> Packages = new System.Collections.Generic.HashSet<string>();
}
public static class Json {
    /// <summary>
    /// A fresh serializer per call with an 8 MiB length limit and a nesting limit of 64 bounds how
    /// large and deep accepted JSON can be.
    /// </summary>
    public static JavaScriptSerializer Serializer() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 64 }; }
    public static string Encode(object value) { return Serializer().Serialize(value); }
    public static T Decode<T>(string text) { return Serializer().Deserialize<T>(text); }
    /// <summary>
    /// Round-trips through JSON text to turn a loosely typed object, such as a dictionary from an
    /// earlier decode, into T.
    /// </summary>
    public static T Convert<T>(object value) { return Decode<T>(Encode(value)); }
    public static T Read<T>(string path) { return Decode<T>(File.ReadAllText(path, System.Text.Encoding.UTF8)); }
    public static void Write(string path, object value) {
        // The full path is used so that a bare file name still yields a directory to create.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path)));
        // The random suffix keeps concurrent writers apart, and CreateNew fails instead of
        // overwriting an existing file.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (FileStream s = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
                // Writes UTF-8 without a byte-order mark and flushes through to disk before the
                // swap, so the target is replaced only by a complete file.
                byte[] bytes = new System.Text.UTF8Encoding(false).GetBytes(Encode(value)); s.Write(bytes, 0, bytes.Length); s.Flush(true);
            }
            // File.Replace swaps the new file in and keeps the old one as .previous. The finally
            // block finds the temporary file only when a step failed before the move.
            if (File.Exists(path)) File.Replace(tmp, path, path + ".previous"); else File.Move(tmp, path);
        } finally { if (File.Exists(tmp)) File.Delete(tmp); }
    }
}
public sealed class DataStore {
    /// <summary>
    /// The lock is static, so log appends from every DataStore in the process are serialized, not
    /// just those of one instance.
    /// </summary>
    private static readonly object gate = new object();
    private readonly string profileUser;
    public DataStore(string root, string discordId = null) {
        // Only 17 to 20 digits pass, because the ID becomes a file name under Profiles; this keeps
        // separators and dots out of that path.
        if (discordId != null && !System.Text.RegularExpressions.Regex.IsMatch(discordId, "^[0-9]{17,20}$")) throw new ArgumentException("Invalid Discord ID");
        profileUser = discordId;
        Root = root;
        // The Profiles folder is not created here; Json.Write creates it when a per-user profile
        // is first saved.
        Directory.CreateDirectory(root); Directory.CreateDirectory(BackupDir);
    }
    public string Root { get; private set; }
    public string AccountPath { get { return Path.Combine(Root, "account.json"); } }
    public string ProfilePath { get { return profileUser == null ? Path.Combine(Root, "profile.json") : Path.Combine(Root, "Profiles", profileUser + ".json"); } }
    public string BackupDir { get { return Path.Combine(Root, "Backups"); } }
    public string LogPath { get { return Path.Combine(Root, "activity.log"); } }
    /// <summary>
    /// Logging is best effort: any I/O failure is swallowed so it never interrupts the caller. Each
    /// line is a sortable local timestamp, a bar, then the text.
    /// </summary>
    public void Log(string text) { try { lock (gate) File.AppendAllText(LogPath, DateTime.Now.ToString("s") + " | " + text + Environment.NewLine, System.Text.Encoding.UTF8); } catch { } }
    public bool HasAccount { get { return File.Exists(AccountPath); } }
    public static string Hash(string password, byte[] salt, int iterations) {
        // PBKDF2 with HMAC-SHA256 yields 32 bytes, stored as 44 Base64 characters.
        using (Rfc2898DeriveBytes d = new Rfc2898DeriveBytes(password, salt, iterations, HashAlgorithmName.SHA256)) return Convert.ToBase64String(d.GetBytes(32));
    }
    public static void ValidatePassword(string password) {
        if (password == null || password.Length < 10 || password.Length > 128) throw new Exception("Password must contain 10 to 128 characters.");
    }
    public void Register(string user, string password) {
        if (HasAccount) throw new Exception("An account already exists for this Windows profile.");
        if (!System.Text.RegularExpressions.Regex.IsMatch(user ?? string.Empty, "^[a-zA-Z0-9_.-]{3,24}$")) throw new Exception("Username: 3–24 letters, numbers, dot, - or _.");
        ValidatePassword(password);
        WriteAccount(user, password);
    }
    private void WriteAccount(string user, string password) {
        // Each write, including a password change, draws a new 24-byte random salt. The iteration
        // count is stored beside the hash, and Login uses whatever count the file holds.
        byte[] salt = new byte[24]; using (RandomNumberGenerator r = RandomNumberGenerator.Create()) r.GetBytes(salt);
        Json.Write(AccountPath, new Account { user = user, salt = Convert.ToBase64String(salt), hash = Hash(password, salt, 210000), iterations = 210000 });
    }
    public bool Login(string user, string password) {
        if (!HasAccount) return false;
        Account account = Json.Read<Account>(AccountPath);
        // Iteration counts outside 10,000..2,000,000 are treated as damage, which also bounds how
        // long one login can take. A salt that is not Base64 makes the next line throw a
        // FormatException.
        if (account == null || account.iterations < 10000 || account.iterations > 2000000 || string.IsNullOrEmpty(account.hash)) throw new Exception("The account file is damaged. See the README for help.");
        string calculated = Hash(password, Convert.FromBase64String(account.salt), account.iterations);
        // Every character up to the shorter length is compared, and the length difference is
        // folded in, so timing does not reveal where the first mismatch lies. The user name is
        // then checked ordinally, so case matters.
        int difference = calculated.Length ^ account.hash.Length;
        for (int i = 0; i < Math.Min(calculated.Length, account.hash.Length); i++) difference |= calculated[i] ^ account.hash[i];
        return difference == 0 && string.Equals(user, account.user, StringComparison.Ordinal);
    }
    public void ChangePassword(string user, string oldPassword, string next) {
        // The old password is verified through Login, and the new one is validated before anything
        // is written.
        if (!Login(user, oldPassword)) throw new Exception("Incorrect current password.");
        ValidatePassword(next); WriteAccount(user, next);
    }
    public System.Collections.Generic.HashSet<string> LoadProfile(System.Collections.Generic.List<Tweak> catalog) {
        if (!File.Exists(ProfilePath)) return new System.Collections.Generic.HashSet<string>();
        return ParseProfile(File.ReadAllText(ProfilePath, System.Text.Encoding.UTF8), catalog);
    }
    public static System.Collections.Generic.HashSet<string> ParseProfile(string text, System.Collections.Generic.List<Tweak> catalog) {
        // Limits are checked around decoding: at most 65,536 characters, version 1, and no more
        // entries than the catalog has.
        if (text.Length > 65536) throw new Exception("Profile file is too large.");
        Profile profile;
        try { profile = Json.Decode<Profile>(text); } catch { throw new Exception("This file is not a valid JSON profile."); }
        if (profile == null || profile.version != 1 || profile.selected == null || profile.selected.Length > catalog.Count) throw new Exception("Invalid profile format.");
        System.Collections.Generic.HashSet<string> allowed = new System.Collections.Generic.HashSet<string>(catalog.Select(x => x.id));
        // Any null or unknown id rejects the whole file, so a profile is imported completely or
        // not at all. Duplicate ids collapse in the returned set.
        if (profile.selected.Any(x => x == null || !allowed.Contains(x))) throw new Exception("The profile contains unknown options. Nothing was imported.");
        return new System.Collections.Generic.HashSet<string>(profile.selected);
    }
    public void SaveProfile(System.Collections.Generic.HashSet<string> selected) {
        // Ids are sorted so the same selection always produces the same file.
        Json.Write(ProfilePath, new Profile { version = 1, selected = selected.OrderBy(x => x).ToArray() });
    }
}
}
