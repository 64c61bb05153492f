/*
 * Tests the optimizer engine and its parts against the loaded catalog. These parts are the review
 * dialog's apply gate, registry snapshot and restore, a power tweak through powercfg, and app
 * removal through PowerShell. Each engine gets a fresh temporary data store and an in-memory
 * registry. The power-settings object is passed in, or null where the test needs none.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace DallaRio.Tests {
public class EngineTests {
    /// <summary>
    /// Loaded once and shared by every test in the class.
    /// </summary>
    static readonly List<Tweak> catalog = Program.LoadCatalog();
    static OptimizerEngine Engine(IPowerSettings power) { return new OptimizerEngine(new DataStore(Stand.Temp("data")), catalog, new MemoryRegistry(), power); }

    [Fact]
    public void ReviewKeepsApplyDisabledUntilAppRemovalIsConfirmed() {
        Stand.OnUiThread(() => {
            // d01 is an app removal, so the dialog shows a confirmation box that gates the apply
            // button.
            using (ReviewForm review = new ReviewForm(catalog.Where(x => x.id == "r01" || x.id == "d01").ToList())) {
                Button go = review.Controls.OfType<Button>().Single(b => b.Text == "Apply now");
                Assert.False(go.Enabled);
                review.Controls.OfType<CheckBox>().Single().Checked = true;
                Assert.True(go.Enabled);
            }
        });
    }

    [Fact]
    public void RegistryStoreRestoresKindAndDeletesMissingValue() {
        // A fresh name under HKCU keeps runs apart. The finally block deletes the whole key and
        // does not throw if the key is already gone.
        string path = "HKEY_CURRENT_USER\\Software\\seltanor-test-" + System.Guid.NewGuid().ToString("N");
        RegistryStore registry = new RegistryStore();
        try {
            registry.Write(new RegSpec { path = path, name = "kept", kind = "String", value = "original" });
            // Both snapshots are taken before anything is overwritten. "kept" holds a String and
            // "missing" does not exist yet.
            RegRecord kept = registry.Read(new RegSpec { path = path, name = "kept" });
            RegRecord missing = registry.Read(new RegSpec { path = path, name = "missing" });
            registry.Write(new RegSpec { path = path, name = "kept", kind = "DWord", value = 1 });
            registry.Write(new RegSpec { path = path, name = "missing", kind = "DWord", value = 0 });
            Assert.Equal("DWord", registry.Read(kept).kind);
            // Restoring must bring back the original kind, not just the value, and must delete a
            // value that was absent when its snapshot was taken.
            registry.Restore(kept); registry.Restore(missing);
            RegRecord back = registry.Read(kept);
            Assert.Equal("String", back.kind); Assert.Equal("original", back.value);
            Assert.False(registry.Read(missing).exists);
        } finally { Registry.CurrentUser.DeleteSubKeyTree(path.Substring("HKEY_CURRENT_USER\\".Length), false); }
    }

    [Fact]
    public void PowerTweakSwitchesThroughPowercfg() {
        PowerCfgSettings power = new PowerCfgSettings();
        OptimizerEngine engine = Engine(power);
        uint before = power.Read("SUB_PROCESSOR PERFBOOSTMODE").value;
        engine.SetEnabled("cpu-boost", true, new Hardware(), null);
        Assert.Equal(2u, power.Read("SUB_PROCESSOR PERFBOOSTMODE").value);
        Assert.True(engine.States(new Hardware())["cpu-boost"].Active);
        // Disabling must return the setting to the value read before enabling, not to a fixed
        // default.
        engine.SetEnabled("cpu-boost", false, new Hardware(), null);
        Assert.Equal(before, power.Read("SUB_PROCESSOR PERFBOOSTMODE").value);
    }

    [Fact]
    public void AppRemovalRunsThroughPowerShell() {
        OptimizerEngine engine = Engine(null);
        Tweak news = catalog.Single(x => x.id == "d01");
        // Marking the packages as known and listing this package is what makes the tweak
        // available.
        Hardware hardware = new Hardware { PackagesKnown = true, Packages = new HashSet<string> { news.package } };
        Assert.True(engine.States(hardware)["d01"].Available);
        Assert.Equal("applied", engine.Apply(new[] { "d01" }, hardware, null).entries.Single().status);
        Assert.Equal("0", Native.PS("@(Get-AppxPackage -Name '" + news.package + "').Count", 10000));
        // The package is already gone, so a second removal fails.
        Entry again = engine.Apply(new[] { "d01" }, hardware, null).entries.Single();
        Assert.Equal("failed", again.status);
        // Neither apply leaves an undo entry.
        Assert.Null(engine.LatestUndo());
    }
}
}
