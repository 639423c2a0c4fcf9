/*
 * A small modal dialog asks for a transcript file name, prefilled with today's date as ddMMyy
 * followed by ".txt". The date part is preselected and focused when the dialog appears, so typing
 * replaces it and keeps the extension. On OK, OnFormClosing validates the text, appends ".txt" if
 * it is missing and exposes the result in TranscriptFileName; if the dialog is cancelled, that
 * property stays null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBSController
{
    /// <summary>
    /// Formulaire simplifié pour demander le nom du fichier de transcription
    /// </summary>
    public class SessionInfoForm : Form
    {
        private TextBox txtFileName;

        /// <summary>
        /// Le nom du fichier tel que modifié par l'utilisateur (avec extension .txt)
        /// </summary>
        public string TranscriptFileName { get; private set; }

        public SessionInfoForm()
        {
            InitializeComponents();
        }

        private void InitializeComponents()
        {
            this.Text = "Nom du fichier de transcription";
            this.Size = new Size(400, 150);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            // Label
            Label lblFileName = new Label
            {
                Text = "Nom du fichier :",
                Location = new Point(20, 30),
                AutoSize = true,
                Font = new Font("Segoe UI", 10)
            };

            // Nom de fichier sélectionné (la date sans l'extension)
            txtFileName = new TextBox
            {
                Location = new Point(130, 28),
                Width = 230,
                Font = new Font("Segoe UI", 10),
                Text = DateTime.Now.ToString("ddMMyy") + ".txt"
            };
            // Sélectionner la date (sans .txt) en entier à l'ouverture
            txtFileName.SelectionStart = 0;
            // With the six-character date the length is 10 - 4 = 6, which selects exactly the
            // digits before ".txt".
            txtFileName.SelectionLength = txtFileName.Text.Length - 4; // -4 pour exclure ".txt"

            // Boutons
            Button btnOk = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(145, 70),
                Size = new Size(90, 30),
                Font = new Font("Segoe UI", 10)
            };

            Button btnCancel = new Button
            {
                Text = "Annuler",
                DialogResult = DialogResult.Cancel,
                Location = new Point(245, 70),
                Size = new Size(90, 30),
                Font = new Font("Segoe UI", 10)
            };

            // Ajouter les contrôles
            this.Controls.AddRange(new Control[] { lblFileName, txtFileName, btnOk, btnCancel });

            // Boutons par défaut
            this.AcceptButton = btnOk;
            // Enter triggers OK and Escape triggers Cancel, and the buttons' DialogResult values
            // close the dialog when it is shown modally.
            this.CancelButton = btnCancel;
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Validation runs only for OK, so cancelling or closing the window never shows the
            // warning.
            if (this.DialogResult == DialogResult.OK)
            {
                // Validation
                if (string.IsNullOrWhiteSpace(txtFileName.Text))
                {
                    MessageBox.Show("Le nom du fichier ne peut pas être vide.", "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                    // Cancelling the close keeps the dialog open with the user's text, so it can
                    // be corrected.
                    e.Cancel = true;
                    return;
                }

                // S'assurer que le nom se termine par .txt
                string fileName = txtFileName.Text.Trim();
                // The check ignores case, so "Notes.TXT" is kept as typed while "notes" becomes
                // "notes.txt".
                if (!fileName.EndsWith(".txt", StringComparison.OrdinalIgnoreCase))
                {
                    fileName += ".txt";
                }

                // Set only here, after validation, so it remains null unless the dialog closed
                // with OK and a non-blank name.
                TranscriptFileName = fileName;
            }

            base.OnFormClosing(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Focusing once the form is visible lets the preselected date show as selected, so
            // typing overwrites it.
            txtFileName.Focus();
        }
    }
}
