namespace Sysavan.Gartatia.Core;
// TEMPORARY placeholder: to be replaced by the real SinRules/SinPower.
public readonly struct SinPower { public bool Enabled{get;} public bool FeastArea{get;} public float FeastRadius{get;} public float AuraRadius{get;} public float CastigateDuration{get;} }
public static class SinRules { public static bool TryAbility(EssenceSnapshot snapshot,AbilityId ability,out SinPower power){power=default;return false;} }
