/*
 * Shows the results of HttpDiagnostic.TestServerConnection, read-only, in a five-column list.
 * There is one row per test in the order given, green for success and red for failure, and a
 * single close button.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace OBSController
{
    /// <summary>
    /// Résultats du diagnostic de connexion au serveur
    /// </summary>
    public class DiagnosticForm : Form
    {
        private ListView lstResults;

        public DiagnosticForm(List<HttpDiagnostic.DiagnosticResult> results)
        {
            this.Text = "cydania - diagnostic de connexion";
            this.Size = new Size(720, 330);
            this.StartPosition = FormStartPosition.CenterScreen;
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;

            lstResults = new ListView
            {
                Location = new Point(15, 15),
                Size = new Size(675, 220),
                View = View.Details,
                FullRowSelect = true,
                GridLines = true
            };
            lstResults.Columns.Add("test", 180);
            lstResults.Columns.Add("résultat", 70);
            lstResults.Columns.Add("code", 50);
            lstResults.Columns.Add("durée", 70);
            lstResults.Columns.Add("détail", 300);

            foreach (var result in results)
            {
                var item = new ListViewItem(result.TestName);
                item.SubItems.Add(result.Success ? "OK" : "ÉCHEC");
                // StatusCode is already text, and is "-" when the request threw, so it is added as
                // is.
                item.SubItems.Add(result.StatusCode);
                item.SubItems.Add($"{result.DurationMs} ms");
                item.SubItems.Add(result.Message);
                item.ForeColor = result.Success ? Color.DarkGreen : Color.DarkRed;
                lstResults.Items.Add(item);
            }

            var btnClose = new Button
            {
                Text = "Fermer",
                Location = new Point(590, 245),
                Size = new Size(100, 32),
                DialogResult = DialogResult.OK
            };

            this.Controls.Add(lstResults);
            this.Controls.Add(btnClose);
            // The close button is both accept and cancel, so Enter and Escape both dismiss the
            // dialog, and both return OK.
            this.AcceptButton = btnClose;
            this.CancelButton = btnClose;
        }
    }
}
