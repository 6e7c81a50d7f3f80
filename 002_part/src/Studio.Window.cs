/*
 * Runs the typing tutor's main window. The constructor loads settings, the lesson catalog, saved
 * progress and the click and error sounds, then builds a header bar above a scrolling content
 * panel that every screen rebuilds. Each screen gets a fresh page from Stack, which ends any
 * running lesson and disposes the old controls first. Start switches into a lesson by hiding the
 * header and resetting the per-attempt state. Input then runs on each edit: it normalizes the
 * typed text, counts additions and removals against the lesson, drives the stopwatch, repaints the
 * feedback and calls Finish once the typed length reaches the lesson length.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Media;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Reflection;
using System.Diagnostics;

public partial class Studio : Form {
 /// <summary>
 /// testMode skips loading settings, cloud setup, saving on close and the system theme hook, and it
 /// writes to a throwaway data folder.
 /// </summary>
 public Studio(bool testMode=false){
  testing=testMode;
  Icon=Icon.ExtractAssociatedIcon(Application.ExecutablePath);
  Text="Typovelle — Focus Studio "+typeof(Studio).Assembly.GetName().Version.ToString(3)+" • 1200 Lessons";
  Size=new Size(1240,900);MinimumSize=new Size(800,600);WindowState=FormWindowState.Maximized;StartPosition=FormStartPosition.CenterScreen;BackColor=bg;ForeColor=ink;
  Font=new Font("Nirmala UI",10,FontStyle.Bold);AutoScaleMode=AutoScaleMode.Dpi;
  if(!testing) Ui.Load();
  lessonFont=Ui.FontSize;
  // The limit is raised above the serializer's default so the full 1,200-lesson catalog
  // deserializes. A missing or malformed lessons.json throws out of the constructor.
  json.MaxJsonLength=10000000;
  courses=json.Deserialize<System.Collections.Generic.Dictionary<string,Lesson[]>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"lessons.json"),Encoding.UTF8));
  dataDir=UserDataDirectory;
  // Each test run gets its own Tests/<guid> folder, so runs never share progress files.
  if(testing)dataDir=Path.Combine(dataDir,"Tests",Guid.NewGuid().ToString("N"));
  Directory.CreateDirectory(dataDir);
  if(!testing) InitializeCloudProfile();
  // Load can fill recoveryNotice; OldHome shows it in red when it is non-empty.
  results=ProgressStore.Load(Path.Combine(dataDir,"progress.json"),out recoveryNotice);
  clickStream=AudioStream(false);errorStream=AudioStream(true);
  click=new PolyphonicWave(clickStream);error=new PolyphonicWave(errorStream);click.Load();error.Load();
  header=new Panel(){Dock=DockStyle.Top,Height=60,BackColor=Color.FromArgb(28,66,62)};
  Panel brand=new Panel(){Dock=DockStyle.Left,Width=285,BackColor=header.BackColor};
  Label title=new Label(){Text="Typovelle",Dock=DockStyle.Fill,ForeColor=Color.White,Font=new Font("Segoe UI",19,FontStyle.Bold),TextAlign=ContentAlignment.MiddleLeft,Padding=new Padding(62,0,0,0)};brand.Controls.Add(title);
  navigation=new FlowLayoutPanel(){Dock=DockStyle.Fill,FlowDirection=FlowDirection.LeftToRight,WrapContents=false,AutoScroll=true,Padding=new Padding(8,9,0,0),BackColor=header.BackColor};
  // Wraps the Button helper and restyles it flat on the header colour before adding it to the
  // navigation strip.
  Action<string,Action,int> navigationButton=(caption,action,width)=>{
   Button navigationAction=Button(caption,action,width);navigationAction.BackColor=header.BackColor;navigationAction.ForeColor=Color.White;navigationAction.FlatAppearance.BorderSize=0;navigationAction.FlatAppearance.MouseOverBackColor=Color.FromArgb(60,78,91);navigation.Controls.Add(navigationAction);
  };
  navigationButton("⚙ সেটিংস",()=>Settings(),125);
  navigationButton("হোম",()=>CoachDashboard(),70);
  navigationButton("সব লেসন",()=>AllLibrary(),105);
  navigationButton("English",()=>{mode="english";Library();},100);
  navigationButton("বাংলা Unicode",()=>{mode="unicode";Library();},135);
  navigationButton("বেলুন গেম",()=>Game(0),115);
  navigationButton("টাইপিংয়ের অনুপ্রেরণা",()=>Motivation(),205);
  navigationButton("ওয়েবসাইট",()=>{try{OpenExternal("https://focus-typing.example/");}catch(Exception x){MessageBox.Show(x.Message);}},110);
  // The Fill-docked strip is added before the Left-docked brand panel, so the strip takes only the
  // width the brand leaves; content and header follow the same pattern.
  header.Controls.Add(navigation);header.Controls.Add(brand);
  string iconPath=Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"app-icon.png");
  if(File.Exists(iconPath))
  {
   // The using block disposes the loaded file image once it has been copied into a 44×44 Bitmap,
   // so the file is not kept open.
   using(Image logo=Image.FromFile(iconPath)) title.Image=new Bitmap(logo,new Size(44,44));
   title.ImageAlign=ContentAlignment.MiddleLeft;title.TextAlign=ContentAlignment.MiddleRight;title.Padding=new Padding(8,0,10,0);
  }
  content=new Panel(){Dock=DockStyle.Fill,Padding=new Padding(30),AutoScroll=true,BackColor=bg};
  // Gives each visible JourneyRow a depth value from its centre's distance to the panel centre,
  // divided by the panel height. Example: height 800, row top 100 and height 200 gives
  // (200−400)/800 = −0.25. Math.Max(1,…) prevents division by zero on a collapsed panel.
  content.Scroll+=delegate{
   foreach(JourneyRow row in Descendants(content).OfType<JourneyRow>()) {
    Rectangle b=content.RectangleToClient(row.RectangleToScreen(row.ClientRectangle));
    if(b.IntersectsWith(content.ClientRectangle))row.UpdateDepth((float)(b.Top+b.Height/2-content.Height/2)/Math.Max(1,content.Height));
   }};
  Controls.Add(content);Controls.Add(header);
  timer.Interval=200;timer.Tick+=delegate{UpdateMetrics();};
  // Key samples are flushed and progress is saved while the form still exists. FormClosed then
  // disposes the players before their streams.
  FormClosing+=delegate{timer.Stop();SaveNativeKeySamples();if(!testing)Save();};
  FormClosed+=delegate{timer.Dispose();click.Dispose();error.Dispose();clickStream.Dispose();errorStream.Dispose();};
  // Settings are re-read each time the window is activated, and only the parts whose values
  // changed are redone (theme, audio, passage font, UI language).
  Activated+=delegate{
   RefreshShared();
   if(!testing) {
    string oldLanguage=Ui.Language;double oldVolume=Ui.Volume;string oldTheme=Ui.Theme;bool oldDarkNative=NativeTheme.Dark;
    Ui.Load();
    if(oldTheme!=Ui.Theme||oldDarkNative!=NativeTheme.Dark) RefreshAppearance();
    lessonFont=Ui.FontSize;
    if(Ui.Volume!=oldVolume) ReloadAudio();
    if(current!=null&&passage!=null&&!passage.IsDisposed&&passage.Font.Size!=lessonFont) passage.Font=FocusFont();
    if(oldLanguage!=Ui.Language) Ui.Refresh(this);
    // The open settings page is rebuilt so it shows the reloaded values.
    if(settingsVisible) Settings();
   }
  };
  // The first page is built before RefreshAppearance, so the theme is applied to real controls.
  Ui.Attach(this);CoachDashboard();
  RefreshAppearance();
  AttachCloudSync();
  if(!testing){
   // Only acts when the theme follows the system. The change is marshalled with BeginInvoke
   // because SystemEvents can be raised on another thread; InvalidOperationException covers a
   // handle destroyed between the check and the call.
   Microsoft.Win32.UserPreferenceChangedEventHandler onTheme=
    (object sender,Microsoft.Win32.UserPreferenceChangedEventArgs args)=>{
     if(Ui.Theme=="system"&&!IsDisposed&&IsHandleCreated){
      try{BeginInvoke(new Action(RefreshAppearance));}catch(InvalidOperationException){}
     }};
   Microsoft.Win32.SystemEvents.UserPreferenceChanged+=onTheme;
   // SystemEvents is static, so the handler is removed on close or the event would keep
   // referencing this form.
   FormClosed+=(object sender,FormClosedEventArgs args)=>Microsoft.Win32.SystemEvents.UserPreferenceChanged-=onTheme;
  }
 }
 /// <summary>
 /// The null checks cover a constructor that threw before these objects were created.
 /// </summary>
 protected override void Dispose(bool disposing){
  if(disposing){
   if(timer!=null)timer.Dispose();
   if(click!=null)click.Dispose();
   if(error!=null)error.Dispose();
   if(clickStream!=null)clickStream.Dispose();
   if(errorStream!=null)errorStream.Dispose();
  }
  base.Dispose(disposing);
 }
 /// <summary>
 /// Every button is 36 px high; only the width varies, with 150 as the default.
 /// </summary>
 Button Button(string text,Action action,int width=150){
  Button b=new Button(){Text=text,Size=new Size(width,36),FlatStyle=FlatStyle.Flat,BackColor=surface,ForeColor=ink,Cursor=Cursors.Hand,Margin=new Padding(4),Font=new Font("Nirmala UI",10,FontStyle.Bold)};
  b.FlatAppearance.BorderColor=Color.FromArgb(196,213,224);
  b.FlatAppearance.MouseOverBackColor=Color.FromArgb(232,243,252);
  b.Click+=delegate{action();};
  return b;
 }
 Label Label(string text,int size=12,Color? color=null){return new Label(){Text=text,AutoSize=true,ForeColor=color??ink,Font=new Font("Nirmala UI",size,FontStyle.Bold),Margin=new Padding(6,1,6,1)};}
 /// <summary>
 /// Resets page-level state (header shown, padding, settings and daily flags), stops any lesson,
 /// then disposes the old page. The scroll position is reset both before and after the new stack is
 /// added.
 /// </summary>
 FlowLayoutPanel Stack(){content.Name="";content.BackColor=bg;dailyStage=-1;settingsVisible=false;navigation.Visible=true;header.Visible=true;content.Padding=new Padding(30);content.AutoScrollPosition=Point.Empty;Stop();ClearContent();var stack=new FlowLayoutPanel(){Dock=DockStyle.Top,AutoSize=true,FlowDirection=FlowDirection.TopDown,WrapContents=false,Padding=new Padding(5)};content.Controls.Add(stack);content.AutoScrollPosition=Point.Empty;return stack;}
 /// <summary>
 /// Each control is removed and disposed one at a time because removing a control alone does not
 /// free its handle.
 /// </summary>
 void ClearContent() {
  while(content.Controls.Count>0) {
   Control c=content.Controls[0];
   content.Controls.Remove(c);
   c.Dispose();
  }
 }
 /// <summary>
 /// Clearing current makes Input return at once, so no keystroke after this is scored.
 /// </summary>
 void Stop(){SaveNativeKeySamples();timer.Stop();watch.Reset();current=null;}
 void OldHome(){
  RefreshShared();
  content.BackColor=bg;FlowLayoutPanel s=Stack();
  if(recoveryNotice.Length>0)s.Controls.Add(Label(recoveryNotice,11,red));
  s.Controls.Add(Label("A LITTLE PRACTICE. A LITTLE PROGRESS.",10,mint));
  s.Controls.Add(Label("তোমার আঙুলেই অগ্রগতি।",27));
  s.Controls.Add(Label("একটি সুন্দর অভ্যাস। দুই ভাষা। লক্ষ্য ২৫ WPM।",13,muted));
  // Counts passed lessons and the best WPM across both courses; the local done hides the field of
  // the same name.
  int done=0,best=0;foreach(Lesson[] cs in courses.Values)foreach(Lesson l in cs) {if(results.ContainsKey(l.id)) {if(results[l.id].passed)done++;best=Math.Max(best,results[l.id].wpm);}}
  int chapter=0;string title="তোমার শেখার নতুন পৃথিবী";string desc="দুই ভাষা · ছয়টি পরিবেশ · লক্ষ্য 25 WPM";{int w=Math.Max(650,content.ClientSize.Width-80);WorldBanner banner=new WorldBanner(chapter,title,desc,w);s.Controls.Add(banner);s.Controls.Add(Label("সম্পন্ন: "+done+" / 1200     |     সেরা: "+best+" WPM     |     লক্ষ্য: 25 WPM",15,mint));}
  s.Controls.Add(Button("English চালিয়ে যাও →",()=>ContinueCourse("english"),300));
  s.Controls.Add(Button("বাংলা চালিয়ে যাও →",()=>ContinueCourse("unicode"),300));
  s.Controls.Add(Button("English কোর্স শুরু →",()=>{mode="english";Library();},300));
  s.Controls.Add(Button("বাংলা Unicode কোর্স →",()=>{mode="unicode";Library();},300));
  s.Controls.Add(Label("কোনো Chrome, Edge বা ওয়েব সার্ভার লাগে না।\nঅগ্রগতি এই Windows ব্যবহারকারীর কম্পিউটারেই সংরক্ষিত থাকে।",12,muted));
 }
 void LegacyLibrary() {
  RefreshShared();
  FlowLayoutPanel s=Stack();
  using(new PageLayoutScope(content,s)) {
  s.BackColor=bg;content.BackColor=s.BackColor;
  Lesson[] c=courses[mode];
  int count=c.Count(l=>results.ContainsKey(l.id)&&results[l.id].passed);
  int w=Math.Max(650,content.ClientSize.Width-80);
  s.Controls.Add(CatalogButtons(mode));
  s.Controls.Add(new WorldBanner(0,mode=="english"?"English অভিযান":"বাংলা Unicode অভিযান",count+" / "+c.Length+" লেসন · লক্ষ্য 25 WPM · নিজের ছন্দে এগিয়ে চলো",w));
  s.Controls.Add(Label("প্রতি পাঁচটি লেসনের পরে একটি ঐচ্ছিক অক্ষরের গেম।",11,muted));
  // Slot 0 points at the first banner, because index 0 of s holds the catalog row. Later slots are
  // filled by the loop; a slot left null makes its rail button do nothing.
  Control[] chapters=new Control[WorldArt.Names.Length]; chapters[0]=s.Controls[1];
  FlowLayoutPanel rail=new FlowLayoutPanel(){Width=w,Height=86,WrapContents=true,BackColor=s.BackColor};
  for(int r=0;r<WorldArt.Names.Length;r++) { int chapter=r; rail.Controls.Add(Button((r+1)+". "+WorldArt.Names[r],()=>{if(chapters[chapter]!=null)content.ScrollControlIntoView(chapters[chapter]);},175)); }
  s.Controls.Add(rail);
  // Rows hold five lessons each, rounded up: 600 lessons make 120 rows. A banner is added every 20
  // rows, so row 20 heads lessons 101–200, and row/20 stays within 0–5 for six chapters.
  for(int row=0;row<(c.Length+4)/5;row++) {
   if(row>0&&row%20==0) { WorldBanner banner=new WorldBanner(row/20,WorldArt.Names[row/20],"অধ্যায় "+(row/20+1)+" · লেসন "+(row*5+1)+"–"+Math.Min(c.Length,(row+20)*5),w); chapters[row/20]=banner; s.Controls.Add(banner); }
   s.Controls.Add(Label(c[row*5].unitTitle+" · ধাপ "+(row*5+1)+"–"+Math.Min(c.Length,row*5+5),15,ink));
   JourneyRow map=new JourneyRow(){World=row%6,AutoSize=true,Size=new Size(w,1),MaximumSize=new Size(w,0),WrapContents=true};
   for(int i=0;i<5&&row*5+i<c.Length;i++) {
    int n=row*5+i;Lesson l=c[n];Result result;bool done=results.TryGetValue(l.id,out result);
    map.Controls.Add(new CourseTile(n+1,l.title,"",done,done?result.stars:0,()=>Start(n),false));
   }
   // The game tile after each row carries that row's last lesson number; a short final row uses
   // the course length, e.g. 603.
   int checkpoint=Math.Min(c.Length,(row+1)*5);
   map.Controls.Add(new CourseTile(checkpoint,"অক্ষরের বেলুন গেম","◉",false,0,()=>Game(checkpoint),true));
   FitJourney(map,w);s.Controls.Add(map);
  }
  }
 }
 FlowLayoutPanel CatalogButtons(string selected) {
  var row=new FlowLayoutPanel();row.Width=Math.Max(650,content.ClientSize.Width-80);row.Height=48;row.WrapContents=false;row.BackColor=bg;
  string[] codes={"all","unicode","english"}, names={"সব লেসন · ১২০০","বাংলা · ১–৬০০","English · 1–600"};
  for(int i=0;i<codes.Length;i++) {
   string code=codes[i];
   // code is a per-iteration copy, so each button opens its own catalog: "all" goes to AllLibrary,
   // otherwise mode is set first.
   Button b=Button(names[i],()=>{if(code=="all")AllLibrary();else {mode=code;Library();}},200);
   b.AccessibleName=names[i];
   if(selected==code){b.BackColor=Color.FromArgb(22,88,66);b.ForeColor=Color.White;b.Text="✓ "+names[i];}
   row.Controls.Add(b);
  }
  return row;
 }
 void LegacyAllLibrary() {
  RefreshShared();
  FlowLayoutPanel s=Stack();
  using(new PageLayoutScope(content,s)) {
  s.Controls.Add(CatalogButtons("all"));
  s.Controls.Add(Label("সব লেসন · বাংলা ৬০০ + English ৬০০",24));
  // Width of each language column; 120 pairs of five tiles cover lessons 1–600 in each language.
  int half=Math.Max(300,(content.ClientSize.Width-95)/2);
  for(int n=0;n<120;n++) {
   FlowLayoutPanel pair=new FlowLayoutPanel(){Width=half*2+12,Height=170,WrapContents=false,Margin=new Padding(4),BackColor=bg};
   foreach(string language in new[] {"unicode","english"}) {
    string selectedLanguage=language;
    FlowLayoutPanel side=new FlowLayoutPanel(){Width=half,Height=170,FlowDirection=FlowDirection.TopDown,WrapContents=false,Margin=new Padding(3),BackColor=bg};
    side.Controls.Add(Label((language=="unicode"?"বাংলা":"English")+" · "+(n*5+1)+"–"+(n*5+5),12));
    JourneyRow map=new JourneyRow(){World=n%6,Width=half-5,Height=140,WrapContents=false,Padding=new Padding(3,5,3,5)};
    for(int j=0;j<5;j++) {
     int lessonNumber=n*5+j;Lesson l=courses[language][lessonNumber];Result result;bool done=results.TryGetValue(l.id,out result);
     // The tile click sets mode before calling Start, because Start indexes courses[mode]. Tile
     // width example: half 600 gives 586/5−6 = 111 px, never under 48.
     CourseTile tile=new CourseTile(lessonNumber+1,l.title,"",done,done?result.stars:0,()=>{mode=selectedLanguage;Start(lessonNumber);},false){Size=new Size(Math.Max(48,(half-14)/5-6),126),Margin=new Padding(3,0,3,0),Tag=language+"-"+(lessonNumber+1),AccessibleName=(language=="unicode"?"বাংলা":"English")+" লেসন "+(lessonNumber+1)+" · "+l.title};
     map.Controls.Add(tile);
    }
    side.Controls.Add(map);pair.Controls.Add(side);
   }
   s.Controls.Add(pair);
  }
  }
 }
 void FitJourney(JourneyRow row,int width) {
  row.AutoSize=false;row.Width=width;
  // Columns are (width−32)/128, clamped to 1–6, and the leftover space is spread as the gap.
  // Example: width 800 gives 6 columns and gap max(12,(768−696)/5) = 14. Top margins alternate 2
  // and 12 for a zigzag, and each line's first tile has no left margin.
  int columns=Math.Max(1,Math.Min(6,(width-32)/128)),gap=columns>1?Math.Max(12,(width-32-columns*116)/(columns-1)):0;
  for(int i=0;i<row.Controls.Count;i++) { Control c=row.Controls[i]; c.Margin=new Padding(i%columns==0?0:gap,i%2==0?2:12,0,i%2==0?12:2); }
  // 28 px plus 142 per tile line; five lessons plus the game tile in 6 columns fit on one line,
  // giving 170.
  row.Height=28+142*((row.Controls.Count+columns-1)/columns);
 }
 void Library() { RenderLearningCatalog(false); }
 void AllLibrary() { RenderLearningCatalog(true); }
 /// <summary>
 /// n indexes courses[mode] unless custom is given; a custom lesson that is not timed counts as a
 /// review.
 /// </summary>
 void Start(int n,Lesson custom=null,bool timed=false,int duration=0) {
  speedTesting=timed;testSeconds=timed?duration:0;completedMetrics=null;
  lastPracticeSession=null;physicalKeys=0;finishingTest=false;activePractice=lastKeyAt=0;practiceSessionId=Guid.NewGuid().ToString("N");
  content.BackColor=bg;reviewing=custom!=null&&!timed;
  weakKeys.Clear();navigation.Visible=false;header.Visible=false;content.Padding=new Padding(18);content.AutoScrollPosition=Point.Empty;WindowState=FormWindowState.Maximized;
  // Stop runs before current is replaced, so the previous lesson's samples are saved and its state
  // is cleared first.
  Stop();index=n;current=custom ?? courses[mode][n];
  StartNativeKeySamples();
  // The stored best is captured before the attempt can overwrite it.
  results.TryGetValue(current.id,out previousBest);
  // The lesson text is composed to Form C, the same form Input gives the typed text, so the two
  // compare equally.
  current.text=current.text.Normalize(NormalizationForm.FormC);
  ResetNativeAssessment();
  attempts=mistakes=0;done=false;completedAttempt=null;previous="";
  ClearContent();
  BuildFocusView(n);
  RememberLesson(n);
 }
 void Input() {
  if(loading||done||current==null||entry.Composing)return;
  // Line breaks become spaces and the text is composed. If that changes the text, the box is
  // rewritten with the caret at the end.
  string normalized=entry.Text.Replace("\r\n"," ").Normalize(NormalizationForm.FormC);
  if(normalized!=entry.Text) {loading=true;entry.Text=normalized;entry.SelectionStart=normalized.Length;loading=false;}
  int cursor=Math.Max(0,entry.SelectionStart-1);
  // While the entry reports a pending prefix, the edit is counted only when the Bengali hasanta is
  // both typed and expected at the caret. Otherwise just the key hint is refreshed.
  if(entry.PendingPrefix&&(cursor>=normalized.Length||cursor>=current.text.Length||normalized[cursor]!='্'||current.text[cursor]!='্')) { UpdateKeyHint(previous.Length); return; }
  if(!watch.IsRunning&&normalized.Length>0) {watch.Start();timer.Start();}
  // Weak keys and clusters are tracked only when the edit removed characters.
  int added,removed;CountEdit(previous,normalized,current.text,out added,out removed);if(removed>0){TrackWeak(previous,normalized);TrackNativeWeakClusters(previous,normalized);}
  RecordNativeAssessment(previous,normalized);
  // Adds the gap since the last key, capped at 5 s; the first key adds 0.25 s. Example: keys at
  // 2.0 s and 9.0 s add 5, not 7.
  activePractice+=lastKeyAt>0?Math.Min(5,watch.Elapsed.TotalSeconds-lastKeyAt):0.25;lastKeyAt=watch.Elapsed.TotalSeconds;
  attempts+=added;mistakes+=removed;bool wrong=removed>0;if(wrong)error.Play();previous=normalized;
  // Completion depends on length alone, not correctness; reaching the lesson length ends the
  // timing.
  bool complete=normalized.Length>=current.text.Length;if(complete) {watch.Stop();timer.Stop();}
  // Clamped so the progress bar and next-key hint never pass the lesson end; '\0' marks no next
  // key.
  int hinted=Math.Min(normalized.Length,current.text.Length);
  PaintSource(normalized);progress.Value=hinted;UpdateKeyHint(hinted);keyboard.Wrong=wrong;keyboard.Next=hinted<current.text.Length?current.text[hinted]:'\0';keyboard.Invalidate();
  entry.BackColor=Color.White;entry.ForeColor=Color.White;
  UpdateMetrics();if(complete)Finish();
 }
 void PaintSource(string val) {
  passage.SelectAll();passage.SelectionColor=FocusPalette.Ink;passage.SelectionBackColor=Color.White;
  int n=Math.Min(val.Length,current.text.Length);
  // Only attempted cells are coloured: wrong ones at once, correct ones once complete. Everything
  // else keeps the plain ink set just above. Each run of equally judged cells takes one selection,
  // as Mono lays out the whole paragraph again on every colour change.
  int from=0,to=0;bool ok=true;
  Action mark=()=>{if(to>from){passage.Select(from,to-from);passage.SelectionColor=ok?FocusPalette.Correct:FocusPalette.Wrong;passage.SelectionBackColor=ok?FocusPalette.CorrectFill:FocusPalette.Error;}};
  foreach(FocusPassage.Cell cell in FocusPassage.FeedbackCells(current.text,val)) if(cell.Attempted&&(!cell.Correct||cell.Complete)) {
   if(cell.Correct!=ok||cell.Start!=to){mark();from=cell.Start;ok=cell.Correct;}
   to=cell.Start+cell.Length;
  }
  mark();
  if(passage!=null)passage.SetTypedValue(val);
  ReadingViewport.Follow(passage,n);
  // The caret is left after the last compared character, n.
  passage.Select(n,0);passage.Invalidate();
 }
}
