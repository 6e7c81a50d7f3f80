/*
 * Runs the desktop side of account sync: browser sign-in, sign-out and a self-check.
 * ConnectCloudAsync starts a login, opens the browser at the authorize address, then polls until a
 * link comes back, and only after that calls SwitchCloudProfile and a first sync.
 * DisconnectCloudAsync switches the local profile at once and lets the server sign-out finish in
 * the background. Both share the cloudLogin token source and the cloudEpoch counter, which stop
 * stale work from overwriting newer status text. RunCloudVerificationAsync drives NativeCloudSync
 * against CloudVerificationTransport in a throwaway temp folder and fails through CloudAssert on
 * the first broken rule.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Threading;
using System.Threading.Tasks;

public partial class Studio : Form
{
    private async void ConnectCloudAsync()
    {
        // Only one sign-in may run at a time: a non-null cloudLogin means a login is already
        // polling.
        if (testing || cloudLogin != null) return;
        // Linking to cloudLifetime means the login stops when either this source or the lifetime
        // source is cancelled.
        cloudLogin = CancellationTokenSource.CreateLinkedTokenSource(cloudLifetime.Token);
        // This local copy lets the finally block tell whether cloudLogin still belongs to this
        // call before clearing and disposing it.
        var login = cloudLogin;
        try
        {
            SetCloudStatus(CloudText("Google সংযোগ শুরু হচ্ছে…", "Starting Google connection…"));
            DesktopLogin pending = await cloud.BeginLoginAsync(login.Token);
            SetCloudStatus(CloudText("ব্রাউজারে Google বেছে Connect চাপো। মিলিয়ে নাও কোড: ", "Choose Google in the browser, then Connect. Check code: ") + pending.code);
            OpenExternal(pending.authorizeUrl);
            CloudLink saved = null;
            while (saved == null)
            {
                // The wait is at least 2 seconds: a pollInterval of 0 or 1 gives 2000 ms, and 5
                // gives 5000 ms. Cancelling the token ends the wait with
                // OperationCanceledException.
                await Task.Delay(Math.Max(2, pending.pollInterval) * 1000, login.Token);
                // A null result means the browser step is not finished yet, so the loop waits
                // again.
                saved = await cloud.PollLoginAsync(pending, login.Token);
            }
            // The form may have closed while the code awaited, so nothing more is saved or shown.
            if (IsDisposed) return;
            Save();
            SwitchCloudProfile();
            SetCloudStatus(CloudText("Google সংযুক্ত। অগ্রগতি সিঙ্ক হচ্ছে…", "Google connected. Syncing progress…"));
            ControlSettings();
            await SynchronizeCloud();
        }
        catch (OperationCanceledException)
        {
            if (!IsDisposed) SetCloudStatus(CloudText("সংযোগ বাতিল হয়েছে। আগের অগ্রগতি অক্ষত আছে।", "Connection cancelled. Previous progress is safe."));
        }
        catch
        {
            if (!IsDisposed) SetCloudStatus(CloudText("সংযোগ সম্পূর্ণ হয়নি। ইন্টারনেট চালু রেখে আবার চেষ্টা করো।", "Connection did not complete. Check the internet and try again."));
        }
        finally
        {
            if (cloudLogin == login)
            {
                cloudLogin = null;
                login.Dispose();
            }
        }
    }

    private async void DisconnectCloudAsync()
    {
        // Sign-out only makes sense while a link exists. Without one the method returns with no
        // side effects.
        if (cloud == null || cloud.CurrentLink == null) return;
        Save();
        // Raising the epoch marks any earlier status update as out of date.
        cloudEpoch++;
        // Cancelling a running login makes ConnectCloudAsync end through its cancellation branch.
        if (cloudLogin != null) cloudLogin.Cancel();
        // The server call starts before the profile switch but is awaited only afterwards, so the
        // local sign-out never waits on the network.
        Task<bool> disconnect = cloud.DisconnectAsync(cloudLifetime.Token);
        SwitchCloudProfile();
        int localEpoch = cloudEpoch;
        SetCloudStatus(CloudText("এই অ্যাপ থেকে লগআউট হয়েছে।", "Signed out of this app."));
        ControlSettings();
        bool remote = false;
        // Any failure, including cancellation, counts as the server being unreachable and selects
        // the local-only message.
        try { remote = await disconnect; } catch { }
        // A newer sign-out, a new link or a closed form means this late result must not replace
        // the current status.
        if (IsDisposed || localEpoch != cloudEpoch || cloud.CurrentLink != null) return;
        SetCloudStatus(remote ? CloudText("লগআউট হয়েছে। অতিথির অগ্রগতি আলাদা রাখা হয়েছে।", "Signed out. Guest progress stays separate.") : CloudText("লোকাল লগআউট হয়েছে। অনলাইন সার্ভারে পৌঁছানো যায়নি; আগের ফল আলাদা ক্যাশে সুরক্ষিত আছে।", "Signed out locally. Server unavailable; cached account results stay separate."));
    }

    private static async Task RunCloudVerificationAsync()
    {
        // The "N" format gives 32 hex digits with no hyphens, so each run gets its own fresh
        // folder.
        string directory = Path.Combine(Path.GetTempPath(), "typovelle-sync-verification-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        // The folder is deleted when the checks end, whether they pass or an assertion fails.
        try
        {
            string progress = Path.Combine(directory, "progress.json");
            // This guest file is compared again once the account checks end, to prove that sync never
            // touches guest progress.
            File.WriteAllText(progress, "{\"isolated-guest\":true}");
            string guestBefore = File.ReadAllText(progress);
            var transport = new CloudVerificationTransport();
            using (var sync = new NativeCloudSync(directory, transport.Send))
            {
                CloudAssert(sync.LoadSaved() == null, "Unexpected saved account in isolated folder");
                DesktopLogin pending = await sync.BeginLoginAsync(CancellationToken.None);
                // An S256 PKCE challenge is the unpadded base64url form of a SHA-256 hash, which is
                // always 43 characters.
                CloudAssert(transport.Challenge.Length == 43, "Missing native S256 PKCE challenge");
                // The simulated transport answers the first poll as pending and the second with a
                // token, so both outcomes are covered.
                CloudLink none = await sync.PollLoginAsync(pending, CancellationToken.None);
                CloudAssert(none == null, "Pending connection unexpectedly issued token");
                CloudLink saved = await sync.PollLoginAsync(pending, CancellationToken.None);
                CloudAssert(saved.accountKey == transport.Key && saved.email == transport.Email,
                    "Verified identity was not selected");
                CloudAssert(sync.AccountDirectory == Path.Combine(directory, "Accounts", transport.Key),
                    "Unsafe or incorrect account cache path");
                bool unsafePath = false;
                // DirectoryFor must reject a key that climbs out of the Accounts folder by throwing
                // CloudSyncException.
                try { sync.DirectoryFor("../guest"); }
                catch (CloudSyncException) { unsafePath = true; }
                CloudAssert(unsafePath, "Unsafe account path accepted");
                byte[] savedBytes = File.ReadAllBytes(Path.Combine(directory, "cloud-link.bin"));
                // The stored link file must not contain the bearer token as readable UTF-8 text.
                CloudAssert(!Encoding.UTF8.GetString(savedBytes).Contains(transport.Token),
                    "Saved bearer is plaintext");
                // Changing the returned link must leave CurrentLink untouched, so the engine's copy
                // cannot be changed from outside.
                saved.token = "mutated";
                CloudAssert(sync.CurrentLink.token == transport.Token,
                    "Caller modified engine credential snapshot");
                // A second engine on the same folder must restore the same account from the stored
                // file.
                using (var restored = new NativeCloudSync(directory, transport.Send))
                    CloudAssert(restored.LoadSaved().accountKey == transport.Key,
                        "DPAPI account restoration failed");

                var local = new Dictionary<string, Result>();
                local["english-1"] = CloudResult(25, true);
                local["english-2"] = CloudResult(28, true);
                string originalDate = local["english-2"].date;
                var localHistory = Enumerable.Range(0, 205).Select(n => new PracticeSession
                {
                    id = "synthetic-session-" + n.ToString("0000"),
                    language = "english",
                    kind = "lesson",
                    scope = "passage",
                    wpm = 25,
                    accuracy = 98,
                    seconds = 60,
                    activeSeconds = 50,
                    date = "2026-10-26T00:00:00Z",
                    weak = new Dictionary<string, int>()
                }).ToList();
                // The evaluation fields are set on one result and one session so that the check after
                // the first sync can confirm they survive the round trip.
                local["english-2"].typedCount = 150;
                local["english-2"].keystrokes = 160;
                local["english-2"].committedInputs = 155;
                local["english-2"].metricVersion = "grapheme-v1";
                local["english-2"].sufficientSample = true;
                localHistory[0].typedCount = 150;
                localHistory[0].keystrokes = 160;
                localHistory[0].committedInputs = 155;
                localHistory[0].metricVersion = "grapheme-v1";
                localHistory[0].sufficientSample = true;
                // Two results plus 205 sessions give 207 unacknowledged items.
                CloudAssert(sync.PendingItems(local, localHistory) == 207, "Unacknowledged items missing from pending count");
                // The server's english-1 has wpm 40, beating the local 25. unicode-3 exists only on
                // the server. So the sync should pull both and upload only english-2.
                transport.Results["english-1"] = CloudResult(40, true);
                transport.Results["unicode-3"] = CloudResult(30, true);
                CloudState state = await sync.SyncAsync(local, localHistory, CancellationToken.None);
                CloudAssert(state.results["english-1"].wpm == 40 && state.results["english-2"].wpm == 28
                    && state.results["unicode-3"].wpm == 30, "Best result pull/push failed");
                CloudAssert(local["english-1"].wpm == 25 && local["english-2"].date == originalDate,
                    "Sync mutated caller's local snapshot");
                // 205 sessions go up in batches of at most 100, which gives 100, 100 and 5.
                CloudAssert(transport.Batches.SequenceEqual(new[] { 100, 100, 5 }) && transport.History.Count == 205,
                    "History did not use bounded batches");
                CloudAssert(transport.UploadedResultIds.SequenceEqual(new[] { "english-2" }),
                    "Inferior local result was uploaded");
                CloudAssert(sync.PendingItems(local, localHistory) == 0 && !string.IsNullOrEmpty(sync.LastSuccessfulSync),
                    "Successful sync did not persist status/acknowledgements");
                CloudAssert(state.results["english-2"].typedCount == 150 && state.results["english-2"].keystrokes == 160
                    && state.results["english-2"].metricVersion == "grapheme-v1" && transport.History[0].sufficientSample == true,
                    "Evaluation metadata was lost in native sync");
                // Nothing is pending now, so a repeated sync must make no further history writes.
                int historyWrites = transport.SyncWrites;
                await sync.SyncAsync(local, localHistory, CancellationToken.None);
                CloudAssert(transport.SyncWrites == historyWrites && transport.History.Count == 205,
                    "History upload was not idempotent");

                // An offline sync must throw IOException and keep the link file, the current account
                // and the two local results.
                transport.Offline = true;
                bool offlineFailed = false;
                try { await sync.SyncAsync(local, localHistory, CancellationToken.None); }
                catch (IOException) { offlineFailed = true; }
                CloudAssert(offlineFailed && File.Exists(Path.Combine(directory, "cloud-link.bin"))
                    && sync.CurrentLink.accountKey == transport.Key && local.Count == 2,
                    "Offline failure lost identity or local state");
                transport.Offline = false;

                // A response naming another account must be refused with status 403.
                transport.Foreign = true;
                bool foreignRejected = false;
                try { await sync.SyncAsync(local, localHistory, CancellationToken.None); }
                catch (CloudSyncException error) { foreignRejected = error.StatusCode == 403; }
                CloudAssert(foreignRejected, "Response for another account was accepted");
                transport.Foreign = false;

                // A revoked account must get 401 before any queued history is uploaded.
                transport.Revoked = true;
                bool revokedRejected = false;
                try { await sync.SyncAsync(local, localHistory, CancellationToken.None); }
                catch (CloudSyncException error) { revokedRejected = error.StatusCode == 401; }
                CloudAssert(revokedRejected && transport.SyncWrites == historyWrites,
                    "Revoked account uploaded queued offline state");
                transport.Revoked = false;

                // HoldState keeps the state request waiting on StateGate, so sign-out happens while
                // that sync is still in flight.
                transport.HoldState = true;
                Task<CloudState> blockedSync = sync.SyncAsync(local, localHistory, CancellationToken.None);
                CloudAssert(!blockedSync.IsCompleted, "Synthetic in-flight request not held");
                bool logoutRevoked = await sync.DisconnectAsync(CancellationToken.None);
                // Releasing the held response only after sign-out checks that a late answer ends in
                // cancellation and triggers no upload.
                transport.StateGate.SetResult(transport.StateResponse());
                bool staleCancelled = false;
                try { await blockedSync; }
                catch (OperationCanceledException) { staleCancelled = true; }
                CloudAssert(staleCancelled && logoutRevoked && transport.Logouts == 1 && sync.CurrentLink == null
                    && !File.Exists(Path.Combine(directory, "cloud-link.bin")),
                    "Logout failed to cancel/revoke/clear in-flight account");
                CloudAssert(transport.SyncWrites == historyWrites, "A stale account response triggered upload after logout");
            }
            // This check runs after the engine is disposed and compares against the text saved before
            // any account work.
            CloudAssert(File.ReadAllText(progress) == guestBefore, "Guest progress was changed by account sync");

            var unsafeTransport = new CloudVerificationTransport();
            // UnsafeAuthorize makes the transport offer a browser destination that BeginLoginAsync
            // must refuse before any link file is written.
            unsafeTransport.UnsafeAuthorize = true;
            using (var sync = new NativeCloudSync(Path.Combine(directory, "unsafe"), unsafeTransport.Send))
            {
                bool rejected = false;
                try { await sync.BeginLoginAsync(CancellationToken.None); }
                catch (CloudSyncException) { rejected = true; }
                CloudAssert(rejected && !File.Exists(Path.Combine(directory, "unsafe", "cloud-link.bin")),
                    "Untrusted browser destination accepted");
            }
        }
        finally { Directory.Delete(directory, true); }
    }

}
