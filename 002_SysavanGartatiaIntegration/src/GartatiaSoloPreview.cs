/*
 * Registers a console command for a single-player run with one local Gartatia player. It grants
 * every essence and every non-gift ability, unlocks ranking, and credits enough boss kills to
 * reach the chosen rank. It also tops money up to 12000 and marks the player's state as a solo
 * preview, reporting the result in the state's notice.
 */
using RoR2;
using Sysavan.Gartatia.Core;
using UnityEngine.Networking;

namespace Sysavan.Gartatia.Integration {
    internal static class GartatiaSoloPreview {
        [ConCommand(commandName = "gartatia_test_rank", flags = ConVarFlags.None,
            helpText = "Solo Gartatia only. Preview Iron through AstralNexus for this run. Further Gartatia profile awards are disabled for this run.")]
        private static void Preview(ConCommandArgs args) {
            // The command silently does nothing unless the game is hosting a single-player run
            // with the progression runtime present.
            if (!NetworkServer.active || !RoR2Application.isInSinglePlayer || !Run.instance || !GartatiaProgressionRuntime.Instance) return;
            if (args.Count != 1 || LocalUserManager.readOnlyLocalUsersList.Count != 1) return;
            CharacterMaster master = LocalUserManager.readOnlyLocalUsersList[0].cachedMaster;
            if (!master || !GartatiaProgressionRuntime.IsGartatia(master.GetBody()) ||
                !GartatiaProgressionRuntime.Instance.Players.TryGetValue(master.netId.Value, out GartatiaProgressionRuntime.PlayerState state)) return;
            // Rank names are parsed case-insensitively; a name that fails to parse or lies outside
            // Iron through AstralNexus only sets a notice and grants nothing.
            if (!System.Enum.TryParse(args.GetArgString(0), true, out Rank target) ||
                target < Rank.Iron || target > Rank.AstralNexus) {
                state.Notice = "Choose Iron through AstralNexus"; return;
            }

            // The preview flag is set before any grants are made.
            state.SoloPreview = true;
            foreach (Essence essence in EssenceProgression.Essences) state.Progress.Acquire(essence);
            foreach (AbilityDefinition ability in AbilityCatalog.All)
                if (!ability.InitialGift) state.Progress.Awaken(ability.Id);
            state.Board.RefreshStoredStones();
            state.Progress.UnlockRanking();
            int needed = 0;
            while (BossRanks.At(needed) < target) needed = BossRanks.Next(needed);
            // Only the missing kills are credited, each under a distinct id counting down from
            // ulong.MaxValue; if BossKills already meets the need, nothing is added.
            for (int i = state.Progress.BossKills; i < needed; i++) state.Progress.CreditBoss(ulong.MaxValue - (ulong)i);
            // Money is raised to exactly 12000 and left alone if higher: 5000 gets 7000 added.
            if (master.money < 12000U) master.GiveMoney(12000U - master.money, true);
            state.Notice = "Solo preview · " + state.Progress.Snapshot().Ceiling + " · further profile awards disabled this run";
        }
    }
}
