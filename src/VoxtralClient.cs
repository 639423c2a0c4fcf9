/*
 * Transcribes a WAV file in three phases. First it reads the header and cuts the PCM data into
 * 600-second chunks, each padded by 6 seconds on both sides. Each slice is then wrapped in a fresh
 * WAV header and posted to the Mistral transcription endpoint, with at most six requests running
 * at once. Each response is turned into words with absolute timestamps, keeping only words whose
 * start falls inside that chunk's own window, so overlapping audio is counted once. Finally the
 * words are merged, sorted by start time and serialised in a Deepgram-like JSON shape, and an
 * optional logger records duration, elapsed time and cost. All byte offsets come from ParseWav's
 * data offset, byte rate and block alignment.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace OBSController
{
    /// <summary>
    /// Audio transcription via Voxtral (Mistral API).
    /// - Chunking with overlap around the cut points
    /// - Extraction of PCM bytes from the WAV (without loading everything)
    /// - Concurrent calls controlled by a SemaphoreSlim
    /// - verbose_json responses with segment timestamps
    /// - EDGE FILTERING to avoid duplicates at boundaries
    /// - Deepgram-shaped JSON output
    /// </summary>
    public class VoxtralClient
    {
        /// <summary>
        /// Percentages run from 0 to 95 while chunks finish, then 97 and 100. Calls made after
        /// awaits configured with ConfigureAwait(false) can come from a thread-pool thread.
        /// </summary>
        public delegate void ProgressCallback(string message, int percentage);
        
        // Config
        // 10 min chunks
        private const int CHUNK_SEC = 600;
        // Overlap on each side of a chunk, filtered out by the edge filter
        private const int OVERLAP_SEC = 6;
        // 6 parallel Voxtral calls
        private const int MAX_CONCURRENCY = 6;
        private const string MISTRAL_URL = "https://api.mistral.ai/v1/audio/transcriptions";
        /// <summary>
        /// The same model name goes into every request form and into the logger's metadata.
        /// </summary>
        private const string MODEL = "voxtral-mini-latest";
        
        private readonly string apiKey;
        private readonly HttpClient httpClient;
        
        // Optional usage logger
        private readonly ApiUsageLogger? logger;

        public VoxtralClient(string apiKey, ApiUsageLogger? logger = null)
        {
            this.apiKey = apiKey;
            this.logger = logger;

            // Eight connections per server let all six concurrent uploads hold their own
            // connection. Response bodies are read as sent, with no automatic decompression.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                MaxConnectionsPerServer = 8,
                AutomaticDecompression = System.Net.DecompressionMethods.None
            };
            httpClient = new HttpClient(handler);
            httpClient.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
            // The 30-minute timeout applies to each request, meaning one chunk upload plus its
            // transcription. The response buffer is capped at 100 MiB (104,857,600 bytes).
            httpClient.Timeout = TimeSpan.FromMinutes(30);
            httpClient.MaxResponseContentBufferSize = 104_857_600;
        }

        /// <summary>
        /// Transcrit un fichier audio via Voxtral. Returns un JSON au format Deepgram
        /// { "metadata": { "duration": seconds }, "results": { "channels": [ { "alternatives": [ { "transcript": "...", "words": [...] } ] } ] } }
        /// </summary>
        public async Task<string> TranscribeAudio(string audioFilePath, ProgressCallback? progressCallback = null)
        {
            progressCallback?.Invoke("préparation des segments audio...", 0);

            if (!System.IO.File.Exists(audioFilePath))
                throw new FileNotFoundException("fichier audio introuvable : " + audioFilePath);

            // 1) WAV parsing
            WavInfo wav = ParseWav(audioFilePath);
            // Duration in seconds equals data bytes divided by byte rate. For example, 16 kHz mono
            // 16-bit audio has a byte rate of 32,000, so 57,600,000 bytes give 1,800 seconds.
            double total = (double)wav.DataSize / wav.ByteRate;
            if (total <= 0) throw new Exception("fichier audio vide ou illisible");

            // 2) Building chunks with overlap (sizes in seconds)
            var plan = new List<ChunkPlan>();
            int idx = 0;
            // Example with total = 1,500 s: chunk 0 extracts [0, 606] and keeps [0, 600); chunk 1
            // extracts [594, 1206] and keeps [600, 1200); chunk 2 extracts [1194, 1500] and keeps
            // [1200, 1500). The first chunk gets no leading overlap, and the last is clamped to
            // the end of the audio.
            for (double pos = 0; pos < total; pos += CHUNK_SEC)
            {
                double extractStart = Math.Max(0, pos - OVERLAP_SEC);
                double extractEnd = Math.Min(pos + CHUNK_SEC + OVERLAP_SEC, total);
                // Offsets are relative to the data chunk and rounded down to a whole frame, so a
                // slice never splits a sample. At 32,000 bytes per second with a block align of 2,
                // 594 s gives byte 19,008,000.
                long byteStart = AlignDown((long)(extractStart * wav.ByteRate), wav.BlockAlign);
                long byteEnd = AlignDown((long)Math.Ceiling(extractEnd * wav.ByteRate), wav.BlockAlign);
                if (byteEnd > wav.DataSize) byteEnd = wav.DataSize;
                plan.Add(new ChunkPlan
                {
                    Index = idx++,
                    ExtractStart = extractStart,
                    ByteStart = wav.DataOffset + byteStart,
                    ByteLen = byteEnd - byteStart,
                    KeepLo = pos,
                    KeepHi = Math.Min(pos + CHUNK_SEC, total)
                });
            }

            // 3) Concurrent calls with limited concurrency
            var sw = Stopwatch.StartNew();
            // Each task writes only the slot at its own chunk index, so the array needs no lock
            // and keeps chunk order regardless of completion order.
            var perChunk = new List<Word>[plan.Count];
            int done = 0;

            using var sem = new SemaphoreSlim(MAX_CONCURRENCY);
            // Select starts every task at once. Each task then waits on the semaphore, so at most
            // six run the read, build and request steps at the same time. ToList makes the tasks
            // start exactly once, and Release in finally frees the slot even when a chunk throws.
            var tasks = plan.Select(async p =>
            {
                await sem.WaitAsync().ConfigureAwait(false);
                try
                {
                    // The PCM slice is read inside the semaphore, so at most six slices are in
                    // memory together. At 32,000 bytes per second, a full 612-second slice is
                    // 19,584,000 bytes.
                    var pcm = ReadPcmSlice(audioFilePath, p.ByteStart, p.ByteLen);
                    var wavBytes = BuildWav(pcm, wav.Channels, wav.SampleRate, wav.BitsPerSample);
                    perChunk[p.Index] = await TranscribeChunkAsync(wavBytes, p.ExtractStart, p.KeepLo, p.KeepHi).ConfigureAwait(false);
                    // Tasks finish concurrently, so the counter is incremented atomically. For
                    // example, chunk 2 of 3 reports (int)(95.0 × 2 / 3) = 63 percent.
                    int d = Interlocked.Increment(ref done);
                    progressCallback?.Invoke($"transcription du segment {d}/{plan.Count}...", (int)(95.0 * d / plan.Count));
                }
                finally
                {
                    sem.Release();
                }
            }).ToList();

            // If any chunk still fails after its retries, the exception surfaces here and no JSON
            // is built.
            await Task.WhenAll(tasks).ConfigureAwait(false);
            sw.Stop();

            progressCallback?.Invoke("recombinaison du transcript...", 97);

            var all = new List<Word>();
            foreach (var ws in perChunk)
                if (ws != null) all.AddRange(ws);
            // Chunks can finish in any order, so words are sorted by absolute start time before
            // they are joined; the sort is stable, so the words of a segment, which share its
            // start, keep their spoken order.
            all = all.OrderBy(w => w.Start).ToList();

            // 4) Deepgram-shaped JSON
            string json = BuildDeepgramShapedJson(all, total);

            // 5) Logging (approximate : Voxtral does not return token counts)
            if (logger != null)
            {
                try
                {
                    // Billed minutes come from the audio duration, not the elapsed time, and both
                    // token counts are passed as zero. The empty catch keeps a logging failure
                    // from failing a transcription that already succeeded.
                    decimal minutes = (decimal)(total / 60.0);
                    await logger.LogApiCall("voxtral", "transcribe", "success",
                        0, 0, minutes, (decimal)sw.Elapsed.TotalSeconds,
                        ApiUsageLogger.CalculateVoxtralCost(minutes), null,
                        new { chunks = plan.Count, model = MODEL, language = "fr", words = all.Count }).ConfigureAwait(false);
                }
                catch { }
            }

            progressCallback?.Invoke("transcription terminée !", 100);
            return json;
        }

        /// <summary>
        /// Keeps two separate budgets. Ordinary failures get five attempts, with waits of 2, 4, 8
        /// and 16 seconds between them (doubling, capped at 30 s). A 429 response does not use an
        /// attempt; up to eight are tolerated before giving up. After a 429 has been seen, later
        /// ordinary failures retry without waiting.
        /// </summary>
        private async Task<List<Word>> TranscribeChunkAsync(byte[] wavBytes, double extractStart, double keepLo, double keepHi)
        {
            const int MAX_RETRIES = 5;
            const int MAX_RATE_LIMIT = 8;
            int attempt = 0, rateAttempts = 0;
            int delay = 2000;
            Exception? last = null;

            while (attempt < MAX_RETRIES)
            {
                try
                {
                    // The multipart form is rebuilt on every attempt because the using statement
                    // disposes it at the end of each iteration.
                    using var form = new MultipartFormDataContent();
                    form.Add(new StringContent(MODEL), "model");
                    form.Add(new StringContent("fr"), "language");
                    form.Add(new StringContent("verbose_json"), "response_format");
                    form.Add(new StringContent("segment"), "timestamp_granularities[]");

                    var fileContent = new ByteArrayContent(wavBytes);
                    fileContent.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
                    form.Add(fileContent, "file", "chunk.wav");

                    var response = await httpClient.PostAsync(MISTRAL_URL, form).ConfigureAwait(false);
                    // The body is read before the status check so that it can be quoted in the
                    // error messages below.
                    string body = await response.Content.ReadAsStringAsync().ConfigureAwait(false);

                    if ((int)response.StatusCode == 429)
                    {
                        rateAttempts++;
                        if (rateAttempts > MAX_RATE_LIMIT)
                            throw new Exception($"rate limit Voxtral (429) persistant après {rateAttempts} tentatives. Réduisez MAX_CONCURRENCY ou attendez. Détail : {body}");
                        // A Retry-After given as a delay is honoured. If the header is missing or
                        // given as a date, the wait is 2 seconds times the 429 count, capped at 60
                        // seconds, so the third 429 waits 6 seconds.
                        TimeSpan wait = response.Headers.RetryAfter?.Delta ?? TimeSpan.Zero;
                        if (wait == TimeSpan.Zero) wait = TimeSpan.FromSeconds(Math.Min(60, 2 * rateAttempts));
                        await Task.Delay(wait).ConfigureAwait(false);
                        // Continue skips the attempt counter, so rate limiting never uses up the
                        // five ordinary attempts.
                        continue;
                    }
                    if (!response.IsSuccessStatusCode)
                        throw new Exception($"Voxtral {(int)response.StatusCode} : {body}");

                    // A malformed body makes ParseWords throw, and that counts as an ordinary
                    // failure to be retried.
                    return ParseWords(body, extractStart, keepLo, keepHi);
                }
                catch (Exception ex)
                {
                    // Rate limit exhausted: give up at once instead of retrying.
                    if (rateAttempts > MAX_RATE_LIMIT) throw;
                    last = ex;
                    attempt++;
                    if (attempt >= MAX_RETRIES) break;
                    if (rateAttempts == 0)
                    {
                        await Task.Delay(delay).ConfigureAwait(false);
                        delay = Math.Min(delay * 2, 30000);
                    }
                }
            }
            // The last failure is attached as the inner exception.
            throw new Exception($"Voxtral a échoué après {MAX_RETRIES} tentatives : {last?.Message}", last);
        }

        /// <summary>
        /// Parses Voxtral's verbose_json and filters the timestamps to the [keepLo, keepHi)
        /// interval: the overlapping segment of the previous/next chunk is naturally
        /// discarded, which eliminates duplicates at the cut boundaries.
        /// </summary>
        private static List<Word> ParseWords(string responseBody, double extractStart, double keepLo, double keepHi)
        {
            var words = new List<Word>();

            // Turns a chunk-relative time into an absolute one by adding extractStart, and uses
            // the start as the end when no end is given. Example: in the chunk extracted from 594
            // s, a word at 7.5 s becomes 601.5 and is kept in [600, 1200), while one at 5.0 s
            // becomes 599 and is dropped because the previous chunk keeps it.
            void Push(string? txt, double? st, double? en)
            {
                txt = (txt ?? "").Trim();
                if (st == null || txt.Length == 0) return;
                double ws = extractStart + st.Value;
                if (ws < keepLo || ws >= keepHi) return; // overlap : owned by the adjacent chunk
                words.Add(new Word { W = txt, Start = ws, End = extractStart + (en ?? st.Value) });
            }

            var j = JObject.Parse(responseBody);

            // A non-empty word-level array takes priority, and its text may sit under "word",
            // "text" or "value". When it is present, segments are ignored.
            if (j["words"] is JArray wa && wa.Count > 0)
            {
                foreach (var w in wa)
                    Push((string?)(w["word"] ?? w["text"] ?? w["value"]), (double?)w["start"], (double?)w["end"]);
                return words;
            }

            if (j["segments"] is JArray sa)
            {
                foreach (var s in sa)
                {
                    string txt = (string?)s["text"] ?? "";
                    double? st = (double?)s["start"], en = (double?)s["end"];
                    // A segment's text is split on whitespace, and every token receives the
                    // segment's start and end. The edge filter therefore keeps or drops a whole
                    // segment according to its start time.
                    var toks = txt.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries);
                    if (toks.Length <= 1) Push(txt, st, en);
                    else foreach (var tok in toks) Push(tok, st, en);
                }
            }

            return words;
        }

        /// <summary>Builds a JSON in the Deepgram format with per-word timestamps.</summary>
        private static string BuildDeepgramShapedJson(List<Word> words, double durationSec)
        {
            var wordArray = new JArray();
            foreach (var w in words)
            {
                wordArray.Add(new JObject
                {
                    ["word"] = w.W,
                    ["start"] = w.Start,
                    ["end"] = w.End
                });
            }

            var result = new JObject
            {
                ["metadata"] = new JObject
                {
                    ["duration"] = durationSec
                },
                ["results"] = new JObject
                {
                    ["channels"] = new JArray
                    {
                        new JObject
                        {
                            ["alternatives"] = new JArray
                            {
                                new JObject
                                {
                                    ["transcript"] = string.Join(" ", words.Select(w => w.W)),
                                    ["words"] = wordArray
                                }
                            }
                        }
                    }
                }
            };

            return result.ToString(Newtonsoft.Json.Formatting.None);
        }

        // ───────────────── WAV helpers ─────────────────

        private class WavInfo
        {
            /// <summary>
            /// DataOffset is an absolute file position of the first PCM byte, and DataSize is the
            /// byte count of PCM data.
            /// </summary>
            public long DataOffset, DataSize;
            public int ByteRate, Channels, SampleRate, BitsPerSample, BlockAlign;
        }

        private class ChunkPlan
        {
            public int Index;
            /// <summary>
            /// ExtractStart is the absolute time where the extracted slice begins, used to shift
            /// timestamps in the response. KeepLo and KeepHi bound the window of word start times
            /// that this chunk owns.
            /// </summary>
            public double ExtractStart;
            public long ByteStart, ByteLen;
            public double KeepLo, KeepHi;
        }

        private class Word
        {
            public string W = "";
            /// <summary>
            /// Start and End are absolute seconds from the beginning of the whole file.
            /// </summary>
            public double Start, End;
        }

        /// <summary>
        /// Rounds down to a multiple of align, so 19,008,003 with an align of 4 becomes 19,008,000.
        /// An align of 1 or less returns x unchanged.
        /// </summary>
        private static long AlignDown(long x, int align) => align > 1 ? x - (x % align) : x;

        /// <summary>WAV parser: locates the "fmt" and "data" chunks without loading the whole file.</summary>
        private static WavInfo ParseWav(string path)
        {
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            using var br = new BinaryReader(fs);

            string riff = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
            if (riff != "RIFF") throw new Exception("fichier WAV invalide (entête RIFF absente)");
            // Skips the RIFF size field, because the chunk walk below relies on the actual stream
            // length instead.
            br.ReadInt32();
            string wave = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
            if (wave != "WAVE") throw new Exception("fichier WAV invalide (entête WAVE absente)");

            var info = new WavInfo();
            bool haveFmt = false, haveData = false;

            // Walks the chunk list using each chunk's 8-byte header, a four-character id followed
            // by a 32-bit size.
            while (fs.Position + 8 <= fs.Length)
            {
                string id = System.Text.Encoding.ASCII.GetString(br.ReadBytes(4));
                int size = br.ReadInt32();
                if (id == "fmt ")
                {
                    // Skips the audio format code without checking it.
                    br.ReadInt16();
                    info.Channels = br.ReadInt16();
                    info.SampleRate = br.ReadInt32();
                    info.ByteRate = br.ReadInt32();
                    info.BlockAlign = br.ReadInt16();
                    info.BitsPerSample = br.ReadInt16();
                    // Any fmt bytes beyond the 16 read above are skipped, plus the RIFF pad byte
                    // when the size is odd.
                    if (size > 16) fs.Seek(size - 16, SeekOrigin.Current);
                    if ((size & 1) == 1) fs.Seek(1, SeekOrigin.Current);
                    haveFmt = true;
                }
                else if (id == "data")
                {
                    // Parsing stops at the data chunk, so chunks placed after it are never read.
                    info.DataOffset = fs.Position;
                    info.DataSize = size;
                    haveData = true;
                    break;
                }
                else
                {
                    fs.Seek(size + (size & 1), SeekOrigin.Current);
                }
            }

            if (!haveFmt || !haveData)
                throw new Exception("structure WAV incomplète (chunk fmt ou data manquant)");

            // Fills in values that are missing from the fmt chunk. For example, 2 channels of
            // 16-bit audio give a block align of 4, and at 44,100 Hz a byte rate of 176,400.
            if (info.BlockAlign <= 0) info.BlockAlign = Math.Max(1, info.Channels * info.BitsPerSample / 8);
            if (info.ByteRate <= 0) info.ByteRate = info.SampleRate * info.BlockAlign;

            // Sécurité : si la taille déclarée dépasse la fin réelle (WAV tronqué), on plafonne
            long available = fs.Length - info.DataOffset;
            // A declared size of zero or below also falls back to every byte after the data
            // header.
            if (info.DataSize <= 0 || info.DataSize > available) info.DataSize = available;

            return info;
        }

        /// <summary>Lit uniquement une plage d'octets PCM du fichier (sans tout charger en mémoire).</summary>
        private static byte[] ReadPcmSlice(string path, long absByteStart, long len)
        {
            // Each call opens its own stream, so concurrent chunk tasks never share a file
            // position.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
            fs.Seek(absByteStart, SeekOrigin.Begin);
            var buf = new byte[len];
            int read = 0;
            while (read < len)
            {
                // Read may return fewer bytes than asked, so the loop continues until the slice is
                // full or the file ends. On a short read, the buffer is trimmed to the bytes
                // actually read.
                int n = fs.Read(buf, read, (int)(len - read));
                if (n == 0) break;
                read += n;
            }
            if (read < len) Array.Resize(ref buf, read);
            return buf;
        }

        /// <summary>Builds a complete in-memory RIFF/WAVE (44-byte header + PCM) in the same format.</summary>
        private static byte[] BuildWav(byte[] pcm, int channels, int sampleRate, int bitsPerSample)
        {
            // Block align and byte rate are recomputed from the channel count and bit depth, not
            // copied from the source header.
            int blockAlign = channels * bitsPerSample / 8;
            int byteRate = sampleRate * blockAlign;

            using var ms = new MemoryStream(pcm.Length + 44);
            using var bw = new BinaryWriter(ms);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("RIFF"));
            // 36 is the header size after this field: 4 bytes for "WAVE", 24 for the fmt chunk and
            // 8 for the data chunk header.
            bw.Write(36 + pcm.Length);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("WAVE"));
            bw.Write(System.Text.Encoding.ASCII.GetBytes("fmt "));
            bw.Write(16);
            bw.Write((short)1);               // PCM
            bw.Write((short)channels);
            bw.Write(sampleRate);
            bw.Write(byteRate);
            bw.Write((short)blockAlign);
            bw.Write((short)bitsPerSample);
            bw.Write(System.Text.Encoding.ASCII.GetBytes("data"));
            bw.Write(pcm.Length);
            bw.Write(pcm);
            bw.Flush();
            return ms.ToArray();
        }
    }
}
