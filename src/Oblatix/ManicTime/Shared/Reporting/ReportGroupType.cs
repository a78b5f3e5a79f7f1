/*
 * Three kinds of report grouping: application, document and tag.
 */
namespace Oblatix.ManicTime.Shared.Reporting;

public enum ReportGroupType
{
    Application,
    Document,
    Tag
}
