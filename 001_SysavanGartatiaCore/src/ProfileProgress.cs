/*
 * Reads and grants profile unlocks through an IProfileUnlockStore that must be non-null and ready.
 * Every grant except Otherworlder requires Otherworlder to be owned, and each grant is checked by
 * reading the store back. ProfileProgress holds a read snapshot and checks pre-run essence picks
 * against it.
 */
using System;

namespace Sysavan.Gartatia.Core;

public static class ProfileUnlocks
{
    /// <summary>Reads the observed unlock state without granting anything.</summary>
    public static ProfileProgress Read(IProfileUnlockStore store)
    {
        RequireReady(store);
        // Only the four essences are probed, and each owned unlock ORs its flag into the mask.
        var earned=Essence.None; foreach(var e in new[]{Essence.Dark,Essence.Blood,Essence.Sin,Essence.Doom}) if(store.HasUnlock(UnlockIds.ForEssence(e))) earned|=e;
        return new(store.HasUnlock(UnlockIds.Otherworlder), earned, store.HasUnlock(UnlockIds.Hegemony));
    }

    /// <summary>Requests the Otherworlder unlock through the game's profile store.</summary>
    public static UnlockGrantResult GrantOtherworlder(IProfileUnlockStore store) => Grant(store, UnlockIds.Otherworlder);
    /// <summary>Requests an essence unlock. Otherworlder is a prerequisite.</summary>
    public static UnlockGrantResult GrantEssence(IProfileUnlockStore store, Essence essence)
    {
        ProgressionRules.RequireSingleEssence(essence); RequireReady(store);
        // The single-essence check runs before the store is touched, so a bad flag fails even on
        // an unready store.
        if (!store.HasUnlock(UnlockIds.Otherworlder)) throw new InvalidOperationException("Unlock Otherworlder before earning an essence.");
        return Grant(store, UnlockIds.ForEssence(essence));
    }
    public static UnlockGrantResult GrantHegemony(IProfileUnlockStore store)
    {
        RequireReady(store); if (!store.HasUnlock(UnlockIds.Otherworlder)) throw new InvalidOperationException("Unlock Otherworlder before earning the capstone.");
        return Grant(store, UnlockIds.Hegemony);
    }

    private static UnlockGrantResult Grant(IProfileUnlockStore store, string id)
    {
        RequireReady(store);
        // Ownership is read before the grant, only to tell Added from AlreadyOwned.
        var had = store.HasUnlock(id);
        store.GrantAndRequestSave(id);
        // The store is read again after the grant. If the unlock is still absent the call throws,
        // even though a save was requested.
        if (!store.HasUnlock(id)) throw new InvalidOperationException("Profile rejected the unlock grant.");
        return had ? UnlockGrantResult.AlreadyOwned : UnlockGrantResult.Added;
    }

    private static void RequireReady(IProfileUnlockStore store)
    {
        if (store == null) throw new ArgumentNullException(nameof(store));
        if (!store.IsReady) throw new InvalidOperationException("Profile unlock status is not available yet.");
    }
}

/// <summary>Observed profile unlock state.</summary>
public sealed class ProfileProgress
{
    public bool OtherworlderUnlocked { get; }
    public Essence EarnedEssences { get; }
    public bool HegemonyUnlocked { get; }

    public ProfileProgress(bool otherworlderUnlocked, Essence earnedEssences, bool hegemonyUnlocked = false)
    {
        // Flags outside the four essences are rejected, while an empty mask is allowed.
        ProgressionRules.Validate(earnedEssences);
        OtherworlderUnlocked = otherworlderUnlocked;
        EarnedEssences = earnedEssences;
        HegemonyUnlocked = hegemonyUnlocked;
    }

    /// <summary>Validates that a pre-run selection is supported by observed profile progress.</summary>
    public void ValidateStartingSelection(Essence selected)
    {
        ProgressionRules.Validate(selected);
        if (!OtherworlderUnlocked) throw new InvalidOperationException("Otherworlder is still locked.");
        // Any selected bit not earned fails. For example, Dark|Sin against earned Dark leaves Sin
        // and throws; an empty selection passes.
        if ((selected & ~EarnedEssences) != Essence.None) throw new InvalidOperationException("The selection includes an unearned essence.");
    }
}
