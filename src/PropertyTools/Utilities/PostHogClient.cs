/*
 * Sends license and person telemetry to PostHog's capture endpoint, and asks its decide endpoint
 * whether the add-in may enable modeling commands. CheckAddonEnabledAsync runs an identify and
 * then EvaluateDecideAsync. EvaluateDecideAsync checks the breach-flag payloads and then the
 * addon_enabled flag, and returns true on a non-success status; the caller also returns true on
 * timeouts and exceptions. ReportLicenseCheckedAsync copies its arguments into a ReportClosure and
 * returns at once, while the closure identifies and captures on a thread-pool task. Identify and
 * decide build their person properties with BuildPersonProperties. Results are left in static
 * state exposed through LastResponseSummary, AddonEnabledFlag, KillSwitchReason and
 * KillSwitchContact.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PropertyTools.Utilities
{
    internal static class PostHogClient
    {
        /// <summary>
        /// Caps on how much of a response body BoundedTextReader reads: 262,144 bytes for decide
        /// replies, which are parsed, and 65,536 bytes for capture replies, which are only logged.
        /// </summary>
        private const int MaximumDecideResponseBytes = 256 * 1024;
        private const int MaximumTelemetryResponseBytes = 64 * 1024;
        /// <summary>
        /// Sent as api_key in the identify, capture and decide bodies; EvaluateDecideAsync masks it
        /// before logging its request.
        /// </summary>
        private const string ApiKey = "phc_YOUR_POSTHOG_PROJECT_KEY";
        /// <summary>
        /// Base address for BuildApiUri; each endpoint path is resolved against it.
        /// </summary>
        private const string ApiHost = "https://analytics.example";
        /// <summary>
        /// Sent as the program event property on license_checked, and as Program (capital P) in the
        /// decide person properties only.
        /// </summary>
        private const string ProgramName = "Inventor";
        private const int IdentifyTimeoutMs = 1500;      // Cap wall-clock cost when offline.
        private const int DecideTimeoutMs = 1500;        // Cap kill-switch check when offline.
        private const int CaptureTimeoutMs = 3000;       // License telemetry should finish promptly, but slow networks are not fatal.
        /// <summary>
        /// TryEvaluatePayloadKillSwitch checks these in array order. The first flag that is active
        /// and has a payload with addon_enabled false wins, so reordering changes which reason and
        /// contact are reported.
        /// </summary>
        private static readonly string[] s_killSwitchFlagNames =
        {
            "trial-breach",
            "license-breach",
            "signer-breach"
        };
        /// <summary>
        /// Removed from the person through $unset on each identify. BuildPersonProperties sets none
        /// of these keys, so the version and build reach the service only as license_checked event
        /// properties.
        /// </summary>
        private static readonly string[] s_personVersionPropertiesToUnset =
        {
            "inventor_version",
            "inventor_build",
            "vault_version",
            "vault_build",
            "adsk_version",
            "adsk_build"
        };
        /// <summary>
        /// Shared by all requests. Its 5 s Timeout is above the 1500 and 3000 ms token budgets, so
        /// the token normally cancels first; either way the cancellation surfaces as
        /// OperationCanceledException.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(5)
        };
        /// <summary>
        /// Starts as the initial text and becomes Pending… when a report starts. When SendAsync
        /// ends it becomes an HTTP status, timeout, or an exception type name.
        /// </summary>
        private static volatile string s_lastResponseSummary = "Not yet reported";
        /// <summary>
        /// Holds unchecked until CheckAddonEnabledAsync runs and pending while it runs, then ends
        /// as true, false, timeout or error.
        /// </summary>
        private static volatile string s_addonEnabledFlag = "unchecked";

        // Most recent send result.
        // Written only from the fire-and-forget Task started by ReportLicenseCheckedAsync,
        // read by the UI thread. volatile gives cross-thread visibility without a lock.
        public static string LastResponseSummary => s_lastResponseSummary;

        // Diagnostic: what the addon_enabled flag evaluated to during this startup check.
        // "pending" = check hasn't finished yet.
        public static string AddonEnabledFlag => s_addonEnabledFlag;

        // State for the background license_checked report.
        private sealed class ReportClosure
        {
            /// <summary>
            /// Holds the ReportLicenseCheckedAsync arguments for the background task;
            /// appBuildNumber is set on the calling thread before Task.Run.
            /// </summary>
            public string installId;
            public string userId;
            public LicenseInfo licenseInfo;
            public string inventorVersion;
            public string inventorBuild;
            public string appBuildNumber;

            // Identifies the person, then sends the license_checked capture, bounded by CaptureTimeoutMs.
            internal async Task SendAsync()
            {
                // One 3000 ms token covers both the identify and the capture, so a slow identify
                // shortens the time left for the capture.
                using (CancellationTokenSource cts = new CancellationTokenSource(CaptureTimeoutMs))
                try {
                    // This call is inside the same try, so if identify throws, the capture is not
                    // sent and the summary shows the identify timeout or exception. A non-success
                    // identify status only logs and does not stop the capture.
                    await PostHogClient.IdentifyPersonCoreAsync(installId, userId, licenseInfo, inventorVersion, inventorBuild, cts.Token).ConfigureAwait(false);
                    string[] modules = LicenseHelper.GetEffectiveModulesForRuntime(licenseInfo).ToArray();
                    // A null licenseInfo gives invalid; otherwise the State enum name is
                    // lowercased.
                    string stateStr = licenseInfo?.State.ToString().ToLowerInvariant() ?? "invalid";
                    string effectiveModeStr = LicenseHelper.DetermineEffectiveWorkingState(licenseInfo).ToString();
                    // Empty when licenseInfo is null; otherwise the expiry formatted as
                    // yyyy-MM-dd.
                    string validUntil = licenseInfo?.ValidUntil == default ? string.Empty
                        : licenseInfo.ValidUntil.ToString("yyyy-MM-dd");

                    // Some values are sent twice: licence_id and license_id carry the same id, and
                    // user_id and user_name both come from userId. Blank ids become unknown, and
                    // trial_start_date is always sent empty.
                    Dictionary<string, object> payload = new Dictionary<string, object>
                    {
                        ["api_key"] = ApiKey,
                        ["event"]   = "license_checked",
                        ["properties"] = new Dictionary<string, object>
                        {
                            ["install_id"]           = string.IsNullOrWhiteSpace(installId) ? "unknown" : installId,
                            ["user_id"]              = string.IsNullOrWhiteSpace(userId)    ? "unknown" : userId,
                            ["user_name"]            = string.IsNullOrWhiteSpace(userId)    ? "unknown" : userId,
                            ["licence_id"]           = licenseInfo?.LicenseId ?? string.Empty,
                            ["license_id"]           = licenseInfo?.LicenseId ?? string.Empty,
                            ["customer"]             = licenseInfo?.Customer  ?? string.Empty,
                            ["max_seats"]            = licenseInfo?.MaxSeats  ?? 0,
                            ["trial_start_date"]     = string.Empty,
                            ["valid_until"]          = validUntil,
                            ["signer_id"]            = licenseInfo?.SignerId  ?? string.Empty,
                            ["key_id"]               = licenseInfo?.KeyId     ?? string.Empty,
                            ["modules"]              = modules,
                            ["program"]              = ProgramName,
                            ["license_state"]        = stateStr,
                            ["effective_license_mode"] = effectiveModeStr,
                            ["valid"]                = licenseInfo?.IsValid ?? false,
                            ["inventor_version"]     = inventorVersion ?? string.Empty,
                            ["inventor_build"]       = inventorBuild   ?? string.Empty,
                            ["app_build_number"]     = appBuildNumber,
                            ["build_date"]           = GetBuildDate()
                        },
                        ["timestamp"] = DateTime.UtcNow.ToString("o")
                    };

                    using (StringContent content = new StringContent(
                        JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"))
                    using (HttpResponseMessage response = await s_httpClient.PostAsync(
                        PostHogClient.BuildApiUri("capture/"), content, cts.Token).ConfigureAwait(false))
                    {
                        // The body is read, bounded to 64 KB, only for the log; whether the send
                        // succeeded is decided from the status code alone.
                        string body = await BoundedTextReader.ReadHttpContentAsync(
                            response.Content,
                            MaximumTelemetryResponseBytes,
                            cts.Token).ConfigureAwait(false);
                        // The UI summary shows the status number plus OK on a 2xx response, or
                        // otherwise the status number and reason phrase, such as 503 Service
                        // Unavailable.
                        s_lastResponseSummary = response.IsSuccessStatusCode
                            ? $"✓ {(int)response.StatusCode} OK"
                            : $"⚠ HTTP {(int)response.StatusCode} {response.ReasonPhrase}";
                        PropertyToolsLog.Write(nameof(PostHogClient),
                            $"PostHog response: {(int)response.StatusCode} {response.StatusCode}");
                        PropertyToolsLog.Write(nameof(PostHogClient),
                            "PostHog /capture body: " + PostHogClient.TruncateForLog(body));

                        if (!response.IsSuccessStatusCode)
                        {
                            PropertyToolsLog.Write(nameof(PostHogClient),
                                $"PostHog capture failed with status {response.StatusCode}");
                        }
                    }
                } catch (OperationCanceledException) {
                    // Reached when the 3000 ms token or the HttpClient timeout cancels either the
                    // identify or the capture request.
                    s_lastResponseSummary = "⚠ timeout";
                    PropertyToolsLog.Write(nameof(PostHogClient),
                        "PostHog license_checked report timed out; continuing.");
                } catch (Exception ex) {
                    // Any other failure, including one thrown by identify, shows only the
                    // exception type name in the UI; the full exception goes to the log.
                    s_lastResponseSummary = "⚠ " + ex.GetType().Name;
                    PropertyToolsLog.Write(nameof(PostHogClient),
                        "PostHog license_checked report failed.", ex);
                }
            }
        }

        // Boolean "should the add-in enable modeling commands?" — consults the
        // `addon_enabled` feature flag via PostHog /decide. If /decide itself fails
        // (offline, timeout, 5xx), we err on the side of letting the add-in run.
        // Only a flag that positively returns "false" disables it.
        public static async Task<bool> CheckAddonEnabledAsync(
            string installId, string userName, LicenseInfo licenseInfo,
            string inventorVersion, string inventorBuild)
        {
            // Set before any await, so a caller reading AddonEnabledFlag during the check sees
            // pending.
            s_addonEnabledFlag = "pending";
            const string kTag = nameof(PostHogClient);
            PropertyToolsLog.Write(kTag, $"CheckAddonEnabled started. distinct_id={installId}; licence_id={licenseInfo?.LicenseId ?? string.Empty}; signer_id={licenseInfo?.SignerId ?? string.Empty}; key_id={licenseInfo?.KeyId ?? string.Empty}; user_name={userName}; inventor_version={inventorVersion}; inventor_build={inventorBuild}");

            try
            {
                // Blank installIds collapse to unknown for both identify and decide, so all such
                // machines use the same distinct_id; the start log above still shows the raw
                // value.
                string distinctId = string.IsNullOrWhiteSpace(installId) ? "unknown" : installId;

                // Identify the person before /decide so that person-property-filtered
                // flags evaluate against current properties rather than whatever was
                // stored earlier (or empty, on first sight).
                using (CancellationTokenSource identifyCts = new CancellationTokenSource(IdentifyTimeoutMs))
                {
                    // Identify failures are swallowed here so flag evaluation still runs. Each
                    // phase has its own 1500 ms budget, so the check takes roughly 3 s at most
                    // before it returns true.
                    try
                    {
                        await IdentifyPersonCoreAsync(distinctId, userName, licenseInfo,
                            inventorVersion, inventorBuild, identifyCts.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        PropertyToolsLog.Write(kTag,
                            $"PostHog identify timed out; continuing with feature-flag evaluation.");
                    }
                    catch (Exception identifyEx)
                    {
                        PropertyToolsLog.Write(kTag,
                            "PostHog identify failed; continuing with feature-flag evaluation.", identifyEx);
                    }
                }

                // Cancellation or any exception from decide, including a body that is not JSON,
                // goes to the outer catches, which record timeout or error and return true.
                using (CancellationTokenSource identifyCts = new CancellationTokenSource(DecideTimeoutMs))
                {
                    bool enabled = await EvaluateDecideAsync(
                        distinctId, userName, licenseInfo,
                        inventorVersion, inventorBuild, identifyCts.Token).ConfigureAwait(false);
                    s_addonEnabledFlag = enabled ? "true" : "false";
                    PropertyToolsLog.Write(kTag, $"/decide addon_enabled={enabled}");
                    return enabled;
                }
            }
            catch (OperationCanceledException)
            {
                s_addonEnabledFlag = "timeout";
                PropertyToolsLog.Write(kTag,
                    $"PostHog addon_enabled evaluation timed out; failing open.");
                return true;
            }
            catch (Exception ex)
            {
                s_addonEnabledFlag = "error";
                PropertyToolsLog.Write(kTag,
                    "PostHog addon_enabled evaluation failed; failing open.", ex);
                return true;
            }
        }

        // POSTs to /decide with the same person properties we identify with, so
        // PostHog evaluates flags with those properties overriding stored ones.
        private static async Task<bool> EvaluateDecideAsync(
            string distinctId, string userName, LicenseInfo licenseInfo,
            string inventorVersion, string inventorBuild, CancellationToken ct)
        {
            string licenseId = licenseInfo?.LicenseId ?? string.Empty;
            string signerId  = licenseInfo?.SignerId  ?? string.Empty;
            string keyId     = licenseInfo?.KeyId     ?? string.Empty;

            // A fresh dictionary is built on each call, so adding Program here does not reach the
            // identify payload, which has no Program key.
            Dictionary<string, object> personProperties = BuildPersonProperties(licenseInfo, userName, inventorVersion, inventorBuild);
            personProperties["Program"] = ProgramName;

            PropertyToolsLog.Write(nameof(PostHogClient),
                $"Evaluating feature flags for distinct_id={distinctId}, licence_id={licenseId}, signer_id={signerId}, key_id={keyId}, user_name={userName}, inventor_version={inventorVersion}, inventor_build={inventorBuild}");

            Dictionary<string, object> requestBody = new Dictionary<string, object>
            {
                ["api_key"] = ApiKey,
                ["distinct_id"] = distinctId,
                ["person_properties"] = personProperties
            };
            string bodyJson = JsonSerializer.Serialize(requestBody);
            // The ordinal replace masks the key wherever it appears in the serialized body before
            // it is logged.
            PropertyToolsLog.Write(nameof(PostHogClient),
                "/decide request payload: " + bodyJson.Replace(ApiKey, "[redacted]", StringComparison.Ordinal));

            StringContent content = new StringContent(bodyJson, Encoding.UTF8, "application/json");
            HttpResponseMessage response = await s_httpClient.PostAsync(
                BuildApiUri("decide/?v=3"), content, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
            {
                // /decide failure → don't block valid licensees. Modeling stays enabled
                // until a future startup successfully returns addon_enabled=false.
                return true;
            }

            string bodyText = await BoundedTextReader.ReadHttpContentAsync(
                response.Content,
                MaximumDecideResponseBytes,
                ct).ConfigureAwait(false);
            PropertyToolsLog.Write(nameof(PostHogClient), "/decide response: " + TruncateForLog(bodyText));

            // A body that is not valid JSON throws JsonException here, which
            // CheckAddonEnabledAsync turns into error and true.
            using (JsonDocument doc = JsonDocument.Parse(bodyText))
            {
                // These are cleared only once a success response is being parsed. A non-success
                // status or an earlier exception leaves the values from a previous call in place.
                KillSwitchReason = null;
                KillSwitchContact = null;

                // Payload-based check first: PostHog's per-flag payloads carry
                // reason and contact info for kill-switch flags, exposed via
                // KillSwitchReason / KillSwitchContact.
                if (TryEvaluatePayloadKillSwitch(doc.RootElement, out string bandFlagName))
                {
                    PropertyToolsLog.Write(nameof(PostHogClient),
                        $"Kill-switch active via {bandFlagName} payload. Reason={KillSwitchReason}, Contact={KillSwitchContact}");
                    return false;
                }

                // These lookups are exact-case, unlike the case-insensitive payload check.
                // Example: {"featureFlags":{"addon_enabled":"False"}} returns false, while a
                // missing flag, true, or any other string returns true.
                if (doc.RootElement.TryGetProperty("featureFlags", out JsonElement flags) &&
                    flags.TryGetProperty("addon_enabled", out JsonElement flag))
                {
                    // Treat boolean false (or the string "false") as disabled.
                    if (flag.ValueKind == JsonValueKind.False ||
                        (flag.ValueKind == JsonValueKind.String &&
                         string.Equals(flag.GetString(), "false", StringComparison.OrdinalIgnoreCase)))
                    {
                        return false;
                    }
                }

                return true;
            }
        }

        // PostHog kill-switch flag names that carry breach reason/contact in their
        // payload — must stay in sync with the PostHog flags. Walked in order
        // so trial-breach wins if (pathologically) multiple flags are set active.
        private static bool TryEvaluatePayloadKillSwitch(JsonElement root, out string matchedFlagName)
        {
            // Both featureFlags and featureFlagPayloads must exist as objects, in any key casing;
            // otherwise there is no kill switch and the caller goes on to check addon_enabled.
            matchedFlagName = string.Empty;
            if (!TryGetPropertyIgnoreCase(root, "featureFlags", out JsonElement flags) ||
                !TryGetPropertyIgnoreCase(root, "featureFlagPayloads", out JsonElement flagPayloads) ||
                flags.ValueKind != JsonValueKind.Object ||
                flagPayloads.ValueKind != JsonValueKind.Object)
            {
                return false;
            }

            foreach (string flagName in s_killSwitchFlagNames)
            {
                // All four tests must pass: the flag is present, the flag is active, a payload is
                // present, and that payload parses with addon_enabled false. An active flag whose
                // payload is missing or says otherwise is skipped, and the next name is tried.
                if (TryGetPropertyIgnoreCase(flags, flagName, out JsonElement flagActive) &&
                    IsFeatureFlagActive(flagActive) &&
                    TryGetPropertyIgnoreCase(flagPayloads, flagName, out JsonElement rawPayload) &&
                    TryReadKillSwitchPayload(rawPayload, out string reason, out string contact))
                {
                    // Set only on a match; the caller has already cleared them, so when nothing
                    // matches both stay null.
                    KillSwitchReason = reason;
                    KillSwitchContact = contact;
                    matchedFlagName = flagName;
                    return true;
                }
            }
            return false;
        }

        private static bool TryReadKillSwitchPayload(JsonElement rawPayload, out string reason, out string contact)
        {
            reason = null;
            contact = null;

            try
            {
                // A payload may arrive as a JSON string holding encoded JSON, or as an inline
                // value. The string form is parsed from its text and the other from its raw JSON.
                // Example: the string {"addon_enabled":false,"reason":"r"} yields reason r and
                // returns true.
                using (JsonDocument payloadDocument = JsonDocument.Parse(rawPayload.ValueKind == JsonValueKind.String
                    ? rawPayload.GetString()
                    : rawPayload.GetRawText()))
                {
                    JsonElement payloadRoot = payloadDocument.RootElement;
                    // Only a JSON false counts. True, the string "false", or a missing key returns
                    // false, and the flag is not treated as a kill switch.
                    if (!TryGetPropertyIgnoreCase(payloadRoot, "addon_enabled", out JsonElement addonEnabled) ||
                        addonEnabled.ValueKind != JsonValueKind.False)
                    {
                        return false;
                    }

                    // reason and contact are optional; when they are absent or not strings they
                    // stay null while the result stays true.
                    if (TryGetPropertyIgnoreCase(payloadRoot, "reason", out JsonElement reasonElement) &&
                        reasonElement.ValueKind == JsonValueKind.String)
                    {
                        reason = reasonElement.GetString();
                    }

                    if (TryGetPropertyIgnoreCase(payloadRoot, "contact", out JsonElement contactElement) &&
                        contactElement.ValueKind == JsonValueKind.String)
                    {
                        contact = contactElement.GetString();
                    }

                    return true;
                }
            }
            catch (JsonException ex)
            {
                // This catches payload strings that are not JSON, so a bad payload does not by
                // itself disable the add-in.
                PropertyToolsLog.Write(nameof(PostHogClient),
                    "Failed to parse kill-switch payload; failing open.", ex);
                return false;
            }
        }

        // False, null and the string "false" map to inactive; every other value is active.
        private static bool IsFeatureFlagActive(JsonElement flagElement)
        {
            // Variant strings such as control count as active, as do numbers, objects and true.
            switch (flagElement.ValueKind)
            {
                case JsonValueKind.False:
                case JsonValueKind.Null:
                    return false;
                case JsonValueKind.String:
                    return !string.Equals(flagElement.GetString(), "false", StringComparison.OrdinalIgnoreCase);
                default:
                    return true;
            }
        }

        private static bool TryGetPropertyIgnoreCase(JsonElement element, string propertyName, out JsonElement value)
        {
            // Non-object elements return false instead of throwing, so callers can probe any
            // element without checking its kind first.
            if (element.ValueKind == JsonValueKind.Object)
            {
                // This is a linear scan. The first property in document order whose name matches,
                // ignoring case, wins; for example, FeatureFlags is taken before a later
                // featureFlags.
                foreach (JsonProperty candidate in element.EnumerateObject())
                {
                    if (string.Equals(candidate.Name, propertyName, StringComparison.OrdinalIgnoreCase))
                    {
                        value = candidate.Value;
                        return true;
                    }
                }
            }
            value = default;
            return false;
        }

        // Kill-switch reason/contact populated by EvaluateDecideAsync when a breach-band
        // flag fires.
        public static string KillSwitchReason { get; private set; }
        public static string KillSwitchContact { get; private set; }

        public static void IdentifyPerson(string installId, string userName, LicenseInfo licenseInfo, string inventorVersion, string inventorBuild, int timeoutMs = 1500)
        {
            // Block briefly, capped by timeoutMs, so machines with no internet
            // don't hit a long delay.
            try
            {
                // The token is disposed only after GetResult returns, so it lasts for the whole
                // request.
                using (CancellationTokenSource cts = new CancellationTokenSource(timeoutMs))
                {
                    // Task.Run moves the async work off the caller's synchronization context, so
                    // blocking on GetResult does not wait on a context the caller holds. GetResult
                    // rethrows the original exception, which lets the OperationCanceledException
                    // catch match.
                    System.Threading.Tasks.Task.Run(() => IdentifyPersonCoreAsync(installId, userName, licenseInfo, inventorVersion, inventorBuild, cts.Token))
                        .GetAwaiter().GetResult();
                }
            }
            catch (OperationCanceledException)
            {
                PropertyToolsLog.Write(nameof(PostHogClient),
                    $"PostHog identify timed out after {timeoutMs} ms; continuing.");
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(nameof(PostHogClient),
                    "PostHog identify failed; continuing.", ex);
            }
        }

        public static void ReportLicenseCheckedAsync(string installId, string userId, LicenseInfo licenseInfo, string inventorVersion, string inventorBuild)
        {
            // Fire-and-forget ONLY. Callers use this to report and continue
            // without blocking.

            ReportClosure closure = new ReportClosure
            {
                installId      = installId,
                userId         = userId,
                licenseInfo    = licenseInfo,
                inventorVersion= inventorVersion,
                inventorBuild  = inventorBuild
            };
            // These three values are computed here only for the log line; SendAsync computes them
            // again when it builds the payload.
            string state = closure.licenseInfo?.State.ToString().ToLowerInvariant() ?? "invalid";
            string[] modules = LicenseHelper.GetEffectiveModulesForRuntime(closure.licenseInfo).ToArray();
            string effectiveMode = LicenseHelper.DetermineEffectiveWorkingState(closure.licenseInfo).ToString();
            // Read on the calling thread, before the background task starts.
            closure.appBuildNumber = GetAppBuildNumber();
            const string kTag = nameof(PostHogClient);
            PropertyToolsLog.Write(kTag,
                $"Sending license_checked to PostHog: " +
                $"install_id={closure.installId}, state={state}, effective_mode={effectiveMode}, modules={string.Join(",", modules)}, " +
                $"licence_id={closure.licenseInfo?.LicenseId}, customer={closure.licenseInfo?.Customer}, " +
                $"signer_id={closure.licenseInfo?.SignerId}, key_id={closure.licenseInfo?.KeyId}, inventor={closure.inventorVersion}, app_build_number={closure.appBuildNumber}");

            // Set before Task.Run, so this report's own result is written after it.
            s_lastResponseSummary = "Pending…";
            // The returned Task is discarded. SendAsync catches the exceptions from its body, so
            // failures show up only in the log and in LastResponseSummary.
            System.Threading.Tasks.Task.Run(closure.SendAsync);
        }

        // Awaitable core — can be called directly when the caller needs to block (e.g. startup).
        private static async System.Threading.Tasks.Task IdentifyPersonCoreAsync(
            string installId,
            string userName,
            LicenseInfo licenseInfo,
            string inventorVersion,
            string inventorBuild,
            CancellationToken ct)
        {
            string licenseId = licenseInfo?.LicenseId ?? string.Empty;
            // Applies the same unknown fallback as CheckAddonEnabledAsync, because IdentifyPerson
            // and ReportClosure pass installId through unchanged.
            string distinctId = string.IsNullOrWhiteSpace(installId) ? "unknown" : installId;
            string signerId = licenseInfo?.SignerId ?? string.Empty;
            string keyId = licenseInfo?.KeyId ?? string.Empty;

            Dictionary<string, object> properties = BuildPersonProperties(licenseInfo, userName, inventorVersion, inventorBuild);

            // Sent as a $identify event through the capture endpoint; $set writes the person
            // properties and $unset removes the listed version keys in the same request.
            Dictionary<string, object> payload = new Dictionary<string, object>
            {
                ["api_key"]     = ApiKey,
                ["event"]       = "$identify",
                ["properties"]  = new Dictionary<string, object>
                {
                    ["distinct_id"] = distinctId,
                    ["$set"]        = properties,
                    ["$unset"]      = s_personVersionPropertiesToUnset
                },
                ["timestamp"]   = DateTime.UtcNow.ToString("o")
            };

            using (StringContent content = new StringContent(
                JsonSerializer.Serialize(payload), Encoding.UTF8, "application/json"))
            using (HttpResponseMessage response = await s_httpClient.PostAsync(BuildApiUri("capture/"), content, ct)
                .ConfigureAwait(false))
            {
                string body = await BoundedTextReader.ReadHttpContentAsync(
                    response.Content,
                    MaximumTelemetryResponseBytes,
                    ct).ConfigureAwait(false);
                PropertyToolsLog.Write(
                    nameof(PostHogClient),
                    $"PostHog identify sent for distinct_id={distinctId}, licence_id={licenseId}, signer_id={signerId}, key_id={keyId}, user_name={userName}, inventor_version={inventorVersion}, status={(int)response.StatusCode} {response.StatusCode}");
                PropertyToolsLog.Write(nameof(PostHogClient), "PostHog /identify body: " + TruncateForLog(body));

                // A non-success status only logs and nothing throws, so callers treat a rejected
                // identify as finished.
                if (!response.IsSuccessStatusCode)
                {
                    PropertyToolsLog.Write(nameof(PostHogClient), $"PostHog identify failed with status {response.StatusCode}");
                }
            }
        }

        // Build-once-read-twice: identify-with-$set and /decide both carry
        // identical person properties, so they stay in sync by construction. Casing
        // is snake_case to match PostHog's default styling.
        private static Dictionary<string, object> BuildPersonProperties(
            LicenseInfo licenseInfo, string userName, string inventorVersion, string inventorBuild)
        {
            string[] modules = LicenseHelper.GetEffectiveModulesForRuntime(licenseInfo).ToArray();
            string stateStr = licenseInfo?.State.ToString().ToLowerInvariant() ?? "invalid";
            string effectiveMode = LicenseHelper.DetermineEffectiveWorkingState(licenseInfo).ToString();
            string validUntil = licenseInfo?.ValidUntil == default ? string.Empty
                : licenseInfo.ValidUntil.ToString("yyyy-MM-dd");
            string appBuildNumber = GetAppBuildNumber();
            // licence_id and license_id carry the same id, and user_name and user_id both hold
            // userName. A blank userName becomes unknown, and when licenseInfo is null max_seats
            // is 0 and valid is false.
            return new Dictionary<string, object>
            {
                ["licence_id"]              = licenseInfo?.LicenseId ?? string.Empty,
                ["license_id"]              = licenseInfo?.LicenseId ?? string.Empty,
                ["user_name"]               = string.IsNullOrWhiteSpace(userName) ? "unknown" : userName,
                ["user_id"]                 = string.IsNullOrWhiteSpace(userName) ? "unknown" : userName,
                ["customer"]                = licenseInfo?.Customer ?? string.Empty,
                ["max_seats"]               = licenseInfo?.MaxSeats ?? 0,
                ["trial_start_date"]        = string.Empty,
                ["valid_until"]             = validUntil,
                ["signer_id"]               = licenseInfo?.SignerId ?? string.Empty,
                ["key_id"]                  = licenseInfo?.KeyId ?? string.Empty,
                ["modules"]                 = modules,
                ["license_state"]           = stateStr,
                ["effective_license_mode"]  = effectiveMode,
                ["valid"]                   = licenseInfo?.IsValid ?? false,
                ["app_build_number"]        = appBuildNumber
            };
        }

        private static string GetAppBuildNumber()
            => BuildVersionInfo.Current.ToString(3);

        private static string GetBuildDate()
        {
            try
            {
                // Uses the last write time of the executing assembly file, in UTC, as the build
                // date, formatted round-trip ISO 8601; any failure, such as an empty Location,
                // yields Unknown.
                DateTime lastWriteUtc = new FileInfo(Assembly.GetExecutingAssembly().Location).LastWriteTimeUtc;
                return lastWriteUtc.ToString("o");
            }
            catch
            {
                return "Unknown";
            }
        }

        private static string TruncateForLog(string value)
        {
            // Null becomes empty. Text longer than 4096 chars keeps its first 4096 plus a marker;
            // for example, a 5000-char body logs 4096 chars followed by ... [truncated].
            if (string.IsNullOrEmpty(value) || value.Length <= 4096)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, 4096) + "... [truncated]";
        }

        private static Uri BuildApiUri(string relativePath)
        {
            // Paths such as decide/?v=3 have no leading slash, so relative resolution appends them
            // to the host root and keeps the query string.
            return new Uri(new Uri(ApiHost, UriKind.Absolute), relativePath);
        }
    }
}
