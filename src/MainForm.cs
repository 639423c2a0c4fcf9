/*
 * Runs a tray-resident controller that drives OBS over its WebSocket, to record screen and voice
 * or voice alone, and then converts the finished MKV with ffmpeg to MP4 or MP3. It also sends a
 * chosen file through transcription, chunking, summary, embeddings, upload and server sync. On
 * Load the form takes a single-instance mutex, loads the API configuration, checks for ffmpeg and
 * builds the tray menu, the floating indicator and the health monitor. The recording handlers
 * share isRecording, pauseStartTime, totalPauseTime and the obs/isConnectedToOBS pair, which
 * timers, events and background tasks also read or reset. A recording must be started before
 * pause, resume or stop act on it.
 */
using OBSWebsocketDotNet;
using System.Diagnostics;
using System.Drawing.Text;
using System.Text.RegularExpressions;
using System.IO.Compression;
using System.Net.Http.Headers;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using System.Drawing.Drawing2D;
using System.Text.Json;

namespace OBSController
{
    /// <summary>
    /// Hidden host window for the whole controller. It starts minimized and out of the taskbar, and
    /// owns the tray icon, the floating indicator, the timers, the OBS client and the progress
    /// dialogs. Its handlers run on its UI thread; blocking OBS work is pushed onto Task.Run.
    /// </summary>
    public class MainForm : Form
    {
        /// <summary>
        /// Named mutex used as a single-instance lock. It is constructed already asking for
        /// ownership. When another process holds the name, ownership is not granted and the
        /// zero-timeout WaitOne in InitializeApplication returns false. MainForm_FormClosing
        /// releases it on a real close.
        /// </summary>
        private static Mutex mutex = new Mutex(true, "{8F6F0AC4-B9A1-45fd-A8CF-72F04E6BDE8F}");
        /// <summary>
        /// Set by Quit, by logout and by the indicator's close button just before Close(), so
        /// MainForm_FormClosing shuts down instead of hiding the window. It is reset to false when
        /// the user refuses to quit during a recording.
        /// </summary>
        private bool isReallyClosing = false;
        /// <summary>
        /// Folder holding lastrecording.json and the .firstlaunch-done flag. OnStartRecording and
        /// ShowFirstLaunchHintIfNeeded create it on demand; SaveRecordingInfo writes into it
        /// without creating it.
        /// </summary>
        private readonly string BASE_DIRECTORY = @"c:\cydania";
        /// <summary>
        /// ffmpeg is expected beside the executable. Its presence is checked at startup and before
        /// each conversion in OnStopRecording. GetVideoDuration and ExtractAudioFromMP4 start it
        /// without a check, so a missing file surfaces there as a process start exception.
        /// </summary>
        private readonly string ffmpegPath = Path.Combine(Application.StartupPath, "ffmpeg.exe");
        private readonly string RECORDING_INFO_FILE = "lastrecording.json";

        // Mode d'enregistrement live : "video" (OBS écran+micro) ou "audio" (voix seule)
        private string _liveRecordingMode = "video";

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Startup work is deferred to the Load event, so the single-instance check, the
        /// configuration dialogs and the Application.Exit calls run once the form exists rather
        /// than inside the constructor.
        /// </summary>
        public MainForm()
        {
            InitializeComponent();
            this.Load += (s, e) => InitializeApplication();
        }

        /// <summary>
        /// Returns true when ffmpeg.exe exists or when the user chooses to continue without it. On
        /// No it requests Application.Exit and returns false, so InitializeApplication skips
        /// SetupApplication. Continuing without ffmpeg only fails later, at the first conversion.
        /// </summary>
        private bool VerifyFFmpegInstallation()
        {
            if (!File.Exists(ffmpegPath))
            {
                var result = MessageBox.Show(
                    "FFmpeg n'a pas été trouvé. L'application ne pourra pas convertir automatiquement les vidéos.\n\n" +
                    "Voulez-vous continuer quand même ?",
                    "FFmpeg manquant",
                    MessageBoxButtons.YesNo,
                    MessageBoxIcon.Warning);

                if (result == DialogResult.No)
                {
                    Application.Exit();
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Overwrites lastrecording.json with the path of the latest converted output. SessionId
        /// and DayNumber are always written as 0, and the date is local time. OnStopRecording calls
        /// it only after the output file exists; a write failure throws into that method's
        /// conversion catch and is reported as a conversion error.
        /// </summary>
        private void SaveRecordingInfo(string mp4Path)
        {
            var info = new RecordingInfo
            {
                Mp4FilePath = mp4Path,
                SessionId = 0,
                DayNumber = 0,
                RecordingDate = DateTime.Now
            };

            string fullPath = Path.Combine(BASE_DIRECTORY, RECORDING_INFO_FILE);
            string json = Newtonsoft.Json.JsonConvert.SerializeObject(info, Newtonsoft.Json.Formatting.Indented);
            File.WriteAllText(fullPath, json);
        }

        /// <summary>
        /// Reads back what SaveRecordingInfo wrote. It returns null when the file is absent and
        /// lets read or JSON errors propagate to the caller.
        /// </summary>
        private RecordingInfo LoadRecordingInfo()
        {
            string fullPath = Path.Combine(BASE_DIRECTORY, RECORDING_INFO_FILE);
            if (File.Exists(fullPath))
            {
                string json = File.ReadAllText(fullPath);
                return Newtonsoft.Json.JsonConvert.DeserializeObject<RecordingInfo>(json);
            }
            return null;
        }

        /// <summary>
        /// Builds the modeless conversion dialog. ConvertVideoWithProgress and
        /// ConvertAudioWithProgress update it through the progressBar and percentageLabel fields.
        /// Any previous instance is disposed first, so only one exists at a time. ControlBox is
        /// off, so only CloseProgressForm removes it.
        /// </summary>
        private void ShowProgressForm()
        {
            if (progressForm != null && !progressForm.IsDisposed)
            {
                progressForm.Dispose();
                progressForm = null;
            }

            progressForm = new Form
            {
                Text = "Conversion en cours",
                Size = new Size(450, 180),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false,
                ControlBox = false,
                TopMost = true
            };

            // Créer le label pour le statut
            statusLabel = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 40,
                Text = "Conversion du fichier MKV en MP4...",
                Font = new Font("Segoe UI", 10)
            };

            // Créer la barre de progression
            progressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Continuous,
                Location = new Point(20, 50),
                Size = new Size(410, 30),
                Minimum = 0,
                Maximum = 100,
                Value = 0
            };

            // Créer le label pour le pourcentage
            percentageLabel = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Bounds = new Rectangle(20, 90, 410, 30),
                Text = "0%",
                Font = new Font("Segoe UI", 12, FontStyle.Bold)
            };

            // Ajouter les contrôles au formulaire
            progressForm.Controls.Add(percentageLabel);
            progressForm.Controls.Add(progressBar);
            progressForm.Controls.Add(statusLabel);

            // Afficher le formulaire
            progressForm.Show();
            // The caller keeps running on the UI thread right after this call. Pending paint
            // messages are pumped here so the dialog is visible before ffmpeg starts.
            Application.DoEvents();
        }

        /// <summary>
        /// Closes and disposes the conversion dialog, marshalling onto its thread when called from
        /// elsewhere, and clears the field so the next ShowProgressForm starts fresh. The progress
        /// callbacks check progressBar.IsDisposed, so late ffmpeg output after this point does not
        /// touch the disposed bar.
        /// </summary>
        private void CloseProgressForm()
        {
            if (progressForm != null && !progressForm.IsDisposed)
            {
                if (progressForm.InvokeRequired)
                {
                    progressForm.Invoke(new Action(() =>
                    {
                        progressForm.Close();
                        progressForm.Dispose();
                        progressForm = null;
                    }));
                }
                else
                {
                    progressForm.Close();
                    progressForm.Dispose();
                    progressForm = null;
                }
            }
        }

        /// <summary>
        /// Startup sequence: single-instance lock, local API configuration, ffmpeg check, then
        /// SetupApplication and a background update check. Each failing step returns before the
        /// later ones run. A second instance or a missing apiconfig.json therefore never creates a
        /// tray icon or an OBS connection. Any other exception is only shown in a message box.
        /// </summary>
        private void InitializeApplication()
        {
            try
            {
                // Zero timeout, so the call returns at once. It is true when this process already
                // owns the mutex from its constructor or can take it, and false when another
                // instance holds it.
                if (!mutex.WaitOne(TimeSpan.Zero, true))
                {
                    MessageBox.Show("L'application est déjà en cours d'exécution.", "Information", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    Application.Exit();
                    return;
                }

                // Charger la configuration API locale depuis apiconfig.json
                try
                {
                    // A missing file is reported with the exception's own message; any other load
                    // error gets a generic prefix. Both cases exit the application before ffmpeg
                    // or OBS are touched.
                    apiConfig = ApiConfig.LoadLocal();
                }
                catch (FileNotFoundException fnf)
                {
                    MessageBox.Show(fnf.Message, "configuration API", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("erreur configuration API :\n" + ex.Message, "erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                    Application.Exit();
                    return;
                }

                if (!VerifyFFmpegInstallation())
                    return;

                SetupApplication();

                // Vérifier les mises à jour (non bloquant)
                _ = UpdateChecker.CheckForUpdateAsync(this);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur lors de l'initialisation : {ex.Message}",
                              "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// True from the state reset in OnStartRecording until StopRecord succeeds. Paused is not a
        /// separate flag: it is isRecording together with a non-null pauseStartTime.
        /// </summary>
        private bool isRecording = false;
        /// <summary>
        /// Replaced by ReconnectToOBS and set to null by the OBS monitor timer and by CloseOBS, so
        /// it can change between two uses. The health monitor's request lambda copies it to a local
        /// before checking it and calling it.
        /// </summary>
        private OBSWebsocket obs;
        private NotifyIcon trayIcon;
        private ContextMenuStrip trayMenu;
        /// <summary>
        /// One-second UI timer that refreshes the elapsed time. It starts with a recording and
        /// stops on stop or when a start fails.
        /// </summary>
        private System.Windows.Forms.Timer timer;
        /// <summary>
        /// Elapsed time is DateTime.Now - startTime - totalPauseTime. Example: started at 10:00:00
        /// and paused from 10:05:00 to 10:07:00, the display shows 00:08:00 at 10:10:00.
        /// </summary>
        private DateTime startTime;
        private TimeSpan totalPauseTime = TimeSpan.Zero;
        /// <summary>
        /// Start of the current pause, or null when not paused. The indicator, Timer_Tick and the
        /// health monitor all read its presence as "paused".
        /// </summary>
        private DateTime? pauseStartTime;
        private RecordingIndicator recordingIndicator;
        /// <summary>
        /// Driven by the client's Connected and Disconnected events, and also forced by the connect
        /// paths and the monitor timer. Pause, resume and stop send nothing to OBS while it is
        /// false.
        /// </summary>
        private bool isConnectedToOBS = false;

        /// <summary>
        /// Loaded once at startup by ApiConfig.LoadLocal. ProcessVideoAnalysis fetches the API keys
        /// from the server into it before each analysis.
        /// </summary>
        private ApiConfig apiConfig;
        /// <summary>
        /// Controls of the conversion dialog. Each ShowProgressForm recreates them, and ffmpeg
        /// callbacks on other threads read them.
        /// </summary>
        private Form progressForm;
        private Label statusLabel;
        private ProgressBar progressBar;
        private Label percentageLabel;
        /// <summary>
        /// Controls of the analysis dialog; UpdateAIProgress writes to them from any thread.
        /// </summary>
        private Form aiProgressForm;
        private Label aiStatusLabel;
        private ProgressBar aiProgressBar;

        // Surveillance passive de la qualité d'enregistrement (cf. RecordingHealthMonitor).
        private RecordingHealthMonitor healthMonitor;
        // Libellé court de la dernière alerte (null = enregistrement sain) : affiché dans
        // l'info-bulle de l'icône de zone de notification.
        private string _healthAlertLabel;

        /// <summary>
        /// Builds every long-lived object once, and order matters. The tray icon must exist before
        /// CreateElegantMenu attaches the menu and before the first-launch hint's timer uses it.
        /// The OBS client must exist before the health monitor's lambdas can reach it. OBS is only
        /// connected here when an obs64 process already runs; otherwise the first recording start
        /// connects.
        /// </summary>
        private void SetupApplication()
        {
            // Configuration du timer
            timer = new System.Windows.Forms.Timer();
            timer.Interval = 1000;
            timer.Tick += Timer_Tick;

            // Configuration OBS
            obs = new OBSWebsocket();

            // Les gestionnaires d'événements doivent être enregistrés avant la connexion
            obs.Connected += (s, e) => { isConnectedToOBS = true; };
            obs.Disconnected += (s, e) => { isConnectedToOBS = false; };

            isConnectedToOBS = false;

            // Tentative de connexion immédiate si OBS est déjà en cours d'exécution
            try
            {
                // Matching is by process name, so an OBS that is already open gets connected at
                // once. If Connect throws, the flag stays false and OnStartRecording later retries
                // through ReconnectToOBS.
                System.Diagnostics.Process[] obsProcesses = System.Diagnostics.Process.GetProcessesByName("obs64");
                if (obsProcesses.Length > 0)
                {
                    obs.Connect("ws://localhost:4455", "OBS_WEBSOCKET_PASSWORD");
                    isConnectedToOBS = true;

                    // Corriger la source si elle est mal configurée
                    Task.Run(() => ConfigureCaptureSourceIfNeeded());
                }
            }
            catch (Exception)
            {
                isConnectedToOBS = false;
            }

            // Configuration de l'icône dans la barre des tâches
            trayIcon = new NotifyIcon();
            // Falls back to the stock application icon when Icone.ico is missing. TrayIconHelper
            // receives this base icon and hands back the base, recording and paused icons used on
            // each state change.
            string iconPath = Path.Combine(Application.StartupPath, "Icone.ico");
            Icon appIcon;
            if (File.Exists(iconPath))
            {
                appIcon = new Icon(iconPath);
            }
            else
            {
                appIcon = SystemIcons.Application;
            }
            TrayIconHelper.Initialize(appIcon);
            trayIcon.Icon = TrayIconHelper.GetBaseIcon();
            trayIcon.Text = "cydania - à l'arrêt";
            trayIcon.Visible = true;
            trayIcon.MouseClick += TrayIcon_MouseClick;

            // Configuration du menu
            CreateElegantMenu();

            // Indicateur flottant (toujours visible pendant l'enregistrement)
            recordingIndicator = new RecordingIndicator();
            // Start is ignored while recording, so the indicator button never reaches the "already
            // recording" message in OnStartRecording.
            recordingIndicator.StartClicked += (s, e) => { if (!isRecording) OnStartRecording(s, e); };
            // A single indicator button toggles. With a non-null pauseStartTime it resumes,
            // otherwise it pauses; it does nothing when no recording runs.
            recordingIndicator.PauseResumeClicked += (s, e) =>
            {
                if (isRecording && pauseStartTime.HasValue)
                    OnResumeRecording(s, e);
                else if (isRecording)
                    OnPauseRecording(s, e);
            };
            recordingIndicator.StopClicked += (s, e) => OnStopRecording(s, e);
            // Sets the real-close flag first, so MainForm_FormClosing quits instead of hiding.
            recordingIndicator.CloseAppClicked += (s, e) =>
            {
                isReallyClosing = true;
                Close();
            };
            recordingIndicator.SetState(RecordingIndicator.State.Stopped);

            // Surveillance passive de la qualité d'enregistrement à partir des stats OBS.
            healthMonitor = new RecordingHealthMonitor(
                (requestType, data) =>
                {
                    // The monitor receives four callbacks: this request sender, a connection test,
                    // whether video is expected (false in audio mode) and whether a pause is
                    // active. obs is copied to a local because the monitor timer can null the
                    // field between the check and the call. A disconnected client throws
                    // InvalidOperationException instead of sending.
                    var currentObs = obs;
                    if (currentObs == null || !isConnectedToOBS)
                        throw new InvalidOperationException("OBS n'est pas connecté");
                    return currentObs.SendRequest(requestType, data);
                },
                () => obs != null && isConnectedToOBS,
                () => _liveRecordingMode != "audio",
                // Pause volontaire : les vérifications sont suspendues le temps de la pause.
                () => pauseStartTime.HasValue
            );
            // HealthChanged can arrive off the UI thread; OnRecordingHealthChanged re-posts itself
            // before touching any control.
            healthMonitor.HealthChanged += OnRecordingHealthChanged;

            // Premier lancement : hint discret une seule fois (flag-file)
            ShowFirstLaunchHintIfNeeded();

            // Timer de surveillance OBS (nécessaire pour isConnectedToOBS)
            System.Windows.Forms.Timer obsMonitorTimer = new System.Windows.Forms.Timer();
            // Every 10 s, a connection believed alive but with no obs64 process is dropped and the
            // client discarded. The next OnStartRecording then sees the flag false and goes
            // through StartOBS and ReconnectToOBS.
            obsMonitorTimer.Interval = 10000;
            obsMonitorTimer.Tick += (s, e) =>
            {
                if (isConnectedToOBS && !IsOBSRunning())
                {
                    isConnectedToOBS = false;
                    obs = null;
                }
            };
            obsMonitorTimer.Start();

            // Gestionnaire d'événement de fermeture
            this.FormClosing += MainForm_FormClosing;
        }

        /// <summary>
        /// Right-click already opens the menu through trayIcon.ContextMenuStrip; a left click
        /// toggles it by hand. The work is posted with BeginInvoke so it runs after the click is
        /// processed. The form's window is brought to the foreground before the menu is shown at
        /// the cursor, and any exception is swallowed.
        /// </summary>
        private void TrayIcon_MouseClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                // Afficher le menu contextuel existant
                this.BeginInvoke((MethodInvoker)(() =>
                {
                    try
                    {
                        if (trayMenu.Visible)
                        {
                            trayMenu.Close();
                        }
                        else
                        {
                            SetForegroundWindow(this.Handle);
                            trayMenu.Show(Cursor.Position);
                        }
                    }
                    catch (Exception)
                    {
                    }
                }));
            }
        }

        /// <summary>
        /// Screen device-context helpers for GetPhysicalScreenSize. GetDC with a zero handle
        /// returns the whole-screen context, which must be handed back with ReleaseDC.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("gdi32.dll")]
        private static extern int GetDeviceCaps(IntPtr hdc, int nIndex);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern IntPtr GetDC(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern int ReleaseDC(IntPtr hWnd, IntPtr hdc);

        /// <summary>
        /// Used before showing the tray menu on a left click.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        static extern bool SetForegroundWindow(IntPtr hWnd);

        private const int DESKTOPHORZRES = 118; // Largeur physique en pixels
        private const int DESKTOPVERTRES = 117; // Hauteur physique en pixels

        // Menu moderne avec icônes et style épuré
        private void CreateElegantMenu()
        {
            // Every entry is always enabled; the handlers themselves check isRecording and
            // pauseStartTime and answer invalid choices with a message box. The recording mode is
            // a hand-made pair of checked items, since ToolStripMenuItem has no radio grouping of
            // its own.
            trayMenu = new ContextMenuStrip();

            // Style moderne et minimaliste
            trayMenu.Renderer = new ModernMenuRenderer();
            trayMenu.Font = new Font("Segoe UI Semibold", 11); // Police plus élégante
            trayMenu.ShowImageMargin = true;
            trayMenu.ImageScalingSize = new Size(24, 24); // Icônes plus grandes
            trayMenu.BackColor = Color.FromArgb(32, 32, 32);
            trayMenu.ForeColor = Color.FromArgb(232, 234, 237);
            trayMenu.Padding = new Padding(0, 8, 0, 8); // Plus d'espace vertical
            trayMenu.DropShadowEnabled = true;

            // Items avec icônes et style moderne
            var itemStart = CreateMenuItem("▶️", "Démarrer l'enregistrement", OnStartRecording);
            trayMenu.Items.Add(itemStart);

            var itemPause = CreateMenuItem("⏸️", "Mettre en pause", OnPauseRecording);
            trayMenu.Items.Add(itemPause);

            var itemResume = CreateMenuItem("▶️", "Reprendre l'enregistrement", OnResumeRecording);
            trayMenu.Items.Add(itemResume);

            var itemStop = CreateMenuItem("⏹️", "Arrêter l'enregistrement", OnStopRecording);
            trayMenu.Items.Add(itemStop);

            trayMenu.Items.Add(new ToolStripSeparator { Margin = new Padding(0, 5, 0, 5) });

            // Mode d'enregistrement avec sous-menu coché (Vidéo / Audio)
            var menuFont = new Font("Segoe UI Semibold", 11);
            var menuFore = Color.FromArgb(232, 234, 237);
            var menuBack = Color.FromArgb(32, 32, 32);
            var itemModeVideo = new ToolStripMenuItem("🎬  Vidéo (écran + voix)")
            {
                Checked = true,
                Font = menuFont,
                ForeColor = menuFore,
                BackColor = menuBack,
                Padding = new Padding(0, 8, 20, 8)
            };
            var itemModeAudio = new ToolStripMenuItem("🎙️  Audio uniquement (voix seule)")
            {
                Checked = false,
                Font = menuFont,
                ForeColor = menuFore,
                BackColor = menuBack,
                Padding = new Padding(0, 8, 20, 8)
            };
            // Each click sets _liveRecordingMode and keeps exactly one item checked. The mode is
            // read when a recording starts, to pick the OBS scene, and again in OnStopRecording,
            // to choose MP3 or MP4. The value current at stop therefore decides the conversion.
            itemModeVideo.Click += (s, e) =>
            {
                _liveRecordingMode = "video";
                itemModeVideo.Checked = true;
                itemModeAudio.Checked = false;
            };
            itemModeAudio.Click += (s, e) =>
            {
                _liveRecordingMode = "audio";
                itemModeAudio.Checked = true;
                itemModeVideo.Checked = false;
            };
            var itemMode = new ToolStripMenuItem("Mode d'enregistrement")
            {
                Font = menuFont,
                ForeColor = menuFore,
                BackColor = menuBack,
                Padding = new Padding(0, 8, 20, 8)
            };
            itemMode.DropDownItems.Add(itemModeVideo);
            itemMode.DropDownItems.Add(itemModeAudio);
            trayMenu.Items.Add(itemMode);

            trayMenu.Items.Add(new ToolStripSeparator { Margin = new Padding(0, 5, 0, 5) });

            // Item différent - traitement de vidéo existante
            var itemProcessExisting = CreateMenuItem("📂", "Traiter un fichier...", OnProcessExistingVideo);
            itemProcessExisting.ForeColor = Color.FromArgb(129, 140, 248);// Style distinct
            trayMenu.Items.Add(itemProcessExisting);

            trayMenu.Items.Add(new ToolStripSeparator { Margin = new Padding(0, 5, 0, 5) });

            // Items du compte utilisateur
            var itemAccount = CreateMenuItem("👤", "Mon compte", OnShowAccount);
            trayMenu.Items.Add(itemAccount);

            var itemChangePassword = CreateMenuItem("🔑", "Changer le mot de passe", OnChangePassword);
            trayMenu.Items.Add(itemChangePassword);

            var itemChange = CreateMenuItem("🔄", "Changer de compte", OnChangeAccount);
            trayMenu.Items.Add(itemChange);

            trayMenu.Items.Add(new ToolStripSeparator { Margin = new Padding(0, 5, 0, 5) });

            // Item de feedback
            var itemFeedback = CreateMenuItem("💬", "Problème ? Suggestion ?", OnFeedback);
            trayMenu.Items.Add(itemFeedback);

            // Item de déconnexion
            var itemLogout = CreateMenuItem("🚪", "Se déconnecter", OnLogout);
            trayMenu.Items.Add(itemLogout);

            trayMenu.Items.Add(new ToolStripSeparator { Margin = new Padding(0, 5, 0, 5) });

            var itemExit = CreateMenuItem("❌", "Quitter", OnExit);
            itemExit.ForeColor = Color.FromArgb(251, 113, 133);
            trayMenu.Items.Add(itemExit);

            // Attaching the strip here lets Windows Forms open it on right-click;
            // TrayIcon_MouseClick reuses the same strip for left clicks.
            trayIcon.ContextMenuStrip = trayMenu;
        }

        /// <summary>
        /// Turns an emoji into the item's image by drawing it centred in a 24x24 transparent bitmap
        /// with the Segoe UI Emoji font. ImageScaling None keeps the bitmap at its drawn size,
        /// which matches the strip's 24x24 ImageScalingSize. The item owns the bitmap from then on.
        /// </summary>
        private ToolStripMenuItem CreateMenuItem(string icon, string text, EventHandler onClick)
        {
            var item = new ToolStripMenuItem
            {
                Text = text,
                Font = new Font("Segoe UI Semibold", 11),
                Padding = new Padding(0, 8, 20, 8),
            };

            // Dessiner l'icône dans un bitmap
            var iconBitmap = new Bitmap(24, 24);
            using (var g = Graphics.FromImage(iconBitmap))
            {
                g.Clear(Color.Transparent);
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.ClearTypeGridFit;

                using (var font = new Font("Segoe UI Emoji", 16))
                using (var brush = new SolidBrush(Color.FromArgb(200, 200, 200)))
                {
                    var format = new StringFormat
                    {
                        Alignment = StringAlignment.Center,
                        LineAlignment = StringAlignment.Center
                    };
                    g.DrawString(icon, font, brush, new RectangleF(0, 0, 24, 24), format);
                }
            }

            // Définir l'image après avoir créé le bitmap
            item.Image = iconBitmap;

            item.ImageAlign = ContentAlignment.MiddleLeft;
            item.ImageScaling = ToolStripItemImageScaling.None;
            item.Click += onClick;

            return item;
        }
        /// <summary>
        /// Starts a live recording in three phases. It ensures the base folder exists, gets a
        /// working OBS connection off the UI thread, then resets the local state, selects the scene
        /// for the current mode and sends StartRecord. The local state is set before the OBS
        /// requests so the timer runs at once; the catch undoes it all if a request throws.
        /// </summary>
        private async void OnStartRecording(object sender, EventArgs e)
        {
            if (isRecording)
            {
                MessageBox.Show("L'enregistrement est déjà en cours.", "Information");
                return;
            }

            // S'assurer que le dossier existe
            try
            {
                Directory.CreateDirectory(BASE_DIRECTORY);
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Impossible de créer le dossier : {ex.Message}", "Erreur");
                return;
            }

            // Attendre la connexion effective à OBS avec un délai plus long
            var connectError = default(string);
            // Runs on the thread pool because StartOBS sleeps 5 s and ReconnectToOBS can block for
            // up to 30 s. An existing connection is reused only when the flag is true and the
            // obs64 process is still present. Any exception is kept in connectError for the
            // message below.
            bool connected = await Task.Run(() =>
            {
                try
                {
                    bool obsRunning = IsOBSRunning();
                    if (!isConnectedToOBS || !obsRunning)
                    {
                        if (!obsRunning)
                            StartOBS(); // Passe par des Process.Start synchrones — doit rester hors du thread UI
                        return ReconnectToOBS();
                    }
                    return isConnectedToOBS;
                }
                catch (Exception ex)
                {
                    connectError = ex.Message;
                    return false;
                }
            });

            if (!connected)
            {
                string detail = connectError != null ? $"\n\nDétail : {connectError}" : "";
                // The 30 s in this text is ReconnectToOBS's default timeout.
                MessageBox.Show("Impossible de se connecter à OBS dans le délai imparti (30s). Vérifiez qu'OBS est bien démarré." + detail, "Erreur connexion OBS");
                return;
            }

            // Réinitialiser l'état
            startTime = DateTime.Now;
            isRecording = true;
            totalPauseTime = TimeSpan.Zero;
            pauseStartTime = null;
            timer.Start();

            try
            {
                // Synchroniser la scène OBS avec le mode Vidéo/Audio choisi avant la
                // commande d'enregistrement.
                string sceneName = _liveRecordingMode == "audio" ? "Enregistrement audio" : "Enregistrement";
                // Picks "Enregistrement audio" in audio mode and "Enregistrement" otherwise. It
                // creates that scene when GetSceneList does not list it, waits 500 ms for OBS to
                // register it, then makes it the program scene. A scene created here is empty;
                // only ConfigureCaptureSourceIfNeeded adds a screen capture, and only to the video
                // scene.
                await Task.Run(() =>
                {
                    var scenes = obs.SendRequest("GetSceneList", null)?["scenes"] as Newtonsoft.Json.Linq.JArray;
                    if (scenes == null || !scenes.Any(s => s["sceneName"]?.ToString() == sceneName))
                    {
                        obs.SendRequest("CreateScene", new Newtonsoft.Json.Linq.JObject { ["sceneName"] = sceneName });
                        System.Threading.Thread.Sleep(500);
                    }
                    obs.SendRequest("SetCurrentProgramScene", new Newtonsoft.Json.Linq.JObject { ["sceneName"] = sceneName });
                });

                // Démarrer l'enregistrement dans OBS
                await Task.Run(() => obs.SendRequest("StartRecord", null));

                trayIcon.Text = _liveRecordingMode == "audio" ? "cydania - enregistrement audio" : "cydania - enregistrement en cours";
                // Changer l'icône pour indiquer l'enregistrement
                trayIcon.Icon = TrayIconHelper.GetRecordingIcon();
                recordingIndicator?.SetState(RecordingIndicator.State.Recording);
                recordingIndicator?.UpdateTime(TimeSpan.Zero);
                // Clears any alert left from a previous recording before the monitor starts
                // reporting on this one.
                _healthAlertLabel = null;
                recordingIndicator?.SetAlert(null, null);
                healthMonitor?.Start();
            }
            catch (Exception ex)
            {
                // Rolls back to the stopped state: timer and monitor stopped, alert cleared,
                // indicator and icon reset.
                MessageBox.Show("Erreur lors du démarrage de l'enregistrement OBS : " + ex.Message, "Erreur");
                isRecording = false;
                timer.Stop();
                healthMonitor?.Stop();
                _healthAlertLabel = null;
                recordingIndicator?.SetAlert(null, null);
                recordingIndicator?.SetState(RecordingIndicator.State.Stopped);
                trayIcon.Icon = TrayIconHelper.GetBaseIcon();
            }
        }

        /// <summary>
        /// The pause is recorded only when PauseRecord succeeds, so a failed request leaves the
        /// recording running locally. Nothing happens when the recording is already paused or when
        /// OBS is not connected.
        /// </summary>
        private void OnPauseRecording(object sender, EventArgs e)
        {
            if (!isRecording)
            {
                MessageBox.Show("Aucun enregistrement en cours.", "Information");
                return;
            }

            if (!pauseStartTime.HasValue)
            {
                // Mettre en pause dans OBS
                if (isConnectedToOBS)
                {
                    try
                    {
                        obs.SendRequest("PauseRecord", null);
                        pauseStartTime = DateTime.Now;
                        trayIcon.Text = "cydania - en pause";
                        trayIcon.Icon = TrayIconHelper.GetPausedIcon();
                        recordingIndicator?.SetState(RecordingIndicator.State.Paused);
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Erreur lors de la mise en pause OBS : " + ex.Message, "Erreur");
                    }
                }
            }
        }

        /// <summary>
        /// Resume closes the pause in the local bookkeeping before contacting OBS, so the pause
        /// length joins totalPauseTime even if ResumeRecord fails or OBS is not connected. Example:
        /// paused at 10:05:00 and resumed at 10:07:00 adds 00:02:00.
        /// </summary>
        private void OnResumeRecording(object sender, EventArgs e)
        {
            if (!isRecording || !pauseStartTime.HasValue)
            {
                MessageBox.Show("L'enregistrement n'est pas en pause.", "Information");
                return;
            }

            // Ajouter le temps de pause au total
            totalPauseTime += DateTime.Now - pauseStartTime.Value;
            pauseStartTime = null;

            // Repartir de zéro dans la surveillance après la pause
            healthMonitor?.ResetAccumulators();

            // Reprendre dans OBS
            if (isConnectedToOBS)
            {
                try
                {
                    obs.SendRequest("ResumeRecord", null);
                    trayIcon.Text = "cydania - enregistrement en cours";
                    trayIcon.Icon = TrayIconHelper.GetRecordingIcon();
                    recordingIndicator?.SetState(RecordingIndicator.State.Recording);
                }
                catch (Exception ex)
                {
                    MessageBox.Show("Erreur lors de la reprise de l'enregistrement OBS : " + ex.Message, "Erreur");
                }
            }
        }

        /// <summary>
        /// Stops after confirmation; the timer and health monitor stop first. After a successful
        /// StopRecord the state resets, then the method waits 2 s, asks OBS for its record
        /// directory and converts the newest .mkv found there with ffmpeg, to MP3 in audio mode or
        /// MP4 otherwise. It finally saves the output path. If OBS is not connected or StopRecord
        /// throws, the recording still counts as running and the timer and monitor restart.
        /// </summary>
        private async void OnStopRecording(object sender, EventArgs e)
        {
            if (!isRecording)
            {
                MessageBox.Show("Aucun enregistrement en cours.", "Information");
                return;
            }

            if (MessageBox.Show("Voulez-vous vraiment arrêter l'enregistrement ?",
                "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
            {
                timer.Stop();
                healthMonitor?.Stop();
                _healthAlertLabel = null;
                recordingIndicator?.SetAlert(null, null);

                if (isConnectedToOBS)
                {
                    try
                    {
                        obs.SendRequest("StopRecord", null);

                        // State is reset right after StopRecord returns, before any file work. An
                        // error after this point leaves isRecording false, so the catch below does
                        // not restart anything.
                        isRecording = false;
                        trayIcon.Text = "cydania - à l'arrêt";
                        trayIcon.Icon = TrayIconHelper.GetBaseIcon();
                        recordingIndicator?.SetState(RecordingIndicator.State.Stopped);

                        // Attendre que le fichier soit finalisé
                        await Task.Delay(2000);

                        // Obtenir le dernier fichier enregistré
                        var recordInfo = obs.SendRequest("GetRecordDirectory", null);
                        if (recordInfo != null)
                        {
                            var recordingFolder = recordInfo["recordDirectory"]?.ToString();
                            if (!string.IsNullOrEmpty(recordingFolder))
                            {
                                // The file is chosen by last write time, not by name: the newest
                                // *.mkv in OBS's record directory. Example: with rec-a.mkv written
                                // at 09:00 and rec-b.mkv at 11:00, rec-b.mkv is picked. Other
                                // container formats are not picked up.
                                var latestFile = new DirectoryInfo(recordingFolder)
                                    .GetFiles("*.mkv")
                                    .OrderByDescending(f => f.LastWriteTime)
                                    .FirstOrDefault();

                                if (latestFile != null)
                                {
                                    string mkvPath = latestFile.FullName;
                                    bool isAudioMode = _liveRecordingMode == "audio";
                                    // The output sits beside the source with its extension
                                    // swapped: rec-b.mkv becomes rec-b.mp3 in audio mode and
                                    // rec-b.mp4 otherwise.
                                    string outputPath = Path.ChangeExtension(mkvPath, isAudioMode ? ".mp3" : ".mp4");

                                    ShowProgressForm();
                                    try
                                    {
                                        if (!File.Exists(ffmpegPath))
                                            throw new FileNotFoundException("FFmpeg n'a pas été trouvé.");

                                        if (isAudioMode)
                                            await ConvertAudioWithProgress(mkvPath, outputPath);
                                        else
                                            await ConvertVideoWithProgress(mkvPath, outputPath);

                                        // An ffmpeg exit code of 0 is not enough: the output must
                                        // also exist before SaveRecordingInfo records it.
                                        if (File.Exists(outputPath))
                                        {
                                            CloseProgressForm();
                                            SaveRecordingInfo(outputPath);
                                            MessageBox.Show(
                                                isAudioMode
                                                    ? "Enregistrement audio terminé et converti avec succès."
                                                    : "Enregistrement terminé et converti avec succès.",
                                                "Succès",
                                                MessageBoxButtons.OK,
                                                MessageBoxIcon.Information);
                                        }
                                        else
                                            throw new Exception($"Le fichier {(isAudioMode ? "MP3" : "MP4")} n'a pas été créé");
                                    }
                                    catch (Exception ex)
                                    {
                                        CloseProgressForm();
                                        MessageBox.Show(
                                            "Erreur lors de la conversion : " + ex.Message,
                                            "Erreur");
                                    }
                                }
                                else
                                {
                                    MessageBox.Show("Aucun fichier MKV trouvé dans le dossier d'enregistrement", "Erreur");
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        MessageBox.Show("Erreur lors de l'arrêt de l'enregistrement : " + ex.Message, "Erreur");
                        // StopRecord a échoué : l'enregistrement continue, minuterie et surveillance comprises
                        if (isRecording)
                        {
                            timer.Start();
                            healthMonitor?.Start();
                        }
                    }
                }
                else
                {
                    MessageBox.Show("OBS n'est pas connecté : l'enregistrement n'a pas pu être arrêté.", "Erreur");
                    // OBS is unreachable and isRecording is still true, so the timer and monitor
                    // resume as if nothing had been stopped.
                    timer.Start();
                    healthMonitor?.Start();
                }
            }
        }

        // Conversion et traitement
        private async Task ConvertVideoWithProgress(string inputPath, string outputPath)
        {
            // Remuxes without re-encoding (-c:v copy -c:a copy) and moves the MP4 index to the
            // front with +faststart. Progress comes from ffmpeg's stderr: GetVideoDuration reads
            // the total duration first, then each "time=" line becomes a percentage. The Exited
            // event signals completion through a TaskCompletionSource, and a non-zero exit code
            // throws.
            double totalDuration = await GetVideoDuration(inputPath);

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = $"-i \"{inputPath}\" -c:v copy -c:a copy -movflags +faststart \"{outputPath}\"",
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (Process process = new Process { StartInfo = startInfo })
            {
                var tcs = new TaskCompletionSource<bool>();

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        // Only whole seconds count; the hundredths group is captured but ignored.
                        // Example: a 600 s total with time=00:05:00.00 gives 300/600 = 50%, shown
                        // as 50 on the bar and "50.0%" on the label.
                        var timeMatch = Regex.Match(e.Data, @"time=(\d{2}):(\d{2}):(\d{2})\.(\d{2})");
                        if (timeMatch.Success)
                        {
                            int hours = int.Parse(timeMatch.Groups[1].Value);
                            int minutes = int.Parse(timeMatch.Groups[2].Value);
                            int seconds = int.Parse(timeMatch.Groups[3].Value);
                            double currentTime = hours * 3600 + minutes * 60 + seconds;

                            // Utilisation de BeginInvoke pour éviter les problèmes de thread
                            double percentage = Math.Min(99, (currentTime / totalDuration) * 100);
                            // The percentage is capped at 99, so the bar reaches 100 only in the
                            // Exited handler. This callback runs on a pool thread, hence the
                            // BeginInvoke onto the control's thread.
                            if (progressBar != null && !progressBar.IsDisposed)
                            {
                                progressBar.BeginInvoke(new Action(() =>
                                {
                                    progressBar.Value = (int)percentage;
                                    percentageLabel.Text = $"{percentage:F1}%";
                                }));
                            }
                        }
                    }
                };

                process.EnableRaisingEvents = true;
                // Runs on a pool thread. It posts the final 100%, sleeps 500 ms, then completes
                // the task the method awaits; ExitCode is read only after that.
                process.Exited += (sender, e) =>
                {
                    if (progressBar != null && !progressBar.IsDisposed)
                    {
                        progressBar.BeginInvoke(new Action(() =>
                        {
                            progressBar.Value = 100;
                            percentageLabel.Text = "100%";
                        }));
                    }

                    // Attendre un court instant que les informations soient finalisées
                    Thread.Sleep(500);
                    tcs.SetResult(true);
                };

                process.Start();
                // Asynchronous stderr reading must begin after Start; without it no
                // ErrorDataReceived events are raised.
                process.BeginErrorReadLine();

                // Attendre que la conversion soit terminée
                await tcs.Task;

                if (process.ExitCode != 0)
                    throw new Exception("La conversion a échoué");
            }
        }

        /// <summary>
        /// Uses the same progress mechanism as ConvertVideoWithProgress. It drops the video (-vn)
        /// and re-encodes the audio to MP3 with libmp3lame at VBR quality 2; -y overwrites an
        /// existing MP3 of the same name.
        /// </summary>
        private async Task ConvertAudioWithProgress(string inputPath, string mp3Path)
        {
            double totalDuration = await GetVideoDuration(inputPath);

            ProcessStartInfo startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = $"-i \"{inputPath}\" -vn -acodec libmp3lame -q:a 2 \"{mp3Path}\" -y",
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (Process process = new Process { StartInfo = startInfo })
            {
                var tcs = new TaskCompletionSource<bool>();

                process.ErrorDataReceived += (sender, e) =>
                {
                    if (!string.IsNullOrEmpty(e.Data))
                    {
                        var timeMatch = Regex.Match(e.Data, @"time=(\d{2}):(\d{2}):(\d{2})\.(\d{2})");
                        if (timeMatch.Success)
                        {
                            int hours = int.Parse(timeMatch.Groups[1].Value);
                            int minutes = int.Parse(timeMatch.Groups[2].Value);
                            int seconds = int.Parse(timeMatch.Groups[3].Value);
                            double currentTime = hours * 3600 + minutes * 60 + seconds;

                            // Same 99 cap and whole-second arithmetic as the video conversion.
                            double percentage = Math.Min(99, (currentTime / totalDuration) * 100);
                            if (progressBar != null && !progressBar.IsDisposed)
                            {
                                progressBar.BeginInvoke(new Action(() =>
                                {
                                    progressBar.Value = (int)percentage;
                                    percentageLabel.Text = $"{percentage:F1}%";
                                }));
                            }
                        }
                    }
                };

                process.EnableRaisingEvents = true;
                process.Exited += (sender, e) =>
                {
                    if (progressBar != null && !progressBar.IsDisposed)
                    {
                        progressBar.BeginInvoke(new Action(() =>
                        {
                            progressBar.Value = 100;
                            percentageLabel.Text = "100%";
                        }));
                    }

                    Thread.Sleep(500);
                    tcs.SetResult(true);
                };

                process.Start();
                process.BeginErrorReadLine();

                await tcs.Task;

                if (process.ExitCode != 0)
                    throw new Exception("La conversion audio a échoué");
            }
        }

        /// <summary>
        /// Runs ffmpeg with only an input, which prints the stream header, including the Duration
        /// line, to stderr. All of stderr is read before waiting, so a full pipe cannot stall the
        /// process. Fractions of seconds are dropped: "Duration: 01:02:03.45" gives 3723. With no
        /// match the fallback is 300 s, so progress then runs against five minutes and stays at 99
        /// until exit.
        /// </summary>
        private async Task<double> GetVideoDuration(string filePath)
        {
            // Utiliser ffmpeg -i pour obtenir la durée
            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = $"-i \"{filePath}\" -hide_banner",
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var process = Process.Start(startInfo))
            {
                string output = await process.StandardError.ReadToEndAsync();
                await process.WaitForExitAsync();

                var durationMatch = Regex.Match(output, @"Duration: (\d{2}):(\d{2}):(\d{2})\.(\d{2})");
                if (durationMatch.Success)
                {
                    int hours = int.Parse(durationMatch.Groups[1].Value);
                    int minutes = int.Parse(durationMatch.Groups[2].Value);
                    int seconds = int.Parse(durationMatch.Groups[3].Value);
                    return hours * 3600 + minutes * 60 + seconds;
                }
            }

            return 300; // Valeur par défaut (5 minutes) si impossible d'obtenir la durée
        }

        /// <summary>
        /// Refreshes the tray tooltip and the indicator once a second while recording. It is
        /// skipped while paused, so the shown time freezes and continues from the same value after
        /// resume. An active health alert replaces the normal tooltip with its label followed by
        /// the elapsed time.
        /// </summary>
        private void Timer_Tick(object sender, EventArgs e)
        {
            if (isRecording && !pauseStartTime.HasValue)
            {
                TimeSpan duration = DateTime.Now - startTime - totalPauseTime;
                trayIcon.Text = _healthAlertLabel != null
                    ? $"cydania - PROBLÈME {_healthAlertLabel} ({duration:hh\\:mm\\:ss})"
                    : $"cydania - enregistrement {duration:hh\\:mm\\:ss}"; // Mettre à jour le temps écoulé
                recordingIndicator?.UpdateTime(duration);
            }
        }

        /// <summary>
        /// Health reports may come from a background thread. The handler re-posts itself to the UI
        /// thread with BeginInvoke and ignores failures once the window is gone. A healthy report
        /// clears the tooltip label, but its ShortLabel and Detail still go to the indicator; a
        /// confirmation label, when present, is shown as well.
        /// </summary>
        private void OnRecordingHealthChanged(object sender, RecordingHealthMonitor.HealthReport report)
        {
            if (IsDisposed || report == null) return;
            if (InvokeRequired)
            {
                try { BeginInvoke(new Action(() => OnRecordingHealthChanged(sender, report))); }
                catch { }
                return;
            }
            _healthAlertLabel = report.IsHealthy ? null : report.ShortLabel;
            recordingIndicator?.SetAlert(report.ShortLabel, report.Detail);
            if (report.ConfirmationLabel != null)
                recordingIndicator?.ShowConfirmation(report.ConfirmationLabel);
        }

        // Hint de premier lancement : bulle discrète, une seule fois (fichier témoin
        // c:\cydania\.firstlaunch-done), affichée après 2s.
        private void ShowFirstLaunchHintIfNeeded()
        {
            // The flag file is written only after the balloon is shown, so any failure before that
            // makes the hint try again at the next launch. Only the file's presence is checked;
            // the timestamp it contains is never read. The timer stops and disposes itself on its
            // first tick.
            try
            {
                string flagFile = Path.Combine(BASE_DIRECTORY, ".firstlaunch-done");
                if (File.Exists(flagFile)) return;

                Directory.CreateDirectory(BASE_DIRECTORY);

                var hintTimer = new System.Windows.Forms.Timer { Interval = 2000 };
                hintTimer.Tick += (s, e) =>
                {
                    hintTimer.Stop();
                    hintTimer.Dispose();
                    try
                    {
                        trayIcon.BalloonTipTitle = "cydania est prêt";
                        trayIcon.BalloonTipText = "L'application tourne en arrière-plan. Son icône se trouve en bas à droite de l'écran, dans la zone de notification (cliquez sur ▲ si elle est masquée).\n\nUn indicateur rouge apparaîtra aussi à l'écran pendant l'enregistrement.";
                        trayIcon.BalloonTipIcon = ToolTipIcon.Info;
                        trayIcon.ShowBalloonTip(8000);
                        File.WriteAllText(flagFile, DateTime.Now.ToString("o"));
                    }
                    catch
                    {
                    }
                };
                hintTimer.Start();
            }
            catch
            {
            }
        }

        /// <summary>
        /// Only three cases close for real: isReallyClosing set by Quit, logout or the indicator;
        /// an Application.Exit call; and Windows shutdown. Any other close is cancelled and the
        /// form hidden, leaving the tray running. A real close during a recording asks first;
        /// refusing cancels it and resets isReallyClosing, so later plain closes hide again.
        /// </summary>
        private void MainForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Application.Exit (installation d'une mise à jour) et l'arrêt de Windows ferment vraiment l'application
            if (!isReallyClosing && e.CloseReason != CloseReason.ApplicationExitCall && e.CloseReason != CloseReason.WindowsShutDown)
            {
                // Empêcher la fermeture normale et juste masquer la fenêtre
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                // Vérifier s'il y a un enregistrement en cours
                if (isRecording)
                {
                    if (MessageBox.Show("Un enregistrement est en cours. Voulez-vous vraiment quitter ?",
                        "Confirmation", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) == DialogResult.No)
                    {
                        e.Cancel = true;
                        isReallyClosing = false;
                        return;
                    }
                }

                // Nettoyer les ressources
                trayIcon.Visible = false;
                // The icon is hidden before being disposed so it leaves the notification area at
                // once. Errors while disposing the monitor and the indicator are swallowed, so the
                // mutex is still released.
                trayIcon.Dispose();
                try { healthMonitor?.Dispose(); } catch { }
                try { recordingIndicator?.Close(); recordingIndicator?.Dispose(); } catch { }
                mutex.ReleaseMutex();
            }
        }

        /// <summary>
        /// Launches OBS only when its default 64-bit install path exists and no obs64 process runs;
        /// otherwise it returns at once. Before launching, it rewrites the obs-websocket config
        /// without a BOM, so the server listens on 4455 with the same password literal that Connect
        /// uses. It then blocks for 5 s, which is why it must be called off the UI thread.
        /// </summary>
        private void StartOBS()
        {
            string obsPath = @"C:\Program Files\obs-studio\bin\64bit\obs64.exe";
            if (File.Exists(obsPath) && Process.GetProcessesByName("obs64").Length == 0)
            {
                // (Ré)écrire la config obs-websocket avant le lancement pour qu'OBS
                // démarre avec le serveur WebSocket activé et sans alerte.
                try
                {
                    string wsConfigFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                        "obs-studio", "plugin_config", "obs-websocket");
                    Directory.CreateDirectory(wsConfigFolder);
                    string wsConfig = "{\"server_enabled\":true,\"server_port\":4455,\"auth_required\":true,\"server_password\":\"OBS_WEBSOCKET_PASSWORD\",\"alerts_enabled\":false,\"first_load\":false}";
                    File.WriteAllText(Path.Combine(wsConfigFolder, "config.json"), wsConfig, new System.Text.UTF8Encoding(false));
                }
                catch
                {
                }

                Process.Start(new ProcessStartInfo
                {
                    FileName = obsPath,
                    UseShellExecute = true,
                    WorkingDirectory = Path.GetDirectoryName(obsPath),
                    Arguments = "--minimize-to-tray"
                });
                System.Threading.Thread.Sleep(5000);
            }
        }

        // Lit le mot de passe du plugin obs-websocket — écrit sous "server_password"
        // ou, à défaut, sous "ServerPassword".
        private string ReadOBSWebSocketPassword()
        {
            // Returns the password stored in the obs-websocket config, preferring server_password
            // over ServerPassword. It returns an empty string when the file is missing or
            // unreadable, or holds neither key.
            try
            {
                // Chemin direct du fichier de configuration du plugin
                string configPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                    "obs-studio", "plugin_config", "obs-websocket", "config.json"
                );

                if (!File.Exists(configPath))
                {
                    return "";
                }

                var json = JObject.Parse(File.ReadAllText(configPath));
                return json["server_password"]?.ToString()
                    ?? json["ServerPassword"]?.ToString()
                    ?? "";
            }
            catch
            {
                return "";
            }
        }

        /// <summary>
        /// Presence check by process name only; any error counts as not running.
        /// </summary>
        private bool IsOBSRunning()
        {
            try
            {
                return Process.GetProcessesByName("obs64").Length > 0;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Builds a display device path from the registry. It takes the first model key under
        /// Enum\DISPLAY other than Default_Monitor, and inside it the first instance whose name
        /// does not end in UID0, then joins them with the fixed monitor class identifier. The
        /// result follows registry enumeration order. An empty string means no key, no candidate or
        /// an error.
        /// </summary>
        private string GetPrimaryMonitorId()
        {
            try
            {
                // Construit un chemin de périphérique d'écran à partir des entrées
                // du registre SYSTEM\CurrentControlSet\Enum\DISPLAY.
                using (var displayKey = Microsoft.Win32.Registry.LocalMachine
                    .OpenSubKey(@"SYSTEM\CurrentControlSet\Enum\DISPLAY"))
                {
                    if (displayKey == null) return "";
                    const string monitorClass = "{e6f07b5f-ee97-4a90-b076-33f57bf4eaa7}";
                    foreach (var modelName in displayKey.GetSubKeyNames())
                    {
                        // Ignorer le moniteur générique de Windows
                        if (modelName == "Default_Monitor") continue;

                        using (var modelKey = displayKey.OpenSubKey(modelName))
                        {
                            if (modelKey == null) continue;
                            foreach (var instanceName in modelKey.GetSubKeyNames())
                            {
                                // Prendre la première instance qui ne se termine pas par UID0
                                if (!instanceName.EndsWith("UID0")) return $@"\\?\DISPLAY#{modelName}#{instanceName}#{monitorClass}";
                            }
                        }
                    }
                    return "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        /// <summary>
        /// GetDeviceCaps with DESKTOPHORZRES and DESKTOPVERTRES on the screen context gives the
        /// desktop size in real pixels, unaffected by display scaling in a process that is not
        /// DPI-aware. Example: a 1920x1080 panel at 150% can report bounds of 1280x720 to such a
        /// process, while this returns 1920x1080. The context is released in finally even on the
        /// early return. Only non-positive values fall back to the primary screen bounds.
        /// </summary>
        private static (int width, int height) GetPhysicalScreenSize()
        {
            IntPtr hdc = GetDC(IntPtr.Zero);
            try
            {
                int w = GetDeviceCaps(hdc, DESKTOPHORZRES);
                int h = GetDeviceCaps(hdc, DESKTOPVERTRES);
                if (w > 0 && h > 0) return (w, h);
            }
            finally
            {
                ReleaseDC(IntPtr.Zero, hdc);
            }
            var bounds = Screen.PrimaryScreen!.Bounds;
            return (bounds.Width, bounds.Height);
        }

        /// <summary>
        /// Setup pass that can run repeatedly; it runs on the thread pool after each connection. It
        /// ensures both scenes exist, sets the OBS canvas and output to the physical resolution,
        /// creates or repoints the "Capture écran" monitor capture in the video scene and resets
        /// its transform. Every step appends to a list that finally writes to obs-setup.log in
        /// roaming AppData, replacing the previous log. A failing request aborts the remaining
        /// steps, but the log is still written.
        /// </summary>
        private void ConfigureCaptureSourceIfNeeded()
        {
            string logPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                "obs-setup.log");
            var log = new System.Collections.Generic.List<string>();
            try
            {
                log.Add($"[{DateTime.Now:HH:mm:ss}] ConfigureCaptureSourceIfNeeded démarré");

                // Gives the freshly connected OBS 2 s before the first request.
                Thread.Sleep(2000);

                var (physW, physH) = GetPhysicalScreenSize();
                log.Add($"Résolution physique détectée : {physW}x{physH}");

                var sceneList = obs.SendRequest("GetSceneList", null);
                log.Add($"GetSceneList réponse : {sceneList}");
                // The scene list is read once, and both existence checks below use this snapshot;
                // a null list counts as both scenes missing.
                var scenes = sceneList?["scenes"] as Newtonsoft.Json.Linq.JArray;

                if (scenes == null || !scenes.Any(s => s["sceneName"]?.ToString() == "Enregistrement"))
                {
                    log.Add("Scène 'Enregistrement' absente → création");
                    obs.SendRequest("CreateScene", new Newtonsoft.Json.Linq.JObject
                    {
                        ["sceneName"] = "Enregistrement"
                    });
                    Thread.Sleep(500);
                    // The video scene becomes the program scene only when it has just been
                    // created. An existing setup keeps its current scene until a recording starts.
                    obs.SendRequest("SetCurrentProgramScene", new Newtonsoft.Json.Linq.JObject
                    {
                        ["sceneName"] = "Enregistrement"
                    });
                    Thread.Sleep(500);
                }
                else
                {
                    log.Add("Scène 'Enregistrement' déjà présente");
                }

                if (scenes == null || !scenes.Any(s => s["sceneName"]?.ToString() == "Enregistrement audio"))
                {
                    log.Add("Scène 'Enregistrement audio' absente → création");
                    obs.SendRequest("CreateScene", new Newtonsoft.Json.Linq.JObject
                    {
                        ["sceneName"] = "Enregistrement audio"
                    });
                    Thread.Sleep(500);
                }
                else
                {
                    log.Add("Scène 'Enregistrement audio' déjà présente");
                }

                // 1. Forcer canvas = résolution physique (scaling OBS = 100%)
                try
                {
                    // Base canvas and output are both set to the physical size, so no rescaling
                    // happens between capture and file. A refusal is only logged, and setup
                    // carries on.
                    obs.SendRequest("SetVideoSettings", new Newtonsoft.Json.Linq.JObject
                    {
                        ["baseWidth"] = physW,
                        ["baseHeight"] = physH,
                        ["outputWidth"] = physW,
                        ["outputHeight"] = physH
                    });
                    log.Add($"Canvas OBS forcé à {physW}x{physH}");
                }
                catch (Exception ex)
                {
                    log.Add($"Canvas non modifiable (enregistrement actif ?) : {ex.Message} — on continue");
                }

                var itemList = obs.SendRequest("GetSceneItemList", new Newtonsoft.Json.Linq.JObject
                {
                    ["sceneName"] = "Enregistrement"
                });
                log.Add($"GetSceneItemList réponse : {itemList}");
                var items = itemList?["sceneItems"] as Newtonsoft.Json.Linq.JArray;

                // Comparing with true turns a null item list into "absent".
                bool captureExists = items?.Any(i => i["sourceName"]?.ToString() == "Capture écran") == true;

                // 2. Utiliser le nom de périphérique de l'écran primaire Windows comme monitor_id
                string primaryMonitorId = Screen.PrimaryScreen?.DeviceName ?? @"\\.\DISPLAY1";
                log.Add($"primaryMonitorId : {primaryMonitorId}");

                if (!captureExists)
                {
                    log.Add("Source 'Capture écran' absente → création");
                    var createResp = obs.SendRequest("CreateInput", new Newtonsoft.Json.Linq.JObject
                    {
                        ["sceneName"] = "Enregistrement",
                        ["inputName"] = "Capture écran",
                        ["inputKind"] = "monitor_capture",
                        ["inputSettings"] = new Newtonsoft.Json.Linq.JObject
                        {
                            ["method"] = 2,
                            ["monitor_id"] = primaryMonitorId
                        },
                        ["sceneItemEnabled"] = true
                    });
                    log.Add($"CreateInput réponse : {createResp}");
                    Thread.Sleep(1000);
                }
                else
                {
                    log.Add($"Source 'Capture écran' déjà présente → mise à jour monitor_id={primaryMonitorId}");
                    // An existing input is repointed rather than recreated, so its scene item
                    // keeps its id. With overlay false, the given settings replace the input's
                    // current settings instead of being merged onto them.
                    obs.SendRequest("SetInputSettings", new Newtonsoft.Json.Linq.JObject
                    {
                        ["inputName"] = "Capture écran",
                        ["inputSettings"] = new Newtonsoft.Json.Linq.JObject
                        {
                            ["method"] = 2,
                            ["monitor_id"] = primaryMonitorId
                        },
                        ["overlay"] = false
                    });
                    Thread.Sleep(500);
                }

                var itemIdResp = obs.SendRequest("GetSceneItemId", new Newtonsoft.Json.Linq.JObject
                {
                    ["sceneName"] = "Enregistrement",
                    ["sourceName"] = "Capture écran"
                });
                // A missing or unreadable id becomes -1, and the transform step is skipped.
                int sceneItemId = itemIdResp?["sceneItemId"]?.Value<int>() ?? -1;
                log.Add($"sceneItemId : {sceneItemId}");

                if (sceneItemId >= 0)
                {
                    // Places the capture at the canvas origin at scale 1 with no bounding box.
                    // With the canvas set to the physical resolution, the capture then covers it
                    // exactly.
                    obs.SendRequest("SetSceneItemTransform", new Newtonsoft.Json.Linq.JObject
                    {
                        ["sceneName"] = "Enregistrement",
                        ["sceneItemId"] = sceneItemId,
                        ["sceneItemTransform"] = new Newtonsoft.Json.Linq.JObject
                        {
                            ["positionX"] = 0.0,
                            ["positionY"] = 0.0,
                            ["scaleX"] = 1.0,
                            ["scaleY"] = 1.0,
                            ["boundsType"] = "OBS_BOUNDS_NONE",
                            ["alignment"] = 5
                        }
                    });
                    log.Add("Transform corrigé : position (0,0), scale 1:1, boundsType NONE");
                }
            }
            catch (Exception ex)
            {
                log.Add($"ERREUR : {ex.Message}");
            }
            finally
            {
                // Logging never throws out of this method; a failed write is ignored.
                try { File.WriteAllText(logPath, string.Join("\n", log)); } catch { }
            }
        }

        // Reconnexion à OBS avec timeout paramétrable
        private bool ReconnectToOBS(int timeoutSeconds = 30)
        {
            // Blocking connect loop, called only from background work. It discards any previous
            // client and creates a new one with fresh event handlers. Until the deadline it
            // repeats: Connect, wait up to 4 s for the Connected event, probe with GetVersion. The
            // first successful probe schedules ConfigureCaptureSourceIfNeeded and returns true.
            // Every failed round waits 1 s, so with the default 30 s a round that connects but
            // never gets Connected costs about 5 s, and roughly six such rounds fit.
            try
            {
                // Toujours recréer une instance fraîche pour éviter de réutiliser
                // un socket WebSocket resté dans un état incohérent.
                if (obs != null)
                {
                    try { obs.Disconnect(); } catch { }
                    obs = null;
                }
                obs = new OBSWebsocket();
                obs.Connected += (s, e) => { isConnectedToOBS = true; };
                obs.Disconnected += (s, e) => { isConnectedToOBS = false; };
                isConnectedToOBS = false;

                DateTime timeoutTime = DateTime.Now.AddSeconds(timeoutSeconds);
                while (DateTime.Now < timeoutTime)
                {
                    try
                    {
                        obs.Connect("ws://localhost:4455", "OBS_WEBSOCKET_PASSWORD");

                        // Attendre jusqu'à 4 secondes que l'événement Connected se déclenche
                        DateTime connectedDeadline = DateTime.Now.AddSeconds(4);
                        while (DateTime.Now < connectedDeadline && !isConnectedToOBS)
                        {
                            System.Threading.Thread.Sleep(100);
                        }

                        if (isConnectedToOBS)
                        {
                            try
                            {
                                // The Connected event alone is not trusted; GetVersion must answer
                                // before the connection counts.
                                var testResponse = obs.SendRequest("GetVersion", null);
                                if (testResponse != null)
                                {
                                    Task.Run(() => ConfigureCaptureSourceIfNeeded());
                                    return true;
                                }
                            }
                            catch (Exception)
                            {
                                // Si GetVersion échoue, la connexion est défectueuse → forcer reconnexion
                                isConnectedToOBS = false;
                                try { obs.Disconnect(); } catch { }
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Attendre avant la prochaine tentative
                        System.Threading.Thread.Sleep(1000);
                        continue;
                    }

                    System.Threading.Thread.Sleep(1000);
                }

                isConnectedToOBS = false;
                return false;
            }
            catch (Exception)
            {
                isConnectedToOBS = false;
                return false;
            }
        }

        // Méthode pour fermer OBS avec vérification
        private void CloseOBS()
        {
            // Asks OBS to quit over the WebSocket when connected, and always drops the client
            // afterwards. It then polls once a second, for up to 10 s, for the obs64 process to
            // vanish. Processes still present get CloseMainWindow, 5 s to exit, then Kill. Every
            // error is swallowed, so the method returns normally whatever state OBS is left in.
            try
            {
                // Si OBS est connecté, envoyer la commande de fermeture
                if (obs != null && isConnectedToOBS)
                {
                    try
                    {
                        obs.SendRequest("Quit", null);
                        System.Threading.Thread.Sleep(1000);
                    }
                    catch
                    {
                        // Ignorer l'exception - OBS peut fermer très rapidement
                    }
                    finally
                    {
                        // Toujours déconnecter et réinitialiser
                        try { obs.Disconnect(); } catch { }
                        obs = null;
                        isConnectedToOBS = false;
                    }
                }

                // Attendre que le processus se ferme
                bool hasClosed = false;
                for (int i = 0; i < 10; i++) // Maximum 10 secondes d'attente
                {
                    if (Process.GetProcessesByName("obs64").Length == 0)
                    {
                        hasClosed = true;
                        break;
                    }
                    System.Threading.Thread.Sleep(1000); // Attendre 1 seconde complète
                }

                // Si OBS n'a toujours pas fermé, passer à une méthode plus directe
                if (!hasClosed)
                {
                    try
                    {
                        foreach (var proc in Process.GetProcessesByName("obs64"))
                        {
                            try
                            {
                                proc.CloseMainWindow();
                                if (!proc.WaitForExit(5000))
                                {
                                    proc.Kill();
                                }
                            }
                            catch (Exception)
                            {
                                // Processus peut déjà avoir fermé - OK
                            }
                        }
                    }
                    catch (Exception)
                    {
                        // Processus peut déjà avoir fermé - OK
                    }
                }
            }
            catch (Exception)
            {
                // Garder silencieux - OBS peut déjà être fermé
            }
        }
        // sélectionner le fichier vidéo mp4 en tant que paramètre et ouvrir le formulaire de confirmation
        private async void OnProcessExistingVideo(object sender, EventArgs e)
        {
            // The dialog supplies the file, the day id, the mode and the two options. The await
            // sits inside the using block, so the dialog object is disposed only after the whole
            // analysis has finished.
            using (var formationForm = new FormationInfoForm())
            {
                if (formationForm.ShowDialog() == DialogResult.OK)
                {
                    // Récupérer les informations saisies
                    int jourFormationId = formationForm.JourFormationId;
                    string mp4Path = formationForm.VideoFilePath;
                    bool shutdownAfterProcessing = formationForm.ShutdownAfterProcessing;
                    bool notifyParticipants = formationForm.NotifyParticipantsOnPublish;
                    string recordingMode = formationForm.RecordingMode;

                    // Appeler la méthode de traitement existante avec ces informations
                    await ProcessVideoAnalysis(mp4Path, jourFormationId, shutdownAfterProcessing, notifyParticipants, recordingMode);
                }
            }
        }

        // IA, Sommaire, Vectorisation et upload B2 de la vidéo.
        private async Task ProcessVideoAnalysis(string mp4Path, int jourFormationId, bool shutdownAfter = false, bool notifyParticipants = false, string recordingMode = "video")
        {
            // 1. Vérifier que le fichier existe
            if (!File.Exists(mp4Path))
            {
                // Entry checks run before any network work: the file must exist, authentication
                // may prompt, and the server is asked about the monthly quota; each refusal
                // returns with a message. The pipeline starts only after the user confirms, and
                // the AI dialog shows fixed milestones: keys 2, audio 5, transcription 15 to 45,
                // chunks 30, summary 45, embeddings 70, timestamps 75, upload 85, test 88, sync 90
                // to 95, done 100.
                MessageBox.Show($"Le fichier vidéo n'existe pas :\n{mp4Path}",
                    "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            // 2. Vérifier l'authentification
            if (!AuthenticationHelper.EnsureAuthenticated(true))
            {
                MessageBox.Show("L'authentification est requise pour traiter les vidéos.\n\n" +
                    "Le traitement nécessite l'accès aux services de transcription et d'analyse.",
                    "Authentification requise", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // 2b. Vérifier le quota mensuel
            var quotaResult = await ApiClient.CheckQuotaAsync(AuthenticationHelper.CurrentUser.email);
            if (!quotaResult.allowed)
            {
                if (quotaResult.subscription_required)
                {
                    var subChoice = MessageBox.Show(
                        quotaResult.reason + "\n\nSouhaitez-vous accéder à la page d'abonnement ?",
                        "Abonnement requis",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Warning);

                    // Yes opens the subscription page in the default browser through shell
                    // execution; either way the analysis stops.
                    if (subChoice == DialogResult.Yes)
                    {
                        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                        {
                            FileName = "https://cydania.example/abonnement.php",
                            UseShellExecute = true
                        });
                    }
                }
                else
                {
                    MessageBox.Show(quotaResult.reason,
                        "Quota mensuel atteint",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                return;
            }

            // 3. Confirmer le démarrage
            string fileType = (recordingMode == "audio") ? "l'audio" : "la vidéo";
            var result = MessageBox.Show(
                $"Analyse de {fileType} :\n{Path.GetFileName(mp4Path)}\n\n" +
                $"Durée estimée : 5-10 minutes\n\n" +
                $"Lancer le traitement ?",
                "Analyse " + (recordingMode == "audio" ? "audio" : "vidéo"),
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result != DialogResult.Yes)
                return;

            // 4. Afficher la barre de progression
            ShowAIProgressForm();

            // 5. Charger les clés API depuis le serveur
            try
            {
                UpdateAIProgress("Connexion au serveur...", 2);
                // API keys are not kept locally. They are fetched from the server into apiConfig
                // before every analysis and then validated; any failure closes the dialog and
                // stops before ffmpeg runs.
                await Task.Run(() => apiConfig.FetchApiKeys());
                apiConfig.Validate();
            }
            catch (Exception serverEx)
            {
                CloseAIProgressForm();
                MessageBox.Show($"erreur configuration API :\n{serverEx.Message}", "erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            // 6. Traitement IA complet
            var logger = new ApiUsageLogger(apiConfig.ServerApiUrl, apiConfig.ServerApiToken);
            // From here on, any exception reaches the single catch below, which closes the dialog,
            // shows a message and sends a failure notification. The temporary WAV is deleted only
            // on the success path.
            try
            {
                UpdateAIProgress(
                    recordingMode == "audio"
                        ? "Préparation du fichier audio..."
                        : "Extraction de l'audio...",
                    5);
                string wavPath = await ExtractAudioFromMP4(mp4Path);

                UpdateAIProgress("Transcription audio en cours...", 15);
                // Provider choice: null means deepgram, and the value is trimmed and lower-cased,
                // so " Mistral " selects Voxtral. Only "voxtral" and "mistral" pick VoxtralClient;
                // any other value falls back to Deepgram.
                var provider = (apiConfig.TranscriptionProvider ?? "deepgram").Trim().ToLowerInvariant();
                string transcriptJson;
                if (provider == "voxtral" || provider == "mistral")
                {
                    var voxtral = new VoxtralClient(apiConfig.MistralApiKey, logger);
                    // Provider progress p, from 0 to 100, is squeezed into 15 to 45 with integer
                    // arithmetic: p = 50 gives 15 + 1500/100 = 30, and p = 100 gives 45.
                    transcriptJson = await voxtral.TranscribeAudio(wavPath,
                        (msg, p) => UpdateAIProgress($"Transcription : {msg}", 15 + (p * 30 / 100)));
                }
                else
                {
                    var deepgram = new DeepgramClient(apiConfig.DeepgramApiKey, logger);
                    transcriptJson = await deepgram.TranscribeAudio(wavPath,
                        (msg, p) => UpdateAIProgress($"Transcription : {msg}", 15 + (p * 30 / 100)));
                }
                // Both providers' output goes through DeepgramClient.ExtractPlainText and then
                // ChunkTranscript, which reads results.channels[0].alternatives[0].words, so
                // either client must return JSON in that shape. Blank text stops the pipeline.
                string transcriptText = DeepgramClient.ExtractPlainText(transcriptJson);

                if (string.IsNullOrWhiteSpace(transcriptText))
                {
                    throw new Exception("transcription vide - vérifiez le fichier audio");
                }

                // 7. Découper le transcript en segments
                UpdateAIProgress("Découpage du transcript en segments...", 30);
                var chunks = ChunkTranscript(transcriptJson);

                if (chunks.Count == 0)
                {
                    throw new Exception("Aucun segment généré depuis le transcript");
                }

                // 8. Générer le sommaire de manière unifiée
                UpdateAIProgress($"Génération du sommaire pédagogique basé sur {chunks.Count} segments...", 45);
                // The summary is generated from the chunk list, not from the plain transcript
                // text.
                var claude = new ClaudeClient(apiConfig.AnthropicApiKey, logger);
                string summaryJson = await claude.GenerateSummaryFromChunks(chunks);

                // 9. Générer les embeddings pour tous les segments
                UpdateAIProgress($"Génération des index de recherche ({chunks.Count} segments)...", 70);
                var openaiClient = new OpenAIClient(apiConfig.OpenAiApiKey, logger);
                var embeddings = await openaiClient.GenerateEmbeddings(chunks);

                // 10. Enrichir le sommaire avec les timestamps précis des concepts
                UpdateAIProgress("Calcul des timestamps précis des sous-sujets...", 75);
                // EnrichSummaryWithConceptTimestamps returns the original JSON on any failure, so
                // this step never stops the pipeline.
                summaryJson = await EnrichSummaryWithConceptTimestamps(summaryJson, embeddings, openaiClient);

                // 11. Upload vidéo sur B2
                string? videoUrl = null;
                string? uploadError = null;

                UpdateAIProgress("Upload de la vidéo...", 85);
                // Upload failure is not fatal. The message is kept, sync continues with a null
                // VideoUrl, and a warning is shown at the end.
                try
                {
                    var b2 = new B2Client(apiConfig);
                    videoUrl = await b2.UploadVideoAsync(mp4Path, (msg) => UpdateAIProgress(msg, 85));
                }
                catch (Exception uploadEx)
                {
                    uploadError = uploadEx.Message;
                }

                // 12. Test connexion serveur puis synchronisation
                UpdateAIProgress("Test de connexion au serveur...", 88);
                var serverClient = new ServerSyncClient(
                    apiConfig.ServerApiUrl,
                    apiConfig.ServerApiToken
                );

                // Test de connexion d'abord
                if (!await serverClient.TestConnection())
                {
                    throw new Exception($"impossible de se connecter au serveur {apiConfig.ServerApiUrl}\n\n" +
                        $"vérifiez :\n" +
                        $"• que l'URL est correcte dans apiconfig.json\n" +
                        $"• que le serveur est accessible depuis votre réseau\n" +
                        $"• les logs de debug pour plus de détails");
                }

                UpdateAIProgress("Synchronisation avec le serveur...", 90);

                // The server receives the raw transcript JSON, its plain text, the enriched
                // summary, the chunks with their embeddings, the optional video URL and the mode
                // as RecordingType.
                var data = new AnalysisData
                {
                    Mp4FilePath = mp4Path,
                    JourFormationId = jourFormationId,
                    TranscriptJson = transcriptJson,
                    TranscriptText = transcriptText,
                    SummaryJson = summaryJson,
                    Chunks = embeddings,
                    VideoUrl = videoUrl,
                    RecordingType = recordingMode
                };

                await serverClient.SyncAnalysisResults(data, (msg) =>
                    UpdateAIProgress(msg, 95));

                UpdateAIProgress("terminé !", 100);

                // Suppression du fichier WAV temporaire
                try { if (File.Exists(wavPath)) File.Delete(wavPath); } catch { }

                // Fermer la barre de progression avant les MessageBox
                CloseAIProgressForm();

                // Message de succès avec avertissement upload si nécessaire
                if (!string.IsNullOrEmpty(uploadError))
                {
                    MessageBox.Show(
                        $"⚠️ Attention : l'upload de la vidéo a échoué :\n{uploadError}\n\n" +
                        $"Vous devrez uploader manuellement le fichier vidéo.",
                        "Avertissement",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                // The shutdown and participant options are honoured only on this success path; the
                // failure path passes false for shutdown.
                await SendNotificationAndShutdown(true, "", shutdownAfter, notifyParticipants, jourFormationId);
            }
            catch (Exception ex)
            {
                CloseAIProgressForm();

                // Proposer le diagnostic si c'est une erreur de connexion serveur
                if (ex.Message.Contains("erreur serveur") ||
                    ex.Message.Contains("BadRequest") ||
                    ex.Message.Contains("impossible de se connecter"))
                {
                    // The diagnostic is offered only when the message contains one of the three
                    // substrings above. It reloads the configuration with ApiConfig.Load instead
                    // of reusing the in-memory apiConfig.
                    var diagResult = MessageBox.Show(
                        $"Erreur lors de l'analyse :\n\n{ex.Message}\n\n" +
                        $"Voulez-vous lancer un diagnostic de connexion au serveur ?\n" +
                        $"Cela testera différentes configurations pour identifier le problème.",
                        "erreur de connexion serveur",
                        MessageBoxButtons.YesNo,
                        MessageBoxIcon.Error);

                    if (diagResult == DialogResult.Yes)
                    {
                        try
                        {
                            ApiConfig config = ApiConfig.Load();
                            var results = await HttpDiagnostic.TestServerConnection(
                                config.ServerApiUrl,
                                config.ServerApiToken
                            );

                            using var diagForm = new DiagnosticForm(results);
                            diagForm.ShowDialog();
                        }
                        catch (Exception diagEx)
                        {
                            MessageBox.Show(
                                $"erreur lors du diagnostic :\n{diagEx.Message}",
                                "erreur",
                                MessageBoxButtons.OK,
                                MessageBoxIcon.Error
                            );
                        }
                    }
                }
                else
                {
                    MessageBox.Show(
                        $"Erreur lors de l'analyse :\n\n{ex.Message}\n\n" +
                        $"Vérifiez :\n" +
                        $"• Vos clés API dans apiconfig.json\n" +
                        $"• Votre connexion internet\n" +
                        $"• Vos quotas API",
                        "erreur",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error
                    );
                }
                await SendNotificationAndShutdown(false, ex.Message, false);
            }
        }

        // Envoie la notification d'email puis éteint le PC si demandé
        private async Task SendNotificationAndShutdown(bool success, string errorMessage, bool shutdownAfter, bool notifyParticipants = false, int jourFormationId = 0)
        {
            // Envoi de la notification d'email (succès ou échec) : 3 tentatives en cas de
            // succès, une seule en cas d'échec ; les échecs ne bloquent pas la suite.
            string? userEmail = AuthenticationHelper.CurrentUser?.email;
            // Without a signed-in email nothing is sent, not even to participants, but the
            // shutdown still follows. A successful analysis gets up to three tries, with 2 s then
            // 4 s between them; a failed one gets a single try, and errors never propagate.
            // Participants are notified once, only after success, with the option set and a
            // positive day id.
            if (!string.IsNullOrEmpty(userEmail))
            {
                int maxAttempts = success ? 3 : 1;
                for (int attempt = 1; attempt <= maxAttempts; attempt++)
                {
                    try
                    {
                        await ApiClient.SendNotificationAsync(userEmail, success, errorMessage);
                        break; // Succès
                    }
                    catch (Exception)
                    {
                        if (attempt < maxAttempts)
                            await Task.Delay(2000 * attempt); // 2s puis 4s entre les tentatives
                    }
                }

                // Notification des participants si l'option était cochée
                if (success && notifyParticipants && jourFormationId > 0)
                {
                    try
                    {
                        await ApiClient.NotifyParticipantsAsync(userEmail, jourFormationId);
                    }
                    catch (Exception)
                    {
                    }
                }
            }

            // Arrêt du PC si option cochée
            if (shutdownAfter)
            {
                // Schedules a Windows shutdown in 30 seconds through shutdown.exe; Process.Start
                // returns without waiting for it.
                Process.Start("shutdown", "/s /t 30");
            }
        }

        /// <summary>
        /// Real quit from the tray menu: the flag makes MainForm_FormClosing clean up instead of
        /// hiding.
        /// </summary>
        private void OnExit(object sender, EventArgs e)
        {
            isReallyClosing = true;
            Close();
        }

        /// <summary>
        /// Prompts for sign-in only when nobody is signed in, then shows the account details.
        /// Status "T" is shown as a trial with a remaining-days line: 0 gives the "today" text, 1
        /// the "tomorrow" text, and any other value the count. Every other status is shown as
        /// subscribed. The expiration date is parsed with the current culture before formatting.
        /// </summary>
        private void OnShowAccount(object sender, EventArgs e)
        {
            // Forcer une authentification si pas connecté
            if (AuthenticationHelper.CurrentUser == null)
            {
                if (!AuthenticationHelper.EnsureAuthenticated(false))
                {
                    return; // Utilisateur annulé la connexion
                }
            }

            // Si toujours pas d'authentification, ne rien faire
            var user = AuthenticationHelper.CurrentUser;
            if (user == null)
            {
                return;
            }

            string statusText = user.statut == "T" ? "Période d'essai" : "Abonné";
            string daysInfo = "";

            if (user.statut == "T")
            {
                if (user.days_remaining.HasValue)
                {
                    int days = user.days_remaining.Value;
                    if (days == 0)
                        daysInfo = "\nExpire aujourd'hui !";
                    else if (days == 1)
                        daysInfo = "\nExpire demain";
                    else
                        daysInfo = $"\nJours restants : {days}";
                }
            }

            string message =
                $"Email : {user.email}\n" +
                $"Nom : {user.nom} {user.prenom}\n" +
                $"Statut : {statusText}{daysInfo}\n" +
                $"Expiration : {DateTime.Parse(user.expiration_date):dd/MM/yyyy}";

            MessageBox.Show(message, "Mon compte", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        /// <summary>
        /// Unlike OnShowAccount, this does not offer to sign in; without a current user it only
        /// explains and returns.
        /// </summary>
        private void OnChangePassword(object sender, EventArgs e)
        {
            // Vérifier qu'un utilisateur est connecté
            var user = AuthenticationHelper.CurrentUser;
            if (user == null)
            {
                MessageBox.Show(
                    "Vous devez être authentifié pour changer votre mot de passe.",
                    "Authentification requise",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
                return;
            }

            // Ouvrir le formulaire de changement de mot de passe
            using var changePasswordForm = new ChangePasswordForm(user.email);
            changePasswordForm.ShowDialog();
        }

        /// <summary>
        /// The email falls back to stored credentials and then to an empty string, so the form
        /// always opens. Cancelling sends nothing; a false success flag and an exception are
        /// reported separately.
        /// </summary>
        private async void OnFeedback(object sender, EventArgs e)
        {
            string? userEmail = AuthenticationHelper.CurrentUser?.email;
            if (string.IsNullOrEmpty(userEmail))
            {
                // Fallback : essayer de charger les credentials
                var creds = SecureStorage.LoadCredentials();
                userEmail = creds?.Email ?? "";
            }

            using var form = new FeedbackForm(userEmail);
            if (form.ShowDialog() != DialogResult.OK) return;

            try
            {
                var result = await ApiClient.SendFeedbackAsync(
                    userEmail, form.Message, form.AttachedFiles);

                if (result.success)
                {
                    MessageBox.Show(
                        "Votre message a bien été envoyé. Merci !",
                        "Message envoyé",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(
                        "Erreur lors de l'envoi du message. Vérifiez votre connexion et réessayez.",
                        "Erreur d'envoi",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur : {ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Logs out first, then shows the login. Cancelling leaves the app signed out until the
        /// next analysis asks again.
        /// </summary>
        private void OnChangeAccount(object sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "Voulez-vous vous connecter avec un autre compte ?\n\n" +
                "Le compte actuel sera déconnecté et le cache effacé.",
                "Changer de compte",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                // Déconnecter
                AuthenticationHelper.Logout();

                // Afficher le formulaire de connexion
                if (AuthenticationHelper.EnsureAuthenticated(false))
                {
                    MessageBox.Show(
                        $"Connecté en tant que : {AuthenticationHelper.GetUserDisplayName()}",
                        "Connexion réussie",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
                else
                {
                    MessageBox.Show(
                        "Aucun compte connecté.\n" +
                        "Vous serez invité à vous connecter lors du prochain traitement vidéo.",
                        "Information",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Information);
                }
            }
        }

        /// <summary>
        /// After logout the app closes for real through the same isReallyClosing path as Quit.
        /// </summary>
        private void OnLogout(object sender, EventArgs e)
        {
            var result = MessageBox.Show(
                "Êtes-vous sûr de vouloir vous déconnecter ?",
                "Confirmation",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Question);

            if (result == DialogResult.Yes)
            {
                AuthenticationHelper.Logout();

                MessageBox.Show(
                    "Vous avez été déconnecté avec succès.\n\n" +
                    "L'application va se fermer.",
                    "Déconnexion",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);

                isReallyClosing = true;
                Close();
            }
        }

        /// <summary>
        /// Writes a 16 kHz, mono, 16-bit PCM WAV beside the input for transcription: talk.mp4 gives
        /// talk.16k.wav, and -y overwrites a leftover from an earlier run. Completion is awaited
        /// through Exited; a non-zero exit code or a missing WAV throws.
        /// </summary>
        private async Task<string> ExtractAudioFromMP4(string mp4Path)
        {
            // WAV 16 kHz à part : une entrée déjà en .wav ne doit être ni écrasée ni supprimée
            string wavPath = Path.ChangeExtension(mp4Path, ".16k.wav");

            var startInfo = new ProcessStartInfo
            {
                FileName = ffmpegPath,
                Arguments = $"-i \"{mp4Path}\" -vn -acodec pcm_s16le -ar 16000 -ac 1 \"{wavPath}\" -y",
                UseShellExecute = false,
                RedirectStandardError = true,
                CreateNoWindow = true
            };

            using (var process = new Process { StartInfo = startInfo })
            {
                var tcs = new TaskCompletionSource<bool>();

                process.EnableRaisingEvents = true;
                process.Exited += (s, e) => tcs.SetResult(true);

                process.Start();

                // Démarrer la lecture asynchrone de stderr AVANT d'attendre la fin,
                // sinon un buffer plein peut bloquer ffmpeg avant son exit.
                var stderrTask = process.StandardError.ReadToEndAsync();

                // Attendre la fin du processus
                await tcs.Task;
                await stderrTask;

                if (process.ExitCode != 0)
                    throw new Exception("échec extraction audio FFmpeg");
            }

            if (!File.Exists(wavPath))
                throw new Exception("fichier WAV non créé");

            return wavPath;
        }

        /// <summary>
        /// Splits the word list into 200-word windows, each repeating the last 30 words of the
        /// previous one. Trace with 450 words: chunk 0 is words 0-199, chunk 1 is 170-369, and the
        /// final chunk 2 is 340-449. When the words run out right after a window closes, the last
        /// chunk holds only those 30 repeated words: exactly 200 words give chunk 0 as 0-199 and
        /// chunk 1 as 170-199. An empty list throws.
        /// </summary>
        private List<TextChunk> ChunkTranscript(string deepgramJson)
        {
            var json = JObject.Parse(deepgramJson);
            var words = json["results"]?["channels"]?[0]?["alternatives"]?[0]?["words"] as JArray;

            if (words == null || words.Count == 0)
            {
                throw new Exception("aucun mot trouvé dans le transcript Deepgram");
            }

            var chunks = new List<TextChunk>();
            var currentWords = new List<JToken>();
            int chunkId = 0;

            // Découper en segments de 200 mots avec overlap de 30
            foreach (var word in words)
            {
                currentWords.Add(word);

                if (currentWords.Count >= 200)
                {
                    chunks.Add(CreateChunkFromWords(chunkId++, currentWords));

                    // Garder 30 mots pour l'overlap
                    currentWords = currentWords.Skip(currentWords.Count - 30).ToList();
                }
            }

            // Ajouter le dernier chunk
            if (currentWords.Count > 0)
            {
                chunks.Add(CreateChunkFromWords(chunkId, currentWords));
            }

            return chunks;
        }

        /// <summary>
        /// Times come from the first word's start and the last word's end, with 0 when missing. The
        /// text is the words' "word" fields joined with spaces.
        /// </summary>
        private TextChunk CreateChunkFromWords(int id, List<JToken> words)
        {
            var first = words.First();
            var last = words.Last();

            return new TextChunk
            {
                Id = id,
                StartTime = (decimal)(first["start"] ?? 0),
                EndTime = (decimal)(last["end"] ?? 0),
                Text = string.Join(" ", words.Select(w => w["word"]?.ToString())),
                WordCount = words.Count
            };
        }
        // formulaire de progression IA

        private void ShowAIProgressForm()
        {
            // Same pattern as ShowProgressForm with a dark theme, but this window keeps its close
            // box. Closing it disposes it; after that UpdateAIProgress does nothing and the
            // pipeline continues without a visible dialog.
            if (aiProgressForm != null && !aiProgressForm.IsDisposed)
            {
                aiProgressForm.Dispose();
            }

            aiProgressForm = new Form
            {
                Text = "Analyse en cours",
                Size = new Size(500, 180),
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false,
                TopMost = true,
                BackColor = Color.FromArgb(32, 32, 32) // #202020
            };

            aiStatusLabel = new Label
            {
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Dock = DockStyle.Top,
                Height = 80,
                Text = "initialisation...",
                Font = new Font("Segoe UI", 10),
                ForeColor = Color.FromArgb(232, 234, 237),
                Padding = new Padding(20)
            };

            aiProgressBar = new ProgressBar
            {
                Style = ProgressBarStyle.Continuous,
                Location = new Point(20, 90),
                Size = new Size(450, 30),
                Value = 0,
                Minimum = 0,
                Maximum = 100
            };

            aiProgressForm.Controls.Add(aiStatusLabel);
            aiProgressForm.Controls.Add(aiProgressBar);
            aiProgressForm.Show();
            Application.DoEvents();
        }

        /// <summary>
        /// Callable from any thread; it uses a blocking Invoke when off the dialog's thread. Values
        /// above 100 are clamped to 100.
        /// </summary>
        private void UpdateAIProgress(string status, int percentage)
        {
            if (aiProgressForm != null && !aiProgressForm.IsDisposed)
            {
                if (aiProgressForm.InvokeRequired)
                {
                    aiProgressForm.Invoke(new Action(() =>
                    {
                        aiStatusLabel.Text = status;
                        aiProgressBar.Value = Math.Min(percentage, 100);
                    }));
                }
                else
                {
                    aiStatusLabel.Text = status;
                    aiProgressBar.Value = Math.Min(percentage, 100);
                }
            }
        }

        private void CloseAIProgressForm()
        {
            if (aiProgressForm != null && !aiProgressForm.IsDisposed)
            {
                aiProgressForm.Close();
                aiProgressForm.Dispose();
                aiProgressForm = null;
            }
        }

        // sous-sujets h:m:s

        /// <summary>
        /// Enrichit le sommaire avec les timestamps précis calculés par similarité d'embedding.
        /// Ajoute à chaque chapitre les timestamps de ses key_concepts.
        /// </summary>
        private async Task<string> EnrichSummaryWithConceptTimestamps(
            string summaryJson, 
            List<EmbeddingResult> embeddings,
            OpenAIClient openaiClient)
        {
            // For each chapter with key_concepts, asks the OpenAI client for the best-matching
            // time of each concept. The search runs from the chapter's chunk_index up to the next
            // chapter's chunk_index. Results are stored as HH:MM:SS under concept_timestamps. A
            // failing concept falls back to the chapter's own timestamp or 00:00:00; invalid
            // summary JSON returns the input unchanged. The result is compact JSON.
            try
            {
                
                JObject summary = JObject.Parse(summaryJson);
                var chapters = summary["chapters"] as JArray;

                if (chapters == null || chapters.Count == 0)
                    return summaryJson;  // Pas de chapitres, retourner tel quel

                // Compter total des key_concepts pour le progrès
                int totalConcepts = 0;
                foreach (var chapter in chapters)
                {
                    var keyConcepts = chapter["key_concepts"] as JArray;
                    if (keyConcepts != null)
                        totalConcepts += keyConcepts.Count;
                }

                int processedConcepts = 0;

                // Parcourir chaque chapitre
                for (int chapterIndex = 0; chapterIndex < chapters.Count; chapterIndex++)
                {
                    var chapter = chapters[chapterIndex];
                    var keyConcepts = chapter["key_concepts"] as JArray;
                    if (keyConcepts == null || keyConcepts.Count == 0)
                        continue;

                    // Chunk du chapitre actuel
                    int currentChunkIndex = chapter["chunk_index"]?.Value<int>() ?? 0;
                    
                    // Chunk du chapitre suivant (pour les limites)
                    int? nextChunkIndex = null;
                    // Null for the last chapter, and also when the next chapter has no
                    // chunk_index. A missing chunk_index on the current chapter becomes 0.
                    if (chapterIndex < chapters.Count - 1)
                        nextChunkIndex = chapters[chapterIndex + 1]["chunk_index"]?.Value<int>();

                    // Créer un dictionnaire pour stocker les concepts avec timestamps
                    JObject conceptTimestamps = new JObject();

                    // Calculer le timestamp pour chaque concept
                    foreach (var concept in keyConcepts)
                    {
                        // The concept's text is also its key in concept_timestamps, so duplicate
                        // concepts in one chapter keep only the last value.
                        string conceptText = concept.ToString();

                        try
                        {
                            // Utiliser la similarité d'embedding pour trouver le timestamp précis
                            int preciseTimestamp = (int)await openaiClient.FindBestMatchingTimestamp(
                                conceptText,
                                embeddings,
                                currentChunkIndex,
                                nextChunkIndex
                            );

                            // Seconds to HH:MM:SS: 3725 gives 1, 2 and 5, formatted as 01:02:05.
                            // The int cast above has already truncated the returned time to whole
                            // seconds.
                            int hours = preciseTimestamp / 3600;
                            int minutes = (preciseTimestamp % 3600) / 60;
                            int seconds = preciseTimestamp % 60;
                            string formattedTimestamp = $"{hours:D2}:{minutes:D2}:{seconds:D2}";

                            // Stocker le concept avec son timestamp précis
                            conceptTimestamps[conceptText] = formattedTimestamp;

                            processedConcepts++;
                            // Progress goes to the console only, every fifth concept and on the
                            // last one; totalConcepts serves only this output.
                            if (processedConcepts % 5 == 0 || processedConcepts == totalConcepts)
                            {
                                Console.WriteLine($"Timestamps concepts: {processedConcepts}/{totalConcepts}");
                            }
                        }
                        catch (Exception ex)
                        {
                            Console.WriteLine($"Erreur timestamp pour concept '{conceptText}': {ex.Message}");
                            // En cas d'erreur, garder le timestamp du chapitre
                            conceptTimestamps[conceptText] = chapter["timestamp"]?.ToString() ?? "00:00:00";
                        }
                    }

                    // Ajouter les timestamps des concepts au chapitre
                    chapter["concept_timestamps"] = conceptTimestamps;
                }

                return summary.ToString(Newtonsoft.Json.Formatting.None);
            }
            catch (Exception ex)
            {
                Console.WriteLine($"Erreur enrichissement sommaire: {ex.Message}");
                return summaryJson;  // Retourner le sommaire original en cas d'erreur
            }
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// The form starts minimized and outside the taskbar; the tray icon and the floating
        /// indicator are its visible surface.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            this.AutoScaleDimensions = new SizeF(8F, 20F);
            this.AutoScaleMode = AutoScaleMode.Font;
            this.ClientSize = new Size(800, 450);
            this.Name = "MainForm";
            this.ShowInTaskbar = false;
            this.Text = "cydania - OBS Controller";
            this.WindowState = FormWindowState.Minimized;
            this.ResumeLayout(false);
        }
    }
}
