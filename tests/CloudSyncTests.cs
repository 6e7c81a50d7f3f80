/*
 * Connects NativeCloudSync to a fresh instance of Studio's private nested
 * CloudVerificationTransport by binding the instance's Send method as the transport delegate.
 * Private fields on the service, the sync and Studio are read and written by reflection. SignedIn
 * finishes a device login against that service. Linked then builds a Studio whose data folder is
 * the account folder and whose cloudRoot is the scratch guest folder. The tests cover restoring a
 * saved sign-in, two-way merging of results and history, the guard that lets only one sync run,
 * the status line after revocation, and sign-out returning to guest progress.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Runs NativeCloudSync and Studio against the app's own in-process service (Studio.CloudVerificationTransport).
[Collection("WinForms")]
public class CloudSyncTests
{
    /// <summary>
    /// Public and private, static and instance members together, so one lookup works on the
    /// service, the sync and Studio alike.
    /// </summary>
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;
    static readonly string Base = AppDomain.CurrentDomain.BaseDirectory;
    static object Get(object o, string name) { return o.GetType().GetField(name, Any).GetValue(o); }
    static void Set(object o, string name, object value) { o.GetType().GetField(name, Any).SetValue(o, value); }
    /// <summary>
    /// A Type argument calls a static method with no target, and anything else calls an instance
    /// method; neither form passes arguments.
    /// </summary>
    static object Call(object o, string name) { return (o as Type ?? o.GetType()).GetMethod(name, Any).Invoke(o is Type ? null : o, null); }
    /// <summary>
    /// Each test creates its own service through the parameterless constructor, so state held on
    /// the service does not leak between tests.
    /// </summary>
    static object NewService() { return Activator.CreateInstance(typeof(Studio).GetNestedType("CloudVerificationTransport", BindingFlags.NonPublic)); }
    /// <summary>
    /// Only wpm varies between callers, which lets the test tell a downloaded copy apart from a
    /// local one.
    /// </summary>
    static Result Passed(int wpm) { return new Result { wpm = wpm, accuracy = 98, passed = true, date = "2026-10-26T00:00:00Z", stars = 5, seconds = 60, weak = "" }; }

    // Signs in as the user would: start, one pending poll, then the approved poll.
    static NativeCloudSync SignedIn(string dir, object service)
    {
        // Send is bound to this service instance, so every request the sync makes is answered in
        // process.
        var sync = new NativeCloudSync(dir, (NativeCloudSync.Transport)Delegate.CreateDelegate(typeof(NativeCloudSync.Transport), service, "Send"));
        DesktopLogin login = sync.BeginLoginAsync(CancellationToken.None).Result;
        Assert.Null(sync.PollLoginAsync(login, CancellationToken.None).Result);
        Assert.NotNull(sync.PollLoginAsync(login, CancellationToken.None).Result);
        return sync;
    }
    static Studio Linked(NativeCloudSync sync, string guest)
    {
        var studio = new Studio(true);
        // dataDir points at the account folder while cloudRoot keeps the guest folder, which
        // sign-out later restores. results starts empty, so only what a test adds is uploaded.
        Set(studio, "cloud", sync); Set(studio, "cloudRoot", guest); Set(studio, "dataDir", sync.AccountDirectory); Set(studio, "testing", false);
        Set(studio, "results", new Dictionary<string, Result>());
        return studio;
    }
    /// <summary>
    /// Makes a new uniquely named folder under the temp path for each test; nothing deletes it
    /// afterwards.
    /// </summary>
    static string Scratch() { string dir = Path.Combine(Path.GetTempPath(), "cloud-test-" + Guid.NewGuid().ToString("N")); Directory.CreateDirectory(dir); return dir; }

    [Fact] // sign-in stores the link for this user only, and the account's folder is its own
    public void SignInIsRestoredAndAccountFolderIsSeparate()
    {
        string dir = Scratch(); var service = NewService();
        using (var sync = SignedIn(dir, service))
        using (var again = new NativeCloudSync(dir))
        {
            // A second NativeCloudSync on the same folder, built without a transport, still loads
            // the saved link, so a sign-in survives a restart.
            Assert.Equal(Get(service, "Email"), again.LoadSaved().email);
            // The account folder is Accounts under the base folder, named by the service's Key.
            Assert.Equal(Path.Combine(dir, "Accounts", (string)Get(service, "Key")), sync.AccountDirectory);
            Assert.False(again.CurrentLink.Expired);
        }
    }

    [Fact] // pending results and history go up; what only the service holds comes back into the account folder
    public void SyncUploadsPendingAndMergesServerCopy()
    {
        string guest = Scratch(); var service = NewService();
        ((Dictionary<string, Result>)Get(service, "Results"))["unicode-3"] = Passed(30);
        using (var sync = SignedIn(guest, service))
        using (var studio = Linked(sync, guest))
        {
            string account = sync.AccountDirectory;
            ((Dictionary<string, Result>)Get(studio, "results"))["english-2"] = Passed(29);
            // One session is appended to the account's practice history, so afterwards the service
            // must hold exactly one.
            PracticeStore.Append(account, new PracticeSession { id = Guid.NewGuid().ToString("N"), language = "english", kind = "lesson", scope = "passage", wpm = 29, accuracy = 98, seconds = 60, activeSeconds = 50, date = "2026-10-26T00:00:00Z", weak = new Dictionary<string, int>() });
            ((Task)Call(studio, "SynchronizeCloud")).Wait();
            Assert.True(((Dictionary<string, Result>)Get(service, "Results")).ContainsKey("english-2"));
            Assert.Single((List<PracticeSession>)Get(service, "History"));
            // The server-only result now sits in memory and in the account's progress.json.
            // Nothing is left pending, and the guest folder gets no progress file.
            Assert.Equal(30, ((Dictionary<string, Result>)Get(studio, "results"))["unicode-3"].wpm);
            Assert.Contains("unicode-3", File.ReadAllText(Path.Combine(account, "progress.json")));
            Assert.Equal(0, sync.PendingItems((Dictionary<string, Result>)Get(studio, "results"), PracticeStore.Read(account)));
            Assert.False(File.Exists(Path.Combine(guest, "progress.json")));
            // A revoked sign-in is told on the status line, and nothing throws.
            Set(service, "Revoked", true);
            ((Task)Call(studio, "SynchronizeCloud")).Wait();
            Assert.Equal("Sign in again to resume automatic sync.", Get(studio, "cloudStatus"));
        }
    }

    [Fact] // a second request while one sync runs starts nothing; the guard is released when it ends
    public void OnlyOneSyncRunsAtATime()
    {
        string guest = Scratch(); var service = NewService();
        // As on the window's thread, the sync's continuations come back through the message loop.
        var previous = SynchronizationContext.Current;
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        try {
        using (var sync = SignedIn(guest, service))
        using (var studio = Linked(sync, guest))
        {
            // With HoldState set, the service keeps its state reply on the StateGate completion
            // source until the test completes it, so the first sync stays running.
            Set(service, "HoldState", true);
            Call(studio, "RequestCloudSync");
            var held = (TaskCompletionSource<CloudTransportResponse>)Get(service, "StateGate");
            // This request arrives while the first sync is held. StateGate staying the same object
            // later shows that it started no new state request.
            Call(studio, "RequestCloudSync");
            // Completing the held reply with the service's own StateResponse lets the first sync
            // finish.
            held.SetResult((CloudTransportResponse)Call(service, "StateResponse"));
            // Up to 50 rounds of 10 ms each, giving continuations posted to the message loop time
            // to run until cloudBusy clears.
            for (int i = 0; i < 50 && (bool)Get(studio, "cloudBusy"); i++) { Application.DoEvents(); Thread.Sleep(10); }
            // The extra pause means a second sync, had one started, would have replaced StateGate
            // by the time of the check.
            Thread.Sleep(100);
            Assert.Same(held, Get(service, "StateGate"));
            Call(studio, "RequestCloudSync");
            // Once the guard is released, a new request reaches the service again and replaces the
            // gate.
            Assert.NotSame(held, Get(service, "StateGate"));
        }
        } finally { SynchronizationContext.SetSynchronizationContext(previous); }
    }

    [Fact] // sign-out from the window: the service revokes, the link file goes, and guest progress comes back unmixed
    public void SignOutReturnsToGuestProgress()
    {
        string guest = Scratch(); var service = NewService();
        // Guest progress is saved before sign-in so the test can check that sign-out brings it
        // back.
        ProgressStore.Save(Path.Combine(guest, "progress.json"), new Dictionary<string, Result> { { "english-11", Passed(27) } });
        using (var sync = SignedIn(guest, service))
        using (var studio = Linked(sync, guest))
        {
            ((Dictionary<string, Result>)Get(studio, "results"))["english-2"] = Passed(29);
            // DisconnectCloudAsync is not awaited; the loop below waits on the service's logout
            // counter instead.
            Call(studio, "DisconnectCloudAsync");
            for (int i = 0; i < 50 && (int)Get(service, "Logouts") == 0; i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.Equal(1, Get(service, "Logouts"));
            Assert.Null(sync.CurrentLink);
            Assert.False(File.Exists(Path.Combine(guest, "cloud-link.bin")));
            // After sign-out the data folder is the guest folder again. The result added while
            // signed in is gone and the saved guest result is back.
            Assert.Equal(guest, Get(studio, "dataDir"));
            var results = (Dictionary<string, Result>)Get(studio, "results");
            Assert.True(results.ContainsKey("english-11") && !results.ContainsKey("english-2"));
        }
    }
}
