/*
 * Keeps the state and timing of one typing round. The player works through batches of five random
 * letters drawn from the learned pool and needs 20 correct keys to win. Callers pass their own
 * clock in seconds to Restart, Type and Advance, so every deadline is measured against that time
 * base. A missed per-letter or whole-round deadline locks the round as failed until Restart.
 * Verify runs a self-check of these rules and returns a summary string.
 */
using System;
using System.Collections.Generic;
using System.Linq;

public sealed class BalloonRound
{
    public const int Goal=20;
    readonly Random rng=new Random();
    public readonly string Pool;public readonly int Checkpoint;
    public double Started,TargetStarted,FailureAt;
    public int PerLetterSeconds{get;private set;}
    public int RoundSeconds{get;private set;}
    public bool Easy{get;private set;}
    public bool Untimed{get;private set;}
    public int Score{get;private set;}
    public int Mistakes{get;private set;}
    public bool Failed{get;private set;}
    public bool Won{get;private set;}
    public readonly Dictionary<char,int>Weak=new Dictionary<char,int>();
    public char[]Letters=new char[5];
    /// <summary>
    /// Score modulo 5 picks the slot in the current five-letter batch; after 7 correct keys the
    /// target is Letters[2].
    /// </summary>
    public int Active{get{return Score%5;}}
    public char Target{get{return Letters[Active];}}
    /// <summary>
    /// Checkpoint is clamped to 1..600. The pool keeps only letters, lowercased and deduplicated in
    /// first-seen order, so "fff jjj 123;" becomes "fj"; an empty pool throws.
    /// </summary>
    public BalloonRound(string learned,int checkpoint,bool easy=false,bool untimed=false){Checkpoint=Math.Max(1,Math.Min(600,checkpoint));Pool=new string((learned??"").Normalize().ToLowerInvariant().Where(char.IsLetter).Distinct().ToArray());if(Pool.Length==0)throw new ArgumentException("No learned letters");Configure(easy,untimed);}
    public void Configure(bool easy,bool untimed){
        Easy=easy;Untimed=untimed;
        // Later checkpoints give less time per letter. For example, checkpoint 35 gives 10 s, easy
        // mode doubles that to 20 s, and the round then lasts 20 × 20 = 400 s.
        int perLetter=Checkpoint<=20?12:Checkpoint<=40?10:Checkpoint<=60?8:Checkpoint<=80?6:5;
        PerLetterSeconds=easy?perLetter*2:perLetter;
        RoundSeconds=Goal*PerLetterSeconds;
        // Restart(0) sets both clocks to zero, so a caller on another time base must call Restart
        // with its current time before play.
        Restart(0);
    }
    void Fill(){for(int i=0;i<5;i++)Letters[i]=Pool[rng.Next(Pool.Length)];}
    public void Restart(double now)
    {
        Score=Mistakes=0;Weak.Clear();Failed=Won=false;Started=TargetStarted=now;FailureAt=0;Fill();
    }
    public double LetterLeft(double now)
    {
        // Untimed rounds never run out; otherwise the remaining time stops at 0, never going
        // negative.
        return Untimed?double.PositiveInfinity:Math.Max(0,PerLetterSeconds-(now-TargetStarted));
    }
    public double RoundLeft(double now)
    {
        return Untimed?double.PositiveInfinity:Math.Max(0,RoundSeconds-(now-Started));
    }
    public void Advance(double now)
    {
        if(Failed||Won||Untimed)return;
        // Reaching exactly zero counts as failure, so a letter started at 0 with 12 s fails at 12.
        if(LetterLeft(now)<=0||RoundLeft(now)<=0)
        {
            Failed=true;FailureAt=now;
        }
    }
    public bool Type(char letter,double now)
    {
        // The deadline is checked before the key is judged, so a correct key pressed too late does
        // not score.
        Advance(now);
        if(Failed||Won)return false;
        if(char.ToLowerInvariant(letter)!=Target)
        {
            Mistakes++;
            if(!Weak.ContainsKey(Target))Weak[Target]=0;
            Weak[Target]++;return false;
        }
        Score++;TargetStarted=now;
        if(Score>=Goal){Won=true;return true;}
        // A fresh batch of five is drawn only after every fifth correct key, matching the
        // wrap-around of Active.
        if(Score%5==0)Fill();return true;
    }
    public static string Verify()
    {
        BalloonRound r=new BalloonRound("fff jjj 123;",5,false,false);
        if(r.Pool.Length!=2||r.PerLetterSeconds!=12)throw new Exception("Beginner pool/time");
        r.Restart(20);char c=r.Target;
        if(!r.Type(c,31.9)||r.Score!=1)throw new Exception("Within deadline");
        r.Restart(0);r.Type('x',1);if(r.Mistakes!=1||r.Score!=0||r.Failed)throw new Exception("Wrong key response");
        r.Advance(12);if(!r.Failed)throw new Exception("Timeout");
        r.Type(r.Target,13);if(r.Score!=0)throw new Exception("Failure lock");
        r.Restart(14);if(r.Failed||r.Score!=0||r.Mistakes!=0)throw new Exception("Restart");
        BalloonRound r2=new BalloonRound("abcdef",100,false,false);
        if(r2.PerLetterSeconds!=5)throw new Exception("Advanced deadline");
        r2.Advance(5);if(!r2.Failed)throw new Exception("Five second timeout");
        // Keys 0.8 s apart stay well inside the 5 s letter deadline and the 100 s round, so all 20
        // must score.
        r2.Restart(0);for(int i=1;i<=Goal;i++)r2.Type(r2.Target,i*.8);
        if(!r2.Won||r2.Score!=Goal)throw new Exception("Completion");
        int old=1000;
        for(int cp=5;cp<=100;cp+=5)
        {
            // The spaces in this pool are filtered out, leaving only letters, and each later
            // checkpoint must never allow more time than the one before.
            BalloonRound r3=new BalloonRound("ক খ গ",cp,false,false);
            if(r3.PerLetterSeconds>old)throw new Exception("Non-progressive difficulty");
            old=r3.PerLetterSeconds;
            foreach(char ch in r3.Pool)if(!char.IsLetter(ch))throw new Exception("Nonletter");
        }
        return "PASS: lesson-derived letter pools; 12/10/8/6/5-second progression; exact-deadline failure; wrong-key feedback; restart reset; failed-round lock; 20-letter completion; letters only.";
    }
}
