/*
 * Calls the OpenAI embeddings endpoint to turn timed text chunks into vectors and to find the
 * chunk whose text best matches a concept. GenerateEmbeddings sends the chunks in batches of 100,
 * pairs each returned vector with its chunk's id and times, and reports token totals, duration and
 * cost to an optional ApiUsageLogger. FindBestMatchingTimestamp embeds the concept through
 * GenerateSingleEmbedding, can narrow the candidates to a chunk-id range, and returns the start
 * time of the most cosine-similar chunk. All requests share one HttpClient carrying the bearer key
 * and a ten-minute timeout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace OBSController
{
    public class OpenAIClient
    {
        private readonly string apiKey;
        private readonly HttpClient httpClient;
        /// <summary>
        /// Optional: when it is null, GenerateEmbeddings skips every logging step.
        /// </summary>
        private readonly ApiUsageLogger logger;
        
        public OpenAIClient(string apiKey, ApiUsageLogger logger = null)
        {
            this.apiKey = apiKey;
            this.logger = logger;
            this.httpClient = new HttpClient();
            // The bearer header is set once on the shared client, so every later request carries
            // this key without setting it per call.
            this.httpClient.DefaultRequestHeaders.Authorization = 
                new AuthenticationHeaderValue("Bearer", apiKey);
			// Augmenter le timeout pour les gros contenus (10 minutes au lieu de 100 secondes)
			this.httpClient.Timeout = TimeSpan.FromMinutes(10);
        }
        
        /// <summary>
        /// Génère des embeddings pour une liste de chunks de texte
        /// </summary>
        /// <param name="chunks">Chunks de texte approximativement alignés</param>
        /// <returns>Liste des résultats d'embeddings</returns>
        public async Task<List<EmbeddingResult>> GenerateEmbeddings(List<TextChunk> chunks)
        {
            // Rejects a null or empty list before any request is made, so an empty input costs no
            // API call and writes no log entry.
            if (chunks == null || chunks.Count == 0)
                throw new ArgumentException("liste de chunks vide", nameof(chunks));
            
            var results = new List<EmbeddingResult>();
            // The start time measures the whole run across all batches, so every logged duration
            // includes the earlier batches.
            var overallStartTime = DateTime.Now;
            // Counts only batches that have already returned, so a failure logs the tokens used
            // before that failing batch.
            var totalTokens = 0;
            var totalChunks = chunks.Count;
            var batchesProcessed = 0;
            
            try
            {
                // Traitement par lots pour éviter les timeouts
                const int batchSize = 100;
                
                // Steps through the chunks 100 at a time. For 250 chunks this gives batches of
                // 100, 100 and 50, starting at indexes 0, 100 and 200.
                for (int i = 0; i < chunks.Count; i += batchSize)
                {
                    var batch = chunks.Skip(i).Take(batchSize).ToList();
                    // Only the text is sent; ids and times stay in the batch so they can be joined
                    // back to the vectors by position.
                    var texts = batch.Select(c => c.Text).ToList();
                    
                    // Préparer la requête
                    var requestData = new
                    {
                        model = "text-embedding-3-small",
                        input = texts,
                        encoding_format = "float"
                    };
                    
                    var json = JsonConvert.SerializeObject(requestData);
                    var content = new StringContent(json, Encoding.UTF8, "application/json");
                    
                    // Envoyer la requête
                    var response = await httpClient.PostAsync("https://api.openai.com/v1/embeddings", content);
                    
                    // On an HTTP error, the response body is read for the message, an error entry
                    // is logged, and the whole call stops; results already collected are
                    // discarded.
                    if (!response.IsSuccessStatusCode)
                    {
                        var error = await response.Content.ReadAsStringAsync();
                        
                        // Logger l'erreur si le logger est disponible
                        if (logger != null)
                        {
                            // A failure while logging is caught here, so the exception thrown
                            // below is still the OpenAI error.
                            try
                            {
                                var failDurationSeconds = (DateTime.Now - overallStartTime).TotalSeconds;
                                await logger.LogApiCall(
                                    apiName: "openai",
                                    operation: "embed",
                                    status: "error",
                                    inputTokens: totalTokens,
                                    outputTokens: 0,
                                    audioDurationMinutes: 0,
                                    durationSeconds: (decimal)failDurationSeconds,
                                    costEur: 0,
                                    errorMessage: $"{response.StatusCode}: {error}",
                                    metadata: new
                                    {
                                        model = "text-embedding-3-small",
                                        chunksProcessed = totalChunks,
                                        batchesProcessed = batchesProcessed,
                                        batchSize = batchSize
                                    }
                                ).ConfigureAwait(false);
                            }
                            catch
                            {
                                // Ignorer les erreurs de logging pour ne pas perturber le flux principal
                            }
                        }
                        
                        // The message starts with "erreur OpenAI". The outer catch checks for that
                        // text so it does not log this error a second time.
                        throw new Exception($"erreur OpenAI ({response.StatusCode}) :\n{error}\n\n" +
                                          $"vérifiez votre clé API et votre quota");
                    }
                    
                    // Parser la réponse
                    var responseContent = await response.Content.ReadAsStringAsync();
                    var jsonResult = JObject.Parse(responseContent);
                    
                    // Vérifier que 'data' existe
                    var dataArray = jsonResult["data"] as JArray;
                    // A missing or non-array "data" field aborts the run and is logged by the
                    // outer catch.
                    if (dataArray == null)
                        throw new Exception("réponse OpenAI invalide : champ 'data' manquant");
                    
                    // Récupérer l'usage (optionnel)
                    var usage = jsonResult["usage"];
                    if (usage != null)
                    {
                        // Adds total_tokens from each batch's usage block, counting 0 when it is
                        // absent. The sum is the input token count logged at the end.
                        var promptTokens = usage["total_tokens"]?.ToObject<int>() ?? 0;
                        totalTokens += promptTokens;
                    }
                    
                    batchesProcessed++;
                    
                    // Extraire les embeddings et les associer aux chunks
                    for (int j = 0; j < dataArray.Count; j++)
                    {
                        // The j-th returned item is paired with batch[j], so results follow the
                        // order of the chunks sent, and i + j gives the position in the full list.
                        var embeddingArray = dataArray[j]["embedding"] as JArray;
                        
                        if (embeddingArray == null)
                            throw new Exception($"embedding manquant pour le chunk {i + j}");
                        
                        // Each JSON number is converted to float, giving a vector of whatever
                        // length the model returns.
                        var embeddingVector = embeddingArray.Select(v => (float)v).ToArray();
                        
                        results.Add(new EmbeddingResult
                        {
                            ChunkId = batch[j].Id,
                            StartTime = batch[j].StartTime,
                            EndTime = batch[j].EndTime,
                            Text = batch[j].Text,
                            Embedding = embeddingVector
                        });
                    }
                }
                
                // Logger le succès avec tous les détails collectés pendant le traitement
                if (logger != null)
                {
                    try
                    {
                        var durationSeconds = (DateTime.Now - overallStartTime).TotalSeconds;
                        // Cost comes from the summed tokens only. It is computed after all batches
                        // finish, so a failed run logs a cost of 0.
                        var totalCost = ApiUsageLogger.CalculateOpenAICost(totalTokens);
                        
                        await logger.LogApiCall(
                            apiName: "openai",
                            operation: "embed",
                            status: "success",
                            inputTokens: totalTokens,
                            outputTokens: 0,
                            audioDurationMinutes: 0,
                            durationSeconds: (decimal)durationSeconds,
                            costEur: totalCost,
                            errorMessage: null,
                            metadata: new
                            {
                                model = "text-embedding-3-small",
                                chunksProcessed = totalChunks,
                                batchesProcessed = batchesProcessed,
                                batchSize = batchSize,
                                embeddingsGenerated = results.Count
                            }
                        ).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Ignorer les erreurs de logging pour ne pas perturber le flux principal
                    }
                }
                
                // Reached only if every batch succeeds, with one result per returned embedding.
                return results;
            }
            catch (Exception ex)
            {
                // Logger l'erreur si ce n'est pas déjà une erreur HTTP loggée
                if (logger != null && !ex.Message.Contains("erreur OpenAI"))
                {
                    try
                    {
                        var exceptionDurationSeconds = (DateTime.Now - overallStartTime).TotalSeconds;
                        // The literal 100 matches batchSize, which is declared inside the try and
                        // cannot be used in this catch.
                        await logger.LogApiCall(
                            apiName: "openai",
                            operation: "embed",
                            status: "error",
                            inputTokens: totalTokens,
                            outputTokens: 0,
                            audioDurationMinutes: 0,
                            durationSeconds: (decimal)exceptionDurationSeconds,
                            costEur: 0,
                            errorMessage: ex.Message,
                            metadata: new
                            {
                                model = "text-embedding-3-small",
                                chunksProcessed = totalChunks,
                                batchesProcessed = batchesProcessed,
                                batchSize = 100
                            }
                        ).ConfigureAwait(false);
                    }
                    catch
                    {
                        // Ignorer les erreurs de logging pour ne pas perturber le flux principal
                    }
                }
                
                // Rethrows the original exception with its stack trace, whether or not it was
                // logged.
                throw;
            }
			
        }
        
        /// <summary>
        /// Génère un embedding pour un texte unique (recherche de concepts)
        /// </summary>
        public async Task<float[]> GenerateSingleEmbedding(string text)
        {
            // Whitespace-only text is rejected before any request is sent.
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("texte vide", nameof(text));
            
            // Sends a single string as input, so only the first element of "data" is read back.
            var requestData = new
            {
                model = "text-embedding-3-small",
                input = text,
                encoding_format = "float"
            };
            
            var json = JsonConvert.SerializeObject(requestData);
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            
            // Unlike GenerateEmbeddings, this call writes nothing to the usage logger.
            var response = await httpClient.PostAsync("https://api.openai.com/v1/embeddings", content);
            
            if (!response.IsSuccessStatusCode)
            {
                var error = await response.Content.ReadAsStringAsync();
                throw new Exception($"erreur OpenAI ({response.StatusCode}): {error}");
            }
            
            var responseContent = await response.Content.ReadAsStringAsync();
            var jsonResult = JObject.Parse(responseContent);
            
            // The null-conditional chain turns a missing "data", an empty array or a missing
            // "embedding" into null, which is then reported as one error.
            var dataArray = jsonResult["data"]?[0]?["embedding"] as JArray;
            
            if (dataArray == null)
                throw new Exception("réponse OpenAI invalide : embedding manquant");
            
            return dataArray.Select(v => (float)v).ToArray();
        }
        
        /// <summary>
        /// Trouve le timestamp correspondant à une chaîne de concept
        /// Supporte le filtrage par tranche temporelle pour améliorer la précision
        /// </summary>
        public async Task<decimal> FindBestMatchingTimestamp(string conceptText, 
            List<EmbeddingResult> embeddingResults, 
            int? minChunkId = null, 
            int? maxChunkId = null)
        {
            if (string.IsNullOrWhiteSpace(conceptText))
                throw new ArgumentException("texte du concept vide", nameof(conceptText));
            
            if (embeddingResults == null || embeddingResults.Count == 0)
                throw new ArgumentException("liste d'embeddings vide", nameof(embeddingResults));
            
            // Filtrer les chunks par tranche si spécifiée
            var filteredEmbeddings = embeddingResults;
            // The range is half-open: minChunkId is inclusive and maxChunkId is exclusive, so min
            // 10 and max 20 keep ChunkId 10 through 19.
            if (minChunkId.HasValue || maxChunkId.HasValue)
            {
                filteredEmbeddings = embeddingResults.Where(e => 
                {
                    if (minChunkId.HasValue && e.ChunkId < minChunkId.Value) return false;
                    if (maxChunkId.HasValue && e.ChunkId >= maxChunkId.Value) return false;
                    return true;
                }).ToList();
                
                // Si aucun chunk dans la tranche, retourner le début
                if (filteredEmbeddings.Count == 0)
                {
                    // When the range holds no chunk, this returns the StartTime of the first list
                    // entry and makes no API call.
                    return embeddingResults.First().StartTime;
                }
            }
            
            // Générer l'embedding du concept
            var conceptEmbedding = await GenerateSingleEmbedding(conceptText);
            
            // Calculer la similarité cosinus avec chaque segment temporel filtré
            float maxSimilarity = -1;
            // Starting at -1 means any chunk whose similarity is above -1 replaces the initial 0
            // timestamp.
            decimal bestTimestamp = 0;
            
            foreach (var embeddingResult in filteredEmbeddings)
            {
                var similarity = CosineSimilarity(conceptEmbedding, embeddingResult.Embedding);
                
                // A strict comparison keeps the earliest chunk in list order when two similarities
                // are equal.
                if (similarity > maxSimilarity)
                {
                    maxSimilarity = similarity;
                    bestTimestamp = embeddingResult.StartTime;
                }
            }
            
            // Returns the chunk's start time, not its end time.
            return bestTimestamp;
        }
        
        /// <summary>
        /// Calcule la similarité cosinus entre deux vecteurs
        /// </summary>
        private static float CosineSimilarity(float[] vectorA, float[] vectorB)
        {
            // Vectors from different models or dimensions cannot be compared, so unequal lengths
            // throw instead of reading past the shorter array.
            if (vectorA.Length != vectorB.Length)
                throw new ArgumentException("vecteurs de tailles différentes");
            
            float dotProduct = 0;
            float magnitudeA = 0;
            float magnitudeB = 0;
            
            for (int i = 0; i < vectorA.Length; i++)
            {
                // Accumulates the dot product and both squared norms in a single pass.
                dotProduct += vectorA[i] * vectorB[i];
                magnitudeA += vectorA[i] * vectorA[i];
                magnitudeB += vectorB[i] * vectorB[i];
            }
            
            magnitudeA = (float)Math.Sqrt(magnitudeA);
            magnitudeB = (float)Math.Sqrt(magnitudeB);
            
            // A zero vector has no direction, so it scores 0 instead of dividing by zero.
            if (magnitudeA == 0 || magnitudeB == 0)
                return 0;
            
            // For [1, 0] and [1, 1]: dot = 1 and the norms are 1 and √2, giving about 0.707.
            return dotProduct / (magnitudeA * magnitudeB);
        }
        
        /// <summary>
        /// Estimation du coût approximatif en dollars
        /// </summary>
        public static double EstimateCost(int totalTextLength)
        {
            // 0,02 $ par million de tokens, 1 token ≈ 4 caractères (approximation)
            double estimatedTokens = totalTextLength / 4.0;
            // Assumes 4 characters per token. For 4,000,000 characters: 1,000,000 tokens × 0.02
            // per million = 0.02.
            double costPerMillionTokens = 0.02;
            return (estimatedTokens / 1_000_000.0) * costPerMillionTokens;
        }
    }
    
    /// <summary>
    /// Chunk de texte approximativement aligné avec les segments temporels
    /// </summary>
    public class TextChunk
    {
        public int Id { get; set; }
        public decimal StartTime { get; set; }
        public decimal EndTime { get; set; }
        public string Text { get; set; }
        /// <summary>
        /// Carried with the chunk but not used by the embedding or matching code.
        /// </summary>
        public int WordCount { get; set; }
    }
    
    /// <summary>
    /// Résultat d'embedding pour un chunk de texte
    /// </summary>
    public class EmbeddingResult
    {
        /// <summary>
        /// Copied from TextChunk.Id, and it is the value FindBestMatchingTimestamp filters on.
        /// </summary>
        public int ChunkId { get; set; }
        public decimal StartTime { get; set; }
        public decimal EndTime { get; set; }
        public string Text { get; set; }
        public float[] Embedding { get; set; }
    }
}
