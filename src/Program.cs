using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DallaRio {
public static class Program {
    static string Data(string name) { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name); }
    public static readonly Icon AppIcon = new Icon(Data("app.ico"));
    public static readonly Image Brand = Image.FromFile(Data("brand.png"));
    public static List<Tweak> LoadCatalog() { return Json.Read<List<Tweak>>(Data("catalog.json")); }

    static int Check(Action test) {
        try { test(); return 0; } catch (Exception ex) { Console.WriteLine(ex.Message); return 1; }
    }
    [STAThread]
    public static int Main(string[] args) {
        // The core self-test needs no display, so windowing starts only after it.
        if (args.Length > 0 && args[0] == "--self-test") return Check(SelfTests.Run);
        Application.EnableVisualStyles();
        if (args.Length > 0 && args[0] == "--ui-test") return Check(() => SelfTests.Ui(args.Length > 1 ? args[1] : Path.Combine(Path.GetTempPath(), "seltanor-ui-test")));
        string root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "seltanor");
        L10n.Initialize(root);
        List<Tweak> catalog = LoadCatalog();
        while (true) {
            DiscordAuth auth;
            Theme.Apply(new AppearanceSettings());
            using (DiscordLoginForm login = new DiscordLoginForm(root, Brand)) {
                if (login.ShowDialog() != DialogResult.OK) return 0;
                auth = login.Auth;
            }
            DataStore store = new DataStore(root, auth.User.id);
            OptimizerEngine engine = new OptimizerEngine(store, catalog, new RegistryStore(), new PowerCfgSettings());
            MainForm form = new MainForm(store, engine, Brand, auth.User.username, false, auth);
            Application.Run(form);
            if (form.DialogResult != DialogResult.Retry) return 0;
            // The sign-out call runs off the UI thread, so its awaits need no message loop.
            Task.Run(() => auth.Logout()).Wait();
        }
    }
}
}
