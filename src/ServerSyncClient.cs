/*
 * Uploads a finished analysis to the server in two stages over one shared HttpClient. First comes
 * a gzip-compressed POST carrying the transcript and summary, which returns a transcript id. Then
 * the embedded chunks are posted as JSON in batches of 50 against that id. Every POST goes through
 * SendWithRetryAsync, which rebuilds the request from a factory on each attempt and retries
 * network errors, timeouts and 5xx responses. If a chunk batch still fails, SyncAnalysisResults
 * asks a status endpoint how many chunks the server holds and treats the upload as complete when
 * all of them arrived.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Security;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OBSController
{
    /// <summary>
    /// Client pour synchroniser les résultats d'analyse avec le serveur CydaNia
    /// </summary>
    public class ServerSyncClient
    {
        private readonly string apiUrl;
        private readonly string apiToken;
        /// <summary>
        /// Created once per instance and reused for every request, so the timeout, size limit and
        /// default headers set in the constructor apply to all calls.
        /// </summary>
        private readonly HttpClient httpClient;

        public ServerSyncClient(string apiUrl, string apiToken)
        {
            // Removing trailing slashes lets endpoint names be appended as "/name.php" without a
            // double slash; a null apiUrl throws here.
            this.apiUrl = apiUrl.TrimEnd('/');
            this.apiToken = apiToken;
            
            // Configurer le client HTTP
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                MaxAutomaticRedirections = 5
            };
            
            httpClient = new HttpClient(handler);
            // The timeout applies per attempt, so with three attempts one POST can run for about
            // an hour, plus the retry waits, before it finally fails.
            httpClient.Timeout = TimeSpan.FromMinutes(20); // Timeout long pour gros fichiers
            // A response body larger than 100 MB makes the send fail instead of being buffered.
            httpClient.MaxResponseContentBufferSize = 100 * 1024 * 1024; // 100 MB
            
            // Configurer les headers communs
            httpClient.DefaultRequestHeaders.UserAgent.ParseAdd("cydania-desktop/1.0");
            httpClient.DefaultRequestHeaders.Accept.Clear();
            // Accept is cleared and then set, so every request asks for JSON only.
            httpClient.DefaultRequestHeaders.Accept.Add(new System.Net.Http.Headers.MediaTypeWithQualityHeaderValue("application/json"));
        }

        /// <summary>
        /// Synchroniser les résultats d'analyse (transcript + résumé + vectorisation)
        /// </summary>
        public async Task<int> SyncAnalysisResults(AnalysisData data, Action<string> progressCallback = null)
        {
            // Checked before anything is sent, so a null argument never reaches the server.
            if (data == null)
                throw new ArgumentNullException(nameof(data));

            // 1. Synchroniser transcript + résumé
            progressCallback?.Invoke("Synchronisation du transcript et du sommaire...");
            // This call sits outside the try below, so a failure here propagates unchanged;
            // without a transcript id there is nothing to check on the server.
            int transcriptId = await SyncTranscriptAndSummary(data);

            // 2. Synchroniser chunks par batches (50 par batch)
            progressCallback?.Invoke($"Synchronisation de {data.Chunks.Count} segments par batches...");
            int batchSize = 50;
            // For example, 120 chunks give ceil(2.4) = 3 batches of 50, 50 and 20; with no chunks
            // the count is 0 and the loop sends nothing.
            int totalBatches = (int)Math.Ceiling((double)data.Chunks.Count / batchSize);

            // si une requête de chunks coupe la connexion (502 après gros upload de transcript,
            // erreur TLS) alors qu'elle a quand même réussi côté serveur, on ne veut pas tout
            // recommencer ni afficher une erreur trompeuse : on vérifie si les chunks sont bien
            // tous arrivés, et si oui on considère la synchro terminée
            try
            {
                for (int batchIndex = 0; batchIndex < totalBatches; batchIndex++)
                {
                    // Batches are sent strictly one after another. The server-side indices are
                    // computed as batchIndex * 50 in SyncChunksBatch, so batchSize must stay equal
                    // to that 50.
                    var batch = data.Chunks.Skip(batchIndex * batchSize).Take(batchSize).ToList();
                    
                    progressCallback?.Invoke($"Batch {batchIndex + 1}/{totalBatches} ({batch.Count} segments)...");
                    
                    await SyncChunksBatch(transcriptId, batchIndex, totalBatches, batch);
                }
            }
            catch (Exception)
            {
                progressCallback?.Invoke("vérification de l'état du serveur...");
                // Returns -1 whenever the count cannot be obtained, which fails the test below and
                // leads to the original batch error being rethrown.
                int received = await TryGetServerChunkCount(transcriptId);
                // Greater-or-equal also accepts a server count above this upload's chunk total.
                if (data.Chunks.Count > 0 && received >= data.Chunks.Count)
                {
                    // le serveur a bien reçu tous les chunks, l'erreur réseau venait du retour
                    progressCallback?.Invoke("synchronisation terminée (état serveur vérifié) !");
                    return transcriptId;
                }
                // A bare throw rethrows the original batch exception with its stack trace intact.
                throw;
            }

            progressCallback?.Invoke("synchronisation terminée !");
            return transcriptId;
        }

        /// <summary>
        /// Synchroniser transcript + résumé
        /// </summary>
        private async Task<int> SyncTranscriptAndSummary(AnalysisData data)
        {
            string url = apiUrl + "/sync_transcript.php";
            
            // Préparer le payload
            var payload = new
            {
                jour_formation_id = data.JourFormationId,
                transcript_json = data.TranscriptJson,
                transcript_text = data.TranscriptText,
                summary_json = data.SummaryJson,
                chunks_count = data.Chunks.Count,
                video_url = data.VideoUrl,
                recording_type = data.RecordingType
            };

            // Serialized and compressed only once; every retry resends the same byte array.
            string jsonPayload = JsonConvert.SerializeObject(payload);
            
            // Compresser le payload avec gzip
            byte[] compressedData = CompressGzip(jsonPayload);

            // la requête doit être recréée à chaque tentative (HttpContent ne peut
            // être envoyé qu'une fois), d'où les factories
            Func<HttpRequestMessage> createRequest = () =>
            {
                var content = new ByteArrayContent(compressedData);
                content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                // The body is binary gzip rather than readable JSON, and this custom header marks
                // it as gzip-compressed JSON for the endpoint.
                content.Headers.Add("X-Compressed-Json", "gzip");
                
                return new HttpRequestMessage(HttpMethod.Post, url)
                {
                    Headers = { { "X-API-Token", apiToken } },
                    Content = content
                };
            };

            HttpResponseMessage response;
            try
            {
                // After the final attempt a 5xx response is returned rather than thrown, so the
                // status check below also handles that case.
                response = await SendWithRetryAsync(createRequest);
            }
            catch (HttpRequestException httpEx)
            {
                string debugInfo = $"impossible de contacter le serveur {url}\n\n" +
                    $"erreur réseau : {httpEx.Message}\n\n" +
                    $"vérifiez votre connexion internet et que le serveur est accessible";
                // The inner exception is dropped; only its message goes into the text shown to the
                // user.
                throw new Exception(debugInfo);
            }
            catch (TaskCanceledException)
            {
                // HttpClient reports its own 20-minute timeout as TaskCanceledException, which is
                // why that type maps to a timeout message.
                throw new Exception($"timeout lors de la connexion au serveur {url}\n\n" +
                    $"le serveur met trop de temps à répondre (>20min)\n\n" +
                    $"cela peut arriver avec de très gros fichiers JSON de transcription");
            }

            if (!response.IsSuccessStatusCode)
            {
                string errorContent = await response.Content.ReadAsStringAsync();
                
                // Détecter si c'est une page HTML d'erreur
                string cleanError = errorContent;
                // An HTML body is treated as a web server error page and replaced by a short note,
                // so the whole page is not dumped into the error message.
                if (errorContent.Contains("<html") || errorContent.Contains("<!DOCTYPE"))
                {
                    cleanError = "(réponse HTML - erreur du serveur web)\n\n" +
                        "l'erreur provient du serveur web avant même d'atteindre l'API PHP";
                }
                
                string debugInfo = $"erreur serveur ({response.StatusCode})\n" +
                    $"URL appelée : {url}\n\n" +
                    $"{cleanError}\n\n" +
                    $"vérifiez :\n" +
                    $"• que l'URL du serveur est correcte dans apiconfig.json\n" +
                    $"• que le serveur est accessible depuis votre réseau\n" +
                    $"• que le token API est valide";
                
                throw new Exception(debugInfo);
            }

            string responseJson = await response.Content.ReadAsStringAsync();
            
            try
            {
                var result = JObject.Parse(responseJson);
                
                // Compares as lowercase text, so both a JSON true, which JToken prints as "True",
                // and the string "true" pass; a missing success field fails.
                if (result["success"]?.ToString().ToLower() != "true")
                {
                    string error = result["error"]?.ToString() ?? "erreur inconnue";
                    throw new Exception($"échec synchronisation : {error}");
                }

                // A missing id becomes 0, which is rejected because the chunk batches need a real
                // id to attach to.
                int transcriptId = result["transcript_id"]?.Value<int>() ?? 0;
                if (transcriptId == 0)
                {
                    throw new Exception("le serveur n'a pas retourné d'ID de transcript");
                }

                return transcriptId;
            }
            catch (JsonException jsonEx)
            {
                // Only JSON parse errors land here; the exceptions thrown above for success false
                // or a missing id are not JsonException and pass straight through.
                throw new Exception($"réponse serveur invalide (pas du JSON) : {jsonEx.Message}\nContenu : {responseJson}");
            }
        }

        /// <summary>
        /// Synchroniser un batch de chunks vectorisés
        /// </summary>
        private async Task SyncChunksBatch(int transcriptId, int batchIndex, int totalBatches, List<EmbeddingResult> chunks)
        {
            string url = apiUrl + "/sync_chunks.php";

            // chunk_index counts across the whole upload, so item 5 of the third batch (batchIndex
            // 2) gets 2 * 50 + 5 = 105. chunk_tokens is a count of space-separated words, so "a  b
            // c" gives 3, and each embedding is sent as a JSON string nested inside the payload.
            var payload = new
            {
                transcript_id = transcriptId,
                batch_index = batchIndex,
                batch_total = totalBatches,
                chunks = chunks.Select((c, idx) => new
                {
                    chunk_index = batchIndex * 50 + idx,
                    chunk_start = c.StartTime,
                    chunk_end = c.EndTime,
                    chunk_text = c.Text,
                    chunk_tokens = c.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length,
                    embedding_json = JsonConvert.SerializeObject(c.Embedding)
                }).ToList()
            };

            // sérialiser une seule fois pour rejouer facilement le même JSON à chaque retry
            string jsonPayload = JsonConvert.SerializeObject(payload);

            // A new request and a new StringContent are built for every attempt, both from the
            // same serialized string.
            Func<HttpRequestMessage> createRequest = () => new HttpRequestMessage(HttpMethod.Post, url)
            {
                Headers = { { "X-API-Token", apiToken } },
                Content = CreateJsonContent(jsonPayload)
            };

            HttpResponseMessage response;
            try
            {
                response = await SendWithRetryAsync(createRequest);
            }
            catch (HttpRequestException httpEx)
            {
                throw new Exception($"impossible de contacter le serveur {url}\n\nerreur réseau : {httpEx.Message}");
            }
            catch (TaskCanceledException)
            {
                throw new Exception($"timeout lors de la connexion au serveur {url}");
            }

            if (!response.IsSuccessStatusCode)
            {
                string errorContent = await response.Content.ReadAsStringAsync();
                // The raw response body is included here, whereas the transcript call replaces
                // HTML error pages with a short note.
                throw new Exception($"erreur serveur ({response.StatusCode}) lors de l'envoi du batch {batchIndex + 1}/{totalBatches}\n\n{errorContent}");
            }

            string responseJson = await response.Content.ReadAsStringAsync();
            
            try
            {
                var result = JObject.Parse(responseJson);
                
                if (result["success"]?.ToString().ToLower() != "true")
                {
                    string error = result["error"]?.ToString() ?? "erreur inconnue";
                    throw new Exception($"échec synchronisation batch {batchIndex + 1} : {error}");
                }
            }
            catch (JsonException jsonEx)
            {
                throw new Exception($"réponse serveur invalide pour batch {batchIndex + 1} : {jsonEx.Message}");
            }
        }

        /// <summary>
        /// Exécute une requête HTTP avec retry automatique et backoff croissant.
        /// Réessaie sur les erreurs réseau (HttpRequestException, timeout) et les
        /// réponses 5xx (502/503/504 transitoires, ex: coupure après gros upload).
        /// Ne réessaie pas sur les erreurs 4xx (problème de la requête lui-même).
        /// </summary>
        private async Task<HttpResponseMessage> SendWithRetryAsync(Func<HttpRequestMessage> requestFactory, int maxAttempts = 3)
        {
            Exception lastError = null;

            // Attempts run from 1 to maxAttempts. With the default of 3, the waits are 2 s after
            // the first attempt and 4 s after the second, so the 6 s delay is reached only when
            // maxAttempts is larger.
            for (int attempt = 1; attempt <= maxAttempts; attempt++)
            {
                try
                {
                    var request = requestFactory();
                    var response = await httpClient.SendAsync(request);

                    // réponse 5xx : serveur temporairement indisponible, on retente
                    if ((int)response.StatusCode >= 500 && attempt < maxAttempts)
                    {
                        // The discarded 5xx response is disposed before waiting. On the last
                        // attempt a 5xx falls through and is returned, while 2xx and 4xx responses
                        // are always returned at once.
                        response.Dispose();
                        await Task.Delay(RetryDelayMs(attempt));
                        continue;
                    }

                    return response;
                }
                catch (HttpRequestException ex)
                {
                    lastError = ex;
                    if (attempt >= maxAttempts)
                    {
                        // On the final attempt the original exception is rethrown unchanged, so
                        // callers can still catch it by its type.
                        throw;
                    }
                    await Task.Delay(RetryDelayMs(attempt));
                }
                catch (TaskCanceledException ex)
                {
                    // Catches HttpClient's timeout, which surfaces as TaskCanceledException, and
                    // retries it like a network error.
                    lastError = ex;
                    if (attempt >= maxAttempts)
                    {
                        throw;
                    }
                    await Task.Delay(RetryDelayMs(attempt));
                }
            }

            throw lastError ?? new Exception("échec après plusieurs tentatives");
        }

        private static int RetryDelayMs(int attempt)
        {
            // 2s, 4s, 6s — backoff linéaire suffisant pour des coupures transitoires
            return attempt * 2000;
        }

        /// <summary>
        /// Interroge le serveur pour savoir combien de chunks il a bien reçu de facto
        /// pour un transcript donné. Utilisé pour récupérer d'une erreur réseau
        /// ambiguë (502 / erreur TLS) survenue après que le serveur a déjà commencé
        /// à stocker les données.
        /// </summary>
        private async Task<int> TryGetServerChunkCount(int transcriptId)
        {
            try
            {
                // A single GET with no retry, since a failed check only means the original error
                // gets reported.
                string url = $"{apiUrl}/sync_status.php?transcript_id={transcriptId}";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("X-API-Token", apiToken);

                var response = await httpClient.SendAsync(request);
                if (!response.IsSuccessStatusCode)
                {
                    // -1 stands for an unknown count and stays distinct from a real count of 0.
                    return -1;
                }

                string json = await response.Content.ReadAsStringAsync();
                var result = JObject.Parse(json);
                if (result["success"]?.ToString().ToLower() != "true")
                {
                    return -1;
                }

                // A missing chunks_count also maps to -1.
                return result["chunks_count"]?.Value<int>() ?? -1;
            }
            catch
            {
                return -1; // impossible de vérifier (pas grave : on renvoie l'erreur d'origine)
            }
        }

        /// <summary>
        /// Créer un contenu JSON avec attention au BOM UTF-8
        /// </summary>
        private StringContent CreateJsonContent(string jsonPayload)
        {
            // UTF-8 sans BOM pour éviter les problèmes de parsing
            return new StringContent(
                jsonPayload, 
                System.Text.Encoding.UTF8, // Encoding.UTF8 sans BOM dans .NET
                "application/json"
            );
        }

        /// <summary>
        /// Compresser une chaîne en gzip et retourner les bytes compressés
        /// </summary>
        internal static byte[] CompressGzip(string data)
        {
            byte[] dataBytes = Encoding.UTF8.GetBytes(data);
            
            using (var compressedStream = new MemoryStream())
            {
                using (var gzipStream = new GZipStream(compressedStream, CompressionLevel.Optimal))
                {
                    gzipStream.Write(dataBytes, 0, dataBytes.Length);
                }
                
                // ToArray is called only after the GZipStream using block closes, because
                // disposing the gzip stream writes its final block and footer; reading any earlier
                // would give a truncated archive.
                return compressedStream.ToArray();
            }
        }

        /// <summary>
        /// Tester la connexion au serveur
        /// </summary>
        public async Task<bool> TestConnection()
        {
            try
            {
                // Returns true only for a 2xx status; any exception, including a timeout or a
                // malformed URL, gives false rather than propagating.
                string url = $"{apiUrl}/ping.php";
                var request = new HttpRequestMessage(HttpMethod.Get, url);
                request.Headers.Add("X-API-Token", apiToken);

                var response = await httpClient.SendAsync(request);
                
                string content = await response.Content.ReadAsStringAsync();
                
                return response.IsSuccessStatusCode;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }

    /// <summary>
    /// Données d'analyse à synchroniser
    /// </summary>
    public class AnalysisData
    {
        public string Mp4FilePath { get; set; }
        public int JourFormationId { get; set; }  // ID du jour de formation
        public int FormationId { get; set; }
        public int JourNumero { get; set; }       // Numéro du jour (pour info)
        public string TranscriptJson { get; set; }
        public string TranscriptText { get; set; }
        public string SummaryJson { get; set; }
        public List<EmbeddingResult> Chunks { get; set; }
        public string VideoUrl { get; set; }      // URL de la vidéo uploadée sur S3
        /// <summary>
        /// Sent as recording_type along with the transcript, and stays "video" unless the caller
        /// changes it.
        /// </summary>
        public string RecordingType { get; set; } = "video"; // 'video' ou 'audio'

        public AnalysisData()
        {
            // Starts as an empty list, so Chunks.Count works in SyncAnalysisResults even when no
            // chunks were added.
            Chunks = new List<EmbeddingResult>();
        }
    }
}
