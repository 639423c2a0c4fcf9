/*
 * Holds the desktop app's service keys and server access settings. LoadLocal reads only the server
 * URL and token from a JSON file beside the executable, fills defaults and rejects a URL that is
 * not absolute HTTP or HTTPS. Load then calls FetchApiKeys, which blocks on an authenticated GET
 * and copies each key from the data.keys object of the reply into this instance. Validate can pass
 * only after a successful fetch, because it requires the fetched keys and the token resolved by
 * ServerApiToken. Every failure surfaces as an Exception carrying a user-readable message.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows.Forms;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OBSController
{
    /// <summary>
    /// configuration des clés API - récupérées depuis le serveur cydania
    /// seul ServerApiUrl et ServerApiToken sont stockés localement (apiconfig.json)
    /// </summary>
    public class ApiConfig
    {
        /// <summary>
        /// Combined with Application.StartupPath in LoadLocal and OpenConfigFile, so the file is
        /// looked up beside the executable, not in the current directory.
        /// </summary>
        private static readonly string CONFIG_FILE = "apiconfig.json";

        /// <summary>
        /// configuration locale minimale (juste l'url et le token serveur)
        /// </summary>
        private class LocalConfig
        {
            /// <summary>
            /// Only these two properties are read from the file; the deserializer ignores any other
            /// keys in it.
            /// </summary>
            public string ServerApiUrl { get; set; }
            public string ServerApiToken { get; set; }
        }

        /// <summary>
        /// clé API Deepgram - récupérée depuis le serveur
        /// </summary>
        public string DeepgramApiKey { get; set; }

        /// <summary>
        /// clé API Anthropic (Claude) - récupérée depuis le serveur
        /// </summary>
        public string AnthropicApiKey { get; set; }

        /// <summary>
        /// clé API OpenAI - récupérée depuis le serveur
        /// </summary>
        public string OpenAiApiKey { get; set; }

        /// <summary>
        /// URL du serveur API (lue depuis apiconfig.json)
        /// </summary>
        public string ServerApiUrl { get; set; }

        /// <summary>
        /// token API pour accès aux endpoints serveur
        /// </summary>
        public string ServerApiToken
        {
            // Resolved on every read, so a login or logout after loading changes the token used by
            // later fetches and by Validate without reloading. Example: with a signed-in user
            // whose api_token is set, that value wins even if the file holds another token; with
            // no user and no stored credentials, the file token is returned.
            get
            {
                // 1) token issu du check_auth de l'utilisateur connecté
                var t = AuthenticationHelper.CurrentUser?.api_token;
                if (!string.IsNullOrWhiteSpace(t)) return t;
                // 2) token de la sauvegarde chiffrée des identifiants
                try
                {
                    // Any exception from loading stored credentials is swallowed, so it only moves
                    // resolution on to the file token.
                    t = SecureStorage.LoadCredentials()?.ApiToken;
                    if (!string.IsNullOrWhiteSpace(t)) return t;
                }
                catch { }
                // 3) repli : apiconfig.json
                return _localToken;
            }
            // The setter replaces only the file-level fallback; it cannot override a session or
            // stored token.
            set => _localToken = value;
        }

        /// <summary>
        /// fournisseur ASR actif (deepgram ou voxtral)
        /// </summary>
        public string TranscriptionProvider { get; set; }

        /// <summary>
        /// clé API Mistral (voxtral batch)
        /// </summary>
        public string MistralApiKey { get; set; }

        /// <summary>
        /// Backblaze B2 Application Key ID
        /// </summary>
        public string B2KeyId { get; set; }

        /// <summary>
        /// Backblaze B2 Application Key
        /// </summary>
        public string B2ApplicationKey { get; set; }

        /// <summary>
        /// Backblaze B2 Bucket Name
        /// </summary>
        public string B2BucketName { get; set; }

        /// <summary>
        /// Backblaze B2 Endpoint (s3.eu-central-003.backblazeb2.com)
        /// </summary>
        public string B2Endpoint { get; set; }

        /// <summary>
        /// B2 CDN URL (vide = direct B2)
        /// </summary>
        public string B2CdnUrl { get; set; }

        // token lu depuis apiconfig.json
        private string _localToken = null;

        /// <summary>
        /// charge la configuration LOCALE (seulement serverApiUrl + serverApiToken)
        /// </summary>
        public static ApiConfig LoadLocal()
        {
            // A missing file, an unreadable file and malformed JSON all lead to the same defaults;
            // only an invalid URL makes this method throw.
            string configPath = Path.Combine(Application.StartupPath, CONFIG_FILE);

            LocalConfig localConfig = null;

            // lire le fichier de config local
            if (File.Exists(configPath))
            {
                try
                {
                    string json = File.ReadAllText(configPath);
                    localConfig = JsonConvert.DeserializeObject<LocalConfig>(json);
                }
                catch
                {
                    localConfig = null;
                }
            }

            // valeurs par défaut si config absente
            if (localConfig == null)
            {
                localConfig = new LocalConfig();
            }

            // URL du serveur par défaut
            if (string.IsNullOrWhiteSpace(localConfig.ServerApiUrl))
            {
                // Applied when the file has no URL or a blank one, so LoadLocal never leaves
                // ServerApiUrl empty.
                localConfig.ServerApiUrl = "https://cydania.example/api";
            }

            // token placeholder → null
            if (localConfig.ServerApiToken != null && localConfig.ServerApiToken.Contains("YOUR_"))
            {
                // A token containing YOUR_ is treated as an unfilled template value and dropped,
                // so the getter falls back to null instead of the template text.
                localConfig.ServerApiToken = null;
            }

            // Trailing slashes are trimmed because FetchApiKeysFromServerAsync appends
            // /get_api_keys.php; a URL ending in /api/ would otherwise yield a double slash. The
            // token assignment goes through the setter into _localToken.
            var config = new ApiConfig
            {
                ServerApiUrl = localConfig.ServerApiUrl?.TrimEnd('/'),
                ServerApiToken = localConfig.ServerApiToken
            };

            // prévalide l'URL serveur (format) pour lever une erreur claire
            if (!Uri.TryCreate(config.ServerApiUrl, UriKind.Absolute, out var serverUri) ||
                (serverUri.Scheme != Uri.UriSchemeHttp && serverUri.Scheme != Uri.UriSchemeHttps))
            {
                // Reached for relative paths, unparsable text or schemes such as ftp; the message
                // quotes the URL as configured.
                throw new Exception($"URL du serveur invalide : {config.ServerApiUrl}");
            }

            return config;
        }

        /// <summary>
        /// charge la configuration complète :
        /// - lit apiconfig.json pour l'URL du serveur et le token
        /// - interroge le serveur pour récupérer les clés API (Deepgram, Anthropic, OpenAI)
        /// </summary>
        public static ApiConfig Load()
        {
            // charger configuration locale
            ApiConfig config = LoadLocal();

            // les clés API viennent toujours du serveur cydania
            config.FetchApiKeys();

            // Both steps may throw, so the caller gets either a config with the fetched keys set
            // or an exception; Validate is not called here.
            return config;
        }

        /// <summary>
        /// récupère les clés API depuis le serveur
        /// </summary>
        public void FetchApiKeys()
        {
            // Blocks the calling thread until the request finishes; the awaits inside use
            // ConfigureAwait(false), so their continuations do not need the caller's
            // synchronization context. Wait wraps failures in AggregateException, and rethrowing
            // the inner one gives callers the descriptive message built below.
            try
            {
                // attendre la fin de l'opération (appel synchrone)
                FetchApiKeysFromServerAsync().Wait();
            }
            catch (AggregateException ae)
            {
                // remonter l'exception interne pour une erreur plus propre
                throw ae.InnerException ?? ae;
            }
        }

        /// <summary>
        /// version asynchrone de la récupération des clés API
        /// </summary>
        private async System.Threading.Tasks.Task FetchApiKeysFromServerAsync()
        {
            // créer un nouveau client HTTP avec timeout
            using (var httpClient = new HttpClient())
            {
                // Each fetch creates and disposes its own client, separate from the static client
                // in ApiClient.
                httpClient.Timeout = TimeSpan.FromSeconds(30);

                // préparer la requête
                var url = ServerApiUrl + "/get_api_keys.php";
                // ServerApiToken is read through the property at this moment, so the header
                // carries whichever token the getter resolves now.
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("X-API-Token", ServerApiToken);
                request.Headers.Add("User-Agent", "cydania-desktop/1.0");

                HttpResponseMessage response;
                string responseBody;

                try
                {
                    // envoyer la requête
                    response = await httpClient.SendAsync(request).ConfigureAwait(false);
                }
                catch (HttpRequestException ex)
                {
                    // Rewraps network failures so the user sees the URL that was tried and what to
                    // check.
                    throw new Exception(
                        $"impossible de contacter le serveur {url}\n\n" +
                        $"erreur réseau : {ex.Message}\n\n" +
                        $"vérifiez :\n" +
                        $"• votre connexion internet\n" +
                        $"• que l'URL du serveur est correcte dans apiconfig.json\n" +
                        $"• que le serveur est accessible depuis votre réseau"
                    );
                }
                catch (TaskCanceledException)
                {
                    // HttpClient reports its 30-second Timeout as TaskCanceledException; the
                    // message quotes the same limit.
                    throw new Exception(
                        $"timeout lors de la connexion au serveur {url}\n\n" +
                        $"le serveur met trop de temps à répondre (>30s)"
                    );
                }

                // vérifier le code de réponse HTTP
                if (!response.IsSuccessStatusCode)
                {
                    // The error body is read only to build a message; the status code itself is
                    // shown as well.
                    var errorContent = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    
                    // Essayer de parser le JSON d'erreur
                    string errorMessage = errorContent;
                    try
                    {
                        var errorJson = Newtonsoft.Json.Linq.JObject.Parse(errorContent);
                        // If the body is a JSON object with an error field, that text is shown; a
                        // plain-text or HTML body, or one without error, is shown as is.
                        errorMessage = errorJson["error"]?.ToString() ?? errorContent;
                    }
                    catch
                    {
                        // Si le parsing échoue, utiliser le texte brut
                    }

                    throw new Exception(
                        $"erreur serveur ({response.StatusCode})\n\n" +
                        $"{errorMessage}\n\n" +
                        $"vérifiez :\n" +
                        $"• que votre token API est valide (contactez l'administrateur)\n" +
                        $"• que votre compte est actif"
                    );
                }

                // lire la réponse JSON
                responseBody = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                // JObject.Parse throws Newtonsoft's JsonReaderException for non-JSON bodies, which
                // the JsonException catch turns into a readable message; the plain Exceptions
                // thrown inside this try pass through unchanged.
                try
                {
                    // parser le JSON
                    var json = Newtonsoft.Json.Linq.JObject.Parse(responseBody);

                    // vérifier le champ success
                    if (json["success"]?.ToString().ToLower() != "true")
                    {
                        // Reached when success is missing, false, or anything other than a boolean
                        // or string true; a JSON true prints as True and is lower-cased before the
                        // comparison.
                        var errorMessage = json["error"]?.ToString() ?? "erreur inconnue";
                        throw new Exception($"échec récupération des clés API : {errorMessage}");
                    }

                    // extraire les clés du champ data.keys
                    var data = json["data"]?["keys"];
                    // Keys must sit under data.keys; a reply with success true but no such object
                    // fails here rather than leaving every key null.
                    if (data == null)
                    {
                        throw new Exception("le serveur n'a pas retourné les clés API");
                    }

                    // stocker les clés récupérées
                    DeepgramApiKey = data["DeepgramApiKey"]?.ToString();
                    // Each key is optional here: a missing one stays null and is caught later by
                    // Validate if required, except that B2Endpoint falls back to a default
                    // endpoint and B2CdnUrl to empty, which the property comment equates with
                    // direct B2 access.
                    AnthropicApiKey = data["AnthropicApiKey"]?.ToString();
                    OpenAiApiKey = data["OpenAiApiKey"]?.ToString();
                    B2KeyId = data["B2KeyId"]?.ToString();
                    B2ApplicationKey = data["B2ApplicationKey"]?.ToString();
                    B2BucketName = data["B2BucketName"]?.ToString();
                    B2Endpoint = data["B2Endpoint"]?.ToString() ?? "s3.eu-central-003.backblazeb2.com";
                    B2CdnUrl = data["B2CdnUrl"]?.ToString() ?? "";
                    TranscriptionProvider = data["TranscriptionProvider"]?.ToString();
                    MistralApiKey = data["MistralApiKey"]?.ToString();
                }
                catch (JsonException ex)
                {
                    throw new Exception(
                        $"réponse serveur invalide (pas du JSON) : {ex.Message}"
                    );
                }
            }
        }

        /// <summary>
        /// valide que la configuration est correcte et complète
        /// </summary>
        public void Validate()
        {
            // vérifier les clés API (doivent avoir été récupérées depuis le serveur)
            if (string.IsNullOrWhiteSpace(DeepgramApiKey) || DeepgramApiKey.Contains("YOUR_"))
            {
                // Checks run in a fixed order and stop at the first failure, so the message names
                // only the first missing item. The three AI keys are required whatever the
                // transcription provider, and YOUR_ anywhere in a value counts as an unfilled
                // template.
                throw new Exception(
                    "clé Deepgram manquante ou invalide.\n" +
                    "contactez l'administrateur du serveur pour configurer les clés API"
                );
            }

            if (string.IsNullOrWhiteSpace(AnthropicApiKey) || AnthropicApiKey.Contains("YOUR_"))
            {
                throw new Exception(
                    "clé Anthropic (Claude) manquante ou invalide.\n" +
                    "contactez l'administrateur du serveur pour configurer les clés API"
                );
            }

            if (string.IsNullOrWhiteSpace(OpenAiApiKey) || OpenAiApiKey.Contains("YOUR_"))
            {
                throw new Exception(
                    "clé OpenAI manquante ou invalide.\n" +
                    "contactez l'administrateur du serveur pour configurer les clés API"
                );
            }

            // clé Mistral : requise seulement si le moteur Voxtral est sélectionné
            var provider = (TranscriptionProvider ?? "deepgram").Trim().ToLowerInvariant();
            // The provider is trimmed and lower-cased, with null read as deepgram, so " Voxtral "
            // and "mistral" both require the Mistral key, while any other value, including an
            // unknown name, skips this check.
            if (provider == "voxtral" || provider == "mistral")
            {
                if (string.IsNullOrWhiteSpace(MistralApiKey) || MistralApiKey.Contains("YOUR_"))
                {
                    throw new Exception(
                        "moteur Voxtral sélectionné mais clé Mistral manquante ou invalide.\n" +
                        "contactez l'administrateur du serveur pour configurer la clé API"
                    );
                }
            }

            // vérifier URL du serveur
            if (string.IsNullOrWhiteSpace(ServerApiUrl))
            {
                // Only emptiness is checked; the URL format was already checked by LoadLocal.
                throw new Exception("URL du serveur API manquante");
            }

            // vérifier token API de session
            if (string.IsNullOrWhiteSpace(ServerApiToken) || ServerApiToken.Contains("YOUR_"))
            {
                // ServerApiToken goes through the getter chain here, so this passes if the
                // session, stored credentials or file supplies a usable token.
                throw new Exception(
                    "aucun accès au serveur cydania pour ce poste.\n" +
                    "déconnectez-vous puis reconnectez-vous (menu de l'icône cydania), " +
                    "ou écrivez à support@cydania.example");
            }

            // valider B2 si configuré
            if (!string.IsNullOrWhiteSpace(B2KeyId) && !B2KeyId.Contains("YOUR_"))
            {
                // B2 is optional: a blank or template key ID skips this block, but once an ID is
                // set the application key and bucket name must be present too. The endpoint check
                // fails only if the server sent an empty string, because a missing endpoint was
                // defaulted during the fetch.
                if (string.IsNullOrWhiteSpace(B2ApplicationKey) || B2ApplicationKey.Contains("YOUR_"))
                {
                    throw new Exception("Application Key Backblaze B2 manquant");
                }

                if (string.IsNullOrWhiteSpace(B2BucketName) || B2BucketName.Contains("YOUR_"))
                {
                    throw new Exception("Nom du bucket Backblaze B2 manquant");
                }

                if (string.IsNullOrWhiteSpace(B2Endpoint) || B2Endpoint.Contains("YOUR_"))
                {
                    throw new Exception("Endpoint Backblaze B2 manquant");
                }
            }
        }

        /// <summary>
        /// ouvre le fichier de configuration avec l'application par défaut
        /// </summary>
        public static void OpenConfigFile()
        {
            // Does nothing when the file is absent; otherwise the shell opens it with whichever
            // application is associated with .json files.
            string configPath = Path.Combine(Application.StartupPath, CONFIG_FILE);
            
            if (File.Exists(configPath))
            {
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = configPath,
                    UseShellExecute = true
                });
            }
        }
    }
}
