/*
 * Data classes with settable properties: one for an assessment challenge from the service, one for
 * the receipt of a stored result and its practice history.
 */
using System.Web.Script.Serialization;
using System.Windows.Forms;

public sealed class CloudAssessmentProof {
    public string attemptId { get; set; }
    public string challenge { get; set; }
    public string targetHash { get; set; }
    public long expiresAt { get; set; }
    public string verificationStatus { get; set; }
    public string metricVersion { get; set; }
}

public sealed class CloudAssessmentReceipt {
    public string lessonId { get; set; }
    public string kind { get; set; }
    public Result result { get; set; }
    public PracticeSession history { get; set; }
}
