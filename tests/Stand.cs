using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DallaRio.Tests {
// Puts stubs/ first on PATH and starts the sign-in stand-in once.
public static class Stand {
    public static readonly string Stubs;
    static Process server;
    static Stand() {
        string dir = AppDomain.CurrentDomain.BaseDirectory;
        while (!Directory.Exists(Path.Combine(dir, "stubs"))) dir = Path.GetDirectoryName(dir.TrimEnd(Path.DirectorySeparatorChar));
        Stubs = Path.Combine(dir, "stubs");
        Environment.SetEnvironmentVariable("PATH", Stubs + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
        // One state folder for every run, so a sign-in stand-in left running shares its certificate;
        // Windows' programs start from their defaults.
        string state = Path.Combine(Path.GetTempPath(), "seltanor-test-stubs");
        Environment.SetEnvironmentVariable("SELTANOR_STUB_STATE", state);
        Directory.CreateDirectory(state);
        foreach (string name in new[] { "powercfg.json", "appx.json" }) File.Delete(Path.Combine(state, name));
    }
    public static string Temp(string name) { string path = Path.Combine(Path.GetTempPath(), "seltanor-" + name + "-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(path); return path; }
    public static void SignInServer() {
        if (server != null) return;
        // Its log goes to a file, so it keeps serving should the test host end before it.
        server = Process.Start(new ProcessStartInfo("bash", "-c 'exec \"$0\" >> /tmp/seltanor-signin-test.log 2>&1' " + Path.Combine(Stubs, "signin-server")) { UseShellExecute = false });
        AppDomain.CurrentDomain.ProcessExit += delegate { try { server.Kill(); } catch { } };
        for (int i = 0; i < 100; i++) {
            try { using (new TcpClient("localhost", 47651)) return; } catch (SocketException) { Thread.Sleep(200); }
        }
        throw new Exception("The sign-in stand-in did not start.");
    }
    // Mono's WinForms serves one thread per process, so every window of the tests opens on one
    // thread of its own, where await continuations come back to its message loop.
    static readonly BlockingCollection<Tuple<Action, TaskCompletionSource<bool>>> jobs = new BlockingCollection<Tuple<Action, TaskCompletionSource<bool>>>();
    static Thread ui;
    public static void OnUiThread(Action action) {
        lock (jobs) if (ui == null) {
            ui = new Thread(() => { foreach (Tuple<Action, TaskCompletionSource<bool>> job in jobs.GetConsumingEnumerable()) { try { job.Item1(); job.Item2.SetResult(true); } catch (Exception ex) { job.Item2.SetException(ex); } } }) { IsBackground = true };
            ui.SetApartmentState(ApartmentState.STA); ui.Start();
        }
        TaskCompletionSource<bool> done = new TaskCompletionSource<bool>();
        jobs.Add(Tuple.Create(action, done));
        done.Task.GetAwaiter().GetResult();
    }
}
}
