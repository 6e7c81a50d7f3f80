/*
 * Builds the coaching dashboard from saved practice history for the current mode and runs the
 * three-step daily plan. BeginDaily starts the first unpassed course lesson. AdvanceDaily then
 * moves dailyStage from 0 to an adaptive weak-key lesson at 1, a one-minute planned speed test at
 * 2, and back to the dashboard with dailyStage reset to -1. AggregateWeak sums per-key miss counts
 * from recent sessions and feeds both the suggested keys and AdaptiveLesson's word choice. Saved
 * sessions fall back to a pending folder that RetryPractice replays, and VerifyCoachUI walks the
 * whole plan on a test instance and writes a pass or failure report.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using System.Web.Script.Serialization;
using System.Collections.Generic;

public partial class Studio : Form {
    /// <summary>
    /// Rebuilds the page from scratch on every call. The language buttons change mode and call
    /// CoachDashboard to redraw, so every figure below is filtered to the current mode.
    /// </summary>
    void LegacyCoachDashboard() {
        var rows = History();
        var page = Stack();
        int width = Math.Max(650, content.ClientSize.Width - 85);
        page.Width = width;
        // Hero height applies a 1672 by 941 aspect to 60% of the width, with a 320 floor; at width
        // 1000 that is 1000*0.6*941/1672 ≈ 337.
        var hero = new HomeHeroPanel { Width = width, Height = Math.Max(320, (int)(width*0.6*941/1672.0)), Margin = new Padding(0,0,0,12) };
        // The text column covers the right part of the hero from 62% of the width, with a
        // transparent background so the hero drawing shows through.
        var heroText = new FlowLayoutPanel {
            Location = new Point((int)(width*0.62), 22), Width = (int)(width*0.35), Height = hero.Height - 35,
            BackColor = Color.Transparent, FlowDirection = FlowDirection.TopDown, WrapContents = false
        };
        var title = Label("আজ একটু এগিয়ে যাও।", 25, Color.FromArgb(255,248,232));
        // A zero height in MaximumSize lets the label wrap onto extra lines at the column width
        // instead of widening.
        title.MaximumSize = new Size(heroText.Width - 12, 0);
        heroText.Controls.Add(title);
        var subtitle = Label("নিজের ছন্দে, প্রতিদিন একটু অগ্রগতি।", 12, Color.FromArgb(255,248,232));
        subtitle.MaximumSize = new Size(heroText.Width - 12, 0);
        heroText.Controls.Add(subtitle);
        foreach(string motivation in new [] { "আজকের ছোট চর্চাই আগামী দিনের আত্মবিশ্বাস।", "আগে নির্ভুলতা, তারপর নিজের গতিতে এগিয়ে যাও।" }) {
            var line = Label(motivation, 11, Color.FromArgb(255,248,232));
            line.MaximumSize = new Size(heroText.Width - 12, 0);
            line.Margin = new Padding(6, 7, 6, 3);
            heroText.Controls.Add(line);
        }
        hero.Controls.Add(heroText);
        page.Controls.Add(hero);
        var languageRow = new FlowLayoutPanel { Width = width, Height = 52 };
        languageRow.Controls.Add(Button("বাংলা Unicode", ()=>{mode="unicode";CoachDashboard();},180));
        languageRow.Controls.Add(Button("English",()=>{mode="english";CoachDashboard();},180));
        page.Controls.Add(languageRow);
        var modeHistory = rows.Where(s=>s.language==mode).ToList();
        DateTime today = PracticeStore.Day(DateTime.UtcNow.ToString("o"));
        // Minutes practised today come from activeSeconds, counting only sessions whose date falls
        // on the same day as now.
        double todayMinutes = modeHistory.Where(s=>PracticeStore.Day(s.date)==today).Sum(s=>s.activeSeconds)/60;
        // Distinct practice days, so several sessions on one day count once for streaks.
        var daySet = new HashSet<DateTime>(modeHistory.Select(s=>PracticeStore.Day(s.date)));
        int streak = 0;
        // Counts back from today, or from yesterday when nothing is logged yet today, so the
        // streak holds until today's practice. Days {Mon, Tue} with today Wed and no session give
        // 2.
        for(DateTime day = daySet.Contains(today)?today:today.AddDays(-1); daySet.Contains(day); day=day.AddDays(-1)) streak++;
        int bestStreak=0,run=0; DateTime? previousDay=null;
        foreach(DateTime day in daySet.OrderBy(d=>d)) {
            // A gap of more than one day resets the run to 1; sorted days Mon, Tue, Thu give a
            // best of 2.
            run = previousDay.HasValue && (day-previousDay.Value).TotalDays==1 ? run+1 : 1;
            bestStreak = Math.Max(bestStreak,run); previousDay = day;
        }
        // True when any single day's sessions total at least 600 active seconds; this drives the
        // ten-minute badge.
        bool tenMinDay = modeHistory.GroupBy(s=>PracticeStore.Day(s.date)).Any(g=>g.Sum(s=>s.activeSeconds)>=600);
        var lessonCard = CoachCard(width);
        lessonCard.Controls.Add(Label("আজকের অনুশীলন",22,mint));
        // Whole minutes are shown against the 10-minute target, floored so 9.9 shows as 9.
        lessonCard.Controls.Add(Label(Math.Floor(todayMinutes)+ " / 10 মিনিট · " + streak + " দিনের ধারাবাহিকতা",16,null));
        lessonCard.Controls.Add(Label("একটি লেসন, দুর্বল অক্ষরের চর্চা ও ছোট পরীক্ষা।",11,null));
        lessonCard.Controls.Add(Button("অনুশীলন শুরু →", BeginDaily, 260));
        page.Controls.Add(lessonCard);
        // Weekly progress section
        var chartCard = CoachCard(width);
        chartCard.Controls.Add(Label("গত সাত দিনের অগ্রগতি",19,null));
        chartCard.Controls.Add(new ProgressChart(modeHistory,Math.Max(570,width-50)));
        // The chart is still added for an empty list, and this hint explains the blank chart.
        if (modeHistory.Count==0) chartCard.Controls.Add(Label("প্রথম অনুশীলনের পর তোমার গ্রাফ এখানে দেখা যাবে।",11,null));
        page.Controls.Add(chartCard);
        var speedCard = CoachCard(width);
        speedCard.Controls.Add(Label("নিজের গতি যাচাই করো",19,null));
        speedCard.Controls.Add(Label("১, ৩ বা ৫ মিনিটের পরীক্ষা। লক্ষ্য ২৫ WPM ও ৯৫% নির্ভুলতা।",11,null));
        var durations = new FlowLayoutPanel { Width=width-50, Height=50 };
        // duration is copied inside the loop so each button's lambda captures its own seconds
        // value.
        foreach(int min in new [] {1,3,5}) { int duration=min*60; durations.Controls.Add(Button(min +" মিনিট",()=>StartSpeedTest(duration),150)); }
        speedCard.Controls.Add(durations);
        // Max throws on an empty sequence, so zero is used when there are no sessions.
        int bestWpm=modeHistory.Count==0?0:modeHistory.Max(s=>s.wpm);
        speedCard.Controls.Add(Label("সেরা WPM: "+bestWpm+" · পরীক্ষা: "+modeHistory.Count(s=>s.kind=="test"),15,mint));
        page.Controls.Add(speedCard);
        var weak = AggregateWeak(modeHistory);
        var reviewCard = CoachCard(width);
        reviewCard.Controls.Add(Label("যে অক্ষরে আরও চর্চা দরকার",19,null));
        if (weak.Count==0) reviewCard.Controls.Add(Label("অনুশীলনের ভুলগুলো দেখে এখানে পরামর্শ দেওয়া হবে।",11,null));
        else {
            var weakRow = new FlowLayoutPanel { Width=width-50, Height=62 };
            // At most the eight most-missed keys are shown. The Tag marks these legend labels to
            // be left out of UI translation.
            foreach(var kv in weak.OrderByDescending(k=>k.Value).Take(8)) { var badge = Label(BengaliKeys.Legend(kv.Key),24,Color.SaddleBrown); badge.Tag="no-ui-translation"; weakRow.Controls.Add(badge); }
            reviewCard.Controls.Add(weakRow);
        }
        // Setting dailyStage to -1 starts this drill outside the daily plan.
        reviewCard.Controls.Add(Button("দুর্বল অক্ষরের চর্চা",()=>{dailyStage=-1; Start(0,AdaptiveLesson(),false);},270));
        page.Controls.Add(reviewCard);
        // Badges
        var badges = CoachCard(width);
        badges.Controls.Add(Label("তোমার অর্জন",19,null));
        var badgeRow = new FlowLayoutPanel { Width=width-40, Height=170, WrapContents=false };
        string[] labels = { "প্রথম অনুশীলন", "তিন দিনের ছন্দ", "দশ মিনিটের চর্চা", "৯৮% নির্ভুলতা", "২৫ WPM অর্জন" };
        string[] symbols={"✦","♧","◷","◎","★"};
        // Entries in met line up with labels and symbols by index. The speed badge needs a test
        // outside the plan's drill scope with at least 25 WPM and 95% accuracy, the target shown
        // on the speed card.
        bool[] met={modeHistory.Count>0,bestStreak>=3,tenMinDay,modeHistory.Any(s=>s.accuracy>=98),modeHistory.Any(s=>s.kind=="test" && s.scope!="drill" && s.wpm>=25 && s.accuracy>=95)};
        for(int i=0;i<5;i++) {
            var card=new Panel{Width=(width-90)/5,Height=150,Margin=new Padding(4),BackColor=met[i]?Color.FromArgb(255,241,199):Color.FromArgb(237,243,233), AccessibleName="badge-"+i};
            var sym=new Label{Text=symbols[i],Dock=DockStyle.Top,Height=76,TextAlign=ContentAlignment.MiddleCenter,ForeColor=met[i]?Color.FromArgb(135,95,27):mint,Font=new Font("Segoe UI",29,FontStyle.Bold)};
            var txt=new Label{Text=labels[i],Dock=DockStyle.Fill,TextAlign=ContentAlignment.MiddleCenter,ForeColor=ink,Font=new Font("Nirmala UI",11,FontStyle.Bold)};
            // Adding the Fill label before the Top symbol makes it dock last, so it takes only the
            // space left under the symbol.
            card.Controls.Add(txt); card.Controls.Add(sym); badgeRow.Controls.Add(card);
        }
        badges.Controls.Add(badgeRow);
        badges.Controls.Add(Label("একদিন বাদ পড়লেও আগের অর্জন হারাবে না।",11,null));
        page.Controls.Add(badges);
    }
    FlowLayoutPanel CoachCard(int width) {
        // Equal minimum and maximum widths with AutoSize let the card grow only in height to fit
        // its stacked children.
        var card=new FlowLayoutPanel{Width=width,MinimumSize=new Size(width,0),AutoSize=true,MaximumSize=new Size(width,0),FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.FromArgb(255,253,244),Padding=new Padding(20),Margin=new Padding(0,10,0,10)};
        // Labels added later are capped to the card's inner width, at least 250 pixels, so long
        // text wraps inside the card.
        card.ControlAdded+=(s,e)=>{if(e.Control is Label) ((Label)e.Control).MaximumSize=new Size(Math.Max(250,width-45),0);};
        return card;
    }
    /// <summary>
    /// Sums miss counts per key over the last 25 sessions of the list and skips sessions without
    /// weak data. Two sessions with a:2 and a:3 give a:5.
    /// </summary>
    Dictionary<string,int> AggregateWeak(List<PracticeSession> rows) {
        var result = new Dictionary<string,int>();
        foreach(var s in rows.Skip(Math.Max(0,rows.Count-25))) if (s.weak!=null) foreach(var kv in s.weak) { if(!result.ContainsKey(kv.Key)) result[kv.Key]=0; result[kv.Key]+=kv.Value; }
        return result;
    }
    Lesson AdaptiveLesson() {
        var weak = AggregateWeak(History().Where(s=>s.language==mode).ToList()).Keys.ToArray();
        // Finds the first lesson not yet passed; the result is -1 when all are passed and is
        // clamped to 0 below.
        int eligibleMax = Array.FindIndex(courses[mode], l => !results.ContainsKey(l.id) || !results[l.id].passed);
        if (eligibleMax < 0) eligibleMax = 0;
        // Words come from every lesson up to and including that one, so the drill uses only
        // material the learner has reached.
        string source = string.Join(" ", courses[mode].Take(eligibleMax+1).Select(l=>l.text).ToArray());
        // Keeps up to 60 distinct words containing any weak key; when none match, the lesson's own
        // text is used.
        var words = source.Split(new[]{' ','\n','\r'},StringSplitOptions.RemoveEmptyEntries).Where(w=>weak.Any(k=>w.Contains(k))).Distinct().Take(60).ToArray();
        string text = words.Length>0 ? string.Join(" ",words) : courses[mode][eligibleMax].text;
        while(text.Length<600) text += " " + text;
        return new Lesson{id="daily-review",title="আজকের দুর্বল অক্ষরের চর্চা",text=text,target=0,accuracy=95,number=eligibleMax+1,source="নিজের ভুলের ভিত্তিতে তৈরি"};
    }
    void BeginDaily() {
        dailyStage = 0;
        // Uses the same first-unpassed search as AdaptiveLesson; when every lesson is passed the
        // plan starts at lesson 0.
        int next = Array.FindIndex(courses[mode], l=>!results.ContainsKey(l.id) || !results[l.id].passed);
        dailyLesson = next < 0 ? 0 : next; Start(dailyLesson,null,false);
    }
    void AdvanceDaily() {
        // Each call moves one stage forward. A call while dailyStage is -1 makes it 0, which falls
        // to the final branch and returns to the dashboard.
        dailyStage++;
        if (dailyStage==1) Start(0,AdaptiveLesson(),false);
        else if (dailyStage==2) StartSpeedTest(60,true);
        else { dailyStage=-1; CoachDashboard(); }
    }
    void LegacyStartSpeedTest(int seconds,bool planned=false) {
        // Unplanned tests clear the daily stage so that finishing them does not continue the plan.
        if(!planned) dailyStage=-1;
        var source = courses[mode][planned?dailyLesson:599];
        // The passage is the source lesson's text repeated five times; planned tests take it from
        // the daily lesson.
        Start(599,new Lesson{id="speed-test",number=600,title="টাইপিং গতি পরীক্ষা",text=string.Join(" ",Enumerable.Repeat(source.text,5).ToArray()),target=25,accuracy=95,source="ব্যক্তিগত গতি পরীক্ষা"},false);
        // The clock shows whole minutes only, so 180 seconds displays as 3:00.
        speedTesting=true; testSeconds=seconds; feedback.Text="প্রথম অক্ষর টাইপ করলে সময় শুরু হবে।"; time.Text=(seconds/60)+":00";
    }
    void LegacySavePractice(Result result) {
        // No session is written while testing is set.
        if(testing) return;
        // scope is drill only for a speed test inside the daily plan, which keeps planned
        // mini-tests out of the speed badge. activeSeconds is capped at the stopwatch's elapsed
        // time.
        var item=new PracticeSession{id=practiceSessionId,language=mode,kind=speedTesting?"test":(reviewing?"review":"lesson"),scope=(speedTesting && dailyStage>=0)?"drill":"passage",wpm=result.wpm,accuracy=result.accuracy,seconds=watch.Elapsed.TotalSeconds,activeSeconds=Math.Min(watch.Elapsed.TotalSeconds,activePractice),date=DateTime.UtcNow.ToString("o"),weak=weakKeys.ToDictionary(k=>k.Key.ToString(),k=>k.Value)};
        try { PracticeStore.Append(dataDir,item); RequestCloudSync(); }
        catch {
            // If the append or sync throws, the session is written to history-pending as its own
            // JSON file named by id. Failures here are swallowed.
            try { Directory.CreateDirectory(Path.Combine(dataDir,"history-pending")); File.WriteAllText(Path.Combine(dataDir,"history-pending",item.id+".json"),json.Serialize(item)); } catch {}
        }
    }
    /// <summary>
    /// Each pending file is replayed into the store and deleted only after Append succeeds, so a
    /// file that fails stays for the next retry.
    /// </summary>
    void RetryPractice(){string dir=Path.Combine(dataDir,"history-pending");if(!Directory.Exists(dir))return;foreach(string f in Directory.GetFiles(dir,"*.json"))try{var s=json.Deserialize<PracticeSession>(File.ReadAllText(f));PracticeStore.Append(dataDir,s);File.Delete(f);}catch{}}

    /// <summary>
    /// Uses a Studio created with true and drives the daily plan by filling entry text and calling
    /// NextLesson. After each step it checks dailyStage, reviewing, speedTesting and testSeconds.
    /// Any failed check throws, and the exception text is written instead of the pass report.
    /// </summary>
    static void VerifyCoachUI() {
        string output = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TypeMasterBD","Data","coach-ui-verification.txt");
        Directory.CreateDirectory(Path.GetDirectoryName(output));
        try {
            using(var app = new Studio(true)) {
                app.Show(); Application.DoEvents();
                if(!Descendants(app.content).OfType<Button>().Any(b=>b.Text.Contains("Start")||b.Text.Contains("শুরু"))) throw new Exception("Empty dashboard start action missing");
                app.BeginDaily(); if(app.dailyStage!=0 || app.reviewing) throw new Exception("Daily lesson stage");
                app.entry.Text=app.current.text; if(!app.done) throw new Exception("Daily lesson did not complete");
                app.NextLesson(); if(app.dailyStage!=1 || !app.reviewing) throw new Exception("Adaptive review stage");
                app.entry.Text=app.current.text; app.NextLesson(); if(app.dailyStage!=2 || !app.speedTesting || app.testSeconds!=60) throw new Exception("Daily mini-test stage");
                // Shortens the timer to one second and types one character to start it. The loop
                // then pumps events for up to 2.5 seconds while waiting for the test to end.
                app.testSeconds=1; app.entry.Text="x"; var clock=Stopwatch.StartNew();
                while(!app.done && clock.ElapsedMilliseconds<2500){Application.DoEvents();System.Threading.Thread.Sleep(10);}
                if(!app.done || !app.entry.ReadOnly) throw new Exception("Timed test did not stop");
                app.NextLesson(); if(app.dailyStage!=-1 || !app.header.Visible) throw new Exception("Daily completion return");
                app.mode="unicode"; app.StartSpeedTest(1);
                // Sends physical J and F keys in unicode mode and expects the mapped Bengali text.
                app.entry.TypePhysical(Keys.J); app.entry.TypePhysical(Keys.F); if(app.entry.Text!="কা") throw new Exception("Timed Unicode input");
                clock.Restart(); while(!app.done && clock.ElapsedMilliseconds<2500){Application.DoEvents();System.Threading.Thread.Sleep(10);}
                if(!app.done) throw new Exception("Bengali timed test did not stop"); app.NextLesson();
                // Saves a screenshot of the window next to the report file.
                using(var bmp = new Bitmap(app.Width,app.Height)) { app.DrawToBitmap(bmp,new Rectangle(0,0,app.Width,app.Height)); bmp.Save(Path.Combine(Path.GetDirectoryName(output),"coach-native-preview.png")); }
            }
            File.WriteAllText(output,"PASS: native dashboard, chart, daily lesson → adaptive review → timed drill → dashboard pipeline; real timer stops and read-only input; Bengali J,F input during timed test; test-only data paths; no installation or real progress changes.");
        } catch(Exception ex) { File.WriteAllText(output,ex.ToString()); }
    }
    /// <summary>
    /// Returns English only when the UI language is exactly en; any other value gets Bengali.
    /// </summary>
    static string LX(string bn, string en) { return Ui.Language=="en" ? en : bn; }
    static string LessonKind(Lesson lesson) {
        // Review lessons append the number of the lesson they revisit; any other type gives an
        // empty string.
        if (lesson.lessonType == "review") return LX("পুনরালোচনা · পাঠ ","Review · Lesson ") + lesson.reviewOf;
        if (lesson.lessonType == "drill") return LX("কী অনুশীলন","Key drill");
        if (lesson.lessonType == "new-passage") return LX("নতুন লেখা","New passage");
        return "";
    }
    string LessonGoal(Lesson lesson) {
        if (lesson.objectives != null) {
            string value;
            // Prefers the objective in the UI language, then falls back to objective and finally
            // title.
            if (lesson.objectives.TryGetValue(Ui.Language=="en" ? "en" : "bn", out value)) return value;
        }
        return lesson.objective ?? lesson.title;
    }
    string LessonTime(Lesson lesson) {
        // Takes up to nine of the most recent lesson speeds measured with grapheme-v1 and a
        // sufficient sample, sorted ascending for the median.
        int[] speeds = History().Where(row=>row.language==mode && row.kind=="lesson" && row.metricVersion==TypingAssessment.Version && row.sufficientSample==true && row.wpm>0).Reverse().Take(9).Select(row=>row.wpm).OrderBy(speed=>speed).ToArray();
        bool evidence = speeds.Length >= 5;
        // With five or more speeds the median is used: the two indices coincide for an odd count,
        // while six speeds average indices 2 and 3. Otherwise it uses the lesson target, or 8
        // without one, with a floor of 6.
        double modelledWpm = evidence ? (speeds[speeds.Length/2]+speeds[(speeds.Length-1)/2])/2.0 : Math.Max(6,lesson.target>0?lesson.target:8);
        // The value is minutes: graphemes divided by five per word times the modelled WPM, so 400
        // graphemes at 20 WPM gives 4.
        double estimatedMinutes = TypingAssessment.Graphemes(lesson.text).Length / (modelledWpm * 5);
        // The range runs from 80% to 155% of that estimate, with minimums of 1 and 2; an estimate
        // of 4 gives 3–7.
        return Math.Max(1,Math.Floor(estimatedMinutes*0.8)) + "–" + Math.Max(2,Math.Ceiling(estimatedMinutes*1.55)) + LX(" মিনিটের মতো", " min estimate") + (evidence ? LX(" (সাম্প্রতিক পাঠের গতি ধরে)", " (based on recent lessons)") : LX(" (পাঠের লক্ষ্য ধরে, সময় বদলাতে পারে)", " (based on the lesson goal, time may vary)"));
    }
    int? ComparableLessonSpeed(Result result) {
        // Reviews and results without a content version have no comparable speed.
        if (reviewing || string.IsNullOrEmpty(result.contentVersion)) return null;
        // Counts only sufficient-sample attempts at this lesson with the same content and metric
        // versions, excluding the current attempt's history row by id.
        var values = History().Where(row=>row.kind=="lesson" && row.lessonId==current.id && row.id!=result.attemptHistoryId && row.contentVersion==result.contentVersion && row.metricVersion==result.metricVersion && row.sufficientSample==true).Select(row=>row.wpm).ToList();
        if (previousBest != null && previousBest.attemptHistoryId != result.attemptHistoryId && previousBest.contentVersion == result.contentVersion && previousBest.metricVersion == result.metricVersion && previousBest.sufficientSample == true) values.Add(previousBest.wpm);
        // Returns the highest qualifying speed, or null when none qualify.
        return values.Count > 0 ? values.Max() : (int?)null;
    }
}
