/*
 * Picks a mantle stage from a progression snapshot, maps each stage to a fixed MantleLook, eases
 * between looks over TransitionSeconds, and paints a wrapping 128×128 star texture.
 * MantleTransition keeps the look it started from and the elapsed time. Each read of Current
 * blends that start look toward Look(Target). SetTarget restarts the blend and Advance moves it
 * forward. MantleStarField owns one pixel buffer that every Render clears and redraws.
 */
namespace Sysavan.Gartatia.Core;
using System;

public static class MantleEvolution
{
    public const double TransitionSeconds = 1.25;
    public const float MaximumEmission = 0.28f;

    /// <summary>
    /// Without Dark among the active essences the stage is Ordinary whatever the rank, and Hegemony
    /// overrides rank. Otherwise rank is clamped to 0–4 and shifted up by one before the cast, so
    /// rank 9 gives enum value 5 and a negative rank gives 1.
    /// </summary>
    public static MantleStage Resolve(ProgressionSnapshot snapshot)
    {
        if (snapshot == null)
            throw new ArgumentNullException(nameof(snapshot));
        if ((snapshot.ActiveEssences & Essence.Dark) == 0)
            return MantleStage.Ordinary;
        if (snapshot.HegemonyActive)
            return MantleStage.Hegemony;
        return (MantleStage)(Math.Max(0, Math.Min(4, (int)snapshot.Rank)) + 1);
    }

    /// <summary>
    /// Each listed stage maps to a constant five-value look; any other value throws instead of
    /// falling back.
    /// </summary>
    public static MantleLook Look(MantleStage stage)
    {
        switch (stage)
        {
            case MantleStage.Ordinary: return new MantleLook(.16f, 0, 0, 0, 0);
            case MantleStage.Iron: return new MantleLook(.16f, .16f, .12f, .003f, .0003f);
            case MantleStage.Bronze: return new MantleLook(.12f, .18f, .25f, .0035f, .0005f);
            case MantleStage.Silver: return new MantleLook(.065f, .21f, .6f, .004f, .0007f);
            case MantleStage.Gold: return new MantleLook(.027f, .23f, .9f, .0045f, .001f);
            case MantleStage.Diamond: return new MantleLook(.02f, .24f, 1, .005f, .0011f);
            case MantleStage.Hegemony: return new MantleLook(.014f, .26f, 1, .0055f, .0012f);
            default: throw new ArgumentOutOfRangeException(nameof(stage));
        }
    }
}

public sealed class MantleTransition
{
    public MantleStage Target { get; private set; }
    MantleLook from;
    /// <summary>
    /// Because elapsed starts at the full duration, a new transition shows its initial look at
    /// once, with no fade-in.
    /// </summary>
    double elapsed = MantleEvolution.TransitionSeconds;

    public MantleTransition(MantleStage initial = MantleStage.Ordinary)
    {
        from = MantleEvolution.Look(initial);
        Target = initial;
    }

    public MantleLook Current
    {
        get
        {
            // Elapsed over duration, capped at 1, goes through smoothstep 3f²−2f³. At 0.625 s this
            // gives 0.5; a quarter of the way through gives 0.15625.
            float fraction = (float)Math.Min(1, elapsed / MantleEvolution.TransitionSeconds);
            fraction = fraction * fraction * (3 - 2 * fraction);
            return MantleLook.Blend(from, MantleEvolution.Look(Target), fraction);
        }
    }

    public bool SetTarget(MantleStage stage, bool immediate = false)
    {
        var look = MantleEvolution.Look(stage);
        if (stage == Target && !immediate)
            return false;
        // A non-immediate change starts from the look currently shown, so retargeting mid-blend
        // continues from there instead of jumping. Immediate sets both ends to the new look with
        // elapsed full, and it returns true even for the current stage.
        from = immediate ? look : Current;
        Target = stage;
        elapsed = immediate ? MantleEvolution.TransitionSeconds : 0;
        return true;
    }

    public MantleLook Advance(double seconds)
    {
        ProgressionRules.RequireFiniteNonNegative(seconds, "seconds");
        elapsed = Math.Min(MantleEvolution.TransitionSeconds, elapsed + seconds);
        return Current;
    }
}

public sealed class MantleStarField
{
    public const int Size = 128;
    readonly float[] pixels = new float[Size * Size];
    public float[] Pixels { get { return pixels; } }

    public void Render(double seconds, float depth, double travel)
    {
        ProgressionRules.RequireFiniteNonNegative(seconds, "seconds");
        if (float.IsNaN(depth) || depth < 0 || depth > 1)
            throw new ArgumentOutOfRangeException(nameof(depth));
        ProgressionRules.RequireFiniteNonNegative(travel, "travel");
        Array.Clear(pixels, 0, pixels.Length);
        // Stars 0–31 are near. Stars 32–111 are deep: smaller and scrolling at 0.31 of travel.
        // Base positions are fractional parts of the index times fixed steps, so the layout is the
        // same on every render, and y scrolls at 0.37 of x's rate.
        for (int index = 0; index < 112; index++)
        {
            bool deep = index >= 32;
            float seedX = Fraction(index * .618033988749895 + .137);
            float seedY = Fraction(index * .414213562373095 + .331);
            double backgroundSpeed = deep ? .31 : 1;
            float x = Fraction(seedX + travel * backgroundSpeed) * Size;
            float y = Fraction(seedY + travel * backgroundSpeed * .37) * Size;
            float radius = deep ? .65f : .95f;
            // Twinkle ranges from 0.6 to 1.0 with a per-star rate and phase. Deep stars are scaled
            // by 0.08 + 0.65·depth (0.08 at depth 0, 0.73 at depth 1), and near stars by a fixed
            // 0.78.
            float brightness = (float)(.8 + .2 * Math.Sin(seconds * (.33 + (index % 7) * .071) + index * 2.17))
                * (deep ? .08f + .65f * depth : .78f);
            int startX = (int)x;
            int startY = (int)y;
            // Each star splats into a 5×5 block. Adding Size before the modulo keeps offsets of −2
            // non-negative, so stars wrap across edges, and overlapping sums are capped at 1.
            for (int yy = -2; yy <= 2; yy++)
                for (int xx = -2; xx <= 2; xx++)
                {
                    float dx = startX + xx + .5f - x;
                    float dy = startY + yy + .5f - y;
                    float falloff = Math.Max(0, 1 - (dx * dx + dy * dy) / (radius * radius * 2));
                    int pixel = ((startY + yy + Size) % Size) * Size + ((startX + xx + Size) % Size);
                    pixels[pixel] = Math.Min(1, pixels[pixel] + brightness * falloff * falloff);
                }
        }
    }

    static float Fraction(double value) { return (float)(value - Math.Floor(value)); }
}
