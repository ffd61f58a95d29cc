/*
 * Maps a torso angle to cloak tilt, and returns 0 for NaN or infinite input.
 */
namespace Sysavan.Gartatia.Core;
using System;
public static class CloakDrape {
    /// <summary>
    /// Ignores the first 25°, scales the rest by 0.6 and caps the result at 35, so 40° gives 9.
    /// </summary>
    public static float Pitch(float torsoDegrees)=>float.IsNaN(torsoDegrees)||float.IsInfinity(torsoDegrees)?0:Math.Sign(torsoDegrees)*Math.Min(35,Math.Max(0,Math.Abs(torsoDegrees)-25)*.6f);
    public static float Roll(float torsoDegrees)=>float.IsNaN(torsoDegrees)||float.IsInfinity(torsoDegrees)?0:Math.Max(-5,Math.Min(5,torsoDegrees*.1f));
}
