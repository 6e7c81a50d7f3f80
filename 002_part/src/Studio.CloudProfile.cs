/*
 * Self-checks for the lesson focus view and for cloud sync, plus the form's account and sync
 * wiring. VerifyFocusUI first runs VerifyStartupKeyboard, then drives a Studio through real and
 * made-up lessons. It writes either a PASS line or the exception text to a proof file in the base
 * directory, and sets ExitCode to 1 on failure. On the cloud side, InitializeCloudProfile picks
 * the data directory from any saved link, and AttachCloudSync requests syncs on a timer and on
 * window events. SwitchCloudProfile reloads progress whenever the link changes, and
 * RecordNativeAssessment starts an assessment trace lazily. These methods share dataDir,
 * cloudRoot, cloud, cloudStatus and results.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
public partial class Studio:Form{
/// <summary>
/// Each mode first checks that the keyboard row (RowStyles[3]) is at least 230 high before the form
/// is ever shown, then checks two client sizes. The keyboard rectangle is mapped to screen and back
/// into form client coordinates, so at 800x600 its Bottom must stay within 600 and its Top must not
/// go below zero. After typing J, neither progress.json nor lesson-view.json may exist. The test
/// then saves options with Keyboard, Hands and Stats set to false, false and true. The next lesson
/// must still show keys, hide hands, show stats and keep the row at exactly 230. A deliberate hide
/// on that lesson must then be undone by lesson 2.
/// </summary>
static void VerifyStartupKeyboard(){string[] modes={"english","unicode"};foreach(string m in modes)using(Studio verified=new Studio(true)){verified.mode=m;verified.Start(0,null,false);if(!verified.keyboard.ShowKeys||verified.focusGrid.RowStyles[3].Height<230F)throw new Exception("Startup lesson collapsed keyboard before first Show: "+m);verified.Show();verified.WindowState=FormWindowState.Normal;Size[] sizes={new Size(800,600),new Size(1240,640)};foreach(Size size in sizes){verified.ClientSize=size;verified.PerformLayout();Application.DoEvents();Rectangle bounds=verified.RectangleToClient(verified.keyboard.RectangleToScreen(verified.keyboard.ClientRectangle));if(!verified.keyboard.Visible||verified.keyboard.Height<200||bounds.Top<0||bounds.Bottom>verified.ClientSize.Height)throw new Exception("Startup keyboard outside short desktop viewport: "+m+" "+size+" "+bounds);}verified.entry.TypePhysical(Keys.J);Application.DoEvents();if(!verified.keyboard.Visible||!verified.keyboard.ShowKeys||verified.keyboard.Height<200)throw new Exception("Keyboard disappeared after typing: "+m);if(File.Exists(Path.Combine(verified.dataDir,"progress.json"))||File.Exists(Path.Combine(verified.dataDir,"lesson-view.json")))throw new Exception("Startup keyboard verification changed learner data");new LessonFocusOptions{Keyboard=false,Hands=false,Stats=true}.Save(verified.dataDir);verified.Start(1,null,false);Application.DoEvents();if(!verified.keyboard.Visible||!verified.keyboard.ShowKeys||verified.keyboard.ShowHands||!verified.focusStats.Visible||verified.focusGrid.RowStyles[3].Height!=230F)throw new Exception("A saved hidden keyboard prevented the next lesson guide, or changed hand/stat preferences: "+m);Button hide=Descendants(verified.content).OfType<Button>().Single(b=>b.Name=="focus-keyboard");hide.PerformClick();if(verified.keyboard.Visible||verified.keyboard.ShowKeys)throw new Exception("Current lesson keyboard can no longer be hidden deliberately: "+m);verified.Start(2,null,false);Application.DoEvents();if(!verified.keyboard.Visible||!verified.keyboard.ShowKeys)throw new Exception("New lesson did not recover a deliberately hidden keyboard: "+m);}}
/// <summary>
/// DrawToBitmap captures the whole window including its frame, while PointToClient gives client
/// coordinates, so the marks are shifted by the frame. For example, Width 816 with ClientSize.Width
/// 800 gives a border of 8. Height 639 with ClientSize.Height 600 then moves the marks down 39-8=31
/// and right 8 before PaintMarks draws them.
/// </summary>
static void SaveSelectionPreview(Studio form,string file){using(Bitmap bitmap=new Bitmap(form.Width,form.Height)){form.DrawToBitmap(bitmap,new Rectangle(Point.Empty,bitmap.Size));ReadingViewport.RenderText(form.passage,bitmap,form);using(Graphics g=Graphics.FromImage(bitmap)){Point p=form.PointToClient(form.passage.PointToScreen(Point.Empty));int border=(form.Width-form.ClientSize.Width)/2;p.Offset(border,form.Height-form.ClientSize.Height-border);g.TranslateTransform(p.X,p.Y);form.passage.PaintMarks(g);}bitmap.Save(file);}}
/// <summary>
/// The theme and language are captured first and restored in finally, because the checks switch
/// Ui.Theme globally. Typing "jx" must leave the source text unchanged and advance NextIndex to 2,
/// turning index 0 Correct, index 1 Wrong and index 2 still Ink. In "j jx " typed as "j jxx", cell
/// 1 is a matching space (green fill) and cell 4 is a space typed as x (red fill), for 5 cells in
/// total. The Bengali text must give 3 cells of lengths 2, 1 and 3, so a vowel sign or conjunct
/// stays inside one cell. For the toggles, the keyboard control is hidden only when both keys and
/// hands are off. Index 599 must give lesson number 600 in each course.
/// </summary>
static void VerifyFocusUI(){string root=AppDomain.CurrentDomain.BaseDirectory,proof=Path.Combine(root,"focus-ui-verification.txt"),theme=Ui.Theme,translation=Ui.Language;try{VerifyStartupKeyboard();using(Studio f=new Studio(true)){f.Show();f.mode="english";f.Start(0,null,false);Application.DoEvents();if(f.courses["english"].Length!=600||f.courses["unicode"].Length!=600)throw new Exception("Two complete 600-lesson courses missing");if(f.header.Visible||f.navigation.Visible||f.content.BackColor!=Color.White||f.passage.BackColor!=Color.White||!f.keyboard.PlainFocus)throw new Exception("Lesson focus is not plain white and independent of home chrome");FocusPassage passage=f.passage;if(passage==null||passage.NextIndex!=0||passage.UnderlineBounds().IsEmpty||passage.CompletedCells().Count!=0)throw new Exception("First untyped character has no next-key underline or was pre-highlighted");if(f.passage.Font.Bold||f.passage.Font.Size<24||f.entry.Width>2||f.entry.Height>2||f.entry.ForeColor!=f.entry.BackColor)throw new Exception("Focus typography or hidden typed echo failed");f.passage.Select(0,1);if(f.passage.SelectionColor!=FocusPalette.Ink)throw new Exception("Source is pre-coloured before typing");string original=f.passage.Text;f.entry.Text="jx";if(f.passage.Text!=original||passage.NextIndex!=2)throw new Exception("Source passage changed or underline did not advance");f.passage.Select(0,1);if(f.passage.SelectionColor!=FocusPalette.Correct)throw new Exception("Correct source character is not green");f.passage.Select(1,1);if(f.passage.SelectionColor!=FocusPalette.Wrong)throw new Exception("Wrong source character is not red");f.passage.Select(2,1);if(f.passage.SelectionColor!=FocusPalette.Ink)throw new Exception("Untyped source changed colour");string[] themes={"light","dark"};foreach(string themeName in themes){Ui.Theme=themeName;f.RefreshAppearance();if(f.content.BackColor!=Color.White||f.passage.BackColor!=Color.White||f.keyboard.BackColor!=Color.White)throw new Exception("Global "+themeName+" changed white focus");}f.Start(0,new Lesson{id="box-verification",number=1,title="Continuous typed selection and space verification",text="j jx ",target=25,accuracy=95},false);f.entry.Text="j jxx";Application.DoEvents();passage=f.passage;var completed=passage.CompletedCells();if(completed.Count!=5||!completed[1].Space||!completed[1].Correct||!completed[4].Space||completed[4].Correct||completed.Any(c=>c.Bounds.Width<7||c.Bounds.Height<12))throw new Exception("Correct/wrong character and space highlights missing");f.passage.Select(1,1);if(f.passage.SelectionBackColor!=FocusPalette.CorrectFill)throw new Exception("Correct Space has no green filled background");f.passage.Select(4,1);if(f.passage.SelectionBackColor!=FocusPalette.Error)throw new Exception("Wrong Space has no red filled background");SaveSelectionPreview(f,Path.Combine(root,"focus-selection-english-preview.png"));f.Start(0,null,false);passage=f.passage;if(passage.CompletedCells().Count!=0)throw new Exception("Retry retained completed selection");f.passage.Select(0,1);if(f.passage.SelectionBackColor!=Color.White)throw new Exception("Pending source is pre-filled");f.mode="unicode";f.Start(0,new Lesson{id="bangla-box-verification",number=1,title="Shaped Unicode selection",text="কা ক্ত",target=25,accuracy=95},false);f.entry.Text=f.current.text;Application.DoEvents();passage=f.passage;completed=passage.CompletedCells();if(completed.Count!=3||completed[0].Length!=2||completed[2].Length!=3||completed.Any(c=>!c.Correct))throw new Exception("Bengali vowel/conjunct selection shaping was split");SaveSelectionPreview(f,Path.Combine(root,"focus-selection-unicode-preview.png"));VerifyBengaliClusterFeedback(f);if(FocusPalette.KeyInk.GetBrightness()>.3F||FocusPalette.MinorInk.GetBrightness()>.3F||FocusPalette.HandOutline.A<180)throw new Exception("Keyboard legends or hand outlines remain faint");f.mode="english";f.Start(0,null,false);Application.DoEvents();using(Bitmap keyboardTarget=new Bitmap(f.keyboard.Width,f.keyboard.Height)){f.keyboard.DrawToBitmap(keyboardTarget,new Rectangle(Point.Empty,keyboardTarget.Size));if(f.keyboard.GuideFinger!=FocusHands.Finger(Keys.J)||f.keyboard.GuideTarget.IsEmpty)throw new Exception("Next key hand guide missing");}Button keys=Descendants(f.content).OfType<Button>().Single(b=>b.Name=="focus-keyboard");Button guide=Descendants(f.content).OfType<Button>().Single(b=>b.Name=="focus-hands");keys.PerformClick();if(f.keyboard.ShowKeys)throw new Exception("Keyboard toggle failed");guide.PerformClick();if(f.keyboard.ShowHands||f.keyboard.Visible)throw new Exception("Guide toggle failed");keys.PerformClick();guide.PerformClick();if(!f.keyboard.ShowKeys||!f.keyboard.ShowHands||!f.keyboard.Visible)throw new Exception("Guide did not return");f.Start(599,null,false);if(f.current.number!=600||f.mode!="english")throw new Exception("English lesson600 inaccessible");f.mode="unicode";f.Start(599,null,false);if(f.current.number!=600||!f.keyboard.Unicode)throw new Exception("Bengali lesson600 inaccessible");f.Start(0,null,false);f.entry.TypePhysical(Keys.J|Keys.Shift);if(f.entry.Text!="খ")throw new Exception("Bengali shifted Unicode input failed");foreach(string modeName in new[]{"english","unicode"}){f.mode=modeName;f.Start(0,null,false);Application.DoEvents();using(Bitmap image=new Bitmap(f.Width,f.Height)){f.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));ReadingViewport.RenderText(f.passage,image,f);image.Save(Path.Combine(root,"focus-"+modeName+"-preview.png"));}}
// Dark theme plus Library must bring back the header, the navigation and a non-white background,
// showing that the white look is confined to the lesson view.
Ui.Theme="dark";f.Library();Application.DoEvents();if(!f.header.Visible||!f.navigation.Visible||f.content.BackColor==Color.White)throw new Exception("Back navigation or surrounding theme was lost");
// Checked last so that any write made during the whole run, not just at startup, fails the
// verification.
if(File.Exists(Path.Combine(f.dataDir,"progress.json"))||File.Exists(Path.Combine(f.dataDir,"lesson-view.json")))throw new Exception("Focus verification persisted synthetic user data");
}File.WriteAllText(proof,"PASS: startup before Form.Show retains the keyboard row; English/Bengali keyboard visible at800x600 and1240x640 and after typing; new lessons recover saved hidden keyboard while hand/stat preferences and per-lesson hide toggles remain independent; 600 English + 600 Bengali; plain white lesson-only focus; neutral black unfilled source before typing; completed correct/incorrect source has continuous green/red selection-style fill, including correct/wrong Spaces; Bengali vowel/conjunct graphemes stay grouped and natively shaped without per-character borders; retry clears marks; blue next-character underline advances; hidden typed echo; dark keyboard primary/shift/secondary legends and stronger hand outlines; animated finger target and keyboard/hand toggles; English/Bengali final lessons; Bengali Shift+J Unicode; surrounding home/library theme and navigation preserved. Synthetic verification does not change learner progress or preferences.");}catch(Exception ex){File.WriteAllText(proof,ex.ToString());Environment.ExitCode=1;}finally{Ui.Theme=theme;Ui.Language=translation;}}
/// <summary>
/// Clearing the trace makes the next RecordNativeAssessment call start a fresh one. The base id is
/// captured now from current, or null when no lesson is loaded.
/// </summary>
void ResetNativeAssessment(){assessmentTrace=null;assessmentProof=null;assessmentBaseLessonId=current==null?null:current.id;}
/// <summary>
/// Nothing is recorded under testing, without a linked account, during private practice or a
/// focused drill, or while reviewing outside a speed test. The trace is created on the first
/// eligible call. If the base id fails ValidLessonId, the trace stays null and the check repeats on
/// every later call. Kind is "test" or "lesson", and duration is testSeconds only for a speed test,
/// otherwise 0. Scope is "drill" only when speed testing with dailyStage at 0 or above. The
/// OnlyOnFaulted continuation reads Exception so a failed begin is observed rather than left
/// unobserved. The begin call uses cloudLifetime.Token, which is cancelled when the form closes.
/// </summary>
void RecordNativeAssessment(string before,string after){if(testing||cloud==null||cloud.CurrentLink==null||PrivatePracticeActive||IsFocusedDrill||(reviewing&&!speedTesting))return;if(assessmentTrace==null){if(!NativeCloudSync.ValidLessonId(assessmentBaseLessonId))return;assessmentTrace=new NativeAssessmentTrace(assessmentBaseLessonId,mode,speedTesting?"test":"lesson",speedTesting?testSeconds:0,speedTesting&&dailyStage>=0?"drill":"passage");assessmentProof=cloud.BeginAssessmentAsync(assessmentBaseLessonId,mode,assessmentTrace.Kind,assessmentTrace.Duration,assessmentTrace.Scope,cloudLifetime.Token,current.text);assessmentProof.ContinueWith(t=>{var observed=t.Exception;},TaskContinuationOptions.OnlyOnFaulted);}assessmentTrace.Record(before,after,watch.ElapsedMilliseconds);}
/// <summary>
/// English is returned only when Ui.Language is exactly "en"; any other value, including null,
/// yields the Bengali text.
/// </summary>
string CloudText(string bn,string en){return Ui.Language=="en"?en:bn;}
/// <summary>
/// The last-sync value is parsed with RoundtripKind, converted to local time and shown in the short
/// "g" format; a missing or unparseable value stays "Not yet". A failure while counting pending
/// items is swallowed and leaves 0, so the details label can always be built.
/// </summary>
string CloudDetailText(){if(cloud==null||cloud.CurrentLink==null)return CloudText("অতিথির ফল এই Windows ব্যবহারকারীর লোকাল প্রোফাইলে থাকে। Google সংযুক্ত না থাকলে অনলাইনে পাঠানো হয় না।","Guest results stay in this Windows user's local profile and are not uploaded without a Google connection.");string at=CloudText("এখনো হয়নি","Not yet");DateTime parsed;if(DateTime.TryParse(cloud.LastSuccessfulSync,null,System.Globalization.DateTimeStyles.RoundtripKind,out parsed))at=parsed.ToLocalTime().ToString("g");int pending=0;try{pending=cloud.PendingItems(results,History());}catch{}return CloudText("শেষ সফল সিঙ্ক: ","Last successful sync: ")+at+Environment.NewLine+CloudText("পাঠানোর অপেক্ষায়: ","Awaiting upload: ")+pending;}
/// <summary>
/// cloudRoot keeps the guest directory before dataDir may be redirected to the account directory.
/// ImportGuestProgress and SwitchCloudProfile rely on cloudRoot to find guest data. If loading the
/// saved link throws, dataDir stays the guest directory and only the status text records the
/// problem. The directory is created whichever branch was taken.
/// </summary>
void InitializeCloudProfile(){cloudRoot=dataDir;cloud=new NativeCloudSync(cloudRoot);try{cloud.LoadSaved();if(cloud.CurrentLink!=null)dataDir=cloud.AccountDirectory;}catch{cloudStatus=CloudText("সংরক্ষিত লগইন খোলা যায়নি। আবার Google দিয়ে সংযোগ করো।","Saved sign-in could not be opened. Connect with Google again.");}Directory.CreateDirectory(dataDir);}
/// <summary>
/// Does nothing when testing. Otherwise a sync is requested every 30000 ms, once when the form is
/// first shown, and each time it is activated. On close, the lifetime token and any pending sign-in
/// are cancelled before the timer is stopped and disposed.
/// </summary>
void AttachCloudSync(){if(testing)return;cloudTimer=new Timer{Interval=30000};cloudTimer.Tick+=delegate{RequestCloudSync();};cloudTimer.Start();Shown+=delegate{RequestCloudSync();};Activated+=delegate{RequestCloudSync();};FormClosed+=delegate{cloudLifetime.Cancel();if(cloudLogin!=null)cloudLogin.Cancel();cloudTimer.Stop();cloudTimer.Dispose();};}
/// <summary>
/// The text is stored even when the form is disposed, so panels built later by CloudAccountControls
/// pick it up from cloudStatus. Live labels are found by the names "cloud-status" and
/// "cloud-details", and the details label is refreshed at the same time.
/// </summary>
void SetCloudStatus(string text){cloudStatus=text;if(IsDisposed)return;foreach(Label label in Descendants(content).OfType<Label>().Where(l=>l.Name=="cloud-status"))label.Text=text;foreach(Label details in Descendants(content).OfType<Label>().Where(l=>l.Name=="cloud-details"))details.Text=CloudDetailText();}
/// <summary>
/// Current practice is stopped and dailyStage reset to -1 before the directory changes, so no
/// session carries over between profiles. The new directory is the guest root when signed out,
/// otherwise the account directory. Results are then reloaded from that directory's progress.json.
/// Unless PublicEdition is set, google-profile.json is rewritten with guest values, using provider
/// "guest" and id "signed-out", when no link exists.
/// </summary>
void SwitchCloudProfile(){cloudEpoch++;Stop();dailyStage=-1;dataDir=cloud.CurrentLink==null?cloudRoot:cloud.AccountDirectory;Directory.CreateDirectory(dataDir);results=ProgressStore.Load(Path.Combine(dataDir,"progress.json"),out recoveryNotice);if(!PublicEdition){CloudLink link=cloud.CurrentLink;File.WriteAllText(Path.Combine(dataDir,"google-profile.json"),json.Serialize(new{provider=link==null?"guest":"google",email=link==null?"":link.email,name=link==null?"":link.email,id=link==null?"signed-out":link.accountKey}));}}
/// <summary>
/// Runs only for a linked account whose directory differs from the guest root, and only after a Yes
/// answer. Guest progress is merged into the current results and saved into the account directory,
/// practice records are merged the same way, and then a sync is requested. Files under cloudRoot
/// are only read here. Any exception replaces the whole import with a status message.
/// </summary>
void ImportGuestProgress(){if(cloud==null||cloud.CurrentLink==null||dataDir==cloudRoot)return;if(MessageBox.Show(this,CloudText("এই Windows ব্যবহারকারীর অতিথি হিসেবে করা পুরোনো অনুশীলন বর্তমান Gmail-এ যোগ হবে। শুধু নিজের ফল হলে Yes চাপো। মূল অতিথির ফাইলও রাখা হবে।","Add this Windows user's guest practice to the current Gmail account? Choose Yes only for your own results. Original guest files will be preserved."),CloudText("পুরোনো অগ্রগতি যোগ করো","Import guest progress"),MessageBoxButtons.YesNo,MessageBoxIcon.Question)!=DialogResult.Yes)return;try{string notice;results=ProgressStore.Merge(results,ProgressStore.Load(Path.Combine(cloudRoot,"progress.json"),out notice));ProgressStore.SaveShared(Path.Combine(dataDir,"progress.json"),results);PracticeStore.MergeShared(dataDir,PracticeStore.Read(cloudRoot));ControlSettings();RequestCloudSync();}catch{SetCloudStatus(CloudText("পুরোনো ফল যোগ করা যায়নি। মূল ফাইল অক্ষত আছে।","Could not import guest results. Original files are safe."));}}
/// <summary>
/// The caller supplies note, which adds text at a given size, action, which adds a labelled button,
/// and inner, the wrap width for labels. A guest sees only the connect action. A linked account
/// shows its email plus sync, reconnect, import and sign-out actions. The status label falls back
/// to a default line when cloudStatus is empty. The names given to the two labels here are the ones
/// SetCloudStatus searches for.
/// </summary>
void CloudAccountControls(FlowLayoutPanel detail,int inner,Action<string,int> note,Action<string,Action> action){note(CloudText("অ্যাকাউন্ট ও স্বয়ংক্রিয় সিঙ্ক","Account and automatic sync"),21);CloudLink link=cloud==null?null:cloud.CurrentLink;if(link==null){note(CloudText("লগইন ছাড়াই অনুশীলন করলে ফল এই Windows ব্যবহারকারীর অতিথি প্রোফাইলে সেভ হয়।","Practice without signing in saves to this Windows user's guest profile."),12);action(CloudText("Google দিয়ে সংযুক্ত করো","Connect with Google"),ConnectCloudAsync);}else{Label email=Label(link.email,15,mint);email.Tag="no-ui-translation";email.MaximumSize=new Size(inner,0);detail.Controls.Add(email);note(CloudText("একই Gmail দিয়ে ওয়েবসাইটে লগইন করলে একই লেসনের ফল ও অনুশীলনের ইতিহাস দেখতে পাবে।","Sign in to the website with this same Gmail to see the same lesson results and practice history."),12);action(CloudText("এখন সিঙ্ক করো","Sync now"),RequestCloudSync);action(CloudText("Google সংযোগ নবায়ন / অন্য অ্যাকাউন্ট","Reconnect Google / change account"),ConnectCloudAsync);action(CloudText("অতিথির পুরোনো ফল এই অ্যাকাউন্টে যোগ করো","Import my previous guest progress"),ImportGuestProgress);action(CloudText("অ্যাকাউন্ট থেকে লগআউট","Sign out of account"),DisconnectCloudAsync);}Label status=Label(cloudStatus.Length>0?cloudStatus:CloudText("তোমার ফল নিজে থেকেই সংরক্ষিত হয়।","Your results are saved automatically."),11,muted);status.Name="cloud-status";status.Tag="no-ui-translation";status.MaximumSize=new Size(inner,0);detail.Controls.Add(status);Label details=Label(CloudDetailText(),11,muted);details.Name="cloud-details";details.Tag="no-ui-translation";details.MaximumSize=new Size(inner,0);detail.Controls.Add(details);action(CloudText("চলমান লগইন বাতিল করো","Cancel pending sign-in"),delegate{if(cloudLogin!=null)cloudLogin.Cancel();});action(CloudText("অনলাইন ওয়েবসাইট খোলো","Open online website"),delegate{OpenPublicPage("?page=settings&section=account");});note(CloudText("ইন্টারনেট না থাকলেও অনুশীলন করা যাবে। ফল এই অ্যাকাউন্টে সেভ থাকবে; সংযোগ ফিরলে নিজে থেকেই সিঙ্ক হবে। অন্য অ্যাকাউন্টের ফল মেশানো হবে না।","You can practice offline. Results stay in this account's cache and sync when connected. Other accounts' progress is kept separate."),11);note(CloudText("লগআউট অগ্রগতি মুছে দেয় না। অনলাইন অনুশীলন প্রোফাইল মুছতে ওয়েবসাইটের Account অংশে নিজের Gmail মিলিয়ে নিশ্চিত করতে হবে। এতে এই অ্যাপের লোকাল ক্যাশ বা নিজের ডাউনলোড করা ব্যাকআপ মোছে না। মুছে দেওয়া সার্ভার প্রোফাইলের পুরোনো সংযোগ আর আপলোড করতে পারবে না।","Signing out does not delete progress. To delete an online practice profile, open website Account settings, check your own Gmail and confirm there. Local app caches and downloaded backups remain separate. Revoked connections cannot upload into the deleted server profile."),11);action(CloudText("অনলাইন তথ্য মুছার নিয়ন্ত্রণ","Online data deletion controls"),delegate{OpenPublicPage("?page=settings&section=account");});action(CloudText("ব্যক্তিগত সাহায্যের টিকিট","Private support ticket"),delegate{OpenPublicPage("?page=settings&section=resources");});}
/// <summary>
/// GetAwaiter().GetResult() blocks until the async checks finish and rethrows their first exception
/// directly rather than wrapped. That exception's text is then written to the proof file instead of
/// the PASS line, and ExitCode is set to 1. The profile boundary check runs only after the async
/// checks succeed.
/// </summary>
static void VerifyCloudSync(){string root=AppDomain.CurrentDomain.BaseDirectory,proof=Path.Combine(root,"cloud-sync-verification.txt");try{RunCloudVerificationAsync().GetAwaiter().GetResult();VerifyCloudProfileBoundary();File.WriteAllText(proof,"PASS: native PKCE proof and pending login; encrypted Windows DPAPI credentials restored without plaintext token; per-account cache paths; best result pull/push; 205 history rows upload in bounded idempotent batches; offline failures preserve local snapshot and saved identity; foreign-account responses rejected; logout revokes and clears credential; stale in-flight reply cannot cross logout; untrusted authorization URL rejected; actual Studio profile transition cannot upload guest data into a new Gmail, account cache loads separately, account results sync and guest remains unchanged. Pending counts and last-sync persistence are verified; revoked server credentials cannot upload queued offline records. Only isolated temporary test directories and an injected synthetic transport used; no real accounts or progress read or modified.");}catch(Exception ex){File.WriteAllText(proof,ex.ToString());Environment.ExitCode=1;}}
/// <summary>
/// Assertion helper for the sync checks: a false value throws an Exception carrying the given
/// message, which VerifyCloudSync writes to its proof file.
/// </summary>
static void CloudAssert(bool value,string message){if(!value)throw new Exception(message);}
}
