/*
 * Wraps the desktop account API as static async calls: registration and login each send
 * credentials and then a code through a matching verify call, check_auth rechecks credentials plus
 * subscription, and further calls cover password change, quota, notifications and feedback. Most
 * methods build an anonymous object, and PostAsync serializes it to JSON, posts it to an endpoint
 * under the shared base path and maps the reply onto ApiResponse<T>. Every method turns network,
 * timeout and parse failures into a returned object instead of throwing, so callers branch on
 * success or allowed. All requests share one static HttpClient with a 30-second timeout.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace OBSController
{
    /// <summary>
    /// Client API PHP pour authentification et vérification d'abonnement
    /// </summary>
    public class ApiClient
    {
        /// <summary>
        /// Endpoint names are appended directly to this value, so it must keep its trailing slash;
        /// CheckQuotaAsync and SendFeedbackAsync also append a query string to it.
        /// </summary>
        private const string BASE_URL = "https://www.cydania.example/api/desktop/";
        
        // HttpClient statique réutilisable (évite socket exhaustion)
        private static readonly HttpClient httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(30)
        };

        /// <summary>
        /// Réponse générique de l'API
        /// </summary>
        public class ApiResponse<T>
        {
            /// <summary>
            /// One flat shape serves every endpoint: fields a reply lacks keep their defaults, so
            /// false, 0 or null can mean either not sent or sent as such. The snake_case names must
            /// match the server's keys exactly apart from letter case.
            /// </summary>
            public bool success { get; set; }
            public string message { get; set; }
            /// <summary>
            /// error carries both server-side messages and the local failure texts built by
            /// PostAsync and SendFeedbackAsync, which set only success and error.
            /// </summary>
            public string error { get; set; }
            /// <summary>
            /// For T = object, System.Text.Json fills this with a JsonElement or null rather than a
            /// typed value; only the UserData overloads get a parsed account.
            /// </summary>
            public T user { get; set; }
            
            // Pour verify_login/verify_register
            public bool email_sent { get; set; }
            public int expires_in { get; set; }
            
            // Pour code expiré/tentatives restantes
            public bool expired { get; set; }
            public string expiration_date { get; set; }
            /// <summary>
            /// Defaults to 0 when the reply omits it, which reads the same as no attempts left.
            /// </summary>
            public int remaining_attempts { get; set; }
            
            // Pour check_auth - statut abonnement
            public string statut { get; set; }  // "actif", "suspendu", "expire"
            /// <summary>
            /// Nullable so a missing count stays null instead of reading as zero days left.
            /// </summary>
            public int? days_remaining { get; set; }
            public bool show_warning { get; set; }
        }

        /// <summary>
        /// Données utilisateur retournées par check_auth
        /// </summary>
        public class UserData
        {
            /// <summary>
            /// The subscription fields here repeat those at the top level of ApiResponse; this
            /// nested copy is what callers reach through response.user.
            /// </summary>
            public int id { get; set; }
            public string email { get; set; }
            public string nom { get; set; }
            public string prenom { get; set; }
            public string statut { get; set; }  // "actif", "suspendu", "expire"
            public string expiration_date { get; set; }
            public int? days_remaining { get; set; }
            public bool show_warning { get; set; }
            public bool is_active { get; set; }
            public bool expired { get; set; }  // date expirée
            /// <summary>
            /// ApiConfig.ServerApiToken reads this value through AuthenticationHelper.CurrentUser
            /// first, so it takes precedence over stored or file tokens when keys are fetched.
            /// </summary>
            public string api_token { get; set; }  // Token pour accès aux API (Deepgram, Anthropic, OpenAI, S3)
        }

        /// <summary>
        /// Inscription d'un nouveau compte
        /// </summary>
        public static async Task<ApiResponse<object>> RegisterAsync(
            string email,
            string password,
            string nom,
            string prenom)
        {
            // PostAsync serializes with default options and no naming policy, so the anonymous
            // property names become the JSON keys exactly as written here.
            var data = new { email, password, nom, prenom };
            // Typed with object because only the verify step is read as UserData.
            return await PostAsync<object>("register.php", data);
        }

        /// <summary>
        /// Vérification du code 2FA post-inscription
        /// </summary>
        public static async Task<ApiResponse<UserData>> VerifyRegisterAsync(
            string email,
            string code)
        {
            var data = new { email, code };
            return await PostAsync<UserData>("verify_register.php", data);
        }

        /// <summary>
        /// Connexion (envoi code 2FA)
        /// </summary>
        public static async Task<ApiResponse<object>> LoginAsync(
            string email,
            string password)
        {
            var data = new { email, password };
            // Login is two-step: this reply carries no account data, which comes from
            // VerifyLoginAsync called with the same email and the received code.
            return await PostAsync<object>("login.php", data);
        }

        /// <summary>
        /// Vérification du code 2FA de connexion
        /// </summary>
        public static async Task<ApiResponse<UserData>> VerifyLoginAsync(
            string email,
            string code)
        {
            var data = new { email, code };
            return await PostAsync<UserData>("verify_login.php", data);
        }

        /// <summary>
        /// Vérification auth + abonnement
        /// </summary>
        public static async Task<ApiResponse<UserData>> CheckAuthAsync(
            string email,
            string password)
        {
            var data = new { email, password };
            // Sends the password again rather than a session token, so callers need the
            // credentials on hand each time they recheck the subscription.
            return await PostAsync<UserData>("check_auth.php", data);
        }

        /// <summary>
        /// Changement de mot de passe
        /// </summary>
        public static async Task<ApiResponse<object>> ChangePasswordAsync(
            string email,
            string oldPassword,
            string newPassword)
        {
            // Keys go out as oldPassword and newPassword in camelCase; renaming the parameters
            // changes the request body.
            var data = new { email, oldPassword, newPassword };
            return await PostAsync<object>("change_password.php", data);
        }

        /// <summary>
        /// Vérifie le quota de vidéos mensuel (autorisation au démarrage)
        /// </summary>
        public static async Task<QuotaResponse> CheckQuotaAsync(string email)
        {
            // Any exception, including a network error, the 30-second timeout or a body that is
            // not JSON, lands in the catch below.
            try
            {
                var url = BASE_URL + "check_quota.php?email=" + 
                          Uri.EscapeDataString(email);
                
                // The status code is not checked: an error reply with a JSON body is deserialized
                // like a normal one.
                var response = await httpClient.GetAsync(url);
                var json = await response.Content.ReadAsStringAsync();
                
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // A JSON object that omits allowed yields allowed = false, so access is granted
                // only by an explicit allowed or by the fallback paths; the literal null body
                // gives a null result.
                var result = JsonSerializer.Deserialize<QuotaResponse>(json, options);
                if (result == null)
                {
                    result = new QuotaResponse { allowed = true, reason = "réponse invalide — accès autorisé par défaut" };
                }
                return result;
            }
            catch
            {
                // Attention : en cas d'erreur (réseau, serveur KO), on autorise l'accès (fail-safe)
                // pour éviter de bloquer un vrai client si le serveur a un problème.
                return new QuotaResponse { allowed = true, reason = "vérification quota impossible — accès autorisé par défaut" };
            }
        }

        /// <summary>
        /// Réponse quota mensuel
        /// </summary>
        public class QuotaResponse
        {
            /// <summary>
            /// Counts default to 0 when absent; videos_restantes is used as sent, not recomputed
            /// from quota_videos minus videos_used.
            /// </summary>
            public bool allowed { get; set; }
            public string reason { get; set; }
            public int quota_videos { get; set; }      // Quota mensuel
            public int videos_used { get; set; }       // Vidéos utilisées ce mois
            public int videos_restantes { get; set; }  // Vidéos restantes
            public int quota_recherches { get; set; }  // Quota recherches
            public bool subscription_required { get; set; }  // Abonnement requis
        }

        /// <summary>
        /// Notification aux participants
        /// </summary>
        public static async Task<ApiResponse<object>> NotifyParticipantsAsync(
            string email,
            int jourFormationId)
        {
            // jourFormationId is sent as a JSON number under exactly that key.
            var data = new { email, jourFormationId };
            return await PostAsync<object>("notify_participants.php", data);
        }

        /// <summary>
        /// Notification de fin de traitement
        /// </summary>
        public static async Task<ApiResponse<object>> SendNotificationAsync(
            string email,
            bool success,
            string errorMessage = "")
        {
            // errorMessage defaults to an empty string, so the key is present even when success is
            // true.
            var data = new { email, success, errorMessage };
            return await PostAsync<object>("send_notification.php", data);
        }

        /// <summary>
        /// Envoi ticket SAV (feedback) avec fichiers joints
        /// </summary>
        public static async Task<ApiResponse<object>> SendFeedbackAsync(
            string email,
            string message,
            List<string> attachedFiles = null)
        {
            // Builds its own multipart request instead of using PostAsync, because the message and
            // files go as form parts and the email as a query parameter.
            try
            {
                // Disposing the form also disposes the string and byte contents added to it.
                using var formData = new MultipartFormDataContent();
                
                // Ajouter le message
                formData.Add(new StringContent(message), "message");
                
                // Ajouter les fichiers si présents
                if (attachedFiles != null)
                {
                    // Each file is read whole into memory; one that is missing or locked is
                    // dropped by the empty catch and the ticket is sent with the rest.
                    foreach (var filePath in attachedFiles)
                    {
                        try
                        {
                            var bytes = File.ReadAllBytes(filePath);
                            // Every file uses the same part name files[] with only its file name,
                            // so two paths ending in the same name arrive with identical names.
                            formData.Add(new ByteArrayContent(bytes), "files[]", Path.GetFileName(filePath));
                        }
                        catch { }
                    }
                }
                
                // A null email becomes an empty query value instead of reaching EscapeDataString
                // as null.
                var url = BASE_URL + "send_feedback.php?email=" + 
                          Uri.EscapeDataString(email ?? "");
                
                // This 60-second token and the client's own 30-second Timeout both apply, so the
                // request is cancelled when the first of them runs out.
                using var ctsFeedback = new CancellationTokenSource(TimeSpan.FromSeconds(60));
                var response = await httpClient.PostAsync(url, formData, ctsFeedback.Token);
                var responseJson = await response.Content.ReadAsStringAsync();
                
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // As in PostAsync the status code is not checked; an empty or non-JSON body throws
                // and ends in the generic catch, and only the literal null reaches the fallback.
                return JsonSerializer.Deserialize<ApiResponse<object>>(responseJson, options)
                       ?? new ApiResponse<object> { success = false, error = "Réponse invalide du serveur" };
            }
            catch (OperationCanceledException)
            {
                // OperationCanceledException also covers TaskCanceledException, so both the token
                // and the client timeout produce this message.
                return new ApiResponse<object>
                {
                    success = false,
                    error = "Délai d'attente dépassé. Vérifiez votre connexion internet."
                };
            }
            catch (HttpRequestException ex)
            {
                return new ApiResponse<object>
                {
                    success = false,
                    error = $"Erreur de connexion : {ex.Message}"
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<object>
                {
                    success = false,
                    error = $"Erreur : {ex.Message}"
                };
            }
        }

        /// <summary>
        /// Méthode POST générique
        /// </summary>
        private static async Task<ApiResponse<T>> PostAsync<T>(string endpoint, object data)
        {
            // Every path returns a response, either the server's parsed reply or a local one with
            // success false and a message in error; nothing propagates to the caller.
            try
            {
                var json = JsonSerializer.Serialize(data);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                // Non-2xx replies are read the same way, so a server error sent as JSON keeps its
                // own success, error and other fields.
                var response = await httpClient.PostAsync(BASE_URL + endpoint, content);
                var responseJson = await response.Content.ReadAsStringAsync();

                // Options are rebuilt on each call; case-insensitivity lets Success or SUCCESS
                // bind, but underscores must still match.
                var options = new JsonSerializerOptions { PropertyNameCaseInsensitive = true };
                // Returns null only for the literal null body; malformed or empty JSON throws
                // JsonException and is reported by the last catch with its message.
                var result = JsonSerializer.Deserialize<ApiResponse<T>>(responseJson, options);

                if (result == null)
                {
                    return new ApiResponse<T>
                    {
                        success = false,
                        error = "Réponse invalide du serveur"
                    };
                }

                return result;
            }
            catch (HttpRequestException ex)
            {
                return new ApiResponse<T>
                {
                    success = false,
                    error = $"Erreur de connexion : {ex.Message}"
                };
            }
            catch (TaskCanceledException)
            {
                // HttpClient signals its 30-second Timeout with TaskCanceledException, which is
                // why this branch gives the timeout message rather than the generic one.
                return new ApiResponse<T>
                {
                    success = false,
                    error = "Délai d'attente dépassé. Vérifiez votre connexion internet."
                };
            }
            catch (Exception ex)
            {
                return new ApiResponse<T>
                {
                    success = false,
                    error = $"Erreur : {ex.Message}"
                };
            }
        }
    }
}
