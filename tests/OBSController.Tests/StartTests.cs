namespace OBSController.Tests;

/// <summary>Jobs 1, 3, 18 and 19: start, update check, quit, tray icon.</summary>
public class StartTests
{
    [Fact]
    public void StartShowsTrayMenuIndicatorAndFirstLaunchHint()
    {
        File.Delete(Path.Combine(App.BaseDirectory, ".firstlaunch-done"));
        var main = App.Start();
        try
        {
            var tray = Priv.Get<NotifyIcon>(main, "trayIcon");
            Assert.True(tray.Visible);
            Assert.Equal("cydania - à l'arrêt", tray.Text);
            var items = Priv.Get<ContextMenuStrip>(main, "trayMenu").Items.OfType<ToolStripMenuItem>().Select(i => i.Text).ToList();
            Assert.Equal(new[] { "Démarrer l'enregistrement", "Mettre en pause", "Reprendre l'enregistrement", "Arrêter l'enregistrement",
                "Mode d'enregistrement", "Traiter un fichier...", "Mon compte", "Changer le mot de passe", "Changer de compte",
                "Problème ? Suggestion ?", "Se déconnecter", "Quitter" }, items);
            var indicator = Priv.Get<RecordingIndicator>(main, "recordingIndicator");
            Assert.True(indicator.Visible && indicator.TopMost);
            Assert.Equal(RecordingIndicator.State.Stopped, Priv.Get<RecordingIndicator.State>(indicator, "state"));
            Assert.NotNull(Priv.Get<ApiConfig>(main, "apiConfig"));
            Assert.True(File.Exists(Priv.Get<string>(main, "ffmpegPath")));
            Ui.Run(() => Ui.Until(() => File.Exists(Path.Combine(App.BaseDirectory, ".firstlaunch-done")), what: "bulle de premier lancement " + Environment.CurrentDirectory + " " + tray.BalloonTipTitle + " " + Directory.Exists(App.BaseDirectory)));
            Assert.Equal("cydania est prêt", tray.BalloonTipTitle);
        }
        finally
        {
            App.Quit(main);
        }
    }
}
