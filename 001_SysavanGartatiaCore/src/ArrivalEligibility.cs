/*
 * Decides, from the host's side, whether the arrival event may start, based on what each player
 * knows about the unlock.
 */
namespace Sysavan.Gartatia.Core;
using System;
using System.Collections.Generic;
public readonly struct PlayerUnlockStatus { public bool EligibleParticipant { get; } public UnlockKnowledge Otherworlder { get; } public PlayerUnlockStatus(bool eligibleParticipant,UnlockKnowledge otherworlder){if(otherworlder!=UnlockKnowledge.Locked&&otherworlder!=UnlockKnowledge.RememberedUnlocked&&otherworlder!=UnlockKnowledge.JustLearned)throw new ArgumentOutOfRangeException(nameof(otherworlder));EligibleParticipant=eligibleParticipant;Otherworlder=otherworlder;} }
public static class ArrivalEligibility {
    /// <summary>
    /// Only eligible participants count. One with Locked returns Eligible at once.
    /// RememberedUnlocked ones on their own give WaitForProfiles. JustLearned ones, a non-host
    /// caller or an empty list give Suppress.
    /// </summary>
    public static ArrivalDecision Evaluate(bool isHost,IEnumerable<PlayerUnlockStatus> players){if(players==null)throw new ArgumentNullException(nameof(players));if(!isHost)return ArrivalDecision.Suppress;var unresolved=false;foreach(var p in players)if(p.EligibleParticipant){if(p.Otherworlder==UnlockKnowledge.Locked)return ArrivalDecision.Eligible;if(p.Otherworlder==UnlockKnowledge.RememberedUnlocked)unresolved=true;}return unresolved?ArrivalDecision.WaitForProfiles:ArrivalDecision.Suppress;}
}
