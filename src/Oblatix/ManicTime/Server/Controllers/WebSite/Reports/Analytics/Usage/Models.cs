/*
 * Plain data shapes for a usage report: timed detail rows grouped by day, group and category
 * totals with their share of hours, and a category list with a flag. GroupReportViewModel can be
 * filled from a GroupReportResult, and its share can be worked out again against a total the
 * caller passes in.
 */
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.TopGroups;
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Usage
{
    public class DetailRow
    {
        public string Username { get; set; }
        public string DisplayName { get; set; }
        public string ClientName { get; set; }
        public string Group { get; set; }
        public string GroupKey { get; set; }
        public ReportGroupType GroupType { get; set; }
        public string Title { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }
        /// <summary>
        /// Worked out on each read from Start and End, in whole seconds through AsInt32, so 09:00
        /// to 09:30 gives 1800.
        /// </summary>
        public int Duration => (End - Start).TotalSeconds.AsInt32();
    }

    public class DetailsByDay
    {
        public DateTime Date { get; set; }
        public DetailRow[] DetailRows { get; set; }
    }

    public class GroupInfo
    {
        public string Title { get; set; }
    }

    public class GroupReportViewModel
    {
        public int DisplayKeyId { get; set; }
        public string DisplayKey { get; set; }

        public string DisplayName { get; set; }
        public string Color { get; set; }
        public double TotalHours { get; set; }
        public double HourPercentage { get; set; }

        public string IconHash { get; set; }
        public ReportGroupType GroupType { get; set; }

        /// <summary>
        /// Leaves every property at its default, so callers can set values one by one.
        /// </summary>
        public GroupReportViewModel()
        {
            
        }

        public GroupReportViewModel(GroupReportResult result, ReportGroupType groupType, double? totalHours = null)
        {
            DisplayKeyId = result.CommonId;
            DisplayKey = result.Key;
            DisplayName = result.Name;
            Color = result.Color;
            IconHash = result.IconHash;
            TotalHours = result.TotalHours;
            // With a total given, the share is a plain ratio, not a percentage: 2 hours out of 8
            // gives 0.25. Without one, the result's own HourPercentage is kept.
            HourPercentage = totalHours == null ? result.HourPercentage : result.TotalHours / totalHours.Value;
            GroupType = groupType;
        }
    }

    public class CategoryReportViewModel
    {
        public int DisplayKeyId { get; set; }
        /// <summary>
        /// Worked out from DisplayName on each read, so DisplayName must be set before this is
        /// read.
        /// </summary>
        public string DisplayKey => DisplayName.ToLower();
        public string DisplayName { get; set; }
        public string Color { get; set; }
        public double TotalHours { get; set; }
        public double HourPercentage { get; set; }
    }

    public class CategoriesReportViewModel
    {
        public bool CategoriesDefined { get; set; }
        public CategoryReportViewModel[] Categories { get; set; }
    }
}
