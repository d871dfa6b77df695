using System;
using System.Collections.Generic;
using System.Linq;
using Telreria;

namespace Telreria;

/// <summary>
/// One credential, by the fields the extension reads from it.
/// </summary>
public class BrowserCredential
{
    public string Uri { get; set; } = "";
    public string Site { get; set; } = "";
    public string Name { get; set; } = "";
    public string UserName { get; set; } = "";
    public string Password { get; set; } = "";
    public bool Used { get; set; }
}

/// <summary>
/// A credential the agent offers to a browser.
///
/// Only locators cross here: never a password, an OTP, or their lengths.
/// </summary>
public class BrowserCandidate
{
    /// <summary>
    /// Only locators and flags are carried; the credential's secret values are not.
    /// </summary>
    public string Uri { get; set; } = "";
    public string MatchedOrigin { get; set; } = "";

    /// <summary>Same vocabulary as the "type" request: "login" or "otp".</summary>
    public string AccountType { get; set; } = "";

    public string Name { get; set; } = "";
    public string Site { get; set; } = "";
    public string Description { get; set; } = "";
    public string UserName { get; set; } = "";

    /// <summary>Which vault it lives in.</summary>
    public string VaultName { get; set; } = "";

    /// <summary>Repository names, ';' separated, for one that is in several.</summary>
    public string Types { get; set; } = "";

    public string AgentType { get; set; } = "";
    public string Status { get; set; } = "";
    public bool IsShared { get; set; }
    public string AgentName { get; set; } = "";

    public bool IsOld { get; set; }
    public bool ForcePasswordRotationRequest { get; set; }
    public System.DateTime LastChanged { get; set; }

    // Rendering.
    public string FriendlyName { get; set; } = "";
    public string MachineName { get; set; } = "";
    public string RmmName { get; set; } = "";
    public bool HasOTP { get; set; }
    public bool HasPassword { get; set; }
}

/// <summary>
/// What the agent answers with - the same shape on every path.
/// </summary>
public class BrowserReply
{
    /// <summary>"ok", or the reason as a word: "denied", "locked".</summary>
    public string Status { get; set; } = "ok";

    /// <summary>Why <see cref="Status"/> is not "ok", for a human to read.</summary>
    public string Message { get; set; } = "";

    public Dictionary<string, string> Values { get; set; } = new();

    public string Value { get; set; } = "";

    public List<BrowserCandidate> Candidates { get; set; } = new();

    /// <summary>
    /// Null when nothing is selected.
    /// </summary>
    public BrowserCandidate? Selected { get; set; }

    public string Uri { get; set; } = "";

    public string Id { get; set; } = "";

    /// <summary>
    /// Status is not checked against any list. DescribeStatus gives the text for the known words.
    /// </summary>
    public static BrowserReply Of(string status, string message = "")
        => new BrowserReply { Status = status, Message = message };

    public static BrowserReply Ok()
        => new BrowserReply { Status = "ok" };

    public static BrowserReply FromBare(string reply)
    {
        // Trimmed and lower-cased because DescribeStatus matches its keys exactly. An unknown word
        // keeps its status with an empty message.
        var status = reply.Trim().ToLowerInvariant();
        return Of(status, DescribeStatus(status));
    }

    /// <summary>
    /// What an unanswered page is shown, per reply.
    /// </summary>
    public static string DescribeStatus(string status) => status switch
    {
        "locked" => "Unlock it, then open this again. Your passphrase is never typed into the browser.",
        "approval needed" => "Approve this request in TechIDClient to continue.",
        "no client" => "Start TechIDClient, then open this again.",
        "no host" => "Open TechIDClient, go to Settings and turn on the browser extension.",
        "disabled" => "An administrator has turned this off for your installation.",
        "not found" => "That credential is no longer available.",
        "none" => "Nothing is selected in TechIDClient.",
        "error" => "TechIDClient could not answer that request.",
        _ => "",
    };
}

public class BrowserRequest
{
    public string Command { get; set; } = "";
    public string Id { get; set; } = "";
    public string Url { get; set; } = "";
    public string What { get; set; } = "";
    public int Length { get; set; }
    public BrowserCredential? Credential { get; set; }

    public List<string> Origins { get; set; } = new();

    public string Tab { get; set; } = "";
}
