using System;
using System.Collections.Generic;
using System.Linq;

namespace Telreria
{
    /// <summary>
    /// The vocabulary of the browser.* pipe commands that the browser host sends, and the
    /// limits the client applies to them. The replies are BrowserReply (BrowserProtocol.cs).
    /// </summary>
    public static class BrowserBridge
    {
        public static class Commands
        {
            private const string Prefix = "browser.";

            /// <summary>
            /// Every "browser." command belongs to the browser bridge, so one it does not know is
            /// answered with a BrowserReply, not with the pipe's "unknown command". The command
            /// is compared as the pipe handler has it (lower-cased when it carried arguments).
            /// </summary>
            public static bool IsBrowserCommand(string command)
            {
                return command != null && command.Length > Prefix.Length && command.StartsWith(Prefix, StringComparison.Ordinal);
            }
        }

        /// <summary>
        /// The values a browser.get asks for, carried in the link's what= as a comma separated
        /// list, for example what=username,password.
        /// </summary>
        public static class What
        {
            private static readonly string[] Known = ["username", "password", "otp"];

            /// <summary>
            /// The names in the list, trimmed, lower-cased and each once, in the order asked;
            /// empty for null or blank. Unknown names are kept for AreValid to refuse.
            /// </summary>
            public static List<string> Parse(string? what)
            {
                if (string.IsNullOrWhiteSpace(what)) { return new List<string>(); }
                return what.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(name => name.ToLowerInvariant())
                    .Distinct()
                    .ToList();
            }

            /// <summary>At least one value is asked for, and each is a username, a password or an otp.</summary>
            public static bool AreValid(List<string> whats)
            {
                return whats != null && whats.Count > 0 && whats.All(Known.Contains);
            }
        }

        public static class Limits
        {
            private const int DefaultPasswordLength = 16;
            private const int MinPasswordLength = 8;
            private const int MaxPasswordLength = 128;

            /// <summary>
            /// The length of a password generated for the browser: the default when none (or
            /// nothing above 0) was asked for, otherwise the asked length kept within 8..128.
            /// </summary>
            public static int ClampPasswordLength(int requested)
            {
                if (requested <= 0) { return DefaultPasswordLength; }
                return Math.Clamp(requested, MinPasswordLength, MaxPasswordLength);
            }
        }

        public static class Status
        {
            /// <summary>
            /// True when a reply to a browser command is a bare status word (such as "locked" or
            /// "error", which the pipe handler gives before or instead of a BrowserReply) rather
            /// than a serialized BrowserReply.
            /// </summary>
            public static bool IsBare(string reply)
            {
                if (string.IsNullOrWhiteSpace(reply)) { return false; }
                return BrowserReply.DescribeStatus(reply.Trim().ToLowerInvariant()) != "";
            }
        }
    }
}
