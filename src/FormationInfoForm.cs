/*
 * Shows a modal dialog where the user picks a training course from a server list, then one of its
 * days, then a local video or audio file. On load, LoadFormationsAsync fills the course list and
 * the hidden controls are revealed. Selecting a course runs LoadJoursAsync for that course's days.
 * The browse handler sets VideoFilePath and RecordingMode, and UpdateOKButtonState enables OK only
 * once a day and a file are chosen. On an OK close, OnFormClosing checks the choices again and
 * copies the selected IDs into the public properties that the caller reads after ShowDialog.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OBSController
{
    /// <summary>
    /// Formulaire de sélection de formation, jour de formation et fichier vidéo/audio
    /// Charge dynamiquement les formations depuis le serveur
    /// </summary>
    public class FormationInfoForm : Form
    {
        /// <summary>
        /// Holds Formation objects directly, so the text shown for each entry comes from
        /// Formation.ToString and SelectedItem can be cast back to Formation.
        /// </summary>
        private ComboBox cboFormations;
        /// <summary>
        /// Holds JourFormation objects. It is cleared before each day load, so it only ever shows
        /// the days of one course.
        /// </summary>
        private ComboBox cboJours;
        private Label lblLoading;
        private TextBox txtVideoPath;
        private Button btnBrowse;
        private Label lblVideoFile;
        private CheckBox chkShutdownAfter;
        private CheckBox chkNotifyParticipants;
        /// <summary>
        /// Rebuilt by each successful LoadFormationsAsync; the combo items are the same objects.
        /// </summary>
        private List<Formation> formations;
        /// <summary>
        /// Replaced by a new list on each successful LoadJoursAsync.
        /// </summary>
        private List<JourFormation> jours;

        /// <summary>
        /// Like FormationId and DayNumber, this is set only in OnFormClosing after every check
        /// passes with DialogResult.OK; otherwise it stays 0.
        /// </summary>
        public int JourFormationId { get; private set; }
        public int FormationId { get; private set; }
        public int DayNumber { get; private set; }
        /// <summary>
        /// Written only by the browse handler and read by UpdateOKButtonState and OnFormClosing, so
        /// it stays null until a file is picked.
        /// </summary>
        public string VideoFilePath { get; private set; }
        /// <summary>
        /// Recomputed from the file extension at each browse; if no file is ever picked, the
        /// default "video" remains.
        /// </summary>
        public string RecordingMode { get; private set; } = "video"; // "video" ou "audio"
        /// <summary>
        /// Copied from the checkbox in the OK click handler, not when the form closes.
        /// </summary>
        public bool ShutdownAfterProcessing { get; private set; }
        public bool NotifyParticipantsOnPublish { get; private set; }

        /// <summary>
        /// Only builds the controls; no network call happens until the Load event.
        /// </summary>
        public FormationInfoForm()
        {
            InitializeComponents();
        }

        /// <summary>
        /// Builds the fixed layout and wires every event. The loading label and the course label
        /// share position (20, 30) because only one of them is visible at a time.
        /// </summary>
        private void InitializeComponents()
        {
            this.Text = "Sélection de la formation";
            this.Size = new Size(600, 375);
            this.FormBorderStyle = FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.StartPosition = FormStartPosition.CenterParent;

            // Chargement
            lblLoading = new Label
            {
                Text = "Chargement des formations...",
                Location = new Point(20, 30),
                AutoSize = true,
                Font = new Font("Segoe UI", 10, FontStyle.Italic),
                ForeColor = Color.Gray
            };

            // Labels
            var lblFormation = new Label
            {
                Text = "Formation :",
                Location = new Point(20, 30),
                AutoSize = true,
                Font = new Font("Segoe UI", 10),
                Visible = false
            };

            // Like the other inputs, this stays hidden until the course load attempt ends.
            var lblDayNumber = new Label
            {
                Text = "Jour de formation :",
                Location = new Point(20, 100),
                AutoSize = true,
                Font = new Font("Segoe UI", 10),
                Visible = false
            };

            // Kept as a field because the browse handler switches its text between video and
            // audio.
            lblVideoFile = new Label
            {
                Text = "Fichier vidéo :",
                Location = new Point(20, 145),
                AutoSize = true,
                Font = new Font("Segoe UI", 10),
                Visible = false
            };

            // Combo formations
            cboFormations = new ComboBox
            {
                Location = new Point(20, 55),
                Width = 540,
                Font = new Font("Segoe UI", 9),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Visible = false
            };

            // Combo jours
            cboJours = new ComboBox
            {
                Location = new Point(160, 98),
                Width = 380,
                Font = new Font("Segoe UI", 9),
                DropDownStyle = ComboBoxStyle.DropDownList,
                Visible = false,
                Enabled = false
            };

            // TextBox path fichier vidéo
            txtVideoPath = new TextBox
            {
                Location = new Point(20, 170),
                Width = 440,
                Font = new Font("Segoe UI", 9),
                ReadOnly = true,
                Visible = false
            };

            // Bouton parcourir
            btnBrowse = new Button
            {
                Text = "Parcourir...",
                Location = new Point(470, 168),
                Size = new Size(90, 27),
                Font = new Font("Segoe UI", 9),
                Visible = false
            };

            // CheckBox pour éteindre l'ordinateur après traitement
            chkShutdownAfter = new CheckBox
            {
                Text = "Éteindre l'ordinateur après traitement",
                Location = new Point(20, 210),
                AutoSize = true,
                Font = new Font("Segoe UI", 9),
                Visible = false,
                Checked = false
            };

            // CheckBox pour notifier les participants à la mise en ligne
            chkNotifyParticipants = new CheckBox
            {
                Text = "Envoyer notification de mise en ligne aux stagiaires",
                Location = new Point(20, 238),
                AutoSize = true,
                Font = new Font("Segoe UI", 9),
                Visible = false,
                Checked = true // Coché par défaut
            };

            // Boutons
            var btnOK = new Button
            {
                Text = "OK",
                DialogResult = DialogResult.OK,
                Location = new Point(345, 295),
                Size = new Size(100, 35),
                Font = new Font("Segoe UI", 10),
                Enabled = false
            };

            var btnCancel = new Button
            {
                Text = "Annuler",
                DialogResult = DialogResult.Cancel,
                Location = new Point(455, 295),
                Size = new Size(100, 35),
                Font = new Font("Segoe UI", 10)
            };

            // Événements
            cboFormations.SelectedIndexChanged += async (s, e) => 
            {
                // "as" yields null when the selection is cleared, and in that case nothing is
                // loaded.
                var formation = cboFormations.SelectedItem as Formation;
                if (formation != null)
                {
                    // Old days are removed before the await, so a stale day cannot stay selected
                    // while the new course loads.
                    cboJours.Items.Clear();
                    cboJours.Enabled = false;
                    
                    // While this await runs, the user can pick another course and start a second
                    // load; a load whose course is no longer selected adds no day.
                    await LoadJoursAsync(formation.Id);
                    
                    // The list is re-enabled even when the load failed; it is then empty and OK
                    // stays disabled.
                    cboJours.Enabled = true;
                    // Covers a load that added no day; when a day was added, selecting it already
                    // triggered this update.
                    UpdateOKButtonState(btnOK);
                }
            };

            // Any change of day re-evaluates OK, since a day is one of its two conditions.
            cboJours.SelectedIndexChanged += (s, e) => 
            {
                UpdateOKButtonState(btnOK);
            };

            btnBrowse.Click += (s, e) =>
            {
                // The dialog is disposed when the handler ends, whether or not a file was chosen.
                using (var dialog = new OpenFileDialog())
                {
                    // The first filter entry accepts both the video and the audio extensions, and
                    // the second accepts any file. Any extension that is not one of the three
                    // audio ones is treated as video below.
                    dialog.Filter = "Fichiers vidéo/audio (*.mp4;*.mkv;*.avi;*.mp3;*.wav;*.m4a)|*.mp4;*.mkv;*.avi;*.mp3;*.wav;*.m4a|Tous les fichiers (*.*)|*.*";
                    dialog.Title = "Sélectionner le fichier à traiter";
                    
                    // The starting folder is used only if it exists; otherwise the dialog keeps
                    // its own default.
                    if (Directory.Exists(@"C:\cydania"))
                    {
                        dialog.InitialDirectory = @"C:\cydania";
                    }

                    // A cancelled dialog leaves the previous path, mode and label unchanged.
                    if (dialog.ShowDialog() == DialogResult.OK)
                    {
                        // The read-only text box is written only here, so it always shows the same
                        // path as VideoFilePath.
                        txtVideoPath.Text = dialog.FileName;
                        VideoFilePath = dialog.FileName;

                        // Auto-détection: audio si extension audio
                        var ext = Path.GetExtension(dialog.FileName).ToLowerInvariant();
                        // The extension is lowercased first, so "cours.WAV" gives ".wav" and audio
                        // mode, while a name with no extension gives "" and video mode.
                        var isAudio = ext == ".mp3" || ext == ".wav" || ext == ".m4a";
                        RecordingMode = isAudio ? "audio" : "video";

                        // Adapter le libellé
                        lblVideoFile.Text = isAudio ? "Fichier audio :" : "Fichier vidéo :";

                        // A new file can be the last missing condition for enabling OK.
                        UpdateOKButtonState(btnOK);
                    }
                }
            };

            // This runs before the form closes, so the flags are copied even if OnFormClosing then
            // rejects the choices.
            btnOK.Click += (s, e) =>
            {
                ShutdownAfterProcessing = chkShutdownAfter.Checked;
                NotifyParticipantsOnPublish = chkNotifyParticipants.Checked;
            };

            // The labels for course and day are locals, so this array is the only place that adds
            // them to the form.
            this.Controls.AddRange(new Control[] { 
                lblLoading, 
                lblFormation, cboFormations,
                lblDayNumber, cboJours,
                lblVideoFile, txtVideoPath, btnBrowse,
                chkShutdownAfter,
                chkNotifyParticipants,
                btnOK, btnCancel 
            });
            
            // Enter presses OK, which closes with DialogResult.OK and runs the checks in
            // OnFormClosing.
            this.AcceptButton = btnOK;
            // Escape closes with DialogResult.Cancel, which skips all checks.
            this.CancelButton = btnCancel;

            // Charger les formations au démarrage
            this.Load += async (s, e) => {
                // LoadFormationsAsync reports its own errors and never throws, so the controls
                // below are shown even after a failure, with an empty course list.
                await LoadFormationsAsync();
                
                // Cacher le label de chargement et montrer les contrôles
                lblLoading.Visible = false;
                // Shown only after the await, so the user cannot pick anything before the list
                // arrives.
                lblFormation.Visible = true;
                cboFormations.Visible = true;
                lblDayNumber.Visible = true;
                cboJours.Visible = true;
                lblVideoFile.Visible = true;
                txtVideoPath.Visible = true;
                btnBrowse.Visible = true;
                chkShutdownAfter.Visible = true;
                chkNotifyParticipants.Visible = true;

                // Sélectionner automatiquement la première formation
                if (cboFormations.Items.Count > 0)
                {
                    // Setting the index raises SelectedIndexChanged, which starts the day load for
                    // the first course; with no courses, no day load runs.
                    cboFormations.SelectedIndex = 0;
                }
            };
        }

        /// <summary>
        /// Takes the button as a parameter because btnOK is a local of InitializeComponents, not a
        /// field.
        /// </summary>
        private void UpdateOKButtonState(Button btnOK)
        {
            // Activer OK si un jour est sélectionné et un fichier vidéo choisi
            btnOK.Enabled = cboJours.SelectedItem != null && 
                           !string.IsNullOrEmpty(VideoFilePath);
        }

        /// <summary>
        /// Charge les formations depuis le serveur (async)
        /// </summary>
        private async Task LoadFormationsAsync()
        {
            // The catch below also covers timeouts, network errors, invalid JSON and missing keys,
            // and it reports them all the same way.
            try
            {
                // Vérifier l'authentification lors du chargement des formations
                if (AuthenticationHelper.CurrentUser == null)
                {
                    // When no user is set, saved credentials are checked without a login form on
                    // refusal; with none saved, the login form opens. The email header below needs
                    // CurrentUser.
                    if (!AuthenticationHelper.EnsureAuthenticated(showLoginForm: false))
                    {
                        // Returning here leaves the course list empty; the Load handler still
                        // reveals the controls.
                        MessageBox.Show(
                            "Authentification requise pour charger les formations.",
                            "Non authentifié",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Warning);
                        return;
                    }
                }

                // Settings are read again on each call, so changes take effect at the next load.
                var config = ApiConfig.LoadLocal();
                
                // A new client is created and disposed for each call, and its headers apply only
                // to this request.
                using (var client = new HttpClient())
                {
                    client.DefaultRequestHeaders.Add("X-API-Token", config.ServerApiToken);
                    client.DefaultRequestHeaders.Add("X-User-Email", AuthenticationHelper.CurrentUser.email);
                    // A slower response makes the request fail and is reported by the catch block.
                    client.Timeout = TimeSpan.FromSeconds(10);
                    
                    var response = await client.GetAsync($"{config.ServerApiUrl}/get_formations.php");
                    
                    // Any non-2xx status stops here, and the status code name is shown to the
                    // user.
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show(
                            $"Impossible de charger les formations\nErreur serveur : {response.StatusCode}",
                            "Erreur",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        return;
                    }
                    
                    var content = await response.Content.ReadAsStringAsync();
                    // Parsing throws on a body that is not a JSON object, which the catch below
                    // reports.
                    var result = JObject.Parse(content);
                    
                    // Compared as lowercased text, so both a JSON boolean true (which gives
                    // "True") and the string "true" are accepted. A missing key gives null and
                    // leads to the error branch.
                    if (result["success"]?.ToString().ToLower() == "true")
                    {
                        // Optional text fields fall back to empty strings, or to "Sans titre" for
                        // the title, so ToString always has a title to show.
                        formations = result["formations"].ToObject<List<JObject>>()
                            .Select(f => new Formation
                            {
                                Id = f["id"].Value<int>(),
                                Titre = f["titre"]?.ToString() ?? "Sans titre",
                                Entreprise = f["entreprise"]?.ToString() ?? "",
                                DateDebut = f["date_debut"]?.ToString() ?? "",
                                DateFin = f["date_fin"]?.ToString() ?? "",
                                OrganismeNom = f["organisme_nom"]?.ToString() ?? ""
                            })
                            .ToList();
                        
                        // The old items are cleared first, so reloading never duplicates courses.
                        cboFormations.Items.Clear();
                        foreach (var formation in formations)
                        {
                            cboFormations.Items.Add(formation);
                        }
                    }
                    else
                    {
                        // The server's "error" value is shown as-is; if it is absent, the message
                        // ends with blank lines.
                        MessageBox.Show(
                            $"Impossible de charger les formations\n\n{result["error"]}",
                            "Erreur",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only the exception message is shown; the list keeps whatever it held before.
                MessageBox.Show(
                    $"Erreur lors du chargement des formations :\n{ex.Message}",
                    "Erreur",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Charge les jours d'une formation depuis le serveur (async)
        /// </summary>
        private async Task LoadJoursAsync(int formationId)
        {
            try
            {
                var config = ApiConfig.LoadLocal();
                
                using (var client = new HttpClient())
                {
                    // Unlike the course request, this one sends only the token header and no user
                    // email.
                    client.DefaultRequestHeaders.Add("X-API-Token", config.ServerApiToken);
                    client.Timeout = TimeSpan.FromSeconds(10);
                    
                    // The course id is placed in the query string as a plain integer.
                    var response = await client.GetAsync($"{config.ServerApiUrl}/get_jours_formation.php?formation_id={formationId}");
                    
                    if (!response.IsSuccessStatusCode)
                    {
                        MessageBox.Show(
                            $"Erreur serveur : {response.StatusCode}",
                            "Erreur",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                        return;
                    }
                    
                    var content = await response.Content.ReadAsStringAsync();
                    var result = JObject.Parse(content);
                    
                    // Another course was selected meanwhile: its own load fills the list
                    if ((cboFormations.SelectedItem as Formation)?.Id != formationId)
                        return;
                    
                    // Unlike the course response, success is read here as a boolean.
                    if (result["success"]?.Value<bool>() == true)
                    {
                        // A new list replaces any earlier one. The combo was already cleared by
                        // the caller before the await.
                        jours = new List<JourFormation>();
                        
                        // Récupérer le tableau jours
                        var joursArray = result["jours"] as JArray;
                        
                        // If "jours" is missing or is not an array, no day is added; the combo
                        // stays empty and OK stays disabled.
                        if (joursArray != null)
                        {
                            foreach (var j in joursArray)
                            {
                                jours.Add(new JourFormation
                                {
                                    Id = j["id"]?.Value<int>() ?? 0,
                                    JourNumero = j["jour_numero"]?.Value<int>() ?? 0,
                                    DateJour = j["date_jour"]?.ToString(),
                                    LienVideo = j["lien_video"]?.ToString()
                                });
                                
                                // Last() is the object just added, so the list and the combo hold
                                // the same instances.
                                cboJours.Items.Add(jours.Last());
                            }
                            
                            // Sélectionner le premier jour automatiquement
                            if (cboJours.Items.Count > 0)
                            {
                                // This raises cboJours.SelectedIndexChanged, which re-evaluates OK
                                // at once.
                                cboJours.SelectedIndex = 0;
                            }
                        }
                    }
                    else
                    {
                        // A server-reported failure leaves the day list empty.
                        MessageBox.Show(
                            $"Impossible de charger les jours de cette formation\n\n{result["error"]}",
                            "Erreur",
                            MessageBoxButtons.OK,
                            MessageBoxIcon.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    $"Erreur lors du chargement des jours :\n{ex.Message}",
                    "Erreur",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Error);
            }
        }

        /// <summary>
        /// Validation runs only for an OK close; Cancel, Escape or the window close box skip it and
        /// leave the ID properties at 0.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (this.DialogResult == DialogResult.OK)
            {
                // Checked before the casts below so that they cannot fail on null.
                if (cboFormations.SelectedItem == null)
                {
                    MessageBox.Show(
                        "Veuillez sélectionner une formation",
                        "Erreur",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    // Cancelling the close keeps the dialog open so the user can fix the choice.
                    e.Cancel = true;
                    return;
                }

                if (cboJours.SelectedItem == null)
                {
                    MessageBox.Show(
                        "Veuillez sélectionner un jour de formation",
                        "Erreur",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    e.Cancel = true;
                    return;
                }

                // The file is checked again on disk because it may have moved or been deleted
                // after browsing.
                if (string.IsNullOrEmpty(VideoFilePath) || !File.Exists(VideoFilePath))
                {
                    MessageBox.Show(
                        "Veuillez sélectionner un fichier vidéo valide",
                        "Erreur",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning
                    );
                    e.Cancel = true;
                    return;
                }

                // Both selections are non-null at this point, and DropDownList combos only hold
                // these entity types.
                var selectedFormation = (Formation)cboFormations.SelectedItem;
                var selectedJour = (JourFormation)cboJours.SelectedItem;

                // These are the only writes to the three ID properties, so the caller sees them
                // only after a successful OK close.
                JourFormationId = selectedJour.Id;
                FormationId = selectedFormation.Id;
                DayNumber = selectedJour.JourNumero;
            }

            // The base call raises FormClosing for other subscribers, including when the close has
            // been cancelled.
            base.OnFormClosing(e);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
        }

        // Classes internes pour représenter les entités
        private class Formation
        {
            /// <summary>
            /// Server id of the course, sent as formation_id when its days are loaded.
            /// </summary>
            public int Id { get; set; }
            public string Titre { get; set; }
            public string Entreprise { get; set; }
            public string DateDebut { get; set; }
            public string DateFin { get; set; }
            public string OrganismeNom { get; set; }

            /// <summary>
            /// Builds the combo text: the title, then " - " with the company and " - " with the
            /// organism when they are non-empty, then the dates. For example, title "Excel", empty
            /// company and organism "Org A" give "Excel - Org A".
            /// </summary>
            public override string ToString()
            {
                var entreprise = string.IsNullOrEmpty(Entreprise) ? "" : $" - {Entreprise}";
                var organisme = string.IsNullOrEmpty(OrganismeNom) ? "" : $" - {OrganismeNom}";
                
                // Formater les dates si disponibles
                string debutText = "";
                string finText = "";
                // Parsed with the current culture; text that fails to parse leaves the start text
                // empty.
                if (!string.IsNullOrEmpty(DateDebut) && DateTime.TryParse(DateDebut, out DateTime debut))
                {
                    // In a custom format, "/" is replaced by the culture's date separator, and
                    // "yy" gives a two-digit year.
                    debutText = debut.ToString("dd/MM/yy");
                }
                if (!string.IsNullOrEmpty(DateFin) && DateTime.TryParse(DateFin, out DateTime fin))
                {
                    finText = fin.ToString("dd/MM/yy");
                }

                string dates = "";
                // Dates appear only when both parse; if one fails, both are left out.
                if (!string.IsNullOrEmpty(debutText) && !string.IsNullOrEmpty(finText))
                {
                    dates = $" ({debutText} au {finText})";
                }
                
                return $"{Titre}{entreprise}{organisme}{dates}";
            }
        }

        private class JourFormation
        {
            /// <summary>
            /// Server id of the day, returned to the caller as JourFormationId; 0 if the server
            /// omitted it.
            /// </summary>
            public int Id { get; set; }
            public int JourNumero { get; set; }
            public string DateJour { get; set; }
            public string LienVideo { get; set; }

            /// <summary>
            /// Shows the day number and whether a video link is set; DateJour is not displayed.
            /// JourNumero 2 with a null LienVideo gives "Jour 2 (Sans vidéo)".
            /// </summary>
            public override string ToString()
            {
                var videoStatus = string.IsNullOrEmpty(LienVideo) ? "Sans vidéo" : "Avec vidéo";
                return $"Jour {JourNumero} ({videoStatus})";
            }
        }
    }
}
