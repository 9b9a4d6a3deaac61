/*
 * Writes a prepared chest-to-station item transfer into both records, but only if neither
 * inventory has changed since the caller captured its original bytes. The reload callbacks then
 * let callers refresh any loaded views of the two records. The public overloads differ only in
 * whether they report a reason and whether the new source bytes come from a withdrawal or a batch.
 * All of them funnel into one commit, which restores both records and rethrows if a write or a
 * reload fails.
 */
using System;
using System.Linq;
using HeimKit.Core.Native;
using HeimKit.Features.StationSupply.Models;

namespace HeimKit.Features.StationSupply;

internal static class StationSupplyContainerTransfer
{
    /// <summary>
    /// Same as the reason-reporting withdrawal form, with the reason discarded.
    /// </summary>
    internal static bool TryCommit(
        SupplyTransaction transaction,
        byte[] originalSource,
        byte[] originalDestination,
        InventoryWithdrawal withdrawal,
        byte[] destination,
        Action? reloadSource = null,
        Action? reloadDestination = null)
        => TryCommit(
            transaction,
            originalSource,
            originalDestination,
            withdrawal,
            destination,
            out _,
            reloadSource,
            reloadDestination);

    internal static bool TryCommit(
        SupplyTransaction transaction,
        byte[] originalSource,
        byte[] originalDestination,
        InventoryWithdrawal withdrawal,
        byte[] destination,
        out string reason,
        Action? reloadSource = null,
        Action? reloadDestination = null)
        => Commit(
            transaction,
            originalSource,
            originalDestination,
            withdrawal.Bytes,
            destination,
            out reason,
            reloadSource,
            reloadDestination);

    internal static bool TryCommit(
        SupplyTransaction transaction,
        byte[] originalSource,
        byte[] originalDestination,
        InventoryBatch batch,
        byte[] destination,
        out string reason,
        Action? reloadSource = null,
        Action? reloadDestination = null)
        => Commit(
            transaction,
            originalSource,
            originalDestination,
            batch.Bytes,
            destination,
            out reason,
            reloadSource,
            reloadDestination);

    private static bool Commit(
        SupplyTransaction transaction,
        byte[] originalSource,
        byte[] originalDestination,
        byte[] sourceBytes,
        byte[] destination,
        out string reason,
        Action? reloadSource,
        Action? reloadDestination)
    {
        // Preset to the success reason, so it changes only when a check fails.
        reason = "resource_transferred";
        var source = transaction.Chest.Record;
        var target = transaction.Station.Record;
        var currentSource = source.GetByteArray(ZDOVars.s_items, null);
        var currentDestination = target.GetByteArray(ZDOVars.s_items, null);
        // A chest with no item array counts as changed, unlike the destination, where null
        // matching null passes.
        if (currentSource == null || !originalSource.AsSpan().SequenceEqual(currentSource))
        {
            reason = "source_inventory_changed";
            return false;
        }
        if (!Same(originalDestination, currentDestination))
        {
            reason = "destination_inventory_changed";
            return false;
        }
        // Both records are written below; if they were one record, the destination write would
        // overwrite the withdrawal.
        if (ReferenceEquals(source, target) || source.m_uid == target.m_uid)
        {
            reason = "source_equals_destination";
            return false;
        }
        try
        {
            // The source is written before the destination; an exception from either write or
            // either reload falls into the rollback.
            source.Set(ZDOVars.s_items, sourceBytes);
            target.Set(ZDOVars.s_items, destination);
            reloadSource?.Invoke();
            reloadDestination?.Invoke();
            return true;
        }
        catch
        {
            source.Set(ZDOVars.s_items, originalSource);
            // A destination that had no array gets an empty inventory so the reloads read a valid
            // one; the key is removed again afterwards.
            target.Set(ZDOVars.s_items, originalDestination ?? NativeInventory.Empty());
            try
            {
                // Nested so that the destination reload still runs when the source reload throws.
                try
                {
                    reloadSource?.Invoke();
                }
                finally
                {
                    reloadDestination?.Invoke();
                }
            }
            finally
            {
                // The revision bump and dirty sector run only when a key was actually removed,
                // marking the record changed as a normal write would.
                if (originalDestination == null && target.RemoveByteArray(ZDOVars.s_items))
                {
                    target.DataRevision++;
                    ZDOMan.instance.SetDirtySector(target);
                }
            }
            // After rollback the original exception is rethrown, so callers see the failure rather
            // than a false result with a reason.
            throw;
        }
    }

    /// <summary>
    /// Null matches only null; otherwise the bytes must be equal in order and length.
    /// </summary>
    private static bool Same(byte[]? expected, byte[]? actual)
        => expected == null ? actual == null : actual != null && expected.AsSpan().SequenceEqual(actual);
}
