using System.Net.Http;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using WindowsMaintenanceTool.Models;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// Checks for newer GPU drivers directly from vendor sources:
///   NVIDIA → lookupValueSearch.aspx API (PSID/PFID based) + AjaxDriverService lookup
///   AMD    → amd.com Radeon release notes page
///   Intel  → intel.com Arc/Iris Xe graphics download page
/// Falls back gracefully when a vendor source is unavailable.
/// </summary>
public static class GpuDriverUpdateService
{
    /// <summary>
    /// One shared client is reused by every check. A request exceeding 12 seconds throws, and that
    /// error is caught in CheckAsync.
    /// </summary>
    private static readonly HttpClient Http = new HttpClient { Timeout = TimeSpan.FromSeconds(12) };

    public class GpuDriverCheckResult
    {
        public string InstalledVersion { get; set; } = "-";
        public string LatestVersion    { get; set; } = "-";
        public DriverUpdateStatus Status { get; set; } = DriverUpdateStatus.Unknown;
        public CheckMethod Method        { get; set; } = CheckMethod.WindowsUpdateFallback;
    }

    public enum CheckMethod { NvidiaApi, AmdWeb, IntelWeb, WindowsUpdateFallback }

    // ── Vendor detection ──────────────────────────────────────────────────────

    public static string DetectVendor(string gpuName)
    {
        // NVIDIA is tested first, then AMD, then Intel. A name matching none of them returns
        // "Unknown", which skips the vendor lookup.
        if (gpuName.Contains("NVIDIA",      StringComparison.OrdinalIgnoreCase) ||
            gpuName.Contains("GeForce",     StringComparison.OrdinalIgnoreCase)) return "NVIDIA";
        if (gpuName.Contains("AMD",         StringComparison.OrdinalIgnoreCase) ||
            gpuName.Contains("Radeon",      StringComparison.OrdinalIgnoreCase)) return "AMD";
        if (gpuName.Contains("Intel",       StringComparison.OrdinalIgnoreCase)) return "Intel";
        return "Unknown";
    }

    // ── Main entry point ──────────────────────────────────────────────────────

    public static async Task<GpuDriverCheckResult> CheckAsync(
        string gpuName,
        string installedVersionRaw,
        bool   windowsUpdateHasMatch)
    {
        // If a vendor lookup returns null, the switch breaks; if it throws, the exception is
        // caught. Both paths end in the Windows Update fallback. That fallback reports
        // UpdateAvailable when Windows Update has a match, UpToDate when an installed version is
        // known, and NotDetected otherwise.
        var vendor = DetectVendor(gpuName);

        try
        {
            switch (vendor)
            {
                case "NVIDIA":
                {
                    // Try NVIDIA lookup API (community-reverse-engineered)
                    var installedPublic = ConvertNvidiaInternalVersionToPublic(installedVersionRaw)
                                       ?? installedVersionRaw;
                    // When conversion fails, the raw four-part version is compared instead.
                    var latest = await GetLatestNvidiaVersionAsync(gpuName).ConfigureAwait(false);
                    if (latest != null)
                        return BuildResult(installedPublic, latest, CheckMethod.NvidiaApi);
                    break;
                }
                case "AMD":
                {
                    var latest = await GetLatestAmdVersionAsync().ConfigureAwait(false);
                    if (latest != null)
                        return BuildResult(installedVersionRaw, latest, CheckMethod.AmdWeb);
                    break;
                }
                case "Intel":
                {
                    var latest = await GetLatestIntelVersionAsync().ConfigureAwait(false);
                    if (latest != null)
                        return BuildResult(installedVersionRaw, latest, CheckMethod.IntelWeb);
                    break;
                }
            }
        }
        catch { /* network/parsing failure — fall back below */ }

        // Fallback: rely on Windows Update driver catalogue
        return new GpuDriverCheckResult
        {
            InstalledVersion = installedVersionRaw,
            LatestVersion    = windowsUpdateHasMatch ? "Available via Windows Update" : "-",
            Status           = windowsUpdateHasMatch ? DriverUpdateStatus.UpdateAvailable
                             : installedVersionRaw != "-" ? DriverUpdateStatus.UpToDate
                             : DriverUpdateStatus.NotDetected,
            Method           = CheckMethod.WindowsUpdateFallback
        };
    }

    private static GpuDriverCheckResult BuildResult(string installed, string latest, CheckMethod method)
    {
        var status = DriverUpdateStatus.Unknown;
        // Status stays Unknown if either side is "-". Otherwise the versions are compared as text
        // after trimming and removing a leading "v"; an installed version that is newer than the
        // latest one, with the same number of parts, also counts as UpToDate. Any other
        // difference yields UpdateAvailable.
        if (installed != "-" && latest != "-")
            status = string.Equals(NormalizeVersion(installed), NormalizeVersion(latest), StringComparison.OrdinalIgnoreCase)
                     || IsNewerVersion(NormalizeVersion(installed), NormalizeVersion(latest))
                   ? DriverUpdateStatus.UpToDate
                   : DriverUpdateStatus.UpdateAvailable;

        return new GpuDriverCheckResult
        {
            InstalledVersion = installed,
            LatestVersion    = latest,
            Status           = status,
            Method           = method
        };
    }

    private static string NormalizeVersion(string version) =>
        version.Trim().TrimStart('v', 'V');

    private static bool IsNewerVersion(string installed, string latest) =>
        Version.TryParse(installed, out var i) && Version.TryParse(latest, out var l)
        && installed.Split('.').Length == latest.Split('.').Length && i > l;

    /// <summary>
    /// NVIDIA exposes driver versions in Device Manager as e.g. 32.0.15.8515;
    /// the public version is built from the last digits of the third and fourth parts (585.15).
    /// </summary>
    private static string? ConvertNvidiaInternalVersionToPublic(string wmiVersion)
    {
        // For example, 32.0.15.8515 joins parts 3 and 4 into "158515". Dropping the leading "1"
        // gives "58515", which splits into "585" and "15" to produce "585.15". Results outside
        // three digits (3xx–9xx), a dot, and two digits are rejected.
        var parts = wmiVersion.Split('.');
        if (parts.Length != 4)
            return null;

        var fourthOctet = parts[2] + parts[3];
        if (fourthOctet.Length < 5 || !fourthOctet.StartsWith("1"))
            return null;

        var withoutLeadingOne = fourthOctet.Substring(1);
        if (withoutLeadingOne.Length < 4)
            return null;

        var major   = withoutLeadingOne[..^2];
        var fourth  = withoutLeadingOne[^2..];
        var public_ = major + "." + fourth;

        return Regex.IsMatch(public_, @"^[3-9]\d{2}\.\d{2}$") ? public_ : null;
    }

    // ── NVIDIA ────────────────────────────────────────────────────────────────

    private static async Task<string?> GetLatestNvidiaVersionAsync(string gpuName)
    {
        // Step 1 — lookup Series (PSID) from the reverse-engineered API
        var seriesXml  = await Http.GetStringAsync(
            "https://www.nvidia.com/Download/API/lookupValueSearch.aspx?TypeID=3").ConfigureAwait(false);
        var seriesDoc  = XDocument.Parse(seriesXml);

        // Extract short family+number from gpuName, e.g. "GeForce RTX 5090" → "RTX 50"
        var familyCodeMatch = Regex.Match(gpuName, @"(RTX|GTX|MX)\s?-?\s?(\d{2,4})",
            RegexOptions.IgnoreCase);
        // "GeForce RTX 4070" gives the groups "RTX" and "4070", and the series search code becomes
        // "RTX 40".
        if (!familyCodeMatch.Success)
            return null;

        var searchCode  = familyCodeMatch.Groups[1].Value + " " + familyCodeMatch.Groups[2].Value[..2];
        string? psid   = null;
        // The first series entry whose name contains the code is used.
        foreach (var el in seriesDoc.Descendants("LookupValue"))
        {
            var displayName = el.Attribute("name")?.Value ?? "";
            if (displayName.Contains(searchCode, StringComparison.OrdinalIgnoreCase))
            {
                psid = el.Attribute("value")?.Value;
                break;
            }
        }
        if (string.IsNullOrEmpty(psid)) return null;

        // Step 2 — lookup product line (PFID) within that series
        var productXml = await Http.GetStringAsync(
            $"https://www.nvidia.com/Download/API/lookupValueSearch.aspx?TypeID=4&ParentID={psid}")
            .ConfigureAwait(false);
        var productDoc = XDocument.Parse(productXml);

        string? pfid = null;
        // The first product entry that matches either test is used, so list order decides between
        // similar names.
        foreach (var el in productDoc.Descendants("LookupValue"))
        {
            var displayName = el.Attribute("name")?.Value ?? "";
            // Match the specific card number (e.g. "5090" in "RTX 50")
            if (gpuName.Contains(displayName, StringComparison.OrdinalIgnoreCase) ||
                displayName.Contains(familyCodeMatch.Groups[2].Value, StringComparison.OrdinalIgnoreCase))
            {
                pfid = el.Attribute("value")?.Value;
                break;
            }
        }
        if (string.IsNullOrEmpty(pfid)) return null;

        // Step 3 — get latest Game Ready driver version
        const int osID = 57; // Windows 11 x64
        var url = "https://gfwsl.geforce.com/services_toolkit/services/com/nvidia/services/AjaxDriverService.php"
                + $"?func=DriverManualLookup&psid={psid}&pfid={pfid}&osID={osID}"
                + $"&languageCode=1033&isWHQL=1&dltype=-1&dch=1&sort1=0&numberOfResults=1";

        var driverXml = await Http.GetStringAsync(url).ConfigureAwait(false);
        var driverDoc = XDocument.Parse(driverXml);
        return driverDoc.Descendants("Version").FirstOrDefault()?.Value;
    }

    // ── AMD ───────────────────────────────────────────────────────────────────

    private static async Task<string?> GetLatestAmdVersionAsync()
    {
        // Read the version from the release notes page.
        // Text starts with "Adrenalin\u00A025.2.1" (NBSP between). Support optional "Edition".
        var html = await Http.GetStringAsync(
            "https://www.amd.com/en/support/kb/release-notes/rn-rad-win").ConfigureAwait(false);
        // This takes the first version in the page that looks like "25.2.1", with or without the
        // word "Edition".
        var match = Regex.Match(html, @"Adrenalin[\s\u00A0]+(?:Edition[\s\u00A0]+)?(\d{2}\.\d+\.\d+)",
            RegexOptions.IgnoreCase);
        return match.Success ? match.Groups[1].Value : null;
    }

    // ── Intel ─────────────────────────────────────────────────────────────────

    private static async Task<string?> GetLatestIntelVersionAsync()
    {
        var html = await Http.GetStringAsync(
            "https://www.intel.com/content/www/us/en/download/785597/intel-arc-iris-xe-graphics-windows.html")
            .ConfigureAwait(false);
        // Detect version string like "101.xxxx" or "32.0.101.xxxx"
        var match = Regex.Match(html, @"Version:?\s*</[^>]+>\s*<[^>]+>\s*([\d\.]{5,})", RegexOptions.IgnoreCase);
        // The labelled "Version" cell is tried first. If it is not found, the first four-part
        // dotted number on the page is used.
        if (!match.Success)
        {
            match = Regex.Match(html, @"(\d{2,3}\.\d{2,4}\.\d{2,4}\.\d{2,4})");
        }
        return match.Success ? match.Groups[1].Value : null;
    }
}
