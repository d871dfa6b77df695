using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Telreria;

/// <summary>
/// Installing the browser extension on the machine through browser policies.
///
/// <para>
/// The policy makes the browser install the extension and keep it installed.
/// It is written under the local machine hive, so changing it needs
/// administrator rights.
/// </para>
/// </summary>
public static class BrowserPolicy
{
    // Chrome and Edge share a policy format; Firefox uses another.
    // Each can take a separate update URL.
    public class PolicyTarget
    {
        public string Name { get; init; } = "";
        public string PolicyKey { get; init; } = "";
        public PolicyStyle Style { get; init; }
        public string DefaultUpdateUrl { get; init; } = "";
        public string UpdateUrlOptionName { get; init; } = "";
        /// <summary>
        /// Only Firefox entries carry a private browsing grant. Chromium entries are pinned to the
        /// toolbar instead.
        /// </summary>
        public bool CanGrantPrivateBrowsing => Style == PolicyStyle.Firefox;
    }

    public enum PolicyStyle { Chromium, Firefox }

    public static readonly PolicyTarget Chrome = new()
    {
        Name = "Chrome",
        PolicyKey = @"SOFTWARE\Policies\Google\Chrome",
        Style = PolicyStyle.Chromium,
        DefaultUpdateUrl = "https://clients2.google.com/service/update2/crx",
        UpdateUrlOptionName = "BrowserExtensionUpdateUrl.Chrome",
    };

    public static readonly PolicyTarget Edge = new()
    {
        Name = "Edge",
        PolicyKey = @"SOFTWARE\Policies\Microsoft\Edge",
        Style = PolicyStyle.Chromium,
        DefaultUpdateUrl = "https://edge.microsoft.com/extensionwebstorebase/v1/crx",
        UpdateUrlOptionName = "BrowserExtensionUpdateUrl.Edge",
    };

    public static readonly PolicyTarget Firefox = new()
    {
        Name = "Firefox",
        PolicyKey = @"SOFTWARE\Policies\Mozilla\Firefox",
        Style = PolicyStyle.Firefox,
        DefaultUpdateUrl = "https://addons.mozilla.org/firefox/downloads/latest/techidmanager/latest.xpi",
        UpdateUrlOptionName = "BrowserExtensionUpdateUrl.Firefox",
    };

    /// <summary>
    /// ByName searches this list ignoring case and returns null for any other name.
    /// </summary>
    public static readonly List<PolicyTarget> All = new() { Chrome, Edge, Firefox };

    public static PolicyTarget? ByName(string name)
        => All.FirstOrDefault(t => string.Equals(t.Name, name, StringComparison.OrdinalIgnoreCase));

    private const string ExtensionSettingsValue = "ExtensionSettings";
    private const string InstallationModeKey = "installation_mode";
    private const string ChromiumUpdateUrlKey = "update_url";
    private const string ChromiumToolbarPinKey = "toolbar_pin";
    private const string FirefoxInstallUrlKey = "install_url";
    private const string FirefoxPrivateBrowsingKey = "private_browsing";
    private const string FirefoxDefaultAreaKey = "default_area";

    private const string InstallationMode = "normal_installed";
    private const string ChromiumToolbarPin = "force_pinned";
    private const string FirefoxDefaultArea = "navbar";

    /// <summary>Whether the browser currently has the extension on the machine.</summary>
    public static bool IsExtensionInstalled(PolicyTarget target, string extensionId)
    {
        // A missing key, a missing value or any read error all report false.
        if (string.IsNullOrWhiteSpace(extensionId)) return false;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(target.PolicyKey);
            return ParseSettings(key?.GetValue(ExtensionSettingsValue) as string ?? "")
                .ContainsKey(extensionId);
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// True only if the currently-installed policy entry for this extension id
    /// is exactly what we would write for the given update URL and style.
    /// </summary>
    public static bool MatchesDesired(PolicyTarget target, string extensionId, string updateUrl)
    {
        // Returns true both when there is nothing to compare and on a read error, so callers treat
        // those cases as needing no write.
        if (string.IsNullOrWhiteSpace(extensionId) || string.IsNullOrWhiteSpace(updateUrl)) return true;
        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(target.PolicyKey);
            var existing = key?.GetValue(ExtensionSettingsValue) as string ?? "";
            // The stored text is parsed and re-serialized, so both sides come from the same
            // serializer instead of comparing the raw registry text.
            var current = JSON.Serialize(ParseSettings(existing));
            var desired = MergeSettings(existing, extensionId, updateUrl, target.Style);
            return current == desired;
        }
        catch (Exception) { return true; }
    }

    /// <summary>
    /// Put the extension on this machine and keep it there.
    ///
    /// Merged with whatever is already in the value rather than replacing it,
    /// so another programme's entry is not clobbered by this.
    /// </summary>
    public static void InstallExtension(PolicyTarget target, string extensionId, string updateUrl)
    {
        // Unlike the checks above, a missing id or URL throws here, so callers must handle it.
        if (string.IsNullOrWhiteSpace(extensionId))
            throw new InvalidOperationException("No extension id is set for " + target.Name + ".");
        if (string.IsNullOrWhiteSpace(updateUrl))
            throw new InvalidOperationException("No extension download address is set for " + target.Name + ".");

        // Opens or creates the key for writing. Under the local machine hive this throws without
        // administrator rights.
        using var key = Registry.LocalMachine.CreateSubKey(target.PolicyKey);
        var value = MergeSettings(
            key.GetValue(ExtensionSettingsValue) as string ?? "",
            extensionId, updateUrl, target.Style);
        key.SetValue(ExtensionSettingsValue, value, RegistryValueKind.String);
    }

    /// <summary>
    /// Take it off again.
    ///
    /// Removes only our entry, and removes the value entirely when that leaves
    /// nothing.
    /// </summary>
    public static void UninstallExtension(PolicyTarget target, string extensionId)
    {
        if (string.IsNullOrWhiteSpace(extensionId)) return;

        // A missing key means nothing to remove, so nothing is created.
        using var key = Registry.LocalMachine.OpenSubKey(target.PolicyKey, writable: true);
        if (key == null) return;

        var existing = key.GetValue(ExtensionSettingsValue) as string ?? "";
        // When the id is absent, the value is left exactly as stored.
        if (!ParseSettings(existing).ContainsKey(extensionId)) return;

        var value = RemoveFromSettings(existing, extensionId, out var nowEmpty);
        if (nowEmpty)
            key.DeleteValue(ExtensionSettingsValue, throwOnMissingValue: false);
        else
            key.SetValue(ExtensionSettingsValue, value, RegistryValueKind.String);
    }

    // ---- pure policy partitioning (no registry access) -----------------

    public static Dictionary<string, object?> ParseSettings(string existing)
    {
        if (string.IsNullOrWhiteSpace(existing)) return new Dictionary<string, object?>();
        // Text that is not a JSON object is treated as empty. MergeSettings then writes only our
        // entry in its place.
        return JSON.TryDeserialize<Dictionary<string, object?>>(existing, null)
               ?? new Dictionary<string, object?>();
    }

    /// <summary>Returns the new JSON string for the ExtensionSettings policy value.</summary>
    public static string MergeSettings(
        string existing, string extensionId, string updateUrl, PolicyStyle style)
    {
        var settings = ParseSettings(existing);

        var entry = new Dictionary<string, object?>
        {
            [InstallationModeKey] = InstallationMode,
        };
        if (style == PolicyStyle.Firefox)
        {
            entry[FirefoxInstallUrlKey] = updateUrl;
            entry[FirefoxPrivateBrowsingKey] = true;
            entry[FirefoxDefaultAreaKey] = FirefoxDefaultArea;
        }
        else
        {
            entry[ChromiumUpdateUrlKey] = updateUrl;
            entry[ChromiumToolbarPinKey] = ChromiumToolbarPin;
        }
        // Replaces any earlier entry for this id as a whole. Entries for other ids are kept.
        settings[extensionId] = entry;

        return JSON.Serialize(settings);
    }

    /// <summary>Returns the new JSON string, and sets <paramref name="nowEmpty"/>
    /// when removing <paramref name="extensionId"/> leaves no entries at all -
    /// in which case the caller deletes the whole value rather than writing "{}".</summary>
    public static string RemoveFromSettings(string existing, string extensionId, out bool nowEmpty)
    {
        var settings = ParseSettings(existing);
        settings.Remove(extensionId);
        nowEmpty = settings.Count == 0;
        // Returns an empty string when nothing is left. The caller deletes the value instead of
        // storing this.
        return nowEmpty ? "" : JSON.Serialize(settings);
    }
}
