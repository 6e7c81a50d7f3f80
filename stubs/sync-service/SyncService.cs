// Stand-in for the online progress service: the desktop sign-in, sync, logout and assessment endpoints NativeCloudSync calls, over HTTPS on 127.0.0.1.
/*
 * Usage: mono SyncService.exe <origin, e.g. https://localhost:8443> <server.pfx> <pfx password> (start.sh makes the
 * certificate and runs this). Accounts, tokens and pending sign-ins live in memory. Opening the sign-in page
 * approves the request for one fixed stand-in account; there is no identity provider. Scoring, merging and checks
 * are the app's own (TypingAssessment, ProgressStore.Merge, NativeCloudSync.NormalizeResults, PracticeStore.Validate,
 * Studio.CountEdit), so a committed assessment is recomputed by the same rules the app used.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web.Script.Serialization;

/// <summary>
/// Runs a loopback HTTPS server that serves each accepted connection on its own task, one request
/// per connection, and takes a single lock around every handler, so handlers never run at the same
/// time against the shared dictionaries. A client first posts a PKCE challenge, gets a request id
/// and check code, and polls until the sign-in page has been opened; it then receives a bearer
/// token that lasts 30 days. Every other endpoint looks up that token and acts on the account it
/// names. An assessment takes two steps: begin stores the lesson text and a random challenge for
/// two hours, and commit uses that attempt once. Commit replays the submitted edit trace against
/// the stored text and adds a history row, plus a course result for an ordinary lesson with a
/// sufficient sample. Handler exceptions of the listed types become 400 replies carrying their
/// message, while any other failure is logged and the connection is closed without a reply.
/// </summary>
static class SyncService {
    const string Email = "learner@typovelle.test";
    class Account { public string key, email; public Dictionary<string, Result> results = new Dictionary<string, Result>(); public List<PracticeSession> history = new List<PracticeSession>(); }
    class Login { public string challenge, code; public long expiresAt; public bool approved; }
    class Grant { public string key; public long expiresAt; }
    class Attempt { public string key, lessonId, language, kind, scope, challenge, text, contentVersion; public int duration, target, accuracy; public long expiresAt; }
    class Reply { public int status; public string body, type = "application/json; charset=utf-8"; }
    class SyncBody { public Dictionary<string, Result> results { get; set; } public List<PracticeSession> history { get; set; } }
    static readonly object gate = new object();
    static readonly Dictionary<string, Account> accounts = new Dictionary<string, Account>();
    static readonly Dictionary<string, Login> logins = new Dictionary<string, Login>();
    static readonly Dictionary<string, Grant> tokens = new Dictionary<string, Grant>();
    static readonly Dictionary<string, Attempt> attempts = new Dictionary<string, Attempt>();
    static Dictionary<string, Lesson[]> courses;
    static X509Certificate2 certificate;
    static string origin;

    static JavaScriptSerializer Json() { return new JavaScriptSerializer { MaxJsonLength = 8 * 1024 * 1024, RecursionLimit = 60 }; }
    static long Now() { return NativeCloudSync.UnixNow(); }
    static byte[] Random(int n) { var b = new byte[n]; using (var r = RandomNumberGenerator.Create()) r.GetBytes(b); return b; }
    static string Hex(byte[] b) { return string.Concat(b.Select(x => x.ToString("x2"))); }
    static string B64(byte[] b) { return Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }
    static byte[] Sha(string s, Encoding e) { using (var sha = SHA256.Create()) return sha.ComputeHash(e.GetBytes(s)); }
    static Reply Answer(int status, object value) { return new Reply { status = status, body = Json().Serialize(value) }; }

    static void Main(string[] args) {
        origin = args[0].TrimEnd('/'); certificate = new X509Certificate2(args[1], args[2]);
        courses = Json().Deserialize<Dictionary<string, Lesson[]>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lessons.json"), Encoding.UTF8));
        var listener = new TcpListener(IPAddress.Loopback, new Uri(origin).Port); listener.Start();
        Console.WriteLine("Listening on " + origin);
        while (true) { TcpClient client = listener.AcceptTcpClient(); Task.Run(() => Serve(client)); }
    }
    /// <summary>One request per connection: TLS, request line, headers, a Content-Length body, then the reply and close.</summary>
    static void Serve(TcpClient client) {
        using (client) using (var ssl = new SslStream(client.GetStream())) {
            try {
                client.ReceiveTimeout = client.SendTimeout = 15000;
                ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                string line = ReadLine(ssl); string[] request = line.Split(' ');
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                while ((line = ReadLine(ssl)) != "") { int colon = line.IndexOf(':'); if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim(); }
                string value; int length = headers.TryGetValue("Content-Length", out value) ? int.Parse(value, CultureInfo.InvariantCulture) : 0;
                Reply reply;
                if (length < 0 || length > 1000000) reply = Answer(413, new { error = "too large" });
                else {
                    if (headers.TryGetValue("Expect", out value) && value.Equals("100-continue", StringComparison.OrdinalIgnoreCase)) Write(ssl, "HTTP/1.1 100 Continue\r\n\r\n");
                    byte[] body = new byte[length]; for (int read = 0, n; read < length; read += n) if ((n = ssl.Read(body, read, length - read)) == 0) throw new IOException("Request body cut short");
                    string target = request[1], query = ""; int mark = target.IndexOf('?'); if (mark >= 0) { query = target.Substring(mark + 1); target = target.Substring(0, mark); }
                    string bearer = headers.TryGetValue("Authorization", out value) && value.StartsWith("Bearer ", StringComparison.Ordinal) ? value.Substring(7) : null;
                    try { lock (gate) reply = Handle(request[0], target, query, bearer, length == 0 ? null : Encoding.UTF8.GetString(body)); }
                    catch (Exception e) when (e is CloudSyncException || e is InvalidDataException || e is ArgumentException || e is InvalidOperationException || e is FormatException || e is InvalidCastException || e is KeyNotFoundException || e is NullReferenceException || e is OverflowException) { reply = Answer(400, new { error = e.Message }); }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply.body);
                Write(ssl, "HTTP/1.1 " + reply.status + " " + (reply.status < 300 ? "OK" : "Error") + "\r\nContent-Type: " + reply.type + "\r\nContent-Length: " + bytes.Length + "\r\nConnection: close\r\n\r\n");
                ssl.Write(bytes); ssl.Flush();
                Console.WriteLine(request[0] + " " + request[1].Split('?')[0] + " " + reply.status);
            } catch (Exception e) { Console.Error.WriteLine("Connection failed: " + e.Message); }
        }
    }
    static string ReadLine(Stream s) { var b = new List<byte>(); int c; while ((c = s.ReadByte()) != '\n') { if (c < 0 || b.Count > 16384) throw new IOException("Bad request"); if (c != '\r') b.Add((byte)c); } return Encoding.ASCII.GetString(b.ToArray()); }
    static void Write(Stream s, string text) { byte[] b = Encoding.ASCII.GetBytes(text); s.Write(b, 0, b.Length); s.Flush(); }

    static Reply Handle(string method, string path, string query, string bearer, string body) {
        if (method == "GET" && path == "/desktop-connect") return Page(Uri.UnescapeDataString(query.StartsWith("request=") ? query.Substring(8) : ""));
        if (method == "POST" && path == "/api/desktop/auth/start") return Start(Json().Deserialize<Dictionary<string, object>>(body));
        if (method == "POST" && path == "/api/desktop/auth/poll") return Poll(Json().Deserialize<Dictionary<string, object>>(body));
        Grant grant;
        if (bearer == null || !tokens.TryGetValue(bearer, out grant) || grant.expiresAt <= Now()) return Answer(401, new { error = "Sign in again." });
        Account account = accounts[grant.key];
        if (method == "GET" && path == "/api/desktop/state") return Answer(200, State(account, grant));
        if (method == "POST" && path == "/api/desktop/sync") return Sync(account, grant, Json().Deserialize<SyncBody>(body));
        if (method == "POST" && path == "/api/desktop/logout") { tokens.Remove(bearer); return Answer(200, new { signedOut = true }); }
        if (method == "POST" && path == "/api/desktop/assessment/begin") return Begin(account, Json().Deserialize<Dictionary<string, object>>(body));
        if (method == "POST" && path == "/api/desktop/assessment/commit") return Commit(account, Json().Deserialize<Dictionary<string, object>>(body));
        return Answer(404, new { error = "Unknown endpoint" });
    }

    /// <summary>Keeps the PKCE challenge and hands out the request id, the page on this origin and a check code.</summary>
    static Reply Start(Dictionary<string, object> value) {
        string challenge = value["challenge"] as string;
        if (!Regex.IsMatch(challenge ?? "", "^[A-Za-z0-9_-]{43}$")) return Answer(400, new { error = "Invalid challenge" });
        const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
        string id = Hex(Random(32)), code = new string(Random(8).Select(b => letters[b % letters.Length]).ToArray()).Insert(4, "-");
        var login = new Login { challenge = challenge, code = code, expiresAt = Now() + 600 };
        logins[id] = login;
        return Answer(200, new { requestId = id, authorizeUrl = origin + "/desktop-connect?request=" + id, code, login.expiresAt, pollInterval = 2 });
    }
    /// <summary>410 for an unknown or expired request, 403 when the verifier does not hash to the challenge, 202 while the page has not been opened, then the link once.</summary>
    static Reply Poll(Dictionary<string, object> value) {
        string id = value["requestId"] as string, verifier = value["verifier"] as string; Login login;
        if (id == null || !logins.TryGetValue(id, out login) || login.expiresAt <= Now()) return Answer(410, new { error = "This sign-in expired." });
        if (verifier == null || B64(Sha(verifier, Encoding.ASCII)) != login.challenge) { logins.Remove(id); return Answer(403, new { error = "This device request was not approved." }); }
        if (!login.approved) return Answer(202, new { status = "pending" });
        logins.Remove(id);
        string key = B64(Sha(Email.ToLowerInvariant(), Encoding.UTF8)), token = B64(Random(32));
        var grant = new Grant { key = key, expiresAt = Now() + 30 * 86400 };
        tokens[token] = grant;
        return Answer(200, new { accountKey = key, token, email = Email, grant.expiresAt });
    }
    /// <summary>The sign-in page the browser opens: opening it signs the stand-in account in and approves the request.</summary>
    static Reply Page(string id) {
        Login login;
        if (!logins.TryGetValue(id, out login) || login.expiresAt <= Now()) return new Reply { status = 410, body = "<html><body><p>This sign-in request is unknown or expired.</p></body></html>", type = "text/html; charset=utf-8" };
        string key = B64(Sha(Email.ToLowerInvariant(), Encoding.UTF8));
        if (!accounts.ContainsKey(key)) accounts[key] = new Account { key = key, email = Email };
        login.approved = true;
        return new Reply { status = 200, body = "<html><body><h1>Typovelle progress (stand-in)</h1><p>Signed in as " + Email + ". Device code " + login.code + " approved. Return to Typovelle.</p></body></html>", type = "text/html; charset=utf-8" };
    }

    /// <summary>The whole account state; the newest 1000 history rows, which is all the client accepts.</summary>
    static object State(Account account, Grant grant) {
        return new { accountKey = account.key, email = account.email, grant.expiresAt, results = account.results, history = account.history.Skip(Math.Max(0, account.history.Count - 1000)).ToList() };
    }
    /// <summary>Results merge by the app's ProgressStore.Merge; a history row is added when its id is new, and a server-recomputed row replaces an unverified one.</summary>
    static Reply Sync(Account account, Grant grant, SyncBody upload) {
        Dictionary<string, Result> results = NativeCloudSync.NormalizeResults(upload.results);
        List<PracticeSession> rows = upload.history ?? new List<PracticeSession>();
        if (rows.Count > 100) return Answer(400, new { error = "Too many rows" });
        foreach (PracticeSession row in rows) PracticeStore.Validate(row);
        account.results = ProgressStore.Merge(account.results, results);
        foreach (PracticeSession row in rows) AddHistory(account, row);
        return Answer(200, State(account, grant));
    }
    static void AddHistory(Account account, PracticeSession row) {
        int known = account.history.FindIndex(r => r.id == row.id);
        if (known < 0) account.history.Add(row);
        else if (row.verificationStatus == "server-recomputed" && account.history[known].verificationStatus != "server-recomputed") account.history[known] = row;
        account.history = account.history.OrderBy(r => DateTime.Parse(r.date, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind).ToUniversalTime()).ToList();
    }

    /// <summary>Opens an attempt on a course lesson; the target text is the lesson's (eight times over for a speed test), hashed as the client hashes it.</summary>
    static Reply Begin(Account account, Dictionary<string, object> value) {
        string lessonId = value["lessonId"] as string, language = value["language"] as string, kind = value["kind"] as string, scope = value["scope"] as string;
        Lesson[] course; Lesson lesson = courses.TryGetValue(language ?? "", out course) ? course.FirstOrDefault(l => l.id == lessonId) : null;
        int duration = kind == "test" ? Convert.ToInt32(value["duration"], CultureInfo.InvariantCulture) : 0;
        if (lesson == null || (kind != "lesson" && kind != "test") || (scope != "passage" && scope != "drill") || (kind == "test" && (duration < 1 || duration > 7200))) return Answer(400, new { error = "Unknown lesson or attempt kind" });
        string text = TypingAssessment.Normalize(lesson.text); if (kind == "test") text = TypingAssessment.Normalize(string.Join(" ", Enumerable.Repeat(text, 8)));
        string id = Hex(Random(32)), challenge = Hex(Random(32));
        var attempt = new Attempt { key = account.key, lessonId = lessonId, language = language, kind = kind, scope = scope, duration = duration, challenge = challenge, text = text, contentVersion = lesson.contentVersion, target = kind == "test" ? 25 : lesson.target, accuracy = kind == "test" ? 95 : lesson.accuracy, expiresAt = Now() + 7200 };
        attempts[id] = attempt;
        return Answer(200, new { attemptId = id, challenge, targetHash = Hex(Sha(text, Encoding.UTF8)), attempt.expiresAt, metricVersion = TypingAssessment.Version, verificationStatus = "pending" });
    }
    /// <summary>
    /// Replays the typing trace (remove deleted code points at pos, insert the text) and scores it as the app's
    /// Input and Finish do: CountEdit per edit for attempts and mistakes, weak keys from wrong positions, active time
    /// from the gaps (capped at 5 s, 0.25 s for the first key), then TypingAssessment.Metrics and Stars.
    /// </summary>
    static Reply Commit(Account account, Dictionary<string, object> value) {
        string id = value["attemptId"] as string, historyId = value["historyId"] as string; Attempt attempt;
        if (id == null || !attempts.TryGetValue(id, out attempt) || attempt.key != account.key || attempt.expiresAt <= Now()) return Answer(410, new { error = "Unknown or expired attempt" });
        if (value["challenge"] as string != attempt.challenge) return Answer(403, new { error = "Challenge mismatch" });
        attempts.Remove(id);
        var events = (IList)value["events"]; long elapsed = Convert.ToInt64(value["elapsedMs"], CultureInfo.InvariantCulture), last = 0;
        int? keys = value.ContainsKey("keystrokes") ? Convert.ToInt32(value["keystrokes"], CultureInfo.InvariantCulture) : (int?)null;
        if (events.Count == 0 || events.Count > 36000) return Answer(400, new { error = "Invalid trace" });
        var typed = new List<string>(); string before = ""; int attemptsCount = 0, mistakes = 0; double active = 0; var weak = new Dictionary<char, int>();
        foreach (IList e in events) {
            long at = Convert.ToInt64(e[0], CultureInfo.InvariantCulture); int pos = Convert.ToInt32(e[1], CultureInfo.InvariantCulture), deleted = Convert.ToInt32(e[2], CultureInfo.InvariantCulture);
            string[] inserted = TypingAssessment.CodePoints((string)e[3]);
            if (at < last || at > 7200000 || pos < 0 || deleted < 0 || pos + deleted > typed.Count || inserted.Length > 256) return Answer(400, new { error = "Invalid trace event" });
            typed.RemoveRange(pos, deleted); typed.InsertRange(pos, inserted);
            string after = string.Concat(typed); int added, bad;
            Studio.CountEdit(before, after, attempt.text, out added, out bad); attemptsCount += added; mistakes += bad;
            if (bad > 0) TrackWeak(before, after, attempt.text, weak);
            active += before.Length == 0 && active == 0 ? 0.25 : Math.Min(5, (at - last) / 1000.0);
            before = after; last = at;
        }
        if (elapsed < last || elapsed > 7200000) return Answer(400, new { error = "Invalid elapsed time" });
        double seconds = attempt.kind == "test" ? Math.Min(attempt.duration, elapsed / 1000.0) : elapsed / 1000.0;
        TypingMetrics m = TypingAssessment.Metrics(before, attempt.text, seconds, attemptsCount, mistakes, keys);
        if (attempt.kind == "test" && elapsed / 1000.0 < attempt.duration - .1) m.sufficientSample = false;
        bool lessonKind = attempt.kind == "lesson"; string date = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture);
        var result = new Result { wpm = m.wpm, accuracy = m.accuracy, passed = m.sufficientSample && m.correctCount > 0 && m.wpm >= attempt.target && m.accuracy >= attempt.accuracy, date = date, stars = TypingAssessment.Stars(m, attempt.target), seconds = seconds, errors = mistakes, weak = LessonResultView.Weak(weak), typedCount = m.typedCount, keystrokes = m.keystrokes, committedInputs = m.committedInputs, uncorrectedErrors = m.uncorrectedErrors, correctedErrors = m.correctedErrors, sufficientSample = m.sufficientSample, metricVersion = TypingAssessment.Version, testDuration = lessonKind ? (double?)null : attempt.duration, attemptHistoryId = historyId, verificationId = id, verificationStatus = "server-recomputed", lessonId = lessonKind ? attempt.lessonId : null, contentVersion = lessonKind ? attempt.contentVersion : null };
        var history = new PracticeSession { id = historyId, language = attempt.language, kind = attempt.kind, scope = attempt.scope, wpm = m.wpm, accuracy = m.accuracy, seconds = seconds, activeSeconds = Math.Min(seconds, active), date = date, weak = weak.ToDictionary(k => k.Key.ToString(), k => k.Value), typedCount = m.typedCount, keystrokes = m.keystrokes, committedInputs = m.committedInputs, uncorrectedErrors = m.uncorrectedErrors, correctedErrors = m.correctedErrors, sufficientSample = m.sufficientSample, metricVersion = TypingAssessment.Version, testDuration = result.testDuration, attemptHistoryId = historyId, verificationId = id, verificationStatus = "server-recomputed", lessonId = result.lessonId, contentVersion = result.contentVersion };
        PracticeStore.Validate(history);
        // Course progress is kept for ordinary lessons with a sufficient sample, as Finish keeps it.
        if (lessonKind && m.sufficientSample) account.results = ProgressStore.Merge(account.results, new Dictionary<string, Result> { { attempt.lessonId, result } });
        AddHistory(account, history);
        return Answer(200, new { lessonId = attempt.lessonId, kind = attempt.kind, result, history });
    }
    /// <summary>Studio.TrackWeak's rule: the target character at each wrong position of the edit, spaces left out.</summary>
    static void TrackWeak(string before, string after, string target, Dictionary<char, int> weak) {
        int start = 0; while (start < before.Length && start < after.Length && before[start] == after[start]) start++;
        int suffix = 0; while (suffix < before.Length - start && suffix < after.Length - start && before[before.Length - 1 - suffix] == after[after.Length - 1 - suffix]) suffix++;
        for (int i = start; i < after.Length - suffix && i < target.Length; i++) if (after[i] != target[i] && !char.IsWhiteSpace(target[i])) { weak.TryGetValue(target[i], out int n); weak[target[i]] = n + 1; }
    }
}
