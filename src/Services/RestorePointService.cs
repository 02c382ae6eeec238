using System.Threading;
using System.Threading.Tasks;

namespace WindowsMaintenanceTool.Services;

/// <summary>
/// Creates a system restore point. Windows blocks restore-point creation if one
/// was created within its minimum interval (default 24h) - the underlying
/// PowerShell call will surface that as an error in the command output, which
/// we just log without treating as fatal.
/// </summary>
public class RestorePointService
{
    private readonly CommandRunner _runner = new();

    public async Task<bool> TryCreateRestorePointAsync(CancellationToken cancellationToken)
    {
        // The inner single quotes keep each parameter value as one argument within the
        // double-quoted -Command. Bypass applies only to this PowerShell process.
        const string powershellArgs = "-NoProfile -ExecutionPolicy Bypass -Command \"Checkpoint-Computer -Description 'WindowsMaintenanceTool' -RestorePointType 'MODIFY_SETTINGS'\"";
        var result = await _runner.RunAsync("powershell.exe", powershellArgs, cancellationToken, false).ConfigureAwait(false);
        // The caller only logs this value, so a refused restore point never stops later steps.
        return result.Succeeded;
    }
}
