/*
 * Checks that ReportService renders one fixed three-operation report both as plain text and as
 * HTML. The text test checks the duration line, the per-operation lines, the raw error text and
 * the final tally. The HTML test checks that markup-like input is escaped and that the page
 * direction follows the current language. It changes the language on the shared
 * LocalizationService instance and always sets it back to Arabic, so later tests start from that
 * language.
 */
using WindowsMaintenanceTool.Models;
using WindowsMaintenanceTool.Services;
using Xunit;

namespace WindowsMaintenanceTool.Tests;

public class ReportServiceTests
{
    /// <summary>
    /// Holds one succeeded, one failed and one cancelled operation, the last with no EndTime; the
    /// machine name and error message contain angle brackets and an ampersand so escaping shows up.
    /// </summary>
    private static MaintenanceReport SampleReport()
    {
        var start = new DateTime(2026, 12, 13, 10, 0, 0);
        var report = new MaintenanceReport { MachineName = "PC<1>", WindowsVersion = "10.0", StartTime = start, EndTime = start.AddMinutes(3) };
        report.Operations.Add(new OperationResult { DisplayName = "SFC Scan", Status = OperationStatus.Success, StartTime = start, EndTime = start.AddMinutes(2) });
        report.Operations.Add(new OperationResult { DisplayName = "Flush DNS", Status = OperationStatus.Failed, StartTime = start, EndTime = start.AddSeconds(5), ErrorMessage = "<script>x</script> & more" });
        report.Operations.Add(new OperationResult { DisplayName = "Clean Temp", Status = OperationStatus.Cancelled, StartTime = start });
        return report;
    }

    [Fact]
    public void The_text_report_lists_each_operation_and_the_summary()
    {
        var text = ReportService.BuildTextReport(SampleReport());

        // Three minutes is the report's own start-to-end span; the operations add up to only 2:05,
        // so the duration is not their sum.
        Assert.Contains("Total Duration : 00:03:00", text);
        // Line endings are normalised so this two-line match holds whatever newline the report
        // writes.
        Assert.Contains("* Flush DNS\n  Status   : Failed", text.ReplaceLineEndings("\n"));
        // The text form keeps the error message unescaped.
        Assert.Contains("  Error    : <script>x</script> & more", text);
        // Cancelled counts toward neither Succeeded nor Failed, only toward Total 3.
        Assert.Contains("Succeeded: 1   Failed: 1   Total: 3", text);
    }

    [Theory]
    [InlineData("ar", "rtl")]
    [InlineData("en", "ltr")]
    public void The_html_report_escapes_text_and_follows_the_language_direction(string language, string direction)
    {
        LocalizationService.Instance.SetLanguage(language);
        try
        {
            var html = ReportService.BuildHtmlReport(SampleReport());

            Assert.Contains($"<html dir=\"{direction}\" lang=\"{language}\">", html);
            Assert.Contains("<td>&lt;script&gt;x&lt;/script&gt; &amp; more</td>", html);
            Assert.Contains("<b>PC&lt;1&gt;</b>", html);
            // Proves every occurrence was escaped, not merely that an escaped copy exists
            // somewhere.
            Assert.DoesNotContain("<script>", html);
            Assert.Contains("<td class=\"cancelled\">Cancelled</td>", html);
        }
        finally
        {
            // Runs even when an assert fails, so a failing case cannot leave English set for other
            // tests.
            LocalizationService.Instance.SetLanguage("ar");
        }
    }
}
