using System;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace OBSController
{
    /// <summary>
    /// Utilisateur connecté : reconnexion silencieuse avec les identifiants enregistrés,
    /// sinon formulaire de connexion
    /// </summary>
    public static class AuthenticationHelper
    {
        public static ApiClient.UserData CurrentUser { get; private set; }

        /// <summary>
        /// Vérifie qu'un utilisateur est connecté. Les identifiants enregistrés sont vérifiés
        /// auprès du serveur ; refusés, le motif est affiché et le formulaire de connexion ne
        /// s'ouvre que si showLoginForm est vrai. Sans identifiants enregistrés, le formulaire
        /// de connexion s'ouvre.
        /// </summary>
        public static bool EnsureAuthenticated(bool showLoginForm)
        {
            if (CurrentUser != null)
                return true;

            var credentials = SecureStorage.LoadCredentials();
            if (credentials == null || string.IsNullOrEmpty(credentials.Password))
                return ShowLoginForm();

            var response = Task.Run(() => ApiClient.CheckAuthAsync(credentials.Email, credentials.Password))
                .GetAwaiter().GetResult();
            var user = response.user;

            if (response.success && user != null && user.is_active && !user.expired)
            {
                CurrentUser = user;
                try
                {
                    SecureStorage.UpdateExpirationAndStatus(DateTime.Parse(user.expiration_date), user.statut, user.api_token);
                }
                catch { }

                if (response.show_warning || user.show_warning)
                {
                    int days = user.days_remaining ?? response.days_remaining ?? 0;
                    MessageBox.Show(
                        $"Votre abonnement expire dans {days} jour(s).\n\n" +
                        "Pensez à le renouveler pour continuer à traiter vos formations.",
                        "Abonnement bientôt expiré",
                        MessageBoxButtons.OK,
                        MessageBoxIcon.Warning);
                }
                return true;
            }

            if (response.expired || user?.expired == true)
            {
                MessageBox.Show(
                    $"Votre compte a expiré le {response.expiration_date ?? user?.expiration_date}.\n\n" +
                    "Veuillez renouveler votre abonnement.",
                    "Compte expiré",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }
            else
            {
                MessageBox.Show(
                    response.error ?? response.message ?? "Votre compte n'est pas actif.",
                    "Connexion refusée",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
            }

            return showLoginForm && ShowLoginForm();
        }

        private static bool ShowLoginForm()
        {
            using (var loginForm = new LoginForm())
            {
                if (loginForm.ShowDialog() != DialogResult.OK || loginForm.UserData == null)
                    return false;
                CurrentUser = loginForm.UserData;
                return true;
            }
        }

        /// <summary>
        /// Oublie l'utilisateur et efface les identifiants enregistrés
        /// </summary>
        public static void Logout()
        {
            CurrentUser = null;
            SecureStorage.DeleteCredentials();
        }

        /// <summary>
        /// Prénom et nom de l'utilisateur, à défaut son email
        /// </summary>
        public static string GetUserDisplayName()
        {
            var user = CurrentUser;
            if (user == null)
                return "";
            string name = $"{user.prenom} {user.nom}".Trim();
            return string.IsNullOrEmpty(name) ? user.email : name;
        }
    }
}
