// NativeCloudSync over HTTPS against the progress-service stand-in (stubs/sync-service), which .ci/run starts with TYPOVELLE_CLOUD_ORIGIN exported.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using Xunit;

public class SyncServiceTests {
    /// <summary>
    /// The same token goes to every async call, so no request here is ever cancelled.
    /// </summary>
    static readonly CancellationToken None = CancellationToken.None;
    /// <summary>
    /// Each call makes a new empty folder with a GUID name, so sync objects share saved state only
    /// when a test passes the same folder.
    /// </summary>
    static string Folder() { string dir = Path.Combine(Path.GetTempPath(), "typovelle-sync-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }
    /// <summary>Signs in as the app does: begin, a pending poll, the browser opens the sign-in page, then the poll gets the link.</summary>
    static NativeCloudSync SignIn(string dir = null) {
        // This fails early unless NativeCloudSync talks to the origin that the environment
        // variable names.
        Assert.Equal(Environment.GetEnvironmentVariable("TYPOVELLE_CLOUD_ORIGIN"), NativeCloudSync.Origin);
        var sync = new NativeCloudSync(dir ?? Folder());
        DesktopLogin login = sync.BeginLoginAsync(None).GetAwaiter().GetResult();
        // The browser has not opened the page yet, so the first poll must return null.
        Assert.Null(sync.PollLoginAsync(login, None).GetAwaiter().GetResult());
        // Downloading authorizeUrl stands in for the browser step and blocks until the page is
        // served.
        using (var browser = new WebClient()) browser.DownloadString(login.authorizeUrl);
        Assert.NotNull(sync.PollLoginAsync(login, None).GetAwaiter().GetResult());
        return sync;
    }

    [Fact]
    public void SignInThroughTheBrowserPageStoresTheAccountLink() {
        using (var sync = SignIn()) Assert.Contains("@", sync.LoadSaved().email);
    }

    [Fact]
    public void PollWithAnotherVerifierIsRefused() {
        using (var sync = new NativeCloudSync(Folder())) {
            DesktopLogin login = sync.BeginLoginAsync(None).GetAwaiter().GetResult();
            // Swapping in a 43-character verifier the service never received makes the poll fail;
            // the 403 comes back as CloudSyncException.StatusCode.
            login.Verifier = new string('v', 43);
            Assert.Equal(403, Assert.Throws<CloudSyncException>(() => sync.PollLoginAsync(login, None).GetAwaiter().GetResult()).StatusCode);
        }
    }

    [Fact]
    public void ASecondDeviceSeesTheSyncedResultAndHistory() {
        // The GUID serves as both the result's attemptHistoryId and the session's id, so the other
        // device can find this row in its history.
        string id = Guid.NewGuid().ToString("N");
        var result = new Result { wpm = 31, accuracy = 97, passed = true, date = DateTime.UtcNow.ToString("o"), stars = 4, seconds = 60, weak = "", attemptHistoryId = id };
        var row = new PracticeSession { id = id, language = "english", kind = "lesson", scope = "passage", wpm = 31, accuracy = 97, seconds = 60, activeSeconds = 50, date = result.date, weak = new Dictionary<string, int>() };
        // The first device uploads and is disposed. The second signs in with its own folder and
        // syncs empty local data, so whatever it gets back must come from the service.
        using (var first = SignIn()) first.SyncAsync(new Dictionary<string, Result> { { "english-2", result } }, new List<PracticeSession> { row }, None).GetAwaiter().GetResult();
        using (var second = SignIn()) {
            CloudState state = second.SyncAsync(new Dictionary<string, Result>(), new List<PracticeSession>(), None).GetAwaiter().GetResult();
            Assert.Equal(31, state.results["english-2"].wpm);
            Assert.Contains(state.history, s => s.id == id);
        }
    }

    [Fact]
    public void SignOutRevokesTheTokenForEveryCopyOfTheLink() {
        string dir = Folder();
        // The copy reads the link that device saved in the same folder. After device disconnects,
        // the token it shares with the copy gets a 401.
        using (var device = SignIn(dir)) using (var copy = new NativeCloudSync(dir)) {
            Assert.NotNull(copy.LoadSaved());
            Assert.True(device.DisconnectAsync(None).GetAwaiter().GetResult());
            var error = Assert.Throws<CloudSyncException>(() => copy.SyncAsync(new Dictionary<string, Result>(), new List<PracticeSession>(), None).GetAwaiter().GetResult());
            Assert.Equal(401, error.StatusCode);
        }
    }

    [Fact]
    public void CommittedTraceIsRecomputedByTheServiceOnce() {
        // MaxJsonLength is raised to int.MaxValue so the serializer's default size limit doesn't
        // reject lessons.json.
        var courses = new JavaScriptSerializer { MaxJsonLength = int.MaxValue }.Deserialize<Dictionary<string, Lesson[]>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "lessons.json"), Encoding.UTF8));
        Lesson lesson = courses["english"][0]; string text = TypingAssessment.Normalize(lesson.text), historyId = Guid.NewGuid().ToString("N");
        using (var sync = SignIn()) {
            CloudAssessmentProof proof = sync.BeginAssessmentAsync(lesson.id, "english", "lesson", 0, "passage", None, lesson.text).GetAwaiter().GetResult();
            // A wrong first key, corrected, then the text: replayed as the app's Input counts it.
            var trace = new NativeAssessmentTrace(lesson.id, "english", "lesson", 0);
            // For the text "ab" the states are "", "x", "", "a", "ab": a stray x, its deletion,
            // then each growing prefix.
            var states = new List<string> { "", "x", "" }; for (int i = 1; i <= text.Length; i++) states.Add(text.Substring(0, i));
            int attempts = 0, mistakes = 0; long at = 0;
            // Each change is stamped 400 ms after the last, so "ab" ends at 1600 ms. CountEdit
            // tallies attempts and mistakes the same way the app does.
            for (int i = 1; i < states.Count; i++) { at = i * 400; trace.Record(states[i - 1], states[i], at); int added, bad; Studio.CountEdit(states[i - 1], states[i], text, out added, out bad); attempts += added; mistakes += bad; }
            // The local expectation uses the same elapsed seconds (at / 1000) and the same 40 that
            // the commit sends.
            TypingMetrics expected = TypingAssessment.Metrics(text, text, at / 1000.0, attempts, mistakes, 40);
            CloudAssessmentReceipt receipt = sync.CommitAssessmentAsync(proof, historyId, trace, at, 40, None).GetAwaiter().GetResult();
            // Comparing two arrays checks all four receipt fields in one assertion.
            Assert.Equal(new object[] { expected.wpm, expected.accuracy, mistakes, true }, new object[] { receipt.result.wpm, receipt.result.accuracy, receipt.result.errors, receipt.result.sufficientSample });
            // Committing the same proof and history id a second time gets 410, so each proof is
            // recomputed only once.
            Assert.Equal(410, Assert.Throws<CloudSyncException>(() => sync.CommitAssessmentAsync(proof, historyId, trace, at, 40, None).GetAwaiter().GetResult()).StatusCode);
        }
    }
}
