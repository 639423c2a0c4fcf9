/*
 * Collects a feedback message and a list of file paths but sends nothing itself; the caller reads
 * Message and AttachedFiles after the dialog returns OK. The list box shows only file names while
 * AttachedFiles holds the full paths in the same order, so the remove handler changes both at the
 * same index.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace OBSController
{
    /// <summary>
    /// Signalement d'un problème ou suggestion, avec fichiers joints
    /// </summary>
    public class FeedbackForm : Form
    {
        private readonly string email;
        private TextBox txtMessage;
        private ListBox lstFiles;
        private Button btnAttach;
        private Button btnRemove;
        private Button btnSend;
        private Button btnCancel;

        public string Message { get; private set; }
        public List<string> AttachedFiles { get; } = new List<string>();

        public FeedbackForm(string email)
        {
            this.email = email;
            InitializeComponent();
        }

        private void InitializeComponent()
        {
            this.Text = "cydania - problème ? suggestion ?";
            this.Size = new Size(480, 470);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;

            var lblInfo = new Label
            {
                Text = string.IsNullOrEmpty(email)
                    ? "Décrivez votre problème ou votre suggestion :"
                    : $"Décrivez votre problème ou votre suggestion (réponse à {email}) :",
                Location = new Point(20, 15),
                Size = new Size(430, 20)
            };

            txtMessage = new TextBox
            {
                Location = new Point(20, 40),
                Size = new Size(430, 180),
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Font = new Font("Segoe UI", 10)
            };

            var lblFiles = new Label
            {
                Text = "fichiers joints :",
                Location = new Point(20, 230),
                Size = new Size(430, 20)
            };

            lstFiles = new ListBox
            {
                Location = new Point(20, 252),
                Size = new Size(330, 95)
            };

            btnAttach = new Button
            {
                Text = "Joindre...",
                Location = new Point(360, 252),
                Size = new Size(90, 28),
                FlatStyle = FlatStyle.Flat
            };
            btnAttach.Click += BtnAttach_Click;

            btnRemove = new Button
            {
                Text = "Retirer",
                Location = new Point(360, 286),
                Size = new Size(90, 28),
                FlatStyle = FlatStyle.Flat
            };
            btnRemove.Click += (s, e) =>
            {
                int index = lstFiles.SelectedIndex;
                if (index < 0) return;
                AttachedFiles.RemoveAt(index);
                lstFiles.Items.RemoveAt(index);
            };

            btnSend = new Button
            {
                Text = "Envoyer",
                Location = new Point(240, 370),
                Size = new Size(100, 35),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(26, 35, 126),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnSend.FlatAppearance.BorderSize = 0;
            btnSend.Click += BtnSend_Click;

            btnCancel = new Button
            {
                Text = "Annuler",
                Location = new Point(350, 370),
                Size = new Size(100, 35),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };

            this.Controls.AddRange(new Control[] { lblInfo, txtMessage, lblFiles, lstFiles, btnAttach, btnRemove, btnSend, btnCancel });
            this.CancelButton = btnCancel;
        }

        private void BtnAttach_Click(object? sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "Joindre des fichiers";
                dialog.Multiselect = true;
                if (dialog.ShowDialog() != DialogResult.OK) return;
                foreach (var file in dialog.FileNames)
                {
                    // Paths already attached are skipped, so a file is never listed twice.
                    if (AttachedFiles.Contains(file)) continue;
                    AttachedFiles.Add(file);
                    lstFiles.Items.Add(Path.GetFileName(file));
                }
            }
        }

        private void BtnSend_Click(object? sender, EventArgs e)
        {
            if (string.IsNullOrWhiteSpace(txtMessage.Text))
            {
                MessageBox.Show("Veuillez saisir un message.", "Erreur",
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Message is set only on this path; after Cancel it stays null.
            Message = txtMessage.Text.Trim();
            this.DialogResult = DialogResult.OK;
            this.Close();
        }
    }
}
