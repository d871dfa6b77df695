using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Telreria.TechClient
{
    /// <summary>
    /// Registers this client's native messaging host with the installed browsers, and asks an administrator
    /// to place or remove the browser policy that installs the extension.
    /// </summary>
    public static class BrowserHostRegistration
    {
        /// <summary>One browser: where its native messaging host is registered, how to detect it, and which
        /// extension it should allow to connect.</summary>
        public class BrowserTarget
        {
            public string Name { get; init; } = "";               // Chrome, Edge, Firefox
            public string RegistryPath { get; init; } = "";       // ...\NativeMessagingHosts
            public string DetectRegistryPath { get; init; } = ""; // browser installed
            public bool UsesAllowedExtensions { get; init; }         // Firefox lists ids, not origins
            /// <summary>
            /// Each browser gets its own manifest file, e.g.
            /// "chrome.com.meldabex.techidmanager.json", because each one lists a different allowed
            /// caller.
            /// </summary>
            public string ManifestFileName => $"{Name.ToLowerInvariant()}.com.meldabex.techidmanager.json";
            public string DefaultExtensionId { get; init; } = "";
            public string StoreUrl { get; init; } = "";
            /// <summary>The option that holds this browser's extension id.</summary>
            public string OptionName { get; init; } = "";
        }

        public static readonly BrowserTarget Chrome = new()
        {
            Name = "Chrome",
            RegistryPath = @"Software\Google\Chrome\NativeMessagingHosts",
            DetectRegistryPath = @"Software\Google\Chrome",
            DefaultExtensionId = DefaultChromeExtensionId,
            StoreUrl = "https://chromewebstore.google.com/",
            OptionName = "BrowserExtensionId.Chrome",
        };
        public static readonly BrowserTarget Edge = new()
        {
            Name = "Edge",
            RegistryPath = @"Software\Microsoft\Edge\NativeMessagingHosts",
            DetectRegistryPath = @"Software\Microsoft\Edge",
            DefaultExtensionId = DefaultEdgeExtensionId,
            StoreUrl = "https://microsoftedge.microsoft.com/addons",
            OptionName = "BrowserExtensionId.Edge",
        };
        public static readonly BrowserTarget Firefox = new()
        {
            Name = "Firefox",
            RegistryPath = @"Software\Mozilla\NativeMessagingHosts",
            DetectRegistryPath = @"Software\Mozilla\Mozilla Firefox",
            UsesAllowedExtensions = true,
            DefaultExtensionId = DefaultFirefoxExtensionId,
            StoreUrl = "https://addons.mozilla.org/firefox/",
            OptionName = "BrowserExtensionId.Firefox",
        };
        public static readonly List<BrowserTarget> All = new() { Chrome, Edge, Firefox };

        public const string HostExeName = "TechIDClient.BrowserHost.exe";
        private const string ManifestDescription = "TechIDClient credential bridge";
        // Used when no extension id is set in the options.
        private const string DefaultChromeExtensionId = "jbkaaeimffpjgpmlijngdghjnmkenjic";
        private const string DefaultEdgeExtensionId = "jkchijghbhhmccckpncifiifkebefjgf";
        private const string DefaultFirefoxExtensionId = "techidmanager@meldabex.com";
        public const string EnabledOptionName = "BrowserExtensionEnabled";

        public static string HostExePath => Path.Combine(AppContext.BaseDirectory, HostExeName);
        public static bool IsHostPresent => File.Exists(HostExePath);
        public static string ManifestDirectory => Path.Combine(Consts.MeldaBexPath, "NativeMessaging");
        public static string ManifestPath(BrowserTarget target) => Path.Combine(ManifestDirectory, target.ManifestFileName);

        /// <summary>The id a browser's manifest should carry: the one set in the options, or the browser's default.</summary>
        public static string ExtensionId(Options options, BrowserTarget target)
        {
            string id = options.GetOptionString(target.OptionName);
            // A blank or whitespace-only option falls back to the browser's default id. A set id
            // is trimmed, so stray spaces never reach the manifest.
            return string.IsNullOrWhiteSpace(id) ? target.DefaultExtensionId : id.Trim();
        }

        /// True when the browser itself is on this machine, not that it has been set up for this client.
        public static bool IsBrowserPresent(BrowserTarget target)
        {
            try
            {
                // The per-user hive is checked first. A key in either hive counts as the browser
                // being present.
                using (var user = Registry.CurrentUser.OpenSubKey(target.DetectRegistryPath))
                {
                    if (user != null) return true;
                }
                using var machine = Registry.LocalMachine.OpenSubKey(target.DetectRegistryPath);
                return machine != null;
            }
            catch (Exception ex)
            {
                RESTClient.LoggingFunction?.Invoke("Could not look for " + target.Name + ": " + ex.Message, BasicLogger.LogLevels.Debug);
                return false;
            }
        }

        public static bool IsRegistered(BrowserTarget target)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey($@"{target.RegistryPath}\com.meldabex.techidmanager");
                if (key == null) return false;
                string manifest = key.GetValue("") as string ?? "";
                // This only checks that the key's default value names a file that exists. It does
                // not check that the file is this client's current manifest; IsCurrent does that.
                return manifest.Length > 0 && File.Exists(manifest);
            }
            catch (Exception ex)
            {
                RESTClient.LoggingFunction?.Invoke("Could not read the " + target.Name + " registration: " + ex.Message, BasicLogger.LogLevels.Debug);
                return false;
            }
        }

        /// <summary>The manifest a browser expects to find its caller named. Chromium's allowed_origins is that extension's
        /// own origin; Firefox's allowed_extensions is its add-on id.</summary>
        public static string BuildManifest(BrowserTarget target, string extensionId)
        {
            var manifest = new Dictionary<string, object>
            {
                ["name"] = "com.meldabex.techidmanager",
                ["description"] = ManifestDescription,
                ["path"] = HostExePath,
                ["type"] = "stdio",
            };
            if (target.UsesAllowedExtensions)
                manifest["allowed_extensions"] = new List<string> { extensionId };
            else
                manifest["allowed_origins"] = new List<string> { $"chrome-extension://{extensionId}/" };
            return JSON.SerializePretty(manifest);
        }

        public static void Register(BrowserTarget target, string extensionId)
        {
            // Both checks run before anything is written, so a failure leaves no manifest or key
            // behind.
            if (!IsHostPresent)
                throw new FileNotFoundException(
                    "TechIDClient.BrowserHost.exe is not installed beside TechIDClient.", HostExePath);
            if (string.IsNullOrWhiteSpace(extensionId))
                throw new InvalidOperationException("No extension id is set for " + target.Name + ".");

            Directory.CreateDirectory(ManifestDirectory);
            // The manifest file is written before the key, so the key never names a file that does
            // not exist yet. The key's default value holds the manifest path.
            File.WriteAllText(ManifestPath(target), BuildManifest(target, extensionId));
            using var key = Registry.CurrentUser.CreateSubKey($@"{target.RegistryPath}\com.meldabex.techidmanager");
            key.SetValue("", ManifestPath(target));
            RESTClient.LoggingFunction?.Invoke("Browser extension enabled for " + target.Name + ".", BasicLogger.LogLevels.Info);
        }

        public static void Unregister(BrowserTarget target)
        {
            try
            {
                // Removing the key and deleting the file have separate try blocks, so the file is
                // still deleted when the key cannot be removed. A missing key is not an error.
                Registry.CurrentUser.DeleteSubKeyTree($@"{target.RegistryPath}\com.meldabex.techidmanager", throwOnMissingSubKey: false);
            }
            catch (Exception ex)
            {
                RESTClient.LoggingFunction?.Invoke("Could not remove the " + target.Name + " registration: " + ex.Message, BasicLogger.LogLevels.Error);
            }
            try
            {
                if (File.Exists(ManifestPath(target))) File.Delete(ManifestPath(target));
            }
            catch (Exception ex)
            {
                RESTClient.LoggingFunction?.Invoke("Could not remove the " + target.Name + " manifest: " + ex.Message, BasicLogger.LogLevels.Error);
            }
            RESTClient.LoggingFunction?.Invoke("Browser extension disabled for " + target.Name + ".", BasicLogger.LogLevels.Info);
        }

        /// <summary>The browsers found on this machine.</summary>
        public static System.Collections.Generic.List<BrowserTarget> Present() =>
            All.Where(IsBrowserPresent).ToList();

        public static bool AnyRegistered() => All.Any(IsRegistered);

        /// True when the registration carries both our own host and the id this install wants.
        public static bool IsCurrent(Options options, BrowserTarget target)
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey($@"{target.RegistryPath}\com.meldabex.techidmanager");
                if (key == null) return false;
                string manifest = key.GetValue("") as string ?? "";
                // The path must match exactly, and the file text must match a freshly built
                // manifest. A changed extension id or a moved install directory (HostExePath)
                // therefore makes the registration stale.
                if (manifest != ManifestPath(target) || !File.Exists(manifest)) return false;
                return File.ReadAllText(manifest)
                    == BuildManifest(target, ExtensionId(options, target));
            }
            catch (Exception ex)
            {
                RESTClient.LoggingFunction?.Invoke("Could not check the " + target.Name + " registration: " + ex.Message, BasicLogger.LogLevels.Debug);
                return false;
            }
        }

        /// <summary>
        /// Keeps each present browser's registration pointing at this host and carrying the wanted extension id.
        /// Says nothing about policy, which needs an administrator; that is <see cref="RequiredPolicyAction"/>.
        /// </summary>
        public static void EnsureRegistered(Options options)
        {
            try
            {
                // Both the host setting and the user setting must be yes or empty; empty counts as
                // allowed.
                if (!options.IsOptionStringYesOrEmpty(OptionsInfo_TechClient.HostOptionName("AllowBrowserExtension"))) return;
                if (!options.IsOptionStringYesOrEmpty(EnabledOptionName)) return;
                if (!IsHostPresent)
                {
                    RESTClient.LoggingFunction?.Invoke("Not registering the browser host; TechIDClient.BrowserHost.exe is not beside TechIDClient.", BasicLogger.LogLevels.Debug);
                    return;
                }
                foreach (var target in Present())
                {
                    // Registrations that are already current are skipped, so files and keys are
                    // only rewritten when something changed.
                    if (IsCurrent(options, target)) continue;
                    string id = ExtensionId(options, target);
                    if (string.IsNullOrWhiteSpace(id)) continue;
                    // Each browser has its own try block, so one failed registration does not stop
                    // the rest.
                    try
                    {
                        Register(target, id);
                        RESTClient.LoggingFunction?.Invoke("Browser host registration refreshed for " + target.Name + ".", BasicLogger.LogLevels.Info);
                    }
                    catch (Exception ex)
                    {
                        RESTClient.LoggingFunction?.Invoke("Could not refresh the " + target.Name + " registration: " + ex.Message, BasicLogger.LogLevels.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                RESTClient.LoggingFunction?.Invoke($"Browser host registration check failed: {ex}", BasicLogger.LogLevels.Error);
            }
        }

        /// <summary>The policy description for this browser, or null when there is none.</summary>
        public static BrowserPolicy.PolicyTarget? Policy(BrowserTarget target) => BrowserPolicy.ByName(target.Name);

        public static string UpdateUrl(Options options, BrowserTarget target)
        {
            var policy = Policy(target);
            if (policy == null) return "";
            string set = options.GetOptionString(policy.UpdateUrlOptionName);
            // A blank option falls back to the policy's default update address; a set one is
            // trimmed.
            return string.IsNullOrWhiteSpace(set) ? policy.DefaultUpdateUrl : set.Trim();
        }

        public static bool IsExtensionInstalled(Options options, BrowserTarget target)
        {
            var policy = Policy(target);
            return policy != null && BrowserPolicy.IsExtensionInstalled(policy, ExtensionId(options, target));
        }

        public static bool AnyExtensionInstalled(Options options)
            => All.Any(t => IsExtensionInstalled(options, t));

        /// <summary>Does this browser's policy already carry this extension with the wanted update address?
        /// A browser without a policy description counts as matching.</summary>
        public static bool PolicyMatchesDesired(Options options, BrowserTarget target)
        {
            var policy = Policy(target);
            // Without a policy description there is nothing to install, so the browser is never
            // requested.
            if (policy == null) return true;
            return BrowserPolicy.MatchesDesired(policy, ExtensionId(options, target), UpdateUrl(options, target));
        }

        /// <summary>Which browser policy change needs an administrator, and for which browsers.</summary>
        public static PolicyAction RequiredPolicyAction(Options options, out List<BrowserTarget> targets)
        {
            targets = new List<BrowserTarget>();
            try
            {
                // When the extension is not allowed, it is removed from every browser that has it.
                if (!options.IsOptionStringYesOrEmpty(OptionsInfo_TechClient.HostOptionName("AllowBrowserExtension")))
                {
                    // Removal ignores whether the host or the browser is present: every browser
                    // whose policy carries the extension is listed.
                    targets = All.Where(t => IsExtensionInstalled(options, t)).ToList();
                    return targets.Count > 0 ? PolicyAction.Remove : PolicyAction.None;
                }
                if (!IsHostPresent) return PolicyAction.None;   // nothing to hand out, so nothing to request
                // Install is requested only for browsers that are present, have both an id and an
                // address, and whose policy differs from the wanted one.
                targets = Present().Where(t =>
                    !string.IsNullOrWhiteSpace(ExtensionId(options, t))
                    && !string.IsNullOrWhiteSpace(UpdateUrl(options, t))
                    && !PolicyMatchesDesired(options, t)).ToList();
                return targets.Count > 0 ? PolicyAction.Install : PolicyAction.None;
            }
            catch (Exception ex)
            {
                RESTClient.LoggingFunction?.Invoke("Could not work out the browser policy state: " + ex.Message, BasicLogger.LogLevels.Debug);
                // On any failure the result is reset to no targets and None, so no administrator
                // prompt follows from a half-built list.
                targets = new();
                return PolicyAction.None;
            }
        }

        /// <summary>Browsers with the extension installed whose policy cannot grant private browsing access,
        /// so the person has to allow it by hand.</summary>
        public static System.Collections.Generic.List<BrowserTarget> NeedIncognitoByHand(Options options)
            => All.Where(t => IsExtensionInstalled(options, t)
                              && Policy(t) is { CanGrantPrivateBrowsing: false }).ToList();

        public static bool ApplyExtensionPolicy(Options options, List<BrowserTarget> targets, bool install, out string error)
            => ApplyExtensionPolicy(options, targets, install, out error, out _);

        /// <param name="userCancelled">True when administrator approval was refused.</param>
        public static bool ApplyExtensionPolicy(Options options, List<BrowserTarget> targets, bool install, out string error, out bool userCancelled)
        {
            error = "";
            userCancelled = false;
            if (!IsHostPresent)
            {
                error = "TechIDClient.BrowserHost.exe is not installed beside TechIDClient.";
                return false;
            }
            // Arguments are the verb followed by one triple per browser: policy name, id, address.
            // For two browsers that is 7 arguments.
            var args = new System.Collections.Generic.List<string> { install ? "install-extension" : "uninstall-extension" };
            foreach (var target in targets)
            {
                var policy = Policy(target);
                if (policy == null) continue;
                string id = ExtensionId(options, target);
                string url = UpdateUrl(options, target);
                if (string.IsNullOrWhiteSpace(id)) continue;
                // Removing does not need the address - we are taking a policy away, not offering one.
                if (install && string.IsNullOrWhiteSpace(url)) continue;
                args.Add(policy.Name);
                args.Add(id);
                // A removal without an address passes "-" in its place.
                args.Add(string.IsNullOrWhiteSpace(url) ? "-" : url);
            }
            // Fewer than 4 arguments means no browser triple was added, only the verb.
            if (args.Count < 4)
            {
                error = "No browser has an extension id and download address configured.";
                return false;
            }
            try
            {
                // Lives beside TechIDClient, so it follows wherever the client is installed rather than
                // assuming ProgramFiles.
                var psi = new ProcessStartInfo(HostExePath)
                {
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden,
                };
                foreach (var a in args) psi.ArgumentList.Add(a);
                using var proc = Process.Start(psi);
                if (proc == null) { error = "Could not start the installer."; return false; }
                // The wait is at most 60 seconds. After a timeout the process may still be
                // running, and this is reported as a failure.
                proc.WaitForExit(60000);
                if (!proc.HasExited) { error = "The installer did not finish."; return false; }
                if (proc.ExitCode != 0)
                {
                    error = "Browser policy could not be updated. See the TechIDClient log for what each browser reported.";
                    return false;
                }
                RESTClient.LoggingFunction?.Invoke((install ? "Extension installed in browser policy." : "Extension removed in browser policy."), BasicLogger.LogLevels.Info);
                return true;
            }
            catch (System.ComponentModel.Win32Exception w)
            {
                userCancelled = w.NativeErrorCode == 1223; // ERROR_CANCELLED - they were asked, and said no
                error = "Administrator approval is needed to change the extension in your browsers.";
                return false;
            }
            catch (Exception ex)
            {
                RESTClient.LoggingFunction?.Invoke($"Could not change browser policy: {ex}", BasicLogger.LogLevels.Error);
                error = ex.Message;
                return false;
            }
        }

        /// <summary>Each browser and its state, on one line.</summary>
        public static string DescribeState(Options options)
        {
            var parts = new System.Collections.Generic.List<string>();
            foreach (var t in All)
            {
                // A browser that is not installed is reported before its registration is looked
                // at. Extension state is only shown for registered browsers.
                if (!IsBrowserPresent(t)) { parts.Add(t.Name + ": not installed"); continue; }
                if (!IsRegistered(t)) { parts.Add(t.Name + ": turned off"); continue; }
                parts.Add(t.Name + ": ready, extension " + (IsExtensionInstalled(options, t) ? "installed" : "not installed"));
            }
            return string.Join("    ", parts);
        }

        public enum PolicyAction { None, Install, Remove }
    }
}
