/*
 * Commits a planned chest-to-station item move by writing both inventory byte arrays. It writes
 * only if both still equal the snapshots taken when the move was planned. The overloads differ
 * only in where the new chest bytes come from. If a write or reload throws, both snapshots are
 * restored and the exception is rethrown.
 */
using HeimKit.Core.Native;
using HeimKit.Features.StationSupply.Models;
using System;
namespace HeimKit.Features.StationSupply;
internal static class StationSupplyContainerTransfer
{
    internal static bool TryCommit(SupplyTransaction transaction,byte[] originalSource,byte[] originalDestination,InventoryWithdrawal withdrawal,byte[] destination,Action? reloadSource=null,Action? reloadDestination=null)
        =>TryCommit(transaction,originalSource,originalDestination,withdrawal,destination,out _,reloadSource,reloadDestination);
    internal static bool TryCommit(SupplyTransaction transaction,byte[] originalSource,byte[] originalDestination,InventoryWithdrawal withdrawal,byte[] destination,out string reason,Action? reloadSource=null,Action? reloadDestination=null)
        =>Commit(transaction,originalSource,originalDestination,withdrawal.Bytes,destination,out reason,reloadSource,reloadDestination);
    internal static bool TryCommit(SupplyTransaction transaction,byte[] originalSource,byte[] originalDestination,InventoryBatch batch,byte[] destination,out string reason,Action? reloadSource=null,Action? reloadDestination=null)
        =>Commit(transaction,originalSource,originalDestination,batch.Bytes,destination,out reason,reloadSource,reloadDestination);
    private static bool Commit(SupplyTransaction transaction,byte[] originalSource,byte[] originalDestination,byte[] sourceBytes,byte[] destination,out string reason,Action? reloadSource,Action? reloadDestination)
    {
        // The reason starts as success, and each failed check overwrites it.
        reason="resource_transferred";
        ZDO source=transaction.Chest.Record,destinationRecord=transaction.Station.Record;
        byte[]? sourceCurrent=source.GetByteArray(ZDOVars.s_items,null);
        byte[]? destinationCurrent=destinationRecord.GetByteArray(ZDOVars.s_items,null);
        // A missing chest array counts as changed, but a station with no array may still match a
        // null snapshot through Same.
        if(sourceCurrent is null||!originalSource.AsSpan().SequenceEqual(sourceCurrent))
        {reason="source_inventory_changed";return false;}
        if(!Same(originalDestination,destinationCurrent))
        {reason="destination_inventory_changed";return false;}
        // One record on both sides would make the second write overwrite the first.
        if(ReferenceEquals(source,destinationRecord)||source.m_uid==destinationRecord.m_uid)
        {reason="source_equals_destination";return false;}
        try
        {
            // Both records are written before either reload runs.
            source.Set(ZDOVars.s_items,sourceBytes);
            destinationRecord.Set(ZDOVars.s_items,destination);
            reloadSource?.Invoke();
            reloadDestination?.Invoke();
            return true;
        }
        catch
        {
            // A station that had no array gets an empty inventory here, and that placeholder is
            // removed in the finally block below.
            source.Set(ZDOVars.s_items,originalSource);
            destinationRecord.Set(ZDOVars.s_items,originalDestination??NativeInventory.Empty());
            try
            {
                // The nested finally runs the station reload even when the chest reload throws.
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
                // Once the placeholder array is removed, the revision is bumped and the sector is
                // marked dirty so the removal is treated as a change.
                if(originalDestination is null&&destinationRecord.RemoveByteArray(ZDOVars.s_items))
                {destinationRecord.DataRevision++;ZDOMan.instance.SetDirtySector(destinationRecord);}
            }
            throw;
        }
    }
    private static bool Same(byte[]? expected,byte[]? actual)
        =>expected is null?actual is null:actual is not null&&expected.AsSpan().SequenceEqual(actual);
}
