/*
 * Keeps per-lesson typing results in a JSON file and merges results from different sources. Save
 * writes a uniquely named temporary file and swaps it in, moving the previous file to ".bak". Load
 * falls back to that backup when Read rejects the main file. SaveShared takes a lock file, merges
 * the caller's records with what is on disk, and saves the result. Verify runs these steps in
 * order against a scratch folder.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

public static class ProgressStore {
    public static Dictionary<string,Result> Merge(Dictionary<string,Result> first,Dictionary<string,Result> second) {
        // Entries from first are copied as they are; an entry from second replaces one only when
        // Better prefers it, so on a tie first wins.
        var merged=new Dictionary<string,Result>(first);Result old;
        foreach (var pair in second) if(!merged.TryGetValue(pair.Key,out old)||Better(pair.Value,old))merged[pair.Key]=pair.Value;
        return merged;
    }
    static bool Better(Result next,Result old) {
        // A "server-recomputed" status wins over a different status on the same non-empty attempt
        // id, before pass or speed are compared.
        if(!string.IsNullOrEmpty(next.attemptHistoryId)&&next.attemptHistoryId==old.attemptHistoryId&&next.verificationStatus!=old.verificationStatus){
            if(next.verificationStatus=="server-recomputed")return true;
            if(old.verificationStatus=="server-recomputed")return false;
        }
        if(next.passed!=old.passed)return next.passed;
        // Between two passes only a strictly higher wpm wins: 27 beats 25, while 25 against 25
        // keeps old.
        if(next.passed)return next.wpm>old.wpm;
        DateTime a,b;
        if(DateTime.TryParse(next.date,null,System.Globalization.DateTimeStyles.RoundtripKind,out a)&&DateTime.TryParse(old.date,null,System.Globalization.DateTimeStyles.RoundtripKind,out b))return a.ToUniversalTime()>b.ToUniversalTime();
        // Reached when either date fails to parse; then the dates are compared as ordinal strings,
        // with null treated as empty.
        return string.Compare(next.date??"",old.date??"",StringComparison.Ordinal)>0;
    }
    public static void SaveShared(string path,Dictionary<string,Result> records) {
        var lockPath=path+".sync-lock";FileStream gate=null;Directory.CreateDirectory(Path.GetDirectoryName(path));
        // CreateNew fails while another process holds the lock file, so this waits up to 100 times
        // 30 ms and deletes a lock older than 30 seconds.
        for(int i=0;i<100;i++){
            try{gate=new FileStream(lockPath,FileMode.CreateNew,FileAccess.Write,FileShare.None);break;}
            catch(IOException){
                try{var age=DateTime.UtcNow-File.GetLastWriteTimeUtc(lockPath);if(File.Exists(lockPath)&&age>TimeSpan.FromSeconds(30))File.Delete(lockPath);}catch{}
                System.Threading.Thread.Sleep(30);
            }
        }
        if(gate==null)throw new IOException("অগ্রগতি অন্য জায়গায় সংরক্ষণ হচ্ছে; আবার চেষ্টা করো।");
        try{
            // Merging disk before records means entries saved by other copies survive, and the
            // caller's entry replaces one only when Better prefers it.
            string notice;var latest=Merge(Load(path,out notice),records);Save(path,latest);
            // Writes the merged set back into the caller's dictionary so it matches what was
            // saved.
            records.Clear();foreach(var pair in latest)records[pair.Key]=pair.Value;
        }finally{
            gate.Dispose();File.Delete(lockPath);
        }
    }
    public static Dictionary<string,Result> Read(string path) {
        if(new FileInfo(path).Length>10000000)throw new InvalidDataException("Backup too large");
        var serializer=new JavaScriptSerializer{MaxJsonLength=10000000};
        var data=serializer.Deserialize<Dictionary<string,Result>>(File.ReadAllText(path,Encoding.UTF8));if(data==null)throw new InvalidDataException("Empty backup");
        // Any entry with an empty key, a null value, negative wpm, or accuracy outside 0–100
        // rejects the whole file.
        foreach (var pair in data)if(string.IsNullOrEmpty(pair.Key)||pair.Value==null||pair.Value.wpm<0||pair.Value.accuracy<0||pair.Value.accuracy>100)throw new InvalidDataException("Invalid result");
        return data;
    }
    public static Dictionary<string,Result> Load(string path, out string notice) {
        notice="";if(!File.Exists(path))return new Dictionary<string,Result>();
        try{return Read(path);}catch{
            // The unreadable file is copied aside under a timestamped name, without overwriting,
            // before the backup is tried.
            try{File.Copy(path,path+".corrupt-"+DateTime.UtcNow.ToString("yyyyMMdd-HHmmssfff"),false);}catch{}
            try{var backup=Read(path+".bak");notice="অগ্রগতির ব্যাকআপ থেকে তথ্য ফিরিয়ে আনা হয়েছে।";return backup;}
            catch{notice="অগ্রগতি পড়া যায়নি। পুরোনো ফাইল রাখা আছে; নিজের ব্যাকআপ ফিরিয়ে আনতে পারো।";return new Dictionary<string,Result>();}
        }
    }
    public static void Save(string path, Dictionary<string,Result> records) {
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        var temporary=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try {
            using(var f=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None)){
                var serializer=new JavaScriptSerializer{MaxJsonLength=10000000};
                var bytes=Encoding.UTF8.GetBytes(serializer.Serialize(records));
                // Flush(true) pushes the bytes to disk before the swap, so the replaced file is
                // never partly written.
                f.Write(bytes,0,bytes.Length);f.Flush(true);
            }
            // File.Replace moves the old file to ".bak" as it swaps in the new one; the finally
            // block removes the temporary file if the swap never happened.
            if(File.Exists(path))File.Replace(temporary,path,path+".bak",true);
            else File.Move(temporary,path);
        } finally { if(File.Exists(temporary))File.Delete(temporary); }
    }
    public static void Verify(string folder) {
        Directory.CreateDirectory(folder);
        var path=Path.Combine(folder,"progress.json");
        var one=new Dictionary<string,Result>();one["english-1"]=new Result{wpm=25,accuracy=97,passed=true,date="2026-10-21"};
        Save(path,one);one["english-1"].wpm=27;Save(path,one);
        // Two saves must leave 27 in the main file and 25 in the backup.
        if(Read(path)["english-1"].wpm!=27 || Read(path+".bak")["english-1"].wpm!=25)throw new Exception("Atomic save/backup");
        File.WriteAllText(path,"{broken");
        string notice; var recovered=Load(Path.Combine(folder,"progress.json"),out notice);
        if(recovered["english-1"].wpm!=25||notice.Length==0)throw new Exception("Backup recovery");
        Save(Path.Combine(folder,"progress.json"),recovered);
        File.WriteAllText(Path.Combine(folder,"invalid.json"),"{\"bad\":{\"accuracy\":101}}");
        bool rejected=false;try{Read(Path.Combine(folder,"invalid.json"));}catch{rejected=true;}
        // Rejecting the file with accuracy 101 must leave the restored wpm of 25 in progress.json
        // untouched.
        if(!rejected||Read(Path.Combine(folder,"progress.json"))["english-1"].wpm!=25)throw new Exception("Invalid import protection");
    }
}
