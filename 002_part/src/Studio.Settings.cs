/*
 * Builds the settings centre of the main window, backs it with small helpers for account checks,
 * external pages, audio volume and history, and includes a self-check of the theme screens.
 * ControlSettings clears and rebuilds the whole settings panel from the current settingsSection on
 * every call. Its buttons change a preference through Ui.Update or Ui.Save, refresh what depends
 * on it, then call ControlSettings again so the selection tick and highlight are redrawn. Sound
 * settings flow through ReloadAudio into AudioStream, which bakes Ui.Volume into the sample data.
 * VerifyThemeUI drives a real Studio window through these same controls against a throwaway data
 * folder and writes a pass or failure report.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Drawing;
using System.Media;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using System.Drawing.Text;

public partial class Studio : Form {
    /// <summary>
    /// Screenshots, a control dump and the report go to a fixed folder under local application
    /// data, while the preferences under test go to a fresh temp folder. Reflection swaps Ui's
    /// private static "data" field so every settings write lands in the temp folder. The finally
    /// block restores that field, the theme and the system-dark flag, then calls Ui.Load so the
    /// live settings are read again. Any exception is written to the report and sets the process
    /// exit code to 1.
    /// </summary>
    static void VerifyThemeUI(){
        string proof=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"TypeMasterBD","Data");
        Directory.CreateDirectory(proof);
        string report=Path.Combine(proof,"theme-ui-verification.txt");
        System.Reflection.FieldInfo dataRoot=typeof(Ui).GetField("data",System.Reflection.BindingFlags.NonPublic|System.Reflection.BindingFlags.Static);
        string original=(string)dataRoot.GetValue(null),originalTheme=Ui.Theme;bool originalSystem=NativeTheme.SystemDark;
        string directory=Path.Combine(Path.GetTempPath(),"typovelle-theme-"+Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        try{
            dataRoot.SetValue(null,directory);
            Ui.Language="bn";
            Ui.Update(new Dictionary<string,object>{{"theme","dark"}});
            using(Studio s=new Studio(true)){
                s.Show();s.settingsSection="appearance";s.Settings();Application.DoEvents();
                // The dark check needs both the resolved theme and a content background with
                // brightness at most 0.4.
                if(!NativeTheme.Dark||s.content.BackColor.GetBrightness()>.4f)throw new Exception("Dark settings surface did not apply");
                // Buttons are matched by their Bengali captions, which only works because the
                // language was set to "bn" above.
                Button[] modes=Descendants(s.content).OfType<Button>().Where(b=>b.Text.Contains("মোড")||b.Text.Contains("সিস্টেমের থিম")).ToArray();
                if(modes.Length!=3||modes.Any(b=>b.Width<200||b.Height<40))throw new Exception("Three visible appearance choices missing");
                modes.Single(b=>b.Text.Contains("লাইট মোড")).PerformClick();
                if(Ui.Theme!="light")throw new Exception("Light option did not persist");
                // The buttons are searched again because each click rebuilds the panel through
                // ControlSettings, which disposes the old ones.
                Descendants(s.content).OfType<Button>().Single(b=>b.Text.Contains("ডার্ক মোড")).PerformClick();
                if(!File.ReadAllText(Path.Combine(directory,"settings.json")).Contains("dark"))throw new Exception("Dark preference not saved");
                Application.DoEvents();s.PerformLayout();Application.DoEvents();
                using(Bitmap image=new Bitmap(s.Width,s.Height)){s.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));image.Save(Path.Combine(proof,"theme-native-settings-dark.png"));} // actual shown native control surface
                File.WriteAllLines(Path.Combine(proof,"theme-controls.txt"),Descendants(s.content).Select(c=>c.GetType().Name+" | "+c.Text+" | "+c.Bounds+" | visible="+c.Visible+" | fore="+c.ForeColor+" | back="+c.BackColor));
                s.mode="english";s.Start(0,null,false,0);
                string passageText=s.passage.Text;
                // Typing "jx" is expected to give one correct and then one wrong character, which
                // the checks on the first two passage characters below rely on.
                s.entry.Text="jx";Application.DoEvents();
                // The passage must stay white even in dark mode, and the entry box must be at most
                // 2 pixels high with matching fore and back colours, so typed text is never
                // visible.
                if(s.passage.BackColor!=Color.White||s.entry.Height>2||s.entry.ForeColor!=s.entry.BackColor)throw new Exception("Dark reading or source-only input failed");
                if(s.passage.Text!=passageText)throw new Exception("Typing changed the source text");
                s.passage.Select(0,1);if(s.passage.SelectionColor!=FocusPalette.Correct)throw new Exception("Dark correct colour");
                s.passage.Select(1,1);if(s.passage.SelectionColor!=FocusPalette.Wrong)throw new Exception("Dark wrong colour");
                Application.DoEvents();s.PerformLayout();Application.DoEvents();
                using(Bitmap image=new Bitmap(s.Width,s.Height)){s.DrawToBitmap(image,new Rectangle(Point.Empty,image.Size));ReadingViewport.RenderText(s.passage,image,s);image.Save(Path.Combine(proof,"theme-native-lesson-dark.png"));}
                // RefreshAppearance is called directly here, without Ui.Update, so only the
                // in-memory theme changes.
                Ui.Theme="light";s.RefreshAppearance();
                if(s.passage.BackColor!=Color.White)throw new Exception("Light reading surface did not return");
                s.passage.Select(0,1);if(s.passage.SelectionColor!=FocusPalette.Correct)throw new Exception("Light feedback did not return");
                Ui.Update(new Dictionary<string,object>{{"theme","system"}});
                // With the stored theme set to "system", NativeTheme.Dark must follow SystemDark
                // in both directions.
                NativeTheme.SystemDark=true;if(!NativeTheme.Dark)throw new Exception("System dark resolution");
                NativeTheme.SystemDark=false;if(NativeTheme.Dark)throw new Exception("System light resolution");
            }
            File.WriteAllText(report,"PASS: actual native settings buttons save light/dark/system; dark surrounding settings with white focus reading/keyboard; source passage unchanged; correct green and wrong red; typed echo hidden; light surfaces and feedback restored; system preference resolves both states. Test preferences isolated from real user settings.");
        }catch(Exception e){File.WriteAllText(report,e.ToString());Environment.ExitCode=1;}
        finally{dataRoot.SetValue(null,original);Ui.Theme=originalTheme;NativeTheme.SystemDark=originalSystem;Ui.Load();}
    }
    /// <summary>
    /// Read from disk on every access, so adding or removing the flag file beside the executable
    /// changes the edition without a restart.
    /// </summary>
    internal static bool PublicEdition{get{return File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"public-release.flag"));}}
    /// <summary>
    /// The suffix is appended to a fixed base address and opened with the shell's default handler;
    /// a launch failure shows its message instead of propagating.
    /// </summary>
    static void OpenPublicPage(string suffix){try{OpenExternal("https://typing-practice.example/"+suffix);}catch(Exception e){MessageBox.Show(e.Message);}}
    /// <summary>
    /// Public builds always refuse, and test mode always allows. Otherwise the saved profile must
    /// say provider "google" and have an email equal, ignoring case, to the email in
    /// owner-policy.json beside the executable. A missing file, bad JSON or a missing key all
    /// return false.
    /// </summary>
    bool CanReadPrivateSheets(){if(PublicEdition)return false;if(testing)return true;string profile=Path.Combine(dataDir,"google-profile.json");if(!File.Exists(profile))return false;try{var account=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(profile));var policy=json.Deserialize<Dictionary<string,string>>(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"owner-policy.json")));return account.ContainsKey("provider")&&Convert.ToString(account["provider"])=="google"&&account.ContainsKey("email")&&String.Equals(Convert.ToString(account["email"]),policy["email"],StringComparison.OrdinalIgnoreCase);}catch{return false;}}
    /// <summary>
    /// Only the provider field is checked, so any parsed profile with provider "google" counts as
    /// connected, whatever its email.
    /// </summary>
    bool HasConnectedAccount(string profile){if(!File.Exists(profile))return false;try{var account=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(profile));return account.ContainsKey("provider")&&Convert.ToString(account["provider"])=="google";}catch{return false;}}
    /// <summary>
    /// Overwrites the profile with a guest record, so HasConnectedAccount and CanReadPrivateSheets
    /// return false from then on.
    /// </summary>
    void MarkSignedOut(string profile){File.WriteAllText(profile,json.Serialize(new{provider="guest",email="",name="",id="signed-out"}));}
    /// <summary>
    /// The panel width has a floor of 650. For a client width of 1000 it is 915, the detail column
    /// is max(410, 915−245)=670, and the text width inner is 620.
    /// </summary>
    void ControlSettings(){RefreshShared();var box=Stack();settingsVisible=true;int w=Math.Max(650,content.ClientSize.Width-85);box.Width=w;
        var head=new FlowLayoutPanel{Width=w,Height=100,BackColor=Color.FromArgb(28,66,62),Padding=new Padding(20,10,15,10),WrapContents=false};head.Controls.Add(Label("⚙",32,Color.White));var heading=new FlowLayoutPanel{Width=w-120,Height=78,FlowDirection=FlowDirection.TopDown,WrapContents=false};heading.Controls.Add(Label("তোমার কন্ট্রোল সেন্টার",23,Color.White));heading.Controls.Add(Label("তোমার পছন্দে, তোমার শেখার জায়গা।",11,Color.FromArgb(218,236,213)));head.Controls.Add(heading);box.Controls.Add(head);
        var body=new FlowLayoutPanel{Width=w,MinimumSize=new Size(w,0),AutoSize=true,WrapContents=false,Margin=new Padding(0,16,0,0)};
        var left=new FlowLayoutPanel{Width=225,Height=570,FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.FromArgb(229,239,225),Padding=new Padding(8)};
        var sections=new[]{"language","appearance","reading","sound","motion","account","progress","resources","about"};
        var labels=new[]{"◎ ভাষা","◐ আলো ও থিম","Aa পড়া ও টাইপিং","♪ সাউন্ড","✧ নড়াচড়া","@ অ্যাকাউন্ট","↗ অগ্রগতি ও ব্যাকআপ","▤ শিট ও সাহায্য","i অ্যাপের তথ্য"};
        // The loop index is copied into key because every lambda would otherwise share the one
        // variable i and see its last value. Captions are numbered "01" to "09", and the active
        // section gets the mint highlight.
        for(int i=0;i<sections.Length;i++){string key=sections[i];var b=Button((i+1).ToString("00")+"  "+labels[i],()=>{settingsSection=key;ControlSettings();},205);b.Height=50;b.TextAlign=ContentAlignment.MiddleLeft;b.FlatAppearance.BorderSize=0;if(key==settingsSection){b.BackColor=mint;b.ForeColor=Color.White;}left.Controls.Add(b);}
        body.Controls.Add(left);
        var detail=new FlowLayoutPanel{Width=Math.Max(410,w-245),MinimumSize=new Size(Math.Max(410,w-245),0),AutoSize=true,MaximumSize=new Size(Math.Max(410,w-245),0),FlowDirection=FlowDirection.TopDown,WrapContents=false,BackColor=Color.FromArgb(255,253,244),Padding=new Padding(22),Margin=new Padding(18,0,0,0)};
        body.Controls.Add(detail);box.Controls.Add(body);
        int inner=detail.Width-50;
        // Labels are capped at inner width so long Bengali sentences wrap inside the detail
        // column.
        Action<string,int> txt=(text,size)=>{var l=Label(text,size,ink);l.MaximumSize=new Size(inner,0);l.Margin=new Padding(4,6,4,10);detail.Controls.Add(l);};
        Action<string,Action> action=(text,callback)=>{var b=Button(text,callback,Math.Min(inner,340));b.Height=44;detail.Controls.Add(b);};
        // Choosing a language saves it, retranslates the window with Ui.Refresh, then redraws. The
        // "no-ui-translation" tag keeps each language's own name from being translated.
        if(settingsSection=="language"){txt("ইন্টারফেসের ভাষা",21);txt("মেনু, নির্দেশনা ও ফলাফলের ভাষা বদলাবে। অনুশীলনের মূল লেখা ও কীবোর্ডের ভাষা কোর্স অনুযায়ী থাকবে।",11);foreach(string language in new[]{"bn","en"}){string value=language;var b=Button((language=="bn"?"বাংলা":"English")+(Ui.Language==language?" ✓":""),()=>{Ui.Save(value);Ui.Refresh(this);ControlSettings();},240);b.Tag="no-ui-translation";b.Height=56;b.Font=new Font("Nirmala UI",16,FontStyle.Bold);if(language==Ui.Language){b.BackColor=mint;b.ForeColor=Color.White;}detail.Controls.Add(b);}txt(PublicEdition?"এই Windows অ্যাপের ভাষার পছন্দ এই কম্পিউটারে সংরক্ষিত হবে।":"এই ল্যাপটপে অ্যাপ ও ওয়েবসাইট একই ভাষার পছন্দ ব্যবহার করে।",11);return;}
        // An index lookup maps each stored theme key to its caption. Each click saves the theme,
        // repaints the window with RefreshAppearance and rebuilds the panel so the tick moves.
        if(settingsSection=="appearance"){txt("আলো ও থিম",21);txt("পছন্দ অনুযায়ী অ্যাপ ও ওয়েবসাইটের রং বেছে নাও।",11);foreach(string mode in new[]{"light","dark","system"}){string value=mode;string name=new[]{"☀ লাইট মোড","☾ ডার্ক মোড","◐ সিস্টেমের থিম"}[Array.IndexOf(new[]{"light","dark","system"},mode)];var b=Button(name+(Ui.Theme==mode?" ✓":""),()=>{Ui.Update(new Dictionary<string,object>{{"theme",value}});RefreshAppearance();ControlSettings();},Math.Min(inner,340));b.Height=54;if(Ui.Theme==mode){b.BackColor=mint;b.ForeColor=Color.White;}detail.Controls.Add(b);}txt("সিস্টেমের থিম বেছে নিলে Windows বা ব্রাউজারের পছন্দ অনুযায়ী রং বদলাবে।",11);
            txt("টাইপিংয়ের রঙের নমুনা",15);var ok=Label("সঠিক অক্ষর",19,mint);detail.Controls.Add(ok);var bad=Label("ভুল অক্ষর",19,red);detail.Controls.Add(bad);txt("থিম বদলালেও টাইপ করা লেখা আলাদা করে দেখাবে না।",11);return;}
        // Dragging the 24–44 pt slider only updates the label and preview. The value is saved on
        // mouse or key release, so a drag does not write the settings on every tick, and after a
        // wheel step, which moves the slider only once its MouseWheel event is over. lessonFont is
        // then read back from Ui.FontSize.
        if(settingsSection=="reading"){txt("পড়া ও টাইপিং",21);txt("তোমার চোখের জন্য আরামদায়ক লেখার আকার বেছে নাও।",11);var value=Label("লেসনের ফন্ট: "+Ui.FontSize+" pt",13);detail.Controls.Add(value);var slider=new TrackBar{Minimum=24,Maximum=44,Value=Ui.FontSize,SmallChange=2,LargeChange=4,TickFrequency=2,Width=Math.Min(inner,420)};var preview=Label("অ আ ক খ",Ui.FontSize,mint);preview.Tag="no-ui-translation";slider.ValueChanged+=(o,e)=>{value.Text="লেসনের ফন্ট: "+slider.Value+" pt";preview.Font=new Font("Nirmala UI",slider.Value,FontStyle.Bold);};Action commit=()=>{Ui.Update(new Dictionary<string,object>{{"fontSize",slider.Value}});lessonFont=Ui.FontSize;};slider.MouseUp+=(o,e)=>commit();slider.KeyUp+=(o,e)=>commit();slider.MouseWheel+=(o,e)=>BeginInvoke(commit);detail.Controls.Add(slider);detail.Controls.Add(preview);
            AddReadingOptions(detail,LessonFocusOptions.Read(dataDir),()=>{});
            txt("কোর্স অনুযায়ী বাংলা Unicode বা ইংরেজি কীবোর্ড নিজে থেকেই চালু হবে।",11);return;}
        // The slider works in percent from 15 to 100, and a release or wheel step stores it as a
        // fraction, so 60 becomes 0.6. ReloadAudio then rebuilds both sounds at that volume. The
        // test plays the click synchronously before the error sound, so the two do not cut each
        // other off.
        if(settingsSection=="sound"){txt("সাউন্ড",21);txt("প্রতি কী চাপার শব্দ ও ভুলের সতর্কতা তোমার ছন্দ ধরে রাখতে সাহায্য করবে।",11);var value=Label("সাউন্ডের মাত্রা: "+Math.Round(Ui.Volume*100)+"%",13);detail.Controls.Add(value);var slider=new TrackBar{Minimum=15,Maximum=100,Value=(int)Math.Round(Ui.Volume*100),SmallChange=5,LargeChange=10,TickFrequency=10,Width=Math.Min(inner,420)};slider.ValueChanged+=(o,e)=>value.Text="সাউন্ডের মাত্রা: "+slider.Value+"%";Action commit=()=>{Ui.Update(new Dictionary<string,object>{{"volume",slider.Value/100.0}});ReloadAudio();};slider.MouseUp+=(o,e)=>commit();slider.KeyUp+=(o,e)=>commit();slider.MouseWheel+=(o,e)=>BeginInvoke(commit);detail.Controls.Add(slider);action("টাইপিং ও ভুলের সাউন্ড শোনো",()=>{click.PlaySync();error.Play();});txt("সাউন্ড চালু থাকে। কম্পিউটারের ভলিউমও চালু রাখতে হবে।",11);return;}
        // Unlike the sliders, the checkbox saves on every change.
        if(settingsSection=="motion"){txt("নড়াচড়া",21);txt("লেসনের তালিকার দৃশ্য ও মেঘের নড়াচড়া তোমার পছন্দ অনুযায়ী রাখো।",11);var toggle=new CheckBox{Text="ব্যাকগ্রাউন্ডের নড়াচড়া",Checked=Ui.Motion,AutoSize=true,Padding=new Padding(6),Font=new Font("Nirmala UI",12,FontStyle.Bold)};toggle.CheckedChanged+=(o,e)=>Ui.Update(new Dictionary<string,object>{{"motion",toggle.Checked}});detail.Controls.Add(toggle);txt("নড়াচড়া বন্ধ করলেও ছবি ও লেসন থাকবে। গেমের প্রয়োজনীয় অ্যানিমেশন চালু থাকবে।",11);return;}
        if(settingsSection=="account"){CloudAccountControls(detail,inner,txt,action);return;}
        // The count is of passed results against a fixed total of 1200. Restore merges the chosen
        // file into the current results rather than replacing them, saves, and redraws. A read or
        // merge failure shows a translated message and leaves results unchanged.
        if(settingsSection=="progress"){txt("অগ্রগতি ও ব্যাকআপ",21);txt(results.Values.Count(r=>r.passed)+" / 1200 · সম্পন্ন · লক্ষ্য 25 WPM",17);txt("নিজের অগ্রগতির একটি নিরাপদ কপি রেখে দাও।",11);action("অগ্রগতির ব্যাকআপ",()=>{using(var save=new SaveFileDialog{Filter="JSON|*.json",FileName="Typovelle-progress.json"})if(save.ShowDialog()==DialogResult.OK)File.WriteAllText(save.FileName,json.Serialize(results));});action("ব্যাকআপ ফিরিয়ে আনো",()=>{using(var open=new OpenFileDialog{Filter="JSON|*.json"})if(open.ShowDialog()==DialogResult.OK)try{results=ProgressStore.Merge(results,ProgressStore.Read(open.FileName));Save();ControlSettings();}catch(Exception e){MessageBox.Show(Ui.Text("ব্যাকআপ ফিরিয়ে আনা যায়নি")+": "+e.Message);}});txt("ফিরিয়ে আনার সময় ভালো ফল ও আগের পাস করা লেসন রাখা হবে।",11);return;}
        // The sheet library button appears only when CanReadPrivateSheets allows it. The usage
        // button opens a public page in the public edition and the local Help screen otherwise.
        if(settingsSection=="resources"){txt("শিট ও সাহায্য",21);if(CanReadPrivateSheets())action("শিট লাইব্রেরি",Sources);action(CloudText("ব্যক্তিগত সাহায্যের টিকিট","Private support ticket"),()=>OpenPublicPage("?page=settings&section=resources"));action("ব্যবহার ও ব্যাকআপ",()=>{if(PublicEdition)OpenPublicPage("download");else Help();});action("অগ্রগতি ও ব্যাকআপ",()=>{settingsSection="progress";ControlSettings();});action("সব লেসন",AllLibrary);action("হোম",Home);return;}
        // Any section key not matched above, including "about", falls through to this information
        // page.
        txt("অ্যাপের তথ্য",21);txt("Typovelle 3.7.5",23);txt("বাংলা: ৬০০টি লেসন\nEnglish: ৬০০টি লেসন\nচূড়ান্ত লক্ষ্য: ২৫ WPM",13);txt(PublicEdition?"Typovelle Free · এই কম্পিউটারে আলাদা অফলাইন অগ্রগতি। ব্যক্তিগত মূল PDF এই প্রকাশ্য সংস্করণে নেই।":"একই ল্যাপটপে দুটিই একই অগ্রগতির ফাইল ব্যবহার করে।",11);txt("অফলাইনে অনুশীলন চালিয়ে যেতে লগইন প্রয়োজন নেই।",11);
    }
    void ImportGoogleClient(string configuration){
        using(var open=new OpenFileDialog{Filter="Google OAuth JSON|*.json"})
        if(open.ShowDialog()==DialogResult.OK)try{if(new FileInfo(open.FileName).Length>20000)throw new Exception("Choose a Google OAuth Desktop app client JSON file.");var document=json.Deserialize<Dictionary<string,object>>(File.ReadAllText(open.FileName));var installed=document.ContainsKey("installed")?document["installed"] as Dictionary<string,object>:null;
            // client_id must be digits, a hyphen and word characters ending in the fixed Google
            // host, and client_secret must be present. Only those two fields are rewritten to the
            // configuration path, then the panel is redrawn. Every failure shows its message
            // instead of throwing.
            if(installed==null||!installed.ContainsKey("client_id")||!Regex.IsMatch(Convert.ToString(installed["client_id"]),@"^\d+-[\w-]+\.apps\.googleusercontent\.com$")||!installed.ContainsKey("client_secret"))throw new Exception("Choose a Google OAuth Desktop app client JSON file.");File.WriteAllText(configuration,json.Serialize(new{installed=new{client_id=Convert.ToString(installed["client_id"]),client_secret=Convert.ToString(installed["client_secret"])}}));ControlSettings();}catch(Exception e){MessageBox.Show(e.Message);}
    }
    /// <summary>
    /// The first 44 bytes, the size of a canonical WAV header, are skipped. Each following
    /// little-endian 16-bit sample is scaled by Ui.Volume. For example, 1000 at volume 0.5 becomes
    /// 500, written as low byte 244 and high byte 1.
    /// </summary>
    internal static MemoryStream AudioStream(bool bad){using(var original=Wave(bad)){byte[] bytes=original.ToArray();for(int i=44;i+1<bytes.Length;i+=2){short sample=BitConverter.ToInt16(bytes,i);short scaled=(short)(sample*Ui.Volume);bytes[i]=(byte)(scaled&255);bytes[i+1]=(byte)((scaled>>8)&255);}return new MemoryStream(bytes);}}
    /// <summary>
    /// Both players are stopped and switched to the new streams before the old streams are
    /// disposed, so no player is left reading a disposed stream.
    /// </summary>
    void ReloadAudio(){click.Stop();error.Stop();MemoryStream oldClick=clickStream,oldError=errorStream;clickStream=AudioStream(false);errorStream=AudioStream(true);click.Stream=clickStream;error.Stream=errorStream;click.Load();error.Load();oldClick.Dispose();oldError.Dispose();}
    /// <summary>
    /// Any read or parse failure gives an empty history instead of an exception.
    /// </summary>
    List<PracticeSession> History(){try{return PracticeStore.Read(dataDir);}catch{return new List<PracticeSession>();}}
}
