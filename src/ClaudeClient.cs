/*
 * Sends transcripts to the Anthropic messages API through one shared HttpClient and returns the
 * model's summary as a JSON string. GenerateSummary makes a single call: it truncates the
 * transcript, prompts the model, cuts the reply down to its outer braces and checks that it
 * parses. GenerateSummaryFromChunks runs two calls per attempt. IdentifySemanticBoundaries asks
 * for topic transitions over numbered chunks, GenerateSummaryFromBoundaries asks for chapters
 * anchored on those transitions, and ValidateSummary checks the chapter indices. When no
 * transition passes the threshold, or the retry loop ends without a result,
 * GenerateMonoChapterSummary asks for a single chapter instead. Token counts and cost go to the
 * optional logger, and EstimateCost is a standalone static price estimate.
 */
namespace OBSController
{
    /// <summary>
    /// client pour l'api claude d'anthropic
    /// </summary>
    public class ClaudeClient
    {
        private readonly string apiKey;
        /// <summary>
        /// One client per ClaudeClient instance, reused by all four POST calls below, so its
        /// default headers and timeout apply to every request.
        /// </summary>
        private readonly HttpClient httpClient;
        /// <summary>
        /// Optional. When null, every logging block is skipped and the calls return the same
        /// results, only without usage records.
        /// </summary>
        private readonly ApiUsageLogger? logger;

        public ClaudeClient(string apiKey, ApiUsageLogger? logger = null)
        {
            this.apiKey = apiKey;
            this.logger = logger;
            // The headers and timeout are configured here, before any request is sent. HttpClient
            // rejects timeout changes once it has started sending requests.
            httpClient = new HttpClient();
            // The key travels only through this default header, so every request made with
            // httpClient carries it without per-call setup.
            httpClient.DefaultRequestHeaders.Add("x-api-key", apiKey);
            httpClient.DefaultRequestHeaders.Add("anthropic-version", "2023-06-01");
            // When a request runs past this limit, PostAsync throws TaskCanceledException. The
            // chunked path catches it as one failed attempt; the legacy path lets it propagate to
            // the caller.
            httpClient.Timeout = TimeSpan.FromMinutes(5); // timeout de 5 minutes pour les longs transcripts
        }

        /// <summary>
        /// méthode legacy : génère un sommaire en une seule passe (pour transcripts courts)
        /// </summary>
        public async Task<string> GenerateSummary(string transcript)
        {
            // Empty or whitespace-only input is rejected before any request is made, so it
            // produces neither an API call nor a log entry.
            if (string.IsNullOrWhiteSpace(transcript))
                throw new ArgumentException("transcript vide", nameof(transcript));

            // limite tokens pour les longs transcrits
            int maxTranscriptChars = 400000; // environ 100k tokens
            // Example: a 450,000-character transcript keeps its first 400,000 characters and gains
            // the marker line. The marker is added after the cut, so the text sent is slightly
            // longer than the limit, and transcript_chars in the logs reports that truncated
            // length.
            if (transcript.Length > maxTranscriptChars)
            {
                transcript = transcript.Substring(0, maxTranscriptChars) +
                    "\n\n[transcript tronqué pour respecter les limites API]";
            }

            // The transcript is concatenated between the instruction block and the final rules,
            // unescaped. The prompt requests one bare JSON object with HH:MM:SS timestamps, and
            // the reply handling below assumes a single top-level object.
            string promptText = "tu es un expert en pédagogie et en analyse de contenu de formation. tu vas créer un sommaire pédagogique de très haute qualité en utilisant une approche Chain of Density (construction progressive par couches).\r\n\r\n## MÉTHODOLOGIE CHAIN OF DENSITY (OBLIGATOIRE)\r\n\r\n### ÉTAPE 1 : extraction et cartographie\r\nanalyse d'abord le transcript complet pour identifier :\r\n- tous les concepts majeurs et leurs relations\r\n- les transitions thématiques naturelles (changements de sujet)\r\n- les outils, technologies, méthodologies mentionnés\r\n- les exemples, cas pratiques, démonstrations\r\n- la progression pédagogique (introduction → approfondissement → synthèse)\r\n- les moments clés (définitions, explications complexes, récapitulatifs)\r\n\r\n### ÉTAPE 2 : structuration thématique dense\r\nconstruis des chapitres cohérents en respectant :\r\n- **cohérence thématique** : chaque chapitre couvre UN sujet distinct\r\n- **progression logique** : l'ordre suit la pédagogie naturelle du formateur\r\n- **granularité équilibrée** : ni trop large (> 30 min), ni trop fin (< 5 min)\r\n- **couverture complète** : aucune section importante du transcript n'est omise\r\n- **contexte enrichi** : chaque chapitre capture l'essence ET le contexte\r\n\r\n### ÉTAPE 3 : densification des concepts clés\r\npour chaque chapitre, identifie 3-6 concepts clés qui :\r\n- représentent vraiment le contenu (pas de généralités)\r\n- sont actionnables ou mémorisables pour l'apprenant\r\n- couvrent à la fois la théorie ET la pratique\r\n- incluent les termes techniques importants\r\n\r\n### ÉTAPE 4 : validation et timestamps précis\r\nvérifie que :\r\n- les timestamps correspondent aux transitions réelles\r\n- la durée totale des chapitres = durée du transcript\r\n- aucun chevauchement ni trou temporel\r\n- les titres sont explicites et informatifs\r\n\r\n## RÈGLES DE STYLE FRANÇAISES (STRICT)\r\n- ne JAMAIS mettre de majuscule après les deux-points\r\n- titres en minuscules sauf noms propres et acronymes (SQL, Python, AWS, etc.)\r\n- concepts clés en minuscules également\r\n- formulation naturelle et fluide (éviter le style télégraphique)\r\n\r\n## FORMAT JSON DE SORTIE\r\n{\r\n  \"duration_minutes\": <durée_totale>,\r\n  \"main_topic\": \"titre général de la formation\",\r\n  \"pedagogical_approach\": \"description brève de la méthodologie utilisée\",\r\n  \"chapters\": [\r\n    {\r\n      \"title\": \"titre explicite du chapitre\",\r\n      \"timestamp\": \"HH:MM:SS\",\r\n      \"duration_minutes\": <durée>,\r\n      \"key_concepts\": [\"concept précis 1\", \"concept précis 2\", \"outil ou méthode\", \"cas pratique\"],\r\n      \"learning_objectives\": \"résumé descriptif synthétique des éléments, idées et points abordés dans ce chapitre, en 2-3 phrases. formulation neutre adaptée à tout contexte d'usage : formation, restitution d'audit, présentation d'étude, conférence, etc. éviter toute formulation du type 'l'apprenant sait/maîtrise' — décrire le contenu, pas un objectif d'apprentissage\"\r\n    }\r\n  ]\r\n}\r\n\r\n## TRANSCRIPTION À ANALYSER\r\n" + transcript + "\r\n\r\n## INSTRUCTIONS FINALES\r\n1. lis INTÉGRALEMENT le transcript avant de structurer\r\n2. applique la méthodologie Chain of Density étape par étape (mais garde ton analyse interne)\r\n3. génère un sommaire dense, précis, et pédagogiquement pertinent\r\n4. retourne UNIQUEMENT le JSON final, sans aucun texte explicatif avant ou après\r\n5. ne montre PAS ton processus d'analyse - juste le résultat JSON final\r\n6. commence directement par { et termine par }\r\n\r\nIMPORTANT : ta réponse doit commencer par { et se terminer par } - rien d'autre.";

            // An anonymous object whose lowercase property names serialize directly to the
            // messages API body fields: one user message, an 8000-token output budget and
            // temperature 0.2.
            var requestBody = new
            {
                model = "claude-sonnet-4-6",
                max_tokens = 8000,
                temperature = 0.2,
                messages = new[] { new { role = "user", content = promptText } }
            };

            var content = new StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(requestBody),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            // Taken before the POST, so the logged duration covers the network round trip, plus
            // reading and cleaning the reply on success.
            var startTime = DateTime.Now;
            // A network failure or timeout throws here, before any logging block, so such failures
            // leave no log entry.
            var response = await httpClient.PostAsync("https://api.anthropic.com/v1/messages", content);

            // On a non-success status the body is read as error text, logged with zero tokens and
            // zero cost, then thrown. The caller never receives a partial result.
            if (!response.IsSuccessStatusCode)
            {
                string error = await response.Content.ReadAsStringAsync();

                // logger l'erreur
                if (logger != null)
                {
                    // The empty catch keeps a logging failure from replacing the API error that is
                    // thrown just after.
                    try
                    {
                        var duration = (DateTime.Now - startTime).TotalSeconds;
                        await logger.LogApiCall(
                            "anthropic",
                            "summarize",
                            "error",
                            0,
                            0,
                            0m,
                            (decimal)duration,
                            0m,
                            $"{response.StatusCode}: {error}",
                            new { model = "claude-sonnet-4-6", transcript_chars = transcript.Length }
                        ).ConfigureAwait(false);
                    }
                    catch { }
                }

                // The message always suggests checking the API key, whatever the status code was.
                throw new Exception($"erreur Claude ({response.StatusCode}) :\n{error}\n\n" +
                    $"vérifiez votre clé API Anthropic");
            }

            // Parse throws if the response body is not a JSON object. A missing content or text
            // property yields null below, and the emptiness check then throws.
            var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            string? textContent = json["content"]?[0]?["text"]?.ToString();

            // gérer les réponses nulles ou vides
            if (string.IsNullOrWhiteSpace(textContent))
            {
                throw new Exception("réponse Claude vide ou invalide");
            }

            // nettoyer agressivement : isoler le JSON
            textContent = textContent.Trim();

            // Keeps everything from the first '{' to the last '}', dropping any preamble and code
            // fences. Example: 'voici : {"a":1} fin' becomes {"a":1}. Text lying between two
            // separate objects is kept too, so such a reply fails the parse check below.
            int start = textContent.IndexOf('{');
            int end = textContent.LastIndexOf('}');

            if (start >= 0 && end > start)
            {
                textContent = textContent.Substring(start, end - start + 1);
            }
            else
            {
                // retirer les marqueurs markdown
                if (textContent.StartsWith("```json")) textContent = textContent.Substring(7);
                // Runs after the ```json test, so a ```json prefix is removed in one piece with
                // its language tag, and a bare ``` prefix is removed here.
                if (textContent.StartsWith("```")) textContent = textContent.Substring(3);
                if (textContent.EndsWith("```"))
                    textContent = textContent.Substring(0, textContent.Length - 3);
                textContent = textContent.Trim();
            }

            // valider que c'est du JSON valide avant de retourner
            try
            {
                // Used only as a check. The method returns the extracted string, not a
                // re-serialized object, so the caller gets the model's own formatting.
                Newtonsoft.Json.Linq.JObject.Parse(textContent);
            }
            catch (Exception ex)
            {
                // sauvegarder la vraie réponse pour debug
                string debugPath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                    $"claude_error_{DateTime.Now:yyyyMMdd_HHmmss}.txt");
                // The extracted text is saved to a timestamped file on the user's desktop before
                // throwing. An exception raised while writing that file takes the place of the
                // JSON error below.
                File.WriteAllText(debugPath, "Réponse brute de Claude:\n\n" + textContent);

                // The message embeds at most the first 500 characters of the reply, so long
                // replies are cut short here and can be read in full only in the saved file.
                throw new Exception($"réponse Claude n'est pas du JSON valide : {ex.Message}\n\n" +
                    $"La réponse brute a été sauvegardée dans : {debugPath}\n\n" +
                    $"Extrait : {textContent.Substring(0, Math.Min(500, textContent.Length))}...");
            }

            // logger le succès
            if (logger != null)
            {
                try
                {
                    var duration = (DateTime.Now - startTime).TotalSeconds;
                    // Token counts default to 0 when the body has no usage section, giving a
                    // zero-cost log entry rather than an exception.
                    var usage = json["usage"];
                    int inputTokens = usage?["input_tokens"]?.ToObject<int>() ?? 0;
                    int outputTokens = usage?["output_tokens"]?.ToObject<int>() ?? 0;
                    // The cost comes from the logger's static helper and depends only on these two
                    // counts.
                    decimal cost = ApiUsageLogger.CalculateClaudeCost(inputTokens, outputTokens);

                    await logger.LogApiCall(
                        "anthropic",
                        "summarize",
                        "success",
                        inputTokens,
                        outputTokens,
                        0m,
                        (decimal)duration,
                        cost,
                        null,
                        new { model = "claude-sonnet-4-6", transcript_chars = transcript.Length, response_chars = textContent.Length }
                    ).ConfigureAwait(false);
                }
                catch { }
            }

            // Returns the extracted JSON text. A failure of the success log never reaches the
            // caller because of the empty catch above.
            return textContent;
        }

        // ===== ARCHITECTURE CHUNKÉE (2 PASSES) =====

        /// <summary>
        /// orchestre la génération chunkée avec retry automatique et fallback
        /// </summary>
        public async Task<string> GenerateSummaryFromChunks(List<TextChunk> chunks)
        {
            // Null and empty lists are rejected up front; the one-chapter fallback is not tried
            // for them.
            if (chunks == null || chunks.Count == 0)
                throw new ArgumentException("liste de chunks vide", nameof(chunks));

            // Each attempt reruns both passes from scratch. The attempt number also selects the
            // pass 1 confidence threshold: 70, then 55, then 40.
            const int maxRetries = 3;
            Exception? lastError = null;

            // passe 1 (boundaries) + passe 2 (summary)
            for (int attempt = 1; attempt <= maxRetries; attempt++)
            {
                try
                {
                    // Boundaries arrive filtered by the attempt's threshold and sorted by chunk
                    // index, which pass 2 relies on.
                    var boundaries = await IdentifySemanticBoundaries(chunks, attempt);

                    // si pas de transitions identifiées, tenter un retry relaxé (tentative 2/3)
                    if (boundaries.Count == 0)
                    {
                        // Throwing turns an empty result into a failed attempt. The catch below
                        // then waits, and the next attempt asks again with a lower threshold. On
                        // the last attempt the code goes straight to the one-chapter fallback
                        // instead.
                        if (attempt < maxRetries)
                            throw new Exception($"aucune transition détectée à la tentative {attempt} (seuil de confiance sera relâché)");

                        // retry épuisé, fallback mono-chapitre
                        return await GenerateMonoChapterSummary(chunks);
                    }

                    // Returns raw extracted text. ValidateSummary parses it and throws when a
                    // chapter index is missing, out of range or not strictly increasing, and that
                    // throw counts as a failed attempt.
                    var summary = await GenerateSummaryFromBoundaries(chunks, boundaries);
                    ValidateSummary(summary, chunks.Count);
                    return summary;
                }
                catch (Exception ex)
                {
                    // Receives any exception from either pass, from the validation, from the
                    // last-attempt fallback or from a timeout. Only the most recent one is kept
                    // for the final message.
                    lastError = ex;
                    // Delays grow linearly: 1 s after attempt 1 and 2 s after attempt 2. There is
                    // no delay after attempt 3, since the loop ends there.
                    if (attempt < maxRetries)
                        await Task.Delay(1000 * attempt); // attente croissante entre les tentatives
                }
            }

            // FALLBACK FINAL : méthode mono-chapitre
            try
            {
                // Reached whenever the loop ends without returning. Its own failure is wrapped
                // together with the last attempt's message and kept as the inner exception.
                return await GenerateMonoChapterSummary(chunks);
            }
            catch (Exception fallbackError)
            {
                throw new Exception($"échec après {maxRetries} tentatives : {lastError?.Message}\n\n" +
                    $"le sommaire n'a pas pu être généré : {fallbackError.Message}", fallbackError);
            }
        }

        /// <summary>
        /// PASSE 1 : analyse sémantique chunk par chunk pour identifier les transitions
        /// </summary>
        private async Task<List<SemanticBoundary>> IdentifySemanticBoundaries(List<TextChunk> chunks, int attempt = 1)
        {
            // seuil de confiance adaptatif : relâche à chaque retry pour capturer plus de transitions
            int minConfidence = attempt switch
            {
                1 => 70,
                2 => 55,
                _ => 40
            };

            // préparer le prompt avec tous les chunks
            var chunksText = new System.Text.StringBuilder();
            // Every chunk is listed in order with its Id and start time. The chunk_index values
            // that come back are treated as list positions: they are filtered against chunks.Count
            // and later used to index chunks. They line up with the Ids shown here only when each
            // chunk's Id equals its position.
            chunksText.AppendLine("# ANALYSE SÉMANTIQUE DU TRANSCRIPT\n");

            foreach (var chunk in chunks)
            {
                // Example: a start time of 3725 seconds gives 62 minutes and 5 seconds, shown as
                // 62:05. Minutes keep counting past 59 because no hour field is formatted.
                int minutes = (int)(chunk.StartTime / 60);
                int seconds = (int)(chunk.StartTime % 60);
                string timeStr = $"{minutes:D2}:{seconds:D2}";

                chunksText.AppendLine($"## CHUNK {chunk.Id} [{timeStr}]");
                chunksText.AppendLine(chunk.Text);
                chunksText.AppendLine();
            }

            // The string is interpolated, so the literal braces of the JSON template are doubled,
            // while chunks.Count and the chunk listing are inserted in place.
            string promptText = $"tu es un expert en analyse sémantique de contenu pédagogique. ta mission est d'identifier les **transitions sémantiques réelles** dans un transcript de formation découpé en chunks.\r\n\r\n## OBJECTIF\r\n\r\nanalyse le transcript chunk par chunk et identifie les moments précis où le formateur **change réellement de sujet principal et n'y revient plus** (ou seulement brièvement).\r\n\r\nla détection doit être purement sémantique : peu importe la durée totale de la vidéo ou le nombre de transitions attendues. une vidéo de 45 min peut contenir 8 transitions réelles, une vidéo de 6 h peut n'en contenir que 3. identifie ce qui est réellement là, rien de plus, rien de moins.\r\n\r\n## CRITÈRE DÉTERMINANT : LA PERSISTANCE STRUCTURELLE\r\n\r\nle signal le plus fiable pour distinguer une **vraie transition** d'une **digression** n'est pas la durée, mais la **trajectoire du discours** :\r\n\r\n- **vraie transition (A → B → C...)** : le formateur quitte le sujet A pour le sujet B et **ne revient pas** à A. le discours progresse.\r\n- **digression (A → B → A)** : le formateur s'écarte temporairement vers B puis **revient** au sujet A. même si B dure 10 minutes ou plus, ce n'est PAS une transition.\r\n\r\npour chaque rupture sémantique que tu détectes, regarde **ce qui vient après** : si le discours revient au sujet précédent (même des chunks plus tard), il s'agissait d'une digression à ignorer.\r\n\r\n## CRITÈRES SECONDAIRES D'UNE TRANSITION\r\n\r\nen complément du critère structurel ci-dessus :\r\n1. **changement de vocabulaire technique** : nouveaux termes, concepts, outils durables\r\n2. **marqueurs verbaux explicites** : \"maintenant nous allons voir\", \"passons à\", \"nouvelle partie\"\r\n3. **rupture thématique durable** : le nouveau sujet devient le fil conducteur jusqu'à la prochaine transition\r\n4. **changement de niveau pédagogique** : introduction → démonstration → exercice → synthèse\r\n\r\n## CE QUI N'EST PAS UNE TRANSITION (à IGNORER)\r\n\r\n- **digressions** (A → B → A) : quelle que soit leur durée, même 10 minutes ou plus — réponse à une question, anecdote détaillée, aparté technique, commentaire sur un sujet connexe\r\n- **blagues, traits d'humour, anecdotes personnelles** qui n'installent pas un nouveau sujet durable\r\n- **apartés logistiques** : pauses, horaires, problèmes techniques, questions d'organisation\r\n- **reformulations et exemples** qui illustrent le sujet en cours\r\n\r\n## PHILOSOPHIE : TOLÉRER LE BRUIT PLUTÔT QUE LE RATER\r\n\r\nen cas de doute entre \"vraie transition\" et \"digression longue\", **crée la transition**. un sommaire légèrement bruité (avec un chapitre en trop) est largement préférable à un sommaire incomplet (avec un sujet manquant). le stagiaire pourra ignorer un chapitre hors sujet, mais ne pourra pas retrouver un sujet absent.\r\n\r\n## FORMAT JSON DE SORTIE\r\n\r\n{{\r\n  \"total_chunks_analyzed\": {chunks.Count},\r\n  \"boundaries\": [\r\n    {{\r\n      \"chunk_index\": <numéro_exact_du_chunk_où_débute_le_nouveau_sujet>,\r\n      \"confidence\": <score_0-100_confiance_que_c'est_une_vraie_transition>,\r\n      \"transition_type\": \"nouveau_sujet|changement_niveau|rupture_thematique\",\r\n      \"brief_description\": \"description ultra-courte du nouveau sujet qui commence (5-8 mots max)\",\r\n      \"previous_topic\": \"sujet qui vient de se terminer (3-5 mots)\",\r\n      \"new_topic\": \"nouveau sujet qui commence (3-5 mots)\"\r\n    }}\r\n  ]\r\n}}\r\n\r\n{chunksText}\r\n\r\n## INSTRUCTIONS FINALES\r\n\r\n1. lis TOUS les chunks séquentiellement avant de conclure\r\n2. pour chaque rupture détectée, vérifie **ce qui vient après** : y a-t-il retour au sujet précédent ? si oui → digression, ignorer. sinon → transition réelle.\r\n3. ne vise AUCUN nombre cible de transitions : détecte ce qui est réellement là\r\n4. en cas de doute, **privilégie la création de la transition** (mieux vaut un chapitre en trop qu'un sujet manquant)\r\n5. le score de confiance reflète ta certitude que c'est une vraie transition (pas une digression) — sois honnête dans ce score\r\n6. retourne UNIQUEMENT le JSON, sans texte avant/après\r\n7. commence directement par {{ et termine par }}\r\n\r\nIMPORTANT : ta réponse doit commencer par {{ et se terminer par }} - rien d'autre.";

            var requestBody = new
            {
                model = "claude-sonnet-4-6",
                max_tokens = 8000,
                temperature = 0.1, // basse pour plus de déterminisme
                messages = new[] { new { role = "user", content = promptText } }
            };

            var content = new StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(requestBody),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            var startTime = DateTime.Now;
            // A timeout or network exception here propagates to GenerateSummaryFromChunks and
            // counts as one failed attempt, with no log entry.
            var response = await httpClient.PostAsync("https://api.anthropic.com/v1/messages", content);

            if (!response.IsSuccessStatusCode)
            {
                string error = await response.Content.ReadAsStringAsync();
                if (logger != null)
                {
                    try
                    {
                        var duration = (DateTime.Now - startTime).TotalSeconds;
                        await logger.LogApiCall(
                            "anthropic",
                            "identify_boundaries",
                            "error",
                            0,
                            0,
                            0m,
                            (decimal)duration,
                            0m,
                            $"{response.StatusCode}: {error}",
                            new { model = "claude-sonnet-4-6", chunks = chunks.Count, pass = "semantic_analysis" }
                        ).ConfigureAwait(false);
                    }
                    catch { }
                }
                // Carries the status and body. It becomes lastError if no later attempt replaces
                // it.
                throw new Exception($"erreur Claude API passe 1 ({response.StatusCode}) : {error}");
            }

            // Same extraction as the legacy path: the text comes from the first element of the
            // content array, and a missing property yields null.
            var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            string? textContent = json["content"]?[0]?["text"]?.ToString();

            if (string.IsNullOrWhiteSpace(textContent))
                throw new Exception("réponse Claude vide (passe 1)");

            // nettoyer et parser
            textContent = ExtractJson(textContent);
            // Parsing throws if the extracted text is not a JSON object, which fails the attempt.
            // A missing or non-array boundaries property instead gives an empty list, which the
            // caller treats as no transitions found.
            var jsonObj = Newtonsoft.Json.Linq.JObject.Parse(textContent);
            var boundariesArr = jsonObj["boundaries"] as Newtonsoft.Json.Linq.JArray;

            var boundaries = new List<SemanticBoundary>();
            if (boundariesArr != null)
            {
                foreach (var item in boundariesArr)
                {
                    // A missing chunk_index or confidence becomes 0, and a non-numeric value makes
                    // the cast throw. Because the threshold is never below 40, a missing
                    // confidence always drops the entry. Example: confidence 60 is dropped on
                    // attempt 1 (threshold 70) and kept on attempts 2 and 3 (thresholds 55 and
                    // 40).
                    var b = new SemanticBoundary
                    {
                        ChunkIndex = (int)(item["chunk_index"] ?? 0),
                        Confidence = (int)(item["confidence"] ?? 0),
                        TransitionType = item["transition_type"]?.ToString() ?? "",
                        BriefDescription = item["brief_description"]?.ToString() ?? "",
                        PreviousTopic = item["previous_topic"]?.ToString() ?? "",
                        NewTopic = item["new_topic"]?.ToString() ?? ""
                    };

                    // filtrer les transitions de faible confiance
                    if (b.Confidence >= minConfidence && b.ChunkIndex >= 0 && b.ChunkIndex < chunks.Count)
                    {
                        // Entries outside 0..chunks.Count-1 never get here, so later indexing with
                        // ChunkIndex stays within the list. Duplicate indices are not removed.
                        boundaries.Add(b);
                    }
                }
            }

            // trier par chunk_index
            boundaries.Sort((a, b) => a.ChunkIndex.CompareTo(b.ChunkIndex));

            // logger succès
            if (logger != null)
            {
                try
                {
                    var duration = (DateTime.Now - startTime).TotalSeconds;
                    // Token counts default to 0 when usage is absent, so the log call does not
                    // throw on that account.
                    var usage = json["usage"];
                    int inputTokens = usage?["input_tokens"]?.ToObject<int>() ?? 0;
                    int outputTokens = usage?["output_tokens"]?.ToObject<int>() ?? 0;
                    decimal cost = ApiUsageLogger.CalculateClaudeCost(inputTokens, outputTokens);

                    await logger.LogApiCall(
                        "anthropic",
                        "identify_boundaries",
                        "success",
                        inputTokens,
                        outputTokens,
                        0m,
                        (decimal)duration,
                        cost,
                        null,
                        new { model = "claude-sonnet-4-6", chunks = chunks.Count, boundaries_found = boundaries.Count, pass = "semantic_analysis" }
                    ).ConfigureAwait(false);
                }
                catch { }
            }

            // The returned list is ordered by ChunkIndex. GenerateSummaryFromBoundaries depends on
            // that order for its single-cursor marker walk.
            return boundaries;
        }

        /// <summary>
        /// PASSE 2 : génère le sommaire final à partir des transitions identifiées
        /// </summary>
        private async Task<string> GenerateSummaryFromBoundaries(List<TextChunk> chunks, List<SemanticBoundary> boundaries)
        {
            // construire le contexte avec les transitions marquées
            var fullTranscriptWithBoundaries = new System.Text.StringBuilder();
            // Rebuilds the pass 1 listing. Each transition chunk's heading gains a marker naming
            // its new topic, and a recap of every boundary follows.
            fullTranscriptWithBoundaries.AppendLine("# TRANSCRIPT AVEC TRANSITIONS SÉMANTIQUES IDENTIFIÉES\n");

            // This marker walk reads boundaries in one forward pass with a single cursor, so it
            // relies on the list being sorted by ChunkIndex, which IdentifySemanticBoundaries does
            // before returning. Each chunk gets at most one marker, and the cursor moves past every
            // boundary of a matching chunk, duplicates included.
            int boundaryIdx = 0;
            for (int i = 0; i < chunks.Count; i++)
            {
                var chunk = chunks[i];
                // Example: boundaries at 3, 3 and 7 over ten chunks mark chunk 3 with the first
                // entry's topic, skip the second entry for 3, and mark chunk 7.
                bool isBoundary = boundaryIdx < boundaries.Count && boundaries[boundaryIdx].ChunkIndex == i;

                string marker = isBoundary ? " ⚠\uFE0F TRANSITION MAJEURE : " + boundaries[boundaryIdx].NewTopic : "";
                while (boundaryIdx < boundaries.Count && boundaries[boundaryIdx].ChunkIndex == i) boundaryIdx++;

                int minutes = (int)(chunk.StartTime / 60);
                int seconds = (int)(chunk.StartTime % 60);
                string timeStr = $"{minutes:D2}:{seconds:D2}";

                fullTranscriptWithBoundaries.AppendLine($"## CHUNK {chunk.Id} [{timeStr}]{marker}");
                fullTranscriptWithBoundaries.AppendLine(chunk.Text);
                fullTranscriptWithBoundaries.AppendLine();
            }

            // The recap repeats each boundary, duplicates included, with its chunk start time and
            // confidence. b.ChunkIndex is within range because pass 1 dropped out-of-range values.
            fullTranscriptWithBoundaries.AppendLine("\n# TRANSITIONS SÉMANTIQUES IDENTIFIÉES\n");
            foreach (var b in boundaries)
            {
                var chunk = chunks[b.ChunkIndex];
                int minutes = (int)(chunk.StartTime / 60);
                int seconds = (int)(chunk.StartTime % 60);
                fullTranscriptWithBoundaries.AppendLine($"- CHUNK {b.ChunkIndex} [{minutes:D2}:{seconds:D2}] : {b.NewTopic} (confiance: {b.Confidence}%)");
            }

            // Asks for boundaries.Count + 1 chapters, each carrying a chunk_index. For example, 4
            // boundaries request 5 chapters, the first at chunk 0. The doubled braces are literal
            // JSON in the interpolated template.
            string promptText = $"tu es un expert en pédagogie. tu vas créer un sommaire structuré basé sur des transitions sémantiques déjà identifiées.\r\n\r\n## CONTEXTE\r\n\r\ntu as sous les yeux :\r\n1. un transcript découpé en chunks numérotés avec timestamps\r\n2. les transitions sémantiques majeures marquées par ⚠\uFE0F TRANSITION MAJEURE\r\n\r\n## OBJECTIF\r\n\r\ngénère un sommaire pédagogique où **chaque chapitre commence EXACTEMENT à une transition sémantique marquée**.\r\n\r\n## RÈGLES STRICTES\r\n\r\n1. **chaque chapitre doit commencer à un chunk marqué ⚠\uFE0F TRANSITION MAJEURE**\r\n2. **le premier chapitre commence toujours au chunk 0** (introduction/contexte)\r\n3. **utilise TOUS les chunk_index des transitions identifiées** (ne saute pas de transitions)\r\n4. **ne crée PAS de chapitres entre deux transitions** (un chapitre = une transition)\r\n5. **les chunk_index doivent être strictement croissants**\r\n\r\n## RÈGLES DE STYLE FRANÇAISES\r\n\r\n- ne JAMAIS mettre de majuscule après les deux-points\r\n- titres en minuscules sauf noms propres et acronymes (SQL, Python, AWS, etc.)\r\n- formulation naturelle et fluide\r\n\r\n## FORMAT JSON DE SORTIE\r\n\r\n{{\r\n  \"duration_minutes\": <durée_totale_estimée>,\r\n  \"total_chunks\": {chunks.Count},\r\n  \"main_topic\": \"titre général de la formation\",\r\n  \"pedagogical_approach\": \"description brève (1 phrase)\",\r\n  \"chapters\": [\r\n    {{\r\n      \"title\": \"titre explicite et informatif du chapitre\",\r\n      \"chunk_index\": <chunk_index_exact_de_la_transition>,\r\n      \"duration_minutes\": <durée_estimée_du_chapitre>,\r\n      \"key_concepts\": [\"concept précis 1\", \"concept précis 2\", \"outil/méthode\", \"cas pratique\"],\r\n      \"learning_objectives\": \"résumé descriptif synthétique des éléments, idées et points abordés dans ce chapitre, en 2-3 phrases. formulation neutre adaptée à tout contexte d'usage : formation, restitution d'audit, présentation d'étude, conférence, etc. éviter toute formulation du type 'l'apprenant sait/maîtrise' — décrire le contenu, pas un objectif d'apprentissage\"\r\n    }}\r\n  ]\r\n}}\r\n\r\n{fullTranscriptWithBoundaries}\r\n\r\n## INSTRUCTIONS FINALES\r\n\r\n1. commence par le chunk 0 (introduction), puis utilise exactement les chunk_index des transitions marquées ⚠\uFE0F\r\n2. crée {boundaries.Count + 1} chapitres au total (1 introduction + {boundaries.Count} transitions)\r\n3. donne des titres **riches et informatifs** (pas génériques)\r\n4. les key_concepts doivent être **concrets** et tirés du contenu réel\r\n5. retourne UNIQUEMENT le JSON, sans texte avant/après\r\n6. commence directement par {{ et termine par }}\r\n\r\nIMPORTANT : ta réponse doit commencer par {{ et se terminer par }} - rien d'autre.";

            var requestBody = new
            {
                model = "claude-sonnet-4-6",
                max_tokens = 8000,
                temperature = 0.2,
                messages = new[] { new { role = "user", content = promptText } }
            };

            var content = new StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(requestBody),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            var startTime = DateTime.Now;
            // As in pass 1, a timeout or network exception here propagates out of the attempt with
            // no log entry.
            var response = await httpClient.PostAsync("https://api.anthropic.com/v1/messages", content);

            if (!response.IsSuccessStatusCode)
            {
                string error = await response.Content.ReadAsStringAsync();
                if (logger != null)
                {
                    try
                    {
                        var duration = (DateTime.Now - startTime).TotalSeconds;
                        await logger.LogApiCall(
                            "anthropic",
                            "generate_summary",
                            "error",
                            0,
                            0,
                            0m,
                            (decimal)duration,
                            0m,
                            $"{response.StatusCode}: {error}",
                            new { model = "claude-sonnet-4-6", chunks = chunks.Count, boundaries = boundaries.Count, pass = "summary_generation" }
                        ).ConfigureAwait(false);
                    }
                    catch { }
                }
                // Thrown after the error log. In the retry loop it counts as a failed attempt, and
                // both passes run again after the delay.
                throw new Exception($"erreur Claude API passe 2 ({response.StatusCode}) : {error}");
            }

            var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            // The text comes from the first element of the content array. A missing property
            // yields null, and the check below throws.
            string? textContent = json["content"]?[0]?["text"]?.ToString();

            if (string.IsNullOrWhiteSpace(textContent))
                throw new Exception("réponse Claude vide (passe 2)");

            // Not parsed here. GenerateSummaryFromChunks passes the result to ValidateSummary
            // right after this returns.
            string extractedJson = ExtractJson(textContent);

            // logger succès
            if (logger != null)
            {
                try
                {
                    // The duration here also includes reading the body and extracting the JSON,
                    // not just the request.
                    var duration = (DateTime.Now - startTime).TotalSeconds;
                    var usage = json["usage"];
                    int inputTokens = usage?["input_tokens"]?.ToObject<int>() ?? 0;
                    int outputTokens = usage?["output_tokens"]?.ToObject<int>() ?? 0;
                    decimal cost = ApiUsageLogger.CalculateClaudeCost(inputTokens, outputTokens);

                    await logger.LogApiCall(
                        "anthropic",
                        "generate_summary",
                        "success",
                        inputTokens,
                        outputTokens,
                        0m,
                        (decimal)duration,
                        cost,
                        null,
                        new { model = "claude-sonnet-4-6", chunks = chunks.Count, boundaries = boundaries.Count, response_chars = extractedJson.Length, pass = "summary_generation" }
                    ).ConfigureAwait(false);
                }
                catch { }
            }

            return extractedJson;
        }

        /// <summary>
        /// FALLBACK : génère un sommaire mono-chapitre si l'analyse chunkée échoue
        /// </summary>
        private async Task<string> GenerateMonoChapterSummary(List<TextChunk> chunks)
        {
            // concaténer tous les chunks
            var fullText = new System.Text.StringBuilder();
            // Chunk texts are joined line by line, without the chunk headers or timestamps that
            // the two-pass prompts use.
            foreach (var chunk in chunks)
                fullText.AppendLine(chunk.Text);

            string fullTranscript = fullText.ToString();
            // The last chunk's start time, rounded up to whole minutes. Example: a last start at
            // 3725 s gives 62.08, rounded up to 63. That chunk's own length is not added. An empty
            // list gives 0.
            int totalDurationMinutes = chunks.Count > 0 ? (int)Math.Ceiling((double)chunks[chunks.Count - 1].StartTime / 60.0) : 0;

            // The computed duration and the chunk count are written directly into the JSON
            // template, and the single chapter is fixed at chunk_index 0.
            string promptText = $"tu es un expert en pédagogie. analyse le transcript suivant et produis un sommaire pédagogique mono-chapitre.\r\n\r\n## CONTEXTE\r\n\r\nce transcript représente une vidéo de formation au contenu cohérent et centré sur un seul sujet principal (ou dont les transitions sémantiques n'ont pas pu être distinguées). ta mission est de produire un sommaire utilisable même dans ce cas.\r\n\r\n## RÈGLES DE STYLE FRANÇAISES (STRICT)\r\n\r\n- ne JAMAIS mettre de majuscule après les deux-points\r\n- titres en minuscules sauf noms propres et acronymes\r\n- formulation naturelle et fluide\r\n\r\n## FORMAT JSON DE SORTIE (OBLIGATOIRE)\r\n\r\n{{\r\n  \"duration_minutes\": {totalDurationMinutes},\r\n  \"total_chunks\": {chunks.Count},\r\n  \"main_topic\": \"titre général descriptif du contenu de la vidéo\",\r\n  \"pedagogical_approach\": \"description brève de la méthode pédagogique observée (1 phrase)\",\r\n  \"chapters\": [\r\n    {{\r\n      \"title\": \"titre explicite et informatif du contenu principal\",\r\n      \"chunk_index\": 0,\r\n      \"duration_minutes\": {totalDurationMinutes},\r\n      \"key_concepts\": [\"concept clé 1\", \"concept clé 2\", \"concept clé 3\", \"concept clé 4\", \"concept clé 5\"],\r\n      \"learning_objectives\": \"résumé descriptif synthétique des éléments, idées et points abordés dans ce chapitre, en 2-3 phrases. formulation neutre adaptée à tout contexte d'usage : formation, restitution d'audit, présentation d'étude, conférence, etc. éviter toute formulation du type 'l'apprenant sait/maîtrise' — décrire le contenu, pas un objectif d'apprentissage\"\r\n    }}\r\n  ]\r\n}}\r\n\r\n## TRANSCRIPT À ANALYSER\r\n\r\n{fullTranscript}\r\n\r\n## INSTRUCTIONS FINALES\r\n\r\n1. produis un seul chapitre couvrant l'intégralité de la vidéo (chunk_index = 0)\r\n2. le titre doit être riche et informatif (pas générique)\r\n3. les key_concepts doivent être concrets et tirés du contenu réel (5-8 concepts)\r\n4. retourne UNIQUEMENT le JSON, sans texte avant/après\r\n5. commence directement par {{ et termine par }}\r\n\r\nIMPORTANT : ta réponse doit commencer par {{ et se terminer par }} - rien d'autre.";

            // limiter la taille pour éviter les timeouts : seul le transcript est coupé, les instructions finales restent
            int maxChars = 400000;
            // Example: a 400,500-character prompt is 500 over, so 500 characters are cut from the
            // end of the transcript and the marker is appended. The final prompt stays over the
            // limit by about the marker's length. Replace swaps every occurrence of the transcript
            // text in the prompt.
            if (promptText.Length > maxChars)
                promptText = promptText.Replace(fullTranscript,
                    fullTranscript.Substring(0, fullTranscript.Length - (promptText.Length - maxChars)) + "\n\n[transcript tronqué]");

            // Requests at most 4000 output tokens, half the budget of the other three calls.
            var requestBody = new
            {
                model = "claude-sonnet-4-6",
                max_tokens = 4000,
                temperature = 0.2,
                messages = new[] { new { role = "user", content = promptText } }
            };

            var content = new StringContent(
                Newtonsoft.Json.JsonConvert.SerializeObject(requestBody),
                System.Text.Encoding.UTF8,
                "application/json"
            );

            var startTime = DateTime.Now;
            // A timeout or network exception here propagates directly. In
            // GenerateSummaryFromChunks it ends up as the inner exception of the final error.
            var response = await httpClient.PostAsync("https://api.anthropic.com/v1/messages", content);

            // Unlike the other calls, an HTTP error here is thrown without a log entry.
            if (!response.IsSuccessStatusCode)
            {
                string error = await response.Content.ReadAsStringAsync();
                throw new Exception($"erreur Claude API (fallback mono-chapitre, {response.StatusCode}) : {error}");
            }

            var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            // The text comes from the first element of the content array. A missing property
            // yields null, and the check below throws.
            string? textContent = json["content"]?[0]?["text"]?.ToString();

            if (string.IsNullOrWhiteSpace(textContent))
                throw new Exception("réponse Claude vide (fallback mono-chapitre)");

            // The result is returned without being parsed or validated, so the caller receives
            // whatever text the braces enclose.
            string extractedJson = ExtractJson(textContent);

            // logger succès du fallback
            if (logger != null)
            {
                try
                {
                    var duration = (DateTime.Now - startTime).TotalSeconds;
                    var usage = json["usage"];
                    int inputTokens = usage?["input_tokens"]?.ToObject<int>() ?? 0;
                    int outputTokens = usage?["output_tokens"]?.ToObject<int>() ?? 0;
                    decimal cost = ApiUsageLogger.CalculateClaudeCost(inputTokens, outputTokens);

                    await logger.LogApiCall(
                        "anthropic",
                        "generate_summary_fallback",
                        "success",
                        inputTokens,
                        outputTokens,
                        0m,
                        (decimal)duration,
                        cost,
                        null,
                        new { model = "claude-sonnet-4-6", chunks = chunks.Count, response_chars = extractedJson.Length, pass = "mono_chapter_fallback" }
                    ).ConfigureAwait(false);
                }
                catch { }
            }

            return extractedJson;
        }

        /// <summary>
        /// nettoie la réponse Claude pour garder uniquement le JSON
        /// </summary>
        private string ExtractJson(string textContent)
        {
            // Same cleanup as the inline code in GenerateSummary: the outermost brace span if one
            // exists, otherwise the fence markers removed. Example: a reply of '```json {"a":1}
            // ```' yields {"a":1}.
            textContent = textContent.Trim();
            int start = textContent.IndexOf('{');
            int end = textContent.LastIndexOf('}');

            if (start >= 0 && end > start)
            {
                return textContent.Substring(start, end - start + 1);
            }
            else
            {
                // retirer les marqueurs markdown
                if (textContent.StartsWith("```json")) textContent = textContent.Substring(7);
                if (textContent.StartsWith("```")) textContent = textContent.Substring(3);
                if (textContent.EndsWith("```"))
                    textContent = textContent.Substring(0, textContent.Length - 3);
                return textContent.Trim();
            }
        }

        /// <summary>
        /// valide le summary JSON : vérifie chunk_index strictement croissants + aucun hors-bornes
        /// </summary>
        private void ValidateSummary(string summaryJson, int totalChunks)
        {
            // Parse throws if the text is not a JSON object. The retry loop treats any exception
            // from this method as a failed attempt.
            var summaryObj = Newtonsoft.Json.Linq.JObject.Parse(summaryJson);
            var chaptersArr = summaryObj["chapters"] as Newtonsoft.Json.Linq.JArray;

            if (chaptersArr == null || chaptersArr.Count == 0)
                throw new Exception("sommaire vide (aucun chapitre)");

            var chunkIndices = new List<int>();
            foreach (var ch in chaptersArr)
            {
                // A chapter without chunk_index fails the whole summary, and a non-integer value
                // throws from the cast below.
                var chunkIdxToken = ch["chunk_index"];
                if (chunkIdxToken == null)
                    throw new Exception($"chapitre '{ch["title"]}' sans chunk_index");

                int chunkIdx = (int)chunkIdxToken;

                // The valid range is 0 to totalChunks-1. With 12 chunks, index 12 is rejected, as
                // is any negative index.
                if (chunkIdx < 0 || chunkIdx >= totalChunks)
                    throw new Exception($"chunk_index {chunkIdx} hors limites (0-{totalChunks - 1})");

                chunkIndices.Add(chunkIdx);
            }

            // Example: indices 0, 4, 9 pass; 0, 4, 4 fails on the repeated 4, and 0, 9, 4 fails
            // when 9 is followed by 4.
            for (int k = 1; k < chunkIndices.Count; k++)
            {
                if (chunkIndices[k] <= chunkIndices[k - 1])
                    throw new Exception($"chunk_index non croissant : {chunkIndices[k - 1]} → {chunkIndices[k]}");
            }

            if (chaptersArr.Count < 1)
                throw new Exception("sommaire vide (aucun chapitre généré)");
        }

        /// <summary>
        /// estime le coût de la génération de sommaire
        /// </summary>
        public static double EstimateCost(int transcriptLength)
        {
            // estimation : 1 token ≈ 4 caractères en français
            double inputTokens = transcriptLength / 4.0;
            // sortie estimée : environ 10000 tokens
            double outputTokens = 10000;

            // input : $3 / 1M tokens, compté deux fois
            // output : $15 / 1M tokens
            double costUSD = (inputTokens / 1000000.0 * 3.0 * 2.0) + (outputTokens / 1000000.0 * 15.0);

            // Example: 400,000 characters give 100,000 input tokens, which cost 0.6 at the doubled
            // input rate, plus 0.15 for the fixed 10,000 output tokens, so 0.75 USD in total. The
            // result depends only on the transcript length and does not account for retries or
            // fallback calls.
            return costUSD;
        }
    }
}
