/*
 * Reports each external API call to the server's usage-logging endpoint and offers static helpers
 * that turn minutes or token counts into a cost figure to send along. An instance is bound to one
 * server URL and token. LogApiCall posts a snake_case JSON record and never throws or returns a
 * result, so callers may await it or let it run without affecting their own flow.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;


namespace OBSController
{
    /// <summary>
    /// Logger pour suivre l'utilisation des API (Deepgram, Claude, OpenAI)
    /// </summary>
    public class ApiUsageLogger
    {
        private readonly string serverUrl;
        private readonly string apiToken;
        /// <summary>
        /// Each logger owns its own client with a 10-second timeout, separate from the other
        /// clients in the app.
        /// </summary>
        private readonly HttpClient httpClient;

        public ApiUsageLogger(string serverUrl, string apiToken)
        {
            // Trimmed so the endpoint path can be appended with a single slash; a null URL stays
            // null and makes LogApiCall a no-op.
            this.serverUrl = serverUrl?.TrimEnd('/');
            this.apiToken = apiToken;
            
            // Créer un client HTTP avec timeout court pour ne pas bloquer l'app
            this.httpClient = new HttpClient();
            this.httpClient.Timeout = TimeSpan.FromSeconds(10);
        }

        /// <summary>
        /// Enregistre un appel API
        /// </summary>
        public async Task LogApiCall(
            string apiName,
            string operation,
            string status,
            int inputTokens = 0,
            int outputTokens = 0,
            decimal audioDurationMinutes = 0,
            decimal durationSeconds = 0,
            decimal costEur = 0,
            string errorMessage = null,
            object metadata = null)
        {
            // Si pas configuré, ne rien faire
            if (string.IsNullOrWhiteSpace(serverUrl) || string.IsNullOrWhiteSpace(apiToken))
            {
                // A blank URL or token means logging is off: nothing is sent and no error is
                // reported.
                return;
            }

            try
            {
                // The token travels inside the JSON body, not as a header as in ApiConfig's key
                // fetch.
                var payload = new
                {
                    api_token = apiToken,
                    api_name = apiName,
                    operation = operation,
                    status = status,
                    input_tokens = inputTokens,
                    output_tokens = outputTokens,
                    audio_duration_minutes = audioDurationMinutes,
                    duration_seconds = durationSeconds,
                    cost_eur = costEur,
                    error_message = errorMessage,
                    metadata = metadata != null ? JsonConvert.SerializeObject(metadata) : null
                };

                // metadata was serialized on its own above, so it arrives as a JSON string inside
                // the record rather than as a nested object.
                var json = JsonConvert.SerializeObject(payload);
                var content = new StringContent(json, Encoding.UTF8, "application/json");

                var url = $"{serverUrl}/log_api_usage.php";
                
                // Envoi asynchrone
                await httpClient.PostAsync(url, content).ConfigureAwait(false);
                
                // On ignore la réponse (pas besoin de confirmation)
            }
            catch (TaskCanceledException)
            {
                // Timeout : on ignore silencieusement (ne pas bloquer l'app)
            }
            catch (HttpRequestException)
            {
                // Erreur réseau : on ignore silencieusement
            }
            catch (Exception)
            {
                // Autre erreur : on ignore silencieusement
            }
        }

        /// <summary>
        /// Calcule le coût d'un service selon la quantité consommée
        /// </summary>
        public static decimal CalculateCost(string service, decimal quantity)
        {
            // Each rate is a fixed decimal multiplier, per minute for the audio services and per
            // thousand tokens for the rest; an unknown service name returns 0 instead of throwing.
            switch (service)
            {
                case "deepgram_minute":
                    // Example: 90 minutes give 90 × 0.0025 = 0.225.
                    return quantity * 0.0025m;
                case "voxtral_minute":
                    return quantity * 0.0028m;
                case "claude_input_1k":
                    // Divides before multiplying: 12,000 input tokens give 12 × 0.003 = 0.036,
                    // kept exact by decimal arithmetic.
                    return quantity / 1000m * 0.003m;
                case "claude_output_1k":
                    return quantity / 1000m * 0.015m;
                case "openai_embed_1k":
                    return quantity / 1000m * 0.0001m;
                default:
                    return 0m;
            }
        }

        /// <summary>
        /// Calcule le coût Deepgram en fonction de la durée
        /// </summary>
        public static decimal CalculateDeepgramCost(decimal minutes)
        {
            return CalculateCost("deepgram_minute", minutes);
        }

        /// <summary>
        /// Calcule le coût Voxtral en fonction de la durée
        /// </summary>
        public static decimal CalculateVoxtralCost(decimal minutes)
        {
            return CalculateCost("voxtral_minute", minutes);
        }

        /// <summary>
        /// Calcule le coût Claude en fonction des tokens
        /// </summary>
        public static decimal CalculateClaudeCost(int inputTokens, int outputTokens)
        {
            // Adds both rates: 12,000 input and 2,000 output tokens give 0.036 + 0.03 = 0.066.
            return CalculateCost("claude_input_1k", inputTokens) + CalculateCost("claude_output_1k", outputTokens);
        }

        /// <summary>
        /// Calcule le coût OpenAI en fonction des tokens
        /// </summary>
        public static decimal CalculateOpenAICost(int tokens)
        {
            // Example: 50,000 tokens give 50 × 0.0001 = 0.005.
            return CalculateCost("openai_embed_1k", tokens);
        }
    }
}
