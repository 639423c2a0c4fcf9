/*
 * Shows a dialog for entering a six-digit emailed code, with a two-minute countdown driven by a
 * one-second WinForms timer. Verify sends the code to either the registration or the login
 * verification call, depending on the flag given to the constructor. On success it stores the
 * returned user in UserData and closes with DialogResult.OK; when the server reports no attempts
 * left, it closes with Cancel. Resend repeats the original register or login request with the
 * stored email and password, and on success restarts the countdown. The countdown and both button
 * handlers share remainingSeconds, which decides whether Verify may be enabled.
 */
using System;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Forms;

namespace OBSController
{
    public class Verify2FAForm : Form
    {
        private TextBox txtCode;
        private Button btnVerify;
        private Button btnResend;
        private Button btnCancel;
        private Label lblTitle;
        private Label lblInfo;
        private Label lblTimer;
        /// <summary>
        /// A WinForms timer raises Tick on the UI thread, so Timer_Tick can update labels and
        /// buttons directly.
        /// </summary>
        private System.Windows.Forms.Timer timer;
        
        /// <summary>
        /// Email and password are kept only so that Resend can repeat the original request.
        /// </summary>
        private readonly string email;
        private readonly string password;
        private readonly bool isRegistration;
        /// <summary>
        /// Starts at 120 seconds, matching the "2:00" text that the timer label shows before the
        /// first tick.
        /// </summary>
        private int remainingSeconds = 120;
        
        /// <summary>
        /// Stays null unless a verification call succeeds, so callers should read it only after
        /// DialogResult.OK.
        /// </summary>
        public ApiClient.UserData? UserData { get; private set; }
        
        public Verify2FAForm(string email, string password, bool isRegistration)
        {
            this.email = email;
            this.password = password;
            this.isRegistration = isRegistration;
            
            InitializeComponent();
            StartTimer();
        }
        
        /// <summary>
        /// Builds every control in code. AcceptButton makes Enter trigger Verify, and CancelButton
        /// makes Escape run the Cancel lambda.
        /// </summary>
        private void InitializeComponent()
        {
            this.Text = "lereplay - vérification";
            this.Size = new System.Drawing.Size(400, 320);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            
            // Titre
            lblTitle = new Label
            {
                Text = "vérification de sécurité",
                Font = new System.Drawing.Font("Segoe UI", 16, System.Drawing.FontStyle.Bold),
                Location = new System.Drawing.Point(60, 20),
                Size = new System.Drawing.Size(280, 30),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            
            // Info email
            lblInfo = new Label
            {
                Text = $"Un code de vérification a été envoyé à :\n{email}",
                Font = new System.Drawing.Font("Segoe UI", 9),
                Location = new System.Drawing.Point(30, 60),
                Size = new System.Drawing.Size(340, 40),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            
            // Timer
            lblTimer = new Label
            {
                Text = "Code valide pendant : 2:00",
                Font = new System.Drawing.Font("Segoe UI", 9, System.Drawing.FontStyle.Italic),
                ForeColor = System.Drawing.Color.Gray,
                Location = new System.Drawing.Point(100, 105),
                Size = new System.Drawing.Size(200, 20),
                TextAlign = System.Drawing.ContentAlignment.MiddleCenter
            };
            
            // Champ code
            txtCode = new TextBox
            {
                Location = new System.Drawing.Point(100, 135),
                Size = new System.Drawing.Size(200, 30),
                Font = new System.Drawing.Font("Segoe UI", 18, System.Drawing.FontStyle.Bold),
                TextAlign = HorizontalAlignment.Center,
                MaxLength = 6
            };
            txtCode.KeyPress += TxtCode_KeyPress;
            
            // Boutons
            btnVerify = new Button
            {
                Text = "Vérifier",
                Location = new System.Drawing.Point(30, 180),
                Size = new System.Drawing.Size(160, 35),
                Font = new System.Drawing.Font("Segoe UI", 10, System.Drawing.FontStyle.Bold),
                BackColor = System.Drawing.Color.FromArgb(26, 35, 126),
                ForeColor = System.Drawing.Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnVerify.FlatAppearance.BorderSize = 0;
            btnVerify.Click += BtnVerify_Click;
            
            btnResend = new Button
            {
                Text = "Renvoyer",
                Location = new System.Drawing.Point(210, 180),
                Size = new System.Drawing.Size(160, 35),
                Font = new System.Drawing.Font("Segoe UI", 10),
                FlatStyle = FlatStyle.Flat
            };
            btnResend.Click += BtnResend_Click;
            
            btnCancel = new Button
            {
                Text = "Annuler",
                Location = new System.Drawing.Point(120, 220),
                Size = new System.Drawing.Size(160, 25),
                Font = new System.Drawing.Font("Segoe UI", 9),
                FlatStyle = FlatStyle.Flat
            };
            btnCancel.Click += (s, e) => { DialogResult = DialogResult.Cancel; Close(); };
            
            // Timer
            timer = new System.Windows.Forms.Timer { Interval = 1000 };
            timer.Tick += Timer_Tick;
            
            this.Controls.Add(lblTitle);
            this.Controls.Add(lblInfo);
            this.Controls.Add(lblTimer);
            this.Controls.Add(txtCode);
            this.Controls.Add(btnVerify);
            this.Controls.Add(btnResend);
            this.Controls.Add(btnCancel);
            
            txtCode.Focus();
            this.AcceptButton = btnVerify;
            this.CancelButton = btnCancel;
        }
        
        /// <summary>
        /// Control characters are let through so that Backspace still works. MaxLength caps typed
        /// input at six characters.
        /// </summary>
        private void TxtCode_KeyPress(object? sender, KeyPressEventArgs e)
        {
            // Autoriser seulement les chiffres
            if (!char.IsDigit(e.KeyChar) && !char.IsControl(e.KeyChar))
            {
                e.Handled = true;
            }
        }
        
        private void StartTimer()
        {
            remainingSeconds = 120;
            timer.Start();
        }
        
        /// <summary>
        /// Example: with 75 seconds left, the label reads "1:15", and the D2 format turns 9 seconds
        /// into "0:09". From 30 seconds onward the text turns red. At zero the timer stops and
        /// Verify is disabled, so an expired code cannot be submitted.
        /// </summary>
        private void Timer_Tick(object? sender, EventArgs e)
        {
            remainingSeconds--;
            
            int minutes = remainingSeconds / 60;
            int seconds = remainingSeconds % 60;
            lblTimer.Text = $"Code valide pendant : {minutes}:{seconds:D2}";
            
            if (remainingSeconds <= 30)
            {
                lblTimer.ForeColor = System.Drawing.Color.Red;
            }
            
            if (remainingSeconds <= 0)
            {
                timer.Stop();
                lblTimer.Text = "Code expiré !";
                btnVerify.Enabled = false;
            }
        }
        
        /// <summary>
        /// Verify is disabled while the request is in flight, which blocks a second submission
        /// through the button or the Enter key.
        /// </summary>
        private async void BtnVerify_Click(object? sender, EventArgs e)
        {
            string code = txtCode.Text.Trim();
            
            if (code.Length != 6)
            {
                MessageBox.Show("Veuillez saisir le code à 6 chiffres.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            
            btnVerify.Enabled = false;
            btnVerify.Text = "vérification...";
            
            try
            {
                ApiClient.ApiResponse<ApiClient.UserData> result;
                
                if (isRegistration)
                {
                    result = await ApiClient.VerifyRegisterAsync(email, code);
                }
                else
                {
                    result = await ApiClient.VerifyLoginAsync(email, code);
                }
                
                if (result.success)
                {
                    UserData = result.user;
                    timer.Stop();
                    DialogResult = DialogResult.OK;
                    Close();
                }
                else
                {
                    // When remaining_attempts is zero or below, the dialog closes with Cancel
                    // instead of letting the user type another code.
                    if (result.remaining_attempts > 0)
                    {
                        MessageBox.Show($"{result.error}\n\nTentatives restantes : {result.remaining_attempts}",
                            "Code incorrect", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                        txtCode.Clear();
                        txtCode.Focus();
                    }
                    else
                    {
                        MessageBox.Show(result.error ?? "Erreur de vérification",
                            "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        DialogResult = DialogResult.Cancel;
                        Close();
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur : {ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Also runs after an expiry during the request and after Close; an expired code
                // leaves Verify disabled until Resend.
                btnVerify.Enabled = remainingSeconds > 0;
                btnVerify.Text = "Vérifier";
            }
        }
        
        /// <summary>
        /// Only a successful resend restarts the countdown and re-enables Verify, which expiry may
        /// have disabled. A failed resend leaves the current countdown running.
        /// </summary>
        private async void BtnResend_Click(object? sender, EventArgs e)
        {
            btnResend.Enabled = false;
            btnResend.Text = "envoi...";
            
            try
            {
                ApiClient.ApiResponse<object> result;
                
                // Renvoyer avec les données sauvegardées
                if (isRegistration)
                {
                    // Pour inscription, seuls email et mot de passe sont transmis
                    result = await ApiClient.RegisterAsync(email, password, 
                        "", // Nom vide
                        ""); // Prénom vide
                }
                else
                {
                    result = await ApiClient.LoginAsync(email, password);
                }
                
                if (result.success)
                {
                    MessageBox.Show("Un nouveau code a été envoyé par email.",
                        "Code renvoyé", MessageBoxButtons.OK, MessageBoxIcon.Information);
                    txtCode.Clear();
                    txtCode.Focus();
                    StartTimer();
                    btnVerify.Enabled = true;
                }
                else
                {
                    MessageBox.Show(result.error ?? "Erreur lors du renvoi du code",
                        "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Erreur : {ex.Message}", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Resend is re-enabled whatever the outcome, so the user can ask for another code
                // after an error.
                btnResend.Enabled = true;
                btnResend.Text = "Renvoyer";
            }
        }
        
        /// <summary>
        /// Stopping the timer before the form closes prevents further ticks from touching controls
        /// that are being torn down.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            timer?.Stop();
            timer?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
