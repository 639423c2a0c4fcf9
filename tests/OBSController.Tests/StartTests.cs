/*
 * Checks the main form's start-up state and the update check. The first test deletes
 * .firstlaunch-done to force the first-launch balloon, then checks the tray text, the exact menu
 * order, the topmost indicator, the loaded config and the ffmpeg path. The second sets the offered
 * version through Stubs.Control and runs UpdateChecker. It reads only lines added to
 * update_check.log during the test and ends with the program closing itself once the installer
 * starts.
 */
namespace OBSController.Tests;

/// <summary>Jobs 1, 3, 18 and 19: start, update check, quit, tray icon.</summary>
public class StartTests
{
    [Fact]
    public void StartShowsTrayMenuIndicatorAndFirstLaunchHint()
    {
        // Without this marker the start counts as a first launch. The balloon is detected by the
        // marker being written again.
        File.Delete(Path.Combine(App.BaseDirectory, ".firstlaunch-done"));
        var main = App.Start();
        try
        {
            var tray = Priv.Get<NotifyIcon>(main, "trayIcon");
            Assert.True(tray.Visible);
            Assert.Equal("cydania - à l'arrêt", tray.Text);
            var items = Priv.Get<ContextMenuStrip>(main, "trayMenu").Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToList();
            // Assert.Equal compares sequences, so menu order matters as well as the item texts.
            Assert.Equal(new[] { "Démarrer l'enregistrement", "Mettre en pause", "Reprendre l'enregistrement", "Arrêter l'enregistrement",
                "Mode d'enregistrement", "Traiter un fichier...", "Mon compte", "Changer le mot de passe", "Changer de compte",
                "Problème ? Suggestion ?", "Se déconnecter", "Quitter" }, items);
            var indicator = Priv.Get<RecordingIndicator>(main, "recordingIndicator");
            Assert.True(indicator.Visible && indicator.TopMost);
            Assert.Equal(RecordingIndicator.State.Stopped, Priv.Get<RecordingIndicator.State>(indicator, "state"));
            Assert.NotNull(Priv.Get<ApiConfig>(main, "apiConfig"));
            Assert.True(File.Exists(Priv.Get<string>(main, "ffmpegPath")));
            Ui.Run(() => Ui.Until(() => File.Exists(Path.Combine(App.BaseDirectory, ".firstlaunch-done")), what: "bulle de premier lancement"));
            Assert.Equal("cydania est prêt", tray.BalloonTipTitle);
        }
        finally
        {
            App.Quit(main);
        }
    }

    [Fact]
    public void UpdateCheckIsQuietWhenCurrentAndInstallsANewerOne()
    {
        string log = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "cydania", "update_check.log");
        Stubs.Control("set_version");
        // Counts the existing log lines so that only lines written by this test are searched.
        int logged = File.Exists(log) ? File.ReadAllLines(log).Length : 0;
        // the start checks for updates: quiet when current
        var main = App.Start();
        Ui.Run(() => Ui.Until(() => File.ReadAllLines(log).Skip(logged).Any(l => l.EndsWith("déjà à jour — aucune notification")),
            what: "vérification au démarrage"));
        Assert.Empty(Ui.Seen);

        // an installer offered from another host than the update server is never offered
        Stubs.Control("set_version", "version=1.1.0&download=" + Uri.EscapeDataString("https://www.cydania.example/cydania-setup.exe"));
        // No is given in case a dialog appears, but none may appear: Ui.Seen stays empty and the
        // last log line says the download URL is off the update server.
        Ui.Run(() => UpdateChecker.CheckForUpdateAsync(main), f => Ui.Reply(f, DialogResult.No));
        Assert.Empty(Ui.Seen);
        Assert.Contains("download_url hors du serveur des mises à jour", File.ReadAllLines(log).Last());

        Stubs.Control("set_version", "version=1.1.0");
        string offer = null;
        // Installer launches are counted beforehand, so a new launch shows as an increase rather
        // than as a line being present.
        int installs = Stubs.Calls().Split('\n').Count(l => l.StartsWith("installer"));
        try
        {
            Ui.Run(async () =>
            {
                // Started without await so the test can wait for the offer text, which the handler
                // below captures before replying Yes.
                _ = UpdateChecker.CheckForUpdateAsync(main);
                await Ui.Until(() => offer != null, what: "proposition de mise à jour");
            }, f =>
            {
                if (!Ui.IsMessage(f, "Une mise à jour est disponible : v1.1.0")) return false;
                offer = Ui.MessageText(f);
                return Ui.Reply(f, DialogResult.Yes);
            });
            Assert.Contains("- upload plus rapide", offer);
            // One 30 s deadline covers both the installer launch and the form disposing.
            var end = DateTime.Now.AddSeconds(30);
            while (Stubs.Calls().Split('\n').Count(l => l.StartsWith("installer")) == installs && DateTime.Now < end)
                Thread.Sleep(200);
            Assert.True(Stubs.Calls().Split('\n').Count(l => l.StartsWith("installer")) > installs, "l'installeur n'a pas été lancé");
            Assert.True(File.Exists(Path.Combine(Path.GetTempPath(), "cydania-setup.exe")));
            // the program closes while its installer runs: main form and tray icon gone
            var tray = Priv.Get<NotifyIcon>(main, "trayIcon");
            while (!main.IsDisposed && DateTime.Now < end)
                Thread.Sleep(200);
            Assert.True(main.IsDisposed, "le programme ne s'est pas fermé");
            Assert.False(tray.Visible);
        }
        finally
        {
            // Resets the offered version even on failure.
            Stubs.Control("set_version");
            App.Quit(main);
        }
    }
}
