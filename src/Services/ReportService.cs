/*
 * Renders a MaintenanceReport either as a plain-text summary or as a standalone HTML page with
 * embedded dark styles. Both methods walk the operations in order, format durations with the
 * shared invariant hh:mm:ss helper and end with counts from CountSucceeded and CountFailed. Only
 * the title comes from LocalizationService; the field labels are fixed English.
 */
using System;
using System.Globalization;
using System.Net;
using System.Text;
using WindowsMaintenanceTool.Models;

namespace WindowsMaintenanceTool.Services;

public static class ReportService
{
    public static string BuildTextReport(MaintenanceReport report)
    {
        var sb = new StringBuilder();
        var loc = LocalizationService.Instance;

        sb.AppendLine("========================================");
        sb.AppendLine(loc.Get("AppTitle"));
        sb.AppendLine("========================================");
        sb.AppendLine($"Machine Name : {report.MachineName}");
        sb.AppendLine($"Windows Version : {report.WindowsVersion}");
        sb.AppendLine($"Start Time : {report.StartTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"End Time : {report.EndTime:yyyy-MM-dd HH:mm:ss}");
        sb.AppendLine($"Total Duration : {FormatDuration(report.TotalDuration)}");
        sb.AppendLine();
        sb.AppendLine("---- Operations ----");

        foreach (var op in report.Operations)
        {
            sb.AppendLine();
            sb.AppendLine($"* {op.DisplayName}");
            sb.AppendLine($"  Status   : {op.Status}");
            sb.AppendLine($"  Start    : {op.StartTime:HH:mm:ss}");
            // An operation that never got an EndTime gets no End line here, while the HTML table
            // shows "-" in its place.
            if (op.EndTime.HasValue)
            {
                sb.AppendLine($"  End      : {op.EndTime:HH:mm:ss}");
            }
            sb.AppendLine($"  Duration : {FormatDuration(op.Duration)}");
            if (!string.IsNullOrWhiteSpace(op.ErrorMessage))
            {
                sb.AppendLine($"  Error    : {op.ErrorMessage}");
            }
        }

        sb.AppendLine();
        sb.AppendLine("---- Summary ----");
        // Cancelled and still-running operations fall into neither count, so Succeeded plus Failed
        // can be less than Total; for example, 9 operations with 1 cancelled and 1 failed print 7,
        // 1 and 9.
        sb.AppendLine($"Succeeded: {CountSucceeded(report)}   Failed: {CountFailed(report)}   Total: {report.Operations.Count}");

        return sb.ToString();
    }

    public static string BuildHtmlReport(MaintenanceReport report)
    {
        var sb = new StringBuilder();
        var loc = LocalizationService.Instance;
        var htmlLang = loc.CurrentLanguage;
        // Only the language code "ar" switches the page to right-to-left; the CSS uses
        // text-align:start so that cells follow that direction.
        var direction = loc.CurrentLanguage == "ar" ? "rtl" : "ltr";

        sb.AppendLine("<!DOCTYPE html>");
        sb.AppendLine($"<html dir=\"{direction}\" lang=\"{htmlLang}\">");
        sb.AppendLine("<head><meta charset=\"utf-8\"><title>Maintenance Report</title>");
        sb.AppendLine("""
<style>
body { font-family: Segoe UI, Tahoma, sans-serif; background:#1E1F26; color:#F2F3F7; padding:24px; }
h1 { color:#5B8CFF; }
table { border-collapse: collapse; width:100%; margin-top:16px; }
th, td { border:1px solid #3A3D4A; padding:8px 12px; text-align:start; }
th { background:#2A2C36; }
.success { color:#3DD68C; font-weight:bold; }
.failed { color:#FF6B6B; font-weight:bold; }
.cancelled { color:#FFC15E; font-weight:bold; }
.summary { margin-top:20px; font-size:15px; }
</style>
""");
        sb.AppendLine("</head><body>");
        // Names, versions, the title and error messages are HTML-encoded; enum names and formatted
        // times are written as they are.
        sb.AppendLine($"<h1>{Escape(loc.Get("AppTitle"))}</h1>");
        sb.AppendLine("<p>");
        sb.AppendLine($"Machine: <b>{Escape(report.MachineName)}</b><br/>");
        sb.AppendLine($"Windows Version: <b>{Escape(report.WindowsVersion)}</b><br/>");
        sb.AppendLine($"Start: {report.StartTime:yyyy-MM-dd HH:mm:ss} &nbsp; End: {report.EndTime:yyyy-MM-dd HH:mm:ss}<br/>");
        sb.AppendLine($"Total Duration: {FormatDuration(report.TotalDuration)}");
        sb.AppendLine("</p>");

        sb.AppendLine("<table>");
        sb.AppendLine("<tr><th>Operation</th><th>Status</th><th>Start</th><th>End</th><th>Duration</th><th>Error</th></tr>");
        foreach (var op in report.Operations)
        {
            // The class name selects one of the colour rules in the style block; any other status,
            // such as Running, gets no class.
            var statusClass = op.Status switch
            {
                OperationStatus.Success => "success",
                OperationStatus.Failed => "failed",
                OperationStatus.Cancelled => "cancelled",
                _ => "",
            };
            sb.AppendLine("<tr>");
            sb.AppendLine($"<td>{Escape(op.DisplayName)}</td>");
            sb.AppendLine($"<td class=\"{statusClass}\">{op.Status}</td>");
            sb.AppendLine($"<td>{op.StartTime:HH:mm:ss}</td>");
            sb.AppendLine($"<td>{(op.EndTime.HasValue ? op.EndTime.Value.ToString("HH:mm:ss") : "-")}</td>");
            sb.AppendLine($"<td>{FormatDuration(op.Duration)}</td>");
            sb.AppendLine($"<td>{Escape(op.ErrorMessage)}</td>");
            sb.AppendLine("</tr>");
        }
        sb.AppendLine("</table>");

        sb.AppendLine("<p class=\"summary\">");
        sb.AppendLine($"<span class=\"success\">Succeeded: {CountSucceeded(report)}</span> &nbsp; ");
        sb.AppendLine($"<span class=\"failed\">Failed: {CountFailed(report)}</span> &nbsp; ");
        sb.AppendLine($"Total: {report.Operations.Count}");
        sb.AppendLine("</p>");

        sb.AppendLine("</body></html>");
        return sb.ToString();
    }

    private static int CountSucceeded(MaintenanceReport r)
    {
        int count = 0;
        foreach (var op in r.Operations)
        {
            if (op.Status == OperationStatus.Success) count++;
        }
        return count;
    }

    private static int CountFailed(MaintenanceReport r)
    {
        int count = 0;
        foreach (var op in r.Operations)
        {
            if (op.Status == OperationStatus.Failed) count++;
        }
        return count;
    }

    /// <summary>
    /// Example: 1 hour 2 minutes 5 seconds formats as "01:02:05"; the escaped colons and the
    /// invariant culture keep the separator fixed.
    /// </summary>
    private static string FormatDuration(TimeSpan ts) => ts.ToString(@"hh\:mm\:ss", CultureInfo.InvariantCulture);

    /// <summary>
    /// A null string becomes empty before encoding, so a missing error message gives an empty cell.
    /// </summary>
    private static string Escape(string? s) => WebUtility.HtmlEncode(s ?? string.Empty);
}
