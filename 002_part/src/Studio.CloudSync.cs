/*
 * Joins the progress service to the window: a requested sync that never throws and runs one at a
 * time, the sync itself for the signed-in account's own folder, the command-line sign-in, and the
 * commit of an attempt that began an online assessment.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

public partial class Studio : Form {
    /// <summary>
    /// cloudBusy keeps a second sync from starting while one runs; every failure ends in the
    /// status line inside SynchronizeCloud.
    /// </summary>
    async void RequestCloudSync() {
        if (testing || cloudBusy || cloud == null || cloud.CurrentLink == null) return;
        cloudBusy = true;
        try { await SynchronizeCloud(); } catch { } finally { cloudBusy = false; }
    }
    /// <summary>
    /// Acts only when dataDir is the linked account's folder, so guest progress is never uploaded
    /// into an account. The service's copy is merged back into this folder, unless the profile
    /// changed meanwhile. No Task.Run or Delay here: the self-check waits on the UI thread.
    /// </summary>
    async Task SynchronizeCloud() {
        if (cloud == null || cloud.CurrentLink == null || dataDir != cloud.AccountDirectory) return;
        int epoch = cloudEpoch; string folder = dataDir;
        try {
            CloudState state = await cloud.SyncAsync(results, History(), cloudLifetime.Token);
            if (IsDisposed || epoch != cloudEpoch) return;
            results = ProgressStore.Merge(results, state.results);
            ProgressStore.SaveShared(Path.Combine(folder, "progress.json"), results);
            PracticeStore.MergeShared(folder, state.history);
            SetCloudStatus(CloudText("অগ্রগতি সিঙ্ক হয়েছে।", "Progress synced."));
        }
        catch (OperationCanceledException) { }
        catch (Exception e) { if (!IsDisposed) SetCloudStatus(e.Message); }
    }
    /// <summary>
    /// `--connect-cloud`: the browser step and the polling of ConnectCloudAsync without a window.
    /// Guest progress is not uploaded here; that needs the window's consent.
    /// </summary>
    static async Task ConnectCloudCommandAsync(string[] args) {
        using (var sync = new NativeCloudSync(UserDataDirectory)) {
            DesktopLogin pending = await sync.BeginLoginAsync(CancellationToken.None);
            Console.WriteLine("Check code: " + pending.code);
            OpenExternal(pending.authorizeUrl);
            CloudLink saved = null;
            while (saved == null) {
                await Task.Delay(Math.Max(2, pending.pollInterval) * 1000);
                saved = await sync.PollLoginAsync(pending, CancellationToken.None);
            }
            Console.WriteLine("Connected: " + saved.email);
        }
    }
    /// <summary>
    /// Commits the typing trace of an attempt that began an online assessment, once. The service's
    /// recomputed history row replaces the local one; its result counts for the course only for an
    /// ordinary lesson with a sufficient sample, as in Finish. A failure leaves the local attempt as it was.
    /// </summary>
    async void VerifyNativeAssessment(Result r) {
        if (testing || cloud == null || cloud.CurrentLink == null || assessmentTrace == null || assessmentProof == null) return;
        NativeAssessmentTrace trace = assessmentTrace; Task<CloudAssessmentProof> proof = assessmentProof;
        assessmentTrace = null; assessmentProof = null;
        long elapsed = watch.ElapsedMilliseconds; int? keys = physicalKeys; int epoch = cloudEpoch;
        try {
            CloudAssessmentReceipt receipt = await cloud.CommitAssessmentAsync(await proof, r.attemptHistoryId, trace, elapsed, keys, cloudLifetime.Token);
            if (IsDisposed || epoch != cloudEpoch) return;
            PracticeStore.MergeShared(dataDir, new[] { receipt.history });
            if (receipt.kind == "lesson" && receipt.result.sufficientSample == true) { results = ProgressStore.Merge(results, new Dictionary<string, Result> { { receipt.lessonId, receipt.result } }); Save(); }
            foreach (LessonResultView view in OwnedForms.OfType<LessonResultView>()) view.ApplyServerResult(receipt.result);
            RequestCloudSync();
        }
        catch { if (!IsDisposed) SetCloudStatus(CloudText("এই চেষ্টার ফল এই পিসিতে সংরক্ষিত আছে; অনলাইনে যাচাই করা যায়নি।", "This attempt stays saved on this PC; the service could not check it.")); }
    }
    /// <summary>
    /// Opens an address with the system's handler. Mono's shell execute never reaches xdg-open, so
    /// there xdg-open is started directly.
    /// </summary>
    static void OpenExternal(string target) {
        try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); }
        catch (Win32Exception) { Process.Start(new ProcessStartInfo("xdg-open", "\"" + target + "\"") { UseShellExecute = false }); }
    }
}
