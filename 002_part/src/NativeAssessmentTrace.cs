/*
 * Records each edit as one event by comparing the previous and new text after normalization,
 * measured in Unicode code points, and keeps the events in order until a limit is crossed.
 */
using System;
using System.Collections.Generic;
using System.Drawing.Drawing2D;
using System.Linq;
using System.Web.Script.Serialization;
using System.Windows.Forms;

/// <summary>
/// Records the text edits of a typing assessment as replayable events
/// (time, position, deleted length, inserted text). The trace becomes invalid
/// and is cleared once it grows past its size or time limits.
/// </summary>
public sealed class NativeAssessmentTrace {
    public string LessonId, Language, Kind, Scope;
    public int Duration;
    public bool Valid { get; private set; }
    private readonly List<object[]> events = new List<object[]>();
    private int budget;
    private long last;
    public NativeAssessmentTrace(string lessonId, string language, string kind, int duration,
        string scope = "passage") {
        LessonId = lessonId; Language = language; Kind = kind;
        Duration = duration; Scope = scope; Valid = true;
    }
    public void Record(string before, string after, long elapsedMilliseconds) {
        if (!Valid) return;
        before = TypingAssessment.Normalize(before);
        after = TypingAssessment.Normalize(after);
        if (before == after) return;
        var old = TypingAssessment.CodePoints(before);
        var next = TypingAssessment.CodePoints(after);
        int p = 0, s = 0;
        while (p < old.Length && p < next.Length && old[p] == next[p]) p++;
        while (s < old.Length - p && s < next.Length - p &&
               old[old.Length - 1 - s] == next[next.Length - 1 - s]) s++;
        var text = string.Join("", next.Skip(p).Take(next.Length - p - s).ToArray());
        // Times below zero become zero, and a time earlier than the previous event takes that
        // event's time, so events never go back in time.
        long at = Math.Max(last, Math.Max(0, elapsedMilliseconds));
        budget += System.Text.Encoding.UTF8.GetByteCount(text) + 48;
        // Crossing any limit (36000 events, the byte budget, 256 inserted code points or 7200000
        // ms) clears all events, and the early return in Record then ignores every later call.
        if (events.Count >= 36000 || budget > 850000 ||
            next.Length - p - s > 256 || at > 7200000) {
            Valid = false; events.Clear(); return;
        }
        events.Add(new object[] { at, p, old.Length - p - s, text });
        last = at;
    }
    public object[][] Snapshot() {
        // Each event array is copied, so changing the result does not change the stored events.
        return events.Select(e => (object[])e.Clone()).ToArray();
    }
    public int Count { get { return events.Count; } }
}
