/*
 * Reads a remote version file and, if it names a newer version, asks the user whether to install
 * it. On yes, it downloads the installer to the temp folder, starts it and exits the application.
 * Every step of the check is appended to a log file under local application data. Failures during
 * the check are only logged, while download failures are shown in a message box. The check stops
 * unless the download address is HTTPS on the same host as the version file.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;

namespace OBSController
{
    public static class UpdateChecker
    {
        private const string VersionUrl = "https://updates.example/api/version.json";
        /// <summary>
        /// A const must be initialized from a constant, so AppVersion.Current has to be a
        /// compile-time string.
        /// </summary>
        private const string LocalVersion = AppVersion.Current;
        private static readonly string LogPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "cydania", "update_check.log");

        /// <summary>
        /// Creates the folder on every call and swallows every error, so logging never interrupts
        /// the update check.
        /// </summary>
        private static void Log(string msg)
        {
            try
            {
                Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
                File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss}  {msg}{Environment.NewLine}");
            }
            catch { }
        }

        public static async Task CheckForUpdateAsync(Form parentForm)
        {
            Log("démarrage — version locale : " + LocalVersion);

            try
            {
                using var http = new HttpClient();
                // The short timeout keeps a slow server from holding up the check; a timeout lands
                // in the catch below and is only logged.
                http.Timeout = TimeSpan.FromSeconds(10);

                var json = await http.GetStringAsync(VersionUrl);
                Log("version.json reçu : " + json.Trim());
                var data = JObject.Parse(json);

                string latestVersion = data["version"]?.ToString();
                string downloadUrl = data["download_url"]?.ToString();

                if (string.IsNullOrEmpty(latestVersion) || string.IsNullOrEmpty(downloadUrl))
                {
                    Log("version ou download_url manquant — abandon");
                    return;
                }

                // L'installeur ne se télécharge qu'en HTTPS depuis le serveur des mises à jour
                if (!Uri.TryCreate(downloadUrl, UriKind.Absolute, out var downloadUri) ||
                    downloadUri.Scheme != Uri.UriSchemeHttps || downloadUri.Host != new Uri(VersionUrl).Host)
                {
                    // Reached when the URL is not absolute, is not https, or has a host different
                    // from the host of VersionUrl.
                    Log("download_url hors du serveur des mises à jour — abandon : " + downloadUrl);
                    return;
                }

                // System.Version compares numerically part by part, so "1.10" is newer than "1.9";
                // a malformed string throws and ends in the logged catch.
                var latest = new Version(latestVersion);
                Log($"comparaison : serveur={latestVersion} > local={LocalVersion} ? {latest > new Version(LocalVersion)}");

                if (latest > new Version(LocalVersion))
                {
                    string changelog = data["changelog"]?.ToString() ?? "";

                    string message = "Une mise à jour est disponible : v" + latestVersion;
                    if (!string.IsNullOrEmpty(changelog)) message += "\n\n" + changelog;
                    message += "\n\nInstaller maintenant ?";

                    Log("affichage de la boîte de dialogue");
                    // on crée un Form temporaire SANS owner que l'on affiche
                    // puis passe en owner du MessageBox, sinon ça reste
                    // derrière la fenêtre principale même en TopMost
                    DialogResult answer;
                    using (var dummyForm = new Form
                    {
                        Size = new System.Drawing.Size(1, 1),
                        StartPosition = FormStartPosition.CenterScreen,
                        FormBorderStyle = FormBorderStyle.None,
                        ShowInTaskbar = false,
                        TopMost = true
                    })
                    {
                        // The temporary form is disposed when the using block ends, which happens
                        // only after the message box has returned.
                        dummyForm.Show();
                        answer = MessageBox.Show(
                            dummyForm, message, "mise à jour disponible",
                            MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                    }
                    Log($"réponse utilisateur : {answer}");

                    if (answer == DialogResult.Yes)
                    {
                        // Runs only on Yes. This method has its own try/catch and reports its own
                        // errors, so they never reach the catch below.
                        await DownloadAndInstallUpdateAsync(downloadUrl);
                    }
                }
                else
                {
                    Log("déjà à jour — aucune notification");
                }
            }
            catch (Exception ex)
            {
                Log("ERREUR : " + ex.GetType().Name + " — " + ex.Message);
                // silencieux en production
            }
        }

        private static async Task DownloadAndInstallUpdateAsync(string url)
        {
            try
            {
                // The file name in the temp folder is fixed, so each download overwrites the
                // previous installer.
                string tempPath = Path.Combine(Path.GetTempPath(), "cydania-setup.exe");

                using var http = new HttpClient();
                http.Timeout = TimeSpan.FromMinutes(5);

                var bytes = await http.GetByteArrayAsync(url);
                await File.WriteAllBytesAsync(tempPath, bytes);

                // lance le setup puis ferme l'app
                Process.Start(new ProcessStartInfo
                {
                    FileName = tempPath,
                    UseShellExecute = true
                });

                // Exit is requested only after Process.Start returns; if the download or the start
                // fails, the catch shows the error and the application keeps running.
                Application.Exit();
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Erreur lors du téléchargement de la mise à jour : " + ex.Message,
                    "Erreur", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        }
    }
}
