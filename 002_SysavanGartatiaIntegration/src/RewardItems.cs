/*
 * Resolves catalog item data for a pickup or item index. A recoverable catalog exception is
 * reported through EffectFailure and treated as no item.
 */
using RoR2;

namespace Sysavan.Gartatia.Integration;

internal static class RewardItems
{
    internal static (ItemIndex Item, ItemDef Definition) Resolve(PickupIndex pickup)
    {
        try
        {
            PickupDef pickupDefinition = PickupCatalog.GetPickupDef(pickup);
            if (pickupDefinition != null && pickupDefinition.itemIndex != ItemIndex.None)
                return (pickupDefinition.itemIndex, ItemCatalog.GetItemDef(pickupDefinition.itemIndex));
        }
        catch (System.Exception error) when (EffectFailure.Recoverable(error)) { EffectFailure.Reject("reward catalog entry", error); }
        // Reached for pickups that are not items, or after a rejected lookup.
        return (ItemIndex.None, null);
    }

    internal static bool Exists(ItemIndex item)
    {
        // False for ItemIndex.None or when the catalog has no definition for the index.
        try { return item != ItemIndex.None && ItemCatalog.GetItemDef(item); }
        catch (System.Exception error) when (EffectFailure.Recoverable(error)) { EffectFailure.Reject("reward item lookup", error); return false; }
    }
}
