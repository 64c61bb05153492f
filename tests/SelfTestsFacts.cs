/*
 * Runs the program's built-in self tests on the shared UI thread, giving the UI checks their own
 * temporary folder.
 */
using System.IO;
using Xunit;

namespace DallaRio.Tests {
public class SelfTestsFacts {
    [Fact] public void Run() { Stand.OnUiThread(SelfTests.Run); }
    [Fact] public void Ui() { Stand.OnUiThread(() => SelfTests.Ui(Stand.Temp("ui-test"))); }
}
}
