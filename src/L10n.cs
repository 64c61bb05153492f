using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace DallaRio {
public static class L10n {
    // Code, English name and the language's own name.
    static readonly string[][] languages = {
        new[] { "en", "English", "English" }, new[] { "de", "German", "Deutsch" }, new[] { "fr", "French", "Français" }, new[] { "es", "Spanish", "Español" },
        new[] { "it", "Italian", "Italiano" }, new[] { "pt", "Portuguese", "Português" }, new[] { "nl", "Dutch", "Nederlands" }, new[] { "pl", "Polish", "Polski" },
        new[] { "tr", "Turkish", "Türkçe" }, new[] { "ru", "Russian", "Русский" }, new[] { "uk", "Ukrainian", "Українська" }, new[] { "cs", "Czech", "Čeština" },
        new[] { "sv", "Swedish", "Svenska" }, new[] { "da", "Danish", "Dansk" }, new[] { "fi", "Finnish", "Suomi" }, new[] { "nb", "Norwegian", "Norsk bokmål" },
        new[] { "hu", "Hungarian", "Magyar" }, new[] { "ro", "Romanian", "Română" }, new[] { "el", "Greek", "Ελληνικά" }, new[] { "ja", "Japanese", "日本語" },
        new[] { "ko", "Korean", "한국어" }, new[] { "zh", "Chinese", "中文" }, new[] { "id", "Indonesian", "Bahasa Indonesia" }
    };
    static Dictionary<string, Dictionary<string, string>> table;
    static string root;
    static string language = "en";
    public static string Language { get { return language; } }
    static string SavedPath { get { return Path.Combine(root, "language.txt"); } }

    public static void Initialize(string dataRoot) {
        root = dataRoot;
        string saved = File.Exists(SavedPath) ? File.ReadAllText(SavedPath).Trim() : null;
        language = Codes().Contains(saved) ? saved : "en";
    }
    public static void Set(string code) {
        language = code;
        if (root != null) { Directory.CreateDirectory(root); File.WriteAllText(SavedPath, code); }
        foreach (LocalizedForm form in LocalizedForm.Open.ToArray()) form.Retranslate();
    }
    public static string T(string text) {
        if (string.IsNullOrEmpty(text) || language == "en") return text;
        if (table == null) table = Json.Read<Dictionary<string, Dictionary<string, string>>>(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "translations.json"));
        Dictionary<string, string> row; string value;
        return table.TryGetValue(text, out row) && row.TryGetValue(language, out value) ? value : text;
    }
    public static string[] Codes() { return languages.Select(x => x[0]).ToArray(); }
    public static string[] Names(string code) { return languages.First(x => x[0] == code); }
    public static void Choose(IWin32Window owner) { using (LanguageForm form = new LanguageForm()) form.ShowDialog(owner); }
}
public class LocalizedForm : Form {
    internal static readonly List<LocalizedForm> Open = new List<LocalizedForm>();
    // English originals of the form's title and of every Label, Button and CheckBox on it.
    readonly Dictionary<Control, string> originals = new Dictionary<Control, string>();
    readonly HashSet<Control> hooked = new HashSet<Control>();
    string title;
    bool translating;
    public LocalizedForm() { Open.Add(this); Disposed += delegate { Open.Remove(this); }; }

    void Hook(Control c) {
        if (!hooked.Add(c)) return;
        c.ControlAdded += (s, e) => Hook(e.Control);
        c.Disposed += delegate { hooked.Remove(c); originals.Remove(c); };
        if (c is Label || c is ButtonBase) { c.TextChanged += delegate { if (!translating) Translate(c); }; Translate(c); }
        foreach (Control child in c.Controls) Hook(child);
    }
    // A text set from outside is the new English original; the control shows its translation.
    void Translate(Control c) { originals[c] = c.Text; Display(c, L10n.T(c.Text)); }
    void Display(Control c, string text) { translating = true; try { c.Text = text; } finally { translating = false; } }
    protected override void OnControlAdded(ControlEventArgs e) { Hook(e.Control); base.OnControlAdded(e); }
    protected override void OnTextChanged(EventArgs e) {
        if (!translating) { title = Text; Display(this, L10n.T(title)); }
        base.OnTextChanged(e);
    }
    public void Retranslate() {
        if (title != null) Display(this, L10n.T(title));
        foreach (KeyValuePair<Control, string> pair in originals.ToArray()) Display(pair.Key, L10n.T(pair.Value));
        Invalidate(true);
    }
}
public class LanguageForm : LocalizedForm {
    readonly TextBox search;
    readonly ListBox list;
    public LanguageForm() {
        Text = "Language · seltanor"; Icon = Program.AppIcon; BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Font(10);
        ClientSize = new Size(420, 470); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; MinimizeBox = false; StartPosition = FormStartPosition.CenterParent;
        Controls.Add(Theme.Label("Choose your language", 22, 16, 376, 34, 15, null, FontStyle.Bold));
        search = Theme.Input(24, 60, 372, false); search.AccessibleName = "Search languages"; Controls.Add(search);
        list = new ListBox { Location = new Point(24, 100), Size = new Size(372, 300), BackColor = Theme.Panel, ForeColor = Theme.Text, BorderStyle = BorderStyle.FixedSingle, DrawMode = DrawMode.OwnerDrawFixed, ItemHeight = 28 };
        // Items are the codes; each is drawn with its own and its English name.
        list.DrawItem += (s, e) => {
            e.DrawBackground();
            if (e.Index < 0) return;
            string[] names = L10n.Names((string)list.Items[e.Index]);
            TextRenderer.DrawText(e.Graphics, names[2] + "  ·  " + names[1] + "  (" + names[0] + ")", list.Font, e.Bounds, (e.State & DrawItemState.Selected) != 0 ? Theme.Contrast(SystemColors.Highlight) : Theme.Text, TextFormatFlags.Left | TextFormatFlags.VerticalCenter);
        };
        Controls.Add(list);
        search.TextChanged += delegate { Filter(); };
        Button apply = Theme.Button("Apply", 266, 416, 130, 34, delegate { if (list.SelectedItem == null) return; L10n.Set((string)list.SelectedItem); DialogResult = DialogResult.OK; Close(); }, true);
        Button cancel = Theme.Button("Cancel", 124, 416, 130, 34, delegate { DialogResult = DialogResult.Cancel; Close(); });
        Controls.Add(apply); Controls.Add(cancel); AcceptButton = apply; CancelButton = cancel;
        Filter();
    }
    // Matches the code, the English name or the own name; the current language stays selected when listed.
    void Filter() {
        string query = search.Text.Trim();
        list.Items.Clear();
        foreach (string code in L10n.Codes())
            if (L10n.Names(code).Any(x => x.IndexOf(query, StringComparison.CurrentCultureIgnoreCase) >= 0)) list.Items.Add(code);
        if (list.Items.Count > 0) list.SelectedIndex = Math.Max(0, list.Items.IndexOf(L10n.Language));
    }
}
}
