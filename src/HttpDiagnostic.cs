/*
 * Runs five short requests against the server, one after another, to find where a connection
 * fails. They hit the site root, ping.php without and then with the X-API-Token header,
 * get_api_keys.php, and finally ping.php with a gzip-compressed JSON POST. RunTest times each
 * request and turns every outcome, exceptions included, into a DiagnosticResult. The returned list
 * therefore always holds five entries in that order.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;

namespace OBSController
{
    /// <summary>
    /// Diagnostic de connexion au serveur : une série de requêtes courtes, chacune avec
    /// son résultat, son code HTTP et sa durée
    /// </summary>
    public static class HttpDiagnostic
    {
        public class DiagnosticResult
        {
            public string TestName { get; set; }
            public bool Success { get; set; }
            public string StatusCode { get; set; }
            public long DurationMs { get; set; }
            public string Message { get; set; }
        }

        public static async Task<List<DiagnosticResult>> TestServerConnection(string serverUrl, string apiToken)
        {
            // A trailing slash is removed so paths join with exactly one slash. A null URL becomes
            // empty, which yields relative URLs that fail inside RunTest rather than here.
            string url = (serverUrl ?? "").TrimEnd('/');
            var results = new List<DiagnosticResult>();

            using (var client = new HttpClient { Timeout = TimeSpan.FromSeconds(15) })
            {
                client.DefaultRequestHeaders.UserAgent.ParseAdd("cydania-desktop/1.0");

                // The root test passes on any HTTP answer because it only checks reachability; the
                // other tests need a success status.
                results.Add(await RunTest(client, "accès au serveur", true,
                    () => new HttpRequestMessage(HttpMethod.Get, url + "/")));

                results.Add(await RunTest(client, "ping sans token", false,
                    () => new HttpRequestMessage(HttpMethod.Get, url + "/ping.php")));

                results.Add(await RunTest(client, "ping avec token", false,
                    () => WithToken(new HttpRequestMessage(HttpMethod.Get, url + "/ping.php"), apiToken)));

                results.Add(await RunTest(client, "récupération des clés API", false,
                    () => WithToken(new HttpRequestMessage(HttpMethod.Get, url + "/get_api_keys.php"), apiToken)));

                // Checks that the server accepts a body sent as gzip bytes and marked with the
                // X-Compressed-Json header.
                results.Add(await RunTest(client, "envoi JSON compressé (gzip)", false, () =>
                {
                    var content = new ByteArrayContent(ServerSyncClient.CompressGzip("{\"diagnostic\":true,\"client\":\"cydania-desktop\"}"));
                    content.Headers.ContentType = new System.Net.Http.Headers.MediaTypeHeaderValue("application/octet-stream");
                    content.Headers.Add("X-Compressed-Json", "gzip");
                    return WithToken(new HttpRequestMessage(HttpMethod.Post, url + "/ping.php") { Content = content }, apiToken);
                }));
            }

            return results;
        }

        private static HttpRequestMessage WithToken(HttpRequestMessage request, string apiToken)
        {
            // With an empty token no header is added, so the "with token" tests then send the same
            // request as the anonymous ping.
            if (!string.IsNullOrEmpty(apiToken))
                request.Headers.Add("X-API-Token", apiToken);
            return request;
        }

        /// <summary>
        /// Exécute une requête ; anyAnswer : toute réponse HTTP compte comme un succès
        /// (le serveur est joignable)
        /// </summary>
        private static async Task<DiagnosticResult> RunTest(HttpClient client, string name, bool anyAnswer, Func<HttpRequestMessage> createRequest)
        {
            var result = new DiagnosticResult { TestName = name };
            var sw = Stopwatch.StartNew();
            try
            {
                // The request is built inside the try, so an invalid URL is also reported as a
                // failed test; the response is disposed once its body has been read.
                using (var response = await client.SendAsync(createRequest()))
                {
                    string body = await response.Content.ReadAsStringAsync();
                    result.StatusCode = ((int)response.StatusCode).ToString();
                    result.Success = anyAnswer || response.IsSuccessStatusCode;
                    // Bodies longer than 200 characters are cut to their first 200 plus "..." to
                    // fit the detail column.
                    result.Message = body.Length > 200 ? body.Substring(0, 200) + "..." : body;
                }
            }
            catch (Exception ex)
            {
                result.StatusCode = "-";
                result.Success = false;
                // When a network error is wrapped, the inner exception carries the underlying
                // cause, so its message is shown instead of the wrapper's.
                result.Message = (ex.InnerException ?? ex).Message;
            }
            // The duration is recorded on both paths, so a request that hits the 15 second client
            // timeout shows about 15000 ms.
            result.DurationMs = sw.ElapsedMilliseconds;
            return result;
        }
    }
}
