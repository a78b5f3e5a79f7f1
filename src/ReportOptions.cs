/// <summary>
/// Immutable report settings; the reference date and count may be absent.
/// </summary>
internal record ReportOptions(bool IsEnabled, DateOnly? ReferenceDate, int? MaxCount, string Label);
