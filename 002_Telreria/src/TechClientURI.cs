using System;
using System.Collections.Generic;

namespace Telreria
{
    /// <summary>
    /// Links to TechClient items and tabs, as the OS hands them to the client and as
    /// "Copy Link" makes them: techidmanager://techclient?type=agent&amp;guid=... or
    /// techidmanager://techclient?tab=settings. Query keys are type, guid, tab and what.
    /// </summary>
    public static class TechClientURI
    {
        public const string Scheme = "techidmanager";
        public const string TechClientHost = "techclient";

        public static class URIGuidTypes
        {
            public const string Agent = "agent";
            public const string Vault = "vault";
            public const string Tech = "tech";
            public const string Elevate = "elevate";
        }

        public static bool IsTechIDManagerURI(string uri)
        {
            return !string.IsNullOrWhiteSpace(uri) && uri.Trim().StartsWith(Scheme + ":", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsForTechClient(string uri)
        {
            if (!IsTechIDManagerURI(uri)) { return false; }
            string rest = uri.Trim().Substring(Scheme.Length + 1).TrimStart('/');
            int end = rest.IndexOfAny(new[] { '/', '?' });
            string host = end < 0 ? rest : rest.Substring(0, end);
            return string.Equals(host, TechClientHost, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The decoded query of a whole link; empty when there is none or it can't be read.
        /// </summary>
        public static Dictionary<string, string> ParseQueryFromWhole(string uri)
        {
            var query = new Dictionary<string, string>();
            if (string.IsNullOrEmpty(uri)) { return query; }
            int start = uri.IndexOf('?');
            if (start < 0) { return query; }
            string text = uri.Substring(start + 1);
            int fragment = text.IndexOf('#');
            if (fragment >= 0) { text = text.Substring(0, fragment); }
            foreach (string pair in text.Split('&', StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = pair.IndexOf('=');
                string key = eq < 0 ? pair : pair.Substring(0, eq);
                string value = eq < 0 ? "" : pair.Substring(eq + 1);
                query[Uri.UnescapeDataString(key.Replace('+', ' '))] = Uri.UnescapeDataString(value.Replace('+', ' '));
            }
            return query;
        }

        public static string GenerateTCURI(string type, Guid guid)
        {
            return $"{Scheme}://{TechClientHost}?type={Uri.EscapeDataString(type)}&guid={guid:D}";
        }

        /// <summary>
        /// Elevate requests have an int id; their links carry it in the first four bytes of the
        /// guid (new Guid(id, 0, 0, new byte[8])), which this reads back.
        /// </summary>
        public static int GuidAsInt(Guid guid)
        {
            return BitConverter.ToInt32(guid.ToByteArray(), 0);
        }
    }
}
