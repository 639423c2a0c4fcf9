/*
 * Uploads a local video file to a Backblaze B2 bucket through the AWS S3 SDK and returns a public
 * URL for it. UploadVideoAsync checks the configuration, normalizes the endpoint and takes the
 * signing region from its host. It then builds a dated object key and streams the file with
 * TransferUtility, reporting only percent changes. The URL comes from the CDN base when one is
 * set, otherwise from the endpoint plus the bucket.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Amazon.Runtime;
using Amazon.S3;
using Amazon.S3.Transfer;

namespace OBSController
{
    /// <summary>
    /// Upload des vidéos sur Backblaze B2 par son API compatible S3
    /// </summary>
    public class B2Client
    {
        private readonly ApiConfig config;

        public B2Client(ApiConfig config)
        {
            this.config = config;
        }

        /// <summary>
        /// Envoie le fichier dans le bucket et rend son URL publique
        /// </summary>
        public async Task<string> UploadVideoAsync(string filePath, Action<string> progressCallback = null)
        {
            // All four settings must be present before any network work starts; if one is missing,
            // the method fails at once and no upload is attempted.
            if (string.IsNullOrWhiteSpace(config.B2KeyId) || string.IsNullOrWhiteSpace(config.B2ApplicationKey) ||
                string.IsNullOrWhiteSpace(config.B2BucketName) || string.IsNullOrWhiteSpace(config.B2Endpoint))
                throw new Exception("stockage Backblaze B2 non configuré sur le serveur");

            string endpoint = config.B2Endpoint.Trim().TrimEnd('/');
            if (!endpoint.StartsWith("http://") && !endpoint.StartsWith("https://"))
                endpoint = "https://" + endpoint;
            var endpointUri = new Uri(endpoint);

            var s3Config = new AmazonS3Config
            {
                ServiceURL = endpoint,
                ForcePathStyle = true,
                // B2 ne gère pas les sommes de contrôle "flexibles" du SDK
                RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
                ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
                Timeout = TimeSpan.FromMinutes(30)
            };
            // s3.<région>.backblazeb2.com
            string[] hostParts = endpointUri.Host.Split('.');
            // For a host shaped "s3.<region>.backblazeb2.com" the second label becomes the signing
            // region; any other host shape leaves AuthenticationRegion unset.
            if (hostParts.Length > 2 && hostParts[0] == "s3")
                s3Config.AuthenticationRegion = hostParts[1];

            string key = $"videos/{DateTime.Now:yyyy/MM}/{DateTime.Now:yyyyMMdd_HHmmss}_{Path.GetFileName(filePath)}";

            using (var client = new AmazonS3Client(new BasicAWSCredentials(config.B2KeyId, config.B2ApplicationKey), s3Config))
            using (var transfer = new TransferUtility(client))
            {
                var request = new TransferUtilityUploadRequest
                {
                    BucketName = config.B2BucketName,
                    Key = key,
                    FilePath = filePath
                };
                // The progress event fires many times for each percent. lastPercent is captured by
                // the handler so that only changes reach the callback.
                int lastPercent = -1;
                request.UploadProgressEvent += (s, e) =>
                {
                    if (e.PercentDone == lastPercent) return;
                    lastPercent = e.PercentDone;
                    progressCallback?.Invoke($"Upload de la vidéo : {e.PercentDone}%");
                };

                try
                {
                    await transfer.UploadAsync(request).ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    throw new Exception($"échec de l'upload B2 : {ex.Message}", ex);
                }
            }

            // Each key segment is escaped on its own, so slashes stay path separators while spaces
            // or accents in the file name are percent-encoded.
            string escapedKey = string.Join("/", Array.ConvertAll(key.Split('/'), Uri.EscapeDataString));
            if (!string.IsNullOrWhiteSpace(config.B2CdnUrl))
                return $"{config.B2CdnUrl.TrimEnd('/')}/{escapedKey}";
            // Without a CDN base, the URL is path-style to match ForcePathStyle: the endpoint's
            // scheme and host, then the bucket, then the key.
            return $"{endpointUri.GetLeftPart(UriPartial.Authority)}/{config.B2BucketName}/{escapedKey}";
        }
    }
}
