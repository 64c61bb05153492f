/*
 * Shows a sign-in dialog that tries to restore a saved session when first shown and otherwise lets
 * the user start a Discord login in the browser. Both paths end in Finish, which exposes the auth
 * object through Auth and closes with OK. The pending token source is shared state: it blocks a
 * second sign-in, makes Close cancel instead of close, and is cleared in finally.
 */
using System;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace DallaRio {
public static class SessionFile {
    // Removes the saved session and a staged copy that an interrupted sign-in left beside it.
    public static void Clear(string path) {
        // Each file is checked on its own, so a missing session file does not stop the staged copy
        // from being deleted.
        if (File.Exists(path)) File.Delete(path);
        if (File.Exists(path + ".tmp")) File.Delete(path + ".tmp");
    }
}
public sealed class DiscordLoginForm : LocalizedForm {
    readonly DiscordAuth auth;
    readonly Label status;
    readonly Button signIn;
    CancellationTokenSource pending;
    /// <summary>
    /// Stays null unless a restore or login succeeds, so it is meaningful only after DialogResult
    /// is OK.
    /// </summary>
    public DiscordAuth Auth { get; private set; }
    public DiscordLoginForm(string root, Image brand) {
        Text = "Sign in · seltanor"; Icon = Program.AppIcon; BackColor = Theme.Bg; ForeColor = Theme.Text; Font = Theme.Font(10);
        ClientSize = new Size(560, 500); FormBorderStyle = FormBorderStyle.FixedDialog; MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen;
        Controls.Add(new PictureBox { Image = brand, SizeMode = PictureBoxSizeMode.Zoom, Location = new Point(0, 0), Size = new Size(560, 224) });
        Controls.Add(Theme.Label("seltanor Optimizer", 32, 244, 496, 44, 22, null, FontStyle.Bold));
        Controls.Add(Theme.Label("Sign in with your Discord account to continue.", 34, 292, 496, 26, 10, Theme.Muted));
        signIn = Theme.Button("Sign in with Discord", 34, 340, 240, 42, () => SignIn(), true);
        Controls.Add(signIn);
        // While a sign-in runs this button cancels it; otherwise it closes the window.
        Controls.Add(Theme.Button("Close", 288, 340, 130, 42, () => { if (pending != null) pending.Cancel(); else Close(); }));
        status = Theme.Label("Checking saved session …", 34, 400, 496, 70, 9, Theme.Muted);
        Controls.Add(status);
        // If construction throws, auth stays null, the button is disabled and the Shown handler
        // returns early, so neither Restore nor Login runs on null.
        try { auth = new DiscordAuth(root); }
        catch (Exception ex) { signIn.Enabled = false; SetStatus(ex.Message, true); }
        Shown += async delegate {
            if (auth == null) return;
            if (await auth.Restore(CancellationToken.None)) { Finish(); return; }
            // The window may have been closed during the await, so the status is set only if it
            // still exists.
            if (!IsDisposed) SetStatus("Ready to sign in.", false);
        };
    }
    void SetStatus(string message, bool error) { status.Text = message; status.ForeColor = error ? Theme.Red : Theme.Muted; }
    void Finish() { Auth = auth; DialogResult = DialogResult.OK; Close(); }
    async void SignIn() {
        // Blocks re-entry while an earlier sign-in is still awaiting.
        if (pending != null) return;
        pending = new CancellationTokenSource(); signIn.Enabled = false;
        SetStatus("Waiting for approval in your browser …", false);
        try { await auth.Login(pending.Token); Finish(); }
        catch (OperationCanceledException) { SetStatus("Sign-in cancelled.", false); }
        catch (WebException ex) { SetStatus(pending.IsCancellationRequested ? "Sign-in cancelled." : DiscordAuth.ConnectionError(ex.Status), !pending.IsCancellationRequested); }
        catch (Exception ex) { SetStatus(ex.Message, true); }
        finally { pending.Dispose(); pending = null; if (!IsDisposed) signIn.Enabled = true; }
    }
}
}
