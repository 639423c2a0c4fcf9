/*
 * Draws a borderless, always-on-top strip near the top right of the primary screen's working area,
 * showing the recording state and elapsed time. Its start, pause/resume, stop and quit buttons
 * only raise events; the owner decides what they do. Owners drive the strip with SetState and
 * UpdateTime, while SetAlert and ShowConfirmation show a yellow warning or a temporary green
 * confirmation below it. UpdateLayoutHeight resizes the window to fit the visible labels. A
 * visible detail panel takes priority: a confirmation never replaces it and the timer never hides
 * it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBSController
{
    /// <summary>
    /// Indicateur flottant, toujours visible au-dessus des autres fenêtres : gris à l'arrêt,
    /// rouge pendant l'enregistrement, orange en pause. Ses boutons démarrent, mettent en
    /// pause/reprennent, arrêtent l'enregistrement ou ferment l'application ; il affiche
    /// aussi les alertes de la surveillance et la confirmation de démarrage.
    /// </summary>
    public class RecordingIndicator : Form
    {
        public enum State { Stopped, Recording, Paused }

        public event EventHandler StartClicked;
        public event EventHandler PauseResumeClicked;
        public event EventHandler StopClicked;
        public event EventHandler CloseAppClicked;

        private static readonly Color StoppedColor = Color.FromArgb(96, 96, 96);
        private static readonly Color RecordingColor = Color.FromArgb(220, 38, 38);
        private static readonly Color PausedColor = Color.FromArgb(234, 150, 23);
        private static readonly Color AlertColor = Color.FromArgb(254, 240, 138);
        private static readonly Color ConfirmColor = Color.FromArgb(22, 163, 74);

        private Label lblStatus;
        private Button btnStart;
        private Button btnPauseResume;
        private Button btnStop;
        private Button btnClose;
        private Label lblAlert;
        private Label lblDetail;
        private System.Windows.Forms.Timer confirmationTimer;
        /// <summary>
        /// state and elapsed are read only by UpdateStatus, so every change to them must be
        /// followed by a call to it.
        /// </summary>
        private State state = State.Stopped;
        private TimeSpan elapsed = TimeSpan.Zero;

        public RecordingIndicator()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Builds a 300 by 40 strip with the status label on the left and four 30-pixel buttons at
        /// x 160 to 262. The alert label (24 pixels) and the detail label (96 pixels) sit below at
        /// y 40 and 64 and stay hidden until needed, so the window is 40 to 160 pixels high. If
        /// there is no primary screen, an 800 by 600 area is assumed.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "cydania - indicateur";
            this.FormBorderStyle = FormBorderStyle.None;
            this.ShowInTaskbar = false;
            this.TopMost = true;
            this.StartPosition = FormStartPosition.Manual;
            this.Size = new Size(300, 40);
            this.BackColor = StoppedColor;

            lblStatus = new Label
            {
                Location = new Point(8, 0),
                Size = new Size(150, 40),
                TextAlign = ContentAlignment.MiddleLeft,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                ForeColor = Color.White
            };

            btnStart = CreateButton("▶", 160, "Démarrer l'enregistrement");
            btnStart.Click += (s, e) => StartClicked?.Invoke(this, EventArgs.Empty);
            btnPauseResume = CreateButton("❚❚", 194, "Mettre en pause / reprendre");
            btnPauseResume.Click += (s, e) => PauseResumeClicked?.Invoke(this, EventArgs.Empty);
            btnStop = CreateButton("■", 228, "Arrêter l'enregistrement");
            btnStop.Click += (s, e) => StopClicked?.Invoke(this, EventArgs.Empty);
            btnClose = CreateButton("✕", 262, "Quitter cydania");
            btnClose.Click += (s, e) => CloseAppClicked?.Invoke(this, EventArgs.Empty);

            lblAlert = new Label
            {
                Location = new Point(0, 40),
                Size = new Size(300, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = AlertColor,
                ForeColor = Color.FromArgb(153, 27, 27),
                Visible = false
            };

            lblDetail = new Label
            {
                Location = new Point(0, 64),
                Size = new Size(300, 96),
                Padding = new Padding(6),
                Font = new Font("Segoe UI", 8),
                BackColor = AlertColor,
                ForeColor = Color.Black,
                Visible = false
            };

            confirmationTimer = new System.Windows.Forms.Timer { Interval = 5000 };
            confirmationTimer.Tick += (s, e) =>
            {
                confirmationTimer.Stop();
                if (lblDetail.Visible) return;
                lblAlert.Visible = false;
                UpdateLayoutHeight();
            };

            this.Controls.AddRange(new Control[] { lblStatus, btnStart, btnPauseResume, btnStop, btnClose, lblAlert, lblDetail });

            var area = Screen.PrimaryScreen?.WorkingArea ?? new Rectangle(0, 0, 800, 600);
            this.Location = new Point(area.Right - this.Width - 20, area.Top + 20);
            UpdateStatus();
        }

        private Button CreateButton(string text, int x, string tip)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(x, 5),
                Size = new Size(30, 30),
                FlatStyle = FlatStyle.Flat,
                ForeColor = Color.White,
                Font = new Font("Segoe UI Symbol", 10),
                TabStop = false
            };
            button.FlatAppearance.BorderSize = 0;
            new ToolTip().SetToolTip(button, tip);
            return button;
        }

        /// <summary>
        /// Stopping resets the elapsed time so the next recording starts at 00:00:00; any state
        /// change also shows the window if it was hidden.
        /// </summary>
        public void SetState(State newState)
        {
            state = newState;
            if (newState == State.Stopped)
                elapsed = TimeSpan.Zero;
            UpdateStatus();
            if (!Visible)
                Show();
        }

        public void UpdateTime(TimeSpan time)
        {
            elapsed = time;
            UpdateStatus();
        }

        /// <summary>Affiche l'alerte (libellé court + détail), ou l'efface quand le libellé est null.</summary>
        public void SetAlert(string label, string detail)
        {
            // Stopping the timer first prevents a pending confirmation tick from hiding this alert
            // when it has no detail.
            confirmationTimer.Stop();
            if (label == null)
            {
                lblAlert.Visible = false;
                lblDetail.Visible = false;
            }
            else
            {
                lblAlert.Text = "⚠ " + label;
                lblAlert.BackColor = AlertColor;
                lblAlert.ForeColor = Color.FromArgb(153, 27, 27);
                lblAlert.Visible = true;
                lblDetail.Text = detail ?? "";
                // A null or empty detail shows only the one-line alert, so the window grows to 64
                // pixels instead of 160.
                lblDetail.Visible = !string.IsNullOrEmpty(detail);
            }
            UpdateLayoutHeight();
        }

        /// <summary>Affiche quelques secondes la confirmation du contrôle de démarrage.</summary>
        public void ShowConfirmation(string label)
        {
            // A visible detail marks an active warning, which a confirmation must not cover.
            if (lblDetail.Visible) return;
            lblAlert.Text = "✔ " + label;
            lblAlert.BackColor = ConfirmColor;
            lblAlert.ForeColor = Color.White;
            lblAlert.Visible = true;
            UpdateLayoutHeight();
            // Stopping and then starting the timer restarts the 5 second countdown, so repeated
            // confirmations each stay up for the full 5 seconds.
            confirmationTimer.Stop();
            confirmationTimer.Start();
        }

        private void UpdateStatus()
        {
            switch (state)
            {
                case State.Recording:
                    BackColor = RecordingColor;
                    // The elapsed time prints as hours, minutes and seconds, so 90 minutes shows
                    // as 01:30:00.
                    lblStatus.Text = $"● REC {elapsed:hh\\:mm\\:ss}";
                    btnPauseResume.Text = "❚❚";
                    break;
                case State.Paused:
                    BackColor = PausedColor;
                    lblStatus.Text = $"❚❚ PAUSE {elapsed:hh\\:mm\\:ss}";
                    btnPauseResume.Text = "▶";
                    break;
                default:
                    BackColor = StoppedColor;
                    lblStatus.Text = "● à l'arrêt";
                    btnPauseResume.Text = "❚❚";
                    break;
            }
            // Start is enabled only when stopped, and pause and stop only otherwise, so each
            // button is active only in the states where it applies.
            btnStart.Enabled = state == State.Stopped;
            btnPauseResume.Enabled = state != State.Stopped;
            btnStop.Enabled = state != State.Stopped;
        }

        private void UpdateLayoutHeight()
        {
            // The height is 40 for the strip plus 24 for the alert and 96 for the detail when each
            // is visible; a confirmation alone gives 64.
            int height = 40;
            if (lblAlert.Visible) height += lblAlert.Height;
            if (lblDetail.Visible) height += lblDetail.Height;
            Height = height;
        }
    }
}
