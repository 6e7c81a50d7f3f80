/*
 * Plain data types for a finished practice session and for computed typing results, with no logic
 * beyond the fixed values on TypingMetrics.
 */
using System.Collections.Generic;

// Session records are app-local learning evidence.
public class PracticeSession {
    public string lessonId {get;set;}
    public string contentVersion {get;set;}
    public string id {get;set;}
    public string language {get;set;}
    public string kind {get;set;}
    public string scope {get;set;}
    public int wpm {get;set;}
    public int accuracy {get;set;}
    public double seconds {get;set;}
    public double activeSeconds {get;set;}
    public string date {get;set;}
    public Dictionary<string,int> weak {get;set;}

    // Additive provenance fields.
    public int? typedCount {get;set;}
    public int? keystrokes {get;set;}
    public int? committedInputs {get;set;}
    public int? uncorrectedErrors {get;set;}
    public int? correctedErrors {get;set;}
    public bool? sufficientSample {get;set;}
    public string metricVersion {get;set;}
    public double? testDuration {get;set;}
    public string attemptHistoryId {get;set;}
    public string verificationId {get;set;}
    public string verificationStatus {get;set;}
}

// Grapheme-aware result. Eligibility follows the sufficient-sample flag;
// the minimum sample is 25 units and ten active seconds.
public class TypingMetrics {
    public int wpm, accuracy, typedCount, targetCount, correctCount, rawTypedCount;
    public int committedInputs, uncorrectedErrors, correctedErrors;
    /// <summary>
    /// Unlike the other counts, keystrokes is nullable, so an absent count stays distinct from
    /// zero.
    /// </summary>
    public int? keystrokes;
    public bool hasInput, sufficientSample;
    /// <summary>
    /// eligible only mirrors sufficientSample. The minimum values below are fixed and are not
    /// checked anywhere in this class.
    /// </summary>
    public bool eligible{get{return sufficientSample;}}
    public int minimumSample {get{return TypingAssessment.MinimumSample;}}
    public double minimumSeconds {get{return TypingAssessment.MinimumSeconds;}}
    public string metricVersion {get{return TypingAssessment.Version;}}
}
