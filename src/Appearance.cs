/*
 * Edits appearance settings in a dialog that builds one row per setting and writes each change
 * into a separate draft object. The form hands back either the normalized draft, a fresh default
 * set or the caller's object through Result, depending on whether the user saves, resets or
 * cancels. AppearanceSettings stores the colors as packed ARGB integers alongside numeric ranges
 * that Normalize clamps. Motion fades a form in with a UI timer. The three Button subclasses paint
 * everything themselves: a background matching their parent, then rounded shapes and text.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace DallaRio
{
    public class AppearanceForm : LocalizedForm
    {
        /// <summary>
        /// Starts as the caller's object and is replaced only by Save (with the normalized draft)
        /// or Reset (with new defaults), both closing with OK; after Cancel or Escape it still
        /// refers to the object passed in.
        /// </summary>
        public AppearanceSettings Result;
        /// <summary>
        /// Obtained by encoding the caller's settings to JSON and decoding them back; every row
        /// setter writes here, not into the caller's object.
        /// </summary>
        readonly AppearanceSettings draft;
        readonly FlowLayoutPanel list;
        readonly Panel preview;
        readonly Label sample, caption;
        readonly Button sampleButton;

        public AppearanceForm(AppearanceSettings current)
        {
            draft = Json.Decode<AppearanceSettings>(Json.Encode(current));
            // Clamping before the rows are built keeps their starting values inside the row
            // ranges, e.g. scale 1.5 becomes 1.2 and shows as 120, and guarantees a non-blank font
            // name for the combo box.
            draft.Normalize();
            Result = current;
            Text = "Appearance studio · seltanor Premium";
            Icon = Program.AppIcon;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Font(10);
            ClientSize = new Size(790, 710);
            MinimumSize = new Size(790, 710);
            StartPosition = FormStartPosition.CenterParent;
            Controls.Add(Theme.Label("Appearance studio", 24, 14, 720, 48, 21, null, FontStyle.Bold));
            Controls.Add(Theme.Label("PREMIUM  /  Changes are saved per Discord account", 26, 64, 720, 24, 9, Theme.Muted));
            preview = new Panel { Location = new Point(26, 105), Size = new Size(720, 114), Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right };
            sample = Theme.Label("Your workspace, your style", 18, 18, 450, 28, 14, null, FontStyle.Bold);
            caption = Theme.Label("Preview your colors before saving.", 18, 57, 450, 25, 9);
            // The button's action is empty; it only displays the accent color inside the preview
            // panel.
            sampleButton = Theme.Button("Accent preview", 535, 38, 165, 34, () => { }, true);
            preview.Controls.Add(sample); preview.Controls.Add(caption); preview.Controls.Add(sampleButton); Controls.Add(preview);
            list = new FlowLayoutPanel { Location = new Point(26, 237), Size = new Size(738, 390), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, AutoScroll = true, WrapContents = false, FlowDirection = FlowDirection.TopDown, BackColor = Theme.Bg };
            Controls.Add(list);
            Section("Colors");
            // Each color row receives a getter and a setter over one draft field, so one ColorRow
            // routine serves all ten colors.
            ColorRow("Accent", () => draft.accent, v => { draft.accent = v; }); ColorRow("Window background", () => draft.canvas, v => { draft.canvas = v; }); ColorRow("Sidebar", () => draft.sidebar, v => { draft.sidebar = v; });
            ColorRow("Cards", () => draft.surface, v => { draft.surface = v; }); ColorRow("Borders", () => draft.border, v => { draft.border = v; }); ColorRow("Main text", () => draft.text, v => { draft.text = v; });
            ColorRow("Secondary text", () => draft.muted, v => { draft.muted = v; }); ColorRow("Buttons", () => draft.button, v => { draft.button = v; }); ColorRow("Success indicators", () => draft.success, v => { draft.success = v; }); ColorRow("Error indicators", () => draft.error, v => { draft.error = v; });
            Section("Layout & typography");
            // The two percentage rows show float fractions as whole percents: 1.05 shows as 105,
            // and choosing 110 stores 1.1f. Their 90–120 and 90–115 bounds match Normalize.
            NumberRow("Interface scale (%)", 90, 120, (decimal)(draft.scale * 100f), 5, v => draft.scale = (float)v / 100f);
            NumberRow("Text size (%)", 90, 115, (decimal)(draft.fontScale * 100f), 5, v => draft.fontScale = (float)v / 100f);
            NumberRow("Sidebar width", 220, 280, draft.sidebarWidth, 10, v => draft.sidebarWidth = (int)v);
            NumberRow("Corner radius", 0, 16, draft.cornerRadius, 1, v => draft.cornerRadius = (int)v);
            NumberRow("Card opacity (%)", 35, 100, draft.cardOpacity, 5, v => draft.cardOpacity = (int)v);
            NumberRow("Background dimming (%)", 0, 80, draft.backgroundDim, 5, v => draft.backgroundDim = (int)v);
            Panel f = Row("Font family");
            var fonts = new ComboBox { Location = new Point(300, 5), Width = 340, DropDownStyle = ComboBoxStyle.DropDownList, BackColor = Theme.Panel, ForeColor = Theme.Text };
            foreach (FontFamily ff in FontFamily.Families) fonts.Items.Add(ff.Name);
            // A saved family that is not installed is appended, so setting SelectedItem on the
            // drop-down list still finds a matching entry.
            if (!fonts.Items.Contains(draft.fontFamily)) fonts.Items.Add(draft.fontFamily);
            // The handler is attached after the initial selection, so populating the box does not
            // write back to the draft.
            fonts.SelectedItem = draft.fontFamily; fonts.SelectedIndexChanged += (s, e) => draft.fontFamily = (string)fonts.SelectedItem; f.Controls.Add(fonts);
            CheckRow("Two-column tweak cards", draft.twoColumns, v => draft.twoColumns = v);
            CheckRow("Window opening animation", draft.animations, v => draft.animations = v);
            Section("Background image");
            Panel img = Row(string.IsNullOrEmpty(draft.background) ? "No image · solid dark theme" : Path.GetFileName(draft.background)); img.Height = 82;
            // Row adds its label first, so index 0 is the label; it is widened to fit a file name
            // and updated when the image changes.
            Label imageName = (Label)img.Controls[0]; imageName.Width = 660;
            // Files over 15,000,000 bytes or larger than 8192 pixels on either side are rejected
            // by throwing, and the message is shown in a box. Only the path is stored; the image
            // loaded for the size check is disposed right away.
            img.Controls.Add(Theme.Button("Choose image", 0, 40, 150, 32, () => { using (var d = new OpenFileDialog { Filter = "Images (*.png;*.jpg;*.jpeg)|*.png;*.jpg;*.jpeg" }) if (d.ShowDialog(this) == DialogResult.OK) { try { if (new FileInfo(d.FileName).Length > 15000000) throw new Exception("Choose an image smaller than 15 MB."); using (var image = Image.FromFile(d.FileName)) if (image.Width > 8192 || image.Height > 8192) throw new Exception("Maximum image dimensions: 8192 × 8192."); draft.background = d.FileName; imageName.Text = Path.GetFileName(d.FileName); } catch (Exception ex) { LocalizedMessageBox.Show(this, ex.Message, "Background image"); } } }, false));
            // An empty path means no image, the same value Normalize substitutes for null.
            img.Controls.Add(Theme.Button("Remove image", 164, 40, 150, 32, () => { draft.background = string.Empty; imageName.Text = "No image · solid dark theme"; }, false));
            Panel footer = new Panel { Dock = DockStyle.Bottom, Height = 64, BackColor = Theme.Side }; Controls.Add(footer);
            // Reset ignores the draft entirely and returns a newly constructed settings object
            // carrying the field defaults.
            footer.Controls.Add(Theme.Button("Reset to default", 24, 16, 165, 34, () => { if (LocalizedMessageBox.Show(this, "Reset all appearance settings to the standard dark theme?", "Reset appearance", MessageBoxButtons.YesNo) == DialogResult.Yes) { Result = new AppearanceSettings(); DialogResult = DialogResult.OK; Close(); } }, false));
            // The draft is clamped once more before it becomes Result.
            Button save = Theme.Button("Save changes", 610, 16, 150, 34, () => { draft.Normalize(); Result = draft; DialogResult = DialogResult.OK; Close(); }, true); save.Anchor = AnchorStyles.Top | AnchorStyles.Right; footer.Controls.Add(save);
            // CancelButton makes Escape run the cancel action. UpdatePreview runs last, after
            // every row exists, so the preview opens with the draft's colors.
            Button cancel = Theme.Button("Cancel", 480, 16, 115, 34, () => { DialogResult = DialogResult.Cancel; Close(); }, false); cancel.Anchor = AnchorStyles.Top | AnchorStyles.Right; footer.Controls.Add(cancel); CancelButton = cancel; UpdatePreview();
        }
        /// <summary>
        /// Adds a 690×44 panel with its caption label at index 0 to the top-down list, so rows
        /// appear in the order the constructor calls these helpers.
        /// </summary>
        Panel Row(string name)
        {
            Panel row = new Panel { Width = 690, Height = 44, Margin = new Padding(0, 0, 0, 4) };
            Label lab = Theme.Label(name, 0, 10, 290, 24, 10); lab.Anchor = AnchorStyles.Top | AnchorStyles.Left; row.Controls.Add(lab); list.Controls.Add(row); return row;
        }
        /// <summary>
        /// Section headers reuse Row with upper-cased text, a shorter height and the muted color.
        /// </summary>
        void Section(string name) { Panel row = Row(name.ToUpperInvariant()); row.Height = 36; row.Controls[0].ForeColor = Theme.Muted; }
        /// <summary>
        /// The button caption shows the color in hex beside a swatch. A second Click handler
        /// rereads get(), so after a click the swatch and caption show whatever the field now holds
        /// and stay the same if the picker was cancelled.
        /// </summary>
        void ColorRow(string name, Func<int> get, Action<int> set)
        {
            Panel row = Row(name);
            // The picker is seeded with the current value; on OK the ARGB integer is stored and
            // the preview repainted.
            Button btn = Theme.Button("Choose color", 300, 3, 155, 34, () => { using (var dialog = new ColorPickerForm(name, Color.FromArgb(get()))) if (dialog.ShowDialog(this) == DialogResult.OK) { set(dialog.SelectedColor.ToArgb()); UpdatePreview(); } }, false);
            row.Controls.Add(btn); Panel swatch = new Panel { Location = new Point(478, 8), Size = new Size(140, 24), BackColor = Color.FromArgb(get()) }; row.Controls.Add(swatch);
            btn.Text = ColorMath.Hex(Color.FromArgb(get())); btn.AccessibleName = "Edit " + name + " color"; btn.Click += (s, e) => { swatch.BackColor = Color.FromArgb(get()); btn.Text = ColorMath.Hex(Color.FromArgb(get())); };
        }
        void NumberRow(string name, decimal min, decimal max, decimal value, decimal increment, Action<decimal> set)
        {
            // The starting value is clamped because NumericUpDown throws when Value lies outside
            // Minimum–Maximum; a sidebar width of 300 would show as 280.
            Panel row = Row(name); var input = new NumericUpDown { Minimum = min, Maximum = max, Value = Math.Max(min, Math.Min(max, value)), Increment = increment, Location = new Point(300, 7), Width = 140, BackColor = Theme.Panel, ForeColor = Theme.Text };
            // Subscribed after Value is set, so only user changes reach the setter, once per step.
            input.ValueChanged += (s, e) => set(input.Value); row.Controls.Add(input);
        }
        void CheckRow(string name, bool value, Action<bool> set)
        {
            // The row's label is empty and the checkbox sits at the same x position, so
            // BringToFront keeps the checkbox above the label and clickable.
            Panel row = Row(string.Empty); var check = new CheckBox { Text = name, Checked = value, Location = new Point(0, 5), Size = new Size(660, 32), ForeColor = Theme.Text };
            check.CheckedChanged += (s, e) => set(check.Checked); row.Controls.Add(check); check.BringToFront();
        }
        /// <summary>
        /// Only the surface, text, muted and accent colors appear in the preview. The button's text
        /// color comes from Theme.Contrast so it stays readable on the accent.
        /// </summary>
        void UpdatePreview() { preview.BackColor = Color.FromArgb(draft.surface); sample.ForeColor = Color.FromArgb(draft.text); caption.ForeColor = Color.FromArgb(draft.muted); sampleButton.BackColor = Color.FromArgb(draft.accent); sampleButton.ForeColor = Theme.Contrast(sampleButton.BackColor); preview.Invalidate(true); }
    }

    /// <summary>
    /// Field defaults form the standard dark theme; colors are opaque ARGB integers from
    /// Color.ToArgb, read back with Color.FromArgb.
    /// </summary>
    public class AppearanceSettings
    {
        public int accent = Color.FromArgb(114, 137, 255).ToArgb(), canvas = Color.FromArgb(18, 19, 22).ToArgb(), sidebar = Color.FromArgb(23, 24, 28).ToArgb(), surface = Color.FromArgb(29, 31, 36).ToArgb(), border = Color.FromArgb(48, 51, 59).ToArgb(), text = Color.FromArgb(240, 241, 245).ToArgb(), muted = Color.FromArgb(161, 166, 178).ToArgb(), button = Color.FromArgb(40, 43, 51).ToArgb(), success = Color.FromArgb(100, 206, 160).ToArgb(), error = Color.FromArgb(241, 131, 143).ToArgb();
        public float scale = 1, fontScale = 1;
        public bool animations = true, twoColumns = true;
        public string background = string.Empty, fontFamily = "Segoe UI";
        public int sidebarWidth = 236, cornerRadius = 8, cardOpacity = 92, backgroundDim = 25;
        /// <summary>
        /// Math.Max and Math.Min pass NaN through, so non-finite scales are reset to 1 before
        /// clamping. Examples: sidebarWidth 200 becomes 220, cardOpacity 120 becomes 100, and a
        /// null background becomes empty.
        /// </summary>
        public void Normalize()
        {
            scale = float.IsNaN(scale) || float.IsInfinity(scale) ? 1 : Math.Max(.9f, Math.Min(1.2f, scale));
            fontScale = float.IsNaN(fontScale) || float.IsInfinity(fontScale) ? 1 : Math.Max(.9f, Math.Min(1.15f, fontScale));
            sidebarWidth = Math.Max(220, Math.Min(280, sidebarWidth)); cornerRadius = Math.Max(0, Math.Min(16, cornerRadius));
            cardOpacity = Math.Max(35, Math.Min(100, cardOpacity)); backgroundDim = Math.Max(0, Math.Min(80, backgroundDim));
            if (string.IsNullOrWhiteSpace(fontFamily)) fontFamily = "Segoe UI"; background = background ?? string.Empty;
        }
    }

    public static class Motion
    {
        /// <summary>
        /// A global switch; when false, Reveal leaves opacity untouched.
        /// </summary>
        public static bool Enabled = true;

        /// <summary>
        /// Sets opacity to 0, then every 16 ms adds 0.09, capped at 1, reaching full opacity on the
        /// twelfth tick. The timer is disposed at full opacity, when the form is found disposed, or
        /// on FormClosed, whichever comes first.
        /// </summary>
        public static void Reveal(Form form)
        {
            if (!Enabled) return;
            form.Opacity = 0;
            var fade = new Timer { Interval = 16 };
            fade.Tick += (s, e) =>
            {
                if (form.IsDisposed)
                {
                    fade.Dispose();
                    return;
                }
                form.Opacity = Math.Min(1, form.Opacity + .09);
                if (form.Opacity >= 1) fade.Dispose();
            };
            form.FormClosed += (s, e) => fade.Dispose();
            fade.Start();
        }
    }

    /// <summary>
    /// Custom owner-drawn rounded action control with focus, disabled and hover states.
    /// </summary>
    public class NeonButton : Button
    {
        /// <summary>
        /// hover is only ever 0 or 1 via MoveTo and scales alpha values in OnPaint; down shifts the
        /// shape while pressed.
        /// </summary>
        float hover; bool down;
        /// <summary>
        /// With Opaque set and OnPaintBackground empty, OnPaint must fill the whole client area
        /// itself.
        /// </summary>
        public NeonButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        void MoveTo(float value) { hover = value; Invalidate(); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); MoveTo(1); }
        /// <summary>
        /// Clearing down on leave keeps the button from staying drawn as pressed when the mouse is
        /// released outside it.
        /// </summary>
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); down = false; MoveTo(0); }
        protected override void OnMouseDown(MouseEventArgs e) { base.OnMouseDown(e); down = true; Invalidate(); }
        protected override void OnMouseUp(MouseEventArgs e) { base.OnMouseUp(e); down = false; Invalidate(); }
        protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
        protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            // Parent color resolution: a Surface parent supplies its Fill, an opaque parent its
            // BackColor, and anything else falls back to Theme.Side, so the corners outside the
            // rounded shape blend in.
            Color background = Parent is Surface ? ((Surface)Parent).Fill : (Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Side);
            using (var brush = new SolidBrush(background)) g.FillRectangle(brush, ClientRectangle);

            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Pressing moves the shape down 1 pixel. Subtracting 3 leaves room for that offset and
            // the outline, and Math.Max keeps the size at least 1 on tiny buttons.
            Rectangle rect = new Rectangle(1, down ? 2 : 1, Math.Max(1, Width - 3), Math.Max(1, Height - 3));
            using (var path = Theme.Round(rect, Theme.Radius))
            {
                // Alpha is forced to 255 so a translucent BackColor cannot show the background
                // through the body.
                using (var button = new SolidBrush(Color.FromArgb(255, Enabled ? BackColor : Theme.Panel))) g.FillPath(button, path);
                // The hover overlay is accent at alpha 24 when hovered and fully transparent
                // otherwise.
                using (var fill = new SolidBrush(Color.FromArgb((int)(hover * 24), Theme.Accent))) g.FillPath(fill, path);
                // The outline is drawn only with a border size or focus. Focus uses solid accent,
                // hover uses accent at alpha 100 + 1 × 155 = 255, otherwise Theme.Line.
                if (FlatAppearance.BorderSize > 0 || Focused)
                    using (var outline = new Pen(Focused ? Theme.Accent : hover > 0 ? Color.FromArgb((int)(100 + hover * 155), Theme.Accent) : Theme.Line))
                        g.DrawPath(outline, path);
            }
            TextFormatFlags flags = TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform;
            // Only MiddleLeft gives left-aligned text; every other TextAlign value centers it.
            flags |= TextAlign == ContentAlignment.MiddleLeft ? TextFormatFlags.Left : TextFormatFlags.HorizontalCenter;
            rect.X += Padding.Left; rect.Width -= Padding.Left;
            TextRenderer.DrawText(g, Text, Font, rect, Enabled ? ForeColor : Theme.Muted, flags);
        }
    }

    /// <summary>
    /// Custom owner-drawn sidebar button that avoids native highlight repainting on dark themes.
    /// </summary>
    public sealed class NavigationButton : Button
    {
        /// <summary>
        /// Read only in OnPaint and not invalidated on assignment; the new state shows on the next
        /// repaint.
        /// </summary>
        public bool Selected;
        bool hover;
        public NavigationButton() { SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnMouseEnter(EventArgs e) { base.OnMouseEnter(e); hover = true; Invalidate(); }
        protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); hover = false; Invalidate(); }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            Color background = Parent is Surface ? ((Surface)Parent).Fill : (Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Side);
            using (var brush = new SolidBrush(background)) g.FillRectangle(brush, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            if (Selected || hover)
                using (var path = Theme.Round(new Rectangle(0, 0, Width - 1, Height - 1), Theme.Radius))
                using (var brush = new SolidBrush(Selected ? Theme.ButtonFill : Theme.Panel)) g.FillPath(brush, path);
            // A 3-pixel accent bar centered vertically on the left edge: with Height 40 it spans y
            // 11 to 29.
            if (Selected) using (var marker = new SolidBrush(Theme.Accent)) g.FillRectangle(marker, 0, Height / 2 - 9, 3, 18);
            // Text starts 18 pixels in to clear the marker and leaves 12 pixels on the right.
            Rectangle textRect = new Rectangle(18, 0, Width - 30, Height);
            TextRenderer.DrawText(g, Text, Font, textRect, Enabled ? (Selected ? Theme.Text : Theme.Muted) : Theme.Muted, TextFormatFlags.Left | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform);
            if (Focused) ControlPaint.DrawFocusRectangle(g, new Rectangle(5, 5, Width - 11, Height - 11));
        }
    }

    /// <summary>
    /// Custom ON/OFF status button.
    /// </summary>
    public sealed class StateSwitch : Button
    {
        /// <summary>
        /// Only drawn here; nothing in this class changes it on click.
        /// </summary>
        public bool IsOn;
        public StateSwitch() { FlatStyle = FlatStyle.Flat; FlatAppearance.BorderSize = 0; Cursor = Cursors.Hand; SetStyle(ControlStyles.UserPaint | ControlStyles.Opaque | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true); }
        protected override void OnPaintBackground(PaintEventArgs e) { }
        protected override void OnPaint(PaintEventArgs e)
        {
            Graphics g = e.Graphics;
            Color background = Parent is Surface ? ((Surface)Parent).Fill : (Parent != null && Parent.BackColor.A == 255 ? Parent.BackColor : Theme.Side);
            using (var brush = new SolidBrush(background)) g.FillRectangle(brush, ClientRectangle);
            g.SmoothingMode = SmoothingMode.AntiAlias;
            // Fixed geometry: the ON/OFF text takes x 0–29 and the track x 28–67. The knob sits at
            // x 31 when off and x 49 when on, staying inside the track.
            Rectangle track = new Rectangle(28, 3, 39, 19);
            using (var path = Theme.Round(track, 9))
            using (var brush = new SolidBrush(Enabled ? (IsOn ? Theme.Accent : Color.FromArgb(64, 70, 84)) : Theme.Line)) g.FillPath(brush, path);
            using (var knob = new SolidBrush(Enabled ? Theme.Text : Theme.Muted)) g.FillEllipse(knob, IsOn ? 49 : 31, 6, 13, 13);
            // The 7.5-point font is created and disposed on every paint.
            using (var font = Theme.Font(7.5f)) TextRenderer.DrawText(g, IsOn ? "ON" : "OFF", font, new Rectangle(0, 1, 29, 23), Enabled ? Theme.Text : Theme.Muted, TextFormatFlags.Left | TextFormatFlags.VerticalCenter | TextFormatFlags.PreserveGraphicsClipping | TextFormatFlags.PreserveGraphicsTranslateTransform | TextFormatFlags.NoPadding);
            if (Focused) ControlPaint.DrawFocusRectangle(g, ClientRectangle);
        }
    }
}
