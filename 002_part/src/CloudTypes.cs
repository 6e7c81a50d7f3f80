/*
 * The values that NativeCloudSync and the window pass around: a transport's reply, the stored
 * account link, the account's state on the progress service, a pending browser sign-in, and the
 * error that carries the service's status code (0 when nothing was sent or the reply was not valid).
 */
using System;
using System.Collections.Generic;
using System.Web.Script.Serialization;

public sealed class CloudTransportResponse {
    public CloudTransportResponse(int statusCode, string body) { StatusCode = statusCode; Body = body ?? ""; }
    public int StatusCode { get; private set; }
    public string Body { get; private set; }
}

/// <summary>
/// The same JSON as the approved poll reply and the plain text inside cloud-link.bin.
/// </summary>
public sealed class CloudLink {
    public string accountKey { get; set; }
    public string token { get; set; }
    public string email { get; set; }
    public long expiresAt { get; set; }
    [ScriptIgnore] public bool Expired { get { return expiresAt <= NativeCloudSync.UnixNow(); } }
}

public sealed class CloudState {
    public string accountKey { get; set; }
    public string email { get; set; }
    public long expiresAt { get; set; }
    public Dictionary<string, Result> results { get; set; }
    public List<PracticeSession> history { get; set; }
}

/// <summary>
/// Verifier and Attempt stay on this machine: only the poll sends the verifier.
/// </summary>
public sealed class DesktopLogin {
    public string requestId { get; set; }
    public string authorizeUrl { get; set; }
    public string code { get; set; }
    public int pollInterval { get; set; }
    public long expiresAt { get; set; }
    internal string Verifier { get; set; }
    internal long Attempt { get; set; }
}

public sealed class CloudSyncException : Exception {
    public CloudSyncException(string message, int statusCode) : base(message) { StatusCode = statusCode; }
    public int StatusCode { get; private set; }
}
