using Telreria;
using Xunit;

namespace Telreria.Tests;

/// <summary>
/// When the passphrase and the MFA code are asked, as MainWindow.GetAuthRequirement,
/// AuthControl and the lock screen ask AuthPolicy.
/// </summary>
public class AuthPolicyTests
{
    static readonly DateTime Now = new(2025, 3, 10, 12, 0, 0);

    static AuthRequirement Requirement(AuthContext context, string pp, string mfa, bool hasMFA, bool verifiedThisRun, int hoursAgo)
        => AuthPolicy.GetRequirement(context, pp, mfa, hasMFA, verifiedThisRun, Now.AddHours(-hoursAgo), Now);

    // Without MFA set up only the passphrase policy counts.
    [Theory]
    [InlineData("OnOpen", AuthContext.Confirm, AuthRequirement.None)]
    [InlineData("OnOpen", AuthContext.NoMFAAllowed, AuthRequirement.None)]
    [InlineData("OnOpen", AuthContext.AllowFirstTime, AuthRequirement.PassPhrase)]
    [InlineData("OnOpen", AuthContext.MFA, AuthRequirement.PassPhrase)]
    [InlineData("OnOpen", AuthContext.Sensitive, AuthRequirement.PassPhrase)]
    [InlineData("OnUnlock", AuthContext.Confirm, AuthRequirement.None)]
    [InlineData("OnUnlock", AuthContext.NoMFAAllowed, AuthRequirement.PassPhrase)]
    [InlineData("OnUnlock", AuthContext.AllowFirstTime, AuthRequirement.PassPhrase)]
    [InlineData("OnUnlock", AuthContext.MFA, AuthRequirement.PassPhrase)]
    [InlineData("OnUnlock", AuthContext.Sensitive, AuthRequirement.PassPhrase)]
    [InlineData("Always", AuthContext.Confirm, AuthRequirement.PassPhrase)]
    [InlineData("Always", AuthContext.NoMFAAllowed, AuthRequirement.PassPhrase)]
    [InlineData("Always", AuthContext.AllowFirstTime, AuthRequirement.PassPhrase)]
    [InlineData("Always", AuthContext.MFA, AuthRequirement.PassPhrase)]
    [InlineData("Always", AuthContext.Sensitive, AuthRequirement.PassPhrase)]
    public void Passphrase_policy_per_context(string pp, AuthContext context, AuthRequirement expected)
    {
        Assert.Equal(expected, Requirement(context, pp, "Always", hasMFA: false, verifiedThisRun: false, hoursAgo: 1));
    }

    // With MFA set up: is the code due? (The passphrase policy is OnOpen, so nothing else asks.)
    [Theory]
    // Timed: a day or a week since the last verification, whether or not it was this run.
    [InlineData("Daily", AuthContext.Confirm, true, 2, false)]
    [InlineData("Daily", AuthContext.Confirm, true, 48, true)]
    [InlineData("Daily", AuthContext.NoMFAAllowed, true, 48, true)]
    [InlineData("Weekly", AuthContext.NoMFAAllowed, true, 48, false)]
    [InlineData("Weekly", AuthContext.AllowFirstTime, false, 48, false)]
    [InlineData("Weekly", AuthContext.AllowFirstTime, false, 24 * 8, true)]
    [InlineData("Weekly", AuthContext.Confirm, true, 24 * 8, true)]
    // Once per run.
    [InlineData("OnOpen", AuthContext.AllowFirstTime, false, 2, true)]
    [InlineData("OnOpen", AuthContext.Confirm, false, 2, true)]
    [InlineData("OnOpen", AuthContext.Confirm, true, 24 * 8, false)]
    [InlineData("OnOpen", AuthContext.NoMFAAllowed, true, 24 * 8, false)]
    // Every unlock, not for confirmations.
    [InlineData("OnUnlock", AuthContext.NoMFAAllowed, true, 0, true)]
    [InlineData("OnUnlock", AuthContext.AllowFirstTime, true, 0, true)]
    [InlineData("OnUnlock", AuthContext.Confirm, false, 24 * 8, false)]
    // Every prompt.
    [InlineData("Always", AuthContext.Confirm, true, 0, true)]
    // The lock button and sensitive actions ask for it whatever the policy.
    [InlineData("Weekly", AuthContext.MFA, true, 0, true)]
    [InlineData("OnUnlock", AuthContext.Sensitive, true, 0, true)]
    public void MFA_policy_per_context(string mfa, AuthContext context, bool verifiedThisRun, int hoursAgo, bool mfaDue)
    {
        var requirement = Requirement(context, "OnOpen", mfa, hasMFA: true, verifiedThisRun, hoursAgo);
        Assert.Equal(mfaDue, requirement == AuthRequirement.PassPhraseAndMFA);
    }

    [Fact]
    public void Nothing_due_on_a_relock_allows_the_one_click_unlock()
    {
        // The lock screen sets NoMFAAllowed for a signed-in session; AuthControl offers the
        // one-click unlock for Unlock with nothing due, and MainWindow tests for Nothing.
        var requirement = Requirement(AuthContext.NoMFAAllowed, "OnOpen", "Weekly", hasMFA: true, verifiedThisRun: true, hoursAgo: 2);
        Assert.Equal(AuthContext.Unlock, AuthContext.NoMFAAllowed);
        Assert.Equal(AuthRequirement.None, requirement);
        Assert.Equal(AuthRequirement.Nothing, requirement);
    }

    // The idle timer's check: only the timed policies run out.
    [Theory]
    [InlineData("Daily", 23, false)]
    [InlineData("Daily", 25, true)]
    [InlineData("Weekly", 24 * 6, false)]
    [InlineData("weekly", 24 * 8, true)]
    [InlineData("OnOpen", 24 * 365, false)]
    [InlineData("Always", 24 * 365, false)]
    public void MFA_due_by_time(string mfa, int hoursAgo, bool due)
    {
        Assert.Equal(due, AuthPolicy.IsMFADueByTime(mfa, Now.AddHours(-hoursAgo), Now));
    }

    // The host's value wins when it names a policy; TechDefined or nothing leaves it to this
    // computer, and an unreadable local value falls back.
    [Theory]
    [InlineData("Always", "OnOpen", "Always")]
    [InlineData("onunlock", "Always", "OnUnlock")]
    [InlineData("TechDefined", "OnOpen", "OnOpen")]
    [InlineData("", "onopen", "OnOpen")]
    [InlineData(null, "bogus", "Always")]
    [InlineData("", "", "Always")]
    public void Effective_passphrase_policy(string? host, string? local, string expected)
    {
        Assert.Equal(expected, AuthPolicy.Effective(host!, local!, Values.PassPhrasePolicy.Canonical, "Always"));
    }

    [Theory]
    [InlineData("weekly", true)]
    [InlineData("TechDefined", false)]
    [InlineData("", false)]
    [InlineData(null, false)]
    public void Company_wide_when_the_host_names_a_policy(string? host, bool expected)
    {
        Assert.Equal(expected, AuthPolicy.IsCompanyWide(host!, Values.MFAPolicy.Canonical));
    }
}
