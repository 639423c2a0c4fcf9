/*
 * Drives the main form through recording, pause, resume and stop. At each step it checks that the
 * OBS state read back through Stubs.Obs, the tray text and icon, the indicator state and the
 * converted output file all agree. The shared Record helper picks a mode, starts a recording and
 * waits for the tray timer. It then runs a test-supplied body mid-recording, stops, answers the
 * dialogs through StopDialogs and returns the path found in lastrecording.json. Health tests call
 * RecordingHealthMonitor members directly with fixed timestamps, so rules that depend on elapsed
 * time are checked without waiting. Each test puts OBS back in finally: recording stopped,
 * microphone unmuted, screen source present.
 */
using Newtonsoft.Json.Linq;

namespace OBSController.Tests;

/// <summary>Jobs 4 to 7, 18 and 19: recording through OBS, capture set-up, health, quit, tray.</summary>
public class RecordingTests
{
    /// <summary>
    /// Dialog handler for Ui.Run that confirms the stop question with Yes and closes the conversion
    /// success message with OK. It returns false for any other form, so that form is not answered
    /// here.
    /// </summary>
    private static bool StopDialogs(Form f) =>
        (Ui.IsMessage(f, "Voulez-vous vraiment arrêter") && Ui.Reply(f, DialogResult.Yes)) ||
        (Ui.IsMessage(f, "converti avec succès") && Ui.Reply(f, DialogResult.OK));

    /// <summary>
    /// Two private lookups in a row: the form's recordingIndicator field, then that indicator's
    /// state field.
    /// </summary>
    private static RecordingIndicator.State StateOf(MainForm main) =>
        Priv.Get<RecordingIndicator.State>(Priv.Get<RecordingIndicator>(main, "recordingIndicator"), "state");

    private static JObject Status() => Stubs.Obs("GetRecordStatus");

    /// <summary>
    /// Makes sure the Enregistrement scene holds an input named Capture écran, creating it as an
    /// enabled monitor_capture with empty settings when absent. The black-screen test calls it
    /// before and after itself because it removes that source.
    /// </summary>
    private static void EnsureCapture()
    {
        var items = (JArray)Stubs.Obs("GetSceneItemList", new JObject { ["sceneName"] = "Enregistrement" })["sceneItems"];
        if (!items.Any(i => (string)i["sourceName"] == "Capture écran"))
            Stubs.Obs("CreateInput", new JObject
            {
                ["sceneName"] = "Enregistrement", ["inputName"] = "Capture écran", ["inputKind"] = "monitor_capture",
                ["inputSettings"] = new JObject(), ["sceneItemEnabled"] = true
            });
    }

    /// <summary>
    /// Returns the converted file's path. Every tray text seen while polling goes into texts,
    /// because the mode-specific label is asserted after the run against all seen values. By then
    /// the final text is the stopped label.
    /// </summary>
    private static string Record(MainForm main, string mode, Func<Task> whileRecording)
    {
        var tray = Priv.Get<NotifyIcon>(main, "trayIcon");
        var modeMenu = Priv.Get<ContextMenuStrip>(main, "trayMenu").Items.OfType<ToolStripMenuItem>().First(i => i.Text == "Mode d'enregistrement");
        var texts = new List<string>();
        Ui.Run(async () =>
        {
            // Audio is the second entry of the Mode d'enregistrement submenu and video the first.
            // The choice decides which scene OBS is switched to, which is asserted below.
            modeMenu.DropDownItems[mode == "audio" ? 1 : 0].PerformClick();
            Priv.Handler(main, "OnStartRecording");
            // Waits for both the isRecording flag and a tray text other than the stopped label, so
            // the start has reached the UI and not only the field.
            await Ui.Until(() => { texts.Add(tray.Text); return Priv.Get<bool>(main, "isRecording") && tray.Text != "cydania - à l'arrêt"; }, what: "début d'enregistrement");
            // The timer text starts with 00: only in the first minute, so this wait holds only if
            // the recording got here within 60 s.
            await Ui.Until(() => { texts.Add(tray.Text); return tray.Text.StartsWith("cydania - enregistrement 00:"); }, what: "minuterie");
            Assert.True((bool)Status()["outputActive"]);
            Assert.Equal(mode == "audio" ? "Enregistrement audio" : "Enregistrement", (string)Stubs.Obs("GetSceneList")["currentProgramSceneName"]);
            Assert.Same(TrayIconHelper.GetRecordingIcon(), tray.Icon);
            Assert.Equal(RecordingIndicator.State.Recording, StateOf(main));
            await whileRecording();
            Priv.Handler(main, "OnStopRecording");
            // Conversion after the stop gets up to 120 s. The wait ends once a seen text contains
            // the success message, which StopDialogs answers.
            await Ui.Until(() => Ui.Seen.Any(s => s.Contains("converti avec succès")), 120, "conversion");
        }, StopDialogs);
        Assert.Contains(mode == "audio" ? "cydania - enregistrement audio" : "cydania - enregistrement en cours", texts);
        Assert.False((bool)Status()["outputActive"]);
        Assert.Equal("cydania - à l'arrêt", tray.Text);
        Assert.Equal(RecordingIndicator.State.Stopped, StateOf(main));
        // The path is read from the Mp4FilePath key of lastrecording.json in the base directory,
        // even in audio mode, where an .mp3 is expected.
        string output = (string)JObject.Parse(File.ReadAllText(Path.Combine(App.BaseDirectory, "lastrecording.json")))["Mp4FilePath"];
        Assert.True(File.Exists(output));
        // The output must lie under the directory OBS reports for recordings.
        Assert.StartsWith((string)Stubs.Obs("GetRecordDirectory")["recordDirectory"], output);
        return output;
    }

    [Fact]
    public void VideoRecordingPausesResumesAndGivesMp4()
    {
        var main = App.Start();
        try
        {
            var tray = Priv.Get<NotifyIcon>(main, "trayIcon");
            string mp4 = Record(main, "video", async () =>
            {
                // The pause effects on the OBS paused flag, tray text, icon and indicator are
                // asserted right after the handler call, with no wait. Each state is then held for
                // 1.5 s.
                Priv.Handler(main, "OnPauseRecording");
                Assert.True((bool)Status()["outputPaused"]);
                Assert.Equal("cydania - en pause", tray.Text);
                Assert.Same(TrayIconHelper.GetPausedIcon(), tray.Icon);
                Assert.Equal(RecordingIndicator.State.Paused, StateOf(main));
                await Task.Delay(1500);
                Priv.Handler(main, "OnResumeRecording");
                Assert.False((bool)Status()["outputPaused"]);
                Assert.Same(TrayIconHelper.GetRecordingIcon(), tray.Icon);
                await Task.Delay(1500);
            });
            Assert.EndsWith(".mp4", mp4);
            // If the recording icon were the same object as the base icon, the Assert.Same icon
            // checks would tell nothing.
            Assert.NotSame(TrayIconHelper.GetBaseIcon(), TrayIconHelper.GetRecordingIcon());
        }
        finally
        {
            App.Quit(main);
        }
    }

    [Fact]
    public void AudioRecordingGivesMp3()
    {
        var main = App.Start();
        try
        {
            // Audio mode with 1.5 s of recording; Record does all the state checks, and only the
            // .mp3 extension is added here.
            Assert.EndsWith(".mp3", Record(main, "audio", () => Task.Delay(1500)));
        }
        finally
        {
            App.Quit(main);
        }
    }

    [Fact]
    public void CaptureSetUpCreatesScenesAndScreenSource()
    {
        var main = App.Start();
        try
        {
            // The start runs a first set-up that logs a sceneItemId to obs-setup.log. The screen
            // source is then removed, so the explicit second run of
            // ConfigureCaptureSourceIfNeeded, done off the UI thread, has to recreate it.
            Ui.Run(() => Ui.Until(() => File.Exists(SetupLog) && File.ReadAllText(SetupLog).Contains("sceneItemId"), what: "première configuration"));
            Stubs.Obs("RemoveInput", new JObject { ["inputName"] = "Capture écran" });
            Ui.Run(() => Task.Run(() => Priv.Call(main, "ConfigureCaptureSourceIfNeeded")));

            var scenes = ((JArray)Stubs.Obs("GetSceneList")["scenes"]).Select(s => (string)s["sceneName"]).ToList();
            Assert.Contains("Enregistrement", scenes);
            Assert.Contains("Enregistrement audio", scenes);
            var item = ((JArray)Stubs.Obs("GetSceneItemList", new JObject { ["sceneName"] = "Enregistrement" })["sceneItems"])
                .Single(i => (string)i["sourceName"] == "Capture écran");
            Assert.Equal("monitor_capture", (string)item["inputKind"]);
            // The recreated item must be unscaled with no bounds, and the OBS base width and
            // output height must match the primary screen.
            Assert.Equal(1.0, (double)item["sceneItemTransform"]["scaleX"]);
            Assert.Equal("OBS_BOUNDS_NONE", (string)item["sceneItemTransform"]["boundsType"]);
            var video = Stubs.Obs("GetVideoSettings");
            Assert.Equal(Screen.PrimaryScreen.Bounds.Width, (int)video["baseWidth"]);
            Assert.Equal(Screen.PrimaryScreen.Bounds.Height, (int)video["outputHeight"]);
            string log = File.ReadAllText(SetupLog);
            // The set-up log must record both the recreation and a transform correction, and
            // contain no ERREUR line.
            Assert.Contains("Source 'Capture écran' absente → création", log);
            Assert.Contains("Transform corrigé", log);
            Assert.DoesNotContain("ERREUR", log);
        }
        finally
        {
            App.Quit(main);
        }
    }

    /// <summary>
    /// Both logs live in the roaming application-data folder.
    /// </summary>
    private static string SetupLog => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "obs-setup.log");
    private static string HealthLog => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "cydania-sante.log");

    [Fact]
    public void MutedMicAlertShowsOnIndicatorAndClears()
    {
        var main = App.Start();
        try
        {
            var indicator = Priv.Get<RecordingIndicator>(main, "recordingIndicator");
            var alert = Priv.Get<Label>(indicator, "lblAlert");
            var detail = Priv.Get<Label>(indicator, "lblDetail");
            var tray = Priv.Get<NotifyIcon>(main, "trayIcon");
            Record(main, "video", async () =>
            {
                Stubs.Obs("SetInputMute", new JObject { ["inputName"] = "Microphone", ["inputMuted"] = true });
                // Muting the OBS input named Microphone must show the alert on the indicator
                // within 30 s, then in the tray tooltip within 5 s more. Unmuting must hide it
                // again.
                await Ui.Until(() => alert.Visible && alert.Text.Contains("SON ?"), 30, "alerte micro coupé");
                Assert.Contains("« Microphone » est coupé dans le mixeur audio d'OBS", detail.Text);
                await Ui.Until(() => tray.Text.StartsWith("cydania - PROBLÈME SON ?"), 5, "info-bulle");
                Stubs.Obs("SetInputMute", new JObject { ["inputName"] = "Microphone", ["inputMuted"] = false });
                await Ui.Until(() => !alert.Visible, 30, "retour à la normale");
                // an alert still shown when the recording stops goes with it
                Stubs.Obs("SetInputMute", new JObject { ["inputName"] = "Microphone", ["inputMuted"] = true });
                await Ui.Until(() => alert.Visible, 30, "nouvelle alerte micro coupé");
            });
            // Checked after Record has stopped: the alert left on by the second mute must be gone,
            // while the health log keeps its ALERTE line.
            Assert.False(alert.Visible || detail.Visible, "alerte restée après l'arrêt");
            Assert.Contains("ALERTE SON ?", File.ReadAllText(HealthLog));
        }
        finally
        {
            // Unmutes even on failure, so later tests do not start with a muted microphone.
            Stubs.Obs("SetInputMute", new JObject { ["inputName"] = "Microphone", ["inputMuted"] = false });
            App.Quit(main);
        }
    }

    /// <summary>
    /// Builds a RecordingHealthMonitor over its own websocket connection, not the app's. Requests
    /// go straight to obs.SendRequest, and the third delegate returns the video argument. The
    /// caller must disconnect the returned connection.
    /// </summary>
    private static (object monitor, OBSWebsocketDotNet.OBSWebsocket obs) Monitor(bool video = true)
    {
        var obs = new OBSWebsocketDotNet.OBSWebsocket();
        obs.Connect("ws://localhost:4455", "OBS_WEBSOCKET_PASSWORD");
        var monitor = new RecordingHealthMonitor((type, data) => obs.SendRequest(type, data), () => true, () => video, () => false);
        return (monitor, obs);
    }

    /// <summary>
    /// A null report prints as (inchangé); otherwise the label is the report's ShortLabel.
    /// </summary>
    private static string Label(object report) => report == null ? "(inchangé)" : Priv.Get<string>(report, "ShortLabel");

    [Fact]
    public void HealthRulesStoppedRecordingAndMissingMicrophone()
    {
        var (monitor, obs) = Monitor();
        try
        {
            if ((bool)Status()["outputActive"]) Stubs.Obs("StopRecord");
            // With the OBS output stopped, RunProbe must report ARRÊTÉ! and set RecordingStopped.
            // Once StartRecord runs, the label must change.
            var stopped = Priv.Call(monitor, "RunProbe", 0f, false, false);
            Assert.Equal("ARRÊTÉ !", Label(stopped));
            Assert.True(Priv.Get<bool>(stopped, "RecordingStopped"));

            Stubs.Obs("StartRecord");
            Assert.NotEqual("ARRÊTÉ !", Label(Priv.Call(monitor, "RunProbe", 0f, false, false)));

            // here no Windows microphone exists: the probe says so, and after 20 s the alert follows
            var probe = Priv.Get<AudioLevelProbe>(monitor, "_audioProbe");
            probe.Sample();
            Assert.False(probe.DeviceAvailable);
            Assert.False(probe.MeasurementAvailable);
            var t0 = DateTime.Now;
            // Both calls use the same t0. The first returns null, and the call at 21 s, past the
            // 20 s grace, returns the no-microphone message.
            Assert.Null(Priv.Call(monitor, "CheckAudio", 0f, false, false, t0));
            Assert.Contains("Aucun microphone n'est disponible dans Windows",
                (string)Priv.Call(monitor, "CheckAudio", 0f, false, false, t0.AddSeconds(21)));
        }
        finally
        {
            Stubs.Obs("StopRecord");
            obs.Disconnect();
        }
    }

    [Fact]
    public void HealthRulesBlackScreenAndCaptureSource()
    {
        EnsureCapture();
        Stubs.Obs("SetCurrentProgramScene", new JObject { ["sceneName"] = "Enregistrement" });
        var (monitor, obs) = Monitor();
        try
        {
            Priv.Call(monitor, "ResolveSources");
            var t0 = DateTime.Now;
            // With the capture present and the screen not black, CheckVideo returns null. It still
            // does after blackening, since no time has passed at t0.
            Assert.Null(Priv.Call(monitor, "CheckVideo", t0));

            Stubs.Obs("StandInSetScreenBlack", new JObject { ["black"] = true });
            Assert.Null(Priv.Call(monitor, "CheckVideo", t0));
            // black since the start: the startup check says so at 30 s
            Assert.Contains("l'écran filmé est noir", (string)Preflight(monitor, 0.5f, true, true, t0)[6]);
            // At t0 plus 125 s the black screen has lasted past 2 min, so it is reported.
            // Un-blackening clears it at 135 s.
            Assert.Contains("entièrement noir depuis 2 min", (string)Priv.Call(monitor, "CheckVideo", t0.AddSeconds(125)));
            Stubs.Obs("StandInSetScreenBlack", new JObject { ["black"] = false });
            Assert.Null(Priv.Call(monitor, "CheckVideo", t0.AddSeconds(135)));

            int id = (int)Stubs.Obs("GetSceneItemId", new JObject { ["sceneName"] = "Enregistrement", ["sourceName"] = "Capture écran" })["sceneItemId"];
            Stubs.Obs("SetSceneItemEnabled", new JObject { ["sceneName"] = "Enregistrement", ["sceneItemId"] = id, ["sceneItemEnabled"] = false });
            // A disabled scene item gives n'est plus active and a removed input gives n'existe
            // plus, while the earlier resolution is still held. Only after ResolveSources runs
            // again does CheckVideo say no capture source exists.
            Assert.Contains("n'est plus active dans OBS", (string)Priv.Call(monitor, "CheckVideo", t0));

            Stubs.Obs("RemoveInput", new JObject { ["inputName"] = "Capture écran" });
            Assert.Contains("n'existe plus dans OBS", (string)Priv.Call(monitor, "CheckVideo", t0));
            Priv.Call(monitor, "ResolveSources");
            Assert.Contains("Aucune source de capture d'écran", (string)Priv.Call(monitor, "CheckVideo", t0));
        }
        finally
        {
            Stubs.Obs("StandInSetScreenBlack", new JObject { ["black"] = false });
            EnsureCapture();
            obs.Disconnect();
        }
    }

    /// <summary>The startup check 31 s after the start of an aligned level probe: its result and problems.</summary>
    private static object[] Preflight(object monitor, float peak, bool measurable, bool video, DateTime now)
    {
        // Marks the probe aligned and moves _startedAt 31 s back, so RunPreflight sees the startup
        // window as over.
        Priv.Set(monitor, "_probeAligned", true);
        Priv.Set(monitor, "_startedAt", now.AddSeconds(-31));
        // Index 0 is overwritten with the return value. Indices 5 and 6, passed as null, are read
        // by callers as the audio and screen messages.
        var args = new object[] { peak, true, measurable, video, now, null, null };
        args[0] = Priv.Call(monitor, "RunPreflight", args);
        return args;
    }

    [Fact]
    public void StartupCheckSeesSilenceButConfirmsNothingUnmeasured()
    {
        var t0 = DateTime.Now;
        // This monitor's request delegate returns null for every call. _audioDeadSince set 28 s
        // back makes the startup check report that the microphone gave no signal, at index 5.
        var dead = new RecordingHealthMonitor((type, data) => null, () => true, () => false, () => false);
        Priv.Set(dead, "_audioDeadSince", t0.AddSeconds(-28));
        Assert.Contains("le micro n'a renvoyé aucun signal", (string)Preflight(dead, 0f, true, false, t0)[5]);

        var unmeasured = new RecordingHealthMonitor((type, data) => null, () => true, () => false, () => false);
        // When the level cannot be measured, RunPreflight returns null and _preflightDone stays
        // false: nothing is confirmed.
        var result = Preflight(unmeasured, 0.5f, false, false, t0);
        Assert.Null(result[0]);
        Assert.False(Priv.Get<bool>(unmeasured, "_preflightDone"));
    }

    [Fact]
    public void QuitAsksWhileRecordingAndRemovesTrayIcon()
    {
        var main = App.Start();
        var tray = Priv.Get<NotifyIcon>(main, "trayIcon");
        try
        {
            Ui.Run(async () =>
            {
                Priv.Handler(main, "OnStartRecording");
                await Ui.Until(() => tray.Text.StartsWith("cydania - enregistrement"), what: "enregistrement");
            });
            // Answering No to the quit question while recording must leave the form undisposed and
            // the tray icon visible.
            Ui.Do(() => Priv.Handler(main, "OnExit"), f => Ui.IsMessage(f, "Un enregistrement est en cours") && Ui.Reply(f, DialogResult.No));
            Assert.False(main.IsDisposed);
            Assert.True(tray.Visible);

            // Windows shutting down is a real close: asked like a quit, not cancelled in silence
            Ui.Do(() => Priv.Call(main, "MainForm_FormClosing", main, new FormClosingEventArgs(CloseReason.WindowsShutDown, false)),
                f => Ui.IsMessage(f, "Un enregistrement est en cours") && Ui.Reply(f, DialogResult.No));
            // The shutdown close must show exactly this one question.
            Assert.Single(Ui.Seen);

            // Answering Yes quits even while recording and hides the tray icon.
            Ui.Do(() => Priv.Handler(main, "OnExit"), f => Ui.IsMessage(f, "Un enregistrement est en cours") && Ui.Reply(f, DialogResult.Yes));
            Assert.False(tray.Visible);
        }
        finally
        {
            // Stops OBS if the quit left it recording, so the next test starts idle.
            if ((bool)Status()["outputActive"]) Stubs.Obs("StopRecord");
            App.Quit(main);
        }
    }

    [Fact]
    public void TrayLeftClickOpensMenu()
    {
        var main = App.Start();
        try
        {
            var menu = Priv.Get<ContextMenuStrip>(main, "trayMenu");
            Ui.Run(async () =>
            {
                // A simulated left click on the tray icon must open the menu within 10 s; the menu
                // is closed again before quitting.
                Priv.Call(main, "TrayIcon_MouseClick", Priv.Get<NotifyIcon>(main, "trayIcon"), new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0));
                await Ui.Until(() => menu.Visible, 10, "menu ouvert");
                menu.Close();
            });
        }
        finally
        {
            App.Quit(main);
        }
    }
}
