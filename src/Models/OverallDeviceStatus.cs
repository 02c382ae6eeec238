/*
 * A three-level device health rating with explicit values zero to two.
 */
using WindowsMaintenanceTool.Models;

namespace WindowsMaintenanceTool.Models;

public enum OverallDeviceStatus
{
    Excellent = 0,
    UpdatesAvailable = 1,
    AttentionRequired = 2,
}
