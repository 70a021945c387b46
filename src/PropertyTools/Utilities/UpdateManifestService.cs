/*
 * Fetches a signed JSON update manifest in the background, checks its Ed25519 signature and
 * fields, and compares its latestVersion with the local add-in version to publish a check state, a
 * status message and the manifest info. StartBackgroundRefresh and RefreshNowAsync share one
 * refresh task, started under a lock. That task downloads with a size cap, validates, and then
 * hands the outcome to SetResult, which stores it under the same lock for the property getters to
 * read. Failures along the way are logged and become the Unavailable state instead of reaching
 * callers. GetActiveDownloadUrl then picks one of the stored manifest's download links from a
 * branding setting.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using NSec.Cryptography;

namespace PropertyTools.Utilities
{
    internal static class UpdateManifestService
    {
        /// <summary>
        /// Cap on the manifest body, 256 × 1024 = 262,144 bytes. A larger body raises
        /// BoundedInputException in the download loop, and that source is skipped.
        /// </summary>
        private const int MaximumManifestBytes = 256 * 1024;
        /// <summary>
        /// Only a manifest whose signed manifestVersion equals this value is accepted. Any other
        /// number, or a missing or non-integer field, gives Unavailable.
        /// </summary>
        private const int SupportedManifestVersion = 1;
        private const string FlowManifestUrl = "https://flow.example/Manifest/flowupdateinfo.json";

        /// <summary>
        /// DownloadManifestAsync tries these sources in order. The first one that answers with a
        /// success status and a body under the cap is used, so any later entries act as fallbacks.
        /// </summary>
        private static readonly string[] s_manifestUrls =
        {
            FlowManifestUrl
        };

        /// <summary>
        /// Guards every read and write of the mutable static fields below. Network and parsing work
        /// run outside it.
        /// </summary>
        private static readonly object s_syncRoot = new object();
        /// <summary>
        /// Raw Ed25519 public key passed to VerifySignature. It is decoded once, when the type is
        /// initialized.
        /// </summary>
        private static readonly byte[] s_publicKeyBytes = Convert.FromBase64String("sKYM1a9E14kCqVLt/6UJkQDs+XJDpua+D844l3qk8OU=");
        /// <summary>
        /// One client is shared by all refreshes. A request that runs past the 5-second timeout
        /// surfaces as TaskCanceledException, which DownloadManifestAsync logs before it moves to
        /// the next source.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };

        /// <summary>
        /// Info from the last manifest that passed validation, kept even when the result was
        /// NoUpdateAvailable. It is null before any check and after an Unavailable outcome.
        /// </summary>
        private static UpdateManifestInfo s_latestAvailableUpdate;
        /// <summary>
        /// The single refresh task. While it is unfinished, new refresh requests reuse it instead
        /// of starting another one.
        /// </summary>
        private static Task s_refreshTask;
        /// <summary>
        /// Stored so that RefreshNowAsync can keep the previous value when it is called with null.
        /// </summary>
        private static string s_lastInventorVersion = string.Empty;
        private static UpdateManifestCheckState s_lastCheckState = UpdateManifestCheckState.NotChecked;
        private static string s_lastStatusMessage = "Update information has not been checked yet.";

        internal static UpdateManifestInfo LatestAvailableUpdate
        {
            get
            {
                lock (s_syncRoot)
                {
                    return s_latestAvailableUpdate;
                }
            }
        }

        internal static string ManifestDownloadUrl => FlowManifestUrl;

        /// <summary>
        /// Chooses a link using the branding DownloadUrl setting. "2" to "5" select the matching
        /// optional URL and fall back to the primary URL when that one is null; a missing setting
        /// or any other value uses the primary URL. For example, " 3 " trims to "3", and when
        /// downloadSiteUrl3 is absent the result is DownloadSiteUrl. The method returns an empty
        /// string while no manifest is stored.
        /// </summary>
        internal static string GetActiveDownloadUrl()
        {
            // Read once through the locked getter, so the rest of the method works on one
            // reference even if a refresh replaces the stored info meanwhile.
            var manifest = LatestAvailableUpdate;
            if (manifest == null)
            {
                return string.Empty;
            }

            try
            {
                var branding = PropertyTools.Configuration.FlowBrandingStore.Load();
                var urlType  = branding?.DownloadUrl?.Trim() ?? "1";
                return urlType switch
                {
                    "2"     => manifest.DownloadSiteUrl2 ?? manifest.DownloadSiteUrl,
                    "3"     => manifest.DownloadSiteUrl3 ?? manifest.DownloadSiteUrl,
                    "4"     => manifest.DownloadSiteUrl4 ?? manifest.DownloadSiteUrl,
                    "5"     => manifest.DownloadSiteUrl5 ?? manifest.DownloadSiteUrl,
                    _       => manifest.DownloadSiteUrl,
                };
            }
            catch
            {
                // If loading the branding settings throws, the primary link is used instead.
                return manifest.DownloadSiteUrl;
            }
        }

        internal static UpdateManifestCheckState LastCheckState
        {
            get
            {
                lock (s_syncRoot)
                {
                    return s_lastCheckState;
                }
            }
        }

        internal static string LastStatusMessage
        {
            get
            {
                lock (s_syncRoot)
                {
                    return s_lastStatusMessage;
                }
            }
        }

        /// <summary>
        /// Fire-and-forget variant. It stores the version and starts a refresh unless one is still
        /// running; in that case it only updates the stored version.
        /// </summary>
        internal static void StartBackgroundRefresh(string inventorVersion)
        {
            lock (s_syncRoot)
            {
                s_lastInventorVersion = inventorVersion ?? string.Empty;

                // Coalesces concurrent requests: an unfinished task is left running and no second
                // download starts.
                if (s_refreshTask is { IsCompleted: false })
                {
                    return;
                }

                // The state switches to Checking inside the lock, before the task starts, so
                // readers never see the previous final state while the new check is running.
                s_lastCheckState = UpdateManifestCheckState.Checking;
                s_lastStatusMessage = "Checking for updates...";
                // The lambda reads s_lastInventorVersion when it runs on the thread pool, not at
                // this line.
                s_refreshTask = Task.Run(() => RefreshAsync(s_lastInventorVersion));
            }
        }

        /// <summary>
        /// Awaitable variant. It returns the running task if there is one, otherwise it starts and
        /// returns a new task. A null version keeps the version stored earlier.
        /// </summary>
        internal static Task RefreshNowAsync(string inventorVersion)
        {
            lock (s_syncRoot)
            {
                s_lastInventorVersion = inventorVersion ?? s_lastInventorVersion ?? string.Empty;

                if (s_refreshTask is { IsCompleted: false })
                {
                    return s_refreshTask;
                }

                s_lastCheckState = UpdateManifestCheckState.Checking;
                s_lastStatusMessage = "Checking for updates...";
                s_refreshTask = Task.Run(() => RefreshAsync(s_lastInventorVersion));
                return s_refreshTask;
            }
        }

        /// <summary>
        /// Blocks for up to timeout on the current refresh. It returns true when no refresh was
        /// ever started or the refresh finished in time, and false on timeout. The task reference
        /// is copied under the lock but waited on outside it, so SetResult can still take the lock
        /// while this thread waits.
        /// </summary>
        internal static bool WaitForRefreshCompletion(TimeSpan timeout)
        {
            Task refreshTask;
            lock (s_syncRoot)
            {
                refreshTask = s_refreshTask;
            }

            if (refreshTask == null)
            {
                return true;
            }

            try
            {
                return refreshTask.Wait(timeout);
            }
            catch (AggregateException ex)
            {
                // RefreshAsync catches its own exceptions, so this path is only reached if the
                // task still faults. It logs the flattened exception and reports false.
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Waiting for update manifest refresh failed.", ex.Flatten());
                return false;
            }
        }

        /// <summary>
        /// Runs the download and validation and ends every path with SetResult, including timeouts
        /// and unexpected exceptions, so the state always leaves Checking.
        /// </summary>
        private static async Task RefreshAsync(string inventorVersion)
        {
            try
            {
                var downloadedManifest = await DownloadManifestAsync().ConfigureAwait(false);
                // Null means every source failed. Each failure was already logged inside
                // DownloadManifestAsync.
                if (downloadedManifest == null)
                {
                    SetResult(new UpdateManifestValidationResult(
                        UpdateManifestCheckState.Unavailable,
                        "Update information unavailable."));
                    return;
                }

                var validationResult = ValidateManifest(downloadedManifest.Json, inventorVersion);
                // Logs only when validation produced info, which means the signature was verified
                // and the fields were parsed.
                LogValidatedManifest(downloadedManifest.ManifestUrl, validationResult);
                SetResult(validationResult);
            }
            catch (TaskCanceledException ex)
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest request timed out.", ex);
                SetResult(new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable."));
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest refresh failed.", ex);
                SetResult(new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable."));
            }
        }

        /// <summary>
        /// Tries each source in turn and returns the first successful body together with its URL. A
        /// non-success HTTP status, an oversized body, a timeout or any other exception is logged
        /// and the loop moves on. Returns null when no source succeeded.
        /// </summary>
        private static async Task<DownloadedManifest> DownloadManifestAsync()
        {
            foreach (var manifestUrl in s_manifestUrls)
            {
                try
                {
                    // ResponseHeadersRead lets the call return once headers arrive, so the body is
                    // read through the bounded reader rather than buffered whole first. The
                    // response is disposed when this iteration ends.
                    using var response = await s_httpClient.GetAsync(manifestUrl, HttpCompletionOption.ResponseHeadersRead)
                        .ConfigureAwait(false);

                    if (!response.IsSuccessStatusCode)
                    {
                        PropertyToolsLog.Write(nameof(UpdateManifestService),
                            $"Update manifest request to '{manifestUrl}' returned HTTP {(int)response.StatusCode}.");
                        continue;
                    }

                    // Reads the body with the MaximumManifestBytes cap. Going over the cap
                    // surfaces as the BoundedInputException caught below.
                    var json = await BoundedTextReader.ReadHttpContentAsync(
                        response.Content, MaximumManifestBytes).ConfigureAwait(false);
                    return new DownloadedManifest(manifestUrl, json);
                }
                catch (BoundedInputException ex)
                {
                    PropertyToolsLog.Write(nameof(UpdateManifestService),
                        $"Update manifest from '{manifestUrl}' exceeded the {MaximumManifestBytes:N0}-byte limit.", ex);
                }
                catch (TaskCanceledException ex)
                {
                    PropertyToolsLog.Write(nameof(UpdateManifestService),
                        $"Update manifest request to '{manifestUrl}' timed out.", ex);
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write(nameof(UpdateManifestService),
                        $"Update manifest request to '{manifestUrl}' failed.", ex);
                }
            }

            return null;
        }

        /// <summary>
        /// Writes a one-line summary of a validated manifest. Results without info, which are the
        /// Unavailable outcomes, are not logged here. Free-text values go through SanitizeLogValue
        /// first.
        /// </summary>
        private static void LogValidatedManifest(string manifestUrl, UpdateManifestValidationResult validationResult)
        {
            var manifestInfo = validationResult?.Info;
            if (manifestInfo == null)
            {
                return;
            }

            const string categoryName = nameof(UpdateManifestService);
            PropertyToolsLog.Write(
                categoryName,
                $"Verified update manifest loaded from '{manifestUrl}'. " +
                $"state={validationResult.State}; status='{SanitizeLogValue(validationResult.StatusMessage)}'; " +
                $"latestVersion={manifestInfo.LatestVersion}; releaseDate={manifestInfo.ReleaseDate:yyyy-MM-dd}; " +
                $"expires={manifestInfo.Expires:yyyy-MM-dd}; minInventorVersion={manifestInfo.MinInventorVersion ?? "(none)"}; " +
                $"downloadSiteUrl={manifestInfo.DownloadSiteUrl}; message='{SanitizeLogValue(manifestInfo.Message)}'");
        }

        /// <summary>
        /// Keeps log entries on one line and bounded. CR and LF become spaces, and null or
        /// whitespace-only text becomes empty. Text past 4096 characters is cut, so a
        /// 5,000-character message becomes its first 4,096 characters followed by "...
        /// [truncated]".
        /// </summary>
        private static string SanitizeLogValue(string value)
        {
            var sanitized = string.IsNullOrWhiteSpace(value)
                ? string.Empty
                : value.Replace("\r", " ").Replace("\n", " ").Trim();

            if (sanitized.Length <= 4096)
            {
                return sanitized;
            }

            return sanitized.Substring(0, 4096) + "... [truncated]";
        }

        /// <summary>
        /// Writes state, message and info together under one lock. A null result maps to
        /// Unavailable with the generic message and clears the stored info.
        /// </summary>
        private static void SetResult(UpdateManifestValidationResult result)
        {
            lock (s_syncRoot)
            {
                s_lastCheckState = result?.State ?? UpdateManifestCheckState.Unavailable;
                s_lastStatusMessage = result?.StatusMessage ?? "Update information unavailable.";
                s_latestAvailableUpdate = result?.Info;
            }
        }

        /// <summary>
        /// Turns any parse or validation exception into an Unavailable result, so RefreshAsync
        /// always receives a result object.
        /// </summary>
        private static UpdateManifestValidationResult ValidateManifest(string json, string inventorVersion)
        {
            try
            {
                return ValidateManifestCore(json, inventorVersion);
            }
            catch (JsonException ex)
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest JSON parse failed.", ex);
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest validation failed.", ex);
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }
        }

        /// <summary>
        /// Runs checks in a fixed order: the root is an object, the signature is present and valid
        /// Base64, the signature verifies over the canonical payload, and then each field is
        /// checked. The first failed check logs its reason and returns Unavailable. The signature
        /// is checked before any other field is read, so every value used afterwards is covered by
        /// it. The local version is compared only after all fields pass.
        /// </summary>
        private static UpdateManifestValidationResult ValidateManifestCore(string json, string inventorVersion)
        {
            // Values are copied into strings and DateTimes before the document is disposed,
            // because JsonElements are not usable after disposal.
            using var document = JsonDocument.Parse(json);
            var root = document.RootElement;

            if (root.ValueKind != JsonValueKind.Object)
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest root must be a JSON object.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            if (!TryGetRequiredString(root, "signature", out var signatureBase64))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest is missing a valid signature field.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            byte[] signatureBytes;
            try
            {
                signatureBytes = Convert.FromBase64String(signatureBase64);
            }
            catch (FormatException ex)
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest signature is not valid Base64.", ex);
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            // The payload leaves out the signature field, so the signer must produce
            // byte-identical text from the remaining properties.
            var canonicalPayload = BuildCanonicalPayload(root);
            var payloadBytes = Encoding.UTF8.GetBytes(canonicalPayload);
            if (!VerifySignature(s_publicKeyBytes, payloadBytes, signatureBytes))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest signature verification failed.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            // manifestVersion must be a JSON number that fits in Int32. A string such as "1"
            // fails.
            if (!TryGetRequiredInt32(root, "manifestVersion", out var manifestVersion) ||
                manifestVersion != SupportedManifestVersion)
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService),
                    $"Update manifest version '{manifestVersion}' is not supported.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            // latestVersion must have two to four numeric parts; for example, "2.5" parses as
            // 2.5.0.0.
            if (!TryGetRequiredString(root, "latestVersion", out var latestVersion) ||
                !TryParseComparableVersion(latestVersion, out var latestVersionValue))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest latestVersion is invalid.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            if (!TryGetRequiredIsoDate(root, "releaseDate", out var releaseDate))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest releaseDate is invalid.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            if (!TryGetRequiredIsoDate(root, "expires", out var expires))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest expires is invalid.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            // Compares calendar days in UTC. A manifest stays valid through its whole expiry day
            // and is rejected from the next day on.
            if (expires.Date < DateTime.UtcNow.Date)
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService),
                    $"Update manifest expired on {expires:yyyy-MM-dd}.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            if (!TryGetRequiredString(root, "message", out var message))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Update manifest message is missing.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            // The primary link is required and must be an absolute https URL. It is stored in
            // normalized AbsoluteUri form.
            if (!TryGetRequiredString(root, "downloadSiteUrl", out var downloadSiteUrl) ||
                !Uri.TryCreate(downloadSiteUrl, UriKind.Absolute, out var downloadSiteUri) ||
                !string.Equals(downloadSiteUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService),
                    "Update manifest downloadSiteUrl must be an absolute HTTPS URL.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            // Optional links never fail validation. A missing, null, non-string, blank or
            // non-HTTPS value becomes null, which GetActiveDownloadUrl treats as a reason to use
            // the primary link.
            var downloadSiteUrl2 = TryGetOptionalUrl(root, "downloadSiteUrl2");
            var downloadSiteUrl3 = TryGetOptionalUrl(root, "downloadSiteUrl3");
            var downloadSiteUrl4 = TryGetOptionalUrl(root, "downloadSiteUrl4");
            var downloadSiteUrl5 = TryGetOptionalUrl(root, "downloadSiteUrl5");

            string minInventorVersion = null;
            // An absent or null field means no minimum, and a string is trimmed and kept. Any
            // other JSON type rejects the whole manifest.
            if (root.TryGetProperty("minInventorVersion", out var minInventorVersionElement))
            {
                if (minInventorVersionElement.ValueKind == JsonValueKind.Null)
                {
                    minInventorVersion = null;
                }
                else if (minInventorVersionElement.ValueKind == JsonValueKind.String)
                {
                    minInventorVersion = minInventorVersionElement.GetString()?.Trim();
                }
                else
                {
                    PropertyToolsLog.Write(nameof(UpdateManifestService),
                        "Update manifest minInventorVersion must be a string or null.");
                    return new UpdateManifestValidationResult(
                        UpdateManifestCheckState.Unavailable,
                        "Update information unavailable.");
                }
            }

            // The local version is parsed with the same rules as latestVersion, so the two Version
            // values compare part by part.
            if (!TryParseComparableVersion(BuildVersionInfo.Current.ToString(), out var localVersionValue))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService), "Local add-in version could not be parsed.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.Unavailable,
                    "Update information unavailable.");
            }

            // Built before the compatibility and version checks so that NoUpdateAvailable results
            // also carry info. This keeps LatestAvailableUpdate and its links populated.
            var manifestInfo = new UpdateManifestInfo(
                latestVersion,
                releaseDate.Date,
                expires.Date,
                message.Trim(),
                downloadSiteUri.AbsoluteUri,
                downloadSiteUrl2,
                downloadSiteUrl3,
                downloadSiteUrl4,
                downloadSiteUrl5,
                minInventorVersion);

            // When a minimum is given and the host version does not meet it, or either year cannot
            // be parsed, the result is NoUpdateAvailable, not Unavailable.
            if (!string.IsNullOrWhiteSpace(minInventorVersion) &&
                !IsInventorVersionSupported(inventorVersion, minInventorVersion))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService),
                    "Update manifest requires Inventor " + minInventorVersion + " or newer.");
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.NoUpdateAvailable,
                    "No newer signed version is available for this Inventor version.",
                    manifestInfo);
            }

            var comparison = latestVersionValue.CompareTo(localVersionValue);
            if (comparison < 0)
            {
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.NoUpdateAvailable,
                    "Property-tools is newer than latest official version.",
                    manifestInfo);
            }

            if (comparison == 0)
            {
                return new UpdateManifestValidationResult(
                    UpdateManifestCheckState.NoUpdateAvailable,
                    "Property-tools is already latest version.",
                    manifestInfo);
            }

            PropertyToolsLog.Write(
                nameof(UpdateManifestService),
                "Verified update manifest for Property-tools " + latestVersion + ".");
            return new UpdateManifestValidationResult(
                UpdateManifestCheckState.UpdateAvailable,
                "A newer signed version is available.",
                manifestInfo);
        }

        /// <summary>
        /// Builds the exact text the signature covers: a compact JSON object holding every root
        /// property except "signature", sorted by ordinal name, with each value written by
        /// CanonicalJsonWriter. Ordinal order puts uppercase before lowercase, so "Z" precedes "a",
        /// and the signer must sort the same way.
        /// </summary>
        private static string BuildCanonicalPayload(JsonElement root)
        {
            using var stream = new MemoryStream();
            using var writer = new Utf8JsonWriter(stream, new JsonWriterOptions
            {
                Indented = false,
                SkipValidation = false
            });

            writer.WriteStartObject();
            foreach (var property in root.EnumerateObject()
                         .Where(property => !string.Equals(property.Name, "signature", StringComparison.Ordinal))
                         .OrderBy(property => property.Name, StringComparer.Ordinal))
            {
                writer.WritePropertyName(property.Name);
                CanonicalJsonWriter.WriteCanonical(property.Value, writer);
            }
            writer.WriteEndObject();
            // Flushed before the stream is read so that buffered bytes are included.
            writer.Flush();

            return Encoding.UTF8.GetString(stream.ToArray());
        }

        /// <summary>
        /// Imports the key as a raw Ed25519 public key and verifies the payload against it. Any
        /// exception from key import or verification is logged and counts as a failed check.
        /// </summary>
        private static bool VerifySignature(byte[] publicKeyBytes, byte[] payloadBytes, byte[] signatureBytes)
        {
            try
            {
                var algorithm = SignatureAlgorithm.Ed25519;
                var publicKey = PublicKey.Import(algorithm, publicKeyBytes, KeyBlobFormat.RawPublicKey);
                return algorithm.Verify(publicKey, payloadBytes, signatureBytes);
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService),
                    "Update manifest verification threw an exception.", ex);
                return false;
            }
        }

        /// <summary>
        /// Succeeds only for a present string property that is non-blank after trimming, and
        /// returns the trimmed text. Numbers, null and whitespace-only strings fail.
        /// </summary>
        private static bool TryGetRequiredString(JsonElement root, string propertyName, out string value)
        {
            value = null;
            if (!root.TryGetProperty(propertyName, out var element) ||
                element.ValueKind != JsonValueKind.String)
            {
                return false;
            }

            value = element.GetString()?.Trim();
            return !string.IsNullOrWhiteSpace(value);
        }

        private static string TryGetOptionalUrl(JsonElement root, string propertyName)
        {
            if (!root.TryGetProperty(propertyName, out var element) ||
                element.ValueKind == JsonValueKind.Null)
            {
                return null;
            }

            var value = element.ValueKind == JsonValueKind.String
                ? element.GetString()?.Trim()
                : null;

            if (string.IsNullOrWhiteSpace(value))
            {
                return null;
            }

            if (!Uri.TryCreate(value, UriKind.Absolute, out var uri) ||
                !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                PropertyToolsLog.Write(nameof(UpdateManifestService),
                    "Update manifest " + propertyName + " is set but is not a valid HTTPS URL.");
                return null;
            }

            return uri.AbsoluteUri;
        }

        /// <summary>
        /// Fails for a missing property, a non-number, or a fractional or out-of-range number; in
        /// those cases value stays 0.
        /// </summary>
        private static bool TryGetRequiredInt32(JsonElement root, string propertyName, out int value)
        {
            value = 0;
            return root.TryGetProperty(propertyName, out var element) &&
                   element.ValueKind == JsonValueKind.Number &&
                   element.TryGetInt32(out value);
        }

        /// <summary>
        /// The first parse treats text without an offset as UTC and converts it to UTC. DateOnly
        /// parsing is a second attempt. Either way the time is dropped, so the result is midnight
        /// of a UTC date.
        /// </summary>
        private static bool TryGetRequiredIsoDate(JsonElement root, string propertyName, out DateTime value)
        {
            value = default;

            if (!TryGetRequiredString(root, propertyName, out var raw))
            {
                return false;
            }

            if (DateTimeOffset.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces | DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var dateTimeOffset))
            {
                value = dateTimeOffset.UtcDateTime.Date;
                return true;
            }

            if (DateOnly.TryParse(raw, CultureInfo.InvariantCulture, DateTimeStyles.AllowWhiteSpaces, out var dateOnly))
            {
                value = DateTime.SpecifyKind(dateOnly.ToDateTime(TimeOnly.MinValue), DateTimeKind.Utc);
                return true;
            }

            return false;
        }

        private static bool TryParseComparableVersion(string value, out Version version)
        {
            version = null;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var parts = value.Split('.', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            if (parts.Length is < 2 or > 4)
            {
                return false;
            }

            var components = new int[4];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out var component) ||
                    component < 0)
                {
                    return false;
                }

                components[i] = component;
            }

            version = new Version(components[0], components[1], components[2], components[3]);
            return true;
        }

        /// <summary>
        /// Compares only the extracted year numbers. It returns false when either string has no
        /// year.
        /// </summary>
        private static bool IsInventorVersionSupported(string currentInventorVersion, string minimumInventorVersion)
        {
            if (!TryParseInventorYear(currentInventorVersion, out var currentYear) ||
                !TryParseInventorYear(minimumInventorVersion, out var minimumYear))
            {
                return false;
            }

            return currentYear >= minimumYear;
        }

        /// <summary>
        /// Takes the first standalone four-digit number that starts with 20. For example,
        /// "Professional 2024 SP1" gives 2024, while "20245" does not match because of the word
        /// boundaries.
        /// </summary>
        private static bool TryParseInventorYear(string value, out int year)
        {
            year = 0;
            if (string.IsNullOrWhiteSpace(value))
            {
                return false;
            }

            var match = Regex.Match(value, @"\b20\d{2}\b", RegexOptions.CultureInvariant);
            return match.Success && int.TryParse(match.Value, NumberStyles.None, CultureInfo.InvariantCulture, out year);
        }

        /// <summary>
        /// Keeps the body together with its source URL so that later logging can name the source.
        /// </summary>
        private sealed record DownloadedManifest(string ManifestUrl, string Json);
    }
}
