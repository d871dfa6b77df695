using System;

namespace Telreria
{
    /// <summary>
    /// Why the passphrase (and the MFA code) might be asked for. AuthPolicy decides from this
    /// what is due.
    /// </summary>
    public enum AuthContext
    {
        /// <summary>A confirmation before showing or using a credential (the default).</summary>
        Confirm = 0,
        /// <summary>Removing, revealing or exporting data: the passphrase and MFA are always asked.</summary>
        Sensitive,
        /// <summary>
        /// Unlocking a session that has already been signed into this run. The lock screen sets
        /// it under the name NoMFAAllowed; the one-click unlock checks it under this one.
        /// </summary>
        Unlock,
        NoMFAAllowed = Unlock,
        /// <summary>The lock button: the passphrase and MFA are both asked.</summary>
        MFA,
        /// <summary>The first unlock of this run of the client.</summary>
        AllowFirstTime,
    }

    /// <summary>
    /// What has to be entered. There is no MFA-only step: the MFA code is always asked after
    /// the passphrase.
    /// </summary>
    public enum AuthRequirement
    {
        /// <summary>Nothing is due; also called Nothing.</summary>
        None = 0,
        Nothing = None,
        PassPhrase,
        PassPhraseAndMFA,
    }

    /// <summary>
    /// The rules that decide when the passphrase and the MFA code are asked, from the policy
    /// names in Values.PassPhrasePolicy and Values.MFAPolicy.
    /// PassPhrasePolicy: OnOpen = when the client opens, OnUnlock = at every unlock,
    /// Always = at every prompt.
    /// MFAPolicy: Weekly/Daily = when the last verification is more than 7 days/1 day old,
    /// OnOpen = once per run, OnUnlock = at every unlock, Always = at every prompt.
    /// </summary>
    public static class AuthPolicy
    {
        private static readonly TimeSpan Week = TimeSpan.FromDays(7);
        private static readonly TimeSpan Day = TimeSpan.FromDays(1);

        /// <summary>
        /// The value in force: the host's when it names a policy, otherwise the one stored on
        /// this computer, otherwise the fallback. A host value that names no policy (such as
        /// TechDefined) leaves the choice to this computer.
        /// </summary>
        public static string Effective(string hostValue, string localValue, Func<string, string> canonical, string fallback)
        {
            string host = canonical(hostValue ?? "");
            if (!string.IsNullOrEmpty(host)) { return host; }
            string local = canonical(localValue ?? "");
            if (!string.IsNullOrEmpty(local)) { return local; }
            return fallback;
        }

        /// <summary>
        /// True when the host sets the policy for the whole company, so this computer's choice
        /// does not count.
        /// </summary>
        public static bool IsCompanyWide(string hostValue, Func<string, string> canonical)
        {
            return !string.IsNullOrEmpty(canonical(hostValue ?? ""));
        }

        /// <summary>
        /// True when a timed MFA policy (Weekly, Daily) has run out since the last verification.
        /// Other policies are never due by time.
        /// </summary>
        public static bool IsMFADueByTime(string mfaPolicy, DateTime lastMFAVerified, DateTime now)
        {
            switch (Values.MFAPolicy.Canonical(mfaPolicy ?? ""))
            {
                case Values.MFAPolicy.Weekly:
                    return now - lastMFAVerified > Week;
                case Values.MFAPolicy.Daily:
                    return now - lastMFAVerified > Day;
                default:
                    return false;
            }
        }

        /// <summary>
        /// What must be entered for a prompt of this context. MFA is only ever due when it is
        /// set up (hasMFA); when it is due the passphrase is asked with it.
        /// </summary>
        public static AuthRequirement GetRequirement(AuthContext context, string ppPolicy, string mfaPolicy, bool hasMFA,
                                                     bool mfaVerifiedThisSession, DateTime lastMFAVerified, DateTime now)
        {
            bool mfaDue = hasMFA && IsMFADue(context, mfaPolicy, mfaVerifiedThisSession, lastMFAVerified, now);
            if (mfaDue) { return AuthRequirement.PassPhraseAndMFA; }
            return IsPassPhraseDue(context, ppPolicy) ? AuthRequirement.PassPhrase : AuthRequirement.None;
        }

        private static bool IsUnlock(AuthContext context) =>
            context == AuthContext.Unlock || context == AuthContext.AllowFirstTime;

        private static bool IsPassPhraseDue(AuthContext context, string ppPolicy)
        {
            // Sensitive actions and the lock button always ask; the first unlock of a run always
            // asks too, because the keys are not open before it.
            if (context == AuthContext.Sensitive || context == AuthContext.MFA || context == AuthContext.AllowFirstTime)
            {
                return true;
            }

            switch (Values.PassPhrasePolicy.Canonical(ppPolicy ?? ""))
            {
                case Values.PassPhrasePolicy.OnOpen:
                    return false;
                case Values.PassPhrasePolicy.OnUnlock:
                    return IsUnlock(context);
                default:
                    // Always, and anything unreadable.
                    return true;
            }
        }

        private static bool IsMFADue(AuthContext context, string mfaPolicy, bool mfaVerifiedThisSession, DateTime lastMFAVerified, DateTime now)
        {
            if (context == AuthContext.Sensitive || context == AuthContext.MFA)
            {
                return true;
            }

            switch (Values.MFAPolicy.Canonical(mfaPolicy ?? ""))
            {
                case Values.MFAPolicy.Weekly:
                case Values.MFAPolicy.Daily:
                    return IsMFADueByTime(mfaPolicy, lastMFAVerified, now);
                case Values.MFAPolicy.OnOpen:
                    return !mfaVerifiedThisSession;
                case Values.MFAPolicy.OnUnlock:
                    return IsUnlock(context);
                default:
                    // Always, and anything unreadable.
                    return true;
            }
        }
    }
}
