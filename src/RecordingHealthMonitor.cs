using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace OBSController;

/// <summary>
/// Surveille l'enregistrement en cours dans OBS Studio et signale dans l'interface
/// que le son ou l'image enregistrés ne sont plus bons : entrée micro coupée ou
/// absente, micro indisponible dans Windows, signal mort ou inaudible, source de
/// capture inactive, écran noir, enregistrement arrêté de lui-même.
///
/// <para>Le niveau du micro est prélevé dans Windows à chaque passage du minuteur ;
/// OBS est interrogé toutes les dix secondes, jamais pendant une pause. Un contrôle
/// de démarrage confirme, trente secondes après le lancement, que le son et l'image
/// sont bien captés.</para>
///
/// Chaque incident retombe tout seul dès que le signal revient normal. Le journal
/// %APPDATA%\lereplay-sante.log garde la trace de la surveillance.
/// </summary>
internal sealed class RecordingHealthMonitor : IDisposable
{
    /// <summary>Intervalle entre deux interrogations d'OBS.</summary>
    private const int ProbeIntervalSeconds = 10;
    /// <summary>Intervalle de prélèvement du niveau du micro dans Windows.</summary>
    private const int AudioSampleIntervalMs = 250;

    /// <summary>Signal nul ou figé, sans la moindre trace de souffle de l'électronique du micro.</summary>
    private const float AudioDeadThreshold = 0.00002f;
    /// <summary>Le micro produit du bruit, mais encore à peine audible.</summary>
    private const float AudioQuietThreshold = 0.01f;

    /// <summary>Le micro ne renvoie plus rien pendant ce temps : flux audio probablement mort.</summary>
    private const int AudioDeadDelaySeconds = 90;
    /// <summary>Durée avant de signaler un micro indisponible dans Windows.</summary>
    private const int MicUnavailableDelaySeconds = 20;
    /// <summary>Au-delà de ce délai, un contrôle de démarrage encore incertain est abandonné.</summary>
    private const int PreflightMaxSeconds = 120;
    /// <summary>Temps entre le démarrage du minuteur et le premier contrôle.</summary>
    private const int FirstProbeDelaySeconds = 3;
    /// <summary>Un micro avec un signal quasi nul durant ce temps.</summary>
    private const int AudioQuietDelaySeconds = 120;
    /// <summary>Délai après le démarrage avant le contrôle de démarrage.</summary>
    private const int PreflightSeconds = 30;

    /// <summary>Luminance en dessous de laquelle l'image de capture est considérée comme noire.</summary>
    private const int BlackLumaThreshold = 12;
    /// <summary>Durée de l'écran noir avant alerte.</summary>
    private const int VideoBlackDelaySeconds = 120;

    /// <summary>Nom par défaut de l'entrée micro dans un OBS tout juste installé.</summary>
    private const string DefaultMicInputName = "Microphone";
    /// <summary>Nom de la source de capture cherchée en priorité.</summary>
    private const string DefaultCaptureSourceName = "Capture écran";

    private readonly Func<string, JObject?, JObject?> _sendRequest;
    private readonly Func<bool> _isVideoMode;
    private readonly Func<bool> _isPaused;
    private readonly Func<bool> _isConnected;
    private System.Windows.Forms.Timer? _tickTimer;

    private int _ticksSinceProbe;
    private int _probeRunning;
    /// <summary>Held by the background probe and by Start, ResetAccumulators and Dispose on the UI thread.</summary>
    private readonly object _stateLock = new();

    private string? _captureSourceName;
    private bool _sourcesResolved;

    private DateTime? _audioDeadSince;
    private DateTime? _audioQuietSince;
    private DateTime? _videoBlackSince;
    private DateTime? _micUnavailableSince;
    private DateTime? _micMissingSince;

    private string? _lastLabel;
    private string? _lastDetail;

    private DateTime _startedAt;
    private bool _preflightDone;
    private float _preflightPeak = 0f;
    private int? _lastLuma;
    private bool _probeAligned;

    /// <summary>Le constat courant a changé : vaut <c>null</c> quand tout est normal à nouveau.</summary>
    public event EventHandler<HealthReport>? HealthChanged;

    /// <summary>
    /// Owned by the monitor and disposed with it.
    /// </summary>
    private readonly AudioLevelProbe _audioProbe = new();
    private readonly List<string> _micInputNames = new();
    private readonly Dictionary<string, string?> _micDeviceIds = new(StringComparer.OrdinalIgnoreCase);

    public RecordingHealthMonitor(Func<string, JObject?, JObject?> sendRequest, Func<bool> isConnected,
        Func<bool> isVideoMode, Func<bool> isPaused)
    {
        _sendRequest = sendRequest;
        _isConnected = isConnected;
        _isVideoMode = isVideoMode;
        _isPaused = isPaused;
    }

    public void Start()
    {
        // Stopping first ensures a repeated Start never leaves two timers ticking.
        Stop();
        lock (_stateLock)
        {
            _audioDeadSince = null;
            _audioQuietSince = null;
            _videoBlackSince = null;
            _micUnavailableSince = null;
            _micMissingSince = null;
            _lastLabel = null;
            _lastDetail = null;
            _sourcesResolved = false;
            _startedAt = DateTime.Now;
            _preflightDone = false;
            _preflightPeak = 0f;
            _lastLuma = null;
            _probeAligned = false;

            // Discards any peak gathered before this recording started.
            _audioProbe.ReadAndResetPeak();
        }

        // Le premier contrôle a lieu peu après le démarrage au lieu d'attendre un intervalle complet.
        _ticksSinceProbe = ProbeIntervalSeconds * 1000 / AudioSampleIntervalMs
            - FirstProbeDelaySeconds * 1000 / AudioSampleIntervalMs;
        _tickTimer = new System.Windows.Forms.Timer { Interval = AudioSampleIntervalMs };
        _tickTimer.Tick += OnTick;
        _tickTimer.Start();
        Log("surveillance démarrée");
    }

    public void Stop()
    {
        if (_tickTimer != null)
        {
            _tickTimer.Stop();
            _tickTimer.Tick -= OnTick;
            _tickTimer.Dispose();
            _tickTimer = null;
            Log("surveillance arrêtée");
        }
    }

    /// <summary>Remet à zéro les durées d'incident et le pic audio mesuré.</summary>
    public void ResetAccumulators()
    {
        lock (_stateLock)
        {
            _audioDeadSince = null;
            _audioQuietSince = null;
            _videoBlackSince = null;
            _micUnavailableSince = null;
            _micMissingSince = null;
            // The peak is cleared along with the timers, so the next probe measures only fresh
            // samples.
            _audioProbe.ReadAndResetPeak();
        }
    }

    private void OnTick(object? sender, EventArgs e)
    {
        // While paused, nothing is sampled and the probe countdown stops. Incident timers are
        // wall-clock times, though, and keep running across the pause unless ResetAccumulators is
        // called.
        if (_isPaused())
            return;

        try
        {
            _audioProbe.Sample();
        }
        catch
        {
            // Le prélèvement reprendra au prochain passage.
        }

        _ticksSinceProbe++;
        if (_ticksSinceProbe < ProbeIntervalSeconds * 1000 / AudioSampleIntervalMs)
            return;
        _ticksSinceProbe = 0;

        // Only one probe runs at a time. If the previous one is still waiting on OBS, this
        // interval is skipped. The tick counter has already been reset, so the next try comes a
        // full interval later. The peak is not read, so it keeps building until then.
        if (Interlocked.CompareExchange(ref _probeRunning, 1, 0) != 0)
            return;

        // The peak is read and reset here, on the UI thread, before the task starts. Each probe
        // therefore sees the loudest sample since the previous probe, about ten seconds of samples
        // at 250 ms.
        float audioPeak = _audioProbe.ReadAndResetPeak();
        bool micDeviceAvailable = _audioProbe.DeviceAvailable;
        bool micMeasurable = _audioProbe.MeasurementAvailable;

        // The probe runs on a thread-pool thread, so HealthChanged is raised off the UI thread. A
        // handler that touches controls must marshal back to the UI.
        _ = Task.Run(() =>
        {
            try
            {
                HealthReport? report;
                lock (_stateLock)
                    report = RunProbe(audioPeak, micDeviceAvailable, micMeasurable);
                if (report != null)
                    HealthChanged?.Invoke(this, report);
            }
            catch (Exception ex)
            {
                Log($"erreur inattendue pendant la sonde : {ex.Message}");
            }
            finally
            {
                // The flag is released in finally, so a probe that throws does not block every
                // later probe.
                Interlocked.Exchange(ref _probeRunning, 0);
            }
        });
    }

    /// <summary>
    /// Interroge OBS et rend le constat, ou <c>null</c> quand rien n'a changé.
    /// </summary>
    private HealthReport? RunProbe(float audioPeak, bool micDeviceAvailable, bool micMeasurable)
    {
        if (!_isConnected())
            return Publish("OBS ?",
                "La liaison avec OBS Studio est rompue. L'enregistrement est peut-être interrompu : vérifiez qu'OBS Studio est toujours ouvert.", recordingStopped: true);

        if (!_sourcesResolved)
            ResolveSources();

        bool videoMode = _isVideoMode();
        DateTime now = DateTime.Now;

        try
        {
            JObject? statusSnapshot = _sendRequest("GetRecordStatus", null);
            // A missing status or field counts as recording, so a partial reply never raises the
            // stopped alert.
            bool outputActive = statusSnapshot?["outputActive"]?.Value<bool>() ?? true;
            if (!outputActive)
                return Publish("ARRÊTÉ !",
                    "OBS n'enregistre plus. L'enregistrement s'est interrompu de lui-même, disque plein ou erreur d'encodage. Rien n'est capté pour l'instant.",
                    recordingStopped: true);
        }
        catch (Exception ex)
        {
            Log($"GetRecordStatus a échoué : {ex.Message}");
        }

        string? audioProblem = CheckAudio(audioPeak, micDeviceAvailable, micMeasurable, now);
        string? videoProblem = videoMode ? CheckVideo(now) : null;

        string? confirmationLabel = RunPreflight(
            audioPeak,
            micDeviceAvailable,
            micMeasurable,
            videoMode,
            now,
            ref audioProblem,
            ref videoProblem);

        if (audioProblem == null && videoProblem == null)
        {
            HealthReport? normalReport = Publish(null, null, false);
            // Null means nothing to send: the state is unchanged and there is no confirmation. A
            // confirmation is still sent when the normal state was already published.
            if (normalReport == null && confirmationLabel == null)
                return null;

            // A report with a null ShortLabel counts as healthy, so the confirmation arrives with
            // a healthy report.
            normalReport ??= new HealthReport();
            normalReport.ConfirmationLabel = confirmationLabel;
            return normalReport;
        }

        string shortLabel;
        if (audioProblem != null && videoProblem != null)
            shortLabel = "SON + ÉCRAN";
        else if (audioProblem != null)
            shortLabel = "SON ?";
        else
            shortLabel = "ÉCRAN ?";

        string detail = audioProblem != null && videoProblem != null
            ? audioProblem + "\n\n" + videoProblem
            : (audioProblem ?? videoProblem!);
        return Publish(shortLabel, detail, recordingStopped: false);
    }

    /// <summary>
    /// Confirme, trente secondes après le démarrage, que l'enregistrement capte bien
    /// le son et l'image. Tant que la mesure reste incertaine, le contrôle attend,
    /// puis il est abandonné passé deux minutes.
    /// </summary>
    private string? RunPreflight(
        float audioPeak,
        bool micDeviceAvailable,
        bool micMeasurable,
        bool videoMode,
        DateTime now,
        ref string? audioProblem,
        ref string? videoProblem)
    {
        if (_preflightDone)
            return null;

        // Peaks count toward the startup check only once the level probe targets the devices of
        // OBS's unmuted mic inputs. Levels taken before that may come from another device.
        if (_probeAligned && audioPeak > _preflightPeak)
            _preflightPeak = audioPeak;

        double elapsed = (now - _startedAt).TotalSeconds;
        if (elapsed < PreflightSeconds)
            return null;

        // The check waits while any timer is still running, even one below its alert delay, unless
        // the check's own verdict already sees the same silence or black screen. A dead mic, a
        // missing device or a black screen may still recover or turn into an alert. Without a level
        // measurement there is nothing to confirm yet.
        bool uncertain =
            !_probeAligned ||
            !micDeviceAvailable ||
            !micMeasurable ||
            _micUnavailableSince != null ||
            _micMissingSince != null ||
            (_audioDeadSince != null && _preflightPeak >= AudioDeadThreshold) ||
            (_videoBlackSince != null && !(_lastLuma < BlackLumaThreshold));

        // Mesure encore incertaine et on n'a pas atteint le délai max : on attend.
        if (uncertain && elapsed < PreflightMaxSeconds)
            return null;

        // Set before the verdict, so the startup check gives at most one confirmation or one
        // abandonment per Start.
        _preflightDone = true;

        if (uncertain)
        {
            Log("contrôle de démarrage abandonné, diagnostic encore incertain après " + (int)elapsed + " s");
            return null;
        }

        // This uses the peak over the whole run. It can report silence at about 30 s, well before
        // the 90 s delay of the dead-signal check.
        if (audioProblem == null && micMeasurable && _preflightPeak < AudioDeadThreshold)
            audioProblem = "Depuis le début de l'enregistrement, le micro n'a renvoyé aucun signal. Vérifiez tout de suite le mixeur d'OBS et le branchement du micro : la formation est en train d'être enregistrée sans son.";

        if (videoProblem == null && videoMode && _lastLuma.HasValue && _lastLuma.Value < BlackLumaThreshold)
            videoProblem = "Depuis le début de l'enregistrement, l'écran filmé est noir. Vérifiez tout de suite la source de capture dans OBS.";

        if (audioProblem != null || videoProblem != null)
        {
            Log("contrôle de démarrage : problème détecté");
            return null;
        }

        Log("contrôle de démarrage : tout capte correctement (pic audio " + _preflightPeak.ToString("F5") +
            (videoMode && _lastLuma.HasValue ? ", luminance " + _lastLuma.Value.ToString() : "") + ")");

        if (!videoMode)
            return "SON OK";

        return "SON + IMAGE OK";
    }

    /// <summary>Constat sur le micro : entrées coupées dans OBS, micros indisponibles dans Windows, puis niveau du signal.</summary>
    private string? CheckAudio(float audioPeak, bool micDeviceAvailable, bool micMeasurable, DateTime now)
    {
        if (_micInputNames.Count == 0)
            return "Aucune entrée micro n'est configurée dans OBS. La piste son de l'enregistrement sera muette.";

        var deviceIds = new List<string?>();
        var selectedNames = new List<string>();
        var mutedNames = new List<string>();
        int failures = 0;
        // Iterates over a copy of the input names.
        foreach (string name in _micInputNames.ToList())
        {
            try
            {
                JObject? reply = _sendRequest("GetInputMute", new JObject { ["inputName"] = name });
                if (reply?["inputMuted"]?.Value<bool>() == true)
                    mutedNames.Add(name);
                else
                {
                    deviceIds.Add(_micDeviceIds.GetValueOrDefault(name));
                    selectedNames.Add(name);
                }
            }
            catch (Exception ex)
            {
                Log($"GetInputMute({name}) a échoué : {ex.Message}");
                failures++;
                // Any failure forces the inputs to be looked up again on the next probe.
                _sourcesResolved = false;
            }
        }

        // When every mute query fails, the inputs are treated as gone. Partial failures fall
        // through with the inputs that answered.
        if (failures == _micInputNames.Count)
            return "Les entrées micro ont disparu de la configuration d'OBS. Vérifiez le mixeur audio.";

        if (deviceIds.Count == 0)
        {
            // Reached only when every input that answered is muted. Any number other than one gets
            // the plural message.
            if (mutedNames.Count != 1)
                return $"Toutes les entrées micro sont coupées dans le mixeur audio d'OBS ({string.Join(", ", mutedNames)}). Rien n'est enregistré sur la piste son.";
            return $"Le micro « {mutedNames[0]} » est coupé dans le mixeur audio d'OBS. Rien n'est enregistré sur la piste son.";
        }

        // The level probe follows only unmuted inputs, so muting one mic moves the measurement to
        // the others.
        _audioProbe.SetTargetDeviceIds(deviceIds);
        if (!_probeAligned)
        {
            _probeAligned = true;
            _preflightPeak = 0f;
            Log($"mesure de niveau alignée sur les micros d'OBS : {string.Join(", ", selectedNames)}");
        }

        if (!micDeviceAvailable)
        {
            // The timer starts at the first sighting. With ten-second probes, the alert shows on
            // the probe at or after 20 s, usually the third.
            _micUnavailableSince ??= now;
            if ((now - _micUnavailableSince.Value).TotalSeconds >= MicUnavailableDelaySeconds)
            {
                // An empty id or "default" names no specific device. If all open inputs are like
                // that, the message speaks of Windows having no microphone at all.
                if (selectedNames.All(n => string.IsNullOrWhiteSpace(_micDeviceIds.GetValueOrDefault(n))
                        || _micDeviceIds.GetValueOrDefault(n)!.Equals("default", StringComparison.OrdinalIgnoreCase)))
                    return "Aucun microphone n'est disponible dans Windows : rien n'est enregistré sur la piste son. Vérifiez qu'un micro est bien branché et reconnu par le système.";
                if (selectedNames.Count == 1)
                    return $"Le micro « {selectedNames[0]} » n'est pas disponible dans Windows, et c'est la seule entrée audio ouverte dans OBS : rien n'est enregistré sur la piste son. Vérifiez qu'il est branché et allumé, ou ouvrez une autre entrée dans le mixeur.";
                return $"Aucun des microphones utilisés par OBS ({string.Join(", ", selectedNames)}) n'est disponible dans Windows, et ce sont les seules entrées ouvertes dans OBS : rien n'est enregistré sur la piste son. Vérifiez qu'ils sont branchés et allumés, ou ouvrez une autre entrée dans le mixeur.";
            }

            return null;
        }
        _micUnavailableSince = null;

        // Every configured, unmuted input is checked, including ones whose mute query failed in
        // this probe.
        var absentMicrophones = _micInputNames
            .Where(name => !mutedNames.Contains(name))
            .Where(name => !_audioProbe.IsTargetAvailable(_micDeviceIds.GetValueOrDefault(name)))
            .ToList();
        if (absentMicrophones.Count > 0)
        {
            _micMissingSince ??= now;
            if ((now - _micMissingSince.Value).TotalSeconds >= MicUnavailableDelaySeconds)
            {
                if (absentMicrophones.Count == 1)
                    return $"Le micro « {absentMicrophones[0]} » n'est plus disponible dans Windows. Du son continue d'être enregistré par une autre entrée, mais ce micro-là ne capte plus rien.";
                return $"Les micros « {string.Join(" » et « ", absentMicrophones)} » ne sont plus disponibles dans Windows. Du son continue d'être enregistré par une autre entrée, mais ces micros-là ne captent plus rien.";
            }
        }
        else
            _micMissingSince = null;

        // Without a usable measurement the silence timers are cleared. A stale start time would
        // otherwise raise an alert as soon as measuring resumes.
        if (!micMeasurable)
        {
            _audioDeadSince = null;
            _audioQuietSince = null;
            return null;
        }

        // A dead signal is also below the quiet threshold. The dead message, checked first, wins
        // at 90 s, before the quiet one is due at 120 s.
        if (audioPeak < AudioDeadThreshold)
        {
            _audioDeadSince ??= now;
            if ((now - _audioDeadSince.Value).TotalSeconds >= AudioDeadDelaySeconds)
                return $"Le micro ne renvoie plus aucun signal, pas même du bruit de fond, depuis " +
                    $"{(int)(now - _audioDeadSince.Value).TotalMinutes + 1} min. Le flux audio est probablement mort : " +
                    "vérifiez le mixeur d'OBS et le branchement du micro.";
        }
        else
            _audioDeadSince = null;

        if (audioPeak < AudioQuietThreshold)
        {
            _audioQuietSince ??= now;
            if ((now - _audioQuietSince.Value).TotalSeconds >= AudioQuietDelaySeconds)
                return $"Aucun son audible n'a été capté depuis " +
                    $"{(int)(now - _audioQuietSince.Value).TotalMinutes} min. Si vous parlez, c'est que le micro ne vous entend plus.";
        }
        else
        {
            _audioQuietSince = null;
            // An audible signal clears both timers.
            _audioDeadSince = null;
        }

        return null;
    }

    /// <summary>Constat sur l'image : présence et activité de la source de capture, puis écran noir prolongé.</summary>
    private string? CheckVideo(DateTime now)
    {
        if (_captureSourceName == null)
            return "Aucune source de capture d'écran n'est présente dans OBS. La vidéo ne peut pas être enregistrée.";

        try
        {
            JObject? active = _sendRequest("GetSourceActive", new JObject { ["sourceName"] = _captureSourceName });
            // A missing field counts as active, so only an explicit false raises this alert.
            if (!(active?["videoActive"]?.Value<bool>() ?? true))
                return $"La source « {_captureSourceName} » n'est plus active dans OBS. L'écran n'est pas filmé : source masquée ou scène changée.";
        }
        catch (Exception ex)
        {
            Log($"GetSourceActive({_captureSourceName}) a échoué : {ex.Message}");
            _sourcesResolved = false;
            // Any failure of the request is reported as the source being gone, and sources are
            // looked up again next time.
            return $"La source « {_captureSourceName} » n'existe plus dans OBS. L'écran n'est plus filmé.";
        }

        int? luma = GrabMaxLuminance();
        // Kept for the startup check. A null here makes that check skip the black-screen test.
        _lastLuma = luma;

        if (luma == null)
        {
            Log("impossible d'obtenir une vignette de la source de capture");
            return null;
        }
        if (luma < BlackLumaThreshold)
        {
            _videoBlackSince ??= now;
            if ((now - _videoBlackSince.Value).TotalSeconds >= VideoBlackDelaySeconds)
                return $"L'écran enregistré est entièrement noir depuis " +
                    $"{(int)(now - _videoBlackSince.Value).TotalMinutes} min. La capture pointe " +
                    "probablement sur un écran qui n'existe plus, par exemple après une bascule vers le vidéoprojecteur.";
        }
        else
        {
            _videoBlackSince = null;
        }

        return null;
    }

    /// <summary>Luminance maximale d'une vignette de la source de capture, lue sur une grille de pixels.</summary>
    private int? GrabMaxLuminance()
    {
        try
        {
            string? image = _sendRequest("GetSourceScreenshot", new JObject
            {
                ["sourceName"] = _captureSourceName,
                ["imageFormat"] = "png",
                ["imageWidth"] = 160,
                ["imageHeight"] = 90,
            })?["imageData"]?.ToString();
            if (string.IsNullOrEmpty(image))
                return null;
            // Strips a data-URI prefix such as "data:image/png;base64," when present.
            int comma = image.IndexOf(',');
            if (comma >= 0)
                image = image.Substring(comma + 1);

            byte[] bytes = Convert.FromBase64String(image);
            using var stream = new MemoryStream(bytes);
            using var bitmap = new Bitmap(stream);
            int max = 0;
            // This gives a sparse grid: 160 / 40 = 4 and 90 / 24 = 3, so about 40 × 30 = 1200
            // pixels are read.
            int stepX = Math.Max(1, bitmap.Width / 40);
            int stepY = Math.Max(1, bitmap.Height / 24);
            for (int y = 0; y < bitmap.Height; y += stepY)
            {
                for (int x = 0; x < bitmap.Width; x += stepX)
                {
                    Color px = bitmap.GetPixel(x, y);
                    // Weights of 0.299, 0.587 and 0.114 on a 0–255 scale. White gives 255 and pure
                    // blue gives 29.
                    int luma = (px.R * 299 + px.G * 587 + px.B * 114) / 1000;
                    if (luma > max)
                    {
                        max = luma;
                        // Stops at the first pixel at or above the threshold. The result is
                        // therefore exact only below the threshold, which is all the callers
                        // compare.
                        if (max >= BlackLumaThreshold)
                            return max;
                    }
                }
            }
            return max;
        }
        catch (Exception ex)
        {
            Log($"GetSourceScreenshot a échoué : {ex.Message}");
            return null;
        }
    }

    /// <summary>Demande à OBS ses entrées micro et leurs périphériques, puis choisit la source de capture d'écran.</summary>
    private void ResolveSources()
    {
        _micInputNames.Clear();
        _micDeviceIds.Clear();
        _captureSourceName = null;
        try
        {
            if (_sendRequest("GetInputList", null)?["inputs"] is not JArray inputs)
                return;

            bool IsKind(JToken input, params string[] kinds) =>
                kinds.Contains(input["inputKind"]?.ToString()) || kinds.Contains(input["unversionedInputKind"]?.ToString());

            string[] micKinds = { "wasapi_input_capture", "coreaudio_input_capture" };
            foreach (JToken input in inputs)
            {
                string? name = input["inputName"]?.ToString();
                if (string.IsNullOrEmpty(name))
                    continue;
                // An input also counts as a mic when it has the default name, whatever its kind.
                if ((IsKind(input, micKinds) || string.Equals(name, DefaultMicInputName, StringComparison.OrdinalIgnoreCase))
                    && !_micInputNames.Contains(name))
                    _micInputNames.Add(name);
            }

            string[] captureKinds = { "monitor_capture", "display_capture", "window_capture" };
            // A source with the preferred name wins. Otherwise the first input of a screen,
            // display or window capture kind is used.
            _captureSourceName = (inputs.FirstOrDefault(i =>
                    string.Equals(i["inputName"]?.ToString(), DefaultCaptureSourceName, StringComparison.OrdinalIgnoreCase))?["inputName"]?.ToString())
                ?? inputs.FirstOrDefault(i => IsKind(i, captureKinds))?["inputName"]?.ToString();

            foreach (string name in _micInputNames)
            {
                try
                {
                    JObject? settings = _sendRequest("GetInputSettings", new JObject { ["inputName"] = name });
                    // A null id means the device could not be read. The level probe and the checks
                    // receive it as is.
                    _micDeviceIds[name] = settings?["inputSettings"]?["device_id"]?.ToString();
                }
                catch (Exception ex)
                {
                    Log($"GetInputSettings({name}) a échoué : {ex.Message}");
                    _micDeviceIds[name] = null;
                }
            }

            // Set only after a full pass, so a failed input list is fetched again on the next
            // probe.
            _sourcesResolved = true;
            Log($"sources repérées : micros = {(_micInputNames.Count == 0 ? "(aucun)" : string.Join(", ", _micInputNames))}, capture = {_captureSourceName ?? "(aucune)"}");
        }
        catch (Exception ex)
        {
            Log($"GetInputList a échoué : {ex.Message}");
        }
    }

    /// <summary>Publie le constat, sans bruit tant que rien ne change, journal et <see cref="HealthChanged"/> compris.</summary>
    private HealthReport? Publish(string? label, string? detail, bool recordingStopped)
    {
        // Identical consecutive reports are dropped, so a persistent alert is logged and raised
        // only once.
        if (label == _lastLabel && detail == _lastDetail)
            return null;

        _lastLabel = label;
        _lastDetail = detail;
        if (label == null)
            Log("retour à la normale");
        else
            Log($"ALERTE {label} : {detail?.Replace("\n", " / ")}");

        return new HealthReport
        {
            ShortLabel = label,
            Detail = detail,
            RecordingStopped = recordingStopped,
        };
    }

    /// <summary>
    /// Journal de la surveillance. Le fichier est effacé au-delà de 1 Mo.
    /// </summary>
    private static void Log(string message)
    {
        try
        {
            string file = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "cydania-sante.log");
            // Past 1 MiB (1,048,576 bytes) the file is deleted, and this line starts a fresh log.
            if (File.Exists(file) && new FileInfo(file).Length > 1_048_576)
                File.Delete(file);
            File.AppendAllText(file, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "  " + message + Environment.NewLine);
        }
        catch
        {
            // Un journal illisible ne doit pas interrompre la surveillance.
        }
    }

    public void Dispose()
    {
        Stop();
        lock (_stateLock)
            _audioProbe.Dispose();
    }

    /// <summary>Constat de santé d'une sonde.</summary>
    internal sealed class HealthReport
    {
        /// <summary>Étiquette courte de l'alerte, ou <c>null</c> quand tout est normal.</summary>
        public string? ShortLabel;
        /// <summary>
        /// Full alert text. Two problems are joined by a blank line.
        /// </summary>
        public string? Detail;
        /// <summary>
        /// True when nothing is being recorded at all, or when the link to OBS is lost.
        /// </summary>
        public bool RecordingStopped;
        /// <summary>
        /// Set once, when the startup check confirms that sound, and image in video mode, are
        /// captured.
        /// </summary>
        public string? ConfirmationLabel;
        public bool IsHealthy => ShortLabel == null;
    }
}
