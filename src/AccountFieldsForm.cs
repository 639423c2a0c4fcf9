/*
 * Builds a fixed-size, centered, non-resizable white dialog that subclasses fill from top to
 * bottom. Each AddField call places a label and a text box at a y the caller chooses, and
 * AddButtons finishes the layout with the main and cancel buttons and wires Enter and Escape to
 * them. Subclasses pass the total height to the constructor and must pick y values that keep every
 * control inside it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace OBSController
{
    /// <summary>
    /// Boîte de dialogue de compte mise en page comme LoginForm : une colonne de champs libellés,
    /// puis un bouton principal et « Annuler » (inscription, changement de mot de passe)
    /// </summary>
    public abstract class AccountFieldsForm : Form
    {
        protected AccountFieldsForm(string title, int height)
        {
            this.Text = title;
            this.Size = new Size(400, height);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.BackColor = Color.White;
        }

        /// <summary>
        /// The label sits at y and the text box 22 pixels below it, so one field takes about 47
        /// pixels; callers step by 55 (20, 75, 130) to leave a gap. The returned box is the
        /// subclass's only handle for reading the value.
        /// </summary>
        protected TextBox AddField(string label, int y, bool password)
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
                UseSystemPasswordChar = password
            };
            this.Controls.Add(textBox);
            return textBox;
        }

        /// <summary>Bouton principal (validé par Entrée) et « Annuler » (Échap) en dessous.</summary>
        protected Button AddButtons(string text, int y, EventHandler click)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(30, y),
                Size = new Size(340, 35),
                Font = new Font("Segoe UI", 10, FontStyle.Bold),
                BackColor = Color.FromArgb(26, 35, 126),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            button.FlatAppearance.BorderSize = 0;
            button.Click += click;

            // The cancel button needs no handler because its DialogResult closes a modal dialog
            // with Cancel. It sits 45 pixels below the main button: 35 pixels of height plus a 10
            // pixel gap.
            var cancel = new Button
            {
                Text = "Annuler",
                Location = new Point(30, y + 45),
                Size = new Size(340, 30),
                Font = new Font("Segoe UI", 9),
                FlatStyle = FlatStyle.Flat,
                DialogResult = DialogResult.Cancel
            };

            this.Controls.Add(button);
            this.Controls.Add(cancel);
            this.AcceptButton = button;
            this.CancelButton = cancel;
            return button;
        }
    }
}
