/*
 * Holds an activation key, a hardware id, the activation time, and an optional last-validation
 * time.
 */
using System;

namespace WindowsMaintenanceTool.Models;

public class LicenseInfo
{
    public string ActivationKey { get; set; } = "";
    public string HardwareId { get; set; } = "";
    public DateTime ActivatedAtUtc { get; set; }
    public DateTime? LastSuccessfulValidationUtc { get; set; }
}
