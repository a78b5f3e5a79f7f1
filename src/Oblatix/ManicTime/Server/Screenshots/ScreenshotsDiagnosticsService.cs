/*
 * Measures screenshot folder sizes on disk and records one row per folder, with a Pending flag for
 * folders that must be measured again. Deleting a user's screenshots removes the folder and marks
 * its row pending with no size; ProcessPendingRescheduleAsync later measures every pending folder
 * again, storing 0 for folders that no longer exist.
 */
using Oblatix.ManicTime.Server.DbWorkers;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// The screenshot folders (one per user under the setting DataDirectory) and their sizes (table
/// ScreenshotsDiagnosticsService); a folder whose content changed is pending until its size is
/// measured again.
/// </summary>
public class ScreenshotsDiagnosticsService(IConfiguration configuration, DbWorker db)
{
    /// <summary>
    /// Without the DataDirectory setting the relative folder data is used.
    /// </summary>
    private string DataDirectory => configuration["DataDirectory"] ?? "data";

    public Task<List<string>> GetScreenshotFoldersAsync(CancellationToken cancellationToken)
    {
        // Answers the paths of the immediate subfolders only; a missing data directory gives an
        // empty list rather than an error.
        return Task.FromResult(Directory.Exists(DataDirectory) ? Directory.GetDirectories(DataDirectory).ToList() : new List<string>());
    }

    public async Task ProcessPendingRescheduleAsync(CancellationToken cancellationToken)
    {
        // All pending folders are read into memory before any is measured again.
        var pending = await db.ValueColumnAsync<string>("SELECT Folder FROM ScreenshotsDiagnosticsService WHERE Pending = 1", null, cancellationToken);
        await UpdateDataDirectorySizeAsync(pending.ToList(), cancellationToken);
    }

    public async Task UpdateDataDirectorySizeAsync(List<string> folders, CancellationToken cancellationToken)
    {
        foreach (var folder in folders)
        {
            // Size is the total bytes of every file below the folder at any depth; a missing
            // folder counts as 0.
            var size = Directory.Exists(folder) ? new DirectoryInfo(folder).EnumerateFiles("*", SearchOption.AllDirectories).Sum(file => file.Length) : 0;
            // INSERT OR REPLACE overwrites the folder's earlier row where Folder is unique,
            // clearing Pending.
            await db.NonQueryAsync("INSERT OR REPLACE INTO ScreenshotsDiagnosticsService (Folder, Size, Pending) VALUES (@folder, @size, 0)", new { folder, size }, cancellationToken);
        }
    }

    public async Task DeleteScreenshotsForUserAsync(string userKey, CancellationToken cancellationToken)
    {
        var folder = Path.Combine(DataDirectory, userKey);
        if (Directory.Exists(folder))
            Directory.Delete(folder, true);
        // The row is marked pending even when no folder existed to delete.
        await db.NonQueryAsync("INSERT OR REPLACE INTO ScreenshotsDiagnosticsService (Folder, Size, Pending) VALUES (@folder, NULL, 1)", new { folder }, cancellationToken);
    }
}
