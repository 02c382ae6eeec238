using System;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// Central configuration for the activation server URL.
/// In production the default is baked in; can be overridden with the
/// WMT_ACTIVATION_SERVER_URL environment variable (useful for testing).
/// </summary>
public static class ServerConfig
{
    private const string DefaultActivationServerBaseUrl =
        "https://fennero-activation-server.onrender.com";

    /// <summary>
    /// Read on every access, so a changed variable takes effect on the next call. The default
    /// applies only when the variable is unset.
    /// </summary>
    public static string ActivationServerBaseUrl =>
        Environment.GetEnvironmentVariable("WMT_ACTIVATION_SERVER_URL")
        ?? DefaultActivationServerBaseUrl;

    /// <summary>
    /// Blank values, or values containing CHANGE-ME in any case, count as not configured.
    /// </summary>
    public static bool IsConfigured =>
        !string.IsNullOrWhiteSpace(ActivationServerBaseUrl) &&
        !ActivationServerBaseUrl.Contains("CHANGE-ME", StringComparison.OrdinalIgnoreCase);
}
