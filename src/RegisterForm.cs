/*
 * Registers a new account in two steps: after local checks on the five fields it calls
 * ApiClient.RegisterAsync, then opens Verify2FAForm with the same email and password and waits for
 * it. Only an OK from that dialog fills UserData and Password and closes this form with
 * DialogResult.OK. A refusal, an exception or a cancelled code dialog leaves the form open with
 * its button restored.
 */
using System;
using System.Windows.Forms;

namespace OBSController
{
    /// <summary>
    /// Création de compte : nom, prénom, email et mot de passe, puis code de vérification
    /// envoyé par email (Verify2FAForm en mode inscription)
    /// </summary>
    public class RegisterForm : AccountFieldsForm
    {
        private TextBox txtNom;
        private TextBox txtPrenom;
        private TextBox txtEmail;
        private TextBox txtPassword;
        private TextBox txtConfirm;
        private Button btnRegister;

        /// <summary>
        /// Both stay null until the code dialog succeeds, so callers should read them only after
        /// this form returned DialogResult.OK.
        /// </summary>
        public ApiClient.UserData UserData { get; private set; }
        public string Password { get; private set; }

        public RegisterForm() : base("cydania - créer un compte", 440)
        {
            // Vertical offsets step by 55 from 20 to 240, and the button sits 65 lower at 305;
            // inserting a field means moving every offset after it.
            txtNom = AddField("nom :", 20, false);
            txtPrenom = AddField("prénom :", 75, false);
            txtEmail = AddField("adresse email :", 130, false);
            txtPassword = AddField("mot de passe :", 185, true);
            txtConfirm = AddField("confirmer le mot de passe :", 240, true);
            btnRegister = AddButtons("Créer mon compte", 305, BtnRegister_Click);
        }

        private async void BtnRegister_Click(object? sender, EventArgs e)
        {
            // Names and email are trimmed but the password is not, so surrounding spaces are part
            // of the password and must appear in the confirmation too.
            string nom = txtNom.Text.Trim();
            string prenom = txtPrenom.Text.Trim();
            string email = txtEmail.Text.Trim();
            string password = txtPassword.Text;

            if (string.IsNullOrEmpty(nom) || string.IsNullOrEmpty(prenom) ||
                string.IsNullOrEmpty(email) || string.IsNullOrEmpty(password))
            {
                MessageBox.Show("Veuillez remplir tous les champs.", "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The only format check is the presence of '@', so an address such as "a@" passes.
            if (!email.Contains("@"))
            {
                MessageBox.Show("Veuillez saisir une adresse email valide.", "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (password != txtConfirm.Text)
            {
                MessageBox.Show("Les mots de passe ne correspondent pas.", "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabling the button keeps a second click from sending a second registration while
            // the request runs. The finally block restores it on every path, including the early
            // return after a server refusal.
            btnRegister.Enabled = false;
            btnRegister.Text = "création en cours...";

            try
            {
                var response = await ApiClient.RegisterAsync(email, password, nom, prenom);
                if (!response.success)
                {
                    MessageBox.Show(response.error ?? "Erreur lors de la création du compte", "Erreur",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // using var disposes the code dialog when the try block ends, whether or not it
                // returned OK.
                using var form2FA = new Verify2FAForm(email, password, true);
                if (form2FA.ShowDialog() == DialogResult.OK)
                {
                    UserData = form2FA.UserData;
                    Password = password;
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
                btnRegister.Enabled = true;
                btnRegister.Text = "Créer mon compte";
            }
        }
    }
}
