/*
 * Builds a Hardware summary by running five stages in a fixed order: processor, memory and
 * Windows, graphics, fixed drives, then installed app packages. Each stage runs in its own try
 * block. A failure adds a warning, and in the first four stages it marks that stage's field "Not
 * detected". Later stages still run after a failure. When a reporter is given, progress text is
 * sent before each stage. Query turns WMI results into dictionaries, which the stages read by
 * property name.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Management;
namespace DallaRio
{
    public static class Scanner
    {
        /// <summary>
        /// Runs a WQL query against root\CIMV2 and copies every property of each result into a new
        /// dictionary. Each ManagementObject is disposed right after copying, so callers never hold
        /// live WMI objects.
        /// </summary>
        static List<Dictionary<string, object>> Query(string query)
        {
            var o = new List<Dictionary<string, object>>();
            // ReturnImmediately false makes the enumeration wait for results. The 12-second
            // timeout bounds that wait, so a stuck provider throws into the calling stage's catch
            // instead of blocking the scan.
            var opt = new EnumerationOptions { Timeout = TimeSpan.FromSeconds(12), ReturnImmediately = false };
            using (var s = new ManagementObjectSearcher(@"root\CIMV2", query, opt))
            using (var c = s.Get())
                foreach (ManagementObject m in c)
                    using (m)
                    {
                        var d = new Dictionary<string, object>();
                        foreach (PropertyData p in m.Properties) d[p.Name] = p.Value;
                        o.Add(d);
                    }
            return o;
        }
        /// <summary>
        /// A null WMI value counts as 0, so a missing memory counter formats as "0" instead of
        /// throwing.
        /// </summary>
        static double Number(object o) { return o == null ? 0 : Convert.ToDouble(o); }
        public static Hardware Scan(IProgress<string> progress)
        {
            var h = new Hardware();
            // Returns at once with only a warning, leaving every other field as Hardware
            // initialises it.
            if (!Native.IsWindows) { h.Warnings.Add("Hardware scanning requires Windows. This session only previews the interface."); return h; }
            if (progress != null) progress.Report("1 / 5 · Reading processor and Windows …");
            try {
                var cpu = Query("SELECT Name,NumberOfCores,NumberOfLogicalProcessors FROM Win32_Processor");
                // Several processor rows are joined, so two rows give "NameA / NameB".
                h.Cpu = String.Join(" / ", cpu.Select(x => Convert.ToString(x["Name"]).Trim()));
                h.Details += "CPU: " + String.Join(" / ", cpu.Select(x => x["NumberOfCores"] + " cores, " + x["NumberOfLogicalProcessors"] + " Threads")) + "\r\n";
            } catch (Exception ex) { h.Cpu = "Not detected"; h.Warnings.Add("CPU: " + ex.Message); }
            if (progress != null) progress.Report("2 / 5 · Reading memory …");
            try
            {
                var ram = Query("SELECT TotalPhysicalMemory FROM Win32_ComputerSystem");
                // Converts bytes to GiB: 17179869184 / 1073741824 = 16, shown as "16 GB". ram[0]
                // needs at least one row; an empty result throws into the catch below.
                h.Ram = (Number(ram[0]["TotalPhysicalMemory"]) / 1073741824.0).ToString("0.#") + " GB";
                var os = Query("SELECT Caption,BuildNumber,FreePhysicalMemory FROM Win32_OperatingSystem")[0];
                // FreePhysicalMemory is in kilobytes, so two divisions by 1024 give GB: 4194304
                // becomes "4.0 GB".
                h.Details += os["Caption"] + " · Build " + os["BuildNumber"] + "\r\nFree RAM: " + (Number(os["FreePhysicalMemory"]) / 1024.0 / 1024.0).ToString("0.0") + " GB\r\n";
            }
            catch (Exception ex) { h.Ram = "Not detected"; h.Warnings.Add("RAM / Windows: " + ex.Message); }
            if (progress != null) progress.Report("3 / 5 · Reading graphics card …");
            try
            {
                var gpus = Query("SELECT Name,DriverVersion FROM Win32_VideoController");
                h.Gpu = String.Join(" / ", gpus.Select(x => Convert.ToString(x["Name"])));
                h.Details += "Graphics driver: " + String.Join(" / ", gpus.Select(x => Convert.ToString(x["DriverVersion"]))) + "\r\n";
                // Checks System32 first, then Program Files; FirstOrDefault returns null when
                // neither file exists.
                var smi = new[] { Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "System32", "nvidia-smi.exe"), Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "NVIDIA Corporation", "NVSMI", "nvidia-smi.exe") }.FirstOrDefault(File.Exists);
                if (smi != null) {
                    // The tool's output is used as-is with a MiB suffix. A failed run falls back
                    // to the same text as a missing tool and adds no warning.
                    try { h.Vram = Native.Run(smi, "--query-gpu=memory.total --format=csv,noheader,nounits", 12000) + " MiB VRAM"; } catch { h.Vram = "VRAM unavailable"; }
                } else h.Vram = "VRAM unavailable";
            }
            catch (Exception ex) { h.Gpu = "Not detected"; h.Warnings.Add("GPU: " + ex.Message); }
            if (progress != null) progress.Report("4 / 5 · Reading drives …");
            try {
                // Root of the Windows folder, for example "C:\", compared with DriveInfo.Name to
                // find the system drive.
                var system = Path.GetPathRoot(Environment.GetFolderPath(Environment.SpecialFolder.Windows));
                // Only fixed, ready drives are listed. If none matches the system root, Storage
                // stays unset.
                foreach (var d in DriveInfo.GetDrives().Where(x => x.DriveType == DriveType.Fixed && x.IsReady))
                {
                    // Sizes round to whole GiB: 512110190592 bytes gives "477".
                    var total = (d.TotalSize / 1073741824.0).ToString("0"); var free = (d.AvailableFreeSpace / 1073741824.0).ToString("0");
                    h.Details += d.Name + " · " + total + " GB · " + free + " GB free\r\n";
                    if (String.Equals(d.Name, system, StringComparison.OrdinalIgnoreCase)) h.Storage = free + " GB free / " + total + " GB";
                }
            } catch (Exception ex) { h.Storage = "Not detected"; h.Warnings.Add("Storage: " + ex.Message); }
            if (progress != null) progress.Report("5 / 5 · Checking installed apps …");
            try {
                // Lists names of removable Appx packages. The @() wrapper and -InputObject keep
                // the JSON an array even with zero or one name.
                var raw = Native.PS("$names=@(Get-AppxPackage | Where-Object { !$_.NonRemovable } | Select-Object -ExpandProperty Name);ConvertTo-Json -InputObject $names -Compress", 60000);
                var names = Json.Decode<string[]>(raw);
                // A null decode result gives an empty set. PackagesKnown is set only on success.
                h.Packages = new HashSet<string>(names ?? new string[0]); h.PackagesKnown = true;
            } catch (Exception ex) { h.Warnings.Add("App inventory: " + ex.Message); }
            // Local time, recorded after every stage has finished.
            h.ScannedAt = DateTime.Now;
            h.Details += "\r\nStorage sizes in GiB (1024³ bytes). No FPS measurement.";
            return h;
        }
    }
}
