using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.Versioning;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace DallaRio
{
    public static class SelfTests
    {
        /// <summary>
        /// Every check goes through here; the first false condition throws, which stops the run and
        /// skips any checks after it.
        /// </summary>
        static void Assert(bool condition, string text) { if (!condition) throw new Exception("TEST FAILED: " + text); }
        /// <summary>
        /// Passes only when the action throws. Any exception type counts, and nothing checks which
        /// exception was thrown or why.
        /// </summary>
        static void Reject(Action action, string message)
        {
            bool rejected = false;
            try { action(); }
            catch { rejected = true; }
            Assert(rejected, message);
        }

        /// <summary>
        /// Non-UI test pass: each check relies on state left by earlier steps, so the order of
        /// steps matters.
        /// </summary>
        public static void Run()
        {
            // A fresh GUID in the name gives each run its own empty data folder, so earlier runs
            // never leave accounts or profiles behind.
            string root = Path.Combine(Path.GetTempPath(), "seltanor-core-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                // Very tall, very wide and one-pixel images. For each one, the computed rectangle
                // must be at least 1200 by 800 and start at or before the viewport origin.
                Size[] wallpapers = new Size[] { new Size(50, 400), new Size(4000, 100), new Size(1, 1) };
                foreach (Size wallpaper in wallpapers)
                {
                    RectangleF placement = Backdrop.Cover(new Size(1200, 800), wallpaper);
                    Assert(placement.Width >= 1200 && placement.Height >= 800 && placement.X <= 0 && placement.Y <= 0, "wallpaper always covers viewport");
                }
                // Each field is out of range or not a finite number. Normalize must turn NaN and
                // infinite scales into 1, a negative sidebar width into 220, a negative radius and
                // dim into 0, and cap opacity at 100.
                var scales = new AppearanceSettings { scale = float.NaN, fontScale = float.PositiveInfinity, sidebarWidth = -1, cornerRadius = -4, cardOpacity = 800, backgroundDim = -2 };
                scales.Normalize();
                Assert(scales.scale == 1 && scales.fontScale == 1 && scales.sidebarWidth == 220 && scales.cornerRadius == 0 && scales.cardOpacity == 100 && scales.backgroundDim == 0, "appearance input bounds");
                // A JSON round trip must keep values that differ from the defaults, including a
                // false boolean.
                var appearance = Json.Decode<AppearanceSettings>(Json.Encode(new AppearanceSettings { twoColumns = false, sidebarWidth = 270, accent = 123 }));
                Assert(!appearance.twoColumns && appearance.sidebarWidth == 270 && appearance.accent == 123, "appearance settings survive serialization");
                // A radius of 0 must still give a path with points, so square corners are allowed.
                using (GraphicsPath square = Theme.Round(new Rectangle(0, 0, 10, 10), 0)) Assert(square.PointCount > 0, "square corners supported");
                // "#7289FF" must parse to 114, 137, 255, one byte for each pair of hex digits.
                Color testColor; Assert(ColorMath.TryHex("#7289FF", out testColor) && testColor.R == 114 && testColor.G == 137 && testColor.B == 255, "HEX RGB conversion");
                Assert(!ColorMath.TryHex("#XYZ123", out testColor) && !ColorMath.TryHex("FFFF", out testColor), "invalid HEX rejected");
                // Leading and trailing spaces around the hex text are accepted.
                Assert(ColorMath.TryHex(" #FF00B1 ", out testColor) && testColor.R == 255 && testColor.G == 0 && testColor.B == 177, "reported magenta color");
                // A doubled '#' prefix and a null input must both return false rather than throw.
                Assert(!ColorMath.TryHex("##FF00B1", out testColor) && !ColorMath.TryHex(null, out testColor), "malformed prefix and null rejected");
                // Hue is in degrees, so 0, 120 and 240 must give pure red, lime and blue at full
                // saturation and value.
                Assert(ColorMath.Hsv(0, 1, 1).ToArgb() == Color.Red.ToArgb(), "HSV red");
                Assert(ColorMath.Hsv(120, 1, 1).ToArgb() == Color.Lime.ToArgb(), "HSV green");
                Assert(ColorMath.Hsv(240, 1, 1).ToArgb() == Color.Blue.ToArgb(), "HSV blue");
                // Zero saturation must give white whatever the hue, and zero value must give
                // black.
                Assert(ColorMath.Hsv(17, 0, 1).ToArgb() == Color.White.ToArgb(), "HSV white");
                Assert(ColorMath.Hsv(80, 1, 0).ToArgb() == Color.Black.ToArgb(), "HSV black");
                DiscordAuth.ConfigureNetworking();
                // After ConfigureNetworking the protocol choice must be left to the operating
                // system.
                Assert(ServicePointManager.SecurityProtocol == SecurityProtocolType.SystemDefault, "OS default TLS enabled");
                TargetFrameworkAttribute targetFramework = (TargetFrameworkAttribute)Attribute.GetCustomAttribute(typeof(Program).Assembly, typeof(TargetFrameworkAttribute));
                // Reads the compiled assembly's target framework attribute, which must name .NET
                // Framework 4.7.2 exactly.
                Assert(targetFramework != null && targetFramework.FrameworkName == ".NETFramework,Version=v4.7.2", "explicit framework target");
                // A TLS trust failure must produce a message that mentions certificates.
                Assert(DiscordAuth.ConnectionError(WebExceptionStatus.TrustFailure).Contains("certificate"), "certificate diagnostic");
                // The second argument is null here. The Premium runs in Ui pass an account id
                // instead.
                var store = new DataStore(root, null);
                var catalog = Program.LoadCatalog();
                // The catalog must hold 70 entries with 70 distinct ids, 58 of which are not of
                // type "guide".
                Assert(catalog.Count == 70 && catalog.Select(x => x.id).Distinct().Count() == 70, "catalog IDs");
                Assert(catalog.Count(x => x.type != "guide") == 58, "action count");

                store.Register("testuser", "long-test-password");
                Assert(store.Login("testuser", "long-test-password"), "correct login");
                Assert(!store.Login("testuser", "wrong-password"), "wrong password rejected");
                Assert(!store.Login("wronguser", "long-test-password"), "wrong user rejected");
                // A second Register call must throw even with a different user name, so the store
                // expects a single account.
                Reject(() => store.Register("another", "long-test-password"), "duplicate registration");
                // The raw account file must not contain the password text.
                Assert(!File.ReadAllText(store.AccountPath).Contains("long-test-password"), "no plaintext password");
                store.ChangePassword("testuser", "long-test-password", "new-test-password");
                Assert(!store.Login("testuser", "long-test-password") && store.Login("testuser", "new-test-password"), "password change");
                // Changing the password must leave the previous account file beside the new one
                // with a ".previous" suffix.
                Assert(File.Exists(store.AccountPath + ".previous"), "atomic backup");

                var selected = new HashSet<string> { "r01", "r05" };
                store.SaveProfile(selected);
                // A new store on the same folder must read back exactly the saved selection, so
                // the profile lives on disk.
                Assert(new DataStore(root, null).LoadProfile(catalog).SetEquals(selected), "profile survives new store");
                // The id "attack" is not in the catalog, so parsing must throw. A literal JSON
                // null must throw as well.
                Reject(() => DataStore.ParseProfile("{\"version\":1,\"selected\":[\"attack\"]}", catalog), "unknown profile IDs rejected");
                Reject(() => DataStore.ParseProfile("null", catalog), "null profile rejected");

                var registry = new MemoryRegistry();
                // Seeds an existing String value. Tweak "a" writes a DWord over this same name, so
                // the restore can be checked for type as well as value.
                var original = new RegSpec { path = "UnitTest", name = "first", kind = "String", value = "original" };
                registry.Write(original);
                var onTweak = new Tweak { id = "a", category = "Gaming", type = "registry", title = "First", path = "UnitTest", name = "first", kind = "DWord", value = 1 };
                // "second" is never written beforehand, so tweak "b" covers a value that was
                // absent before apply.
                var missingTweak = new Tweak { id = "b", category = "Gaming", type = "registry", title = "Second", path = "UnitTest", name = "second", kind = "DWord", value = 0 };
                var failingTweak = new Tweak { id = "c", category = "Gaming", type = "registry", title = "Fail", path = "UnitTest", name = "fail", kind = "DWord", value = 0 };
                var engine = new OptimizerEngine(store, new List<Tweak> { onTweak, missingTweak, failingTweak }, registry, null);
                // Writes to the name "fail" make the in-memory registry fail, which is how tweak
                // "c" ends up failed.
                registry.FailName = "fail";
                // Runs before each registry write and checks that at least one JSON journal
                // already exists in the backup folder, so the undo data is on disk before anything
                // changes.
                registry.BeforeWrite = () => Assert(Directory.GetFiles(store.BackupDir, "*.json").Length > 0, "journal saved before mutation");
                // Expected result: "a" and "b" applied and "c" failed. One failing tweak must not
                // stop the others.
                Operation partial = engine.Apply(new[] { "a", "b", "c" }, new Hardware(), null);
                Assert(partial.entries.Count(x => x.status == "applied") == 2 && partial.entries.Count(x => x.status == "failed") == 1, "partial failure isolated");
                Assert(engine.States(new Hardware())["a"].Active, "after-apply state");
                Operation restore = engine.Restore(engine.LatestUndo(), null, null);
                // After restore, "first" must again be a String holding "original", not the DWord
                // that the tweak wrote.
                Assert(registry.Read(onTweak).kind == "String" && Convert.ToString(registry.Read(onTweak).value) == "original", "exact original type/value restored");
                // A value that did not exist before apply must be removed again, not left at the
                // tweak's value.
                Assert(!registry.Read(missingTweak).exists, "missing value restored as missing");
                Assert(restore.entries.All(x => x.status == "restored"), "restore status");
                // A consumed undo must not be offered again.
                Assert(engine.LatestUndo() == null, "no stale undo");

                // Clearing FailName lets every write succeed for the single-toggle checks below.
                registry.FailName = null;
                engine.SetEnabled("a", true, new Hardware(), null);
                engine.SetEnabled("b", true, new Hardware(), null);
                // Turning "a" off must leave "b" on, so each toggle keeps its own backup.
                engine.SetEnabled("a", false, new Hardware(), null);
                Assert(!engine.States(new Hardware())["a"].Active && engine.States(new Hardware())["b"].Active, "single toggle off leaves other tweaks on");
                engine.SetEnabled("b", false, new Hardware(), null);
                // Turning off "b", whose value was absent, must remove the value again.
                Assert(!registry.Read(missingTweak).exists, "toggle off restores absent value");
                // "a" is already off with no saved original, so turning it off again must throw
                // rather than make up a value.
                Reject(() => engine.SetEnabled("a", false, new Hardware(), null), "no fabricated original state");
                // Enable twice, then disable. If the second enable had replaced the saved backup
                // with the DWord it wrote, the final type would be DWord instead of String.
                engine.SetEnabled("a", true, new Hardware(), null);
                engine.SetEnabled("a", true, new Hardware(), null);
                engine.SetEnabled("a", false, new Hardware(), null);
                Assert(registry.Read(onTweak).kind == "String", "repeated enable preserves first backup");

                // In-memory power plans. Read with a null plan follows whichever plan is active,
                // as the checks below depend on.
                var power = new MemoryPowerSettings();
                var powerEngine = new OptimizerEngine(store, catalog, registry, power);
                string activePlan = power.Active;
                foreach (Tweak cpuTweak in catalog.Where(x => x.type == "power-setting"))
                {
                    // Seeds a value that differs from the tweak's: 0 for "cpu-boost", 50 for every
                    // other power setting.
                    uint before = (uint)(cpuTweak.id == "cpu-boost" ? 0 : 50);
                    power.Write(activePlan, cpuTweak.name, before);
                    powerEngine.SetEnabled(cpuTweak.id, true, new Hardware(), null);
                    Assert(power.Read(cpuTweak.name, null).value == Convert.ToUInt32(cpuTweak.value), "CPU setting applied");
                    // A second engine built on a fresh store over the same folder stands in for a
                    // restart. It has only the persisted journal to work from.
                    var secondSession = new OptimizerEngine(new DataStore(root, null), catalog, registry, power);
                    power.Active = "second-plan";
                    // Switches to another plan and sets it to 77. Turning the tweak off must
                    // restore the first plan to its seeded value and leave 77 in the plan that is
                    // now active.
                    power.Write(power.Active, cpuTweak.name, 77u);
                    secondSession.SetEnabled(cpuTweak.id, false, new Hardware(), null);
                    Assert(power.Read(cpuTweak.name, activePlan).value == before && power.Read(cpuTweak.name, null).value == 77u, "restart restore targets original plan only");
                    // Puts the first plan back as active for the next catalog entry.
                    power.Active = activePlan;
                }

                // With no saved preference in the new folder, the language starts as English.
                L10n.Initialize(root); Assert(L10n.Language == "en", "default English");
                // In German and French, every catalog title and description must differ from the
                // English text, so none is left untranslated.
                foreach (var code in new[] { "de", "fr" }) { L10n.Set(code); foreach (var t in catalog) { Assert(L10n.T(t.title) != t.title, "localized catalog title " + t.id); Assert(L10n.T(t.description) != t.description, "localized catalog description " + t.id); } }
                // Set("de") must be saved under root, so initializing again reads German back.
                // English is then restored for later steps.
                L10n.Set("de"); L10n.Initialize(root); Assert(L10n.Language == "de", "language preference persists"); L10n.Set("en");
                Console.WriteLine("PASS: 70 options; login/hash; password change; persistence; profile validation; journal-before-write; isolated partial failure; verification; rollback type/value; absent values.");
                // Prints the hash of a fixed password and salt with one iteration, so the output
                // can be compared by hand.
                Console.WriteLine("PBKDF2-SHA256 vector: " + DataStore.Hash("password", Encoding.UTF8.GetBytes("salt1234"), 1));
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }

        /// <summary>
        /// Keeps processing window messages every 10 ms until the condition holds and throws after
        /// 15 seconds. The last DoEvents handles messages queued at the moment the work finished.
        /// </summary>
        static void PumpUntil(Func<bool> done)
        {
            var timer = Stopwatch.StartNew();
            while (!done())
            {
                Application.DoEvents();
                Thread.Sleep(10);
                if (timer.ElapsedMilliseconds > 15000) throw new Exception("UI operation did not finish within 15 seconds.");
            }
            Application.DoEvents();
        }

        /// <summary>
        /// UI test pass: builds the real forms, reaches into MainForm's private members by
        /// reflection and saves PNG screenshots under target.
        /// </summary>
        public static void Ui(string target)
        {
            // Switched off for the whole pass and not switched back on here.
            Motion.Enabled = false;
            Directory.CreateDirectory(target);
            // A separate GUID folder keeps this pass apart from Run's data and from earlier runs.
            string root = Path.Combine(Path.GetTempPath(), "seltanor-ui-test-" + Guid.NewGuid().ToString("N"));
            try
            {
                var store = new DataStore(root, null);
                var catalog = Program.LoadCatalog();
                var engine = new OptimizerEngine(store, catalog, new MemoryRegistry(), null);
                using (var login = new DiscordLoginForm(root, Program.Brand))
                {
                    login.Show(); Application.DoEvents();
                    using (var screenshot = new Bitmap(login.Width, login.Height))
                    {
                        // CopyFromScreen copies screen pixels at the form's position, so the form
                        // has to be shown and painted first, and a display must be available.
                        using (var graphics = Graphics.FromImage(screenshot)) graphics.CopyFromScreen(login.Location, Point.Empty, login.Size);
                        screenshot.Save(Path.Combine(target, "login.png"));
                    }
                    login.Close();
                }
                store.Register("seltanor", "test-password-seltanor");
                var savedAppearance = new AppearanceSettings { sidebarWidth = 280, accent = Color.Red.ToArgb() };
                // An appearance file with a red accent is saved for a non-Premium account; the
                // check below expects it to be ignored and the default accent used.
                Json.Write(store.ProfilePath + ".appearance.json", savedAppearance);
                using (var form = new MainForm(store, engine, Program.Brand, "seltanor", true, null))
                {
                    form.Show(); form.Refresh(); Application.DoEvents();
                    // No auth object is passed, so the saved red accent must be ignored and the
                    // theme must keep the default accent.
                    Assert(Theme.Accent.ToArgb() == new AppearanceSettings().accent, "Free account ignores saved Premium appearance");
                    form.ValidateLayout(); form.CaptureScreenshot(Path.Combine(target, "dashboard.png"));
                    // Visits each page in turn and captures three of them. Names must match the
                    // form's page keys exactly.
                    foreach (var page in new[] { "Gaming", "Windows", "Power", "Privacy", "Debloat", "Backups & history", "Profile & settings" }) { form.Navigate(page); Application.DoEvents(); if (page == "Windows") form.CaptureScreenshot(Path.Combine(target, "windows.png")); if (page == "Gaming") form.CaptureScreenshot(Path.Combine(target, "gaming.png")); if (page == "Profile & settings") form.CaptureScreenshot(Path.Combine(target, "profile.png")); }

                    var history = new List<long>();
                    // Alternates between two pages 24 times. The timings are only printed, never
                    // checked against a limit.
                    for (int i = 0; i < 24; i++) { var stopwatch = Stopwatch.StartNew(); form.Navigate(i % 2 == 0 ? "Privacy" : "Windows"); Application.DoEvents(); stopwatch.Stop(); history.Add(stopwatch.ElapsedMilliseconds); }
                    Console.WriteLine("Navigation repaint smoke test: " + history.Count + " page switches; max " + history.Max() + " ms in Mono/Xvfb.");

                    // Paints every page switch over a background image, then clears the image
                    // before the switch checks that follow.
                    form.BackgroundImage = Program.Brand;
                    for (int i = 0; i < 6; i++) { form.Navigate(i % 2 == 0 ? "Gaming" : "Windows"); form.Invalidate(true); form.Refresh(); Application.DoEvents(); }
                    form.CaptureScreenshot(Path.Combine(target, "navigation-repaint.png"));
                    form.BackgroundImage = null;
                    form.Navigate("Windows");
                    var flags = BindingFlags.Instance | BindingFlags.NonPublic;
                    // "content" is a private field, so reflection with instance and non-public
                    // flags is needed to read it.
                    var contentField = typeof(MainForm).GetField("content", flags);
                    Control content = (Control)contentField.GetValue(form);
                    // Counts enabled switches only among direct children of content and their
                    // children. Switches nested deeper are not counted.
                    int availableSwitches = content.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<StateSwitch>().Count(b => b.Enabled);
                    Assert(availableSwitches > 0, "available switches exist");
                    // Marks the form busy before rebuilding the appearance, so the rebuilt page
                    // has to respect the busy state.
                    typeof(MainForm).GetMethod("SetBusy", flags).Invoke(form, new object[] { true, "Testing appearance rebuild" });
                    typeof(MainForm).GetMethod("RebuildAppearance", flags).Invoke(form, null);
                    // Read again after the rebuild so the checks look at whatever control the form
                    // holds now.
                    content = (Control)contentField.GetValue(form);
                    Assert(!content.Enabled, "operations blocked during rebuild");
                    typeof(MainForm).GetMethod("SetBusy", flags).Invoke(form, new object[] { false, string.Empty });
                    // After busy ends, the same number of switches as before the rebuild must be
                    // usable again.
                    int recoveredSwitches = content.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<StateSwitch>().Count(b => b.Enabled);
                    Assert(recoveredSwitches == availableSwitches, "switches recover after busy appearance rebuild");

                    // For each language, the page is rebuilt, laid out and captured. English comes
                    // last, so the form is left in English.
                    foreach (var language in new[] { "de", "fr", "en" }) { L10n.Set(language); form.Navigate("Windows"); Application.DoEvents(); form.ValidateLayout(); form.CaptureScreenshot(Path.Combine(target, "language-" + language + ".png"));
                        var navField = typeof(MainForm).GetField("nav", flags);
                        // The private nav dictionary is keyed by English page names, while each
                        // button's text must show the translation.
                        var nav = (Dictionary<string, Button>)navField.GetValue(form);
                        Assert(nav["Overview"].Text == L10n.T("Overview"), "navigation language refresh");
                        // Leaving and coming back rebuilds Windows in the new language, and it
                        // must still have enabled switches.
                        form.Navigate("Gaming"); form.Navigate("Windows");
                        content = (Control)contentField.GetValue(form);
                        Assert(content.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<StateSwitch>().Any(b => b.Enabled), "switches work after language change"); }
                    L10n.Set("en");
                    form.Navigate("Windows");
                    content = (Control)contentField.GetValue(form);
                    // Finds the r05 toggle by its accessible name, the English title plus ": Off".
                    // Single throws if none or several match, which also fails the test.
                    Button toggle = content.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().Single(b => b.AccessibleName == catalog.Single(t => t.id == "r05").title + ": Off");
                    toggle.PerformClick();
                    // The click runs the work asynchronously, so this waits until the private busy
                    // flag is false before checking the engine.
                    PumpUntil(() => !(bool)typeof(MainForm).GetField("busy", flags).GetValue(form));
                    Assert(engine.States(new Hardware())["r05"].Active, "actual UI click enables tweak");
                    content = (Control)contentField.GetValue(form);
                    Button backToggle = content.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().Single(b => b.AccessibleName == catalog.Single(t => t.id == "r05").title + ": On");
                    backToggle.PerformClick();
                    PumpUntil(() => !(bool)typeof(MainForm).GetField("busy", flags).GetValue(form));
                    Assert(!engine.States(new Hardware())["r05"].Active, "actual UI click restores original");
                    content = (Control)contentField.GetValue(form);
                    // Turns r05 on a third time so that the Restore backup button on the history
                    // page has something to undo.
                    content.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().Single(b => b.AccessibleName == catalog.Single(t => t.id == "r05").title + ": Off").PerformClick();
                    PumpUntil(() => !(bool)typeof(MainForm).GetField("busy", flags).GetValue(form));
                    form.Navigate("Backups & history");
                    content = (Control)contentField.GetValue(form);
                    // Clicks the first enabled button with the English text "Restore backup"; it
                    // must leave r05 inactive.
                    content.Controls.Cast<Control>().SelectMany(c => c.Controls.Cast<Control>()).OfType<Button>().First(b => b.Text == "Restore backup" && b.Enabled).PerformClick();
                    PumpUntil(() => !(bool)typeof(MainForm).GetField("busy", flags).GetValue(form));
                    Assert(!engine.States(new Hardware())["r05"].Active, "actual backup restore button restores original");
                    form.Navigate("Windows");
                    // Scanning set while busy is false must still leave the tweak controls
                    // enabled.
                    typeof(MainForm).GetField("scanning", flags).SetValue(form, true);
                    typeof(MainForm).GetMethod("SetBusy", flags).Invoke(form, new object[] { false, string.Empty });
                    content = (Control)contentField.GetValue(form);
                    Assert(content.Enabled, "hardware scanning does not lock tweak controls");
                    typeof(MainForm).GetField("scanning", flags).SetValue(form, false);
                    // A selection made through the form must reach the profile on disk.
                    form.TestSetSelection("r01");
                    Assert(store.LoadProfile(catalog).Contains("r01"), "UI selection saved");
                    // Checks the layout at 980 by 710 and captures it.
                    form.Navigate("Gaming"); form.Size = new Size(980, 710); Application.DoEvents(); form.ValidateLayout(); form.CaptureScreenshot(Path.Combine(target, "compact.png"));
                    form.Close();
                }
                // The review dialog gets only the two catalog entries r01 and d01.
                using (var review = new ReviewForm(catalog.Where(x => x.id == "r01" || x.id == "d01").ToList()))
                {
                    review.Show(); Application.DoEvents();
                    using (var screenshot = new Bitmap(review.Width, review.Height))
                    {
                        using (var graphics = Graphics.FromImage(screenshot)) graphics.CopyFromScreen(review.Location, Point.Empty, review.Size);
                        screenshot.Save(Path.Combine(target, "review.png"));
                    }
                    review.Close();
                }
                using (var auth = new DiscordAuth(root))
                {
                    // Fills in the User property with a Premium user by reflection, so no network
                    // sign-in happens.
                    typeof(DiscordAuth).GetProperty("User").SetValue(auth, new DiscordUser { id = "123456789012345678", username = "Preview", premium = true, premiumConfigured = true }, null);
                    foreach (float textScale in new[] { 0.9f, 1.2f })
                    {
                        // Each scale gets a new store for the same account id and writes its own
                        // appearance file, with animations off.
                        var premiumStore = new DataStore(root, "123456789012345678");
                        Json.Write(premiumStore.ProfilePath + ".appearance.json", new AppearanceSettings { scale = textScale, animations = false });
                        using (var form = new MainForm(premiumStore, new OptimizerEngine(premiumStore, catalog, new MemoryRegistry(), null), Program.Brand, "Preview", true, auth))
                        {
                            form.Show(); form.Navigate("Premium"); Application.DoEvents(); form.ValidateLayout();
                            // Formats with the invariant culture so file names use "0.9" and "1.2"
                            // in any locale.
                            form.CaptureScreenshot(Path.Combine(target, "premium-" + textScale.ToString("0.0", CultureInfo.InvariantCulture) + ".png"));
                            form.Navigate("Windows"); Application.DoEvents();
                            form.CaptureScreenshot(Path.Combine(target, "windows-scale-" + textScale.ToString("0.0", CultureInfo.InvariantCulture) + ".png"));
                            form.Close();
                        }
                    }
                }
                using (var auth = new DiscordAuth(root))
                {
                    typeof(DiscordAuth).GetProperty("User").SetValue(auth, new DiscordUser { id = "123456789012345679", username = "Custom", premium = true, premiumConfigured = true }, null);
                    DataStore customStore = new DataStore(root, "123456789012345679");
                    AppearanceSettings custom = new AppearanceSettings
                    {
                        accent = Color.FromArgb(81, 201, 161).ToArgb(), sidebarWidth = 280, cornerRadius = 16,
                        fontScale = 1.15f, scale = 1.2f, twoColumns = false
                    };
                    Json.Write(customStore.ProfilePath + ".appearance.json", custom);
                    using (var form = new MainForm(customStore, new OptimizerEngine(customStore, catalog, new MemoryRegistry(), null), Program.Brand, "Custom", true, auth))
                    {
                        form.Show(); form.Navigate("Windows"); form.Refresh(); Application.DoEvents();
                        form.ValidateLayout();
                        // With a Premium user, the saved accent and corner radius of 16 must be
                        // what the theme ends up using.
                        Assert(Theme.Accent.ToArgb() == custom.accent && Theme.Radius == 16, "Premium appearance is applied");
                        form.CaptureScreenshot(Path.Combine(target, "custom-premium.png"));
                        form.Close();
                    }
                }
                // Resets the theme to defaults so the custom Premium colours don't carry over into
                // the dialogs captured next.
                Theme.Apply(new AppearanceSettings());
                using (var appearance = new AppearanceForm(new AppearanceSettings()))
                {
                    appearance.Show(); appearance.Refresh(); Application.DoEvents();
                    using (var screenshot = new Bitmap(appearance.Width, appearance.Height))
                    {
                        using (var graphics = Graphics.FromImage(screenshot)) graphics.CopyFromScreen(appearance.Location, Point.Empty, appearance.Size);
                        screenshot.Save(Path.Combine(target, "appearance-studio.png"));
                    }
                    appearance.Close();
                }
                using (var picker = new ColorPickerForm("Accent", Color.FromArgb(114, 137, 255)))
                {
                    picker.Show(); picker.Refresh(); Application.DoEvents();
                    var hex = picker.Controls.OfType<TextBox>().Single();
                    // A valid hex string typed into the picker's single text box must update
                    // SelectedColor at once, to 18, 171, 52.
                    hex.Text = "#12AB34";
                    Assert(picker.SelectedColor.ToArgb() == Color.FromArgb(18, 171, 52).ToArgb(), "HEX updates picker preview");
                    // Unparsable text must disable the "Use color" button.
                    hex.Text = "invalid"; Assert(!picker.Controls.OfType<Button>().Single(b => b.Text == "Use color").Enabled, "invalid HEX disables confirmation");
                    hex.Text = "#7289FF"; picker.Refresh(); Application.DoEvents();
                    using (var screenshot = new Bitmap(picker.Width, picker.Height))
                    {
                        using (var graphics = Graphics.FromImage(screenshot)) graphics.CopyFromScreen(picker.Location, Point.Empty, picker.Size);
                        screenshot.Save(Path.Combine(target, "color-picker.png"));
                    }
                    // Confirming with "#FF00B1" must close with OK and keep 255, 0, 177 as the
                    // chosen colour.
                    hex.Text = "#FF00B1"; picker.Controls.OfType<Button>().Single(b => b.Text == "Use color").PerformClick();
                    Assert(picker.DialogResult == DialogResult.OK && picker.SelectedColor.ToArgb() == Color.FromArgb(255, 0, 177).ToArgb(), "color confirmation commits reported magenta");
                }
                using (var language = new LanguageForm())
                {
                    language.Show(); Application.DoEvents();
                    // The language list offers 23 codes.
                    Assert(L10n.Codes().Length == 23, "23 language choices");
                    // Typing the English name "Spanish" must narrow the list to one entry, "es",
                    // and select it.
                    language.Controls.OfType<TextBox>().Single().Text = "Spanish"; Application.DoEvents();
                    var list = language.Controls.OfType<ListBox>().Single();
                    Assert(list.Items.Count == 1 && (string)list.SelectedItem == "es", "language search finds Spanish");
                    using (var screenshot = new Bitmap(language.Width, language.Height))
                    {
                        using (var graphics = Graphics.FromImage(screenshot)) graphics.CopyFromScreen(language.Location, Point.Empty, language.Size);
                        screenshot.Save(Path.Combine(target, "language-picker.png"));
                    }
                    // Apply must switch the whole app to Spanish, checked by one known
                    // translation.
                    language.Controls.OfType<Button>().Single(b => b.Text == "Apply").PerformClick();
                    Assert(L10n.Language == "es" && L10n.T("Enable") == "Activar", "language picker applies Spanish");
                }
                // Every offered language must have non-empty text for "Restore backup".
                foreach (string code in L10n.Codes()) { L10n.Set(code); Assert(!string.IsNullOrEmpty(L10n.T("Restore backup")), "language action available"); }
                // Leaves English as the language after the test.
                L10n.Set("en");
                Console.WriteLine("PASS: login render; 8 pages; profile persistence from UI; compact layout; review dialog. Screenshots: " + target);
            }
            finally { if (Directory.Exists(root)) Directory.Delete(root, true); }
        }
    }
}
