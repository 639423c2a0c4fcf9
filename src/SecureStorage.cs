/*
 * Keeps one user's login details, subscription status and API token in a single file under the
 * local application data folder, encrypted with Windows DPAPI for the current Windows user.
 * SaveCredentials serializes the record to JSON and encrypts it. LoadCredentials reverses those
 * steps and deletes the file if it cannot be read back. The update and expiry helpers all go
 * through LoadCredentials, so each call re-reads and decrypts the file, and
 * UpdateExpirationAndStatus writes the record back through SaveCredentials.
 */
using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;
using Newtonsoft.Json;

namespace OBSController
{
    /// <summary>
    /// Classe pour gérer le stockage sécurisé des credentials localement
    /// Utilise DPAPI de Windows pour chiffrer les données
    /// </summary>
    public class SecureStorage
    {
        private static readonly string StorageDirectory = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "cydania");
            
        /// <summary>
        /// Every method reads and writes only this one path, so each save replaces the previous
        /// record entirely.
        /// </summary>
        private static readonly string StorageFilePath = Path.Combine(StorageDirectory, "user.dat");

        /// <summary>
        /// Informations utilisateur stockées localement
        /// </summary>
        public class UserCredentials
        {
            public string Email { get; set; }
            public string Password { get; set; }
            public string Nom { get; set; }
            public string Prenom { get; set; }
            public string Statut { get; set; }
            /// <summary>
            /// Stays at DateTime.MinValue when never set or absent from the JSON, which
            /// IsExpiredLocally then treats as expired and GetDaysRemaining as 0 days.
            /// </summary>
            public DateTime ExpirationDate { get; set; }
            public DateTime LastLoginDate { get; set; }
            public string ApiToken { get; set; }
        }

        /// <summary>
        /// Sauvegarder les credentials de manière sécurisée
        /// </summary>
        public static void SaveCredentials(UserCredentials credentials)
        {
            // CurrentUser scope means only the same Windows account can decrypt the file, and the
            // null entropy passed here must also be passed by LoadCredentials for decryption to
            // succeed.
            try
            {
                // Créer le dossier s'il n'existe pas
                if (!Directory.Exists(StorageDirectory))
                {
                    Directory.CreateDirectory(StorageDirectory);
                }

                // Sérialiser en JSON
                string json = System.Text.Json.JsonSerializer.Serialize(credentials);
                
                // Chiffrer avec DPAPI
                byte[] encrypted = ProtectedData.Protect(
                    Encoding.UTF8.GetBytes(json),
                    null,
                    DataProtectionScope.CurrentUser);

                // Écrire le fichier chiffré
                File.WriteAllBytes(StorageFilePath, encrypted);
            }
            catch (Exception ex)
            {
                // Any failure, whether from creating the folder, serializing, encrypting or
                // writing, is rethrown as a plain Exception whose message embeds the original one,
                // which is kept as the inner exception.
                throw new Exception("Erreur lors de la sauvegarde des credentials : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Charger les credentials depuis le stockage sécurisé
        /// </summary>
        public static UserCredentials LoadCredentials()
        {
            try
            {
                // A missing file is the normal case of nothing saved and returns null without
                // touching anything.
                if (!File.Exists(StorageFilePath))
                {
                    return null;
                }

                // Lire le fichier chiffré
                byte[] encrypted = File.ReadAllBytes(StorageFilePath);
                
                // Déchiffrer avec DPAPI
                byte[] decrypted = ProtectedData.Unprotect(
                    encrypted,
                    null,
                    DataProtectionScope.CurrentUser);

                // Decodes with UTF-8 to match the encoding SaveCredentials used before encrypting.
                string json = Encoding.UTF8.GetString(decrypted);

                // Désérialiser depuis JSON
                return System.Text.Json.JsonSerializer.Deserialize<UserCredentials>(json);
            }
            catch (Exception)
            {
                // Si erreur de déchiffrement (ex: autre utilisateur Windows), supprimer le fichier
                DeleteCredentials();
                // Any failure here, whether decryption under another Windows account, a corrupt
                // file or JSON that no longer fits UserCredentials, removes the file, so the next
                // call sees no saved credentials; if that deletion itself fails, its exception
                // escapes instead of this null.
                return null;
            }
        }

        /// <summary>
        /// Supprimer les credentials stockés
        /// </summary>
        public static void DeleteCredentials()
        {
            try
            {
                if (File.Exists(StorageFilePath))
                {
                    File.Delete(StorageFilePath);
                }
            }
            catch (Exception ex)
            {
                throw new Exception("Erreur lors de la suppression des credentials : " + ex.Message, ex);
            }
        }

        /// <summary>
        /// Vérifier si des credentials sont stockés
        /// </summary>
        public static bool HasSavedCredentials()
        {
            // Checks presence only, so a file that exists but cannot be decrypted still gives true
            // here, while LoadCredentials would return null and delete it.
            return File.Exists(StorageFilePath);
        }

        /// <summary>
        /// Mettre à jour les informations d'expiration et de statut
        /// </summary>
        public static void UpdateExpirationAndStatus(DateTime expirationDate, string statut, string apiToken = null)
        {
            // Does nothing when nothing is stored or the file was unreadable, because
            // LoadCredentials then returns null; this method never creates a record.
            var credentials = LoadCredentials();
            if (credentials != null)
            {
                credentials.ExpirationDate = expirationDate;
                credentials.Statut = statut;
                
                // Mettre à jour le token API si fourni
                if (!string.IsNullOrWhiteSpace(apiToken))
                {
                    // A null, empty or whitespace token keeps the stored one, so callers can
                    // refresh the status without resending the token.
                    credentials.ApiToken = apiToken;
                }
                
                // Uses local time, the same clock the expiry checks below compare against.
                credentials.LastLoginDate = DateTime.Now;
                SaveCredentials(credentials);
            }
        }

        /// <summary>
        /// Vérifier si l'abonnement est expiré localement
        /// </summary>
        public static bool IsExpiredLocally()
        {
            var credentials = LoadCredentials();
            if (credentials == null)
                return true;

            // Strictly greater, so at the exact expiry instant the subscription still counts as
            // active.
            return DateTime.Now > credentials.ExpirationDate;
        }

        /// <summary>
        /// Obtenir le nombre de jours restants
        /// </summary>
        public static int GetDaysRemaining()
        {
            var credentials = LoadCredentials();
            if (credentials == null)
                return 0;

            TimeSpan remaining = credentials.ExpirationDate - DateTime.Now;
            // The cast truncates toward zero, so 2.9 days left gives 2 and 0.7 gives 0; Math.Max
            // turns a past expiry, say -3.2 days truncated to -3, into 0.
            return Math.Max(0, (int)remaining.TotalDays);
        }
    }
}
