/*
 * Links the app to an online account and keeps that link and its sync records on disk.
 * BeginLoginAsync sends the SHA-256 challenge of a random verifier. PollLoginAsync later presents
 * the verifier, and once the request is approved StoreLink encrypts the link with DPAPI for the
 * current user. SyncAsync reads the server state, sends only the results and sessions the server
 * lacks in batches, and records what was acknowledged for each account. The fields guarded by gate
 * (link, generation, loginAttempt, lifetime) let any login, sync or assessment call that is still
 * running notice a changed account or disposal and stop.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// There are two locks. gate guards the brief reads and writes of link state and, since C# forbids
/// await inside lock, is never held across a network call. syncGate lets only one SyncAsync run its
/// network phase at a time.
/// </summary>
public sealed class NativeCloudSync : IDisposable {
    public static readonly string Origin = Environment.GetEnvironmentVariable("TYPOVELLE_CLOUD_ORIGIN") ?? "https://sync.example";
    /// <summary>
    /// Receives the HTTP method, a path under /api/desktop/, the bearer token (null during
    /// sign-in), the JSON body or null, and a cancellation token.
    /// </summary>
    public delegate Task<CloudTransportResponse> Transport(string method, string path, string bearer, string body, CancellationToken cancellation);
    /// <summary>
    /// The same entropy is passed to both Protect and Unprotect. Changing it makes an existing
    /// cloud-link.bin undecryptable, and LoadSaved then reports no link.
    /// </summary>
    private static readonly byte[] entropy = Encoding.UTF8.GetBytes("Typovelle scoped desktop sync v1");
    private readonly string root;
    private readonly Transport transport;
    private readonly object gate = new object();
    private readonly SemaphoreSlim syncGate = new SemaphoreSlim(1, 1);
    /// <summary>
    /// Replaced whenever a new link is stored or the account is disconnected, and cancelled on
    /// dispose. Sync and assessment calls link their work to the token they captured, so switching
    /// accounts aborts them.
    /// </summary>
    private CancellationTokenSource lifetime = new CancellationTokenSource();
    private CloudLink link;
    /// <summary>
    /// Incremented on every change to link (load, store, disconnect, dispose). CheckGeneration
    /// compares it with the value captured when an operation began.
    /// </summary>
    private long generation;
    /// <summary>
    /// Each BeginLoginAsync takes the next value. Only the newest attempt may poll or store a link,
    /// and disconnect or dispose also advance it, which orphans pending attempts.
    /// </summary>
    private long loginAttempt;
    private bool disposed;

    /// <summary>
    /// Builds a new serializer on each call. Its 8 MiB length limit equals the largest response
    /// body HttpTransport will buffer.
    /// </summary>
    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 60 }; }
    public NativeCloudSync(string directory) : this(directory, null) {}
    public NativeCloudSync(string directory, Transport injected) {
        root = Path.GetFullPath(directory);
        transport = injected ?? HttpTransport;
    }
    public static long UnixNow() { return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalSeconds; }
    /// <summary>
    /// Makes a deep copy through a JSON round trip, so callers never hold the instance kept in
    /// link. Only members the serializer both writes and reads survive the copy.
    /// </summary>
    static T Clone<T>(T value) { return Json().Deserialize<T>(Json().Serialize(value)); }
    public CloudLink CurrentLink { get { lock (gate) return link == null ? null : Clone(link); } }
    /// <summary>
    /// Returns null when signed out; otherwise returns the per-account folder under root.
    /// </summary>
    public string AccountDirectory { get { CloudLink value = CurrentLink; return value == null ? null : DirectoryFor(value.accountKey); } }
    public string DirectoryFor(string accountKey) {
        // Validating the key before Path.Combine keeps an account key from reaching outside
        // root\Accounts.
        if (!ValidKey(accountKey)) throw new CloudSyncException("Invalid account identity.", 0);
        return Path.Combine(root, "Accounts", accountKey);
    }
    /// <summary>
    /// Requires exactly 43 URL-safe characters, which is the length B64 produces for 32 bytes. The
    /// key therefore never contains a path separator or a dot.
    /// </summary>
    public static bool ValidKey(string value) { return Regex.IsMatch(value ?? "", "^[A-Za-z0-9_-]{43}$"); }
    static void ValidateLink(CloudLink value) {
        // The token must be 43 to 256 URL-safe characters, the email must be non-blank, contain
        // "@" and be at most 254 characters, and expiresAt must be positive.
        if (value == null || !ValidKey(value.accountKey) || !Regex.IsMatch(value.token ?? "", "^[A-Za-z0-9_-]{43,256}$") || string.IsNullOrWhiteSpace(value.email) || value.email.Length > 254 || !value.email.Contains("@") || value.expiresAt < 1) throw new CloudSyncException("The account response could not be verified.", 0);
    }
    string CredentialFile { get { return Path.Combine(root, "cloud-link.bin"); } }
    /// <summary>
    /// Writes to a uniquely named temporary file beside the target and flushes it to disk before
    /// swapping it in, so the target is replaced only once the full content exists. The finally
    /// block removes the temporary file if any step failed.
    /// </summary>
    static void WriteAtomic(string file, byte[] bytes) {
        Directory.CreateDirectory(Path.GetDirectoryName(file));
        string temporary = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try {
            using (FileStream stream = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { stream.Write(bytes, 0, bytes.Length); stream.Flush(true); }
            // File.Replace requires an existing destination, so the first write uses Move.
            if (File.Exists(file)) File.Replace(temporary, file, null); else File.Move(temporary, file);
        } finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
    /// <summary>
    /// Any failure is swallowed and reported as no link: a missing file, a file over 16 KiB, data
    /// protected for another user, malformed JSON, or fields failing ValidateLink.
    /// </summary>
    public CloudLink LoadSaved() {
        lock (gate) {
            if (disposed) throw new ObjectDisposedException("NativeCloudSync");
            if (!File.Exists(CredentialFile)) return null;
            try {
                byte[] encrypted = File.ReadAllBytes(CredentialFile);
                if (encrypted.Length > 16 * 1024) throw new InvalidDataException();
                byte[] decrypted = ProtectedData.Unprotect(encrypted, entropy, DataProtectionScope.CurrentUser);
                CloudLink value = Json().Deserialize<CloudLink>(Encoding.UTF8.GetString(decrypted));
                // Wipes the decrypted plaintext buffer once it has been parsed.
                Array.Clear(decrypted, 0, decrypted.Length);
                ValidateLink(value);
                link = value;
                // Bumps generation so operations captured before the reload fail CheckGeneration.
                generation++;
                return Clone(value);
            } catch { link = null; return null; }
        }
    }
    /// <summary>
    /// Validation and the expiry check run outside the lock. Inside the lock, an attempt number
    /// different from loginAttempt means a newer sign-in, a disconnect or a dispose has happened,
    /// so this older poll result is discarded.
    /// </summary>
    void StoreLink(CloudLink value, long attempt) {
        ValidateLink(value);
        if (value.Expired) throw new CloudSyncException("This sign-in expired. Start again.", 401);
        byte[] bytes;
        lock (gate) {
            if (disposed || attempt != loginAttempt) throw new OperationCanceledException("A newer sign-in replaced this request.");
            bytes = Encoding.UTF8.GetBytes(Json().Serialize(value));
            try { WriteAtomic(CredentialFile, ProtectedData.Protect(bytes, entropy, DataProtectionScope.CurrentUser)); }
            finally { Array.Clear(bytes, 0, bytes.Length); }
            // Cancels every operation tied to the previous link before the new link becomes
            // visible.
            lifetime.Cancel(); lifetime.Dispose(); lifetime = new CancellationTokenSource();
            generation++;
            link = Clone(value);
        }
    }
    /// <summary>
    /// Produces unpadded URL-safe base64. For example, 32 bytes become 43 characters, which is why
    /// a verifier matches the 43-character patterns used elsewhere.
    /// </summary>
    static string B64(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    public async Task<DesktopLogin> BeginLoginAsync(CancellationToken cancellation) {
        long attempt;
        lock (gate) { if (disposed) throw new ObjectDisposedException("NativeCloudSync"); attempt = ++loginAttempt; }
        // Only the challenge, the hash of the verifier, is sent now. The verifier stays inside the
        // returned DesktopLogin until PollLoginAsync presents it.
        byte[] verifierBytes = new byte[32]; using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(verifierBytes);
        string verifier = B64(verifierBytes);
        string challenge; using (var sha = SHA256.Create()) challenge = B64(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
        CloudTransportResponse response = await transport("POST", "/api/desktop/auth/start", null, Json().Serialize(new { challenge, deviceName = "Windows desktop" }), cancellation).ConfigureAwait(false);
        EnsureSuccess(response);
        var value = Json().Deserialize<Dictionary<string, object>>(response.Body);
        // When pollInterval or expiresAt is absent, the defaults are 3 seconds and now plus 600
        // seconds. A missing requestId, authorizeUrl or code makes the dictionary indexer throw
        // KeyNotFoundException.
        DesktopLogin login = new DesktopLogin { requestId = Convert.ToString(value["requestId"]), authorizeUrl = Convert.ToString(value["authorizeUrl"]), code = Convert.ToString(value["code"]), pollInterval = value.ContainsKey("pollInterval") ? Convert.ToInt32(value["pollInterval"]) : 3, expiresAt = value.ContainsKey("expiresAt") ? Convert.ToInt64(value["expiresAt"]) : UnixNow() + 600, Verifier = verifier, Attempt = attempt };
        // The authorize URL must be https on Origin, with path /desktop-connect and a query of
        // exactly "?request=" followed by the 64-hex requestId. The code must have the form of two
        // groups of four uppercase letters or digits joined by a dash. Expiry must be in the
        // future and no more than 900 seconds ahead.
        Uri uri; if (!Regex.IsMatch(login.requestId ?? "", "^[a-f0-9]{64}$") || !Uri.TryCreate(login.authorizeUrl, UriKind.Absolute, out uri) || uri.Scheme != "https" || uri.GetLeftPart(UriPartial.Authority) != Origin || uri.AbsolutePath != "/desktop-connect" || uri.Query != "?request=" + login.requestId || !Regex.IsMatch(login.code ?? "", "^[A-Z0-9]{4}-[A-Z0-9]{4}$") || login.expiresAt <= UnixNow() || login.expiresAt > UnixNow() + 900) throw new CloudSyncException("The sign-in link could not be verified.", 0);
        // Clamps the server's interval to between 2 and 10 seconds: a value of 1 becomes 2, and 30
        // becomes 10.
        login.pollInterval = Math.Max(2, Math.Min(10, login.pollInterval));
        // Checks again after the await, because another BeginLoginAsync, a disconnect or a dispose
        // may have run meanwhile.
        lock (gate) if (disposed || attempt != loginAttempt) throw new OperationCanceledException();
        return login;
    }
    /// <summary>
    /// Returns null while the request is still pending (status 202), and the caller polls again
    /// after pollInterval. On approval it returns a copy of the stored link.
    /// </summary>
    public async Task<CloudLink> PollLoginAsync(DesktopLogin login, CancellationToken cancellation) {
        if (login == null || string.IsNullOrEmpty(login.Verifier) || login.expiresAt <= UnixNow()) throw new CloudSyncException("This sign-in expired. Start again.", 410);
        lock (gate) if (disposed || login.Attempt != loginAttempt) throw new OperationCanceledException();
        CloudTransportResponse response = await transport("POST", "/api/desktop/auth/poll", null, Json().Serialize(new { requestId = login.requestId, verifier = login.Verifier }), cancellation).ConfigureAwait(false);
        if (response.StatusCode == 202) return null;
        EnsureSuccess(response);
        CloudLink value = Json().Deserialize<CloudLink>(response.Body);
        // Checked before StoreLink so that a cancelled poll never persists credentials.
        cancellation.ThrowIfCancellationRequested();
        StoreLink(value, login.Attempt);
        // Clearing the verifier means a repeated poll with this login fails the check at the top
        // with status 410.
        login.Verifier = null;
        return CurrentLink;
    }
    /// <summary>
    /// Passes any 2xx status through. Other statuses become a CloudSyncException carrying a
    /// user-facing message and the original status code.
    /// </summary>
    static void EnsureSuccess(CloudTransportResponse response) {
        if (response == null) throw new CloudSyncException("No response from the progress service.", 0);
        if (response.StatusCode >= 200 && response.StatusCode < 300) return;
        string message = response.StatusCode == 401 ? "Sign in again to resume automatic sync." :
            response.StatusCode == 403 ? "This device request was not approved." :
            response.StatusCode == 410 ? "This sign-in expired. Start again." :
            response.StatusCode == 429 ? "Sync is temporarily busy. It will retry shortly." : "Progress could not sync. Offline practice remains saved.";
        throw new CloudSyncException(message, response.StatusCode);
    }
    internal static bool ValidLessonId(string id) {
        // Group 2 rejects leading zeros. Without "sheets-v2-" the number must be 600 or less, so
        // "english-600" passes and "english-601" fails. With it the number must be between 61 and
        // 100, so "unicode-sheets-v2-61" passes and "english-sheets-v2-60" fails.
        Match match = Regex.Match(id ?? "", @"\A(?:english|unicode)-(sheets-v2-)?([1-9][0-9]{0,2})\z");
        if (!match.Success) return false;
        int number = int.Parse(match.Groups[2].Value, CultureInfo.InvariantCulture);
        if (!match.Groups[1].Success) return number <= 600;
        return number >= 61 && number <= 100;
    }
    /// <summary>
    /// Works on a clone and rejects the whole map if it holds more than 1200 entries or any single
    /// invalid entry. Dates in the returned copy are rewritten to canonical form, and a null input
    /// yields an empty map.
    /// </summary>
    public static Dictionary<string, Result> NormalizeResults(Dictionary<string, Result> records) {
        Dictionary<string, Result> clean = Clone(records ?? new Dictionary<string, Result>());
        if (clean.Count > 1200) throw new CloudSyncException("Invalid progress snapshot.", 0);
        foreach (KeyValuePair<string, Result> pair in clean) {
            Result value = pair.Value;
            if (!ValidLessonId(pair.Key) || value == null || value.wpm < 0 || value.wpm > 5000 || value.accuracy < 0 || value.accuracy > 100) throw new CloudSyncException("Invalid progress snapshot.", 0);
            value.date = CanonicalDate(value.date);
        }
        return clean;
    }
    static string CanonicalDate(string value) {
        DateTimeOffset date;
        // A date with no offset is read as local time.
        if (!DateTimeOffset.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal, out date)) throw new CloudSyncException("Invalid practice date.", 0);
        // The fixed-width UTC form makes ordinal string order match time order, which Better and
        // the date ordering in SyncAsync rely on.
        return date.UtcDateTime.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
    }
    /// <summary>
    /// When both entries record the same attempt with different verification states, the
    /// server-recomputed one wins outright. Otherwise a pass beats a fail, two passes compare wpm
    /// (50 beats 45, and a tie keeps the old entry), and two fails keep the later date.
    /// </summary>
    static bool Better(Result next, Result old) {
        if (!string.IsNullOrEmpty(next.attemptHistoryId) && next.attemptHistoryId == old.attemptHistoryId && next.verificationStatus != old.verificationStatus) {
            if (next.verificationStatus == "server-recomputed") return true;
            if (old.verificationStatus == "server-recomputed") return false;
        }
        if (next.passed == old.passed) return next.passed ? next.wpm > old.wpm : string.CompareOrdinal(next.date, old.date) > 0;
        return next.passed;
    }
    CloudState State(CloudTransportResponse response, CloudLink captured) {
        EnsureSuccess(response);
        CloudState state = Json().Deserialize<CloudState>(response.Body);
        // Rejects any state whose account key differs from the captured link or whose email
        // differs ignoring case. This stops a reply meant for another account from being merged.
        if (state == null || state.accountKey != captured.accountKey || !string.Equals(state.email, captured.email, StringComparison.OrdinalIgnoreCase)) throw new CloudSyncException("The response belongs to a different account.", 403);
        state.results = NormalizeResults(state.results);
        if (state.history == null) state.history = new List<PracticeSession>();
        if (state.history.Count > 1000) throw new CloudSyncException("Invalid history response.", 0);
        // Every server history row must pass PracticeStore.Validate, and its date is canonicalized
        // the same way as local rows.
        foreach (PracticeSession session in state.history) { PracticeStore.Validate(session); session.date = CanonicalDate(session.date); }
        return state;
    }
    /// <summary>
    /// Throws OperationCanceledException if the token was cancelled, the object was disposed, or
    /// the link was replaced or cleared since generation was captured.
    /// </summary>
    void CheckGeneration(long saved, string key, CancellationToken cancellation) {
        cancellation.ThrowIfCancellationRequested();
        lock (gate) if (disposed || generation != saved || link == null || link.accountKey != key) throw new OperationCanceledException("The selected account changed.");
    }
    string Acknowledgements(string key) { return Path.Combine(DirectoryFor(key), "cloud-history-ack.json"); }
    string StatusFile(string key) { return Path.Combine(DirectoryFor(key), "cloud-sync-status.json"); }
    string ResultAcknowledgements(string key) { return Path.Combine(DirectoryFor(key), "cloud-results-ack.json"); }
    /// <summary>
    /// Returns null when signed out or when the status file is missing or unreadable.
    /// </summary>
    public string LastSuccessfulSync { get { CloudLink value = CurrentLink; if (value == null) return null; try { var status = Json().Deserialize<Dictionary<string, string>>(File.ReadAllText(StatusFile(value.accountKey))); return status.ContainsKey("lastSuccessUtc") ? status["lastSuccessUtc"] : null; } catch { return null; } } }
    static string HistoryAcknowledgementKey(PracticeSession row) {
        // A server-recomputed row with a 64-hex verificationId gets the key "id@verificationId". A
        // session acknowledged while unverified is therefore offered again once it carries server
        // verification.
        return row.verificationStatus == "server-recomputed" && Regex.IsMatch(row.verificationId ?? "", "^[a-f0-9]{64}$") ? row.id + "@" + row.verificationId : row.id;
    }
    /// <summary>
    /// Counts distinct session ids whose acknowledgement key is absent, plus local results that are
    /// missing from, or Better than, the results the server last returned. Without a results
    /// acknowledgement file, every result counts. Invalid records propagate a CloudSyncException.
    /// </summary>
    public int PendingItems(Dictionary<string, Result> records, List<PracticeSession> sessions) {
        CloudLink value = CurrentLink; if (value == null) return 0;
        HashSet<string> ids = ReadAcknowledged(value.accountKey);
        Dictionary<string,Result> acknowledged = new Dictionary<string,Result>();
        try { acknowledged = NormalizeResults(Json().Deserialize<Dictionary<string,Result>>(File.ReadAllText(ResultAcknowledgements(value.accountKey))));} catch {}
        int pending = (sessions ?? new List<PracticeSession>()).Where(s => s != null && !ids.Contains(HistoryAcknowledgementKey(s))).Select(s => s.id).Distinct().Count();
        foreach (var pair in NormalizeResults(records)) { Result old; if (!acknowledged.TryGetValue(pair.Key, out old) || Better(pair.Value, old)) pending++; }
        return pending;
    }
    /// <summary>
    /// A file over 2,000,000 bytes, or any read or parse error, yields an empty set. That only
    /// means more rows are offered, because SyncAsync also adds the server's own history keys
    /// before choosing what to send.
    /// </summary>
    HashSet<string> ReadAcknowledged(string key) { try { string file = Acknowledgements(key); if (new FileInfo(file).Length > 2000000) return new HashSet<string>(); return new HashSet<string>(Json().Deserialize<string[]>(File.ReadAllText(file)) ?? new string[0]); } catch { return new HashSet<string>(); } }
    /// <summary>
    /// Sorting keeps the written file stable across runs.
    /// </summary>
    void SaveAcknowledged(string key, HashSet<string> values) { WriteAtomic(Acknowledgements(key), Encoding.UTF8.GetBytes(Json().Serialize(values.OrderBy(v => v).ToArray()))); }

    public async Task<CloudState> SyncAsync(Dictionary<string,Result> localResults, List<PracticeSession> localHistory, CancellationToken cancellation) {
        CloudLink captured; long saved; CancellationToken token;
        // Captures the link, generation and lifetime token together under one lock, so all later
        // checks compare against a single consistent moment.
        lock (gate) { if (disposed) throw new ObjectDisposedException("NativeCloudSync"); captured = link == null ? null : Clone(link); saved = generation; token = lifetime.Token; }
        if (captured == null || captured.Expired) throw new CloudSyncException("Sign in again to resume automatic sync.", 401);
        // Local data is validated and cloned before any waiting or network call, so invalid
        // snapshots fail early and later edits by the caller cannot affect the batches.
        Dictionary<string,Result> results = NormalizeResults(localResults);
        List<PracticeSession> sessions = Clone(localHistory ?? new List<PracticeSession>());
        if (sessions.Count > 10000) throw new CloudSyncException("Invalid local history snapshot.", 0);
        foreach (PracticeSession session in sessions) { PracticeStore.Validate(session); session.date = CanonicalDate(session.date); }
        // Either the caller's token or the captured lifetime token cancels the work.
        using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, token)) {
            CancellationToken workToken = linked.Token;
            await syncGate.WaitAsync(workToken).ConfigureAwait(false);
            try {
                // Checks again after acquiring syncGate, since the account may have changed while
                // this call was waiting.
                CheckGeneration(saved, captured.accountKey, workToken);
                CloudTransportResponse snapshotResponse = await transport("GET", "/api/desktop/state", captured.token, null, workToken).ConfigureAwait(false);
                CloudState snapshot = State(snapshotResponse, captured);
                CheckGeneration(saved, captured.accountKey, workToken);
                Dictionary<string,Result> pending = new Dictionary<string,Result>();
                foreach (KeyValuePair<string,Result> pair in results) {
                    Result remote;
                    // Sends only results the server lacks or that beat the server's copy under
                    // Better.
                    if (!snapshot.results.TryGetValue(pair.Key, out remote) || Better(pair.Value, remote)) pending[pair.Key] = pair.Value;
                }
                HashSet<string> acknowledged = ReadAcknowledged(captured.accountKey);
                // Rows already on the server count as acknowledged even if this device never
                // recorded sending them.
                foreach (PracticeSession remote in snapshot.history) acknowledged.Add(HistoryAcknowledgementKey(remote));
                // Removes duplicate ids by preferring a server-recomputed copy, drops acknowledged
                // rows, and sends the rest oldest first.
                List<PracticeSession> remaining = sessions.GroupBy(s => s.id).Select(g => g.FirstOrDefault(s => s.verificationStatus == "server-recomputed") ?? g.First()).Where(s => !acknowledged.Contains(HistoryAcknowledgementKey(s))).OrderBy(s => s.date).ToList();
                CloudState acknowledgedState = snapshot;
                int offset = 0; bool first = true;
                // Parsed as (first && pending.Count > 0) || offset < remaining.Count, so pending
                // results travel only with the first request. For example, 250 sessions produce
                // three requests carrying 100, 100 and 50 rows, and 3 pending results with no
                // sessions produce one request with empty history. With nothing pending, no
                // request is sent.
                while (first && pending.Count > 0 || offset < remaining.Count) {
                    CheckGeneration(saved, captured.accountKey, workToken);
                    PracticeSession[] page = remaining.Skip(offset).Take(100).ToArray();
                    string body = Json().Serialize(new { results = first ? pending : new Dictionary<string,Result>(), history = page });
                    // Enforces the same 1,000,000-byte limit as HttpTransport before sending.
                    if (Encoding.UTF8.GetByteCount(body) > 1000000) throw new CloudSyncException("A sync batch exceeds the service limit.", 0);
                    CloudTransportResponse response = await transport("POST", "/api/desktop/sync", captured.token, body, workToken).ConfigureAwait(false);
                    CloudState server = State(response, captured);
                    CheckGeneration(saved, captured.accountKey, workToken);
                    acknowledgedState = server;
                    foreach (PracticeSession row in page) acknowledged.Add(HistoryAcknowledgementKey(row));
                    // Saving after every page means an interrupted sync does not resend pages the
                    // server already confirmed.
                    SaveAcknowledged(captured.accountKey, acknowledged);
                    offset += page.Length;
                    first = false;
                }
                CheckGeneration(saved, captured.accountKey, workToken);
                SaveAcknowledged(captured.accountKey, acknowledged);
                // Stores the server's latest results so that PendingItems can compare local
                // records against them.
                WriteAtomic(ResultAcknowledgements(captured.accountKey), Encoding.UTF8.GetBytes(Json().Serialize(acknowledgedState.results)));
                WriteAtomic(StatusFile(captured.accountKey), Encoding.UTF8.GetBytes(Json().Serialize(new { lastSuccessUtc = DateTime.UtcNow.ToString("o") })));
                // Returns the last server state, which is the first snapshot when nothing was
                // sent.
                return acknowledgedState;
            } finally { syncGate.Release(); }
        }
    }
    public async Task<bool> DisconnectAsync(CancellationToken cancellation) {
        // Clears the local sign-in under the lock before any network call, cancels captured work,
        // and advances loginAttempt so pending logins cannot store a link.
        CloudLink captured; lock (gate) { captured = link; link = null; generation++; loginAttempt++; lifetime.Cancel(); lifetime.Dispose(); lifetime = new CancellationTokenSource(); if (File.Exists(CredentialFile)) File.Delete(CredentialFile); }
        if (captured == null) return true;
        try {
            CloudTransportResponse response = await transport("POST", "/api/desktop/logout", captured.token, "{}", cancellation).ConfigureAwait(false);
            // Returns true when the server accepts the logout or already treats the token as
            // invalid (401). Any failure returns false while leaving the local sign-out in place.
            return response.StatusCode >= 200 && response.StatusCode < 300 || response.StatusCode == 401;
        } catch (OperationCanceledException) { return false; }
        catch { return false; }
    }
    static async Task<CloudTransportResponse> HttpTransport(string method, string path, string bearer, string body, CancellationToken cancellation) {
        // Limits requests to paths under /api/desktop/ that contain no traversal, backslash,
        // fragment or query.
        if (!path.StartsWith("/api/desktop/", StringComparison.Ordinal) || path.Contains("..") || path.Contains("\\") || path.Contains("#") || path.Contains("?")) throw new CloudSyncException("Invalid progress service path.", 0);
        // This assignment changes the TLS setting for the whole process, not just this request.
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var request = (HttpWebRequest)WebRequest.Create(Origin + path);
        // Redirects are not followed, and connect and stream operations each time out after 15
        // seconds.
        request.Method = method; request.AllowAutoRedirect = false; request.Timeout = 15000; request.ReadWriteTimeout = 15000;
        request.UserAgent = "Typovelle-Windows/3.7.1"; request.Accept = "application/json"; if (bearer != null) request.Headers[HttpRequestHeader.Authorization] = "Bearer " + bearer;
        // Registering request.Abort enforces an overall 20-second limit and lets caller
        // cancellation interrupt blocking calls.
        using (var requestTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(20)))
        using (var linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, requestTimeout.Token))
        using (linked.Token.Register(request.Abort)) {
            try {
                if (body != null) {
                    byte[] bytes = Encoding.UTF8.GetBytes(body);
                    if (bytes.Length > 1000000) throw new CloudSyncException("Sync batch too large.", 0);
                    request.ContentType = "application/json"; request.ContentLength = bytes.Length;
                    using (Stream stream = await request.GetRequestStreamAsync().ConfigureAwait(false)) await stream.WriteAsync(bytes, 0, bytes.Length, linked.Token).ConfigureAwait(false);
                }
                HttpWebResponse response;
                try { response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false); }
                catch (WebException error) { response = error.Response as HttpWebResponse; if (response == null) { linked.Token.ThrowIfCancellationRequested(); throw new CloudSyncException("Progress is saved offline. Sync will retry when connected.", 0); } }
                using (response) {
                    // 8388608 bytes is 8 MiB. The header is checked first, and the loop below
                    // enforces the same cap when ContentLength is -1 or misreported.
                    if (response.ContentLength > 8388608) throw new CloudSyncException("Progress response is too large.", 0);
                    using (Stream responseStream = response.GetResponseStream()) using (MemoryStream memory = new MemoryStream()) {
                        byte[] buffer = new byte[8192]; int read;
                        while ((read = await responseStream.ReadAsync(buffer, 0, buffer.Length, linked.Token).ConfigureAwait(false)) != 0) { if (memory.Length + read > 8388608) throw new CloudSyncException("Progress response is too large.", 0); memory.Write(buffer, 0, read); }
                        return new CloudTransportResponse((int)response.StatusCode, Encoding.UTF8.GetString(memory.ToArray()));
                    }
                }
            } catch (WebException) { linked.Token.ThrowIfCancellationRequested(); throw new CloudSyncException("Progress is saved offline. Sync will retry when connected.", 0); }
        }
    }
    /// <summary>
    /// Repeated calls do nothing. Afterwards, public calls that check disposed throw
    /// ObjectDisposedException or OperationCanceledException, and the credential file is left on
    /// disk.
    /// </summary>
    public void Dispose() { lock (gate) { if (disposed) return; disposed = true; generation++; loginAttempt++; lifetime.Cancel(); lifetime.Dispose(); link = null; } }
    /// <summary>
    /// Uses the same link capture and generation checks as SyncAsync but does not take syncGate.
    /// Only the "begin" and "commit" endpoints can be reached.
    /// </summary>
    async Task<T> AssessmentRequest<T>(string operation, object value, CancellationToken cancellation) {
        if (operation != "begin" && operation != "commit") throw new CloudSyncException("Invalid assessment operation.", 0);
        CloudLink captured; long saved; CancellationToken token;
        lock (gate) { if (disposed) throw new ObjectDisposedException("NativeCloudSync"); captured = link == null ? null : Clone(link); saved = generation; token = lifetime.Token; }
        if (captured == null || captured.Expired) throw new CloudSyncException("Connect Google to verify an online practice attempt.", 401);
        using (CancellationTokenSource linked = CancellationTokenSource.CreateLinkedTokenSource(cancellation, token)) {
            CheckGeneration(saved, captured.accountKey, linked.Token);
            string body = Json().Serialize(value);
            if (Encoding.UTF8.GetByteCount(body) > 1000000) throw new CloudSyncException("Typing evidence is too large.", 0);
            CloudTransportResponse response = await transport("POST", "/api/desktop/assessment/" + operation, captured.token, body, linked.Token).ConfigureAwait(false);
            CheckGeneration(saved, captured.accountKey, linked.Token);
            EnsureSuccess(response);
            return Json().Deserialize<T>(response.Body);
        }
    }
    public async Task<CloudAssessmentProof> BeginAssessmentAsync(string lessonId, string language, string kind, int duration, string scope, CancellationToken cancellation, string expectedText = null) {
        var payload = new Dictionary<string,object> { { "lessonId", lessonId }, { "language", language }, { "kind", kind }, { "scope", scope } };
        // Duration is sent only for the "test" kind.
        if (kind == "test") payload["duration"] = duration;
        CloudAssessmentProof proof = await AssessmentRequest<CloudAssessmentProof>("begin", payload, cancellation).ConfigureAwait(false);
        // The attempt id and challenge must be 64-hex, expiry must lie within the next 8000
        // seconds, and the metric version must equal "grapheme-v1".
        if (proof == null || !Regex.IsMatch(proof.attemptId ?? "", "^[a-f0-9]{64}$") || !Regex.IsMatch(proof.challenge ?? "", "^[a-f0-9]{64}$") || proof.expiresAt <= UnixNow() || proof.expiresAt > UnixNow() + 8000 || proof.metricVersion != TypingAssessment.Version) throw new CloudSyncException("Online practice proof could not be verified.", 0);
        if (expectedText != null) {
            // Computes a lowercase hex SHA-256 of the normalized expected text in UTF-8, which
            // must equal the server's targetHash.
            string hash; using (SHA256 sha = SHA256.Create()) hash = string.Concat(sha.ComputeHash(Encoding.UTF8.GetBytes(TypingAssessment.Normalize(expectedText))).Select(octet => octet.ToString("x2")));
            if (proof.targetHash != hash) throw new CloudSyncException("The online lesson has changed; this local attempt remains available without online verification.", 0);
        }
        return proof;
    }
    public async Task<CloudAssessmentReceipt> CommitAssessmentAsync(CloudAssessmentProof proof, string historyId, NativeAssessmentTrace trace, long elapsedMilliseconds, int? keys, CancellationToken cancellation) {
        if (proof == null || trace == null || !trace.Valid || trace.Count == 0) throw new CloudSyncException("Online practice evidence is unavailable.", 0);
        var payload = new Dictionary<string,object> { { "attemptId", proof.attemptId }, { "challenge", proof.challenge }, { "historyId", historyId }, { "events", trace.Snapshot() }, { "elapsedMs", elapsedMilliseconds } };
        if (keys.HasValue) payload["keystrokes"] = keys.Value;
        CloudAssessmentReceipt receipt = await AssessmentRequest<CloudAssessmentReceipt>("commit", payload, cancellation).ConfigureAwait(false);
        // Each field of the receipt must match this proof, history id and trace, and both records
        // must be marked server-recomputed.
        if (receipt == null || receipt.result == null || receipt.history == null || receipt.lessonId != trace.LessonId || receipt.kind != trace.Kind || receipt.history.id != historyId || receipt.history.language != trace.Language || receipt.history.scope != trace.Scope || receipt.result.attemptHistoryId != historyId || receipt.result.verificationId != proof.attemptId || receipt.history.verificationId != proof.attemptId || receipt.result.verificationStatus != "server-recomputed" || receipt.history.verificationStatus != "server-recomputed") throw new CloudSyncException("The assessment response belongs to another attempt.", 403);
        var results = new Dictionary<string,Result> { { trace.LessonId, receipt.result } };
        // Called only to validate. The returned copy is discarded, so receipt.result keeps its
        // original date string.
        NormalizeResults(results);
        PracticeStore.Validate(receipt.history);
        return receipt;
    }
}
