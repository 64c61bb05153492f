using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;

namespace DallaRio {
public class PowerSettingRecord { public string plan { get; set; } public string setting { get; set; } public uint value { get; set; } }
public sealed class OptimizerEngine {
    readonly DataStore store;
    readonly IRegistryStore registry;
    readonly IPowerSettings power;
    public OptimizerEngine(DataStore store, List<Tweak> catalog, IRegistryStore registry, IPowerSettings power) {
        this.store = store; Catalog = catalog; this.registry = registry; this.power = power;
    }
    public List<Tweak> Catalog { get; private set; }

    Tweak Find(string id) {
        Tweak tweak = Catalog.FirstOrDefault(x => x.id == id);
        if (tweak == null) throw new Exception("Unknown option: " + id);
        return tweak;
    }
    // A registry tweak writes either its own value or each of its values.
    static List<RegSpec> Specs(Tweak t) { return t.values != null && t.values.Count > 0 ? t.values : new List<RegSpec> { t }; }
    static bool Holds(RegRecord current, RegSpec target) {
        return current.exists && string.Equals(current.kind, target.kind, StringComparison.OrdinalIgnoreCase) && Convert.ToString(current.value, CultureInfo.InvariantCulture) == Convert.ToString(target.value, CultureInfo.InvariantCulture);
    }
    PowerSettingRecord ReadPower(string setting, string plan) {
        if (power == null) throw new Exception("Power settings cannot be read on this system.");
        return power.Read(setting, plan);
    }

    public Dictionary<string, OptionState> States(Hardware hardware) {
        Dictionary<string, OptionState> states = new Dictionary<string, OptionState>();
        foreach (Tweak t in Catalog) {
            try {
                if (t.type == "guide") states[t.id] = new OptionState(true, "GUIDE");
                else if (t.type == "appx") states[t.id] = !hardware.PackagesKnown ? new OptionState(false, "SCAN REQUIRED", false, "Scan the system to find installed apps.") : hardware.Packages.Contains(t.package) ? new OptionState(true, "INSTALLED") : new OptionState(false, "NOT INSTALLED", false, "This app is not installed.");
                else if (t.type == "power-setting") {
                    bool active = ReadPower(t.name, null).value == Convert.ToUInt32(t.value);
                    states[t.id] = new OptionState(true, active ? "ACTIVE" : "AVAILABLE", active);
                } else {
                    List<RegSpec> specs = Specs(t);
                    List<RegRecord> current = specs.Select(registry.Read).ToList();
                    bool active = specs.Select((s, i) => Holds(current[i], s)).All(x => x);
                    states[t.id] = t.existingOnly && current.Any(x => !x.exists) ? new OptionState(false, "NOT PRESENT", false, "This setting does not exist on this system.") : new OptionState(true, active ? "ACTIVE" : "AVAILABLE", active);
                }
            } catch (Exception ex) { states[t.id] = new OptionState(false, "UNAVAILABLE", false, ex.Message); }
        }
        return states;
    }

    object[] Before(Tweak t) {
        if (t.type == "power-setting") return new object[] { ReadPower(t.name, null) };
        if (t.type == "appx") return new object[0];
        return Specs(t).Select(s => (object)registry.Read(s)).ToArray();
    }
    void ApplyOne(Tweak t) {
        if (t.type == "power-setting") {
            // The value goes to the active plan and is read back from that same plan.
            string plan = ReadPower(t.name, null).plan;
            uint target = Convert.ToUInt32(t.value);
            power.Write(plan, t.name, target);
            if (ReadPower(t.name, plan).value != target) throw new Exception("Verification failed: " + t.title);
        } else if (t.type == "appx") {
            string count = "@(Get-AppxPackage -Name '" + t.package + "').Count";
            if (Native.PS(count, 60000) == "0") throw new Exception("This app is not installed.");
            Native.PS("Get-AppxPackage -Name '" + t.package + "' | Remove-AppxPackage", 120000);
            if (Native.PS(count, 60000) != "0") throw new Exception("The app is still installed: " + t.package);
        } else {
            foreach (RegSpec s in Specs(t)) {
                registry.Write(s);
                if (!Holds(registry.Read(s), s)) throw new Exception("Verification failed: " + s.path + "\\" + s.name);
            }
        }
    }

    public Operation Apply(string[] ids, Hardware hardware, IProgress<string> progress) {
        List<Tweak> tweaks = ids.Select(Find).Where(t => t.type != "guide").ToList();
        Operation operation = new Operation { version = 1, id = DateTime.Now.ToString("yyyyMMdd-HHmmss-fffffff", CultureInfo.InvariantCulture) + "-" + Guid.NewGuid().ToString("N").Substring(0, 8), created = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture), entries = new List<Entry>() };
        foreach (Tweak t in tweaks) {
            Entry entry = new Entry { id = t.id, title = t.title, type = t.type, status = "pending" };
            try { entry.before = Before(t); } catch (Exception ex) { entry.before = new object[0]; entry.status = "failed"; entry.error = ex.Message; }
            operation.entries.Add(entry);
        }
        // The journal holds every original before the first change is made.
        string path = Path.Combine(store.BackupDir, operation.id + ".json");
        Json.Write(path, operation);
        for (int i = 0; i < tweaks.Count; i++) {
            Entry entry = operation.entries[i];
            if (entry.status != "pending") continue;
            if (progress != null) progress.Report("Applying " + (i + 1) + " / " + tweaks.Count + " · " + tweaks[i].title);
            try { ApplyOne(tweaks[i]); entry.status = "applied"; }
            catch (Exception ex) { entry.status = "failed"; entry.error = ex.Message; store.Log("Apply " + entry.id + " failed: " + ex.Message); }
        }
        Json.Write(path, operation);
        store.Log("Operation " + operation.id + ": " + string.Join(", ", operation.entries.Select(e => e.id + " " + e.status)));
        return operation;
    }

    public List<Tuple<string, Operation>> History() {
        List<Tuple<string, Operation>> rows = new List<Tuple<string, Operation>>();
        foreach (string path in Directory.GetFiles(store.BackupDir, "*.json").OrderByDescending(Path.GetFileName, StringComparer.Ordinal)) {
            try {
                Operation operation = Json.Read<Operation>(path);
                if (operation == null || operation.version != 1 || operation.entries == null) throw new Exception("not a backup journal");
                rows.Add(Tuple.Create(path, operation));
            } catch (Exception ex) { store.Log("Skipped damaged backup " + path + ": " + ex.Message); }
        }
        return rows;
    }
    static bool Restorable(Entry e) { return e.type != "appx" && e.status != "restored"; }
    public string LatestUndo() { return History().Where(row => row.Item2.entries.Any(Restorable)).Select(row => row.Item1).FirstOrDefault(); }

    public Operation Restore(string path, IProgress<string> progress, string id) {
        Operation operation = Json.Read<Operation>(path);
        List<string> errors = new List<string>();
        foreach (Entry e in operation.entries.Where(x => Restorable(x) && (id == null || x.id == id))) {
            if (progress != null) progress.Report("Restoring · " + e.title);
            try {
                foreach (object raw in e.before ?? new object[0]) {
                    IDictionary<string, object> record = raw as IDictionary<string, object>;
                    if (record != null && record.ContainsKey("plan")) {
                        PowerSettingRecord saved = Json.Convert<PowerSettingRecord>(raw);
                        if (power == null) throw new Exception("Power settings cannot be changed on this system.");
                        power.Write(saved.plan, saved.setting, saved.value);
                    } else registry.Restore(Json.Convert<RegRecord>(raw));
                }
                e.status = "restored"; e.error = null;
            } catch (Exception ex) { e.error = "Restore failed: " + ex.Message; errors.Add(e.title + ": " + ex.Message); }
        }
        Json.Write(path, operation);
        store.Log("Restored " + path + (errors.Count == 0 ? string.Empty : " with errors: " + string.Join("; ", errors)));
        if (errors.Count > 0) throw new Exception(string.Join(Environment.NewLine, errors));
        return operation;
    }

    public void SetEnabled(string id, bool enabled, Hardware hardware, IProgress<string> progress) {
        Tweak tweak = Find(id);
        // Journals that still hold an original of this tweak, oldest first.
        List<Tuple<string, Operation>> open = History().Where(row => row.Item2.entries.Any(e => e.id == id && Restorable(e))).Reverse().ToList();
        if (enabled) {
            if (open.Count > 0) {
                // The first saved original is kept: the change is made again without a new backup.
                if (progress != null) progress.Report("Applying · " + tweak.title);
                ApplyOne(tweak);
                return;
            }
            Entry entry = Apply(new[] { id }, hardware, progress).entries.FirstOrDefault();
            if (entry != null && entry.status == "failed") throw new Exception(entry.error);
            return;
        }
        if (open.Count == 0) throw new Exception("No saved original state for this setting. Nothing was changed.");
        Restore(open[0].Item1, progress, id);
        foreach (Tuple<string, Operation> row in open.Skip(1)) {
            foreach (Entry e in row.Item2.entries.Where(e => e.id == id && Restorable(e))) e.status = "restored";
            Json.Write(row.Item1, row.Item2);
        }
    }
}
public static class Native {
    public static bool IsWindows { get { return Environment.OSVersion.Platform == PlatformID.Win32NT; } }
    // Elsewhere the shell's opener is xdg-open, which Mono's own shell execute fails to reach here.
    public static void Open(string target) { Process.Start(IsWindows ? new ProcessStartInfo(target) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }); }
    public static string Run(string file, string arguments, int timeoutMs) {
        ProcessStartInfo info = new ProcessStartInfo(file, arguments) { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true };
        using (Process process = Process.Start(info)) {
            // Both streams are read at once, so a full error pipe cannot stall the program.
            System.Threading.Tasks.Task<string> output = process.StandardOutput.ReadToEndAsync(), error = process.StandardError.ReadToEndAsync();
            if (!process.WaitForExit(timeoutMs)) { try { process.Kill(); } catch { } throw new TimeoutException(Path.GetFileName(file) + " did not finish in time."); }
            process.WaitForExit();
            if (process.ExitCode != 0) throw new Exception(Path.GetFileName(file) + " failed (" + process.ExitCode + "): " + error.Result.Trim());
            return output.Result.Trim();
        }
    }
    public static string PS(string script, int timeoutMs) { return Run("powershell.exe", "-NoProfile -NonInteractive -Command \"" + script.Replace("\"", "\\\"") + "\"", timeoutMs); }
}
}
