/*
 * Finds, verifies and caches the signed license that sets which features the add-in unlocks, and
 * keeps per-user trial and installation identifiers in the current-user registry. LoadLicense
 * gathers .lic files from two directories and passes each through ValidateLicense,
 * ValidateLicenseCore and VerifySignature, then keeps the valid one with the latest ValidFrom in
 * s_lastLoadedLicense. DetermineWorkingState turns a LicenseInfo into CurrentWorkingState and the
 * day counters, which the feature flags then read. All state is static and shared, so the flags
 * only reflect a license after LoadLicense and DetermineWorkingState have run, and the year
 * ceiling only applies if SetInventorReleaseYear was called before loading.
 */
using Microsoft.Win32;
using NSec.Cryptography;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace PropertyTools.Utilities
{
    public static class LicenseHelper
    {
        /// <summary>
        /// 256 * 1024 = 262,144 bytes; any exception from reading a file, including one from this
        /// limit, is caught in LoadLicense and the file is skipped.
        /// </summary>
        private const int MaximumLicenseBytes = 256 * 1024;  // sanity limit per .lic file

        // Ed25519 trusted signing keys.
        // Rebuild the add-in whenever keys are rotated: add the new key_id here and
        // move the old key_id to RevokedKeyIds.
        // Generated locally by: Validation/Generate-Keys-Sales*.ps1
        private static readonly Dictionary<string, (string SignerId, byte[] PublicKey)> s_trustedKeys =
            new Dictionary<string, (string SignerId, byte[] PublicKey)>(StringComparer.OrdinalIgnoreCase)
            {
                // Each entry maps a key_id, case-insensitively, to the signer_id allowed to use it
                // and a raw Ed25519 public key; a key of the wrong length makes PublicKey.Import
                // throw, which VerifySignature turns into false.
                ["sales11-2026-01"] = ("Sales11", Convert.FromBase64String("q/DsQYFP07Yk/icuAhMW2uCSMA4o+xJ5IfRUe15tBkk=")),
                ["sales12-2026-01"] = ("Sales12", Convert.FromBase64String("VAJkGUVcCUVFs0MQ7Dg/BOz9IKsbJ/NQWy6XXI27k2k=")),
                ["sales13-2026-01"] = ("Sales13", Convert.FromBase64String("gmQYiuAWGrNJNSx08sstx9maRk4XM0pK10cljH6DnNQ=")),
                ["sales14-2026-01"] = ("Sales14", Convert.FromBase64String("YBKxKB3na7Nw+BP7BFHYFPqQMm5l2u36ewvSPlwURYY=")),
            };

        // key_ids listed here are skipped even if present above.
        private static readonly HashSet<string> s_revokedKeyIds =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Module names are matched with OrdinalIgnoreCase everywhere in this class, so "reseller"
        /// in a license counts as Reseller.
        /// </summary>
        internal const string FreewareModuleName = "Freeware";
        internal const string CoreModuleName = "Core";
        internal const string DonationModuleName = "Donation";
        internal const string ResellerModuleName = "Reseller";
        internal const string ILogicModuleName = "iLogic";
        internal const string BraronoModuleName = "Brarono";

        /// <summary>
        /// Both locations are read and the earliest valid date wins, and every write goes to all of
        /// them, so clearing one value does not restart the trial while the other still holds a
        /// date.
        /// </summary>
        private static readonly (string KeyPath, string ValueName)[] s_trialStartLocations =
        {
            (@"Software\Autodesk\InventorConfig\PropertyExtensions", "TrialStartDate"),
            (@"Software\InvProp\Extensions", "Start"),
        };

        // ---------- Working state ----------
        internal static AddonWorkingState CurrentWorkingState { get; private set; }
            = AddonWorkingState.Freeware;

        /// <summary>
        /// Replaced on every LoadLicense call, either by the chosen license or by a fresh
        /// LicenseInfo.
        /// </summary>
        private static LicenseInfo s_lastLoadedLicense = new LicenseInfo();
        /// <summary>
        /// Overwritten at many points during validation; LoadLicense sets it once more at the end
        /// so it describes the final outcome rather than the last candidate checked.
        /// </summary>
        private static string      s_lastDiagnosticMsg = "License not yet checked.";

        /// <summary>
        /// Cached for the process lifetime once GetOrCreateInstallId runs, even when the value came
        /// from the transient fallback.
        /// </summary>
        private static Guid?     s_installId;
        /// <summary>
        /// Last trial start date read or written; GetRecordedTrialStartDate falls back to it when
        /// the registry holds no valid date.
        /// </summary>
        private static DateTime? s_trialStartDate;
        private static int       s_inventorReleaseYear;

        // ---------- Public API ----------

        internal static void SetInventorReleaseYear(int year)
        {
            // Zero, the default, turns off the max_inventor_year check in ValidateLicenseCore;
            // licenses already loaded are not checked again.
            s_inventorReleaseYear = year;
        }

        /// <summary>
        /// Full details of the most recently loaded license. Never null; defaults to
        /// a freeware LicenseInfo when no valid license was found.
        /// </summary>
        public static LicenseInfo LastLoadedLicense
        {
            get { return s_lastLoadedLicense; }
        }

        /// <summary>
        /// Human-readable reason the last license load succeeded or failed.
        /// Shown in the splash screen flyout.
        /// </summary>
        public static string LastDiagnosticMessage
        {
            get { return s_lastDiagnosticMsg; }
        }

        /// <summary>
        /// Returns true when the running plugin is not in Freeware mode, i.e. an
        /// active Core, Donation, or Reseller license was accepted.
        /// </summary>
        internal static bool AllowsCoreDarkMode
        {
            // Reads only CurrentWorkingState, so it stays false until DetermineWorkingState has
            // returned something other than Freeware.
            get { return CurrentWorkingState != AddonWorkingState.Freeware; }
        }

        /// <summary>
        /// Same rule as AllowsCoreDarkMode: any non-Freeware working state enables it.
        /// </summary>
        internal static bool AllowsHoverAndThickness
        {
            get { return CurrentWorkingState != AddonWorkingState.Freeware; }
        }

        internal static bool HasExpiredCoreOrResellerLicense
        {
            get
            {
                // Works on a local copy of the shared field so that a concurrent LoadLicense
                // cannot swap the license between the null check and the module checks.
                LicenseInfo license = s_lastLoadedLicense;
                if (license == null || !license.IsExpired)
                    return false;

                // Only an expired license that lists Core or Reseller counts; an expired
                // Donation-only license returns false.
                return ContainsModule(license.Modules, CoreModuleName) ||
                       ContainsModule(license.Modules, ResellerModuleName);
            }
        }

        /// <summary>
        /// True when the plugin is running within the free trial window.
        /// </summary>
        public static bool IsGraceTrial { get; private set; }

        /// <summary>
        /// Days elapsed since first use. –1 when running under a valid license.
        /// </summary>
        public static int TrialDaysElapsed { get; private set; } = -1;

        /// <summary>
        /// Free-trial days remaining. -1 when under a valid license.
        /// </summary>
        public static int TrialDaysRemaining { get; private set; } = -1;

        /// <summary>
        /// Days until the active licence expires. -1 when no licensed era applies.
        /// </summary>
        public static int DaysUntilLicenseExpiry { get; private set; } = -1;

        /// <summary>
        /// Retained for compatibility; reset to -1 whenever the working state is determined.
        /// </summary>
        public static int GraceTrialDaysRemaining { get; private set; } = -1;

        /// <summary>
        /// Unlike DetermineEffectiveWorkingState, this updates the shared state:
        /// CurrentWorkingState, DaysUntilLicenseExpiry and the trial counters, and it logs the
        /// result.
        /// </summary>
        internal static AddonWorkingState DetermineWorkingState(LicenseInfo lic)
        {
            // A null license throws here, before any shared state is changed.
            ArgumentNullException.ThrowIfNull(lic, nameof(lic));
            // Clears the grace-trial flag and counter on every call, whatever the license state.
            ResetTrialRuntimeState();

            DateTime today = DateTime.UtcNow.Date;

            // Grace and Invalid licenses both land here, so an expired license gives Freeware and
            // leaves the trial counters as they were.
            if (lic.State != LicenseState.Active)
            {
                DaysUntilLicenseExpiry = -1;
                CurrentWorkingState = AddonWorkingState.Freeware;
                PropertyToolsLog.Write("LicenseHelper", "Working state: Freeware (no active licence entitlement).");
                return CurrentWorkingState;
            }

            // An active license hides the trial counters by setting them to -1.
            TrialDaysElapsed = -1;
            TrialDaysRemaining = -1;
            // Whole days from today (UTC) to ValidUntil, clamped at zero: ValidUntil ten days
            // ahead gives 10, today gives 0; with no valid_until in the file (MinValue) the result
            // is -1.
            DaysUntilLicenseExpiry = lic.ValidUntil != DateTime.MinValue
                ? Math.Max(0, (lic.ValidUntil.Date - today).Days)
                : -1;
            // Modules only pick which licensed flavour applies; an active license with no modules
            // still gives Licensed.
            CurrentWorkingState = GetEntitledWorkingState(lic.Modules);
            PropertyToolsLog.Write("LicenseHelper", $"Working state: {CurrentWorkingState}.");
            return CurrentWorkingState;
        }

        /// <summary>
        /// Has no side effects, so it can be used without changing CurrentWorkingState.
        /// </summary>
        internal static bool IsFreewareMode(LicenseInfo lic)
        {
            return DetermineEffectiveWorkingState(lic) == AddonWorkingState.Freeware;
        }

        internal static AddonWorkingState DetermineEffectiveWorkingState(LicenseInfo lic)
        {
            // The null-conditional makes a null license count as not Active, so null gives
            // Freeware instead of throwing.
            if (lic?.State != LicenseState.Active)
                return AddonWorkingState.Freeware;

            return GetEntitledWorkingState(lic.Modules);
        }

        internal static IReadOnlyList<string> GetEffectiveModulesForRuntime(LicenseInfo lic)
        {
            // Same choice of state as DetermineWorkingState, so callers see the same tier the
            // flags use.
            AddonWorkingState state = DetermineEffectiveWorkingState(lic);
            if (state == AddonWorkingState.Freeware)
                return new[] { FreewareModuleName };

            // Drops blank entries and case-insensitive duplicates, keeping the first spelling:
            // ["core", "Core", ""] becomes ["core"].
            List<string> modules = lic?.Modules?
                .Where(m => !string.IsNullOrWhiteSpace(m))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList() ?? new List<string>();

            // Donation and Reseller tiers always include iLogic plus their own module name; for
            // example, Reseller with ["Core"] gives ["Core", "Reseller", "iLogic"]. The Licensed
            // tier gets nothing extra.
            if (state == AddonWorkingState.Donation)
            {
                AddModuleIfMissing(modules, DonationModuleName);
                AddModuleIfMissing(modules, ILogicModuleName);
            }
            else if (state == AddonWorkingState.Reseller)
            {
                AddModuleIfMissing(modules, ResellerModuleName);
                AddModuleIfMissing(modules, ILogicModuleName);
            }

            return modules;
        }

        /// <summary>
        /// Returns the earliest known trial-start date, creating it when none is
        /// recorded and synchronising all registry locations to that date.
        /// The stored date is UTC midnight so calendar-day comparisons stay
        /// time-zone independent.
        /// </summary>
        public static DateTime GetOrCreateTrialStartDate()
        {
            // With createWhenMissing set, the helper either finds a date or writes today's UTC
            // date to every location, so first use starts the trial.
            if (TryLoadOrCreateTrialStartDate(createWhenMissing: true, out DateTime trialStartDate))
            {
                s_trialStartDate = trialStartDate;
                return trialStartDate;
            }

            return s_trialStartDate ?? DateTime.UtcNow.Date;
        }

        /// <summary>
        /// Returns the earliest existing HKCU trial-start value without creating one.
        /// </summary>
        public static DateTime? GetRecordedTrialStartDate()
        {
            // Only reads; when no location has a parsable date, the value cached earlier in this
            // process is returned, or null if there is none.
            if (TryLoadOrCreateTrialStartDate(createWhenMissing: false, out DateTime trialStartDate))
            {
                s_trialStartDate = trialStartDate;
                return trialStartDate;
            }

            // Can be non-null even when the registry is empty, if an earlier call in this process
            // created or read a date.
            return s_trialStartDate;
        }

        /// <summary>
        /// Returns the stable per-user installation ID used for license binding.
        /// Generated once and stored in the registry.
        /// </summary>
        public static Guid GetOrCreateInstallId()
        {
            // After the first call, the registry is not read again during this process.
            if (s_installId.HasValue)
                return s_installId.Value;

            s_installId = LoadOrCreateInstallId();
            return s_installId.Value;
        }

        // ---------- License loading ----------

        /// <summary>
        /// Searches for any .lic files in the config directory and in the
        /// install directory, then validates each candidate.
        /// </summary>
        /// <param name="addinDirectory">
        /// Current install directory candidate, typically %APPDATA%\InvProp.
        /// </param>
        /// <param name="configDirectory">
        /// User config path. Pass null to skip that location. The config
        /// directory is scanned first.
        /// </param>
        /// <returns>
        /// The valid license with the latest ValidFrom date,
        /// or a freeware LicenseInfo when no valid license exists.
        /// </returns>
        public static LicenseInfo LoadLicense(string addinDirectory, string configDirectory)
        {
            // Paths are compared case-insensitively, so when both arguments name the same folder
            // each file is evaluated once.
            var searchedPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var lockingPaths  = new List<string>();
            // Config-directory files come first; because later ties do not replace best, a config
            // file wins over an install-directory file with the same ValidFrom.
            foreach (string file in FindLicenseFiles(configDirectory).Concat(FindLicenseFiles(addinDirectory)))
            {
                if (searchedPaths.Add(file))
                    lockingPaths.Add(file);
            }

            // An empty list means neither directory existed or neither held a top-level .lic file.
            if (lockingPaths.Count == 0)
            {
                s_lastDiagnosticMsg =
                    "No .lic file found.\n" +
                    "Searched:\n" +
                    $"  • {configDirectory ?? "(null)"}\n" +
                    $"  • {addinDirectory   ?? "(null)"}";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                s_lastLoadedLicense = new LicenseInfo();
                return s_lastLoadedLicense;
            }

            PropertyToolsLog.Write("LicenseHelper", $"Found {lockingPaths.Count} .lic candidate(s).");

            // Evaluate all candidates and return the most recently issued valid
            // license. This allows a renewal placed in either directory to replace
            // an older file without requiring file deletion.
            DateTime today = DateTime.UtcNow.Date;
            // Stays null unless some candidate is Active or Grace and not future-dated.
            LicenseInfo best = null;

            foreach (string path in lockingPaths)
            {
                PropertyToolsLog.Write("LicenseHelper", "Evaluating: " + path);

                LicenseInfo info;

                try
                {
                    // ValidateLicense catches its own errors and returns a fresh LicenseInfo; this
                    // catch only covers the file read.
                    info = ValidateLicense(BoundedTextReader.ReadFile(path, MaximumLicenseBytes));
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("LicenseHelper", "License file could not be read: " + path, ex);
                    continue;
                }

                // Grace licenses stay in the running, so an expired file with a later ValidFrom
                // can be chosen over an active one with an earlier ValidFrom.
                if (info.State != LicenseState.Invalid)
                {
                    // Skip licenses that don't yet begin
                    if (info.ValidFrom != DateTime.MinValue && info.ValidFrom.Date > today)
                    {
                        PropertyToolsLog.Write("LicenseHelper",
                            $"Skipping future-dated license '{info.LicenseId}' (valid from {info.ValidFrom:yyyy-MM-dd}).");
                        continue;
                    }

                    // Strictly greater: a license without valid_from (MinValue) only wins if no
                    // dated candidate is valid, and with equal dates the first one found is kept.
                    if (best == null || info.ValidFrom > best.ValidFrom)
                        best = info;
                }
            }

            if (best != null)
            {
                // Rebuilt from the chosen license because s_lastDiagnosticMsg may still hold the
                // text from a different candidate evaluated later.
                string vUntilStr = best.ValidUntil != DateTime.MinValue
                    ? best.ValidUntil.ToString("yyyy-MM-dd") : "unknown";
                s_lastDiagnosticMsg = best.State == LicenseState.Active
                    ? $"Active — licensed to ‘{best.Customer}’ until {vUntilStr}."
                    : $"Not Valid (Grace mode) — was licensed to ‘{best.Customer}’ until {vUntilStr}.";
                PropertyToolsLog.Write("LicenseHelper",
                    $"Selected license '{best.LicenseId}' (ValidFrom={best.ValidFrom:yyyy-MM-dd}).");
                s_lastLoadedLicense = best;
                return best;
            }

            // The text depends only on how many files were found; the reason each file failed is
            // in the per-file log entries.
            s_lastDiagnosticMsg = lockingPaths.Count == 1
                ? "License file found but could not be validated.\n" +
                  "Searched:\n" +
                  $"  • {configDirectory ?? "(null)"}\n" +
                  $"  • {addinDirectory ?? "(null)"}"
                : "No valid license found among " + lockingPaths.Count + " .lic file(s).\n" +
                  "Searched:\n" +
                  $"  • {configDirectory ?? "(null)"}\n" +
                  $"  • {addinDirectory   ?? "(null)"}";
            PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
            s_lastLoadedLicense = new LicenseInfo();
            return s_lastLoadedLicense;
        }

        // ---------- Validation ----------

        /// <summary>
        /// Validates a single License JSON string using the canonicalization
        /// format and the trusted Ed25519 public keys above.
        /// </summary>
        private static LicenseInfo ValidateLicense(string json)
        {
            try
            {
                // Every failure path, including exceptions, returns a fresh LicenseInfo and sets
                // s_lastDiagnosticMsg, so the caller never has to handle exceptions.
                return ValidateLicenseCore(json);
            }
            catch (JsonException ex)
            {
                // Covers malformed JSON from JsonDocument.Parse.
                s_lastDiagnosticMsg = "License JSON parse error: " + ex.Message;
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg, ex);
                return new LicenseInfo();
            }
            catch (Exception ex)
            {
                // Also catches type mismatches inside the payload, such as a non-numeric
                // max_seats, a non-array modules, or a date that is not a string, which throw from
                // GetInt32, EnumerateArray or GetString.
                s_lastDiagnosticMsg =
                    "License validation error:\n" +
                    "  " + ex.GetType().Name + ": " + ex.Message;
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg, ex);
                return new LicenseInfo();
            }
        }

        private static LicenseInfo ValidateLicenseCore(string json)
        {
            // The JsonElements below are only valid while doc is alive; the using keeps it open
            // until the LicenseInfo is built.
            using var doc = JsonDocument.Parse(json);
            JsonElement root = doc.RootElement;

            // The root object must have all three sections; extra root properties are ignored and
            // are not covered by the signature.
            if (!root.TryGetProperty("license", out JsonElement licenseEl) ||
                !root.TryGetProperty("signer",  out JsonElement signerEl)  ||
                !root.TryGetProperty("signature", out JsonElement sigEl))
            {
                s_lastDiagnosticMsg =
                    "License JSON is missing required sections (license / signer / signature).";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // A non-string key_id or signer_id makes GetString throw, which ValidateLicense
            // reports as a validation error.
            string keyId = signerEl.TryGetProperty("key_id", out JsonElement keyIdEl)
                ? keyIdEl.GetString() : null;
            string signerIdFromFile = signerEl.TryGetProperty("signer_id", out JsonElement sidEl)
                ? sidEl.GetString() : null;

            if (string.IsNullOrWhiteSpace(keyId) || string.IsNullOrWhiteSpace(signerIdFromFile))
            {
                s_lastDiagnosticMsg = "License signer section is incomplete.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // Revocation is checked before the trusted lookup, so a key listed in both places is
            // rejected.
            if (s_revokedKeyIds.Contains(keyId))
            {
                s_lastDiagnosticMsg = $"Signing key ‘{keyId}’ has been revoked.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // Unknown key_ids are rejected before any cryptography runs.
            if (!s_trustedKeys.TryGetValue(keyId, out var trustedKey))
            {
                s_lastDiagnosticMsg = $"Unknown signing key_id ‘{keyId}’.\n" +
                                      "Rebuild the add-in after running Generate-Keys-Sales*.ps1.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // A valid signature is not enough: the file's signer_id must also equal the owner
            // recorded for that key, ignoring case.
            if (!StringComparer.OrdinalIgnoreCase.Equals(trustedKey.SignerId, signerIdFromFile))
            {
                s_lastDiagnosticMsg = $"signer_id ‘{signerIdFromFile}’ does not match the owner of key ‘{keyId}’.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // Only the license and signer sections are signed, in that order, after
            // canonicalisation; how the file formats them does not affect the check as long as
            // their canonical forms match what was signed.
            string payloadString = BuildCanonicalPayload(licenseEl, signerEl);
            byte[] payloadBytes = Encoding.UTF8.GetBytes(payloadString);
            string sigB64 = sigEl.GetString();
            byte[] signature;
            try
            {
                // A null or missing signature string becomes an empty array, which fails
                // verification instead of throwing here.
                signature = Convert.FromBase64String(sigB64 ?? string.Empty);
            }
            catch
            {
                s_lastDiagnosticMsg = "Signature field is not valid Base64.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // Field values are read only after verification passes, so nothing in an unverified
            // license reaches the returned LicenseInfo.
            if (!VerifySignature(trustedKey.PublicKey, payloadBytes, signature))
            {
                s_lastDiagnosticMsg =
                    "Ed25519 signature verification failed.\n" +
                    "Possible causes: wrong public key in add-in, tampered file, or \n" +
                    "canonical JSON mismatch between signing script and add-in.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // All good — parse license payload
            string licId = licenseEl.TryGetProperty("license_id", out JsonElement idEl)
                ? idEl.GetString() : string.Empty;
            string customer = licenseEl.TryGetProperty("customer", out JsonElement custEl)
                ? custEl.GetString() : string.Empty;
            // Missing fields fall back to empty strings, zero seats and MinValue dates rather than
            // rejecting the license.
            int seats = licenseEl.TryGetProperty("max_seats", out JsonElement seatEl)
                ? seatEl.GetInt32() : 0;
            // TryParseExact leaves MinValue when the text is not exactly yyyy-MM-dd, which later
            // checks treat as "no bound".
            DateTime validFrom  = DateTime.MinValue;
            DateTime validUntil = DateTime.MinValue;
            if (licenseEl.TryGetProperty("valid_from", out JsonElement vfEl) &&
                vfEl.GetString() is string vfStr)
                DateTime.TryParseExact(vfStr, "yyyy-MM-dd",
                    null, DateTimeStyles.None, out validFrom);
            if (licenseEl.TryGetProperty("valid_until", out JsonElement vuEl) &&
                vuEl.GetString() is string vuStr)
                DateTime.TryParseExact(vuStr, "yyyy-MM-dd",
                    null, DateTimeStyles.None, out validUntil);
            // Null array items are skipped; other non-string items throw and are caught by
            // ValidateLicense.
            var modules = new List<string>();
            if (licenseEl.TryGetProperty("modules", out JsonElement modEl))
                foreach (JsonElement m in modEl.EnumerateArray())
                    if (m.GetString() is string s) modules.Add(s);

            // Zero, or a missing or non-numeric field, means no ceiling. When a ceiling is set and
            // the release year is known, a host one year newer than the ceiling is rejected, while
            // an equal year passes.
            int maxYear = 0;
            if (licenseEl.TryGetProperty("max_inventor_year", out JsonElement yyEl) &&
                yyEl.ValueKind == JsonValueKind.Number)
                maxYear = yyEl.GetInt32();

            // Enforce Inventor-year ceiling — fall back to Freeware if this Inventor
            // version is newer than the licence covers.
            if (maxYear > 0 && s_inventorReleaseYear > 0 && s_inventorReleaseYear > maxYear)
            {
                s_lastDiagnosticMsg =
                    $"Licence '{licId}' covers Inventor up to {maxYear}; " +
                    $"running {s_inventorReleaseYear}. Falling back to Freeware.";
                PropertyToolsLog.Write("LicenseHelper", s_lastDiagnosticMsg);
                return new LicenseInfo();
            }

            // Built from the parsed dates alone; a valid_from still in the future yields Invalid,
            // which LoadLicense then discards.
            LicenseState state = DetermineLicenseState(validFrom, validUntil);
            string stateStr  = state == LicenseState.Active ? "Active" : "Not Valid (Grace mode)";
            string vUntilStr = validUntil != DateTime.MinValue ? validUntil.ToString("yyyy-MM-dd") : "unknown";
            string maxYearStr = maxYear > 0 ? $", MaxInventorYear={maxYear}" : string.Empty;

            // Written here for single-file callers; LoadLicense writes it again for the license it
            // finally chooses.
            s_lastDiagnosticMsg = state == LicenseState.Active
                ? $"Active — licensed to ‘{customer}’ until {vUntilStr}."
                : $"Not Valid (Grace mode) — was licensed to ‘{customer}’ until {vUntilStr}.";
            PropertyToolsLog.Write("LicenseHelper",
                $"License '{licId}' for '{customer}' validated. State={stateStr}, Signer={signerIdFromFile}, KeyId={keyId}{maxYearStr}");

            return new LicenseInfo(licId, customer, validFrom, validUntil, seats,
                modules.ToArray(), signerIdFromFile, keyId, state, maxYear);
        }

        private static LicenseState DetermineLicenseState(DateTime validFrom, DateTime validUntil)
        {
            DateTime today = DateTime.UtcNow.Date;
            // Date-only UTC comparison: a license valid from today is already Active.
            if (validFrom != DateTime.MinValue && today < validFrom) return LicenseState.Invalid;
            // Inclusive end: on the valid_until day the license is still Active, and from the next
            // UTC day it is Grace.
            if (validUntil != DateTime.MinValue && today > validUntil) return LicenseState.Grace;
            return LicenseState.Active;
        }

        // ---------- Cryptography ----------

        private static bool VerifySignature(byte[] publicKeyBytes, byte[] payload, byte[] signature)
        {
            try
            {
                // Uses the NSec Ed25519 implementation.
                var algorithm = SignatureAlgorithm.Ed25519;
                var publicKey = PublicKey.Import(
                    algorithm,
                    publicKeyBytes,
                    KeyBlobFormat.RawPublicKey);
                // Returns false for a signature of the wrong length or a mismatch; exceptions from
                // a malformed key land in the catch below.
                return algorithm.Verify(publicKey, payload, signature);
            }
            catch (Exception ex)
            {
                // Any exception counts as a failed verification, so a bad key entry cannot accept
                // a license.
                PropertyToolsLog.Write("LicenseHelper", "Ed25519 verification threw an exception.", ex);
                return false;
            }
        }

        // ---------- Helpers ----------

        /// <summary>
        /// Builds the canonical JSON payload covered by the signature from the
        /// license and signer sections. This must stay byte-for-byte identical
        /// to the signing script's output.
        /// </summary>
        private static string BuildCanonicalPayload(
            JsonElement licenseEl,
            JsonElement signerEl)
        {
            // Both parts must come out exactly as the signing side produced them, or every
            // signature fails to verify.
            string licPart = CanonicalJsonWriter.Canonicalize(licenseEl);
            string signerPart = CanonicalJsonWriter.Canonicalize(signerEl);

            // Compose: {"license":<licPart>,"signer":<signerPart>}
            return $"{{\"license\":{licPart},\"signer\":{signerPart}}}";
        }

        /// <summary>
        /// Returns the stable installation identifier stored in the registry,
        /// creating it when missing.
        /// If the registry key is not accessible (sandboxed / container), a
        /// transient Guid is returned without persisting.
        /// </summary>
        private static Guid LoadOrCreateInstallId()
        {
            try
            {
                // Opens for writing, creating the key if absent; both calls share one path, so the
                // ID lives next to the first trial-start value.
                using var key = Registry.CurrentUser.OpenSubKey(
                                    @"Software\Autodesk\InventorConfig\PropertyExtensions", true)
                             ?? Registry.CurrentUser.CreateSubKey(
                                    @"Software\Autodesk\InventorConfig\PropertyExtensions", true);

                // A missing, non-string or unparsable value is replaced with a new GUID.
                string stored = key?.GetValue("WorkspaceId") as string;
                if (stored != null && Guid.TryParse(stored, out Guid parsed))
                    return parsed;

                // The new ID is written back so later processes reuse it; if the write throws, the
                // catch returns a different transient GUID that is not stored.
                Guid newId = Guid.NewGuid();
                key?.SetValue("WorkspaceId", newId.ToString(), RegistryValueKind.String);
                return newId;
            }
            catch (Exception ex)
            {
                PropertyToolsLog.Write(
                    "LicenseHelper",
                    "Install ID registry access failed; using transient GUID.",
                    ex);
                return Guid.NewGuid();
            }
        }

        // ---------- Trial start date ----------

        private static DateTime LoadOrCreateTrialStartDate()
        {
            if (TryLoadOrCreateTrialStartDate(createWhenMissing: true, out DateTime trialStartDate))
            {
                s_trialStartDate = trialStartDate;
                return trialStartDate;
            }

            return DateTime.UtcNow.Date;
        }

        private static AddonWorkingState GetEntitledWorkingState(IReadOnlyList<string> modules)
        {
            // Reseller takes precedence: a license listing both Reseller and Donation is treated
            // as Reseller.
            if (ContainsModule(modules, ResellerModuleName))
                return AddonWorkingState.Reseller;

            if (ContainsModule(modules, DonationModuleName))
                return AddonWorkingState.Donation;

            // Any other active license, including one that lists only Core or no modules, maps to
            // Licensed.
            return AddonWorkingState.Licensed;
        }

        private static bool ContainsModule(IReadOnlyList<string> modules, string moduleName)
        {
            // A null list counts as having no modules.
            return modules != null &&
                   modules.Contains(moduleName, StringComparer.OrdinalIgnoreCase);
        }

        private static void AddModuleIfMissing(List<string> modules, string moduleName)
        {
            // Keeps the list free of case-insensitive duplicates when adding the tier's required
            // modules.
            if (!ContainsModule(modules, moduleName))
                modules.Add(moduleName);
        }

        private static bool TryLoadOrCreateTrialStartDate(bool createWhenMissing,
                                                          out DateTime trialStartDate)
        {
            trialStartDate = default(DateTime);
            // At most one entry per registry location.
            var validStartDates = new List<DateTime>(s_trialStartLocations.Length);
            // Set when any location is missing, unreadable or unparsable, so the chosen date is
            // written back to fill it.
            bool needsSynchronisation = false;

            foreach ((string keyPath, string valueName) in s_trialStartLocations)
            {
                try
                {
                    using RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, false);
                    // Opens read-only; a missing key gives null, which TryReadTrialStartDate
                    // treats as no value.
                    if (TryReadTrialStartDate(key, valueName, out DateTime date))
                    {
                        validStartDates.Add(date.Date);
                    }
                    else
                    {
                        needsSynchronisation = true;
                    }
                }
                catch (Exception ex)
                {
                    // A read failure counts like a missing value: it is logged and triggers a
                    // rewrite if another location has a date.
                    needsSynchronisation = true;
                    PropertyToolsLog.Write("LicenseHelper",
                        $"Trial start date registry read failed for HKCU\\{keyPath}\\{valueName}.",
                        ex);
                }
            }

            if (validStartDates.Count > 0)
            {
                // Earliest date wins: with D in one place and D+3 in the other, D is returned and
                // written to both.
                trialStartDate = validStartDates.Min();

                DateTime selectedTrialStartDate = trialStartDate;
                // Rewrites only when a location was missing or the stored dates differ, so a
                // consistent registry is never written.
                if (needsSynchronisation ||
                    validStartDates.Any(date => date != selectedTrialStartDate))
                {
                    WriteTrialStartDateToAllLocations(selectedTrialStartDate,
                        "Trial start date synchronized");
                }

                return true;
            }

            // The read-only path returns false without writing anything.
            if (!createWhenMissing)
                return false;

            // A new trial starts on today's UTC date and is stored in every location.
            trialStartDate = DateTime.UtcNow.Date;
            WriteTrialStartDateToAllLocations(trialStartDate, "Trial start date created");
            return true;
        }

        private static bool TryReadTrialStartDate(RegistryKey key,
                                                  string valueName,
                                                  out DateTime trialStartDate)
        {
            // Only string values in exact yyyy-MM-dd form count; other value types or formats are
            // treated as missing.
            string stored = key?.GetValue(valueName) as string;
            if (stored != null &&
                DateTime.TryParseExact(stored, "yyyy-MM-dd",
                    null, DateTimeStyles.None, out trialStartDate))
            {
                return true;
            }

            trialStartDate = default(DateTime);
            return false;
        }

        private static void WriteTrialStartDateToAllLocations(DateTime trialStartDate,
                                                              string logPrefix)
        {
            // Stored as yyyy-MM-dd text, the only form TryReadTrialStartDate accepts.
            string formattedDate = trialStartDate.Date.ToString("yyyy-MM-dd");

            foreach ((string keyPath, string valueName) in s_trialStartLocations)
            {
                try
                {
                    using RegistryKey key = Registry.CurrentUser.OpenSubKey(keyPath, true) ??
                                            Registry.CurrentUser.CreateSubKey(keyPath, true);
                    // Each location is written on its own, so one failing location does not stop
                    // the others.
                    key?.SetValue(valueName, formattedDate, RegistryValueKind.String);
                }
                catch (Exception ex)
                {
                    PropertyToolsLog.Write("LicenseHelper",
                        $"{logPrefix} write failed for HKCU\\{keyPath}\\{valueName}.",
                        ex);
                }
            }

            // The in-memory date is updated even when every registry write failed.
            s_trialStartDate = trialStartDate.Date;
            PropertyToolsLog.Write("LicenseHelper", logPrefix + ": " + formattedDate);
        }

        private static void ResetTrialRuntimeState()
        {
            // Only these two grace values are reset; the trial day counters are set elsewhere.
            IsGraceTrial = false;
            GraceTrialDaysRemaining = -1;
        }

        private static IEnumerable<string> FindLicenseFiles(string directory)
        {
            // Null, blank or missing directories give no candidates instead of throwing.
            if (string.IsNullOrWhiteSpace(directory) || !Directory.Exists(directory))
                return Enumerable.Empty<string>();

            // Subfolders are not searched.
            return Directory.GetFiles(directory, "*.lic", SearchOption.TopDirectoryOnly);
        }
    }
}
