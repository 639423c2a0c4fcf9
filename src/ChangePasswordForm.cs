/*
 * Collects the current password and a confirmed new one, then sends the change for the given email
 * through ApiClient. On success it updates any stored credentials so that later automatic logins
 * use the new password. The button stays disabled while the request runs, and the dialog closes
 * with OK only after the server reports success.
 */
using System;
using System.Windows.Forms;

namespace OBSController
{
    /// <summary>
    /// Changement du mot de passe du compte connecté
    /// </summary>
    public class ChangePasswordForm : AccountFieldsForm
    {
        private readonly string email;
        private TextBox txtCurrent;
        private TextBox txtNew;
        private TextBox txtConfirm;
        private Button btnChange;

        public ChangePasswordForm(string email) : base("cydania - changer le mot de passe", 330)
        {
            this.email = email;
            txtCurrent = AddField("mot de passe actuel :", 20, true);
            txtNew = AddField("nouveau mot de passe :", 75, true);
            txtConfirm = AddField("confirmer le nouveau mot de passe :", 130, true);
            btnChange = AddButtons("Changer le mot de passe", 195, BtnChange_Click);
        }

        private async void BtnChange_Click(object? sender, EventArgs e)
        {
            string currentPassword = txtCurrent.Text;
            string newPassword = txtNew.Text;

            // The current and new fields are only checked for emptiness, so whitespace passes; the
            // confirmation field only has to match the new value.
            if (string.IsNullOrEmpty(currentPassword) || string.IsNullOrEmpty(newPassword))
            {
                MessageBox.Show("Veuillez remplir tous les champs.", "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            if (newPassword != txtConfirm.Text)
            {
                MessageBox.Show("Les nouveaux mots de passe ne correspondent pas.", "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Disabling the button stops a second click from sending a duplicate request during
            // the await. The finally block restores it on every path, including the early return
            // after a server error.
            btnChange.Enabled = false;
            btnChange.Text = "modification en cours...";

            try
            {
                var response = await ApiClient.ChangePasswordAsync(email, currentPassword, newPassword);
                if (!response.success)
                {
                    MessageBox.Show(response.error ?? "Erreur lors du changement de mot de passe", "Erreur",
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }

                // Les identifiants enregistrés suivent le nouveau mot de passe
                var credentials = SecureStorage.LoadCredentials();
                // Stored credentials are rewritten only if some already exist, so nothing is saved
                // for a user who never stored them.
                if (credentials != null)
                {
                    credentials.Password = newPassword;
                    SecureStorage.SaveCredentials(credentials);
                }

                MessageBox.Show("Votre mot de passe a été modifié.", "Mot de passe modifié",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
                this.DialogResult = DialogResult.OK;
                this.Close();
            }
            catch (Exception ex)
            {
                // Network and client exceptions end up here and leave the dialog open, so the user
                // can retry.
                MessageBox.Show("Erreur : " + ex.Message, "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                btnChange.Enabled = true;
                btnChange.Text = "Changer le mot de passe";
            }
        }
    }
}
