/*
 * Shows a fixed-size sign-in dialog that checks an email and password through ApiClient, then
 * requires a second-factor check in Verify2FAForm before it accepts the user. On success it sets
 * UserData and closes with DialogResult.OK, so the caller learns the outcome from the dialog
 * result and reads UserData afterwards. A successful registration through RegisterForm ends the
 * dialog the same way. SecureStorage is used to prefill the email at startup and to save or delete
 * credentials after a sign-in.
 */
using System;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace OBSController
{
    public class LoginForm : Form
    {
        private TextBox txtEmail;
        private TextBox txtPassword;
        private Button btnLogin;
        private Button btnRegister;
        private Label lblTitle;
        private PictureBox picLogo;
        private Label lblEmail;
        private Label lblPassword;
        private CheckBox chkRememberMe;
        private LinkLabel linkForgotPassword;

        /// <summary>
        /// Assigned only when the 2FA dialog or the registration dialog returns OK, and stays null
        /// if the dialog is closed any other way.
        /// </summary>
        public ApiClient.UserData UserData { get; private set; }

        public LoginForm()
        {
            InitializeComponent();
            // Must follow InitializeComponent, because it writes into txtEmail and chkRememberMe,
            // which exist only after that call.
            LoadSavedCredentials();
        }

        private void InitializeComponent()
        {
            this.Text = "cydania - connexion";
            this.Size = new Size(400, 440);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            // Logo image (essayer charger logo.png, sinon afficher texte)
            picLogo = new PictureBox
            {
                Location = new Point(70, 15),
                Size = new Size(260, 100),
                SizeMode = PictureBoxSizeMode.Zoom
            };

            // Charger le logo s'il existe
            try
            {
                string logoPath = Path.Combine(AppContext.BaseDirectory, "logo.png");
                if (File.Exists(logoPath))
                {
                    picLogo.Image = Image.FromFile(logoPath);
                }
            }
            catch
            {
                // Si erreur de chargement, continuer sans logo (afficher texte à la place)
            }

            // Titre (visible seulement si pas de logo)
            lblTitle = new Label
            {
                Text = picLogo.Image == null ? "cydania" : "",
                Font = new Font("Segoe UI", 18, FontStyle.Bold),
                Location = new Point(140, 40),
                Size = new Size(120, 35),
                TextAlign = ContentAlignment.MiddleCenter
            };


            // Email
            lblEmail = new Label
            {
                Text = "adresse email :",
                Location = new Point(30, 130),
                Size = new Size(340, 20)
            };

            txtEmail = new TextBox
            {
                Location = new Point(30, 155),
                Size = new Size(340, 25),
                Font = new Font("Segoe UI", 10)
            };

            // Password
            lblPassword = new Label
            {
                Text = "mot de passe :",
                Location = new Point(30, 195),
                Size = new Size(340, 20)
            };

            txtPassword = new TextBox
            {
                Location = new Point(30, 220),
                Size = new Size(340, 25),
                Font = new Font("Segoe UI", 10),
                UseSystemPasswordChar = true
            };

            // Se souvenir de moi
            chkRememberMe = new CheckBox
            {
                Text = "se souvenir de moi",
                Location = new Point(30, 255),
                Size = new Size(150, 20),
                Checked = true
            };

            // Lien mot de passe oublié
            linkForgotPassword = new LinkLabel
            {
                Text = "mot de passe oublié ?",
                Location = new Point(200, 257),
                Size = new Size(170, 18),
                TextAlign = ContentAlignment.MiddleRight,
                Font = new Font("Segoe UI", 9)
            };
            linkForgotPassword.Click += LinkForgotPassword_Click;

            // Login button
            btnLogin = new Button
            {
                Text = "Se connecter",
                Location = new Point(30, 290),
                Size = new Size(340, 35),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(26, 35, 126),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnLogin.FlatAppearance.BorderSize = 0;
            btnLogin.Click += BtnLogin_Click;

            // Register button
            btnRegister = new Button
            {
                Text = "Créer un compte",
                Location = new Point(30, 335),
                Size = new Size(340, 30),
                Font = new Font("Segoe UI", 9),
                FlatStyle = FlatStyle.Flat
            };
            btnRegister.Click += BtnRegister_Click;

            this.Controls.Add(picLogo);
            this.Controls.Add(lblTitle);
            this.Controls.Add(lblEmail);
            this.Controls.Add(txtEmail);
            this.Controls.Add(lblPassword);
            this.Controls.Add(txtPassword);
            this.Controls.Add(chkRememberMe);
            this.Controls.Add(btnLogin);
            this.Controls.Add(btnRegister);
            this.Controls.Add(linkForgotPassword);

            this.AcceptButton = btnLogin;
        }

        private void LoadSavedCredentials()
        {
            if (SecureStorage.HasSavedCredentials())
            {
                var credentials = SecureStorage.LoadCredentials();
                if (credentials != null)
                {
                    // Only the email is put back into the form; the user still has to type the
                    // password.
                    txtEmail.Text = credentials.Email;
                    chkRememberMe.Checked = true;
                }
            }
        }

        private async void BtnLogin_Click(object? sender, EventArgs e)
        {
            string email = txtEmail.Text.Trim();
            string password = txtPassword.Text;

            // The email is trimmed before this check but the password is not, so an email of only
            // spaces is refused while a password of spaces is sent as typed.
            if (string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Veuillez saisir votre email et mot de passe.", "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabling the button stops Enter or a second click from starting another login while
            // the request is being awaited.
            btnLogin.Enabled = false;
            btnLogin.Text = "connexion en cours...";

            try
            {
                // Any exception from the call or from the steps after it lands in the catch below,
                // so none escapes this async void handler.
                var response = await ApiClient.LoginAsync(email, password);

                if (!response.success)
                {
                    if (response.expired)
                    {
                        MessageBox.Show($"Votre compte a expiré le {response.expiration_date}.\n\n" +
                            "Veuillez renouveler votre abonnement.", "Compte expiré",
                            MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    }
                    else
                    {
                        MessageBox.Show(response.error ?? "Erreur de connexion", "Erreur",
                            MessageBoxButtons.OK, MessageBoxIcon.Error);
                    }
                    return;
                }

                // Vérification 2FA
                using var form2FA = new Verify2FAForm(email, password, false);
                // A successful password check alone does not close the form. If the 2FA dialog is
                // cancelled, the form stays open and the finally block re-enables the button.
                if (form2FA.ShowDialog() == DialogResult.OK)
                {
                    UserData = form2FA.UserData!;

                    // Sauvegarder les credentials si "se souvenir" est coché
                    if (chkRememberMe.Checked)
                    {
                        // DateTime.Parse throws if expiration_date cannot be parsed, and that
                        // exception is shown by the catch below.
                        var credentials = new SecureStorage.UserCredentials
                        {
                            Email = email,
                            Password = password,
                            Nom = UserData.nom,
                            Prenom = UserData.prenom,
                            Statut = UserData.statut,
                            ExpirationDate = DateTime.Parse(UserData.expiration_date),
                            LastLoginDate = DateTime.Now,
                            ApiToken = UserData.api_token
                        };
                        SecureStorage.SaveCredentials(credentials);
                    }
                    else
                    {
                        // Unticking the box also removes credentials saved by an earlier sign-in.
                        SecureStorage.DeleteCredentials();
                    }

                    this.DialogResult = DialogResult.OK;
                    this.Close();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Erreur : " + ex.Message, "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // This block also runs after the early return and after Close, so the button label
                // is always restored.
                btnLogin.Enabled = true;
                btnLogin.Text = "Se connecter";
            }
        }

        private void LinkForgotPassword_Click(object? sender, EventArgs e)
        {
            // Le site gère son propre système de mot de passe oublié
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
            {
                FileName = "https://cydania.example/mot_de_passe_oublie.php",
                UseShellExecute = true
            });
        }

        private void BtnRegister_Click(object? sender, EventArgs e)
        {
            using var registerForm = new RegisterForm();
            if (registerForm.ShowDialog() == DialogResult.OK)
            {
                // Registration skips the 2FA step and saves the credentials whether or not "se
                // souvenir de moi" is ticked.
                UserData = registerForm.UserData;

                // Sauvegarder les credentials
                var credentials = new SecureStorage.UserCredentials
                {
                    Email = registerForm.UserData!.email,
                    Password = registerForm.Password,
                    Nom = registerForm.UserData.nom,
                    Prenom = registerForm.UserData.prenom,
                    Statut = registerForm.UserData.statut,
                    ExpirationDate = DateTime.Parse(registerForm.UserData.expiration_date),
                    LastLoginDate = DateTime.Now,
                    ApiToken = registerForm.UserData.api_token
                };
                SecureStorage.SaveCredentials(credentials);

                this.DialogResult = DialogResult.OK;
                this.Close();
            }
        }
    }
}
