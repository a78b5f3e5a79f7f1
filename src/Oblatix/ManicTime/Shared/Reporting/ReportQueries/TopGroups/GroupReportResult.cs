/*
 * One row of a top-groups report: the group's identity and display data, its total hours and its
 * share of the hours.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroups;

public class GroupReportResult
{
    public int CommonId { get; set; }
    public string? Key { get; set; }
    public string? Name { get; set; }
    public string? Color { get; set; }
    public string? IconHash { get; set; }
    public double TotalHours { get; set; }
    public double HourPercentage { get; set; }
}
