/*
 * Sends a WAV file to the Deepgram pre-recorded transcription endpoint and returns the raw JSON.
 * The request uses the nova-2 model in French with punctuation and smart formatting. Duration,
 * billed minutes and cost are logged through an optional ApiUsageLogger. ExtractPlainText then
 * reads the text out of that JSON, so callers can keep the full response for word timings and
 * still get plain text.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OBSController
{
    /// <summary>
    /// Transcription audio via Deepgram (pré-enregistré, français, horodatage par mot)
    /// </summary>
    public class DeepgramClient
    {
        private const string DEEPGRAM_URL = "https://api.deepgram.com/v1/listen?model=nova-2&language=fr&punctuate=true&smart_format=true";

        private readonly string apiKey;
        private readonly HttpClient httpClient;
        private readonly ApiUsageLogger? logger;

        public DeepgramClient(string apiKey, ApiUsageLogger? logger = null)
        {
            this.apiKey = apiKey;
            this.logger = logger;
            httpClient = new HttpClient();
            // Every request carries the key as "Authorization: Token <key>"; the 30 minute timeout
            // leaves room for long recordings.
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Token", apiKey);
            httpClient.Timeout = TimeSpan.FromMinutes(30);
        }

        /// <summary>
        /// Envoie le WAV à Deepgram et rend sa réponse JSON telle quelle
        /// (results.channels[0].alternatives[0].words[] avec word/start/end)
        /// </summary>
        public async Task<string> TranscribeAudio(string wavPath, Action<string, int>? progressCallback = null)
        {
            if (!File.Exists(wavPath))
                throw new FileNotFoundException("fichier audio introuvable : " + wavPath);

            progressCallback?.Invoke("envoi de l'audio à Deepgram...", 0);
            var sw = Stopwatch.StartNew();

            HttpResponseMessage response;
            string body;
            // The file is streamed rather than loaded into memory, and the response body is read
            // before the stream is disposed.
            using (var stream = File.OpenRead(wavPath))
            {
                var content = new StreamContent(stream);
                content.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                response = await httpClient.PostAsync(DEEPGRAM_URL, content).ConfigureAwait(false);
                body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
            }
            sw.Stop();

            if (!response.IsSuccessStatusCode)
            {
                // Failure logging is best effort: exceptions from the logger are swallowed, so the
                // Deepgram error thrown below is the one the caller sees.
                if (logger != null)
                {
                    try
                    {
                        await logger.LogApiCall("deepgram", "transcribe", "error",
                            0, 0, 0m, (decimal)sw.Elapsed.TotalSeconds, 0m,
                            $"{response.StatusCode}: {body}", new { model = "nova-2", language = "fr" }).ConfigureAwait(false);
                    }
                    catch { }
                }
                throw new Exception($"erreur Deepgram ({response.StatusCode}) :\n{body}\n\nvérifiez votre clé API Deepgram");
            }

            if (logger != null)
            {
                try
                {
                    // Billed minutes come from metadata.duration in seconds, so 90 seconds gives
                    // 1.5 minutes, and a missing field counts as 0. A body that cannot be parsed
                    // throws into the swallowing catch, so no log entry is written but the body is
                    // still returned.
                    double seconds = JObject.Parse(body)["metadata"]?["duration"]?.Value<double>() ?? 0;
                    decimal minutes = (decimal)(seconds / 60.0);
                    await logger.LogApiCall("deepgram", "transcribe", "success",
                        0, 0, minutes, (decimal)sw.Elapsed.TotalSeconds,
                        ApiUsageLogger.CalculateDeepgramCost(minutes), null,
                        new { model = "nova-2", language = "fr" }).ConfigureAwait(false);
                }
                catch { }
            }

            progressCallback?.Invoke("transcription terminée !", 100);
            return body;
        }

        /// <summary>
        /// Texte du transcript d'une réponse au format Deepgram
        /// </summary>
        public static string ExtractPlainText(string deepgramJson)
        {
            // Takes the first alternative of the first channel. Null-conditional access makes a
            // missing level yield an empty string instead of an exception, but invalid JSON still
            // throws.
            var alternative = JObject.Parse(deepgramJson)["results"]?["channels"]?[0]?["alternatives"]?[0];
            string text = alternative?["transcript"]?.ToString();
            // When the transcript is empty, the words are joined with spaces, using
            // punctuated_word for each entry when present and word otherwise.
            if (string.IsNullOrWhiteSpace(text) && alternative?["words"] is JArray words)
                text = string.Join(" ", words.Select(w => w["punctuated_word"] ?? w["word"]));
            return text?.Trim() ?? "";
        }
    }
}
