/*
 * Keeps the process-wide licence state for this device. A token from the licence server is stored
 * with DPAPI in both a file and the current user's registry. At startup it is reloaded, checked
 * against the device id, machine hash and time rules, and turned into a LicenseInfo that
 * StateChanged listeners, Snapshot and TryGetToken read. Refresh, sign-in and deactivation run one
 * at a time behind a single semaphore, and each server reply goes through ApplyServerResponse,
 * which persists the token, starts a monotonic offline session and re-evaluates. An authorization
 * generation counter makes cached copies stale whenever local authorization is cleared, and a
 * background loop refreshes at delays chosen from the published state.
 */
using App;
using App.Controls;
using Microsoft.Win32;
using Strings;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Whisper;

namespace App.Licensing
{
    /// <summary>
    /// Singleton reached through Current. The private constructor runs once, when the type is first
    /// initialised.
    /// </summary>
    internal sealed class LicenseManager
    {
        /// <summary>
        /// Upper bound for the wait between background checks while a licence is usable. It is also
        /// the wait used when no offline session exists.
        /// </summary>
        private static readonly TimeSpan MaxCheckInterval = TimeSpan.FromHours(6);
        /// <summary>
        /// Wait between background checks for every state other than Event2 and Event1, such as no
        /// licence, errors or expiry.
        /// </summary>
        private static readonly TimeSpan DefaultCheckInterval = TimeSpan.FromMinutes(15);
        /// <summary>
        /// 21,600,000 ms is 6 hours. It is passed to LicenseRules.EvaluateLicenseDetailed as the
        /// offline grace bound next to the trusted time.
        /// </summary>
        private const long MaxOfflineGraceMs = 21600000L;
        /// <summary>
        /// Protect and Unprotect must get the same entropy bytes. If they differ, Unprotect throws
        /// in AddCandidate, the loaders swallow it, and every cached licence is ignored.
        /// </summary>
        private static readonly byte[] ProtectionEntropy = Encoding.UTF8.GetBytes(StringTable.GetString1416());
        private static readonly HttpClient Http = CreateHttpClient();
        private static readonly JavaScriptSerializer Serializer = new JavaScriptSerializer();
        /// <summary>
        /// Static fields initialise in textual order, so the entropy, client and serializer above
        /// already exist when this constructor runs. Moving this line above them would leave the
        /// constructor seeing nulls.
        /// </summary>
        private static readonly LicenseManager instance = new LicenseManager();
        /// <summary>
        /// Guards currentInfo, the purchase claim pair, the offline session fields, and most writes
        /// of storedLicense.
        /// </summary>
        private readonly object syncRoot = new object();
        private readonly DeviceRecord deviceRecord;
        private readonly string deviceId;
        /// <summary>
        /// Lets only one server exchange (refresh, sign-in or deactivation) run at a time, so
        /// replies cannot overwrite each other's stored licence.
        /// </summary>
        private readonly SemaphoreSlim requestGate = new SemaphoreSlim(1, 1);
        /// <summary>
        /// Last accepted token with its trusted time and generation. Null means no licence, which
        /// EvaluateStoredLicense publishes as Event0.
        /// </summary>
        private StoredLicense storedLicense;
        private LicenseInfo currentInfo;
        /// <summary>
        /// Purchase claim from the last server reply. PurchaseUrl uses it only for 25 minutes after
        /// purchaseClaimTimeUtc.
        /// </summary>
        private string purchaseClaim;
        private DateTime purchaseClaimTimeUtc;
        /// <summary>
        /// Token the offline session was opened for. A session counts only for that exact token.
        /// </summary>
        private string offlineToken;
        /// <summary>
        /// Deadline in Stopwatch ticks, so changing the wall clock cannot stretch the session. Zero
        /// means no session.
        /// </summary>
        private long offlineDeadlineTicks;
        /// <summary>
        /// Set after a successful DeactivateAsync. It stops RefreshFromServerAsync from contacting
        /// the server until ApplyServerResponse resets it, for example after sign-in.
        /// </summary>
        private bool deactivated;
        /// <summary>
        /// Stamped into every saved StoredLicense. On load, GenerationStore.IsCurrent compares
        /// cached copies against the value read from disk and filters them out if it rejects them.
        /// </summary>
        private long authorizationGeneration;
        public static LicenseManager Current
        {
            get { return instance; }
        }

        /// <summary>
        /// Raised after every PublishState, on whichever thread published, including thread-pool
        /// threads running the refresh loop.
        /// </summary>
        public event EventHandler StateChanged;

        private LicenseManager()
        {
            // Gives Snapshot a non-null starting value before any evaluation or failure replaces
            // it.
            currentInfo = new LicenseInfo { State = SessionEvent.Event0, Detail = string.Empty };
            try
            {
                deviceRecord = DeviceIdentity.BuildRecord();
                deviceId = deviceRecord.DeviceId;
                // The generation has to be known before loading, because LoadNewestStoredLicense
                // filters candidates by it.
                GenerationResult initialAuthorizationGeneration = ReadAuthorizationGeneration();
                authorizationGeneration = initialAuthorizationGeneration.Generation;
                if (!initialAuthorizationGeneration.Success)
                    Logger.WriteLog(StringTable.GetString1335() + initialAuthorizationGeneration.Detail);
                // If the generation could not be read, no cached copy can be matched against it,
                // so the manager starts with no licence rather than trusting one.
                storedLicense = initialAuthorizationGeneration.Success ? LoadNewestStoredLicense(initialAuthorizationGeneration) : null;
                EvaluateStoredLicense();
            }
            catch (Exception ex)
            {
                // An empty device id makes RefreshFromServerAsync return at once and makes
                // SignInAsync refuse, so a failed identity build disables all server calls.
                deviceId = string.Empty;
                PublishState(SessionEvent.Event6, 0, null, ex.Message, StringTable.GetString639(), 0);
            }
        }
        [SuppressMessage("Reliability", "CA2000:Dispose objects before losing scope", Justification = "The HttpClient is intentionally reused for the lifetime of the process.")]
        private static HttpClient CreateHttpClient()
        {
            // Requests that exceed 12 seconds throw and land in the general exception branches of
            // the callers.
            HttpClient client = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };
            client.DefaultRequestHeaders.UserAgent.ParseAdd(StringTable.GetString1340());
            return client;
        }

        public static string AccountUrl
        {
            // Picks one of two account pages by comparing the UI language against a single value,
            // ignoring case. Any other language gets the second page.
            get { return string.Equals(Localizer.CurrentLanguage, StringTable.GetString574(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString1330() : StringTable.GetString1329(); }
        }

        public static string PurchaseUrl
        {
            get
            {
                bool french = string.Equals(Localizer.CurrentLanguage, StringTable.GetString574(), StringComparison.OrdinalIgnoreCase);
                string fallback = french ? StringTable.GetString1332() : StringTable.GetString1331();
                string claim;
                // The claim is used only when its receive time is not in the future and is under
                // 25 minutes old. Example: received at 10:00, it is used at 10:24 and falls back
                // at 10:25. A clock moved back before 10:00 also falls back. With no claim ever
                // received, the field is null and the fallback is returned.
                lock (Current.syncRoot) claim = DateTime.UtcNow >= Current.purchaseClaimTimeUtc && DateTime.UtcNow - Current.purchaseClaimTimeUtc < TimeSpan.FromMinutes(25) ? Current.purchaseClaim : null;
                if (string.IsNullOrWhiteSpace(claim)) return fallback;
                // The claim is escaped even though IsValidPurchaseClaim already limits it to
                // letters, digits, '-' and '_'. The language suffix uses the same two-way choice
                // as above.
                return StringTable.GetString1333() + Uri.EscapeDataString(claim) + StringTable.GetString1334() + (french ? StringTable.GetString574() : StringTable.GetString664());
            }
        }

        public LicenseInfo Snapshot
        {
            // Builds a new LicenseInfo on each read, so callers hold a copy that later
            // PublishState calls do not change.
            get
            {
                lock (syncRoot)
                {
                    return new LicenseInfo
                    {
                        State = currentInfo.State,
                        DaysRemaining = currentInfo.DaysRemaining,
                        ValidUntilUtc = currentInfo.ValidUntilUtc,
                        Detail = currentInfo.Detail,
                        OwnerEmail = currentInfo.OwnerEmail,
                        MachineNumber = currentInfo.MachineNumber
                    };
                }
            }
        }

        /// <summary>
        /// Fire-and-forget: each call starts another endless loop. Loops started this way share
        /// requestGate, so their requests never overlap.
        /// </summary>
        public static void RefreshInBackground()
        {
            Task.Run(delegate { return Current.RunPeriodicChecksAsync(); });
        }

        public static void OpenAccountPage()
        {
            OpenUrl(AccountUrl);
        }

        /// <summary>
        /// Any failure to start the shell handler is swallowed, so opening a page never throws to
        /// the UI.
        /// </summary>
        private static void OpenUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Hands out the stored token only when all of these hold: the published state allows
        /// dictation, a token exists, and the offline session opened for that same token has not
        /// passed its deadline.
        /// </summary>
        public bool TryGetToken(out string token)
        {
            lock (syncRoot)
            {
                token = null;
                if (currentInfo == null || !currentInfo.CanDictate || storedLicense == null || string.IsNullOrWhiteSpace(storedLicense.token)) return false;
                // When the deadline has passed, the session is cleared. Later calls and
                // evaluations then fail until a server reply opens a new session.
                if (!LicenseRules.IsWithinPeriod(!string.IsNullOrEmpty(offlineToken) && string.Equals(offlineToken, storedLicense.token, StringComparison.Ordinal), Stopwatch.GetTimestamp(), offlineDeadlineTicks)) { ClearOfflineSession(); return false; }
                token = storedLicense.token;
                return true;
            }
        }

        /// <summary>
        /// True only when the stored token still passes ReadClaims (including the machine-hash
        /// check) and carries one particular entitlement value. Any read failure reports false.
        /// </summary>
        public bool HasTransferableLocalAuthorization
        {
            get
            {
                lock (syncRoot)
                {
                    if (storedLicense == null || string.IsNullOrWhiteSpace(storedLicense.token)) return false;
                    try { return ReadClaims(storedLicense.token).Entitlement == StringTable.GetString1311(); }
                    catch { return false; }
                }
            }
        }

        public async Task RefreshFromServerAsync()
        {
            // Without a device id there is nothing to identify this machine to the server.
            if (string.IsNullOrWhiteSpace(deviceId))
                return;
            await requestGate.WaitAsync();
            try
            {
                try
                {
                    // Checked after taking the gate, so a deactivation that finished while this
                    // call waited is respected.
                    if (deactivated)
                        return;
                    // The endpoint depends on whether a stored clonyvoiceToken exists. That token
                    // is also sent, or null when there is no stored licence.
                    string path = storedLicense != null && !string.IsNullOrWhiteSpace(storedLicense.clonyvoiceToken) ? StringTable.GetString4544() : StringTable.GetString4543();
                    Dictionary<string, object> requestData = new Dictionary<string, object>();
                    requestData.Add(StringTable.GetString4545(), deviceId);
                    requestData.Add(StringTable.GetString4546(), GetMachineHash());
                    requestData.Add(StringTable.GetString4547(), storedLicense == null ? null : storedLicense.clonyvoiceToken);
                    requestData.Add(StringTable.GetString4548(), Environment.MachineName);
                    requestData.Add(StringTable.GetString4549(), deviceRecord.Fingerprints);
                    requestData.Add(StringTable.GetString4472(), StringTable.GetString13());
                    requestData.Add(StringTable.GetString29(), StringTable.GetString30());
                    // Only this path retries. Sign-in posts once.
                    ServerResponse response = await PostWithRetryAsync(path, requestData);
                    ApplyServerResponse(response);
                }
                catch (LicenseApiException ex)
                {
                    Logger.WriteLog(StringTable.GetString4550() + ex.ErrorCode);
                    // Error codes that LicenseRules recognises drop the local licence. Other
                    // server errors keep the cached licence if it still evaluates to a
                    // dictation-capable state, and in that case return without publishing an
                    // error.
                    if (LicenseRules.IsRecognizedPlan(ex.ErrorCode))
                    {
                        ClearLocalAuthorization();
                    }
                    else
                    {
                        EvaluateStoredLicense();
                        if (Snapshot.CanDictate)
                            return;
                    }
                    // Reached after clearing, or when the cached licence is not usable. The mapped
                    // error state replaces whatever evaluation published.
                    SessionEvent state = ToLicenseState(ex.ErrorCode);
                    PublishState(state, 0, null, GetErrorMessage(ex.ErrorCode, ex.AvailableAt), StringTable.GetString639(), 0);
                }
                catch (Exception ex)
                {
                    // Network, timeout and parse failures keep whatever the cached licence
                    // evaluates to. Only when that result is "no licence" (Event0) is a connection
                    // message published instead.
                    Logger.WriteLog(StringTable.GetString4551() + ex.Message);
                    EvaluateStoredLicense();
                    LicenseInfo info = Snapshot;
                    if (info.State == SessionEvent.Event0)
                        PublishState(SessionEvent.Event4, 0, null, Localizer.Translate(StringTable.GetString1347(), StringTable.GetString4552()), StringTable.GetString639(), 0);
                }
            }
            finally
            {
                requestGate.Release();
            }
        }

        public async Task<ActivationResult> SignInAsync(string email, string password, bool useTwoFactor = false, string verificationCode = null)
        {
            if (string.IsNullOrWhiteSpace(deviceId))
                return new ActivationResult { Success = false, Message = Localizer.Translate(StringTable.GetString3394(), StringTable.GetString4553()) };
            string normalizedEmail = (email ?? string.Empty).Trim().ToLowerInvariant();
            if (normalizedEmail.Length < 3 || normalizedEmail.Length > 254 || normalizedEmail.IndexOf('@') <= 0)
                return new ActivationResult { Success = false, Message = Localizer.Translate(StringTable.GetString3396(), StringTable.GetString4554()) };
            // Passwords must be 8 to 128 characters. A null or empty password fails here.
            if (string.IsNullOrEmpty(password) || password.Length < 8 || password.Length > 128)
                return new ActivationResult { Success = false, Message = Localizer.Translate(StringTable.GetString3433(), StringTable.GetString4555()) };
            await requestGate.WaitAsync();
            try
            {
                Dictionary<string, object> requestData = new Dictionary<string, object>();
                requestData.Add(StringTable.GetString4545(), deviceId);
                requestData.Add(StringTable.GetString4548(), Environment.MachineName);
                requestData.Add(StringTable.GetString4549(), deviceRecord.Fingerprints);
                requestData.Add(StringTable.GetString4557(), normalizedEmail);
                requestData.Add(StringTable.GetString4546(), GetMachineHash());
                requestData.Add(StringTable.GetString4558(), verificationCode);
                requestData.Add(StringTable.GetString4559(), password);
                requestData.Add(StringTable.GetString4472(), StringTable.GetString13());
                requestData.Add(StringTable.GetString29(), StringTable.GetString30());
                // Sends one language value when the UI language matches it, ignoring case, and the
                // other value for every other language.
                requestData.Add(StringTable.GetString2516(), string.Equals(Localizer.CurrentLanguage, StringTable.GetString664(), StringComparison.OrdinalIgnoreCase) ? StringTable.GetString664() : StringTable.GetString574());
                ServerResponse response = await PostJsonAsync(StringTable.GetString4556(), requestData);
                ApplyServerResponse(response);
                // Success means the reply evaluated to Event2. A reply that evaluates to a trial
                // or a failed state returns false, still with this message.
                return new ActivationResult
                {
                    Success = Snapshot.State == SessionEvent.Event2,
                    Message = Localizer.Translate(StringTable.GetString3386(), StringTable.GetString4560())
                };
            }
            catch (LicenseApiException ex)
            {
                Logger.WriteLog(StringTable.GetString4561() + ex.ErrorCode);
                return new ActivationResult
                {
                    Success = false,
                    RequiresTwoFactor = ex.ErrorCode == StringTable.GetString1395() || ex.ErrorCode == StringTable.GetString1396(),
                    Message = useTwoFactor && ex.ErrorCode == StringTable.GetString1405() ? StringTable.GetString4563() : useTwoFactor && ex.ErrorCode == StringTable.GetString1411() ? StringTable.GetString4562() : GetSignInErrorMessage(ex.ErrorCode, ex.AvailableAt)
                };
            }
            catch (Exception ex)
            {
                Logger.WriteLog(StringTable.GetString4564() + ex.Message);
                return new ActivationResult { Success = false, Message = Localizer.Translate(StringTable.GetString3388(), StringTable.GetString4565()) };
            }
            finally
            {
                requestGate.Release();
            }
        }

        public async Task<ActivationResult> DeactivateAsync(Func<bool> precondition)
        {
            await requestGate.WaitAsync();
            try
            {
                // The precondition runs inside the gate, so no refresh can change state between
                // the check and the deletion.
                if (precondition != null && !precondition())
                    return new ActivationResult { Success = false, Message = Localizer.Translate(StringTable.GetString1277(), StringTable.GetString1278()) };
                // The generation advances first, so copies stamped with the old generation stop
                // matching before any stored data is removed. If it cannot be written, nothing is
                // cleared and the licence stays active.
                DeleteResult deletion = AdvanceAuthorizationGeneration();
                if (!deletion.Success)
                {
                    Logger.WriteLog(StringTable.GetString4566() + deletion.Detail);
                    return new ActivationResult { Success = false, Message = Localizer.Translate(StringTable.GetString3408(), StringTable.GetString4567()) };
                }
                // Clears the stored state at the licence file path and under the registry key and
                // value that SaveStoredLicense writes.
                deletion = GenerationStore.ClearGeneration(AppDataPaths.LicenseStateFile, StringTable.GetString1337(), StringTable.GetString1338());
                if (!deletion.Success)
                {
                    Logger.WriteLog(StringTable.GetString4568() + deletion.Detail);
                    // The generation already moved, so the in-memory licence is dropped and
                    // re-evaluated even though deletion failed. The call still reports failure,
                    // and deactivated stays false.
                    storedLicense = null;
                    EvaluateStoredLicense();
                    return new ActivationResult { Success = false, Message = Localizer.Translate(StringTable.GetString3408(), StringTable.GetString4567()) };
                }
                lock (syncRoot)
                {
                    storedLicense = null;
                    ClearOfflineSession();
                    // Stops background refreshes from re-activating this device until a sign-in
                    // succeeds.
                    deactivated = true;
                }
                PublishState(SessionEvent.Event9, 0, null, Localizer.Translate(StringTable.GetString3411(), StringTable.GetString4569()), StringTable.GetString639(), 0);
                return new ActivationResult { Success = true, Message = Localizer.Translate(StringTable.GetString3411(), StringTable.GetString4569()) };
            }
            finally
            {
                requestGate.Release();
            }
        }

        /// <summary>
        /// Never ends. The next wait depends on the state the refresh left behind, from 1 second up
        /// to MaxCheckInterval.
        /// </summary>
        private async Task RunPeriodicChecksAsync()
        {
            while (true)
            {
                await RefreshFromServerAsync();
                SessionEvent priorState = Snapshot.State;
                TimeSpan delay = GetCheckDelay(priorState);
                await Task.Delay(delay);
            }
        }

        /// <summary>
        /// Same two steps as DeactivateAsync, but deactivated stays false, so later refreshes still
        /// contact the server.
        /// </summary>
        private void ClearLocalAuthorization()
        {
            DeleteResult licenseCacheDeletion = AdvanceAuthorizationGeneration();
            if (!licenseCacheDeletion.Success)
            {
                Logger.WriteLog(StringTable.GetString1336() + licenseCacheDeletion.Detail);
                // If the generation cannot advance, only the in-memory copy goes. The offline
                // session is kept, but TryGetToken needs storedLicense, so no token is handed out.
                lock (syncRoot) storedLicense = null;
                return;
            }
            DeleteResult authorizationGenerationDeletion = GenerationStore.ClearGeneration(AppDataPaths.LicenseStateFile, StringTable.GetString1337(), StringTable.GetString1338());
            if (!authorizationGenerationDeletion.Success) Logger.WriteLog(StringTable.GetString1339() + authorizationGenerationDeletion.Detail);
            lock (syncRoot)
            {
                storedLicense = null;
                ClearOfflineSession();
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. The refresh runs first so a purchase claim from
        /// the reply can be included in PurchaseUrl.
        /// </summary>
        public static async void OpenPurchasePageAsync()
        {
            await Current.RefreshFromServerAsync();
            OpenUrl(PurchaseUrl);
        }

        /// <summary>
        /// Retries only one error code, with at most 2 retries. Trace: the first failure waits 150
        /// ms, the second waits 300 ms, and the third rethrows because retryCount is 2. Other
        /// errors propagate at once.
        /// </summary>
        private async Task<ServerResponse> PostWithRetryAsync(string path, IDictionary<string, object> data)
        {
            int retryCount = 0;
            while (true)
            {
                try
                {
                    return await PostJsonAsync(path, data);
                }
                catch (LicenseApiException ex)
                {
                    if (ex.ErrorCode != StringTable.GetString4570() || retryCount >= 2) throw;
                }
                await Task.Delay(150 * (retryCount + 1));
                retryCount++;
            }
        }

        private async Task<ServerResponse> PostJsonAsync(string path, IDictionary<string, object> data)
        {
            // DeveloperMode may override the base URL from the environment. Trailing slashes are
            // trimmed before the path is appended.
            string baseUrl = DeveloperMode.GetEnvOrDefault(StringTable.GetString4571(), StringTable.GetString4471());
            string requestUrl = baseUrl.TrimEnd('/') + path;
            string json = Serializer.Serialize(data);
            using (StringContent content = new StringContent(json, Encoding.UTF8, StringTable.GetString4475()))
            using (HttpResponseMessage httpResponse = await Http.PostAsync(requestUrl, content))
            {
                string responseBody = await httpResponse.Content.ReadAsStringAsync();
                // Non-success replies become LicenseApiException. The code is read from the JSON
                // body, or is empty when the body is not a JSON object, and the availability value
                // is passed on unparsed.
                if (!httpResponse.IsSuccessStatusCode)
                {
                    Dictionary<string, object> error = TryParseJson(responseBody);
                    throw new LicenseApiException(
                        error == null ? string.Empty : GetValue(error, StringTable.GetString4322()),
                        error != null && error.ContainsKey(StringTable.GetString4572()) ? error[StringTable.GetString4572()] : null);
                }
                ServerResponse response = Serializer.Deserialize<ServerResponse>(responseBody);
                // A success reply without a token is treated as invalid data, so
                // ApplyServerResponse never sees an empty token.
                if (response == null || string.IsNullOrWhiteSpace(response.token))
                    throw new InvalidDataException(StringTable.GetString4573());
                return response;
            }
        }

        /// <summary>
        /// Hashes a value read from the 64-bit HKLM view, trimmed and lowercased, after a fixed
        /// prefix with SHA-256. It returns lowercase hex behind another prefix. ReadClaims compares
        /// this text to the token's machine hash, so changing any step rejects existing tokens.
        /// </summary>
        private static string GetMachineHash()
        {
            try
            {
                using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
                using (RegistryKey key = k.OpenSubKey(StringTable.GetString720()))
                {
                    // A missing key and a missing value both fall back to the same default.
                    string machineGuid = key == null ? StringTable.GetString639() : Convert.ToString(key.GetValue(StringTable.GetString721(), StringTable.GetString639())).Trim().ToLowerInvariant();
                    if (string.IsNullOrWhiteSpace(machineGuid)) return StringTable.GetString639();
                    using (SHA256 sha = SHA256.Create())
                        return StringTable.GetString1414() + BitConverter.ToString(sha.ComputeHash(Encoding.UTF8.GetBytes(StringTable.GetString1415() + machineGuid))).Replace(StringTable.GetString47(), StringTable.GetString639()).ToLowerInvariant();
                }
            }
            catch (System.Security.SecurityException)
            {
                // Registry access and security errors return the same value as a missing key.
                // Other exception types propagate to the caller.
                return StringTable.GetString639();
            }
            catch (UnauthorizedAccessException)
            {
                return StringTable.GetString639();
            }
            catch (IOException)
            {
                return StringTable.GetString639();
            }
        }

        /// <summary>
        /// Serialized by JavaScriptSerializer using these exact property names. Renaming one means
        /// older cache files load without that field, and a missing token makes AddCandidate drop
        /// the copy.
        /// </summary>
        private sealed class StoredLicense
        {
            public string token { get; set; }
            public string clonyvoiceToken { get; set; }
            /// <summary>
            /// Highest Unix-millisecond time seen from the local clock or the server. It picks the
            /// newest cached copy and is a floor for the time passed to evaluation.
            /// </summary>
            public long lastTrustedUtcMs { get; set; }
            /// <summary>
            /// Generation in force when the copy was saved. It is compared on load.
            /// </summary>
            public long authorizationGeneration { get; set; }
        }

        /// <summary>
        /// Property names must match the JSON field names of the server reply for deserialization
        /// to fill them.
        /// </summary>
        private sealed class ServerResponse
        {
            public string token { get; set; }
            public string clonyvoiceToken { get; set; }
            public string status { get; set; }
            public string entitlement { get; set; }
            public string purchaseClaim { get; set; }
        }

        /// <summary>
        /// Time fields are Unix milliseconds, as FromUnixMs and UtcNowMs use. ValidUntil holds the
        /// clamped limit from ReadClaims, not the raw field.
        /// </summary>
        private sealed class LicenseClaims
        {
            public string DeviceId { get; set; }
            public string Entitlement { get; set; }
            public long ServerTime { get; set; }
            public long ValidUntil { get; set; }
            public long TrialExpiresAt { get; set; }
            public string OwnerEmail { get; set; }
            public int MachineNumber { get; set; }
        }

        /// <summary>
        /// The message is the server error code itself. AvailableAt stays an untyped JSON value for
        /// ExpiryFormatter.
        /// </summary>
        private sealed class LicenseApiException : Exception
        {
            public LicenseApiException(string errorCode, object availableAt = null) : base(errorCode)
            {
                ErrorCode = errorCode;
                AvailableAt = availableAt;
            }

            public string ErrorCode { get; private set; }
            public object AvailableAt { get; private set; }
        }

        private void ApplyServerResponse(ServerResponse response)
        {
            // The token is validated before anything is stored. A device mismatch or bad claims
            // throw and leave the previous licence in place.
            LicenseClaims payload = ReadClaims(response.token);
            if (payload.DeviceId != deviceId)
                throw new InvalidDataException(StringTable.GetString1341());

            long observedTime = UtcNowMs();
            // Takes the later of the local clock and server time, so a local clock set back cannot
            // lower trust. Example: local 1,000, server 1,500 gives 1,500.
            long trustedUtc = Math.Max(observedTime, payload.ServerTime);
            // Stamped with the current generation so the saved copy passes the generation filter
            // at the next startup.
            storedLicense = new StoredLicense
            {
                token = response.token,
                clonyvoiceToken = response.clonyvoiceToken,
                lastTrustedUtcMs = trustedUtc,
                authorizationGeneration = authorizationGeneration
            };
            if (IsValidPurchaseClaim(response.purchaseClaim))
            {
                lock (syncRoot) { purchaseClaim = response.purchaseClaim; purchaseClaimTimeUtc = DateTime.UtcNow; }
            }
            // A successful reply re-enables background refreshes after a deactivation.
            deactivated = false;
            // Order matters: the offline session must be set before EvaluateStoredLicense.
            // Otherwise HasValidOfflineSession fails and a fresh licence is published as Event4.
            SaveStoredLicense(storedLicense);
            SetOfflineSession(response.token, payload);
            EvaluateStoredLicense();
        }

        private void EvaluateStoredLicense()
        {
            // Reads the reference once, so a concurrent replacement does not mix two licences
            // within one evaluation.
            StoredLicense current = storedLicense;
            if (current == null || string.IsNullOrWhiteSpace(current.token))
            {
                PublishState(SessionEvent.Event0, 0, null, string.Empty, StringTable.GetString639(), 0);
                return;
            }

            try
            {
                LicenseClaims payload = ReadClaims(current.token);
                if (payload.DeviceId != deviceId)
                    throw new InvalidDataException(StringTable.GetString1342());

                long observedTime = UtcNowMs();
                // The displayed deadline is the trial expiry for one entitlement when it is
                // positive, and the clamped ValidUntil otherwise.
                DateTime deadline = FromUnixMs(payload.Entitlement == StringTable.GetString1319() && payload.TrialExpiresAt > 0 ? payload.TrialExpiresAt : payload.ValidUntil);
                // The trusted time given to the rules is the later of the saved trusted time and
                // the token's server time.
                LicenseEvaluation decision = LicenseRules.EvaluateLicenseDetailed(payload.Entitlement, false, payload.ValidUntil, payload.TrialExpiresAt, observedTime, Math.Max(current.lastTrustedUtcMs, payload.ServerTime), MaxOfflineGraceMs);
                if (decision.Decision == SessionPhase.Phase4)
                {
                    PublishState(SessionEvent.Event5, 0, deadline, Localizer.Translate(StringTable.GetString1343(), StringTable.GetString1344()), payload.OwnerEmail, payload.MachineNumber);
                    return;
                }

                if (decision.Decision == SessionPhase.Phase3)
                {
                    PublishState(SessionEvent.Event4, 0, deadline, payload.Entitlement == StringTable.GetString1319() ? Localizer.Translate(StringTable.GetString1347(), StringTable.GetString1348()) : Localizer.Translate(StringTable.GetString1345(), StringTable.GetString1346()), payload.OwnerEmail, payload.MachineNumber);
                    return;
                }

                if (decision.Decision == SessionPhase.Phase2)
                {
                    PublishState(SessionEvent.Event3, 0, deadline, Localizer.Translate(StringTable.GetString1349(), StringTable.GetString1350()), payload.OwnerEmail, payload.MachineNumber);
                    return;
                }

                // This decision is treated like corrupt data, and the catch below publishes
                // Event4.
                if (decision.Decision == SessionPhase.Phase5)
                    throw new InvalidDataException(StringTable.GetString1351());

                // Only usable decisions move the trusted time forward, and it never moves back.
                // Example: stored 100, server 90, now 120 gives 120; with now 80 it stays 100.
                current.lastTrustedUtcMs = Math.Max(Math.Max(current.lastTrustedUtcMs, payload.ServerTime), observedTime);
                SaveStoredLicense(current);
                // Phase1 publishes Event2 and every other usable phase publishes Event1 with days
                // remaining. In both cases the offline session for this exact token must still be
                // open, or Event4 is published instead.
                if (decision.Decision == SessionPhase.Phase1)
                {
                    if (!HasValidOfflineSession(current.token))
                    {
                        PublishState(SessionEvent.Event4, 0, deadline, Localizer.Translate(StringTable.GetString1345(), StringTable.GetString1352()), payload.OwnerEmail, payload.MachineNumber);
                        return;
                    }
                    PublishState(SessionEvent.Event2, 0, deadline, Localizer.Translate(StringTable.GetString1353(), StringTable.GetString1285()), payload.OwnerEmail, payload.MachineNumber);
                }
                else
                {
                    if (!HasValidOfflineSession(current.token))
                    {
                        PublishState(SessionEvent.Event4, 0, deadline, Localizer.Translate(StringTable.GetString1347(), StringTable.GetString1348()), payload.OwnerEmail, payload.MachineNumber);
                        return;
                    }
                    PublishState(SessionEvent.Event1, decision.DaysRemaining, deadline, string.Format(Localizer.Translate(StringTable.GetString1354(), StringTable.GetString1287()), decision.DaysRemaining), payload.OwnerEmail, payload.MachineNumber);
                }
            }
            catch (Exception ex)
            {
                // Any read, validation or save failure publishes a generic Event4 with no deadline
                // or owner.
                Logger.WriteLog(StringTable.GetString1355() + ex.Message);
                PublishState(SessionEvent.Event4, 0, null, Localizer.Translate(StringTable.GetString1345(), StringTable.GetString1346()), StringTable.GetString639(), 0);
            }
        }

        /// <summary>
        /// While usable, the next check comes when the offline session ends, within 1 second and
        /// MaxCheckInterval. Examples: 90 s left gives 90 s, 8 h left gives 6 h, 0.3 s or an
        /// expired deadline gives 1 s. With no session the wait is 6 h.
        /// </summary>
        private TimeSpan GetCheckDelay(SessionEvent state)
        {
            if (state != SessionEvent.Event2 && state != SessionEvent.Event1)
                return DefaultCheckInterval;
            lock (syncRoot)
            {
                if (!string.IsNullOrEmpty(offlineToken))
                {
                    long remainingTicks = offlineDeadlineTicks - Stopwatch.GetTimestamp();
                    if (remainingTicks <= 0L) return TimeSpan.FromSeconds(1);
                    double remainingSeconds = (double)remainingTicks / Stopwatch.Frequency;
                    return TimeSpan.FromSeconds(Math.Max(1, Math.Min(MaxCheckInterval.TotalSeconds, remainingSeconds)));
                }
            }
            return MaxCheckInterval;
        }

        /// <summary>
        /// The old session is cleared first, so a blank token or a non-positive duration leaves no
        /// session at all.
        /// </summary>
        private void SetOfflineSession(string token, LicenseClaims lease)
        {
            lock (syncRoot)
            {
                ClearOfflineSession();
                if (string.IsNullOrWhiteSpace(token)) return;
                long hardRemaining = LicenseRules.GetCappedDuration(lease.ServerTime, lease.ValidUntil);
                // Converts milliseconds to Stopwatch ticks, rounding up. Example: 60,000 ms at
                // 10,000,000 ticks per second gives 600,000,000 ticks.
                long ticks = (long)Math.Ceiling(hardRemaining * (double)Stopwatch.Frequency / 1000d);
                if (ticks <= 0L) return;
                offlineToken = token;
                offlineDeadlineTicks = Stopwatch.GetTimestamp() + ticks;
            }
        }

        /// <summary>
        /// Same rule as TryGetToken. It clears an expired session so GetCheckDelay falls back to
        /// MaxCheckInterval.
        /// </summary>
        private bool HasValidOfflineSession(string token)
        {
            lock (syncRoot)
            {
                bool exactMatch = !string.IsNullOrEmpty(offlineToken) && string.Equals(offlineToken, token, StringComparison.Ordinal);
                if (!LicenseRules.IsWithinPeriod(exactMatch, Stopwatch.GetTimestamp(), offlineDeadlineTicks)) { ClearOfflineSession(); return false; }
                return true;
            }
        }

        /// <summary>
        /// Does no locking itself. Every caller in this class already holds syncRoot.
        /// </summary>
        private void ClearOfflineSession()
        {
            offlineToken = null;
            offlineDeadlineTicks = 0L;
        }

        /// <summary>
        /// The handler is read under the lock and raised after it, so handlers do not run while
        /// holding syncRoot. Null strings become empty and negative machine numbers become 0.
        /// </summary>
        private void PublishState(SessionEvent state, int daysRemaining, DateTime? validUntil, string detail, string ownerEmail = "", int machineNumber = 0)
        {
            EventHandler changed;
            lock (syncRoot)
            {
                currentInfo = new LicenseInfo { State = state, DaysRemaining = daysRemaining, ValidUntilUtc = validUntil, Detail = detail ?? string.Empty, OwnerEmail = ownerEmail ?? string.Empty, MachineNumber = Math.Max(0, machineNumber) };
                changed = StateChanged;
            }
            if (changed != null) changed(this, EventArgs.Empty);
        }

        /// <summary>
        /// Checks run in this order: envelope type, then machine hash (only when the token carries
        /// one), then the licence window, optional trial and flag fields, then the consistency
        /// rules, and finally clamping. Any failure throws InvalidDataException.
        /// </summary>
        private static LicenseClaims ReadClaims(string token)
        {
            Dictionary<string, object> data = SignedPayloadReader.ReadSignedPayload(token);
            string envelopeType = SignedPayloadReader.GetString(data, StringTable.GetString27());
            string machineHash = GetValue(data, StringTable.GetString1356());
            if (!string.IsNullOrWhiteSpace(machineHash) && machineHash != GetMachineHash())
                throw new InvalidDataException(StringTable.GetString1357());
            long validUntil, issued, serverTime, trial; int machineNumber;
            if (envelopeType != StringTable.GetString1358() || !LicenseRules.TryReadLicenseWindow(data, out issued, out serverTime, out validUntil, out machineNumber) || !LicenseRules.TryReadOptionalPositive(data, out trial))
                throw new InvalidDataException(StringTable.GetString1359());
            string offlineEntitlement = GetValue(data, StringTable.GetString1360());
            bool activated;
            if (!LicenseRules.TryReadFlag(data, out activated)) throw new InvalidDataException(StringTable.GetString1361());
            // Rejects a token unless all of these hold: the entitlement is one of two values,
            // validUntil, serverTime and issued are positive, the first entitlement has no trial,
            // and any positive trial for the second entitlement is not earlier than validUntil.
            // The activated flag is allowed only with the first entitlement.
            if (offlineEntitlement != StringTable.GetString1311() && offlineEntitlement != StringTable.GetString1319() || validUntil <= 0L || offlineEntitlement == StringTable.GetString1311() && trial != 0L || offlineEntitlement == StringTable.GetString1319() && trial > 0L && trial < validUntil || serverTime <= 0L || issued <= 0L || activated && offlineEntitlement != StringTable.GetString1311())
                throw new InvalidDataException(StringTable.GetString1362());
            long effectiveLimit;
            // The returned ValidUntil is this clamped limit, so every later time check uses it
            // instead of the raw field.
            if (!LicenseRules.TryClampPeriodEnd(offlineEntitlement, activated, issued, validUntil, out effectiveLimit))
                throw new InvalidDataException(StringTable.GetString1363());
            return new LicenseClaims
            {
                DeviceId = string.IsNullOrWhiteSpace(GetValue(data, StringTable.GetString1364())) ? GetValue(data, StringTable.GetString1365()) : GetValue(data, StringTable.GetString1364()),
                Entitlement = offlineEntitlement,
                ServerTime = serverTime,
                ValidUntil = effectiveLimit,
                TrialExpiresAt = trial,
                OwnerEmail = GetValue(data, StringTable.GetString1366()),
                MachineNumber = machineNumber
            };
        }

        /// <summary>
        /// Collects the file copy and then the registry copy, keeping only those that decrypt and
        /// match the generation. The greatest lastTrustedUtcMs wins; ties keep the file copy
        /// because the comparison is strict. Returns null when none survive.
        /// </summary>
        private StoredLicense LoadNewestStoredLicense(GenerationResult state)
        {
            List<StoredLicense> candidates = new List<StoredLicense>();
            LoadFromFile(candidates, state);
            LoadFromRegistry(candidates, state);
            StoredLicense newest = null;
            foreach (StoredLicense candidate in candidates)
                if (newest == null || candidate.lastTrustedUtcMs > newest.lastTrustedUtcMs)
                    newest = candidate;
            return newest;
        }

        private static void LoadFromFile(IList<StoredLicense> candidates, GenerationResult state)
        {
            // Read and decrypt errors are swallowed, so an unreadable file is simply not a
            // candidate.
            try { if (File.Exists(AppDataPaths.LicenseStateFile)) AddCandidate(candidates, File.ReadAllBytes(AppDataPaths.LicenseStateFile), state); }
            catch { }
        }

        private static void LoadFromRegistry(IList<StoredLicense> candidates, GenerationResult state)
        {
            try
            {
                using (RegistryKey key = Registry.CurrentUser.OpenSubKey(StringTable.GetString1337(), false))
                {
                    string value = key == null ? null : key.GetValue(StringTable.GetString1338()) as string;
                    // The registry value holds the same protected bytes as the file, stored as
                    // Base64.
                    if (!string.IsNullOrWhiteSpace(value)) AddCandidate(candidates, Convert.FromBase64String(value), state);
                }
            }
            catch { }
        }

        private static void AddCandidate(IList<StoredLicense> candidates, byte[] protectedData, GenerationResult state)
        {
            // CurrentUser scope means only the same Windows user can decrypt. Exceptions go up to
            // the loader's catch.
            byte[] data = ProtectedData.Unprotect(protectedData, ProtectionEntropy, DataProtectionScope.CurrentUser);
            StoredLicense cached = Serializer.Deserialize<StoredLicense>(Encoding.UTF8.GetString(data));
            if (cached != null && !string.IsNullOrWhiteSpace(cached.token) && GenerationStore.IsCurrent(cached.authorizationGeneration, state)) candidates.Add(cached);
        }

        /// <summary>
        /// Accepts exactly 43 characters, each an ASCII letter, digit, '-' or '_'. Anything else is
        /// ignored and does not replace the stored claim.
        /// </summary>
        private static bool IsValidPurchaseClaim(string code)
        {
            if (string.IsNullOrWhiteSpace(code) || code.Length != 43) return false;
            for (int index = 0; index < code.Length; index++)
            {
                char value = code[index];
                if ((value < 'A' || value > 'Z') && (value < 'a' || value > 'z') && (value < '0' || value > '9') && value != '-' && value != '_') return false;
            }
            return true;
        }

        /// <summary>
        /// The generation file sits next to the licence file, with an extra suffix on the same
        /// path.
        /// </summary>
        private static string AuthorizationGenerationFile { get { return AppDataPaths.LicenseStateFile + StringTable.GetString1367(); } }
        private static GenerationResult ReadAuthorizationGeneration() { return GenerationStore.ReadGeneration(AuthorizationGenerationFile, StringTable.GetString1337(), StringTable.GetString1368()); }
        /// <summary>
        /// Passes the current generation to GenerationStore and adopts the returned value only on
        /// success. Later saves then stamp the new generation, and a failure leaves memory
        /// unchanged.
        /// </summary>
        private DeleteResult AdvanceAuthorizationGeneration()
        {
            GenerationResult deletion = GenerationStore.WriteGeneration(AuthorizationGenerationFile, StringTable.GetString1337(), StringTable.GetString1368(), authorizationGeneration);
            if (deletion.Success) authorizationGeneration = deletion.Generation;
            return new DeleteResult { Success = deletion.Success, Detail = deletion.Detail };
        }
        /// <summary>
        /// Serializes and protects the licence, writes it to a uniquely named sibling file, moves
        /// that into place, and then mirrors the same bytes to the registry. Errors are logged, not
        /// thrown, and a failed file step skips the registry write.
        /// </summary>
        private static void SaveStoredLicense(StoredLicense state)
        {
            if (state == null) return;
            string temporaryPath = null;
            try
            {
                byte[] data = Encoding.UTF8.GetBytes(Serializer.Serialize(state));
                byte[] encrypted = ProtectedData.Protect(data, ProtectionEntropy, DataProtectionScope.CurrentUser);
                temporaryPath = AppDataPaths.LicenseStateFile + StringTable.GetString1369() + Guid.NewGuid().ToString(StringTable.GetString94());
                File.WriteAllBytes(temporaryPath, encrypted);
                // Retries an IOException up to four times while the temporary file still exists,
                // waiting 25, 50, 75 and 100 ms. The fifth failure escapes to the logging catch.
                for (int attempt = 0; ; attempt++)
                {
                    try
                    {
                        // Replacement swaps the live file with a complete sibling file and
                        // removes the old bytes, unlike overwriting the live path in place.
                        if (File.Exists(AppDataPaths.LicenseStateFile)) File.Replace(temporaryPath, AppDataPaths.LicenseStateFile, null);
                        else File.Move(temporaryPath, AppDataPaths.LicenseStateFile);
                        break;
                    }
                    catch (IOException) when (attempt < 4 && File.Exists(temporaryPath))
                    {
                        Thread.Sleep(25 * (attempt + 1));
                    }
                }

                // Stores the same encrypted bytes as Base64, so LoadFromRegistry can recover the
                // licence if the file is lost.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(StringTable.GetString1337()))
                    if (key != null) key.SetValue(StringTable.GetString1338(), Convert.ToBase64String(encrypted), RegistryValueKind.String);
            }
            catch (Exception ex)
            {
                Logger.WriteLog(StringTable.GetString1370() + ex.Message);
            }
            finally
            {
                // Removes the temporary file if the move never happened. After a successful move
                // the path no longer exists, and File.Delete does nothing.
                if (temporaryPath != null)
                {
                    try { File.Delete(temporaryPath); }
                    catch (IOException) { }
                    catch (UnauthorizedAccessException) { }
                }
            }
        }

        /// <summary>
        /// Returns null for invalid JSON or for JSON that is not an object, so callers fall back to
        /// an empty error code.
        /// </summary>
        private static Dictionary<string, object> TryParseJson(string value)
        {
            try { return Serializer.DeserializeObject(value) as Dictionary<string, object>; }
            catch { return null; }
        }

        /// <summary>
        /// Four specific codes and any no-expiry value map to Event7, one code maps to Event8, and
        /// every other code, including empty, maps to Event4.
        /// </summary>
        internal static SessionEvent ToLicenseState(string code)
        {
            if (code == StringTable.GetString1315() || code == StringTable.GetString1316() || code == StringTable.GetString1317() || code == StringTable.GetString1318() || ExpiryFormatter.IsNoExpiryValue(code)) return SessionEvent.Event7;
            if (code == StringTable.GetString1371()) return SessionEvent.Event8;
            return SessionEvent.Event4;
        }

        private static string GetErrorMessage(string code, object details = null)
        {
            // No-expiry codes are formatted from the server's availability detail, with a flag
            // that is set when the UI language equals one value.
            if (ExpiryFormatter.IsNoExpiryValue(code)) return ExpiryFormatter.FormatExpiryText(details, Localizer.CurrentLanguage == StringTable.GetString574());
            if (code == StringTable.GetString1315() || code == StringTable.GetString1316()) return Localizer.Translate(StringTable.GetString1372(), StringTable.GetString1373());
            if (code == StringTable.GetString1317() || code == StringTable.GetString1318()) return Localizer.Translate(StringTable.GetString1374(), StringTable.GetString1375());
            if (code == StringTable.GetString1371()) return Localizer.Translate(StringTable.GetString1376(), StringTable.GetString1377());
            if (code == StringTable.GetString1378()) return Localizer.Translate(StringTable.GetString1379(), StringTable.GetString1380());
            if (code == StringTable.GetString1381()) return Localizer.Translate(StringTable.GetString1382(), StringTable.GetString1383());
            if (code == StringTable.GetString1312()) return Localizer.Translate(StringTable.GetString1384(), StringTable.GetString1385());
            if (code == StringTable.GetString1313()) return Localizer.Translate(StringTable.GetString1386(), StringTable.GetString1387());
            if (code == StringTable.GetString1388() || code == StringTable.GetString1389() || code == StringTable.GetString1390()) return Localizer.Translate(StringTable.GetString1391(), StringTable.GetString1392());
            // Unknown codes are shown in a generic message. An empty code is replaced by a fixed
            // placeholder.
            return string.Format(Localizer.Translate(StringTable.GetString1393(), StringTable.GetString1394()), string.IsNullOrWhiteSpace(code) ? StringTable.GetString731() : code);
        }

        /// <summary>
        /// Checks sign-in-specific codes first. Two of its branches return table text without
        /// translation; everything else falls back to GetErrorMessage.
        /// </summary>
        private static string GetSignInErrorMessage(string code, object details = null)
        {
            if (code == StringTable.GetString1395() || code == StringTable.GetString1396()) return StringTable.GetString1397();
            if (code == StringTable.GetString1398() || code == StringTable.GetString1399() || code == StringTable.GetString1400()) return Localizer.Translate(StringTable.GetString1401(), StringTable.GetString1402());
            if (code == StringTable.GetString1403()) return StringTable.GetString1404();
            if (code == StringTable.GetString1405()) return Localizer.Translate(StringTable.GetString1406(), StringTable.GetString1407());
            if (code == StringTable.GetString1408()) return Localizer.Translate(StringTable.GetString1409(), StringTable.GetString1410());
            if (code == StringTable.GetString1411()) return Localizer.Translate(StringTable.GetString1412(), StringTable.GetString1413());
            return GetErrorMessage(code, details);
        }

        private static string GetValue(IDictionary<string, object> data, string name)
        {
            object value;
            // Missing keys and null values both give an empty string. Invariant culture keeps
            // numeric values from varying with the user's locale.
            return data.TryGetValue(name, out value) && value != null ? Convert.ToString(value, CultureInfo.InvariantCulture) : string.Empty;
        }

        private static long UtcNowMs()
        {
            // Milliseconds since the Unix epoch. The cast truncates the fraction toward zero.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
        }

        private static DateTime FromUnixMs(long milliseconds)
        {
            // Inverse of UtcNowMs. The result has Kind Utc, matching ValidUntilUtc.
            return new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc).AddMilliseconds(milliseconds);
        }
    }
}
