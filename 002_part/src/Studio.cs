/*
 * Picks what the program runs from its first command-line argument: a command-line verification or
 * demo, the standalone balloon game, or the normal tutor window. Only args[0] is checked, and any
 * argument not recognised falls through to the normal window. The fields hold state that the rest
 * of the class shares. That covers the live typing session (stopwatch, position, mistakes,
 * weak-key counts), results keyed by string, catalog paging and filters, focus-drill controls, and
 * cloud-sync status with its cancellation sources.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

public partial class Studio : Form {
    /// <summary>
    /// The marker file beside the executable is checked again on every read rather than cached, so
    /// adding or removing it changes the answer without a restart.
    /// </summary>
    internal static bool IsPublicRelease { get { return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "public-release.flag")); } }
    /// <summary>
    /// The folder name under local application data depends on that flag, so the two release
    /// flavors keep their data apart.
    /// </summary>
    internal static string UserDataDirectory { get { return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), IsPublicRelease ? "TypovelleFree" : "TypeMasterBD", "Data"); } }
    const string FocusedDrillId = "focused-drill";
    const string PrivatePracticeId = "custom-text";
    Result previousBest; Color bg=Color.FromArgb(240,248,239), surface=Color.White, teal=Color.FromArgb(35,112,100), mint=Color.FromArgb(17,99,55), red=Color.FromArgb(176,24,37), ink=Color.FromArgb(23,43,54), muted=Color.FromArgb(53,70,81);
    Dictionary<string, Lesson[]> courses;
    Dictionary<string, Result> results;
    JavaScriptSerializer json = new JavaScriptSerializer();
    string mode = "english";
    string dataDir;
    Panel content;
    Panel header;
    FlowLayoutPanel navigation;
    float lessonFont;
    FocusPassage passage;
    GameInput entry;
    Label speed; Label accuracy; Label errors; Label time; Label feedback; Label keyHint;
    LessonProgress progress = new LessonProgress();
    Keyboard keyboard;
    Stopwatch watch = new Stopwatch();
    /// <summary>
    /// A Windows Forms timer raises Tick on the UI thread; the constructor sets it to 200 ms.
    /// </summary>
    Timer timer = new Timer { Interval = 1000 };
    Lesson current; Result completedAttempt; string recoveryNotice;
    string previous; int attempts; int mistakes; int index;
    bool done; bool loading;
    bool testing;
    bool reviewing;
    Dictionary<char,int> weakKeys = new Dictionary<char,int>();
    PolyphonicWave click;
    PolyphonicWave error;
    MemoryStream clickStream;
    MemoryStream errorStream;
    bool settingsVisible;
    string settingsSection = "language";
    int dailyStage = -1;
    int dailyLesson;
    int testSeconds;
    bool speedTesting;
    bool finishingTest;
    string practiceSessionId;
    double activePractice;
    double lastKeyAt;
    TypingMetrics completedMetrics;
    PracticeSession lastPracticeSession;
    int? physicalKeys;
    int catalogPage;
    int catalogChapter;
    string catalogQuery = "";
    string catalogStatus = "all";
    readonly Dictionary<string, NativeKeyCounts> nativeKeySamples = new Dictionary<string, NativeKeyCounts>();
    readonly Dictionary<string, int> nativeWeakClusters = new Dictionary<string, int>();
    string nativeSampleDirectory = "";
    string nativeSampleLanguage = "";
    long nativeSampleTime;
    LessonFocusOptions focusOptions = new LessonFocusOptions();
    TableLayoutPanel focusGrid;
    ToolTip focusTips;
    ContextMenuStrip focusMenu;
    FlowLayoutPanel focusStats;
    Button focusRecovery;
    NativeAssessmentTrace assessmentTrace;
    Task<CloudAssessmentProof> assessmentProof;
    string assessmentBaseLessonId = "";
    NativeCloudSync cloud;
    string cloudRoot;
    string cloudStatus = "";
    int cloudEpoch;
    bool cloudBusy;
    Timer cloudTimer;
    CancellationTokenSource cloudLifetime = new CancellationTokenSource();
    CancellationTokenSource cloudLogin;

    /// <summary>
    /// Binds the Win32 SendMessageW call under its own name. That call delivers a window message
    /// synchronously and returns the handler's result.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SendMessageW")]
    static extern IntPtr AuditSendMessage(IntPtr handle, int message, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Windows Forms needs a single-threaded apartment; without it, common dialogs and the
    /// clipboard can fail.
    /// </summary>
    [STAThread]
    public static void Main(string[] args) {
        // This check runs before visual styles are enabled, so the self-test runs without them;
        // every other path below turns them on first.
        if (args.Length > 0 && args[0] == "--self-test") { SelfTest(); return; }
        Application.EnableVisualStyles();
        // This call must come before any window is created, or it throws.
        Application.SetCompatibleTextRenderingDefault(false);
        if (args.Length > 0 && args[0] == "--verify-cloud-sync") { VerifyCloudSync(); return; }
        if (args.Length > 0 && args[0] == "--connect-cloud") { ConnectCloudCommand(args); return; }
        if (args.Length > 0 && args[0] == "--verify-audit-ui") { VerifyAuditUI(); return; }
        if (args.Length > 0 && args[0] == "--verify-focus-ui") { VerifyFocusUI(); return; }
        if (args.Length > 0 && args[0] == "--demo-typing-result") { DemoTypingResult(); return; }
        if (args.Length > 0 && args[0] == "--verify-typing-ui") { VerifyTypingUI(); return; }
        if (args.Length > 0 && args[0] == "--verify-navigation-ui") { VerifyNavigationUI(); return; }
        if (args.Length > 0 && args[0] == "--verify-theme-ui") { VerifyThemeUI(); return; }
        if (args.Length > 0 && args[0] == "--verify-coach-ui") { VerifyCoachUI(); return; }
        // Unlike --verify-audit-ui, a failure here is caught and its full text is written to a
        // file in the TypeMasterBD data folder, created if missing, whatever the release flavor; the
        // process then ends normally.
        if (args.Length > 0 && args[0] == "--verify-ui") { try { VerifyAuditUI(); } catch (Exception exception) { string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "TypeMasterBD", "Data"); Directory.CreateDirectory(folder); File.WriteAllText(Path.Combine(folder, "ui-verification.txt"), exception.ToString()); } return; }
        if (args.Length > 0 && args[0] == "--open-game") {
            // The game becomes the only window, and no Studio is created on this path.
            Application.Run(new BalloonGame(false, "fj", 5));
            return;
        }
        Studio app = new Studio(false);
        if (args.Length > 0) {
            if (args[0] == "--open-lesson" || args[0] == "--open-bengali") {
                // The if covers only the mode assignment; Start runs for both flags, so the mode
                // must be set first for Start to see it.
                if (args[0] == "--open-bengali") app.mode = "unicode"; app.Start(0, null, false, 0);
                // Focus waits for Shown because a control cannot take focus before its form is
                // visible.
                app.Shown += delegate { app.entry.Focus(); };
            }
        }
        // This runs before the message loop starts, so the window first appears showing settings.
        if (args.Length > 0 && args[0] == "--open-settings") app.Settings();
        // Blocks until the main form closes, which ends the program.
        Application.Run(app);
    }
}
