/*
 * Checks that saving in the appearance dialog leaves the main window with a background the size of
 * the saved picture. The test writes a 64×48 PNG and the profile's appearance settings, gives the
 * auth object a premium user through reflection, shows the main window and invokes its private
 * Customize method. A timer looks for the appearance dialog and clicks its save button. Customize
 * must therefore still be running when the timer fires, because the test expects its task to be
 * complete as soon as Invoke returns.
 */
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

namespace DallaRio.Tests {
public class AppearanceTests {
    /// <summary>
    /// Walks the control tree depth-first, each parent before its children, so a button nested
    /// inside panels is still found.
    /// </summary>
    static IEnumerable<Control> All(Control parent) { return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c))); }

    // Saving the studio while a background shows hands the window the new image, not the old one it disposed.
    [Fact]
    public void SavingTheStudioShowsTheNewBackground() {
        Stand.OnUiThread(() => {
            string root = Stand.Temp("appearance");
            string picture = Path.Combine(root, "background.png");
            using (Bitmap bitmap = new Bitmap(64, 48)) bitmap.Save(picture);
            // Uses the same id as the user set on the auth object below.
            DataStore store = new DataStore(root, "123456789012345680");
            Json.Write(store.ProfilePath + ".appearance.json", new AppearanceSettings { background = picture, animations = false });
            using (DiscordAuth auth = new DiscordAuth(root)) {
                // The user is set by reflection instead of a real login, with both premium and
                // premiumConfigured set to true.
                typeof(DiscordAuth).GetProperty("User").SetValue(auth, new DiscordUser { id = "123456789012345680", username = "Studio", premium = true, premiumConfigured = true }, null);
                using (MainForm form = new MainForm(store, new OptimizerEngine(store, Program.LoadCatalog(), new MemoryRegistry(), null), Program.Brand, "Studio", true, auth)) {
                    form.Show(); Application.DoEvents();
                    // Polls every 100 ms because the dialog may not be open yet. It stops on the
                    // first tick that finds it, so the button is clicked only once.
                    Timer save = new Timer { Interval = 100 };
                    save.Tick += delegate {
                        AppearanceForm studio = Application.OpenForms.OfType<AppearanceForm>().FirstOrDefault();
                        if (studio == null) return;
                        save.Stop();
                        // The label goes through L10n so it matches the dialog's own text. Single
                        // throws unless exactly one button has that label.
                        All(studio).OfType<Button>().Single(b => b.Text == L10n.T("Save changes")).PerformClick();
                    };
                    save.Start();
                    Task customize = (Task)typeof(MainForm).GetMethod("Customize", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(form, null);
                    save.Dispose();
                    Assert.True(customize.IsCompleted);
                    // 64×48 is the size of the picture saved above, so any other image fails here.
                    Assert.Equal(new Size(64, 48), form.BackgroundImage.Size);
                    form.Refresh();
                    form.Close();
                }
            }
        });
    }
}
}
