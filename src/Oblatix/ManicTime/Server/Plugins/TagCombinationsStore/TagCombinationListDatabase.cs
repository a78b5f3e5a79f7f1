using Oblatix.ManicTime.Server.DbWorkers;
using Oblatix.ManicTime.Shared.Users;

namespace Oblatix.ManicTime.Server.Plugins.TagCombinationsStore;

/// <summary>
/// Each tenant's lists of tag combinations (table TagCombinationListDatabase).
/// </summary>
public class TagCombinationListDatabase(DbWorker db)
{
    public Task DeleteAllForTenantAsync(CancellationToken cancellationToken) =>
        db.NonQueryAsync("DELETE FROM TagCombinationListDatabase WHERE TenantId = @tenantId", new { tenantId = UserContext.CurrentTenantId }, cancellationToken);
}
