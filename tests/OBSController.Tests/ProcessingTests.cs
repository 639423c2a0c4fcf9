/*
 * Runs the recording pipeline end to end and also checks its parts one by one. Spoken builds a
 * spoken recording with espeak-ng and ffmpeg, and processing is started through the tray handler
 * or the private ProcessVideoAnalysis. LastTranscript then reads what was stored for the newest
 * transcript: text, summary chapters, chunks with embeddings and the upload URL. Failures and the
 * provider are set with Stubs.Control, and every test that sets one resets it in finally because
 * that state outlives the test. The last tests call ClaudeClient, the transcript chunker,
 * ServerSyncClient and VoxtralClient's WAV helpers directly with fixed inputs.
 */
using System.Diagnostics;
using Newtonsoft.Json.Linq;

namespace OBSController.Tests;

/// <summary>Jobs 8, 9 and 20: processing a recorded file, the server diagnostic, the one-pass summary.</summary>
public class ProcessingTests
{
    private const string Speech =
        "Today we study databases. A database keeps tables with rows and columns. " +
        "Each table stores records about customers and orders. " +
        "Now we move to networks. A network links computers with cables and routers. " +
        "Routers send packets between networks.";

    private static readonly string Media = Path.Combine(Path.GetTempPath(), "cydania-tests");

    private static void Run(string file, string args)
    {
        var p = System.Diagnostics.Process.Start(new ProcessStartInfo(file, args) { UseShellExecute = false, RedirectStandardError = true });
        // Standard error is read to the end before WaitForExit, so a tool that writes a lot to it
        // cannot block on a full pipe while this method waits. The text then goes into the failure
        // message.
        string err = p.StandardError.ReadToEnd();
        p.WaitForExit();
        Assert.True(p.ExitCode == 0, file + " : " + err);
    }

    /// <summary>A short spoken recording (espeak-ng), as a video, an mp3 or the wav itself.</summary>
    private static string Spoken(string extension)
    {
        Directory.CreateDirectory(Media);
        string wav = Path.Combine(Media, "parole.wav");
        // The wav is synthesized once and reused. Every call still returns a new file with a GUID
        // name, so tests never share an output.
        if (!File.Exists(wav))
            Run("espeak-ng", $"-v en -g 20 -s 140 -w \"{wav}\" \"{Speech}\"");
        string output = Path.Combine(Media, $"formation-{Guid.NewGuid():N}{extension}");
        if (extension == ".wav")
            File.Copy(wav, output);
        else
            Run("ffmpeg", extension == ".mp3"
                ? $"-v error -i \"{wav}\" -c:a libmp3lame \"{output}\""
                : $"-v error -f lavfi -i color=c=blue:s=320x180:r=10 -i \"{wav}\" -shortest -c:v mpeg4 -c:a aac \"{output}\"");
        return output;
    }

    private static JObject LastTranscript(out JArray chunks)
    {
        // Last is the newest property of the transcripts object and First is its value.
        // chunks.jsonl holds one JSON object per line, and transcript.json holds the stored
        // record, which is attached to the entry as "stored".
        var entry = (JObject)Stubs.Db()["transcripts"].Last.First;
        string folder = Path.Combine(Stubs.State, "sync", (string)entry["id"]);
        chunks = new JArray(File.ReadAllLines(Path.Combine(folder, "chunks.jsonl")).Select(JObject.Parse));
        entry["stored"] = JObject.Parse(File.ReadAllText(Path.Combine(folder, "transcript.json")));
        return entry;
    }

    private static int Transcripts() => ((JObject)Stubs.Db()["transcripts"]).Count;

    private static Task Process(MainForm main, string file, int jour, string mode, bool shutdown = false) =>
        (Task)Priv.Call(main, "ProcessVideoAnalysis", file, jour, shutdown, false, mode);

    /// <summary>
    /// &amp;&amp; makes this false for any other form, so it can be chained with ||.
    /// </summary>
    private static bool Confirm(Form f) => Ui.IsMessage(f, "Lancer le traitement ?") && Ui.Reply(f, DialogResult.Yes);

    [Fact]
    public void ProcessFromTrayWithDeepgram()
    {
        string email = Stubs.SignedIn(paid: true);
        Stubs.Control("set_provider", "value=deepgram");
        string video = Spoken(".mp4");
        int before = Transcripts();
        var main = App.Start();
        try
        {
            Ui.Run(async () =>
            {
                Priv.Handler(main, "OnProcessExistingVideo");
                // Done means both a new transcript record and the end-of-processing mail for this
                // user.
                await Ui.Until(() => Transcripts() > before && Stubs.Outbox().Contains($"{email} | Traitement terminé"), 240, "traitement");
            }, f =>
            {
                if (f is FormationInfoForm form)
                {
                    form.BeginInvoke(new Action(async () =>
                    {
                        var jours = Priv.Get<ComboBox>(form, "cboJours");
                        await Ui.Until(() => jours.Items.Count == 3, what: "jours de la formation");
                        // another course picked while the first one's days load: only the selected course's days
                        var formations = Priv.Get<ComboBox>(form, "cboFormations");
                        // Switching to the second course and straight back starts a second load of
                        // days while the first may still be running. After both, exactly three
                        // days must remain.
                        formations.SelectedIndex = 1;
                        formations.SelectedIndex = 0;
                        await Ui.Until(() => jours.Items.Count >= 3, what: "jours rechargés");
                        // The 1.5 s pause gives a late answer from the abandoned load time to
                        // arrive; a count other than three would mean it was added to the list.
                        await Task.Delay(1500);
                        Assert.Equal(3, jours.Items.Count);
                        Assert.Equal("Jour 1 (Sans vidéo)", jours.Items[0].ToString());
                        // The path is set without the file dialog, so the OK button's state is
                        // refreshed by hand before the click.
                        Priv.Set(form, "VideoFilePath", video);
                        var ok = form.Controls.OfType<Button>().Single(b => b.Text == "OK");
                        Priv.Call(form, "UpdateOKButtonState", ok);
                        ok.PerformClick();
                    }));
                    return true;
                }
                return Confirm(f);
            });

            var entry = LastTranscript(out var chunks);
            var stored = (JObject)entry["stored"];
            Assert.Equal(121, (int)entry["jour_formation_id"]);
            Assert.Equal("video", (string)stored["recording_type"]);
            Assert.False(string.IsNullOrWhiteSpace((string)stored["transcript_text"]));
            Assert.Equal((int)stored["chunks_count"], chunks.Count);
            // summary_json is itself a JSON string and is parsed again; each chapter must have one
            // timestamp per key concept.
            var chapters = (JArray)JObject.Parse((string)stored["summary_json"])["chapters"];
            Assert.NotEmpty(chapters);
            Assert.All(chapters, c => Assert.Equal(((JArray)c["key_concepts"]).Count, ((JObject)c["concept_timestamps"]).Count));
            // The first chunk's embedding, stored as a JSON string, must have 256 values.
            Assert.Equal(256, JArray.Parse((string)chunks[0]["embedding_json"]).Count);

            string url = (string)stored["video_url"];
            Assert.StartsWith("https://s3.eu-central-003.backblazeb2.com/cydania-videos/videos/", url);
            // Downloading the stored URL must give back exactly the bytes of the source video.
            Assert.Equal(File.ReadAllBytes(video), new HttpClient().GetByteArrayAsync(url).GetAwaiter().GetResult());
            Assert.Contains("stagiaire1@acme.example | Nouvelle vidéo en ligne", Stubs.Outbox());
            // Usage rows are flattened to api/status so that each service's success can be
            // checked.
            var apis = Stubs.Db()["usage"].Select(u => (string)u["api_name"] + "/" + (string)u["status"]).ToList();
            Assert.Contains("deepgram/success", apis);
            Assert.Contains("anthropic/success", apis);
            Assert.Contains("openai/success", apis);
        }
        finally
        {
            App.Quit(main);
        }
    }

    [Fact]
    public void ProcessAudioWithVoxtral()
    {
        Stubs.SignedIn(paid: true);
        Stubs.Control("set_provider", "value=voxtral");
        string audio = Spoken(".wav");
        byte[] original = File.ReadAllBytes(audio);
        var main = App.Start();
        try
        {
            // shutdown: true makes the run end with the recorded shutdown command.
            Ui.Run(() => Process(main, audio, 151, "audio", shutdown: true), Confirm);
            Stubs.Called("shutdown /s /t 30");
            var stored = (JObject)LastTranscript(out var chunks)["stored"];
            Assert.Equal("audio", (string)stored["recording_type"]);
            Assert.Equal(151, (int)stored["jour_formation_id"]);
            Assert.NotEmpty(chunks);
            // For audio, the uploaded file keeps the wav extension.
            Assert.EndsWith(".wav", (string)stored["video_url"]);
            // the words of each Voxtral segment keep their spoken order
            Assert.Equal((string)Stubs.Db()["transcriptions"].Last(), (string)stored["transcript_text"]);
            // the user's own .wav is neither overwritten nor deleted
            Assert.Equal(original, File.ReadAllBytes(audio));
            Assert.Contains(Stubs.Db()["usage"], u => (string)u["api_name"] == "voxtral" && (string)u["status"] == "success");
        }
        finally
        {
            // The provider is put back to deepgram, the one the other tests run with.
            Stubs.Control("set_provider", "value=deepgram");
            App.Quit(main);
        }
    }

    [Fact]
    public void UnpaidAccountStopsAtQuotaCheck()
    {
        Stubs.SignedIn(paid: false);
        int before = Transcripts(), usage = Stubs.Db()["usage"].Count();
        var main = App.Start();
        try
        {
            Ui.Run(() => Process(main, Spoken(".mp4"), 121, "video"),
                f => Ui.IsMessage(f, "Abonnement requis") && Ui.Reply(f, DialogResult.Yes));
            // Unchanged transcript and usage counts show that processing stopped before any
            // provider call and before any sync.
            Assert.Equal(before, Transcripts());
            Assert.Equal(usage, Stubs.Db()["usage"].Count());
            Stubs.Called("xdg-open https://cydania.example/abonnement.php");
        }
        finally
        {
            App.Quit(main);
        }
    }

    [Fact]
    public void UploadFailureLeavesOnlyAWarning()
    {
        Stubs.SignedIn(paid: true);
        // Every request to the bucket path answers 403 until the finally block clears the
        // failures.
        Stubs.Control("fail", "host=s3.eu-central-003.backblazeb2.com&path=cydania-videos&status=403");
        var main = App.Start();
        try
        {
            bool warned = false;
            Ui.Run(() => Process(main, Spoken(".mp4"), 122, "video"),
                f => Confirm(f) || (Ui.IsMessage(f, "l'upload de la vidéo a échoué") && (warned = Ui.Reply(f, DialogResult.OK))));
            Assert.True(warned);
            var stored = (JObject)LastTranscript(out var chunks)["stored"];
            Assert.Equal(122, (int)stored["jour_formation_id"]);
            // The failed upload leaves video_url as a JSON null, while the transcript and all its
            // chunks are still stored.
            Assert.Equal(JTokenType.Null, stored["video_url"].Type);
            Assert.Equal((int)stored["chunks_count"], chunks.Count);
        }
        finally
        {
            Stubs.Control("fail");
            App.Quit(main);
        }
    }

    [Fact]
    public void ServerErrorOffersDiagnostic()
    {
        string email = Stubs.SignedIn(paid: true);
        Stubs.Control("fail", "host=cydania.example&path=ping.php&status=503");
        var main = App.Start();
        var rows = new List<string>();
        Form dialog = null;
        try
        {
            Ui.Run(() => Process(main, Spoken(".mp4"), 123, "video"), f =>
            {
                if (Confirm(f)) return true;
                // Both phrases must be in the same message before the diagnostic offer is
                // accepted.
                if (Ui.IsMessage(f, "impossible de se connecter au serveur") && Ui.IsMessage(f, "diagnostic"))
                    return Ui.Reply(f, DialogResult.Yes);
                if (f is DiagnosticForm diag)
                {
                    dialog = diag;
                    // Each result row is reduced to its first three columns joined by " | " so it
                    // can be compared with the expected list.
                    rows.AddRange(Priv.Get<ListView>(diag, "lstResults").Items.Cast<ListViewItem>()
                        .Select(i => string.Join(" | ", i.SubItems.Cast<ListViewItem.ListViewSubItem>().Take(3).Select(s => s.Text))));
                    return Ui.Reply(f, DialogResult.OK);
                }
                return false;
            });
        }
        finally
        {
            Stubs.Control("fail");
            App.Quit(main);
        }
        // Rows must come in this order: server access and key fetch succeed, while the two pings
        // and the gzip upload get the injected 503.
        Assert.Equal(new[] { "accès au serveur | OK | 200", "ping sans token | ÉCHEC | 503", "ping avec token | ÉCHEC | 503",
            "récupération des clés API | OK | 200", "envoi JSON compressé (gzip) | ÉCHEC | 503" }, rows);
        Assert.True(dialog.IsDisposed, "DiagnosticForm fermé sans être libéré");
        Assert.Contains($"{email} | Échec du traitement", Stubs.Outbox());
    }

    private static ApiConfig Keys()
    {
        // Signs in only when nobody is signed in, so a test can reuse the current user. The keys
        // come from the local config, completed by FetchApiKeys.
        if (AuthenticationHelper.CurrentUser == null) Stubs.SignedIn();
        var config = ApiConfig.LoadLocal();
        config.FetchApiKeys();
        return config;
    }

    [Fact]
    public void LegacyOnePassSummary()
    {
        var summary = JObject.Parse(new ClaudeClient(Keys().AnthropicApiKey).GenerateSummary(Speech).GetAwaiter().GetResult());
        var chapter = ((JArray)summary["chapters"]).Single();
        // A one-pass summary of the whole speech must give exactly one chapter starting at
        // 00:00:00, and databases must appear in its topic or key concepts.
        Assert.Equal("00:00:00", (string)chapter["timestamp"]);
        Assert.Contains("databases", (string)summary["main_topic"] + " " + string.Join(" ", chapter["key_concepts"]));
    }

    private static List<TextChunk> Chunks(params string[] texts) =>
        texts.Select((t, i) => new TextChunk { Id = i, StartTime = i * 90, EndTime = i * 90 + 90, Text = t, WordCount = t.Split(' ').Length }).ToList();

    [Fact]
    public void ClaudeTwoPassesThenMonoChapterFallbackAndValidation()
    {
        var claude = new ClaudeClient(Keys().AnthropicApiKey);
        var topics = JObject.Parse(claude.GenerateSummaryFromChunks(Chunks(
            "databases tables rows columns records queries", "networks routers cables packets switches",
            "security passwords encryption keys certificates")).GetAwaiter().GetResult());
        // Three unrelated topics must give one chapter per chunk, at indexes 0, 1 and 2.
        Assert.Equal(new[] { 0, 1, 2 }, topics["chapters"].Select(c => (int)c["chunk_index"]));

        // no transition at any confidence threshold: three tries, then one chapter
        var same = JObject.Parse(claude.GenerateSummaryFromChunks(Chunks(
            "databases tables rows columns", "databases tables rows columns")).GetAwaiter().GetResult());
        Assert.Equal(0, (int)same["chapters"].Single()["chunk_index"]);

        var refused = new ClaudeClient("clé-invalide");
        // An invalid key fails every try, so the error names the three attempts.
        var ex = Assert.ThrowsAny<Exception>(() => refused.GenerateSummaryFromChunks(Chunks("a b c")).GetAwaiter().GetResult());
        Assert.Contains("échec après 3 tentatives", ex.Message);

        // Indexes 0, 2, 2 fail because a repeated index counts as not increasing. With 3 chunks,
        // index 3 is past the last valid index, 2.
        Assert.Contains("non croissant", Assert.ThrowsAny<Exception>(() => Priv.Call(claude, "ValidateSummary",
            "{\"chapters\":[{\"chunk_index\":0},{\"chunk_index\":2},{\"chunk_index\":2}]}", 3)).Message);
        Assert.Contains("hors limites", Assert.ThrowsAny<Exception>(() => Priv.Call(claude, "ValidateSummary",
            "{\"chapters\":[{\"chunk_index\":0},{\"chunk_index\":3}]}", 3)).Message);
    }

    [Fact]
    public void TranscriptChunksOf200WordsOverlapping30()
    {
        // The input has 430 words, each starting at i*0.5 and ending at i*0.5+0.4.
        var words = new JArray(Enumerable.Range(0, 430).Select(i => new JObject { ["word"] = "w" + i, ["start"] = i * 0.5, ["end"] = i * 0.5 + 0.4 }));
        string json = new JObject { ["results"] = new JObject { ["channels"] = new JArray(new JObject {
            ["alternatives"] = new JArray(new JObject { ["transcript"] = "", ["words"] = words }) }) } }.ToString();
        var chunks = (List<TextChunk>)Priv.Call(App.Create(), "ChunkTranscript", json);
        // Windows of 200 words with 30 of overlap advance by 170: words 0-199, 170-369 and
        // 340-429, the last holding 90.
        Assert.Equal(new[] { 200, 200, 90 }, chunks.Select(c => c.WordCount));
        Assert.Equal(new[] { 0, 1, 2 }, chunks.Select(c => c.Id));
        Assert.StartsWith("w170 ", chunks[1].Text);
        // Chunk 1 starts at word 170's start, 170*0.5 = 85; chunk 2 ends at word 429's end, 214.5
        // + 0.4 = 214.9.
        Assert.Equal(85m, chunks[1].StartTime);
        Assert.Equal(214.9m, chunks[2].EndTime);
        // With no transcript field, the plain text is the words joined by single spaces.
        Assert.Equal("w0 w1 w2", DeepgramClient.ExtractPlainText(
            "{\"results\":{\"channels\":[{\"alternatives\":[{\"words\":[{\"word\":\"w0\"},{\"word\":\"w1\"},{\"word\":\"w2\"}]}]}]}}"));
    }

    private static AnalysisData Analysis(int count) => new AnalysisData
    {
        JourFormationId = 152, TranscriptJson = "{}", TranscriptText = "texte", SummaryJson = "{}", RecordingType = "video",
        Chunks = Enumerable.Range(0, count).Select(i => new EmbeddingResult { ChunkId = i, Text = "segment " + i, Embedding = new float[] { 1, 0 } }).ToList()
    };

    [Fact]
    public void SyncRetries5xxAndRecoversFromALostAnswer()
    {
        var config = Keys();
        var client = new ServerSyncClient(config.ServerApiUrl, config.ServerApiToken);
        try
        {
            // a 502 on the first batch is retried
            Stubs.Control("fail");
            // One 502 on the chunk sync is retried, and all 60 chunks end up stored.
            Stubs.Control("fail", "host=cydania.example&path=sync_chunks.php&status=502&count=1");
            int id = client.SyncAnalysisResults(Analysis(60)).GetAwaiter().GetResult();
            Assert.Equal(60, (int)Stubs.Db()["transcripts"][id.ToString()]["chunks"]);

            // every answer lost although the chunks were stored: sync_status settles it
            Stubs.Control("fail");
            Stubs.Control("fail", "host=cydania.example&path=sync_chunks.php&status=-502&count=3");
            id = client.SyncAnalysisResults(Analysis(40)).GetAwaiter().GetResult();
            Assert.Equal(40, (int)Stubs.Db()["transcripts"][id.ToString()]["chunks"]);

            // refused and not stored: the error stays
            Stubs.Control("fail");
            Stubs.Control("fail", "host=cydania.example&path=sync_chunks.php&status=400&count=1");
            // A 400 is not recovered from: the call throws with the status name in its message.
            var ex = Assert.ThrowsAny<Exception>(() => client.SyncAnalysisResults(Analysis(10)).GetAwaiter().GetResult());
            Assert.Contains("erreur serveur (BadRequest)", ex.Message);
        }
        finally
        {
            Stubs.Control("fail");
        }
    }

    [Fact]
    public void VoxtralWavSlicingAndEdgeFilter()
    {
        // a WAV with an odd-sized LIST chunk before "data"
        string wav = Path.Combine(Media, "entete.wav");
        Directory.CreateDirectory(Media);
        // The data is 32000 bytes of a repeating 0-255 ramp, so any slice shows where it was read
        // from.
        byte[] pcm = Enumerable.Range(0, 32000).Select(i => (byte)i).ToArray();
        using (var w = new BinaryWriter(File.Create(wav)))
        {
            w.Write("RIFF".ToCharArray()); w.Write(0); w.Write("WAVE".ToCharArray());
            w.Write("fmt ".ToCharArray()); w.Write(16); w.Write((short)1); w.Write((short)1); w.Write(16000); w.Write(32000); w.Write((short)2); w.Write((short)16);
            // A 3-byte LIST chunk is padded to 4 under the RIFF even-size rule. The header
            // therefore runs 12 (RIFF, size, WAVE) + 24 (fmt) + 12 (LIST) + 8 (data header) = 56,
            // the expected DataOffset.
            w.Write("LIST".ToCharArray()); w.Write(3); w.Write(new byte[] { 1, 2, 3, 0 });
            w.Write("data".ToCharArray()); w.Write(pcm.Length); w.Write(pcm);
        }
        var info = Priv.Call(typeof(VoxtralClient), "ParseWav", wav);
        Assert.Equal(56L, Priv.Get<long>(info, "DataOffset"));
        Assert.Equal(32000L, Priv.Get<long>(info, "DataSize"));
        // 32000 = 16000 Hz x 1 channel x 2 bytes per sample.
        Assert.Equal(32000, Priv.Get<int>(info, "ByteRate"));
        // 1003 rounded down to a multiple of 4 gives 1000.
        Assert.Equal(1000L, (long)Priv.Call(typeof(VoxtralClient), "AlignDown", 1003L, 4));
        // Offset 56 + 100 with length 50 must return pcm bytes 100 to 149.
        byte[] slice = (byte[])Priv.Call(typeof(VoxtralClient), "ReadPcmSlice", wav, 56L + 100, 50L);
        Assert.Equal(pcm.Skip(100).Take(50), slice);
        byte[] rebuilt = (byte[])Priv.Call(typeof(VoxtralClient), "BuildWav", slice, 1, 16000, 16);
        // The rebuilt file is a 44-byte header plus the 50 data bytes.
        Assert.Equal(44 + 50, rebuilt.Length);

        // chunk extracted from 594 s, keeping [600, 1200): words of the overlap belong to the neighbours
        string body = "{\"words\":[{\"word\":\"avant\",\"start\":3.0,\"end\":3.5},{\"word\":\"dedans\",\"start\":7.0,\"end\":7.5},{\"word\":\"apres\",\"start\":606.5}]}";
        // Word times are relative to the 594 s start. avant at 597 and apres at 1200.5 fall
        // outside [600, 1200), while dedans at 601 stays, with its absolute start.
        var words = (System.Collections.IList)Priv.Call(typeof(VoxtralClient), "ParseWords", body, 594.0, 600.0, 1200.0);
        Assert.Equal("dedans", Priv.Get<string>(words.Cast<object>().Single(), "W"));
        Assert.Equal(601.0, Priv.Get<double>(words[0], "Start"));
    }
}
