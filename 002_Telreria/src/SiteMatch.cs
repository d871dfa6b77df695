using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;

namespace Telreria
{
    /// <summary>
    /// Decides which credentials belong to a browser page, from the Site a credential was saved
    /// under and the page's address. A Site may be written as a whole link or as a bare host
    /// (with or without a port and a path).
    /// </summary>
    public static class SiteMatch
    {
        /// <summary>
        /// The host (lower case, no trailing dot) and the port written in a site or page address.
        /// Empty when there is no host a credential could match.
        /// </summary>
        public readonly struct Target
        {
            public Target(string host, int port, string scheme)
            {
                Host = host;
                Port = port;
                Scheme = scheme;
            }

            public string Host { get; }
            /// <summary>The port that was written; -1 when none was (or it is the scheme's default).</summary>
            public int Port { get; }
            /// <summary>"http", "https", or "" when the text named no scheme.</summary>
            internal string Scheme { get; }
            public bool IsEmpty => string.IsNullOrEmpty(Host);

            internal int EffectivePort => Port >= 0 ? Port : Scheme == "https" ? 443 : Scheme == "http" ? 80 : -1;
        }

        // A leading "word:" that is not followed by "//" nor by a port number: about:blank,
        // javascript:..., mailto:... have no host.
        private static readonly Regex SchemeWithoutAuthority = new Regex(@"^[A-Za-z][A-Za-z0-9+.\-]*:(?!//)(?!\d)", RegexOptions.Compiled);

        /// <summary>
        /// Second-level labels under which names are registered inside a country's domain
        /// (example.co.uk, example.com.au). No public-suffix list is available, so this is the
        /// common set.
        /// </summary>
        private static readonly HashSet<string> SecondLevelLabels = new(StringComparer.Ordinal)
        {
            "ac", "co", "com", "edu", "gob", "gov", "govt", "ltd", "mil", "ne", "net", "nom", "or", "org", "plc", "sch",
        };

        public static Target Parse(string site)
        {
            string text = (site ?? "").Trim();
            if (text.Length == 0) { return default; }

            string scheme = "";
            int sep = text.IndexOf("://", StringComparison.Ordinal);
            if (sep >= 0)
            {
                scheme = text.Substring(0, sep).ToLowerInvariant();
                // Only web pages carry credentials for a site.
                if (scheme != "http" && scheme != "https") { return default; }
            }
            else
            {
                if (SchemeWithoutAuthority.IsMatch(text)) { return default; }
                text = "http://" + text;
            }

            if (!Uri.TryCreate(text, UriKind.Absolute, out Uri? uri) || string.IsNullOrEmpty(uri.Host))
            {
                return default;
            }

            // An IPv6 host keeps its brackets, so "host:port" still reads.
            string host = (uri.HostNameType == UriHostNameType.IPv6 ? uri.Host : uri.IdnHost).ToLowerInvariant().TrimEnd('.');
            if (host.Length == 0) { return default; }
            // A bare host got "http://" only so it could be read: its port counts as written
            // unless it is 80.
            int port = uri.IsDefaultPort ? -1 : uri.Port;
            return new Target(host, port, scheme);
        }

        public static bool IsMatchableSite(string site) => !Parse(site).IsEmpty;

        /// <summary>
        /// True when a credential saved under <paramref name="site"/> belongs to the page: the
        /// page's host is the site's host or one under it within the same registrable domain,
        /// and a port written in the site is the page's port.
        /// </summary>
        public static bool Matches(string site, string pageUrl)
        {
            var saved = Parse(site);
            var page = Parse(pageUrl);
            if (saved.IsEmpty || page.IsEmpty) { return false; }

            bool hostMatches = page.Host == saved.Host ||
                (page.Host.EndsWith("." + saved.Host, StringComparison.Ordinal) && !IsIPAddress(saved.Host) &&
                 RegistrableDomain(page.Host) == RegistrableDomain(saved.Host));
            if (!hostMatches) { return false; }

            return saved.Port < 0 || saved.Port == page.EffectivePort;
        }

        /// <summary>
        /// True when both addresses have hosts registered under the same name (login.example.com
        /// and www.example.com). Ports and schemes are not compared.
        /// </summary>
        public static bool SameRegistrableDomain(string first, string second)
        {
            var a = Parse(first);
            var b = Parse(second);
            if (a.IsEmpty || b.IsEmpty) { return false; }
            return RegistrableDomain(a.Host) == RegistrableDomain(b.Host);
        }

        private static bool IsIPAddress(string host) => host.StartsWith('[') || IPAddress.TryParse(host, out _);

        /// <summary>
        /// The last two labels of a host, or the last three under a country's second-level label;
        /// an IP address or a single label is its own.
        /// </summary>
        private static string RegistrableDomain(string host)
        {
            if (IsIPAddress(host)) { return host; }
            var labels = host.Split('.');
            int take = 2;
            if (labels.Length >= 3 && labels[^1].Length == 2 && SecondLevelLabels.Contains(labels[^2]))
            {
                take = 3;
            }
            return labels.Length <= take ? host : string.Join(".", labels.Skip(labels.Length - take));
        }
    }
}
