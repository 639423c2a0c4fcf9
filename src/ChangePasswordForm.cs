using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBSController
{
    /// <summary>
    /// Changement du mot de passe du compte connecté
    /// </summary>
    public class ChangePasswordForm : Form
    {
        private readonly string email;
        private TextBox txtCurrent;
        private TextBox txtNew;
        private TextBox txtConfirm;
        private Button btnChange;
        private Button btnCancel;

        public ChangePasswordForm(string email)
        {
            this.email = email;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "cydania - changer le mot de passe";
            this.Size = new Size(400, 330);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            txtCurrent = AddField("mot de passe actuel :", 20);
            txtNew = AddField("nouveau mot de passe :", 75);
            txtConfirm = AddField("confirmer le nouveau mot de passe :", 130);

            btnChange = new Button
            {
                Text = "Changer le mot de passe",
                Location = new Point(30, 195),
                Size = new Size(340, 35),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(26, 35, 126),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnChange.FlatAppearance.BorderSize = 0;
            btnChange.Click += BtnChange_Click;

            btnCancel = new Button
            {
                Text = "Annuler",
                Location = new Point(30, 240),
                Size = new Size(340, 30),
                Font = new Font("Segoe UI", 9),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };

            this.Controls.Add(btnChange);
            this.Controls.Add(btnCancel);
            this.AcceptButton = btnChange;
            this.CancelButton = btnCancel;
        }

        private TextBox AddField(string label, int y)
        {
            this.Controls.Add(new Label
            {
                Text = label,
                Location = new Point(30, y),
                Size = new Size(340, 20)
            });
            var textBox = new TextBox
            {
                Location = new Point(30, y + 22),
                Size = new Size(340, 25),
                Font = new Font("Segoe UI", 10),
                UseSystemPasswordChar = true
            };
            this.Controls.Add(textBox);
            return textBox;
        }

        private async void BtnChange_Click(object? sender, EventArgs e)
        {
            string currentPassword = txtCurrent.Text;
            string newPassword = txtNew.Text;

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
