/// <summary>
/// Holds the outcome of one lesson attempt as settable properties with no logic; lessonId and
/// contentVersion link it to a Lesson.
/// </summary>
public class Result
{
    public string contentVersion { get; set; }
    public string lessonId { get; set; }
    public int wpm { get; set; }
    public int accuracy { get; set; }
    public bool passed { get; set; }
    public string date { get; set; }
    public int stars { get; set; }
    public double seconds { get; set; }
    public int errors { get; set; }
    public string weak { get; set; }

    /// <summary>
    /// Optional detail follows; the nullable members default to null, which keeps an unrecorded
    /// count apart from a real zero.
    /// </summary>
    public string metricVersion { get; set; }
    public double? testDuration { get; set; }
    public string attemptHistoryId { get; set; }
    public string verificationId { get; set; }
    public string verificationStatus { get; set; }
    public int? typedCount { get; set; }
    public int? keystrokes { get; set; }
    public int? committedInputs { get; set; }
    public int? uncorrectedErrors { get; set; }
    public int? correctedErrors { get; set; }
    public bool? sufficientSample { get; set; }
}
