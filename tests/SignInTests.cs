/*
 * Tests sign-in against the local server on port 47651. It checks login, session restore by a new
 * instance, logout, and premium status gating presets. SignedIn starts the server if needed and
 * logs in. SetPremium changes the server's record, and Verify must run afterwards before User
 * reflects the change.
 */
using System.IO;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace DallaRio.Tests {
public class SignInTests {
    static async Task<DiscordAuth> SignedIn(string root) {
        Stand.SignInServer();
        DiscordAuth auth = new DiscordAuth(root);
        await auth.Login(CancellationToken.None);
        return auth;
    }

    // The test's own call to the stand-in grants or takes away the role.
    static void SetPremium(string id, bool premium) {
        using (WebClient client = new WebClient()) {
            client.Headers["Content-Type"] = "application/json";
            // For id "42" and premium false the body is {"id":"42","premium":false}. The id is
            // inserted as-is, without escaping.
            client.UploadString("https://localhost:47651/stub/premium", "{\"id\":\"" + id + "\",\"premium\":" + (premium ? "true" : "false") + "}");
        }
    }

    [Fact]
    public async Task LoginRestoreAndLogout() {
        string root = Stand.Temp("signin");
        DiscordAuth first = await SignedIn(root);
        Assert.Equal("seltanor-tester", first.User.username);
        DiscordAuth next = new DiscordAuth(root);
        // The new instance signs in only from what the first one saved under the same folder.
        Assert.True(await next.Restore(CancellationToken.None));
        Assert.Equal(first.User.id, next.User.id);
        await next.Logout();
        // Logout must delete the saved session file, so a later Restore finds nothing.
        Assert.False(File.Exists(Path.Combine(root, "discord-session.bin")));
        Assert.False(await new DiscordAuth(root).Restore(CancellationToken.None));
    }

    [Fact]
    public async Task PresetsOnlyForPremium() {
        DiscordAuth auth = await SignedIn(Stand.Temp("signin"));
        SetPremium(auth.User.id, false);
        // Without this call, User.premium keeps the value from login.
        await auth.Verify(CancellationToken.None);
        Assert.False(auth.User.premium);
        Assert.Empty(await auth.Presets());
        SetPremium(auth.User.id, true);
        await auth.Verify(CancellationToken.None);
        Assert.True(auth.User.premium);
        Assert.NotEmpty(await auth.Presets());
        await auth.Logout();
    }
}
}
