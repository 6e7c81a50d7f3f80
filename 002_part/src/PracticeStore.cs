/*
 * Scores typing by grapheme cluster and keeps a JSON history of sessions on disk, capped at the
 * newest 10000. TypingAssessment splits typed and target text into clusters and turns them into
 * counts, speed, accuracy and stars. PracticeStore checks every session and writes the file while
 * holding an exclusive lock file, through a temp file that replaces the old one and keeps a .bak
 * copy; reads fall back to that copy. It also picks out eligible, comparable tests and maps
 * timestamps to Bangladesh calendar days, which ProgressChart uses to build seven daily summaries
 * once and then draw them. HomeHeroPanel paints an optional image.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;

public static class TypingAssessment {
  /// <summary>
  /// Thresholds for sufficientSample in Metrics; PracticeStore.Sufficient applies the same 25 and
  /// 10 to stored rows.
  /// </summary>
  public const int MinimumSample = 25;
  public const double MinimumSeconds = 10;
  /// <summary>
  /// Stored rows whose metricVersion differs from this are kept out of the chart's daily accuracy.
  /// </summary>
  public const string Version = "grapheme-v1";
  /// <summary>
  /// NFC makes precomposed and decomposed spellings compare equal; null becomes empty.
  /// </summary>
  public static string Normalize(string value){ return (value??"").Normalize(NormalizationForm.FormC); }
  /// <summary>
  /// A valid surrogate pair stays together as one entry; a lone surrogate becomes a one-char entry
  /// of its own.
  /// </summary>
  public static string[] CodePoints(string value){ var a=new List<string>(); var s=Normalize(value); for(int i=0;i<s.Length;i++){int n=Char.IsHighSurrogate(s[i])&&i+1<s.Length&&Char.IsLowSurrogate(s[i+1])?2:1; a.Add(s.Substring(i,n)); i+=n-1;} return a.ToArray(); }
  /// <summary>
  /// True when the cluster ends in hasanta (U+09CD), skipping trailing ZWJ and nonspacing marks;
  /// any other code point, ং included, ends the scan with false.
  /// </summary>
  static bool BengaliLinker(string value){ foreach(var c in CodePoints(value).Reverse()){ if(c=="\u09CD") return true; if(c=="\u200D") continue; if(c=="ং"||CharUnicodeInfo.GetUnicodeCategory(c,0)!=UnicodeCategory.NonSpacingMark) return false; } return false; }
  /// <summary>
  /// Each code point either extends the last cluster or starts a new one. It extends on a combining
  /// mark, ZWJ/ZWNJ, a Bengali consonant after a hasanta-ending cluster, a skin-tone or tag
  /// modifier, a second regional indicator, LF after CR, or an emoji after ZWJ. Example: "ক্ষ"
  /// gives ক, then ্ joins as a mark, then ষ joins through the linker, so one cluster. A regional
  /// indicator joins only a cluster that is exactly one indicator, so three flags' letters pair as
  /// two and then one.
  /// </summary>
  public static string[] Graphemes(string value){ var values=new List<string>(); foreach(var current in CodePoints(value)){ string previous=values.Count==0?"":values[values.Count-1]; int cp=current.Length==2?Char.ConvertToUtf32(current,0):current[0]; var category=CharUnicodeInfo.GetUnicodeCategory(current,0); bool mark=category==UnicodeCategory.NonSpacingMark||category==UnicodeCategory.SpacingCombiningMark||category==UnicodeCategory.EnclosingMark; bool zwj=current=="\u200D"||current=="\u200C"; bool bengaliConsonant=(cp>=0x0995&&cp<=0x09B9)||(cp>=0x09DC&&cp<=0x09DF); bool emojiBase=cp>=0x1F000||(cp>=0x2600&&cp<=0x27FF); bool modifier=(cp>=0x1F3FB&&cp<=0x1F3FF)||(cp>=0xE0020&&cp<=0xE007F); var previousParts=CodePoints(previous); bool regionalIndicator=cp>=0x1F1E6&&cp<=0x1F1FF&&previousParts.Length==1&&previousParts[0].Length==2&&char.ConvertToUtf32(previousParts[0],0)>=0x1F1E6&&char.ConvertToUtf32(previousParts[0],0)<=0x1F1FF; if(previous.Length>0 && (mark || zwj || (BengaliLinker(previous)&&bengaliConsonant) ||modifier||regionalIndicator||(previous=="\r"&&current=="\n")||(previous.EndsWith("\u200D",StringComparison.Ordinal)&&emojiBase))) values[values.Count-1]+=current; else values.Add(current);} return values.ToArray(); }
  /// <summary>
  /// correct counts clusters that match the target at the same index. uncorrectedErrors counts code
  /// points that differ from the target or run past its end. correctedErrors is the part of
  /// mistakes not explained by those, floored at 0. Speed is five clusters per word: 100 correct in
  /// 60 s gives 20 wpm, and under 1 s gives 0. Accuracy uses attempts and mistakes: 50 attempts and
  /// 3 mistakes gives 94. Bad seconds and negative counts are clamped first.
  /// </summary>
  public static TypingMetrics Metrics(string typed,string target,double seconds,int attempts,int mistakes,int? physicalKeystrokes=null){var a=Graphemes(typed);var b=Graphemes(target);var ac=CodePoints(typed);var bc=CodePoints(target);if(double.IsNaN(seconds)||double.IsInfinity(seconds)||seconds<0)seconds=0;attempts=Math.Max(0,attempts);mistakes=Math.Max(0,mistakes);int correct=0;for(int i=0;i<a.Length;i++)if(i<b.Length&&a[i]==b[i])correct++;int uncorrected=0;for(int i=0;i<ac.Length;i++)if(i>=bc.Length||ac[i]!=bc[i])uncorrected++;var m=new TypingMetrics();m.wpm=seconds<1?0:(int)Math.Round((correct/5.0)/(seconds/60.0),MidpointRounding.AwayFromZero);m.accuracy=attempts>0?Math.Max(0,Math.Min(100,(int)Math.Round(100.0*(attempts-mistakes)/attempts,MidpointRounding.AwayFromZero))):0;m.hasInput=attempts>0||a.Length>0;m.typedCount=a.Length; m.targetCount=b.Length; m.correctCount=correct; m.rawTypedCount=ac.Length; m.committedInputs=attempts; m.keystrokes=physicalKeystrokes.HasValue&&physicalKeystrokes.Value>=0?physicalKeystrokes:null; m.uncorrectedErrors=uncorrected;m.correctedErrors=Math.Max(0,mistakes-uncorrected);m.sufficientSample=a.Length>=MinimumSample&&seconds>=MinimumSeconds;return m;}
  /// <summary>
  /// The first rule that matches wins. Example with wpm at target: accuracy 96 gives 4. With wpm
  /// below target: 92 gives 3, and 85 gives 1. Accuracy under 80 or a short sample gives 0.
  /// </summary>
  public static int Stars(TypingMetrics value,int target){if(value==null||!value.sufficientSample||value.wpm<=0||value.accuracy<80)return 0;if(value.accuracy>=98&&value.wpm>=target)return 5;if(value.accuracy>=95&&value.wpm>=target)return 4;if(value.accuracy>=90)return 3;if(value.wpm>=target)return 2;return 1;}
}

internal static class PracticeStore {
  public static void MergeShared(string dir, IEnumerable<PracticeSession> incoming) {
    // Every record is checked before the lock is taken, so one bad record throws before the file
    // is touched.
    var records = incoming.ToList(); records.ForEach(Validate); Directory.CreateDirectory(dir);
    string path = Path.Combine(dir, "practice-history.json"), lockPath = path + ".lock"; FileStream lockHandle = null;
    // CreateNew fails while another writer holds the lock file, giving up after about 3 s (100
    // tries × 30 ms).
    for (int attempt = 0; attempt < 100; attempt++) { try { lockHandle = new FileStream(lockPath, FileMode.CreateNew, FileAccess.Write, FileShare.None); break; } catch (IOException) { Thread.Sleep(30); } }
    if (lockHandle == null) throw new IOException("Practice history busy");
    try { var merged = Read(dir); var known = new HashSet<string>(merged.Select(r => r.id)); bool changed = false;
      // Unknown ids are added. A known id is replaced only when the incoming row is
      // "server-recomputed" and the stored one is not; other duplicates are ignored.
      foreach (var row in records) { if (known.Add(row.id)) { merged.Add(row); changed = true; } else if (row.verificationStatus=="server-recomputed") { int existing = merged.FindIndex(r => r.id==row.id); if (existing >= 0 && merged[existing].verificationStatus!="server-recomputed") { merged[existing] = row; changed = true; } } }
      // Returning still runs the finally, so the lock is released.
      if (!changed) return;
      // Sorted by UTC time and trimmed to the newest 10000: 10003 rows skip the 3 oldest.
      merged = merged.OrderBy(r => DateTime.Parse(r.date, null, DateTimeStyles.RoundtripKind).ToUniversalTime()).Skip(Math.Max(0, merged.Count-10000)).ToList();
      string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp"; File.WriteAllText(temp, Serializer().Serialize(merged), new UTF8Encoding(false));
      // File.Replace keeps the previous file as .bak, which Read falls back to.
      if (File.Exists(path)) File.Replace(temp, path, path + ".bak"); else File.Move(temp, path);
    } finally { lockHandle.Dispose(); File.Delete(lockPath); }
  }
  static JavaScriptSerializer Serializer(){ return new JavaScriptSerializer{MaxJsonLength=20000000}; }
  /// <summary>
  /// Throws InvalidDataException unless the id is 12–80 letters, digits or hyphens; language and
  /// kind come from fixed sets; wpm is 0–5000; accuracy is 0–100; seconds is 0–7200; activeSeconds
  /// is at most seconds+1; and the date parses. Weak-key names may have at most 4 chars with values
  /// 0–100000. Counts must be 0–1000000, the version lowercase and short, and testDuration 1–7200
  /// when present.
  /// </summary>
  public static void Validate(PracticeSession s){ DateTime parsed; if (s==null || string.IsNullOrEmpty(s.id) || s.id.Length<12 || s.id.Length>80 || !Regex.IsMatch(s.id,"^[a-zA-Z0-9-]+$") || !(new[]{"english","unicode"}.Contains(s.language)) || !(new[]{"lesson","review","test"}.Contains(s.kind)) || s.wpm<0 || s.wpm>5000 || s.accuracy<0 || s.accuracy>100 || double.IsNaN(s.seconds) || s.seconds<0 || s.seconds>7200 || double.IsNaN(s.activeSeconds) || s.activeSeconds<0 || s.activeSeconds>s.seconds+1 || !DateTime.TryParse(s.date,out parsed)) throw new InvalidDataException("Invalid practice session"); if(s.weak!=null && s.weak.Any(p=>p.Key.Length>4||p.Value<0||p.Value>100000)) throw new InvalidDataException("Invalid weak keys"); int?[] counts={s.typedCount,s.keystrokes,s.committedInputs,s.uncorrectedErrors,s.correctedErrors}; foreach(int?c in counts) if(c.HasValue && (c.Value<0||c.Value>1000000)) throw new InvalidDataException("Invalid assessment count"); if(s.metricVersion!=null && !Regex.IsMatch(s.metricVersion,"^[a-z0-9-]{1,40}$")) throw new InvalidDataException("Invalid assessment version"); if(s.testDuration.HasValue && (double.IsNaN(s.testDuration.Value)||s.testDuration.Value<1||s.testDuration.Value>7200)) throw new InvalidDataException("Invalid test duration"); }
  /// <summary>
  /// Without typedCount, the count is estimated from speed, taking 0.5 off first because stored wpm
  /// was rounded: 30 wpm over 60 s gives floor(29.5×5) = 147.
  /// </summary>
  public static int SampleCount(PracticeSession row){ return row.typedCount ?? (int)Math.Floor(Math.Max(0,row.wpm-0.5)*5*Math.Max(0,row.seconds)/60.0); }
  /// <summary>
  /// A missing sufficientSample counts as true, so older rows rely on the size and time checks.
  /// </summary>
  public static bool Sufficient(PracticeSession row){ return (row.sufficientSample ?? true) && SampleCount(row)>=TypingAssessment.MinimumSample && row.seconds>=TypingAssessment.MinimumSeconds; }
  public static bool Eligible(PracticeSession row){ return Sufficient(row) && row.wpm>0 && row.accuracy>0; }
  /// <summary>
  /// Rows with no version count as the older "codepoint-v0" measurement.
  /// </summary>
  public static string Measurement(PracticeSession row){ return row.metricVersion ?? "codepoint-v0"; }
  public static double Duration(PracticeSession row){ return row.testDuration ?? Math.Round(row.seconds,MidpointRounding.AwayFromZero); }
  /// <summary>
  /// Returns the latest earlier-or-same-time eligible test, other than current itself, with the
  /// same language, scope (default "passage") and measurement, and a duration within 1 s. Returns
  /// null if current is not an eligible test.
  /// </summary>
  public static PracticeSession Comparable(IEnumerable<PracticeSession> history, PracticeSession current){ if(current==null||current.kind!="test"||!Eligible(current))return null; return history.Where(s=>s.id!=current.id&&Eligible(s)&&s.language==current.language&&s.kind=="test"&&(s.scope??"passage")==(current.scope??"passage")&&Measurement(s)==Measurement(current)&&Math.Abs(Duration(s)-Duration(current))<=1&&DateTime.Parse(s.date).ToUniversalTime()<=DateTime.Parse(current.date).ToUniversalTime()).OrderBy(s=>DateTime.Parse(s.date).ToUniversalTime()).LastOrDefault(); }
  /// <summary>
  /// Drills are left out. Only tests that match the newest test's language, measurement and
  /// duration (±1 s) remain, so the speed line compares like with like.
  /// </summary>
  public static List<PracticeSession> ChartTests(IEnumerable<PracticeSession> history){ var allTests=history.Where(s=>s.kind=="test" && s.scope!="drill" && Eligible(s)).OrderBy(s=>DateTime.Parse(s.date).ToUniversalTime()).ToList(); var latest=allTests.LastOrDefault(); if(latest==null)return allTests; return allTests.Where(s=>s.language==latest.language && Measurement(s)==Measurement(latest) && Math.Abs(Duration(s)-Duration(latest))<=1).ToList(); }
  /// <summary>
  /// Any failure reading or checking the main file switches to .bak; if that also fails, its
  /// exception escapes, and with no .bak the first one is rethrown.
  /// </summary>
  public static List<PracticeSession> Read(string dir){ string path=Path.Combine(dir,"practice-history.json"); if(!File.Exists(path))return new List<PracticeSession>(); try{ var rows=Serializer().Deserialize<List<PracticeSession>>(File.ReadAllText(path,Encoding.UTF8)); rows.ForEach(Validate); return rows; }catch{ if(File.Exists(path+".bak")){ var backup=Serializer().Deserialize<List<PracticeSession>>(File.ReadAllText(path+".bak",Encoding.UTF8)); backup.ForEach(Validate); return backup; } throw; } }
  /// <summary>
  /// A lock file older than 30 s is deleted before retrying. A known id is never replaced. Rows are
  /// sorted by the raw date string, not by parsed time as in MergeShared.
  /// </summary>
  public static void Append(string dir,PracticeSession session){ Validate(session); Directory.CreateDirectory(dir); string path=Path.Combine(dir,"practice-history.json"), lockPath=path+".lock"; FileStream lockHandle=null; for(int attempt=0;attempt<100;attempt++){ try{ lockHandle=new FileStream(lockPath,FileMode.CreateNew,FileAccess.Write,FileShare.None); break; }catch(IOException){ try{ if(File.Exists(lockPath)&&DateTime.UtcNow-File.GetLastWriteTimeUtc(lockPath)>TimeSpan.FromSeconds(30))File.Delete(lockPath); }catch{} Thread.Sleep(30); } } if(lockHandle==null)throw new IOException("Practice history busy"); try{ var rows=Read(dir); if(!rows.Any(s=>s.id==session.id))rows.Add(session); rows=rows.OrderBy(s=>s.date).Skip(Math.Max(0,rows.Count-10000)).ToList(); string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp"; File.WriteAllText(temp,Serializer().Serialize(rows),new UTF8Encoding(false)); if(File.Exists(path))File.Replace(temp,path,path+".bak"); else File.Move(temp,path);}finally{lockHandle.Dispose();File.Delete(lockPath);} }
  /// <summary>
  /// Converts to Bangladesh time and keeps the date; if that zone can't be found, UTC+6 is used
  /// instead.
  /// </summary>
  public static DateTime Day(string date){ DateTime u=DateTime.Parse(date,null,DateTimeStyles.RoundtripKind).ToUniversalTime(); try{return TimeZoneInfo.ConvertTimeFromUtc(u,TimeZoneInfo.FindSystemTimeZoneById("Bangladesh Standard Time")).Date;}catch{return u.AddHours(6).Date;} }
}
internal class ProgressChart : Control {
  /// <summary>
  /// Filled once in the constructor; rows added later are not shown.
  /// </summary>
  readonly DaySummary[] days; readonly bool english;
  sealed class DaySummary {
    public DateTime Date; public double Minutes; public double? Wpm; public double? Accuracy;
  }
  /// <summary>
  /// Covers today−6 through today in Bangladesh days. Minutes sum activeSeconds over all of a day's
  /// sessions. WPM is the day's latest ChartTests row. Accuracy averages eligible rows that use the
  /// current Version. A day with no data gets null, shown as "—".
  /// </summary>
  public ProgressChart(List<PracticeSession> rows,int width){english=Ui.Language=="en";Size=new Size(width,260);DoubleBuffered=true;BackColor=Color.FromArgb(255,253,244);AccessibleName=english?"Seven days of progress":"গত সাত দিনের অগ্রগতি";var speedTests=PracticeStore.ChartTests(rows);var today=PracticeStore.Day(DateTime.UtcNow.ToString("o"));days=Enumerable.Range(0,7).Select(offset=>{var date=today.AddDays(offset-6);var daySessions=rows.Where(s=>PracticeStore.Day(s.date)==date).ToList();var valid=daySessions.Where(s=>PracticeStore.Eligible(s)&&PracticeStore.Measurement(s)==TypingAssessment.Version).ToList();var latest=speedTests.LastOrDefault(s=>PracticeStore.Day(s.date)==date);return new DaySummary{Date=date,Minutes=daySessions.Sum(s=>s.activeSeconds)/60,Wpm=latest==null?(double?)null:latest.wpm,Accuracy=valid.Count==0?(double?)null:valid.Average(s=>s.accuracy)};}).ToArray();AccessibleDescription=string.Join("; ",days.Select(day=>day.Date.ToString("dd/MM")+": "+day.Minutes.ToString("0.0")+(english?" minutes, ":" মিনিট, ")+Display(day.Wpm,"0")+" WPM, "+Display(day.Accuracy,"0")+(english?" percent accuracy":"% নির্ভুলতা")));}
  static string Display(double? value,string format){return value==null?"—":value.Value.ToString(format);}
  /// <summary>
  /// Three stacked bands at 0, 78 and 156 px. Scales have floors so small values don't fill a band:
  /// minutes ≥5, WPM ≥25, accuracy fixed at 100.
  /// </summary>
  protected override void OnPaint(PaintEventArgs e){base.OnPaint(e);var g=e.Graphics;g.SmoothingMode=System.Drawing.Drawing2D.SmoothingMode.AntiAlias;var ink=NativeTheme.Dark?Brushes.Gainsboro:Brushes.DarkSlateGray;double max=Math.Max(5,days.Max(d=>d.Minutes));double maxWpm=Math.Max(25,days.Max(d=>d.Wpm??0));using(var title=new Font("Nirmala UI",10F,FontStyle.Bold))using(var small=new Font("Segoe UI",8F)){DrawSeries(g,title,small,ink,0,english?"Active minutes":"সক্রিয় মিনিট",days.Select(d=>(double?)d.Minutes).ToArray(),max,"0.0",Color.FromArgb(28,137,95));DrawSeries(g,title,small,ink,78,"WPM",days.Select(d=>d.Wpm).ToArray(),maxWpm,"0",Color.FromArgb(83,114,206));DrawSeries(g,title,small,ink,156,english?"Accuracy (%)":"নির্ভুলতা (%)",days.Select(d=>d.Accuracy).ToArray(),100,"0",Color.FromArgb(175,99,52));for(int i=0;i<days.Length;i++)g.DrawString(days[i].Date.ToString("dd/MM"),small,ink,Position(i)-15,239);}}
  /// <summary>
  /// Seven columns across Width−46 with 23 px margins: at width 460, day 3 is at 23+414×3/6 = 230.
  /// </summary>
  float Position(int day){return 23+(Width-46)*day/6f;}
  /// <summary>
  /// The baseline is at top+67, and a value rises up to 32 px: half the maximum sits at top+51. A
  /// null value draws a dash and breaks the line.
  /// </summary>
  void DrawSeries(Graphics g,Font title,Font display,Brush ink,int top,string name,double?[] values,double maximum,string format,Color color){g.DrawString(name,title,ink,4,top+2);using(var axis=new Pen(NativeTheme.Dark?Color.DimGray:Color.FromArgb(195,209,189)))using(var line=new Pen(color,2F))using(var brush=new SolidBrush(color)){g.DrawLine(axis,Position(0),top+67,Position(6),top+67);PointF? previous=null;for(int i=0;i<values.Length;i++){float x=Position(i);if(values[i]==null){g.DrawString("—",display,ink,x-6,top+50);previous=null;continue;}var point=new PointF(x,top+67-(float)(values[i].Value/maximum)*32);if(previous!=null)g.DrawLine(line,previous.Value,point);g.FillEllipse(brush,point.X-3,point.Y-3,6,6);string label=Display(values[i],format);g.DrawString(label,display,ink,point.X-g.MeasureString(label,display).Width/2,point.Y-16);previous=point;}}}
}
internal class HomeHeroPanel : Panel {
  Image artwork;
  public HomeHeroPanel() {
    DoubleBuffered = true; BackColor = Color.FromArgb(0, 101, 99);
    string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "home-hero.png");
    // Copying into a new Bitmap lets the source be disposed, so the file is not held open.
    if (File.Exists(path)) using (Image source = Image.FromFile(path)) artwork = new Bitmap(source);
  }
  protected override void OnPaint(PaintEventArgs e) {
    base.OnPaint(e);
    if (artwork == null) return;
    // Fits the image into the left 60% and centres it: a 1000×200 panel with an 800×400 image
    // gives scale 0.5, so 400×200 drawn at x = 100.
    float scale = Math.Min(Width * .6f / artwork.Width, Height / (float)artwork.Height), w = artwork.Width * scale, h = artwork.Height * scale;
    e.Graphics.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
    e.Graphics.DrawImage(artwork, (Width * .6f - w) / 2, (Height - h) / 2, w, h);
  }
  protected override void Dispose(bool disposing) { if (disposing && artwork != null) { artwork.Dispose(); artwork = null; } base.Dispose(disposing); }
}
internal class LessonCheckpoint {
  public string lessonId; public bool finished;
}
